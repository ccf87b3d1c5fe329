using System;
using Microsoft.Xna.Framework;

namespace SquareHeroes
{
    #region ENUMS

    public enum BotSkill : int
    {
        Idiotic = 0,
        Easy,
        Medium,
        Hard,
        Elite,
    }

    /// <summary>
    /// Bit flags for physics categories; each XCollidesWith value is the mask of categories X
    /// reacts to.
    /// </summary>
    public enum CollisionCategory : int
    {
        Default                     = 0,
        Terrain                     = 0x1,       //1
        Player                      = 0x2,       //2
        PlayerBullet                = 0x4,       //4
        OtherPlayers                = 0x8,       //8
        Enemy                       = 0x10,      //16
        EnemyBullet                 = 0x20,      //32
        EnemyGib                    = 0x40,      //64
        Sensor                      = 0x80,      //128
        Pickup                      = 0x100,     //256
        Crate                       = 0x200,     //512 
        BlueFaction                 = 0x400,     //1024
        RedFactionBullets           = 0x800,     //2048
        RedFaction                  = 0x1000,    //4096
        BlueFactionBullets          = 0x2000,    //8192
        PlayerMelee                 = 0x4000,    //16384 
        Skull                       = 0x8000,    //32768
        Mine                        = 0x10000,   //65536

        /// <summary>
        /// All 31 positive bits are set, covering every category.
        /// </summary>
        TerrainCollidesWith                 = 0x7FFFFFFF, //almost everything
        PlayerCollidesWith                  = Terrain | Enemy | EnemyBullet | Pickup | Crate,
        PlayerBulletCollidesWith            = Terrain | OtherPlayers | Enemy | EnemyBullet | Crate,
        PlayerMeleeCollidesWith             = Terrain | PlayerBullet | OtherPlayers | Enemy | EnemyBullet | Crate,
        EnemyCollidesWith                   = Player | PlayerBullet  | PlayerMelee | Terrain,
        EnemyShipCollidesWith               = Player | PlayerBullet  | PlayerMelee,
        EnemyBulletCollidesWith             = Player | Terrain | PlayerBullet,
        EnemyGibCollidesWith                = Terrain | Crate,
        SensorCollidesWith                  = Player,
        PickupCollidesWith                  = Player | Pickup | Terrain | Skull,
        CrateCollidesWith                   = Terrain | Player | PlayerBullet | PlayerMelee,
        GravityFieldCollidesWith            = Pickup,
        SkullCollidesWith                   = Pickup | Terrain,
        MineCollidesWith                    = Terrain | PlayerBullet,
    }//End of Enum

    [Flags]
    public enum Faction : int
    {
        None    = 0,
        /// <summary>
        /// Faction values reuse the collision bits, so a faction can be cast directly into a
        /// collision category.
        /// </summary>
        Blue    = (int)CollisionCategory.BlueFaction,
        Red     = (int)CollisionCategory.RedFaction,
    }//End of Enum

    internal enum GameEventType : byte
    {
        //list of network packet types (game events)
        SwitchLevels = 0,
    }

    public enum GameMode : int
    {
        Survival            = 0,
        Kingslayer          = 1,
        Deathmatch          = 2,
        TeamDeathmatch      = 3,
        GnomeHunt           = 4,
        TeamGnomeHunt       = 5,
        StayAlive           = 6,
        TeamStayAlive       = 7,
    }//End of Enum

    public enum GameSessionType : int
    {
        Offline,
        LAN,
        Internet,
    }

    public enum GetGameSettingsResult : byte
    {
        Success,
        NoLongerExists,
    }

    public struct InputButton
    {
        public Entities.PlayerInputs Input;
        public Gnomic.Inputs.GamePadButton Button;
    }

    public struct InputKey
    {
        public Entities.PlayerInputs Input;
        public Gnomic.Inputs.ButtonGeneric Key;
    }

    public enum MapRotation : int
    {
        Off,
        On,
        Random,
    }//End of Enum

    public enum NetworkGameProperty : int
    {
        GameMode,
        Level,
        WinCondition,
        WinValue,
    }

