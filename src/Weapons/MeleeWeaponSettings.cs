/*
 * Settings for MeleeWeapon: damage (default 30), how long the attack body stays enabled, how long
 * the holder is slowed, and the attack body's shape. GetStatsText also builds a formatted stats
 * line from these values.
 */
using Gnomic.Entities;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Collision.Shapes;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;
using Gnomic.Xna.Framework.Animation;
using Gnomic.Binary;
using SquareHeroes.Entities;
using Gnomic.Physics;
using SquareHeroes.Resources;
using SquareHeroes.Profile;
using Gnomic.Util;
using Gnomic.Anim;

namespace SquareHeroes.Weapons
{
    public class MeleeWeaponSettings : WeaponSettings
    {
        public float AttackDamage = 30;
        public float AttackBodyEnableTime;
        public float SlowDownPlayerTime;
        public BodySettings AttackBody;

        public MeleeWeaponSettings()
        {
            EntityClass = "SquareHeroes.Weapons.MeleeWeapon, SquareHeroesTypes";
        }

        /// <summary>
        /// Shows the rate as 1 / FireDelay. The English text also shows the slowdown times 10, so
        /// FireDelay 0.5 and SlowDownPlayerTime 0.3 show "2.00" and "3.00". Other languages use the
        /// projectile format without slowdown. FireDelay 0 gives infinity.
        /// </summary>
        public override string GetStatsText()
        {
            if ( GameStatus.Instance.Options.CurrentLanguage == GameOptions.Languages.English )
                return string.Format(Strings.StatsText_Melee, AttackDamage.ToString("f0"), (1.0f / FireDelay).ToString("f2"), (SlowDownPlayerTime * 10.0f).ToString("f2"));
            else
                return string.Format(Strings.StatsText_Projectile, AttackDamage.ToString("f0"), (1.0f / FireDelay).ToString("f2"));
        }
    }
}
