/*
 * Shared entity enumerations: kill combo types, damage sources, enemy behaviours, gnome spawner
 * states, level marker kinds, the level's match phases, pickup kinds and player input actions.
 */
using Gnomic;

namespace SquareHeroes.Entities
{
    #region ENUMS
    /// <summary>
    /// The only enum here without a public modifier, so it is internal to its assembly.
    /// </summary>
    enum ComboType
    {
        FirstKill = 0,
        DoubleKill,
        MultiKill,
        MegaKill,
        DevastationKill,
        KillingStreak,
        StreakBreaker,
        Suicidal,
        Jackpot,
    }//End of Enum

    public enum DamageType
    {
        Unspecified,
        Touch,
        Projectile,
        Explosion,
        Melee,
        /// <summary>
        /// Marks damage that arrives from the network rather than being caused locally.
        /// </summary>
        Network, //damage is sent over a network
    }

    public enum EnemyBehaviourType
    {
        Aggressive,
        Explosive,
        Shooter,
        Ship,
    }//End of Enum

    public enum GnomeSpawnManagerState : int
    {
        SpawningGnome = 0,
        GnomeSpawned,
        Stopped,
    }

    /// <summary>
    /// CrateManager gathers CrateSpawn markers to place crates.
    /// </summary>
    public enum LevelMarkerType
    {
        PlayerSpawn,
        CrateSpawn,
        GnomeSpawn,
    }

    /// <summary>
    /// CrateManager spawns crates only while the level is InGame.
    /// </summary>
    public enum LevelState
    {
        WaitingForPlayers,
        CountingDownToStartGame,
        InGame,
        PostGame,
    }

    /// <summary>
    /// Values are stored as int crate pickup ids and cast to byte when crate spawns are sent over
    /// the network.
    /// </summary>
    public enum PickupType : int
    {
        Ammo = 0,
        Health,
        PlayerSkull,
        Coin,
        JewelRed,
        JewelBlue,
        JewelPurple,
        JewelRandom,
    }

    public enum PlayerInputs
    {
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
        AttackUp,
        AttackDown,
        AttackLeft,
        AttackRight,
        ToggleMelee,
        CycleWeapons,
        Attack,
        Chat,
        SetWeapon1,
        SetWeapon2,
        SetWeapon3,
        SetWeapon4,
        SetWeapon5,
        ShowScores,
        ShowConsole,
    }//End of Enum
    #endregion
}//End of namespace SquareHeroes.Entities
