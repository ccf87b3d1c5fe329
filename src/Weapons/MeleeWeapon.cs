/*
 * Melee weapon backed by its own physics body. Initialize creates the body disabled and hooks its
 * collision handler. Fire aims the body along the holder's aim, enables it for
 * AttackBodyEnableTime seconds, slows the holder and plays a swing sound; Update keeps it on the
 * holder and counts that time down; switching weapons disables it. Collisions damage entities
 * other than the holder and play at most one terrain sound and one hit sound per swing. Settings
 * must be applied before Initialize.
 */
using System.Linq;
using Gnomic;
using Gnomic.Entities;
using FarseerPhysics.Dynamics;
using FarseerPhysics;
using Gnomic.Xna.Framework.Animation;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using Gnomic.Util;
using Gnomic.Binary;
using SquareHeroes.Hud;
using SquareHeroes.Resources;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// A MeleeWeapon changes its body shape and position to create a short-lived
    /// attack, while setting a state that prevents the body from moving.
    /// </summary>
    public class MeleeWeapon : Weapon, IAligned
    {
        /// <summary>
        /// Assigned in ApplySettings and read by Initialize, Fire and the collision handler.
        /// </summary>
        public MeleeWeaponSettings Settings;
        private LevelScreen screen;
        private Body attackBody;
        private float attackBodyTimer;
        public float AttackDamage; // Set by the settings initially, but can be changed according to what power ups we collect
        private bool playedHitSound;
        private bool playedHitTerrainSound;
        private int chickenSquawkThrottleCount; // Chicken sound plays once every 5 swings

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<MeleeWeaponSettings>(settings);
        }

        private Faction faction;
        public Faction Faction
        {
            get { return faction; }
            set
            {
                // Setting the current value again changes nothing. The setter touches attackBody,
                // so it needs Initialize to have run. On a change, categories come from
                // faction.Next(), and the collision mask mixes the melee mask with the categories
                // of faction.Next().
                if (faction != value)
                {
                    faction = value;
                    attackBody.CollisionCategories = faction.Next().CollidesWith();
                    // In MOBA mode, the Enemy bits are masked out of the melee part.
                    // Otherwise the mask int.MaxValue leaves the melee part unchanged.
                    CollisionCategory enemy = GameStatus.Instance.IsMobaMode ? ~CollisionCategory.Enemy : (CollisionCategory)int.MaxValue;
                    attackBody.CollidesWith = (Category)(CollisionCategory.PlayerMeleeCollidesWith & enemy | faction.Next().CollisionCategories());
                }
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            this.screen = parentScreen as LevelScreen;

            // Created in the parent screen's physics world and kept disabled until Fire.
            attackBody = Settings.AttackBody.CreateBody(parentScreen.Physics.World);
            attackBody.Enabled = false;
            attackBody.CollisionCategories = (Category)CollisionCategory.PlayerMelee; // Must be otherwise it flies all over the place on impact!
            attackBody.CollidesWith = (Category)CollisionCategory.PlayerMeleeCollidesWith;
            // Lets collision code on other bodies reach this weapon.
            attackBody.UserData = this;
            attackBody.OnCollision += this.attackBody_OnCollision;
            AttackDamage = Settings.AttackDamage;
        }

        private bool attackBody_OnCollision(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact)
        {
            // A body that is not a SquareHeroesEntity yields null. It takes no damage but can
            // still trigger a terrain or hit sound.
            SquareHeroesEntity hitEntity = fixtureB.Body.UserData as SquareHeroesEntity;
            if (hitEntity == Holder)
            {
                // Can't hit self
                return false;
            }

            if (hitEntity != null)
            {
                // Nothing is applied when AttackDamage is zero or negative.
                float damageToApply = this.AttackDamage;
                float damageDone = 0.0f;
                if (damageToApply > 0)
                {
                    // The hit point lies 80% of the way from holder to target; a holder at (0,0)
                    // and a target at (10,0) give (8,0).
                    Vector2 hitDir = hitEntity.Position - Holder.Position;
                    Vector2 hitPos = Holder.Position + hitDir * 0.8f;
                    damageDone = hitEntity.DoHit(damageToApply, DamageType.Melee, hitPos, Holder, Holder, this);
                    // The holder's vibration fires only when the hit actually did damage.
                    if (damageDone > 0)
                    {
                        Holder.SetVibrationFalloff(0.4f, 0.4f);
                    }
                }
            }

            // Terrain is checked first, so a fixture carrying both terrain and player or enemy
            // bits counts as terrain. Fire resets both flags, which limits each sound to once per
            // swing.
            if (!this.playedHitTerrainSound && ((int)fixtureB.CollisionCategories & (int)CollisionCategory.Terrain) != 0)
            {
                if (!string.IsNullOrEmpty(Settings.HitTerrainSound))
                {
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(Settings.HitTerrainSound, false, Holder);
                }
                this.playedHitTerrainSound = true;
            }
            else if (!this.playedHitSound && ((int)fixtureB.CollisionCategories & (int)(CollisionCategory.Player | CollisionCategory.Enemy)) != 0)
            {
                if (!string.IsNullOrEmpty(Settings.HitSound))
                {
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(Settings.HitSound, false, Holder);
                }
                this.playedHitSound = true;
            }
            // In Farseer, returning false from OnCollision disables the contact, so the attack
            // body registers hits without pushing anything.
            return false;
        }

        public override void Fire()
        {
            base.Fire();

            LastUsageSequence++;

            Holder.ForceSlowdown(Settings.SlowDownPlayerTime);

            attackBodyTimer = Settings.AttackBodyEnableTime;
            // The body is aimed along the holder's current aim and placed on the holder before it
            // is enabled.
            attackBody.Rotation = VectorUtils.GetRotationAngle(Holder.AimDirection);
            attackBody.Position = Holder.Position;
            attackBody.Enabled = true;

            if (!string.IsNullOrEmpty(Settings.FireSound))
            {
                // For the chicken squawk, swings one to four play "MeleeSwingLight" and the fifth
                // plays the squawk and resets the count.
                if (Settings.FireSound == "ChickenSquawk1")
                {
                    this.chickenSquawkThrottleCount++;
                    if (this.chickenSquawkThrottleCount == 5)
                    {
                        this.parentScreen.ParentGame.Audio.PlayPseudo3D(Settings.FireSound, Holder);
                        this.chickenSquawkThrottleCount = 0;
                    }
                    else
                    {
                        this.parentScreen.ParentGame.Audio.PlayPseudo3D("MeleeSwingLight", Holder);
                    }
                }
                else
                {
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(Settings.FireSound, Holder);
                }
            }

            // Resetting here lets this swing play its own hit sounds, including for contacts
            // already reported.
            playedHitSound = false;
            playedHitTerrainSound = false;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Attack body type can change so just update each frame
            attackBody.Position = Holder.Position;

            // Counts down only while positive, so the body is disabled once per Fire. For example,
            // 0.25 s at steps of 0.1 s disables it on the third update.
            if (attackBodyTimer > 0)
            {
                attackBodyTimer -= dt;
                if (attackBodyTimer <= 0)
                {
                    attackBody.Enabled = false;
                }
            }
        }

        public override void SwitchFromWeapon()
        {
            base.SwitchFromWeapon();
            // Ends an active swing early. A timer still running disables the body again when it
            // expires.
            attackBody.Enabled = false;
        }
    }
}
