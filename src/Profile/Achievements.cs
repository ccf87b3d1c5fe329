/*
 * Profile types: achievement keys as bit flags, an interface for level-gated unlocks, achievement
 * trigger events, profile parse outcomes, and a pairing of an achievement with the profile that
 * earned it.
 */
using System;

namespace SquareHeroes.Profile
{
    #region ENUMS

    /// <summary>
    /// Each key is one bit of a long, so a set of earned achievements fits in a single value.
    /// Example: FirstKill | DoubleKill = 1 + 64 = 65. The shifts are int expressions, and the
    /// highest one, 1 &lt;&lt; 30, still fits in an int.
    /// </summary>
    [Flags]
    public enum AchievementKey : long
    {
        None                        = 0,

        FirstKill                   = 1 << 0,
        Survivor                    = 1 << 1,
        Sapper                      = 1 << 2,
        HiTech                      = 1 << 3,
        GoodSamaritan               = 1 << 4,
        HostHero                    = 1 << 5,
        DoubleKill                  = 1 << 6,
        TripleKill                  = 1 << 7,
        QuadrupalKill               = 1 << 8,
        MegaKill                    = 1 << 9,
        Winning                     = 1 << 10,
        Rasputin                    = 1 << 11,
        AmmoDrop                    = 1 << 12,  
        Medic                       = 1 << 13,  
        Bombardier                  = 1 << 14,
        GnomeStealer                = 1 << 15,
        Sparkling                   = 1 << 16,
        Rampage                     = 1 << 17,
        Dominating                  = 1 << 18,
        LanParty                    = 1 << 19,
        Gladiator                   = 1 << 20,
        CarryTeam                   = 1 << 21,
        KingSlayer                  = 1 << 22,
        Archer                      = 1 << 23,
        Kamikaze                    = 1 << 24,
        DieHard                     = 1 << 25,
        Perfect                     = 1 << 26,
        Arsonist                    = 1 << 27,
        AchievementHunter           = 1 << 28,
        GnomeHunter                 = 1 << 29,
        Rookie                      = 1 << 30,
    }

    /// <summary>
    /// Implementers report the level at which they unlock.
    /// </summary>
    internal interface IUnlockable
    {
        int UnlockAtLevel { get; }
    }

    /// <summary>
    /// Events that can trigger achievement checks. AchievementAwarded can itself be an event.
    /// </summary>
    public enum AchievementEvent
    {
        SignedIn,
        MadeKill,
        LevelCompleted,
        GnomeCaptured,
        BonusCombo,
        TutorialComplete,
        BagWeaponEffectApplied,
        AchievementAwarded,
    }

    public enum ParseProfileResult : int
    {
        /// <summary>
        /// The two failure outcomes come first, so Success has the value 2, not 0.
        /// </summary>
        FailedProfileForNewerVersion,
        FailedCorrupted,
        Success,
    }
    #endregion

    #region STRUCTS

    /// <summary>
    /// Ties an awarded Achievement to the PlayerProfile that earned it.
    /// </summary>
    internal struct AchievementAward
    {
        internal Achievement Achievement;
        internal PlayerProfile PlayerProfile;
    }
    #endregion
}//End of namespace SquareHeroes.Profile
