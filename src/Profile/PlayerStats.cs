/*
 * Keeps a profile's lifetime counters and turns their growth into XP. GetXPDifference prices the
 * increase over a previous snapshot. GetXPDifferenceAndApplyTo also advances that snapshot, so
 * repeated calls award each event once. FromBinary reads every saved layout by version, while
 * ToBinary always writes the newest full layout. MergeInPlayerStats combines two copies of a
 * profile by taking the larger value of each counter.
 */
using System.IO;
using System.Linq;

namespace SquareHeroes.Profile
{
    public class PlayerStats
    {
        public const int XP_KILL_3_ALIENS = 1;

        /// <summary>
        /// These are XP weights per counted event. GetXPDifference multiplies each weight by the
        /// increase of its counter.
        /// </summary>
        private const int XP_GAME_WON = 15;
        private const int XP_KILL_BOT = 2;
        private const int XP_KILL_PLAYER = 5;
        private const int XP_KILL_DOUBLE = 10;
        private const int XP_KILL_MULTI = 20;
        private const int XP_KILL_MEGA = 30;
        private const int XP_KILL_DEVO = 40;
        private const int XP_KILL_STREAK = 10;
        private const int XP_KILL_STREAKBREAK = 5;
        private const int XP_KILL_FIRST = 5;
        private const int XP_CAPTURE_GNOME = 10;

        /// <summary>
        /// The ushort counters wrap past 65535. KillsAlien is the only 32-bit counter.
        /// </summary>
        public ushort KillsPlayer;
        public ushort KillsBot;
        public uint KillsAlien;

        public ushort DeathsPlayer;
        public ushort DeathsBot;
        public ushort DeathsAlien;
        public ushort DeathsSelf;

        public ushort GamesPlayedInternet;
        public ushort GamesPlayedLan;
        public ushort GamesPlayedLocal;
        public ushort GamesPlayedTournament;

        public ushort GamesWonInternet;
        public ushort GamesWonLan;
        public ushort GamesWonLocal;
        public ushort GamesWonTournament;

        public ushort GamesPlayedDeathmatch;
        public ushort GamesPlayedTeamDeathmatch;
        public ushort GamesPlayedGnomeHunt;
        public ushort GamesPlayedTeamGnomeHunt;
        public ushort GamesPlayedCoop;

        public ushort GamesWonDeathmatch;
        public ushort GamesWonTeamDeathmatch;
        public ushort GamesWonGnomeHunt;
        public ushort GamesWonTeamGnomeHunt;
        public ushort GamesWonCoop;

        public ushort GnomesCaptured;
        public ushort DoubleKills;
        public ushort MultiKills;
        public ushort FirstKills;
        public ushort KillStreaks;
        public ushort StreaksBroken;
        public ushort KillStreakMax;
        public ushort MegaKills;
        public ushort Devastations;
        public ushort Jackpots;

        public ushort GamesHostedWithRemotePlayers;
        public ushort GamesWonInARow;

        public ushort GamesPlayedLastAlive;
        public ushort GamesPlayedTeamLastAlive;
        public ushort GamesPlayedKingslayer;

        public ushort GamesWonLastAlive;
        public ushort GamesWonTeamLastAlive;
        public ushort GamesWonKingslayer;

        /// <summary>
        /// Each ushort difference is promoted to int, so a counter lower than the snapshot
        /// subtracts XP. Example: bots 10→12, players 2→3 and one more win give 2*2 + 5*1 + 15 =
        /// 24.
        /// </summary>
        public int GetXPDifference(PlayerStats prevStats)
        {
            var ret = XP_KILL_BOT * (KillsBot - prevStats.KillsBot) +
                   XP_KILL_PLAYER * (KillsPlayer - prevStats.KillsPlayer) +
                   XP_KILL_DOUBLE * (DoubleKills - prevStats.DoubleKills) +
                   XP_KILL_MULTI * (MultiKills - prevStats.MultiKills) +
                   XP_KILL_MEGA * (MegaKills - prevStats.MegaKills) +
                   XP_KILL_DEVO * (Devastations - prevStats.Devastations) +
                   XP_KILL_STREAK * (KillStreaks - prevStats.KillStreaks) +
                   XP_KILL_STREAKBREAK * (StreaksBroken - prevStats.StreaksBroken) +
                   XP_KILL_FIRST * (FirstKills - prevStats.FirstKills) +
                   XP_CAPTURE_GNOME * (GnomesCaptured - prevStats.GnomesCaptured) +
                   XP_GAME_WON * (GamesWonTotal - prevStats.GamesWonTotal);
            // The bonus depends on the global coop state at call time, not on these stats. Eight
            // new alien kills give 8/3 = 2 XP.
            if(GameStatus.Instance.IsAnyCoopMode)
            {
                ret += (int)((KillsAlien - prevStats.KillsAlien) / 3u);
            }

            return ret;
        }

