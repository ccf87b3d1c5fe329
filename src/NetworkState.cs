/*
 * Networking state types: bit flags for the fields of a player state, what a sticky bomb stuck to,
 * kinds of stashed packets, and parameter structs for player spawns and level starts.
 */
using System;
using System.Collections.Generic;
using Gnomic.Coll;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;

namespace SquareHeroes
{
    #region ENUMS

    /// <summary>
    /// Each field is one bit of a byte, so up to 8 fields can be flagged together. Example: HPRatio
    /// | Position = 33.
    /// </summary>
    [Flags]
    internal enum PlayerStates : byte
    {
        None        = 0,
        HPRatio     = 1,
        AmmoRatio   = 2,
        Loot        = 4,
        Kills       = 8,
        Deaths      = 16,
        Position    = 32,
        AlienKills  = 64,
        BotPath     = 128,
    }

    enum StickStuckToType : byte
    {
        Terrain,
        Player,
        Enemy,
    }

    internal enum StashedNetworkPacketType : int
    {
        StickyBombStuck,
        RemoveStickyBombJoint,
        PlayerDeath,
        PlayerSpawn,
        StartLevel,
    }

    #endregion

    #region STRUCTS

    internal struct PlayerSpawnParams
    {
        /// <summary>
        /// Ushort player id, the same key type used by StartLevelParams.
        /// </summary>
        internal ushort PlayerId;
        internal Vector2 Pos;
        internal float Delay;
    }

    internal struct StartLevelParams
    {
        /// <summary>
        /// One id and state pair per player, as an array rather than a dictionary.
        /// </summary>
        internal KeyValuePair<ushort, PlayerState>[] PlayerStates;
    }

    #endregion
}//End of namespace SquareHeroes
