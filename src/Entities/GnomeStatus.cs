/*
 * Carries a capture zone's state across the network, and ReadFromPacket must read fields in the
 * exact order WriteToPacket writes them. A zero AmountCaptured sends only a false flag, which
 * reads back as a default status with null PlayersInZone. Both ends check GameStatus team mode to
 * choose between team counts plus capturing faction and a single capturing player id, so they must
 * agree on the mode.
 */
using Gnomic;
using Gnomic.Entities;
using Gnomic.Graphics.Anim;
using Gnomic.Sound;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
	public struct GnomeStatus
	{
		public bool IsBeingCaptured;
		public float AmountCaptured;
		public ushort[] PlayersInZone;
		public int RedInZone;
		public int BlueInZone;
		public Faction FactionCapturing;
		public ushort PlayerCapturing;

		public void WriteToPacket ( PacketWriter writer )
		{
			// The flag that ReadFromPacket stores in IsBeingCaptured comes from AmountCaptured,
			// not from IsBeingCaptured.
			if ( AmountCaptured == 0 )
			{
				writer.WriteBool ( false );
				return;
			}

			writer.WriteBool ( true );
			// Counts are cast to byte, so 256 players would be sent as 0.
			writer.WriteByte ( (byte)PlayersInZone.Length );
			foreach ( ushort player in PlayersInZone )
			{
				writer.WriteUInt16 ( player );
			}

			if ( GameStatus.Instance.IsAnyTeamMode )
			{
				writer.WriteByte ( (byte)RedInZone );
				writer.WriteByte ( (byte)BlueInZone );
				writer.WriteInt32 ( (int)FactionCapturing );
			}
			else
			{
				writer.WriteUInt16 ( PlayerCapturing );
			}

			writer.WriteSingle ( AmountCaptured );
		}

		public static GnomeStatus ReadFromPacket ( PacketReader reader )
		{
			GnomeStatus ret = new GnomeStatus ();

			ret.IsBeingCaptured = reader.ReadBoolean ();
			if ( !ret.IsBeingCaptured )
			{
				return ret;
			}

			int readLength = reader.ReadByte ();
			ret.PlayersInZone = new ushort[readLength];
			for ( int i = 0; i < readLength; i ++ )
			{
				ret.PlayersInZone [i] = reader.ReadUInt16 ();
			}

			if ( GameStatus.Instance.IsAnyTeamMode )
			{
				ret.RedInZone = reader.ReadByte ();
				ret.BlueInZone = reader.ReadByte ();
				ret.FactionCapturing = (Faction)reader.ReadInt32 ();
			}
			else
			{
				ret.PlayerCapturing = reader.ReadUInt16 ();
			}

			ret.AmountCaptured = reader.ReadSingle ();

			return ret;
		}
	} 
}