        /// <summary>
        /// Only the fields that feed XP are copied. The per-source win counters are copied so that
        /// GamesWonTotal matches, so an immediate second call returns 0.
        /// </summary>
        public int GetXPDifferenceAndApplyTo(PlayerStats prevStats)
        {
            var ret = GetXPDifference(prevStats);

            //update previous stats
            prevStats.KillsBot = KillsBot;
            prevStats.KillsPlayer = KillsPlayer;
            prevStats.DoubleKills = DoubleKills;
            prevStats.MultiKills = MultiKills;
            prevStats.MegaKills = MegaKills;
            prevStats.Devastations = Devastations;
            prevStats.KillStreaks = KillStreaks;
            prevStats.StreaksBroken = StreaksBroken;
            prevStats.FirstKills = FirstKills;
            prevStats.GnomesCaptured = GnomesCaptured;
            prevStats.GamesWonInternet = GamesWonInternet;
            prevStats.GamesWonLan = GamesWonLan;
            prevStats.GamesWonLocal = GamesWonLocal;
            prevStats.GamesWonTournament = GamesWonTournament;
            // Example: snapshot 10 and current 18 move the snapshot to 16, leaving 2 for later.
            // This runs even outside coop mode, so alien kills consumed then earn no XP.
            if( KillsAlien - prevStats.KillsAlien >= 3u)
            {   //prev is always less than or equal; it moves up by the whole threes credited, keeping the rest for later
                prevStats.KillsAlien += (KillsAlien - prevStats.KillsAlien) / 3u * 3u;
            }

            return ret;
        }

        public int GamesPlayedTotal
        {
            // The ushort sums are computed as int and cannot overflow.
            get { return GamesPlayedInternet + GamesPlayedLan + GamesPlayedLocal + GamesPlayedTournament; }
        }

        public int GamesWonTotal
        {
            get { return GamesWonInternet + GamesWonLan + GamesWonLocal + GamesWonTournament; }
        }

        public int KillsDM
        {
            get { return KillsPlayer + KillsBot; }
        }

        public int DeathsDM
        {
            get { return DeathsPlayer + DeathsBot; }
        }

        public float KillDeathRatioDM
        {
            get
            {
                // With no deathmatch deaths the ratio is fixed at 1, whether the kill count is 0
                // or 7.
                if (DeathsDM != 0)
                {
                    return (float)KillsDM / (float)DeathsDM;
                }
                else
                {
                    return 1.0f;
                }
            }
        }

