using Microsoft.Xna.Framework.Content;
using SquareHeroes.Resources;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// Settings for guns and launchers that fire Projectiles made from ProjectileSettings.
    /// </summary>
    public class ProjectileWeaponSettings : WeaponSettings
    {
        /// <summary>
        /// Pressing fire takes a projectile into the hand and releasing throws it; the
        /// projectile's life already runs while it is held.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool IsHoldDown;
        /// <summary>
        /// The next projectile sits at the muzzle whenever the weapon is ready to fire.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool IsHoldAlways;
        /// <summary>
        /// Share of the holder's velocity added to each fired projectile.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float HolderVelocityFactor;

        public ProjectileSettings ProjectileSettings;

        public ProjectileWeaponSettings()
        {
            EntityClass = "SquareHeroes.Weapons.ProjectileWeapon, SquareHeroesTypes";
        }

        public override string GetStatsText()
        {
            // Explosive projectiles quote their blast damage, others their impact damage.
            float damage = ProjectileSettings.IsExplosive ? ProjectileSettings.ExplosionDamage : ProjectileSettings.ImpactDamage;
            return string.Format(Strings.StatsText_Projectile, damage.ToString("f0"), (1.0f / FireDelay).ToString("f2"));
        }
    }

    public class AutoProjectileWeaponSettings : ProjectileWeaponSettings
    {
        /// <summary>
        /// Seconds the weapon keeps working after it is switched to.
        /// </summary>
        public float SecondsActive;

        public AutoProjectileWeaponSettings()
        {
            EntityClass = "SquareHeroes.Weapons.AutoProjectileWeapon, SquareHeroesTypes";
        }
    }
}
