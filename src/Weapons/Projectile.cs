/*
 * Simulates one fired projectile entity from its settings and those of its parent weapon, through
 * firing, flight, impact and death. Initialize reads the weapon settings and builds trail emitters
 * and an optional weld joint for sticking, and Fire or NetworkFire resets the per-shot state and
 * launches the body. body_OnCollision decides whether a contact counts, deals capped impact
 * damage, plays sounds, and then sticks, bounces or kills the projectile. Update counts down life
 * and range, keeps rotation aligned with velocity, applies the move force, and runs one of three
 * latency catch-ups for remote shots. Gravity shots replay a closed-form arc, forced shots use
 * extra force, and other shots use extra velocity, while bombs blend toward a prediction body
 * corrected by network bomb-state packets. ActiveProjectiles lists the activated projectiles so
 * network messages can find one by firedSeq.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using Gnomic.Physics;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using Gnomic.Entities;
using Gnomic.Audio;
using FarseerPhysics.Dynamics.Joints;
using SquareHeroes.Entities;
using Gnomic.IO;
using Gnomic.Util;

namespace SquareHeroes.Weapons
{
    public class Projectile : SquareHeroesEntity
    {
        /// <summary>
        /// Gravity catch-up advances 1.6 s of flight per second of game time, gaining 0.6 × dt of
        /// lag each frame, so 0.3 s of lag is absorbed in 0.5 s.
        /// </summary>
        const float CATCH_UP_MULTIPLIER = 1.6f;

        #region Settings (non static)

        public ProjectileSettings Settings;

        #endregion

        #region Accociated parts

        /// <summary>
        /// Taken from parentWeapon in Initialize, so parentWeapon must be assigned before
        /// Initialize runs.
        /// </summary>
        ProjectileWeaponSettings projectileWeaponSettings;

        protected Vector2 moveForceDirection;

        protected internal Weapon parentWeapon;

        List<ParticleEmitterEntity> trailParticles;

        bool trailParticlesActivated;

        /// <summary>
        /// Longest Duration among the trail emitters; trails are stopped when lifeLeft drops below
        /// it.
        /// </summary>
        float trailParticleLife;

        bool isHoldDown;

        bool isHoldAlways;

        protected bool isFired;

        /// <summary>
        /// Total impact damage already dealt, capped against Settings.ImpactDamage across hits.
        /// </summary>
        protected float damageTaken;

        internal Cue fireSoundCue;

        /// <summary>
        /// Sequence byte that pairs a shot with its network messages, used with the exact type to
        /// find this projectile in ActiveProjectiles.
        /// </summary>
        internal byte firedSeq;

        protected Faction faction;

        /// <summary>
        /// Remaining time of the temporary force or temporary velocity used to catch up a late
        /// network shot.
        /// </summary>
        float secondsTillCaughtUp;

        Vector2 tempVelocity;

        bool isApplyingTempVelocity;

        float tempMoveForce;

        bool isApplyingTempForce;

        double lastHitSoundPlayedTime;

        bool playedHitTerrainSound;

        float lifeLeft;

        float distanceLeft;

        bool isAffectedByGravity;

        WeldJoint stickJoint;

        internal SquareHeroesEntity stickToEntity;

        /// <summary>
        /// Sticky projectiles ignore contacts until one Update has run after activation.
        /// </summary>
        bool hasUpdateRunSinceActivated;

        bool IsBomb { get { return projectileWeaponSettings.WeaponType ==
            WeaponType.BombLauncher; } }

        /// <summary>
        /// Exists only for bombs; it is created in CreatePhysics and left null otherwise.
        /// </summary>
        Body predictionBody;

        bool bombStateRecieved;

        bool predictionBodyCollided;

        /// <summary>
        /// Incremented on each bounce; Update compares it with bounceIdLast so one bomb state is
        /// sent per bounce.
        /// </summary>
        int bounceId;

        int bounceIdLast;

        bool isCatchingUpGravityAffectedProjectile = false;

        internal static List<Projectile> ActiveProjectiles = new List<Projectile>();

        /// <summary>
        /// Searches from the newest entry backwards and needs an exact type match, so a subclass of
        /// T is not returned.
        /// </summary>
        internal static bool TryGetActiveProjectileOfType<T>(byte firedSeq, out T projectile)
            where T : Projectile
        {
            for (int i = ActiveProjectiles.Count - 1; i >= 0; i--)
            {
                if (ActiveProjectiles[i].firedSeq == firedSeq && ActiveProjectiles[i]
                    .GetType() == typeof(T))
                {
                    projectile = (T)ActiveProjectiles[i];
                    return true;
                }
            }
            projectile = null;
            return false;
        }

        double bounceTimeLast;

        public float LifeLeft { get { return lifeLeft; } }

        #endregion

        #region Overrides

        public override Faction Faction
        {
            get
            {
                return faction;
            }
            set
            {
                faction = value;

                // With Faction.None the collision masks are left as they were; in Moba mode Cat5
                // is removed from the mask that is ANDed with PlayerBulletCollidesWith.
                if (faction != Faction.None)
                {
                    CollisionCategories = faction.Next().CollidesWith();
                    CollisionCategory collidesWith = (CollisionCategory)(GameStatus.Instance.IsMobaMode ?
                        ~Category.Cat5 : Category.All);
                    this.CollidesWith = CollisionCategory.PlayerBulletCollidesWith & collidesWith | 
                        faction.Next().CollisionCategories();
                }
            }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = CastSettings<ProjectileSettings>(settings);
        }

        public override void Initialize(GameScreen parentScreen)
        {
            // Weapon values are read before base.Initialize, so they are already set while the
            // base class initializes.
            projectileWeaponSettings = (ProjectileWeaponSettings)parentWeapon.Settings;

            isHoldDown = projectileWeaponSettings.IsHoldDown;
            isHoldAlways = projectileWeaponSettings.IsHoldAlways;
            // Only the first physics body's IgnoreGravity decides whether gravity catch-up is
            // used.
            isAffectedByGravity = !Settings.Physics.Bodies[0].IgnoreGravity;

            base.Initialize(parentScreen);

            if(Settings.TrailParticles != null && Settings.TrailParticles.Count > 0)
            {
                trailParticles = new List<ParticleEmitterEntity>();

                foreach (ParticleEmitterSettings p in Settings.TrailParticles)
                {
                    ParticleEmitterEntity t = (ParticleEmitterEntity)p.CreateEntity();

                    t.Initialize(parentScreen);

                    trailParticles.Add(t);
                    trailParticleLife = Math.Max(trailParticleLife, t.system.Settings.Duration);
                }
            }

            // The joint is created disabled and is added to the physics world only when the
            // projectile sticks.
            if(Settings.ImpactBehaviour == ImpactBehaviour.Stick)
            {
                stickJoint = new WeldJoint();

                stickJoint.Enabled = false;
            }

            body.OnCollision += new OnCollisionEventHandler(body_OnCollision);
        }

        internal override void CreatePhysics()
        {
            base.CreatePhysics();

            if (IsBomb)
            {
                // A clone with CollisionCategories None, so nothing collides with it, while it
                // still collides with terrain and several other categories; it starts disabled.
                predictionBody = body.DeepClone(null);
                predictionBody.Inertia = body.Inertia;
                predictionBody.CollisionCategories = Category.None;
                predictionBody.CollidesWith = IsBomb ? Category.Cat1 | Category.Cat4 | Category.Cat5 | 
                    Category.Cat6 | Category.Cat10 : Category.Cat1;
                predictionBody.OnCollision += predictionBody_OnCollision;
                predictionBody.Enabled = false;
            }
        }

        bool predictionBody_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            predictionBodyCollided = true;

            // Bouncing bombs keep predicting after a contact, while others stop the prediction at
            // the impact.
            if (Settings.ImpactBehaviour != ImpactBehaviour.Bounce)
            {
                predictionBody.Enabled = false;
            }

            return true;
        }

        /// <summary>
        /// Returning false makes Farseer ignore the contact, so every early false below lets the
        /// projectile pass through without a physical response.
        /// </summary>
        bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            if(!isFired)
            {
                return false;
            }

            if(stickJoint != null)
            {
                // A stuck projectile, or one that has not been updated since activation, ignores
                // contacts.
                if(!hasUpdateRunSinceActivated)
                {
                    return false;
                }

                if(stickJoint.Enabled)
                {
                    return false;
                }
            }

            SquareHeroesEntity entityHit = fixtureB.Body.UserData as SquareHeroesEntity;

            if (entityHit != null)
            {
                if (entityHit == parentWeapon.Holder)
                {
                    return false;
                }

                float impactDamage = Settings.ImpactDamage;
                float dmgApplied = 0f;

                if(impactDamage > 0f)
                {
                    // Caps the hit to what is left of the impact budget; with ImpactDamage 10 and
                    // 6 already dealt, at most 4 is applied.
                    impactDamage = Math.Min(impactDamage, Settings.ImpactDamage - damageTaken);

                    dmgApplied = entityHit.DoHit(impactDamage, DamageType.Projectile, this.Position,
                        this, parentWeapon.Holder, this);
                }

                damageTaken += dmgApplied;

                // Pass-through projectiles keep flying until the total damage dealt reaches
                // ImpactDamage.
                if (Settings.ImpactBehaviour == ImpactBehaviour.PassThroughEnemies &&
                    damageTaken < Settings.ImpactDamage)
                {
                    return false;
                }
            }
            else if(fixtureB.Body.UserData is MeleeWeapon)
            {
                // Guns are blocked by melee weapons
                return false;
            }

            if((fixtureB.CollisionCategories & Category.Cat1) != 0)
            {
                if(isCatchingUpGravityAffectedProjectile)
                {
                    isCatchingUpGravityAffectedProjectile = false;
                }

                // Terrain sound plays at most once per firing, at a volume scaled by speed over
                // FireSpeed and clamped to 0..1; for example, speed 12 with FireSpeed 20 gives
                // 0.6.
                if(!string.IsNullOrEmpty(parentWeapon.Settings.HitTerrainSound) &&
                    !playedHitTerrainSound)
                {
                    playedHitTerrainSound = true;

                    float vol = GetVelocity().Length() / Settings.FireSpeed;

                    Cue c = parentScreen.ParentGame.Audio.PlayPseudo3D(parentWeapon.Settings.
                        HitTerrainSound, true, this);

                    if (c != null)
                    {
                        c.Sound.Volume *= MathHelper.Clamp(vol, 0f, 1f);
                    }
                }
            }
            else if ((fixtureB.CollisionCategories & (Category.Cat2 | Category.Cat5)) != 0 &&
                !string.IsNullOrEmpty(parentWeapon.Settings.HitSound) && parentScreen.TotalTime
                - lastHitSoundPlayedTime  > 0.2f)
            {
                lastHitSoundPlayedTime = parentScreen.TotalTime;

                parentScreen.ParentGame.Audio.PlayPseudo3D(parentWeapon.Settings.HitSound, false,
                    this);
            }

            if(stickJoint != null && !stickJoint.Enabled)
            {
                // Sticks to terrain or to a living entity; a hit on a dead entity does not stick
                // but still returns false.
                if (entityHit == null || entityHit.IsAlive)
                {
                    // Near-zero mass so the welded projectile barely affects the body it sticks
                    // to; OnActivate restores the mass with ResetMassData.
                    body.Mass = .00001f;

                    AddStickJoint(fixtureB.Body);
                    DeactivateTrailParticles();

                    if(isCatchingUpGravityAffectedProjectile)
                    {
                        isCatchingUpGravityAffectedProjectile = false;
                    }
                }

                return false;
            }
            else
            {
                if (parentWeapon.Settings.WeaponType == WeaponType.FlameThrower) 
                {
                    bool allTerrain = (fixtureB.CollisionCategories & Category.Cat1) != 0;

                    if (allTerrain) 
                    {
                        // For flamethrowers, terrain contacts on the first fixture are ignored, so
                        // only other fixtures react to terrain.
                        if (fixtureA == this.body.FixtureList[0]) 
                        {
                            return false;
                        }
                    }
                }

                if(Settings.ImpactBehaviour != ImpactBehaviour.Bounce)
                {
                    OnKilled();
                }
                else
                {
                    // Recording the bounce time and id lets Update send one bomb state after the
                    // bounce settles.
                    bounceTimeLast = parentScreen.TotalTime;

                    bounceId ++;
                }
                
                return true;
            }
        }

        void stickToEntity_Killed()
        {
            if (stickJoint.Enabled)
            {
                RemoveStickJoint();
            }
        }

        internal void AddStickJoint(Body stickToBody)
        {
            stickToEntity = stickToBody.UserData as SquareHeroesEntity;

            if(stickToEntity != null)
            {
                // Unsticks when the target dies; RemoveStickJoint unsubscribes again.
                stickToEntity.Killed += stickToEntity_Killed;
            }

            stickJoint.BodyA = body;
            stickJoint.BodyB = stickToBody;
            stickJoint.LocalAnchorA = Vector2.Zero;
            stickJoint.LocalAnchorB = stickToBody.GetLocalPoint(body.Position);
            stickJoint.DampingRatio = 0.5f;
            stickJoint.Breakpoint = 10000f;
            stickJoint.Enabled = true;

            // Removing first keeps the joint from being listed twice if it is already in the
            // world.
            screen.Physics.World.JointList.Remove(stickJoint);
            screen.Physics.World.AddJoint(stickJoint);

            // Once stuck, the bomb prediction stops so it no longer pulls the body away.
            if (predictionBody != null)
            {
                predictionBody.Enabled = false;
            }
        }

        internal void RemoveStickJoint()
        {
            stickJoint.Enabled = false;

            screen.Physics.World.RemoveJoint(stickJoint);

            if (stickToEntity != null)
            {
                stickToEntity.Killed -= stickToEntity_Killed;
                stickToEntity = null;
            }
        }

        protected override void OnKilled()
        {
            if(stickJoint != null && stickJoint.Enabled)
            {
                RemoveStickJoint();
            }

            base.OnKilled();

            if (Settings.IsExplosive)
            {
                // The explosion is credited to the last attacker if there is one, otherwise to the
                // weapon holder.
                screen.DoExplosion(this, LastAttacker != null ? LastAttacker : parentWeapon.
                    Holder, Position, 1f, Settings.ExplosionDamage, Settings.ExplosionFalloff, 
                    Settings.ExplosionRadius, this);
            }

            DeactivateTrailParticles();

            if(fireSoundCue != null)
            {
                fireSoundCue.Stop();
                fireSoundCue = null;
            }

            isFired = false;

            if (predictionBody != null)
            {
                predictionBody.Enabled = false;
            }

            if(isCatchingUpGravityAffectedProjectile)
            {
                isCatchingUpGravityAffectedProjectile = false;
            }
        }

        #endregion

        /// <summary>
        /// Emitters stop spawning, but particles already alive are allowed to expire.
        /// </summary>
        void DeactivateTrailParticles()
        {
            if(trailParticlesActivated)
            {
                trailParticlesActivated = false;

                if (trailParticles != null)
                {
                    foreach(ParticleEmitterEntity p in trailParticles)
                    {
                        if(p.IsActivated)
                        {
                            p.DeactivateWhenCurrentParticlesExpire();
                        }
                    }
                }
            }
        }

        #region Fire

        internal void Fire(Vector2 initialPos, Vector2 direction, Vector2 additionalVelocity)
        {
            bounceId = 0;
            bounceIdLast = 0;

            bombStateRecieved = false;

            predictionBodyCollided = false;

            // Rotation points along −direction: direction (1, 0) gives atan2(−0, −1) = π, and
            // NetworkFire inverts this by taking (−cos, −sin) of the rotation.
            float rotation = (float)Math.Atan2(-direction.Y, -direction.X);

            SetPosition(initialPos);
            SetVelocity(Settings.FireSpeed * direction + additionalVelocity);
            SetRotation(rotation);
            SetAngularVelocity(Settings.AngularVelocity);

            LastUsageSequence ++;

            this.moveForceDirection = direction;
            
            isFired = true;

            playedHitTerrainSound = false;

            parentWeapon.Holder.lastProjectileFired = this;
            
            // Takes the holder's counter and then increments it, so consecutive shots get
            // consecutive sequence bytes.
            firedSeq = parentWeapon.Holder.firedSeqCounter ++;

            ((ProjectileWeapon)parentWeapon).SetLastFireDetail(Position, additionalVelocity, 
                rotation, firedSeq);

            if (trailParticles != null && !isHoldDown)
            {
                ActivateTrailParticles();
            }
        }

        internal void NetworkFire(ref float secondsBehind, ref ProjectileFireDetail detail,
            ref float speedUpMultiplier, float timeLeft = float.NaN)
        {
            #region Set States

            bounceId = 0;
            bounceIdLast = 0;

            bombStateRecieved = false;

            predictionBodyCollided = false;

            Vector2 direction = new Vector2(-(float)Math.Cos(detail.Rotation),
                -(float)Math.Sin(detail.Rotation));

            Vector2 velocity = Settings.FireSpeed * direction + detail.AdditionalV;

            SetPosition(detail.Pos);
            SetVelocity(velocity);
            SetRotation(detail.Rotation);
            SetAngularVelocity(Settings.AngularVelocity);

            LastUsageSequence++;

            this.moveForceDirection = direction;

            isFired = true;

            playedHitTerrainSound = false;

            this.firedSeq = detail.FiredSeq;

            parentWeapon.Holder.lastProjectileFired = this;

            if (trailParticles != null && !isHoldDown)
            {
                ActivateTrailParticles();
            }

            // NaN means no remaining time was sent, so the lifeLeft set in OnActivate is used.
            if (!float.IsNaN(timeLeft))
            {
                lifeLeft = timeLeft;
            }

            // Lag is taken off the remaining life but floored just above one 60 Hz frame, so the
            // projectile survives at least one Update; for example, 2 s of life with 0.1 s of lag
            // leaves 1.9.
            lifeLeft -= secondsBehind;

            if (lifeLeft <= 1f / 60f)
            {
                lifeLeft = 1f / 60f + 0.001f;
            }

            #endregion

            #region Speed up time if late

            // Catch-up is used only when the shot is more than one 60 Hz frame late.
            if (secondsBehind > 1f / 60f)
            {
                if (isAffectedByGravity)
                {
                    if (predictionBody != null)
                    {
                        // Closed-form arc with 40 as the downward acceleration; for example,
                        // velocity (10, 5) and 0.2 s behind give +2 in X and 1 − 0.8 = +0.2 in Y.
                        float catchUpV = velocity.X * secondsBehind;

                        float catchUpFall = velocity.Y * secondsBehind -
                            .5f * (40f * (secondsBehind * secondsBehind));

                        Vector2 catchUpAtEnd = body.Position + new Vector2(catchUpV, catchUpFall);

                        Vector2 catchUpAtStart = body.Position;

                        // If terrain lies between the start and the extrapolated point, the
                        // collision flag is set instead of placing the prediction there.
                        if (parentScreen.Physics.RayTerrainCollide(ref catchUpAtStart, ref catchUpAtEnd,
                            Category.Cat1))
                        {
                            predictionBodyCollided = true;
                        }
                        else
                        {
                            float endXVel = body.LinearVelocity.X;
                            float endYVel = body.LinearVelocity.Y - 40f * secondsBehind;

                            predictionBody.Enabled = true;
                            predictionBody.ResetDynamics();
                            predictionBody.Rotation = body.Rotation;
                            predictionBody.Position = catchUpAtEnd;
                            predictionBody.LinearVelocity = new Vector2(endXVel, endYVel);
                            predictionBody.AngularVelocity = body.AngularVelocity;

                            if (Settings.RotateWithVelocity)
                            {
                                if (!(Settings.ImpactBehaviour == ImpactBehaviour.Stick && 
                                    stickJoint.Enabled))
                                {
                                    predictionBody.Rotation = (float)Math.
                                    Atan2(-predictionBody.LinearVelocity.Y,
                                        -predictionBody.LinearVelocity.X);
                                }
                            }
                        }
                    }

                    // Gravity catch-up runs whether or not a prediction body exists; Update
                    // replays the arc from the current state.
                    isCatchingUpGravityAffectedProjectile = true;
                    gravityProjectilCatchUpState.Init(body.Position, body.LinearVelocity,
                        secondsBehind);
                }
                else if (speedUpMultiplier > 0f)
                {
                    if (Settings.MoveForce > 0f)
                    {
                        tempMoveForce = Settings.MoveForce * speedUpMultiplier;

                        float accel = Settings.MoveForce / body.Mass;
                        float tempAccel = tempMoveForce / body.Mass;
                        Vector2 v = body.LinearVelocity;
                        float speed = v.Length() * 2f;

                        // Time to close the gap while the force is raised to MoveForce ×
                        // multiplier, taken from SolveQuadratic with these coefficients.
                        secondsTillCaughtUp = GnomicMath.SolveQuadratic(tempAccel, speed,
                            -(speed * secondsBehind + accel * (secondsBehind * secondsBehind)));

                        isApplyingTempForce = true;
                    }
                    else
                    {
                        // Proximity mines get no catch-up.
                        if(projectileWeaponSettings.WeaponType == WeaponType.ProximityMine)
                        {
                            // instantaneous for now
                            secondsTillCaughtUp = 0f;
                            return;
                        }

                        // The extra velocity is (multiplier − 1) × v, so the gap speed ×
                        // secondsBehind closes in secondsBehind / (multiplier − 1); multiplier 2
                        // with 0.1 s behind takes 0.1 s.
                        tempVelocity = body.LinearVelocity * speedUpMultiplier -
                            body.LinearVelocity;

                        float speed = body.LinearVelocity.Length();
                        float dist = speed * secondsBehind;

                        secondsTillCaughtUp = dist / (speed * speedUpMultiplier - speed);

                        AddLinearVelocity(tempVelocity);

                        isApplyingTempVelocity = true;
                    }
                }
            }
            #endregion
        }

        #endregion

        #region Activate/Deactivate

        protected override void OnActivate()
        {
            base.OnActivate();
            hasUpdateRunSinceActivated = false;

            lifeLeft = Settings.MaxLife;

            // Forced projectiles are in effect limited by time only, while others get the range
            // they cover at FireSpeed for MaxLife.
            if (Settings.MoveForce > 0f)
            {
                distanceLeft = 10000f;
            }
            else
            {
                distanceLeft = Settings.MaxLife * Settings.FireSpeed;
            }

            damageTaken = 0f;

            // Hold-down weapons start their trails on activation, and the rest start them in Fire.
            if (trailParticles != null && isHoldDown)
            {
                ActivateTrailParticles();
            }

            if (stickJoint != null)
            {
                body.ResetMassData();
            }

            // Paired with the removal in OnDeactivate, so the list holds only activated
            // projectiles.
            ActiveProjectiles.Add(this);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            hasUpdateRunSinceActivated = false;

            if (predictionBody != null)
            {
                predictionBody.Enabled = false;
            }

            if (isCatchingUpGravityAffectedProjectile)
            {
                isCatchingUpGravityAffectedProjectile = false;
            }

            ActiveProjectiles.Remove(this);
        }

        void ActivateTrailParticles()
        {
            trailParticlesActivated = true;

            foreach(ParticleEmitterEntity p in trailParticles)
            {
                // WORKAROUND - particle emitters add a slight delay
                p.Position = new Vector3(Position, 0f);

                if (p.IsActivated)
                {
                    // A reused emitter may still be fading out from its last use, so the timer is
                    // cancelled and the emitter is moved to the new position.
                    if (p.IsCountingDownToDeactivate)
                    {
                        p.CancelDeactivationTimer();
                    }

                    p.emitter.ResetPosition(p.Position);
                }
                else
                {
                    p.Activate();
                }
            }
        }

        #endregion

        #region Update

        GravityProjectileCatchUpState gravityProjectilCatchUpState = new GravityProjectileCatchUpState();

        public override void Update(float dt)
        {
            base.Update(dt);

            #region Bomb network sync sate

            if(projectileWeaponSettings.WeaponType == WeaponType.BombLauncher && 
                parentWeapon.Holder.IsLocalPlayer && GameStatus.Instance.IsNetworkGame)
            {
                // Only the local holder in a network game sends bomb state, once per new bounce,
                // at least 0.04 s after the bounce and while more than 0.2 s of life remains.
                if(parentScreen.TotalTime - bounceTimeLast > 0.04 &&
                    bounceId != bounceIdLast && lifeLeft > .2f)
                {
                    Network.SendBombState(parentWeapon.Holder, firedSeq,
                        Position, GetVelocity());

                    bounceIdLast = bounceId;
                }
            }

            if (predictionBody != null && predictionBody.Enabled)
            {
                if (Settings.RotateWithVelocity)
                {
                    if (!(Settings.ImpactBehaviour == ImpactBehaviour.Stick && stickJoint.
                        Enabled))
                    {
                        predictionBody.Rotation = (float)Math.Atan2(-predictionBody.LinearVelocity.Y,
                            -predictionBody.LinearVelocity.X);
                    }
                }

                if (IsBomb)
                {
                    // Bombs follow the prediction only after a network state or a predicted
                    // collision.
                    if (bombStateRecieved || predictionBodyCollided)
                    {
                        Vector2 toPrediction = predictionBody.Position - Position;

                        float seplength = toPrediction.Length();
                        float maxSeparationChange = 10f * dt;

                        // Far gaps over 6 units, and gaps smaller than one frame's 10 × dt step,
                        // snap position and velocity to the prediction; otherwise the bomb slides
                        // 10 × dt toward it, about 0.167 per frame at 60 fps.
                        if (seplength > 6f || seplength < maxSeparationChange)
                        {
                            SetPosition(predictionBody.Position);
                            SetVelocity(predictionBody.LinearVelocity);
                        }
                        else
                        {
                            toPrediction /= seplength;

                            SetPosition(Position + toPrediction * maxSeparationChange);
                        }
                    }
                }
            }
            #endregion

            #region Gravity projectile catchup
            // Position comes from the closed-form arc each frame until caught up, then the arc's
            // velocity is handed back to physics; a received bomb state stops this.
            if(isCatchingUpGravityAffectedProjectile && !bombStateRecieved)
            {
                gravityProjectilCatchUpState.Advance(dt, CATCH_UP_MULTIPLIER);

                SetPosition(gravityProjectilCatchUpState.Position);

                if (gravityProjectilCatchUpState.IsCaughtUp)
                {
                    isCatchingUpGravityAffectedProjectile = false;

                    body.LinearVelocity = gravityProjectilCatchUpState.Velocity;
                }
            }
            #endregion

            if(isFired || isHoldDown)
            {
                lifeLeft -= dt;
                distanceLeft -= dt * body.LinearVelocity.Length();

                // Death comes from whichever runs out first, life time or remaining distance.
                if (distanceLeft <= 0 || lifeLeft <= 0)
                {
                    OnKilled();
                }

                if(Settings.RotateWithVelocity)
                {
                    if (!(Settings.ImpactBehaviour == ImpactBehaviour.Stick && stickJoint.Enabled))
                    {
                        SetRotation((float)Math.Atan2(-body.LinearVelocity.Y, -body.LinearVelocity.X));
                    }
                }

                float tempAccel = Settings.MoveForce;

                if(tempAccel > 0)
                {
                    if(isApplyingTempForce)
                    {
                        secondsTillCaughtUp -= dt;

                        // The raised force ends once less than a frame of catch-up is left.
                        if(secondsTillCaughtUp < 1f / 60f)
                        {
                            isApplyingTempForce = false;
                            secondsTillCaughtUp = 0f;

                            tempAccel = Settings.MoveForce;
                        }
                        else
                        {
                            tempAccel = tempMoveForce;
                        }
                    }

                    if(Settings.RotateWithVelocity)
                    {
                        // When rotating with velocity the force follows the current velocity,
                        // otherwise the fire direction.
                        ApplyForce(tempAccel * Vector2.Normalize(body.LinearVelocity));
                    }
                    else
                    {
                        ApplyForce(tempAccel * moveForceDirection);
                    }
                }

                if(isApplyingTempVelocity)
                {
                    secondsTillCaughtUp -= dt;

                    // Below half a frame the extra velocity is removed outright.
                    if (secondsTillCaughtUp < 1f / 120f)
                    {
                        SubtractLinearVelocity(tempVelocity);

                        isApplyingTempVelocity = false;
                        secondsTillCaughtUp = 0f;
                    }
                    else if (secondsTillCaughtUp < 1f / 60f)
                    {
                        // For the last partial frame the velocity is set so one 1/60 s step covers
                        // the remaining fast time plus normal speed for the rest: v 20, extra 10,
                        // 0.01 s left gives 0.2 + 10 × 0.00667 ≈ 0.267, so v becomes 16 and the 6
                        // extra is removed next frame.
                        Vector2 distanceThisFrame = body.LinearVelocity * secondsTillCaughtUp +
                            (body.LinearVelocity - tempVelocity) *
                            (1f / 60f - secondsTillCaughtUp);

                        SubtractLinearVelocity(tempVelocity);

                        Vector2 currentVelocity = body.LinearVelocity;

                        body.LinearVelocity = distanceThisFrame / (1f / 60f);

                        tempVelocity = body.LinearVelocity - currentVelocity;
                    }
                }
            }

            if (trailParticles != null)
            {
                foreach (ParticleEmitterEntity p in trailParticles)
                {
                    if (p.IsActivated)
                    {
                        p.Position = new Vector3(body.Position, 0f);
                    }
                }

                // Trails stop early enough that their particles fade out by the time the
                // projectile's life ends.
                if (trailParticlesActivated && lifeLeft < trailParticleLife)
                {
                    DeactivateTrailParticles();
                }
            }

            if (!hasUpdateRunSinceActivated)
            {
                hasUpdateRunSinceActivated = true;
            }
        }

        /// <summary>
        /// Applies an authoritative bomb position and velocity, extrapolated by latency. The
        /// prediction body moves, and is enabled, only if the jump from where the bomb is
        /// predicted (or is, without a prediction) is over 0.1 units and does not cross terrain.
        /// </summary>
        internal void NetworkBombState(Vector2 pos, Vector2 vel, float latency)
        {
            // Marking the state received stops the gravity catch-up in Update and lets the bomb
            // blend toward the prediction body.
            bombStateRecieved = true;

            Vector2 posPred = predictionBody.Enabled ? predictionBody.Position : Position;

            gravityProjectilCatchUpState.Init(pos, vel, latency);

            // Jumps the arc straight to latency seconds after the sent state.
            gravityProjectilCatchUpState.CatchUpAllAtOnce();

            if (Vector2.DistanceSquared(posPred, gravityProjectilCatchUpState.Position) >
                .01f && !parentScreen.Physics.RayTerrainCollide(ref posPred,
                ref gravityProjectilCatchUpState.Position, Category.Cat1))
            {
                predictionBody.Enabled = true;
                predictionBody.Position = gravityProjectilCatchUpState.Position;
                predictionBody.LinearVelocity = gravityProjectilCatchUpState.Velocity;
            }
        }

        #endregion

        /// <summary>
        /// Replays a projectile arc in closed form from an initial position and velocity with 40 as
        /// the downward acceleration, tracking elapsed time and remaining lag.
        /// </summary>
        class GravityProjectileCatchUpState
        {
            Vector2 initalV;
            Vector2 initalPosition;
            float secondsEllapsed;
            float secondsBehind;

            internal Vector2 Position;
            internal Vector2 Velocity;
            internal bool IsCaughtUp;

            internal void Init(Vector2 initalPos, Vector2 initalV, float secondsBehind)
            {
                Position = initalPos;
                Velocity = initalV;
                initalPosition = initalPos;
                this.initalV = initalV;
                this.secondsBehind = secondsBehind;
                IsCaughtUp = false;
                secondsEllapsed = 0f;
            }

            void Update()
            {
                // X velocity stays at its initial value; only Y changes over time.
                Velocity.Y = initalV.Y - 40f * secondsEllapsed;
                Position.X = initalPosition.X + initalV.X * secondsEllapsed;
                Position.Y = initalPosition.Y + (initalV.Y * secondsEllapsed - .5f *
                    (40f * (secondsEllapsed * secondsEllapsed)));
            }

            internal void Advance(float dt, float multiplier)
            {
                // step is how much flight time passes this frame; each frame still has dt of real
                // time, so the lag shrinks by step − dt.
                float step = dt * multiplier;

                // When the remaining lag fits in this step, it finishes exactly at lag + dt.
                if (secondsBehind < step)
                {
                    // For example, dt 1/60 gives a step of about 0.0267, so 0.01 s of lag adds
                    // 0.01 + 0.0167 and finishes the catch-up this frame.
                    secondsEllapsed += secondsBehind + dt;
                    Update();

                    secondsBehind = 0f;
                    IsCaughtUp = true;
                    return;
                }

                secondsEllapsed += step;
                Update();

                secondsBehind -= step - dt;
                IsCaughtUp = secondsBehind <= 0f;
            }

            internal void CatchUpAllAtOnce()
            {
                // Sets elapsed time to the full lag in one go, without the gradual Advance steps.
                secondsEllapsed = secondsBehind;
                Update();
                secondsBehind = 0f;
            }
        }
    }
}
