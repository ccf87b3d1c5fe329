/*
 * Settings for the bag weapons: how fast and with what falloff they apply, how long they last, and
 * a fixed nuke damage. It builds per-type stats text for display.
 */
using Gnomic.Entities;
using Gnomic.Inputs;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
namespace SquareHeroes.Weapons
{
    public class BagWeaponSettings : WeaponSettings
    {
        /// <summary>
        /// The fixed nuke damage is passed to the explosion in BagWeapon and also shown in the
        /// nuke's stats text.
        /// </summary>
        public const float NUKE_DAMAGE = 600;

        public float RateOfEffect;
        public float FalloffOfEffect;

        public float SecondsActive;

        public BagWeaponSettings()
        {
            this.EntityClass = "SquareHeroes.Weapons.BagWeapon,SquareHeroesTypes";
        }

        public override string GetStatsText()
        {
            switch (this.WeaponType)
            {
                case WeaponType.BagNuke:
                    return string.Format(SquareHeroes.Resources.Strings.StatsText_NukeBag, NUKE_DAMAGE);
                case WeaponType.BagAmmo:
                    // The "f0" format rounds to a whole number, so a RateOfEffect of 12.6 is shown
                    // as "13". Bag types without a case here return an empty string.
                    return string.Format(SquareHeroes.Resources.Strings.StatsText_AmmoBag, this.RateOfEffect.ToString("f0"), this.SecondsActive.ToString("f0"));
                case WeaponType.BagHealth:
                    return string.Format(SquareHeroes.Resources.Strings.StatsText_HealthBag, this.RateOfEffect.ToString("f0"), this.SecondsActive.ToString("f0"));
            }

            return string.Empty;
        }
        
    }
}