    /// <summary>
    /// ushort, with None as the largest value so it cannot collide with a real character index.
    /// </summary>
    public enum TournamentCharacter : ushort
    {
        AlienKing = 0,
        Robot = 1,
        Monster = 2,
        Octopus = 3,
        Bird = 4,
        Fish = 5,
        Player = 6,
        None = ushort.MaxValue,
    }

    public enum TournamentExtraWinCondition
    {
        None,
        KillingStreak,
        Jackpot,
    }

    public enum TournamentLevelResult : int
    {
        None,

        LoseBadly,  //0 wins, player did not survive at all
        Lose,       //0 wins, player did survive a bit though
        Win,        //survive or win
        WinBig,     //far surpassed opponents numbers
    }//End of Enum

    /// <summary>
    /// Sent as a single byte, so the order is part of the wire format and new entries should only
    /// be appended.
    /// </summary>
    internal enum NetworkPacketType : byte
    {
        //list of network packet types
        PlayerState,                    //Vitals about player
        PlayerInputUpdate,              //Update on single player input
        PlayerAngleUpdate,              //Update on player angle
        PlayerWeaponType,               //Sets what weapon a player's using
        PlayerBagEquipped,              //Indicates whether a player's bag's equipped
        GameEvent,                      //Something important happened that's worth sending to the front-end
        Chat,                           //A chat message has been sent!
        ChatType,                       //A chat message type has been sent!
        PlayerDeath,                    //A player has died
        PlayerSpawn,                    //A player has spawned
        RequestGameSettings,            //A message has been sent requesting a copy of the game settings
        RequestPostJoinSettings,        //A message has been sent requesting a copy of game settings after we received them the first time
        GameSettings,                   //Packet contains game mode, winning condition, etc.
        SpawnEnemy,                     //An enemy has been spawned
        EnemyState,                     //the state of an enemy
        EnemyKilledByPlayer,            //An enemy has been killed by a player
        BotState,                       //the state of a bot (vitals)
        BotTargetChange,                //the target of a bot has changed (real players target the player object who's sending the packet)
        BotFiredWeapon,                 //bot has fired bullets
        BotWeaponType,                  //the weapon type of a bot has changed
        BotBagEquipped,                 //the bag visibility of a bot has changed
        BotAdded,                       //a bot has been added, and should be created on the client-side
        PlayerFactionChange,            //player's faction changed
        StartLevel,                     //all players ready, level is being restarted
        SpawnCrate,                     //crate has been spawned
        CrateDestroyed,                 //crate has been destroyed
        LoadoutChanged,                 //whenever player changes loadout/sets a new loadout
        BagWeaponFired,                 //bag weapon as been fired
        KickPlayer,                     //player has been kicked
        SwitchTeams,                    //whenever players want to switch teams
        RequestSwitchTeams,             //client requesting switch teams
        SpawnGnome,                     //gnome has been spawned
        GnomeTeamCaptured,              //gnome just captured it's team
        GnomePlayerCaptured,            //gnome just captured a player
        NotifyMachineReady,             //client is ready to start match
        NotifyMatchEnded,               //server notifies that the match has ended
        BombState,                      //state of a sticky bomb (pos, velocity, angle, etc)
        ProximityMineCountdown,         //a proximity mine has begun counting down
        PlayerFiredWeapon,              //player has fired weapons
        WeaponStartedHoldingDown,       //player started holding mouse button down
        VoteStartRequest,               //request to start a new vote
        VoteStarted,                    //vote has been started
        Vote,                           //a vote has been cast
        VoteEnded,                      //a vote has ended
    }

    internal struct VisiblePoint
    {
        public Vector2 Position;
        public double RemoveTime;
    }

    public enum VoteType : int
    {
        KickPlayer,
        AddBots,
        RemoveBots,
        ChangeScenario,
        NextMatch,
    }

    public enum WinCondition : int
    {
        None,
        Minutes,
        Kills,
        TeamKills,
        Gnomes,
        Lives,
        TeamLives,
    }

    #endregion
}//End of namespace
