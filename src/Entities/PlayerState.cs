/*
 * Network snapshots of a player, each written and read field by field with PacketWriter and
 * PacketReader in a fixed order. PlayerState packs four booleans into one flags byte and nests
 * PlayerStatistics at the end of its layout. PlayerLoadout reads a hat value and six slot bytes
 * and copies them onto a PlayerProfile. Reader and writer must consume fields in exactly the same
 * order and sizes, or every later field in the packet is misread.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;

namespace SquareHeroes.Entities
{
    public struct PlayerStatistics
    {
        /// <summary>
        /// Kills, Score and Deaths are bytes, so each is limited to 0 to 255 on the wire.
        /// </summary>
        public byte Kills;
        public byte Score;
        public byte Deaths;
        public ushort AlienKills;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteByte(this.Kills);
            writer.WriteByte(this.Score);
            writer.WriteByte(this.Deaths);
            // AlienKills is written only in co-op mode, and ReadFromPacket makes the same check.
            // Sender and receiver must agree on IsAnyCoopMode, or the stream is off by two bytes.
            if (GameStatus.Instance.IsAnyCoopMode)
            {
                writer.WriteUInt16(this.AlienKills);
            }
        }

        public static PlayerStatistics ReadFromPacket(PacketReader reader)
        {
            PlayerStatistics s = new PlayerStatistics();
            s.Kills = reader.ReadByte();
            s.Score = reader.ReadByte();
            s.Deaths = reader.ReadByte();
            if (GameStatus.Instance.IsAnyCoopMode)
            {
                s.AlienKills = reader.ReadUInt16();
            }
            return s;
        }
    }

    public struct PlayerLoadout
    {
        // Loadout
        ushort Hat;
        /// <summary>
        /// Slots are private and are set only by ReadFromPacket.
        /// </summary>
        byte Slot1;
        byte Slot2;
        byte Slot3;
        byte Slot4;
        byte Slot5;
        byte Slot6;

        internal void ApplyToProfile(PlayerProfile profile)
        {
            profile.Hat = this.Hat;
            profile.Loadout.Slot1 = this.Slot1;
            profile.Loadout.Slot2 = this.Slot2;
            profile.Loadout.Slot3 = this.Slot3;
            profile.Loadout.Slot4 = this.Slot4;
            profile.Loadout.Slot5 = this.Slot5;
            profile.Loadout.Slot6 = this.Slot6;
        }

        /// <summary>
        /// Consumes 8 bytes: a 2-byte hat value, then the six slot bytes in order.
        /// </summary>
        internal static PlayerLoadout ReadFromPacket(PacketReader packet)
        {
            PlayerLoadout ps = new PlayerLoadout();
            ps.Hat = packet.ReadUInt16();
            ps.Slot1 = packet.ReadByte();
            ps.Slot2 = packet.ReadByte();
            ps.Slot3 = packet.ReadByte();
            ps.Slot4 = packet.ReadByte();
            ps.Slot5 = packet.ReadByte();
            ps.Slot6 = packet.ReadByte();
            return ps;
        }
    }

    public struct PlayerState
    {
        /// <summary>
        /// Each flag is a single bit, so all four fit in the one byte that is sent over the
        /// network.
        /// </summary>
        [Flags]
        private enum PlayerStateFlags : byte
        {
            IsAlive = 0x01,
            IsActivated = 0x02,
            IsReady = 0x04,
            IsBagEquipped = 0x08
        };

        PlayerStateFlags flags;

        public Vector2 Pos;
        public Faction Faction;
        public PlayerStatistics Stats;
        public WeaponType WeaponType;

        public bool IsAlive
        {
            get { return GetIsFlagSet(PlayerStateFlags.IsAlive); }
            set { SetFlag(PlayerStateFlags.IsAlive, value); }
        }

        public bool IsActivated
        {
            get { return GetIsFlagSet(PlayerStateFlags.IsActivated); }
            set { SetFlag(PlayerStateFlags.IsActivated, value); }
        }

        public bool IsReady
        {
            get { return GetIsFlagSet(PlayerStateFlags.IsReady); }
            set { SetFlag(PlayerStateFlags.IsReady, value); }
        }

        public bool IsBagEquipped
        {
            get { return GetIsFlagSet(PlayerStateFlags.IsBagEquipped); }
            set { SetFlag(PlayerStateFlags.IsBagEquipped, value); }
        }

        private bool GetIsFlagSet(PlayerStateFlags flag)
        {
            // True only when every bit of flag is set. For these single-bit flags, that is a test
            // of that one bit.
            return (flags & flag) == flag;
        }

        private void SetFlag(PlayerStateFlags flag, bool isSet)
        {
            if (isSet)
            {
                flags |= flag;
            }
            else
            {
                // Clears only the given bit and leaves the others unchanged.
                flags &= ~flag;
            }
        }

        public void WriteToPacket(PacketWriter writer)
        {
            // Layout: 8-byte vector, 4-byte faction, 1 flags byte and 1 weapon byte, then
            // statistics of 3 bytes, or 5 in co-op. That gives 17 or 19 bytes in all.
            writer.WriteVector2(this.Pos);
            writer.WriteInt32((int)this.Faction);
            writer.WriteByte((byte)this.flags);
            writer.WriteByte((byte)this.WeaponType);
            this.Stats.WriteToPacket(writer);
        }

        public static PlayerState ReadFromPacket(PacketReader reader)
        {
            PlayerState ps = new PlayerState();
            ps.Pos = reader.ReadVector2();
            ps.Faction = (Faction)reader.ReadInt32();
            // The flags byte is restored as-is, so all four booleans come back together.
            ps.flags = (PlayerStateFlags)reader.ReadByte();
            ps.WeaponType = (WeaponType)reader.ReadByte();
            ps.Stats = PlayerStatistics.ReadFromPacket(reader);
            return ps;
        }
    }
}
