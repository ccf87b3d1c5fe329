/*
 * Reads and writes the completed-level mask for tournaments, marks levels one at a time, unions
 * the mask with another status, and clears it on reset.
 */
using System.IO;

namespace SquareHeroes.Profile
{
    /// <summary>
    /// Each completed tournament level is one bit (by level index) of a 64-bit field, which is
    /// serialized as a single Int64.
    /// </summary>
    public class TournamentStatus
    {
        private long statusBits;
        public long StatusBits
        {
            get { return statusBits; }
        }

        public TournamentStatus()
        {
        }

        public TournamentStatus(long statusBits)
        {
            this.statusBits = statusBits;
        }

        public bool GetIsComplete(int levelIndex)
        {
            // The 1L keeps the shift 64-bit, and C# uses only the low six bits of the count, so
            // level 3 tests mask 8 and level 64 would test bit 0.
            return ((statusBits & (1L << levelIndex)) != 0);
        }

        public void SetIsComplete(int levelIndex)
        {
            statusBits |= (1L << levelIndex);
        }

        public static TournamentStatus FromBinary(BinaryReader reader, ushort version)
        {
            // The version argument is ignored; every version reads the same single Int64.
            return new TournamentStatus(reader.ReadInt64());
        }

        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(statusBits);
        }

        internal void MergeInTournament(TournamentStatus otherStatus)
        {
            // A bitwise OR keeps a level complete if either status has it, and never clears one.
            statusBits |= otherStatus.statusBits;
        }

        internal void Reset()
        {
            statusBits = 0L;
        }
    }
}
