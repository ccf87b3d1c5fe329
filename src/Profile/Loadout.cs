/*
 * Stores the weapon choices of one loadout as single bytes and converts them to and from network
 * packets and binary streams. GetSlotValue and SetSlotValue map the five weapon slots onto Slot1
 * to Slot5. Slot6 is reachable only through its field, but every serializer still writes and reads
 * it.
 */
using System;
using SquareHeroes.Weapons;
using Microsoft.Xna.Framework.Net;
using System.IO;

namespace SquareHeroes.Profile
{
	/// <summary>
	/// Contains weapons player chose for a certain loadout
	/// Used for storing in gamerprofile and sending over network
	/// </summary>
	public class Loadout
	{
		public byte Slot1;
		public byte Slot2;
		public byte Slot3;
		public byte Slot4;
		public byte Slot5;

		public byte Slot6;

		public int GetSlotValue(WeaponSlot slot)
		{
			switch (slot)
			{
				case WeaponSlot.Melee:
					return Slot1;
					
				case WeaponSlot.Light:
					return Slot2;
					
				case WeaponSlot.Heavy:
					return Slot3;

				case WeaponSlot.Explosive:
					return Slot4;

				case WeaponSlot.Special:
					return Slot5;
					
				default:
					throw new ArgumentException("WeaponSlot not valid");
			}
		}

		/// <summary>
		/// The byte cast keeps only the low eight bits, so 300 is stored as 44.
		/// </summary>
		public void SetSlotValue(WeaponSlot slot, int value)
		{
			switch (slot)
			{
				case WeaponSlot.Melee:
					Slot1 = (byte)value;
					break;
					
				case WeaponSlot.Light:
					Slot2 = (byte)value;
					break;

				case WeaponSlot.Heavy:
					Slot3 = (byte)value;
					break;

				case WeaponSlot.Explosive:
					Slot4 = (byte)value;
					break;

				case WeaponSlot.Special:
					Slot5 = (byte)value;
					break;

				default:
					throw new ArgumentException("WeaponSlot not valid");
			}
		}

		/// <summary>
		/// Writes six bytes in order Slot1 to Slot6; ReadFromPacket reads them back in the same
		/// order.
		/// </summary>
		internal void WriteToPacket(PacketWriter packet)
		{
			packet.WriteByte(Slot1);
			packet.WriteByte(Slot2);
			packet.WriteByte(Slot3);
			packet.WriteByte(Slot4);
			packet.WriteByte(Slot5);
			packet.WriteByte(Slot6);
		}

		internal void ReadFromPacket(PacketReader packet)
		{
			Slot1 = packet.ReadByte();
			Slot2 = packet.ReadByte();
			Slot3 = packet.ReadByte();
			Slot4 = packet.ReadByte();
			Slot5 = packet.ReadByte();
			Slot6 = packet.ReadByte();
		}

		public Loadout()
		{
		}

		/// <summary>
		/// Slot6 is left at 0.
		/// </summary>
		public Loadout(byte slot1, byte slot2, byte slot3, byte slot4, byte slot5)
		{
			Slot1 = slot1;
			Slot2 = slot2;
			Slot3 = slot3;
			Slot4 = slot4;
			Slot5 = slot5;
		}

		/// <summary>
		/// Reads the six bytes that ToBinary writes, in the same order; the version argument does
		/// not change what is read.
		/// </summary>
		public static Loadout FromBinary(BinaryReader reader, UInt16 version)
		{
			return new Loadout()
			{
				Slot1 = reader.ReadByte(),
				Slot2 = reader.ReadByte(),
				Slot3 = reader.ReadByte(),
				Slot4 = reader.ReadByte(),
				Slot5 = reader.ReadByte(),
				Slot6 = reader.ReadByte()
			};
		}

		public void ToBinary(BinaryWriter writer)
		{
			writer.Write(Slot1);
			writer.Write(Slot2);
			writer.Write(Slot3);
			writer.Write(Slot4);
			writer.Write(Slot5);
			writer.Write(Slot6);
		}
	}
}
