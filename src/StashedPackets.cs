using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Gnomic.Graphics;
using Microsoft.Xna.Framework.Content;


namespace SquareHeroes
{
	/// <summary>
	/// Packet that came in early, but the game state it refers to has not been reached yet
	/// </summary>
	internal class StashedNetworkPacket
	{
		internal StashedNetworkPacketType Type;
		internal NetworkGamer SenderGamer;
		internal Entities.Player senderPlayer;
		/// <summary>
		/// Holds one of the params classes below, chosen by Type, and must be cast back to that
		/// class.
		/// </summary>
		internal Object Params;
		/// <summary>
		/// Frames left before this packet may be applied.
		/// </summary>
		internal int FramesTillApply;
		/// <summary>
		/// Counts up from zero on arrival, so it stays the packet's age even while it waits.
		/// </summary>
		internal float Ellapsed;				// How many seconds have passed since this was received
	}


	/// <summary>
	/// This object is used when a Sticky, that just affixed to the terrain, tried to attach to a "future" sticky.
	/// We can't connect it yet, so we packet it away until we can.
	/// </summary>
	internal class StickyStuckToTerrainParams
	{
		internal Vector2 Pos;

	}



	/// <summary>
	/// This object is used when notice is sent over the network that a sticky has been attached to another sticky.
	/// </summary>
	internal class StickyStuckToEntityParams
	{
		internal bool IsPlayer;			// Attached to a player or to another sticky?
		/// <summary>
		/// Looks up the player or the sticky that this one is attached to, as IsPlayer says.
		/// </summary>
		internal ushort NetworkId;
		internal Vector2 Offset;
	}

	/// <summary>
	/// This object is used when notice is sent over the network that a player has died.
	/// </summary>
	internal class PlayerDeathParams
	{
		internal ushort VictimId;
		internal ushort AttackerId;
		internal SquareHeroes.Weapons.WeaponType KillWeaponType;
	}


}