        /// <summary>
        /// version selects the layout, and reads must follow ToBinary's order. Fields absent from
        /// an older layout stay 0.
        /// </summary>
        public static PlayerStats FromBinary(BinaryReader reader, ushort version)
        {
            var stats = new PlayerStats();

            stats.KillsPlayer = reader.ReadUInt16();
            stats.KillsBot = reader.ReadUInt16();
            // Version 1 saved KillsAlien in 16 bits.
            if (version > 1)
            {
                stats.KillsAlien = reader.ReadUInt32();
            }
            else
            {
                stats.KillsAlien = reader.ReadUInt16();
            }

            stats.DeathsPlayer = reader.ReadUInt16();
            stats.DeathsBot = reader.ReadUInt16();
            stats.DeathsAlien = reader.ReadUInt16();
            stats.DeathsSelf = reader.ReadUInt16();

            stats.GamesPlayedInternet = reader.ReadUInt16();
            stats.GamesPlayedLan = reader.ReadUInt16();
            stats.GamesPlayedLocal = reader.ReadUInt16();
            stats.GamesPlayedTournament = reader.ReadUInt16();

            stats.GamesWonInternet = reader.ReadUInt16();
            stats.GamesWonLan = reader.ReadUInt16();
            stats.GamesWonLocal = reader.ReadUInt16();
            stats.GamesWonTournament = reader.ReadUInt16();

            // Version 2 and later add the per-mode counters and the kill-event counters.
            if (version > 1)
            {
                 stats.GamesPlayedDeathmatch = reader.ReadUInt16();
                 stats.GamesPlayedTeamDeathmatch = reader.ReadUInt16();
                stats.GamesPlayedGnomeHunt = reader.ReadUInt16();
                stats.GamesPlayedTeamGnomeHunt = reader.ReadUInt16();
                 stats.GamesPlayedCoop = reader.ReadUInt16();

                stats.GamesWonDeathmatch = reader.ReadUInt16();
                stats.GamesWonTeamDeathmatch = reader.ReadUInt16();
                stats.GamesWonGnomeHunt = reader.ReadUInt16();
                stats.GamesWonTeamGnomeHunt = reader.ReadUInt16();
                stats.GamesWonCoop = reader.ReadUInt16();
                
                stats.GnomesCaptured = reader.ReadUInt16();
                stats.DoubleKills = reader.ReadUInt16();
                stats.MultiKills = reader.ReadUInt16();
                stats.FirstKills = reader.ReadUInt16();
                stats.KillStreaks = reader.ReadUInt16();
                stats.StreaksBroken = reader.ReadUInt16();
                stats.KillStreakMax = reader.ReadUInt16();
            }

            // The thresholds are versions 3, 6 and 12. Versions between them add no fields here.
            if (version > 2)
            {
                stats.MegaKills = reader.ReadUInt16();
                stats.Devastations = reader.ReadUInt16();
                stats.Jackpots = reader.ReadUInt16();
            }

            if (version > 5)
            {
                stats.GamesHostedWithRemotePlayers = reader.ReadUInt16();
                stats.GamesWonInARow = reader.ReadUInt16();
            }

            if(version >= 12)
            {
                stats.GamesPlayedLastAlive = reader.ReadUInt16();
                stats.GamesPlayedTeamLastAlive = reader.ReadUInt16();
                stats.GamesPlayedKingslayer = reader.ReadUInt16();

                stats.GamesWonLastAlive = reader.ReadUInt16();
                stats.GamesWonTeamLastAlive = reader.ReadUInt16();
                stats.GamesWonKingslayer = reader.ReadUInt16();
            }

            return stats;
        }

        /// <summary>
        /// Always writes the version-12 layout. writer.Write picks its overload by field type, so
        /// KillsAlien takes 4 bytes and every other field takes 2. Reading the data back fully
        /// needs a version of 12 or more.
        /// </summary>
        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(KillsPlayer);
            writer.Write(KillsBot);
            writer.Write(KillsAlien);

            writer.Write(DeathsPlayer);
            writer.Write(DeathsBot);
            writer.Write(DeathsAlien);
            writer.Write(DeathsSelf);

            writer.Write(GamesPlayedInternet);
            writer.Write(GamesPlayedLan);
            writer.Write(GamesPlayedLocal);
            writer.Write(GamesPlayedTournament);

            writer.Write(GamesWonInternet);
            writer.Write(GamesWonLan);
            writer.Write(GamesWonLocal);
            writer.Write(GamesWonTournament);

            writer.Write(GamesPlayedDeathmatch);
            writer.Write(GamesPlayedTeamDeathmatch);
            writer.Write(GamesPlayedGnomeHunt);
            writer.Write(GamesPlayedTeamGnomeHunt);
            writer.Write(GamesPlayedCoop);

