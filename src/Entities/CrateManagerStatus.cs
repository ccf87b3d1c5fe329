/*
 * Holds a snapshot of crate spawn state that is sent as a flat byte stream, so another machine can
 * rebuild which crates exist. WriteToPacket and ReadFromPacket must keep the same field order. The
 * three crate arrays run in parallel and are indexed by crate.
 */
using Microsoft.Xna.Framework.Net;
using System;

namespace SquareHeroes.Entities
    {
    public class CrateManagerStatus
        {
        public Boolean HasAnyCratesSpawned;

        public Byte CurrentSpawnId;

        public Byte[] CratesSpawnIds;
        public Byte[] CratesPositions;
        /// <summary>
        /// The pickup each crate holds, as a PickupType value.
        /// </summary>
        public Byte[] CratesPickUpIds;

        public void WriteToPacket(PacketWriter writer)
            {
            writer.WriteBool (HasAnyCratesSpawned);
            writer.WriteByte (CurrentSpawnId);
            if (HasAnyCratesSpawned)
                {
                // The count travels as a single byte, so it can only hold 0 to 255 crates.
                // CratesPositions and CratesPickUpIds must be at least as long as CratesSpawnIds.
                writer.WriteByte ((byte)CratesSpawnIds.Length);
                for (int i = 0; i < CratesSpawnIds.Length; i++)
                    {
                    // Each crate takes three interleaved bytes, in the order spawn id, position,
                    // pickup.
                    writer.WriteByte (CratesSpawnIds [i]);
                    writer.WriteByte (CratesPositions [i]);
                    writer.WriteByte (CratesPickUpIds [i]);
                    }
                }
            }

        public static CrateManagerStatus ReadFromPacket(PacketReader reader)
            {
            CrateManagerStatus s = new CrateManagerStatus ();

            s.HasAnyCratesSpawned = reader.ReadBoolean ();
            s.CurrentSpawnId = reader.ReadByte ();
            // The arrays are read only when the flag was set, matching the writer. Otherwise they
            // stay null.
            if (s.HasAnyCratesSpawned)
                {
                int count = reader.ReadByte ();
                s.CratesSpawnIds = new byte [count];
                s.CratesPositions = new byte [count];
                s.CratesPickUpIds = new byte [count];
                for (int i = 0; i < count; i++)
                    {
                    s.CratesSpawnIds [i] = reader.ReadByte ();
                    s.CratesPositions [i] = reader.ReadByte ();
                    s.CratesPickUpIds [i] = reader.ReadByte ();
                    }
                }
            return s;
            }
        }
    }
