/*
 * Packs achievement progress into one 64-bit field, using each AchievementKey value as a bit mask.
 * Keys are set, cleared and tested with bitwise operations, two statuses merge by OR, and the
 * field is stored and read as a single Int64.
 */
using Gnomic.Binary;
using SquareHeroes.Profile;
using System.IO;

namespace SquareHeroes.Profile
{
    public class AchievementStatus
    {
        private long statusBits;
        public long StatusBits
        {
            get { return statusBits; }
        }

        public AchievementStatus()
        {
        }

        public AchievementStatus(long statusBits)
        {
            this.statusBits = statusBits;
        }

        public bool GetIsComplete(AchievementKey key)
        {
            // Returns true if any bit of the key is set, so a key spanning several bits counts as
            // complete when only one of them is.
            return ((statusBits & (long)key) != 0);
        }

        public bool GetIsAllComplete(long bitMask)
        {
            // Returns true only when every bit in the mask is set. A mask of 0 always gives true.
            return ((statusBits & bitMask) == bitMask);
        }

        public void SetIsComplete(AchievementKey key)
        {
            statusBits |= (long)key;
        }

        public void UnSetIsComplete(AchievementKey key)
        {
            statusBits &= ~(long)key;
        }

        /// <summary>
        /// Reads one Int64 whatever the version value is.
        /// </summary>
        public static AchievementStatus FromBinary(BinaryReader reader, ushort version)
        {
            return new AchievementStatus(reader.ReadInt64());
        }

        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(statusBits);
        }

        internal void MergeInAchievements(AchievementStatus otherStatus)
        {
            // OR merge: anything complete on either side stays complete, and nothing is cleared.
            statusBits |= otherStatus.statusBits;
        }

        internal void Reset()
        {
            statusBits = 0L;
        }
    }
}