            writer.Write(GamesWonDeathmatch);
            writer.Write(GamesWonTeamDeathmatch);
            writer.Write(GamesWonGnomeHunt);
            writer.Write(GamesWonTeamGnomeHunt);
            writer.Write(GamesWonCoop);

            writer.Write(GnomesCaptured);
            writer.Write(DoubleKills);
            writer.Write(MultiKills);
            writer.Write(FirstKills);
            writer.Write(KillStreaks);
            writer.Write(StreaksBroken);
            writer.Write(KillStreakMax);

            writer.Write(MegaKills);
            writer.Write(Devastations);
            writer.Write(Jackpots);

            writer.Write(GamesHostedWithRemotePlayers);
            writer.Write(GamesWonInARow);

            writer.Write(GamesPlayedLastAlive);
            writer.Write(GamesPlayedTeamLastAlive);
            writer.Write(GamesPlayedKingslayer);

            writer.Write(GamesWonLastAlive);
            writer.Write(GamesWonTeamLastAlive);
            writer.Write(GamesWonKingslayer);
        }

        /// <summary>
        /// A per-field maximum makes merging the same stats twice harmless. Counts from two devices
        /// are not added: 5 and 8 merge to 8.
        /// </summary>
        public void MergeInPlayerStats(PlayerStats otherStats)
        {
            KillsPlayer = System.Math.Max(KillsPlayer, otherStats.KillsPlayer);
            KillsBot = System.Math.Max(KillsBot, otherStats.KillsBot);
            KillsAlien = System.Math.Max(KillsAlien, otherStats.KillsAlien);

            DeathsPlayer = System.Math.Max(DeathsPlayer, otherStats.DeathsPlayer);
            DeathsBot = System.Math.Max(DeathsBot, otherStats.DeathsBot);
            DeathsAlien = System.Math.Max(DeathsAlien, otherStats.DeathsAlien);
            DeathsSelf = System.Math.Max(DeathsSelf, otherStats.DeathsSelf);

            GamesPlayedInternet = System.Math.Max(GamesPlayedInternet, otherStats.GamesPlayedInternet);
            GamesPlayedLan = System.Math.Max(GamesPlayedLan, otherStats.GamesPlayedLan);
            GamesPlayedLocal = System.Math.Max(GamesPlayedLocal, otherStats.GamesPlayedLocal);
            GamesPlayedTournament = System.Math.Max(GamesPlayedTournament, otherStats.GamesPlayedTournament);

            GamesWonInternet = System.Math.Max(GamesWonInternet, otherStats.GamesWonInternet);
            GamesWonLan = System.Math.Max(GamesWonLan, otherStats.GamesWonLan);
            GamesWonLocal = System.Math.Max(GamesWonLocal, otherStats.GamesWonLocal);
            GamesWonTournament = System.Math.Max(GamesWonTournament, otherStats.GamesWonTournament);

            GamesPlayedDeathmatch = System.Math.Max(GamesPlayedDeathmatch, otherStats.GamesPlayedDeathmatch);
            GamesPlayedTeamDeathmatch = System.Math.Max(GamesPlayedTeamDeathmatch, otherStats.GamesPlayedTeamDeathmatch);
            GamesPlayedGnomeHunt = System.Math.Max(GamesPlayedGnomeHunt, otherStats.GamesPlayedGnomeHunt);
            GamesPlayedTeamGnomeHunt = System.Math.Max(GamesPlayedTeamGnomeHunt, otherStats.GamesPlayedTeamGnomeHunt);
            GamesPlayedCoop = System.Math.Max(GamesPlayedCoop, otherStats.GamesPlayedCoop);

            GamesPlayedLastAlive = System.Math.Max(GamesPlayedLastAlive, otherStats.GamesPlayedLastAlive);
            GamesPlayedTeamLastAlive = System.Math.Max(GamesPlayedTeamLastAlive, otherStats.GamesPlayedTeamLastAlive);
            GamesPlayedKingslayer = System.Math.Max(GamesPlayedKingslayer, otherStats.GamesPlayedKingslayer);

            GamesWonDeathmatch = System.Math.Max(GamesWonDeathmatch, otherStats.GamesWonDeathmatch);
            GamesWonTeamDeathmatch = System.Math.Max(GamesWonTeamDeathmatch, otherStats.GamesWonTeamDeathmatch);
            GamesWonGnomeHunt = System.Math.Max(GamesWonGnomeHunt, otherStats.GamesWonGnomeHunt);
            GamesWonTeamGnomeHunt = System.Math.Max(GamesWonTeamGnomeHunt, otherStats.GamesWonTeamGnomeHunt);
            GamesWonCoop = System.Math.Max(GamesWonCoop, otherStats.GamesWonCoop);

            GamesWonLastAlive = System.Math.Max(GamesWonLastAlive, otherStats.GamesWonLastAlive);
            GamesWonTeamLastAlive = System.Math.Max(GamesWonTeamLastAlive, otherStats.GamesWonTeamLastAlive);
            GamesWonKingslayer = System.Math.Max(GamesWonKingslayer, otherStats.GamesWonKingslayer);

            GnomesCaptured = System.Math.Max(GnomesCaptured, otherStats.GnomesCaptured);
            DoubleKills = System.Math.Max(DoubleKills, otherStats.DoubleKills);
            MultiKills = System.Math.Max(MultiKills, otherStats.MultiKills);
            FirstKills = System.Math.Max(FirstKills, otherStats.FirstKills);
            KillStreaks = System.Math.Max(KillStreaks, otherStats.KillStreaks);
            StreaksBroken = System.Math.Max(StreaksBroken, otherStats.StreaksBroken);
            KillStreakMax = System.Math.Max(KillStreakMax, otherStats.KillStreakMax);

            MegaKills = System.Math.Max(MegaKills, otherStats.MegaKills);
            Devastations = System.Math.Max(Devastations, otherStats.Devastations);
            Jackpots = System.Math.Max(Jackpots, otherStats.Jackpots);

            GamesHostedWithRemotePlayers = System.Math.Max(GamesHostedWithRemotePlayers, otherStats.GamesHostedWithRemotePlayers);
            GamesWonInARow = System.Math.Max(GamesWonInARow, otherStats.GamesWonInARow);
        }

