/*
 * Holds a snapshot of a level's state and copies it to or from a network packet. ReadFromPacket
 * must consume fields in exactly the order WriteToPacket emits them. The gnome and team sections
 * carry no marker and are chosen by the GameStatus mode flags, so both ends need the same mode.
 * The crate section is preceded by a presence flag instead.
 */
using System.Collections.Generic;
using Gnomic.Audio;
using Gnomic.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
namespace SquareHeroes
{
	public class LevelStatus
	{
		public LevelState LevelState;
		public float Seconds;
		public KeyValuePair<ushort, PlayerState>[] PlayerStates;
		public GnomeSpawnManagerStatus GnomeSpawnManagerStatus;
		public GnomeStatus GnomeStatus;
		public CrateManagerStatus CrateManagerStatus;
		public Faction Faction;

		public bool IsFirstKillDone;
		public byte RedScore, BlueScore;
		
		public void WriteToPacket(PacketWriter writer)
		{
			writer.WriteByte((byte)LevelState);
			writer.WriteSingle(Seconds);
			writer.WriteInt32((int)this.Faction);

			// The count is sent as one byte, so the array must hold at most 255 entries for the
			// reader to see them all.
			writer.WriteByte((byte)PlayerStates.Length);
			foreach (KeyValuePair<ushort, PlayerState> state in PlayerStates)
			{
				writer.WriteUInt16(state.Key);
				state.Value.WriteToPacket(writer);
			}
			
			// There is no flag here; the reader relies on its own mode to know whether these two
			// sections follow.
			if (GameStatus.Instance.IsAnyGnomeMode)
			{
				GnomeSpawnManagerStatus.WriteToPacket(writer);
				GnomeStatus.WriteToPacket(writer);
			}

			if (CrateManagerStatus == null)
			{
				writer.WriteBool(false);
			}
			else
			{
				writer.WriteBool(true);
				CrateManagerStatus.WriteToPacket(writer);
			}
			
			if (GameStatus.Instance.IsAnyTeamMode)
			{
				writer.WriteByte(RedScore);
				writer.WriteByte(BlueScore);
			}
			
			writer.WriteBool(IsFirstKillDone);
		}
		
		public static LevelStatus ReadFromPacket(PacketReader reader)
		{
			LevelStatus ls = new LevelStatus();
			ls.LevelState = (LevelState)reader.ReadByte();
			ls.Seconds = reader.ReadSingle();
			ls.Faction = (Faction)reader.ReadInt32();
			
			int playerCount = reader.ReadByte();
			ls.PlayerStates = new KeyValuePair<ushort, PlayerState>[playerCount];
			for (int i = 0; i < playerCount; i++)
			{
				ls.PlayerStates[i] = new KeyValuePair<ushort, PlayerState>(
					reader.ReadUInt16(),
					PlayerState.ReadFromPacket(reader));
			}
			
			if (GameStatus.Instance.IsAnyGnomeMode)
			{
				ls.GnomeSpawnManagerStatus = GnomeSpawnManagerStatus.ReadFromPacket(reader);
				ls.GnomeStatus = GnomeStatus.ReadFromPacket(reader);
			}
			
			// Mirrors the true/false marker written before the optional crate status; when it is
			// false, CrateManagerStatus stays null.
			bool hasCrateManager = reader.ReadBoolean();
			if (hasCrateManager)
			{
				ls.CrateManagerStatus = CrateManagerStatus.ReadFromPacket(reader);
			}
			
			if (GameStatus.Instance.IsAnyTeamMode)
			{
				ls.RedScore = reader.ReadByte();
				ls.BlueScore = reader.ReadByte();
			}
			
			ls.IsFirstKillDone = reader.ReadBoolean();
			return ls;
		}
	}
}
