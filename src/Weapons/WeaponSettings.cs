/*
 * The loaded description of a weapon: its slot, unlock requirement, cost, animations, sounds and
 * firing timing. It also answers whether a profile has unlocked the weapon and builds the matching
 * unlock text.
 */
using System;
using Gnomic;
using Gnomic.Graphics;

using SquareHeroes.Profile;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Gnomic.Diagnostics;
using Microsoft.Xna.Framework.Content;
using Gnomic.Entities;

namespace SquareHeroes.Weapons
{
    public class WeaponSettings : EntitySettings
    {
        /// <summary>
        /// When the field is absent from content, IsAvailable stays at its initializer value of
        /// true.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public bool IsAvailable = true;

        public WeaponSlot WeaponSlot;
        public int SlotId;

        public int UnlockAtLevel;
        public AchievementKey UnlockAtAchievement;

        public int LootCost;

        public WeaponType WeaponType;
        [ContentSerializer(Optional=true)]
        public bool IsFrontArm;
        public int AmmoCost;

        public string WeaponName;

        public string WeaponAnim;
        [ContentSerializer(Optional = true)]
        public string WeaponGraphic;

        public string WeaponGraphicName
        {
            get
            {
                // If WeaponGraphic is null, the name falls back to WeaponAnim. An empty string is
                // not null, so it would be kept.
                return this.WeaponGraphic ?? this.WeaponAnim;
            }
        }

        [ContentSerializer(Optional = true)]
        public string RadialMenuAnim;

        public string AttackAnim;

        public Vector2 MuzzleOffsetPixels;

        public string FireSound;
        [ContentSerializer(Optional=true)]
        public string FireSoundLoop;
        [ContentSerializer(Optional = true)]
        public string FireSoundRelease;
        [ContentSerializer(Optional = true)]
        public string ReloadSound;
        [ContentSerializer(Optional = true)]
        public string HitSound;
        [ContentSerializer(Optional = true)]
        public string HitTerrainSound;

        public bool IsAutomatic;
        public float FireDelay;

        /// <summary>
        /// The initializer sets a chance of 0.1 unless loaded content sets another value.
        /// </summary>
        public float CriticalHitChance = 0.1f;

        public float Range;

        public WeaponSettings()
        {
            this.EntityClass = "SquareHeroes.Weapons.Weapon, SquareHeroesTypes";
        }

        public bool IsUnlockedBy(PlayerProfile profile)
        {
            // When an achievement is set, it alone decides the unlock and UnlockAtLevel is
            // ignored. Otherwise, a profile at level 5 unlocks a weapon with an UnlockAtLevel of
            // 5.
            if (UnlockAtAchievement != AchievementKey.None)
            {
                return profile.Achievements.GetIsComplete(UnlockAtAchievement);
            }

            return profile.Level >= this.UnlockAtLevel;
        }


        public virtual string GetStatsText()
        {
            return string.Empty;
        }

        /// <summary>
        /// Matches IsUnlockedBy: the achievement when one is set, otherwise the level requirement.
        /// </summary>
        public string GetUnlockText()
        {
            if (UnlockAtAchievement != AchievementKey.None)
            {
                return string.Format(SquareHeroes.Resources.Strings.UnlockText_Achievement, AchievementManager.GetByKey(UnlockAtAchievement).Name);
            }
            return string.Format(SquareHeroes.Resources.Strings.UnlockText_Level, this.UnlockAtLevel);
        }
    }
}