        /// <summary>
        /// All fields are value types, so a memberwise copy is fully independent.
        /// </summary>
        public PlayerStats Clone()
        {
            return (PlayerStats)this.MemberwiseClone();
        }

        public void Reset()
        {
            KillsPlayer = 0;
            KillsBot = 0;
            KillsAlien = 0;

            DeathsPlayer = 0;
            DeathsBot = 0;
            DeathsAlien = 0;
            DeathsSelf = 0;

            GamesPlayedInternet = 0;
            GamesPlayedLan = 0;
            GamesPlayedLocal = 0;
            GamesPlayedTournament = 0;

            GamesWonInternet = 0;
            GamesWonLan = 0;
            GamesWonLocal = 0;
            GamesWonTournament = 0;

            GamesPlayedDeathmatch = 0;
            GamesPlayedTeamDeathmatch = 0;
            GamesPlayedGnomeHunt = 0;
            GamesPlayedTeamGnomeHunt = 0;
            GamesPlayedCoop = 0;  

            GamesPlayedLastAlive = 0;
            GamesPlayedTeamLastAlive = 0;
            GamesPlayedKingslayer = 0;

            GamesWonDeathmatch = 0;
            GamesWonTeamDeathmatch = 0;
            GamesWonGnomeHunt = 0;
            GamesWonTeamGnomeHunt = 0;
            GamesWonCoop = 0;

            GamesWonLastAlive = 0;
            GamesWonTeamLastAlive = 0;
            GamesWonKingslayer = 0;

            GnomesCaptured = 0;
            DoubleKills = 0;
            MultiKills = 0;
            FirstKills = 0;
            KillStreaks = 0;
            StreaksBroken = 0;
            KillStreakMax = 0;

            MegaKills = 0;
            Devastations = 0;
            Jackpots = 0;

            GamesHostedWithRemotePlayers = 0;
            GamesWonInARow = 0;
        }
    }
}
