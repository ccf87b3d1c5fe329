// Stand-in for the game-server calls of the session layer (static members of Microsoft.Xna.Framework.Net.NetworkSession).
// No server exists and nothing is sent to the configured server address: connection state, statistics, leaderboard and
// gamer data are answered from this machine; lobby chat is a shared file under ApplicationData read by the processes here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public partial class NetworkSession
    {
        internal static int LocalPort, RemotePort;
        internal static string UniqueGameName = "";
        internal static ushort GameVersion;
        static bool endPointsSet, connected;
        static Action<bool> onConnectionChanged;
        static Action<int, int, string, float, int> onStatistics;
        static Action<byte, string, string, DateTime> onChat;
        static bool chatSubscribed;
        static long chatReadOffset;
        static DateTime newestChat = DateTime.MinValue;

        public static bool IsConnectedToServer { get { return connected; } }

        /// <summary>Keeps the ports for sessions; the server end point is never used.</summary>
        public static void SetEndPoints(int localPort, int remotePort, IPEndPoint server)
        {
            LocalPort = localPort;
            RemotePort = remotePort;
            endPointsSet = true;
        }

        public static void SetUniqueGameName(string name) { UniqueGameName = name ?? ""; }

        public static void SetGameVersion(ushort version) { GameVersion = version; }

        public static void ConnectToServerAsync(Action<bool> onDone)
        {
            GamerServicesDispatcher.Post(() => onDone?.Invoke(connected));
        }

        public static void SetOnServerConnectionChangedCallback(Action<bool> isConnected) { onConnectionChanged = isConnected; }

        public static void SetGetServerStatisticsCallback(Action<int, int, string, float, int> callback) { onStatistics = callback; }

        public static void SetChatMessageCallback(Action<byte, string, string, DateTime> callback) { onChat = callback; }

        /// <summary>Gamers online = gamers signed in here plus remote gamers of our sessions; Internet games = sessions hosted here.</summary>
        public static void GetServerStatisticsAsync()
        {
            GamerServicesDispatcher.Post(() =>
            {
                int gamers = Gamer.SignedInList.Count(g => g.IsSignedInToLive) + sessions.Sum(s => s.RemoteGamers.Count);
                int hosted = sessions.Count(s => s.IsHost);
                float chatAge = newestChat == DateTime.MinValue ? float.MaxValue : (float)(DateTime.Now - newestChat).TotalSeconds;
                onStatistics?.Invoke(gamers, hosted, "TickerText_Welcome", chatAge, -1);
            });
        }

        public static void ChatSubscribe()
        {
            chatSubscribed = true;
            chatReadOffset = 0;
            PumpChat(20);
        }

        public static void ChatUnsubscribe() { chatSubscribed = false; }

        public static void ChatSendMessage(byte hue, string senderName, string message)
        {
            string line = string.Join("\t", DateTime.Now.Ticks, hue, Environment.ProcessId, Clean(senderName), Clean(message)) + "\n";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ChatPath));
                using (var f = new FileStream(ChatPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    byte[] b = Encoding.UTF8.GetBytes(line);
                    f.Write(b, 0, b.Length);
                }
            }
            catch (IOException)
            {
            }
            newestChat = DateTime.Now;
        }

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        static string ChatPath { get { return Gnomic.IO.ApplicationData.GetFullPath("LobbyChat.txt"); } }

        /// <summary>Delivers chat lines written since the last read (on subscribe: the last <paramref name="replay"/> of them); live, own lines are skipped.</summary>
        static void PumpChat(int replay)
        {
            var lines = new List<string[]>();
            try
            {
                if (!File.Exists(ChatPath))
                {
                    return;
                }
                using (var f = new FileStream(ChatPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (f.Length < chatReadOffset)
                    {
                        chatReadOffset = 0;
                    }
                    f.Position = chatReadOffset;
                    byte[] b = new byte[f.Length - chatReadOffset];
                    int n = f.Read(b, 0, b.Length);
                    int end = Array.LastIndexOf(b, (byte)'\n', Math.Max(0, n - 1));
                    if (end < 0)
                    {
                        return;
                    }
                    chatReadOffset += end + 1;
                    foreach (string l in Encoding.UTF8.GetString(b, 0, end).Split('\n'))
                    {
                        string[] p = l.Split('\t');
                        if (p.Length == 5)
                        {
                            lines.Add(p);
                        }
                    }
                }
            }
            catch (IOException)
            {
                return;
            }
            foreach (string[] p in lines.Skip(Math.Max(0, lines.Count - replay)))
            {
                var time = new DateTime(long.Parse(p[0]));
                if (time > newestChat)
                {
                    newestChat = time;
                }
                if (chatSubscribed && (replay != int.MaxValue || p[2] != Environment.ProcessId.ToString()))
                {
                    onChat?.Invoke(byte.Parse(p[1]), p[3], p[4], time);
                }
            }
        }

        /// <summary>The page around the first signed-in gamer.</summary>
        public static void GetLeaderboardData(int count, Action<LeaderboardValues> cb)
        {
            List<StoredGamer> all = RankedAccounts();
            SignedInGamer me = Gamer.SignedInList.FirstOrDefault(g => !g.IsGuest);
            int rank = me == null ? 0 : Math.Max(0, all.FindIndex(s => s == me.Stored));
            GetLeaderboardData(rank / Math.Max(1, count) * count + 1, count, cb);
        }

        /// <summary>One row per stored account, ranked by gamertag (the stand-in keeps no scores), paged from a 1-based rank.</summary>
        public static void GetLeaderboardData(int firstRank, int count, Action<LeaderboardValues> cb)
        {
            List<StoredGamer> all = RankedAccounts();
            var values = new LeaderboardValues();
            for (int i = Math.Max(1, firstRank) - 1; i < all.Count && values.Rows.Count < count; i++)
            {
                values.Rows.Add(new LeaderboardValueRow { Gamertag = all[i].Gamertag, Score = 0, Pos = i + 1 });
            }
            GamerServicesDispatcher.Post(() => cb?.Invoke(values));
        }

        static List<StoredGamer> RankedAccounts()
        {
            GamerStore.Load();
            return GamerStore.All.OrderBy(s => s.Gamertag, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Keeps the signed-in (non-guest) gamers' data in the store.</summary>
        public static void AddUpdateGamerData()
        {
            foreach (SignedInGamer g in Gamer.SignedInList.Where(g => !g.IsGuest && g.GamerData != null))
            {
                g.Stored.Data = g.GamerData;
            }
            GamerStore.Save();
        }

        static long nextChatPoll;

        /// <summary>Connection state and chat polling, once per pump.</summary>
        internal static void PumpServer()
        {
            bool now = endPointsSet && !Guide.SimulateOffline;
            if (now != connected)
            {
                connected = now;
                onConnectionChanged?.Invoke(now);
            }
            if (Environment.TickCount64 >= nextChatPoll)
            {
                nextChatPoll = Environment.TickCount64 + 1000;
                PumpChat(int.MaxValue);
            }
        }
    }
}
