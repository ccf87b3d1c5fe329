/*
 * A proximity mine projectile and its tunable settings. When it is created, it gets a separate
 * kinematic circle sensor, which follows the mine each update but stays disabled until
 * InactiveTime has passed since firing. Once armed, the mine beeps, speeds up its animation and
 * registers itself as an AI avoidance point. The first sensor contact starts an ExplodeDelayTime
 * countdown that beeps faster and kills the mine when it ends. In network games only the holder's
 * own machine starts the countdown and sends it out, and other machines apply it through
 * NetworkCountdown. Deactivation disables the sensor and removes the mine from the screen's
 * explodable list and from the path manager.
 */
using System;

using Microsoft.Xna.Framework;

using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;

using Gnomic;
using Gnomic.IO;
using Gnomic.Entities;
using Gnomic.Collision;
using Gnomic.Particles;
using Gnomic.Anim;

using SquareHeroes.AI.Path;
using SquareHeroes.Entities;

namespace SquareHeroes.Weapons
{
    public class ProximityMineProjectileSettings : ProjectileSettings
    {
        /// <summary>
        /// The radius of the sensor circle passed to the physics factory. The two times below are
        /// in seconds and are compared against screen time and dt.
        /// </summary>
        public float SensorRadius = 4.0f;
        public float InactiveTime = 2.0f;
        public float ExplodeDelayTime = 0.5f;

        public ProximityMineProjectileSettings()
        {
            EntityClass = "SquareHeroes.Weapons.ProximityMineProjectile,SquareHeroesTypes";
        }
    }

    public class ProximityMineProjectile : Projectile
    {
        public ProximityMineProjectileSettings Settings;

        /// <summary>
        /// This is used both as the animation speed during the countdown and as the number of beeps
        /// per second.
        /// </summary>
        private const float EXPLODE_BEEP_RATE = 10.0f;

        private Body playerSensor;
        private double firedTime;
        /// <summary>
        /// A negative value means no countdown is running. The sensor callback starts one only from
        /// this state, so later contacts never restart it.
        /// </summary>
        private float explodeTimer = -1.0f;
        private int explodeBeeper;
        private ClipAnim flashAnim;
        private AIPathManager pathManager;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ProximityMineProjectileSettings>(settings);
        }

        public bool IsCountingDown
        {
            get { return explodeTimer >= 0.0f; }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            CreateSensor();
            this.flashAnim = ClipInstance.Clip.AnimSet[Settings.DefaultAnim];
            this.pathManager = parentScreen.GetEntity<AIPathManager>();
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            ((LevelScreen)parentScreen).AddExplodableEntity(this);
        }

        internal void CreateSensor()
        {
            // The mine is given as user data, and the body is disabled until the mine arms in
            // Update.
            playerSensor = BodyFactory.CreateCircle(
                this.ParentScreen.Physics.World,
                Settings.SensorRadius,
                1.0f,
                Vector2.Zero,
                BodyType.Kinematic,
                this);
            playerSensor.IsSensor = true;
            playerSensor.OnCollision += OnSensorCollision;
            playerSensor.Enabled = false;

            // With no categories of its own, the sensor is never found by other fixtures' filters.
            // It only detects what it collides with.
            playerSensor.CollisionCategories = Category.None;
            if(GameStatus.Instance.IsAnyCoopMode) {
                playerSensor.CollidesWith = Category.Cat2 | Category.Cat5;
            } else {
                playerSensor.CollidesWith = Category.Cat2;
            }
        }

        public override Faction Faction
        {
            get { return faction; }
            set
            {
                faction = value;
                CollisionCategories = faction.CollisionCategories();
                CollidesWith = CollisionCategory.MineCollidesWith | faction.CollidesWith();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // The sensor is moved every frame, even before firing, so it is already in place when
            // it is enabled.
            playerSensor.Position = Position;

            if(!isFired) {
                // firedTime keeps being refreshed until the mine is fired, so the arming delay
                // counts from the moment of firing.
                firedTime = parentScreen.TotalTime;
                return;
            }

            // Arming happens once, because of the Enabled check. On the frame of arming the
            // countdown branch is skipped.
            if(!playerSensor.Enabled && (float)(parentScreen.TotalTime - firedTime) > Settings.InactiveTime) {
                playerSensor.Enabled = true;
                parentScreen.ParentGame.Audio.PlayPseudo3D("BombBeep", this);
                ClipInstance.CurrentAnim.SpeedModifier = 3.0f;
                pathManager.AddAvoidancePoint(this);
            } else {
                if(explodeTimer > 0) {
                    BeepRepeatedly();
                    explodeTimer -= dt;
                    if(explodeTimer <= 0 && IsAlive) {
                        LastAttacker = null;
                        // Killed through the normal death path; TakeDamage also calls Kill when
                        // damage drops the mine to zero.
                        Kill();
                    }
                }
            }
        }

        protected override float TakeDamage(float damageHitpoints, DamageType type, bool forced,
            SquareHeroesEntity source, SquareHeroesEntity aggressor)
        {
            // A dead mine takes no more damage, so it is never killed twice.
            if(!IsAlive) return 0.0f;

            float actualDamage = base.TakeDamage(damageHitpoints, type, forced, source, aggressor);

            if(!IsAlive) Kill();

            return actualDamage;
        }

        private void BeepRepeatedly()
        {
            int lastBeeper = explodeBeeper;
            // The value changes every tenth of a second. For example, 0.5 s gives 5 and 0.45 s
            // gives 4, which plays a beep.
            explodeBeeper = (int)(explodeTimer*EXPLODE_BEEP_RATE);
            if(explodeBeeper != lastBeeper) {
                parentScreen.ParentGame.Audio.PlayPseudo3D("BombBeep", this);
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            playerSensor.Enabled = false;
            ((LevelScreen)parentScreen).RemoveExplodableEntity(this);
            pathManager.RemoveAvoidancePoint(this);
        }

        private bool OnSensorCollision(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact)
        {
            // Returning false in both paths keeps the sensor contact from acting as a physical
            // collision.
            if(GameStatus.Instance.IsNetworkGame && !parentWeapon.Holder.IsLocalPlayer) return false;

            if(explodeTimer < 0f) {
                explodeTimer = Settings.ExplodeDelayTime;
                ClipInstance.CurrentAnim.SpeedModifier = EXPLODE_BEEP_RATE;

                if(GameStatus.Instance.IsNetworkGame) {
                    // The fire sequence number and position let other machines find this mine and
                    // place it.
                    Network.SendProximityMineCountdown(parentWeapon.Holder, firedSeq, this.Position);
                }                
            }

            return false;
        }

        internal void NetworkCountdown(Vector2 pos, float elapsed)
        {
            this.Position = pos;
            // Time already spent in transit is taken off the delay. With a 0.5 s delay, 0.2 s
            // elapsed leaves 0.3 s, while 0.7 s elapsed is raised to 1/120 s. The remaining time
            // stays positive so that Update's countdown branch runs and the mine explodes almost
            // at once.
            explodeTimer = Math.Max(1.0f/120.0f, Settings.ExplodeDelayTime - elapsed);
            ClipInstance.CurrentAnim.SpeedModifier = EXPLODE_BEEP_RATE;
        }
    }
}
