// Stand-in for the session layer (Microsoft.Xna.Framework.Net): a small star-shaped TCP replacement between game
// processes on this machine (127.0.0.1 only). The host listens on LocalPort; find and join connect (on a background
// task) to RemotePort and the next 3 ports, so several hosts can run here with /localport. The host relays packets;
// session.Update() on the game thread does the socket work and raises the events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Sessions run over loopback TCP: a host accepts connections, answers Query frames with its
    /// gamer count, limit, password flag and properties, and admits a Join frame by giving the new
    /// machine an id, giving each new gamer the smallest free byte id and replying with the whole
    /// gamer list. Clients then send Data frames to the host, which keeps what is addressed to its
    /// own gamers or broadcast (target id 0) and forwards the rest. Each link pings once a second
    /// to measure round-trip time. A sign-out only sets a flag that the next Update turns into
    /// SessionEnded.
    /// </summary>
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, LocalMultiplayerHost }

    public enum NetworkSessionJoinResult { Success, SessionFull, SessionNotFound, SessionNotJoinable, WrongPassword }

    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }

    [Flags]
    public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3, Chat = 4 }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message) { }
    }

    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(NetworkSessionJoinResult result, string message) : base(message) { JoinResult = result; }
        public NetworkSessionJoinResult JoinResult { get; private set; }
    }

    public class NetworkSessionProperties
    {
        readonly int?[] values = new int?[8];
        public int? this[int index] { get { return values[index]; } set { values[index] = value; } }
        public int Count { get { return values.Length; } }
    }

    public class QualityOfService
    {
        public bool IsAvailable { get; internal set; }
        public TimeSpan AverageRoundTripTime { get; internal set; }
    }

    public class AvailableNetworkSession
    {
        internal int Port;
        public string HostGamertag { get; internal set; }
        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        /// <summary>
        /// Always 0 here, because the privateGamerSlots argument of BeginCreate is ignored and
        /// every slot counts as public.
        /// </summary>
        public int OpenPrivateGamerSlots { get { return 0; } }
        public bool HasPassword { get; internal set; }
        public NetworkSessionProperties SessionProperties { get; } = new NetworkSessionProperties();
        public QualityOfService QualityOfService { get; } = new QualityOfService();
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list) { }
        public bool IsMore { get { return false; } }
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason reason) { EndReason = reason; }
        public NetworkSessionEndReason EndReason { get; private set; }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    /// <summary>One game process in the session; all its gamers share this object.</summary>
    public class NetworkMachine
    {
        internal NetworkSession Session;
        internal int Id;
        internal NetLink NetLink;

        /// <summary>Host only: removes this machine (its session ends with RemovedByHost).</summary>
        public void RemoveFromSession()
        {
            if (Session.IsHost && NetLink != null && !NetLink.Closed)
            {
                NetLink.Send(NetMsg.End, w => w.Write((byte)NetworkSessionEndReason.RemovedByHost));
                NetLink.Close();
            }
        }
    }

    public class NetworkGamer
    {
        internal NetworkSession Session;
        public string Gamertag { get; internal set; }
        public byte Id { get; internal set; }
        public NetworkMachine Machine { get; internal set; }
        public object Tag { get; set; }
        public byte[] GamerData { get; internal set; }
        public bool IsHost { get; internal set; }
        public bool IsLocal { get { return this is LocalNetworkGamer; } }

        public TimeSpan RoundTripTime
        {
            get { return IsLocal ? TimeSpan.Zero : (Machine.NetLink ?? Session.HostLink)?.Rtt ?? TimeSpan.Zero; }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        public SignedInGamer SignedInGamer { get; internal set; }

        /// <summary>Sends to every other machine of the session and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // The options argument is ignored in both overloads and every packet goes over TCP, so
            // even SendDataOptions.None arrives reliably and in order, whereas in XNA such packets
            // may be lost or reordered.
            Session.Send(this, null, data.TakeData());
        }

        /// <summary>Sends to one gamer (delivered here if that gamer is local) and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            Session.Send(this, recipient, data.TakeData());
        }

        /// <summary>Packets received by this machine (one queue shared by its local gamers; each packet once).</summary>
        public bool IsDataAvailable { get { return Session.Inbox.Count > 0; } }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            var p = Session.Inbox.Dequeue();
            sender = p.Item1;
            data.SetData(p.Item2);
            return p.Item2.Length;
        }
    }

    internal enum NetMsg : byte { Query = 1, Info, Join, JoinReply, GamerJoined, GamerLeft, Data, End, Ping, Pong }

    /// <summary>A non-blocking TCP connection carrying length-prefixed frames [int length][byte kind][payload].</summary>
    internal sealed class NetLink
    {
        readonly Socket socket;
        readonly List<byte> outbox = new List<byte>();
        readonly List<byte> inbox = new List<byte>();
        readonly byte[] buffer = new byte[65536];
        internal bool Closed;
        internal TimeSpan Rtt;
        internal long Started = Stopwatch.GetTimestamp();
        long nextPing;
        bool disposed;

        internal NetLink(Socket s)
        {
            socket = s;
            socket.NoDelay = true;
            socket.Blocking = false;
        }

        internal static Socket ConnectBlocking(int port, int timeoutMs)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
            try
            {
                s.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException)
            {
                s.Close();
                throw;
            }
            return s;
        }

        internal static void WriteFrame(Socket s, NetMsg kind, Action<BinaryWriter> write)
        {
            s.Send(Frame(kind, write));
        }

        /// <summary>Blocking read of the next frame other than a ping.</summary>
        internal static (NetMsg, BinaryReader) ReadFrame(Socket s)
        {
            while (true)
            {
                int len = BitConverter.ToInt32(ReadExactly(s, 4), 0);
                byte[] f = ReadExactly(s, len);
                if ((NetMsg)f[0] != NetMsg.Ping)
                {
                    return ((NetMsg)f[0], new BinaryReader(new MemoryStream(f, 1, len - 1)));
                }
            }
        }

        static byte[] ReadExactly(Socket s, int n)
        {
            var b = new byte[n];
            for (int o = 0; o < n;)
            {
                int k = s.Receive(b, o, n - o, SocketFlags.None);
                if (k == 0)
                {
                    throw new IOException("Connection closed.");
                }
                o += k;
            }
            return b;
        }

        internal void Send(NetMsg kind, Action<BinaryWriter> write)
        {
            outbox.AddRange(Frame(kind, write));
            Flush();
        }

        static byte[] Frame(NetMsg kind, Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0);
                w.Write((byte)kind);
                write?.Invoke(w);
                w.Flush();
                w.Seek(0, SeekOrigin.Begin);
                w.Write((int)ms.Length - 4);
            }
            return ms.ToArray();
        }

        void Flush()
        {
            if (Closed || outbox.Count == 0)
            {
                return;
            }
            byte[] data = outbox.ToArray();
            int sent = socket.Send(data, 0, data.Length, SocketFlags.None, out SocketError err);
            if (err != SocketError.Success && err != SocketError.WouldBlock)
            {
                Closed = true;
                return;
            }
            outbox.RemoveRange(0, Math.Max(0, sent));
        }

        /// <summary>Flushes, reads, answers pings and returns the complete frames received.</summary>
        internal List<(NetMsg, BinaryReader)> Receive()
        {
            var frames = new List<(NetMsg, BinaryReader)>();
            Flush();
            while (!Closed)
            {
                int n = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None, out SocketError err);
                if (err == SocketError.WouldBlock)
                {
                    break;
                }
                if (err != SocketError.Success || n == 0)
                {
                    Closed = true;
                    break;
                }
                inbox.AddRange(new ArraySegment<byte>(buffer, 0, n));
            }
            while (inbox.Count >= 4)
            {
                int len = BitConverter.ToInt32(inbox.GetRange(0, 4).ToArray(), 0);
                if (inbox.Count < 4 + len)
                {
                    break;
                }
                byte[] frame = inbox.GetRange(4, len).ToArray();
                inbox.RemoveRange(0, 4 + len);
                var r = new BinaryReader(new MemoryStream(frame, 1, len - 1));
                if ((NetMsg)frame[0] == NetMsg.Ping)
                {
                    long t = r.ReadInt64();
                    Send(NetMsg.Pong, w => w.Write(t));
                }
                else if ((NetMsg)frame[0] == NetMsg.Pong)
                {
                    Rtt = Stopwatch.GetElapsedTime(r.ReadInt64());
                }
                else
                {
                    frames.Add(((NetMsg)frame[0], r));
                }
            }
            if (!Closed && Environment.TickCount64 >= nextPing)
            {
                nextPing = Environment.TickCount64 + 1000;
                Send(NetMsg.Ping, w => w.Write(Stopwatch.GetTimestamp()));
            }
            return frames;
        }

        /// <summary>Sends what is still queued (briefly blocking) and closes.</summary>
        internal void Close()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                if (!Closed && outbox.Count > 0)
                {
                    socket.Blocking = true;
                    socket.SendTimeout = 500;
                    socket.Send(outbox.ToArray());
                }
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Close();
            Closed = true;
        }

        internal static byte[] Rest(BinaryReader r)
        {
            return r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
        }

        internal static void WriteGamer(BinaryWriter w, NetworkGamer g)
        {
            w.Write(g.Id);
            w.Write(g.Machine.Id);
            w.Write(g.IsHost);
            w.Write(g.Gamertag);
            w.Write(g.GamerData == null ? -1 : g.GamerData.Length);
            if (g.GamerData != null)
            {
                w.Write(g.GamerData);
            }
        }
    }

    public partial class NetworkSession
    {
        const int PortsProbed = 4;
        static readonly List<NetworkSession> sessions = new List<NetworkSession>();

        readonly List<NetworkGamer> all = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> local = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remote = new List<NetworkGamer>();
        readonly List<NetworkMachine> machines = new List<NetworkMachine>();
        readonly List<NetLink> pendingLinks = new List<NetLink>();
        internal readonly Queue<Tuple<NetworkGamer, byte[]>> Inbox = new Queue<Tuple<NetworkGamer, byte[]>>();
        internal NetLink HostLink;
        TcpListener listener;
        NetworkMachine localMachine;
        string password;
        int maxGamers, nextMachineId = 1;
        bool ended, signedOut;

        NetworkSession()
        {
            AllGamers = new GamerCollection<NetworkGamer>(all);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(local);
            RemoteGamers = new GamerCollection<NetworkGamer>(remote);
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public bool IsHost { get; private set; }
        public NetworkSessionType SessionType { get; private set; }
        public NetworkGamer Host { get { return all.FirstOrDefault(g => g.IsHost); } }
        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; } = new NetworkSessionProperties();

        public void UpdateSessionProperties(List<Tuple<int, int?>> changes)
        {
            foreach (var c in changes)
            {
                SessionProperties[c.Item1] = c.Item2;
            }
        }

        /// <summary>
        /// Hosts a session on LocalPort with the first maxLocalGamers signed-in gamers (the first is the host gamer).
        /// EndCreate throws NetworkException when nobody is signed in or the port is taken (another game here hosts on it).
        /// </summary>
        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, string password, AsyncCallback callback, object state)
        {
            // Unlike the usual asynchronous pattern, the session is created synchronously before
            // BeginCreate returns, privateGamerSlots is ignored, and the state argument is never
            // stored, so the returned result's AsyncState is null rather than state.
            Task<NetworkSession> t;
            try
            {
                t = Task.FromResult(Create(sessionType, maxLocalGamers, maxGamers, sessionProperties, password));
            }
            catch (NetworkException e)
            {
                t = Task.FromException<NetworkSession>(e);
            }
            return Notify(t, callback);
        }

        public static NetworkSession EndCreate(IAsyncResult result)
        {
            return ((Task<NetworkSession>)result).GetAwaiter().GetResult();
        }

        static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, NetworkSessionProperties properties, string password)
        {
            if (Gamer.SignedInList.Count == 0)
            {
                throw new NetworkException("No gamer is signed in.");
            }
            var s = new NetworkSession { IsHost = true, SessionType = sessionType, maxGamers = Math.Min(maxGamers, 254), password = password };
            s.SessionProperties = properties ?? s.SessionProperties;
            try
            {
                s.listener = new TcpListener(IPAddress.Loopback, LocalPort);
                s.listener.Start();
            }
            catch (SocketException)
            {
                throw new NetworkException(string.Format("Port {0} is already used by another game on this machine. Start this one with /localport {1}.", LocalPort, LocalPort + 1));
            }
            s.localMachine = new NetworkMachine { Session = s, Id = s.nextMachineId++ };
            s.machines.Add(s.localMachine);
            foreach (SignedInGamer g in Gamer.SignedInList.Take(maxLocalGamers))
            {
                s.AddGamer(new LocalNetworkGamer { SignedInGamer = g, Gamertag = g.Gamertag, GamerData = g.GamerData, Id = s.FreeId(), Machine = s.localMachine, IsHost = s.all.Count == 0 });
            }
            sessions.Add(s);
            return s;
        }

        static IAsyncResult Notify<T>(Task<T> t, AsyncCallback callback)
        {
            if (callback != null)
            {
                t.ContinueWith(x => callback(x));
            }
            return t;
        }

        /// <summary>Asks the hosts on RemotePort .. RemotePort+3 of this machine (all session types alike), in the background.</summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object state)
        {
            // The sessionType, maxLocalGamers, searchProperties and state arguments are ignored,
            // so every host that answers with the same game name and version is returned, whereas
            // XNA returns only sessions whose properties match searchProperties. Ports on which
            // this process already hosts are skipped.
            string name = UniqueGameName;
            ushort version = GameVersion;
            List<int> ports = Enumerable.Range(RemotePort, PortsProbed)
                .Where(port => !sessions.Any(x => x.listener != null && ((IPEndPoint)x.listener.LocalEndpoint).Port == port)).ToList();
            return Notify(Task.Run(() =>
            {
                var probes = ports.Select(port => Task.Run(() => Probe(port, name, version))).ToArray();
                Task.WaitAll(probes);
                return new AvailableNetworkSessionCollection(probes.Select(p => p.Result).Where(a => a != null).ToList());
            }), callback);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return ((Task<AvailableNetworkSessionCollection>)result).GetAwaiter().GetResult();
        }

        static AvailableNetworkSession Probe(int port, string name, ushort version)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                using (Socket s = NetLink.ConnectBlocking(port, 1000))
                {
                    NetLink.WriteFrame(s, NetMsg.Query, w => { w.Write(name); w.Write(version); });
                    var (kind, r) = NetLink.ReadFrame(s);
                    if (kind != NetMsg.Info)
                    {
                        return null;
                    }
                    var a = new AvailableNetworkSession { Port = port, HostGamertag = r.ReadString(), CurrentGamerCount = r.ReadInt32() };
                    a.OpenPublicGamerSlots = Math.Max(0, r.ReadInt32() - a.CurrentGamerCount);
                    a.HasPassword = r.ReadBoolean();
                    for (int i = 0; i < a.SessionProperties.Count; i++)
                    {
                        a.SessionProperties[i] = r.ReadBoolean() ? r.ReadInt32() : (int?)null;
                    }
                    a.QualityOfService.AverageRoundTripTime = Stopwatch.GetElapsedTime(started);
                    a.QualityOfService.IsAvailable = true;
                    return a;
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins with the first 4 signed-in gamers, in the background. EndJoin returns the session or throws
        /// NetworkSessionJoinException (JoinResult: SessionFull, SessionNotFound, SessionNotJoinable, WrongPassword).
        /// </summary>
        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, string password, AsyncCallback callback, object state)
        {
            // The state argument is ignored here too, so AsyncState of the result is null.
            List<SignedInGamer> gamers = Gamer.SignedInList.Take(4).ToList();
            string name = UniqueGameName;
            ushort version = GameVersion;
            return Notify(Task.Run(() =>
            {
                Socket sock = null;
                try
                {
                    sock = NetLink.ConnectBlocking(availableSession.Port, 2000);
                    NetLink.WriteFrame(sock, NetMsg.Join, w =>
                    {
                        w.Write(name);
                        w.Write(version);
                        w.Write(password ?? "");
                        w.Write(gamers.Count);
                        foreach (SignedInGamer g in gamers)
                        {
                            w.Write(g.Gamertag);
                            w.Write(g.GamerData == null ? -1 : g.GamerData.Length);
                            w.Write(g.GamerData ?? new byte[0]);
                        }
                    });
                    var (kind, r) = NetLink.ReadFrame(sock);
                    var result = kind == NetMsg.JoinReply ? (NetworkSessionJoinResult)r.ReadByte() : NetworkSessionJoinResult.SessionNotFound;
                    if (result != NetworkSessionJoinResult.Success)
                    {
                        throw new NetworkSessionJoinException(result, kind == NetMsg.JoinReply ? r.ReadString() : "");
                    }
                    r.ReadString();
                    var s = new NetworkSession { HostLink = new NetLink(sock), maxGamers = r.ReadInt32() };
                    s.localMachine = new NetworkMachine { Session = s, Id = r.ReadInt32() };
                    s.machines.Add(s.localMachine);
                    for (int n = r.ReadInt32(), i = 0; n > 0; n--)
                    {
                        s.ReadGamer(r, s.localMachine.Id, gamers, ref i);
                    }
                    return s;
                }
                catch (Exception e) when (e is SocketException || e is IOException || e is NetworkSessionJoinException)
                {
                    sock?.Close();
                    throw e as NetworkSessionJoinException ?? new NetworkSessionJoinException(NetworkSessionJoinResult.SessionNotFound, "The session was not found.");
                }
            }), callback);
        }

        public static NetworkSession EndJoin(IAsyncResult result)
        {
            NetworkSession s = ((Task<NetworkSession>)result).GetAwaiter().GetResult();
            sessions.Add(s);
            return s;
        }

        /// <summary>Leaves the session (the host ends it for everyone), raising SessionEnded with ClientSignedOut.</summary>
        public void Dispose()
        {
            End(NetworkSessionEndReason.ClientSignedOut);
        }

        void End(NetworkSessionEndReason reason)
        {
            if (ended)
            {
                return;
            }
            ended = true;
            sessions.Remove(this);
            foreach (NetworkMachine m in machines.Where(m => m.NetLink != null))
            {
                m.NetLink.Send(NetMsg.End, w => w.Write((byte)NetworkSessionEndReason.HostEndedSession));
                m.NetLink.Close();
            }
            pendingLinks.ForEach(l => l.Close());
            HostLink?.Close();
            listener?.Stop();
            SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs(reason));
        }

        internal static void OnGamerSignedOut(SignedInGamer gamer)
        {
            foreach (NetworkSession s in sessions.Where(s => s.local.Any(g => g.SignedInGamer == gamer)))
            {
                s.signedOut = true;
            }
        }

        /// <summary>Call once per frame on the game thread: network work, then GamerJoined/GamerLeft/SessionEnded.</summary>
        public void Update()
        {
            if (signedOut)
            {
                End(NetworkSessionEndReason.ClientSignedOut);
            }
            else if (IsHost)
            {
                PumpHost();
            }
            else
            {
                PumpClient();
            }
        }

        byte FreeId()
        {
            byte id = 1;
            while (all.Any(g => g.Id == id))
            {
                id++;
            }
            return id;
        }

        void AddGamer(NetworkGamer g)
        {
            g.Session = this;
            all.Add(g);
            if (g is LocalNetworkGamer lg)
            {
                local.Add(lg);
            }
            else
            {
                remote.Add(g);
            }
        }

        void RemoveGamer(NetworkGamer g)
        {
            all.Remove(g);
            remote.Remove(g);
            GamerLeft?.Invoke(this, new GamerLeftEventArgs(g));
        }

        void ReadGamer(BinaryReader r, int myMachineId, List<SignedInGamer> mine, ref int mineIndex)
        {
            byte id = r.ReadByte();
            int machineId = r.ReadInt32();
            bool isHost = r.ReadBoolean();
            string tag = r.ReadString();
            int len = r.ReadInt32();
            byte[] data = len < 0 ? null : r.ReadBytes(len);
            NetworkMachine m = machines.FirstOrDefault(x => x.Id == machineId);
            if (m == null)
            {
                m = new NetworkMachine { Session = this, Id = machineId };
                machines.Add(m);
            }
            NetworkGamer g = machineId == myMachineId ? new LocalNetworkGamer { SignedInGamer = mine[mineIndex++] } : new NetworkGamer();
            g.Id = id;
            g.Machine = m;
            g.IsHost = isHost;
            g.Gamertag = tag;
            g.GamerData = data;
            AddGamer(g);
        }

        internal void Send(LocalNetworkGamer from, NetworkGamer to, byte[] data)
        {
            if (ended || data.Length == 0)
            {
                return;
            }
            if (to != null && to.IsLocal)
            {
                Inbox.Enqueue(Tuple.Create<NetworkGamer, byte[]>(from, data));
                return;
            }
            Action<BinaryWriter> frame = w => { w.Write(from.Id); w.Write(to == null ? (byte)0 : to.Id); w.Write(data); };
            if (!IsHost)
            {
                HostLink.Send(NetMsg.Data, frame);
            }
            else if (to != null)
            {
                to.Machine.NetLink?.Send(NetMsg.Data, frame);
            }
            else
            {
                machines.Where(m => m.NetLink != null).ToList().ForEach(m => m.NetLink.Send(NetMsg.Data, frame));
            }
        }

        void PumpHost()
        {
            while (listener.Pending())
            {
                pendingLinks.Add(new NetLink(listener.AcceptSocket()));
            }
            foreach (NetLink l in pendingLinks.ToList())
            {
                foreach (var (kind, r) in l.Receive())
                {
                    if (kind == NetMsg.Query && r.ReadString() == UniqueGameName && r.ReadUInt16() == GameVersion)
                    {
                        l.Send(NetMsg.Info, w =>
                        {
                            w.Write(Host.Gamertag);
                            w.Write(all.Count);
                            w.Write(maxGamers);
                            w.Write(!string.IsNullOrEmpty(password));
                            for (int i = 0; i < SessionProperties.Count; i++)
                            {
                                w.Write(SessionProperties[i].HasValue);
                                if (SessionProperties[i].HasValue)
                                {
                                    w.Write(SessionProperties[i].Value);
                                }
                            }
                        });
                    }
                    else if (kind == NetMsg.Join)
                    {
                        HandleJoin(l, r);
                    }
                }
                if (l.Closed)
                {
                    pendingLinks.Remove(l);
                }
            }
            foreach (NetworkMachine m in machines.Where(m => m.NetLink != null).ToList())
            {
                foreach (var (kind, r) in m.NetLink.Receive().Where(f => f.Item1 == NetMsg.Data))
                {
                    byte fromId = r.ReadByte(), toId = r.ReadByte();
                    byte[] data = NetLink.Rest(r);
                    NetworkGamer from = all.FirstOrDefault(g => g.Id == fromId && g.Machine == m);
                    NetworkGamer to = all.FirstOrDefault(g => g.Id == toId);
                    Action<BinaryWriter> frame = w => { w.Write(fromId); w.Write(toId); w.Write(data); };
                    if (from == null)
                    {
                        continue;
                    }
                    if (toId == 0 || (to != null && to.IsLocal))
                    {
                        Inbox.Enqueue(Tuple.Create(from, data));
                    }
                    if (toId == 0)
                    {
                        machines.Where(o => o.NetLink != null && o != m).ToList().ForEach(o => o.NetLink.Send(NetMsg.Data, frame));
                    }
                    else if (to != null && !to.IsLocal)
                    {
                        to.Machine.NetLink.Send(NetMsg.Data, frame);
                    }
                }
                if (m.NetLink.Closed)
                {
                    m.NetLink.Close();
                    machines.Remove(m);
                    foreach (NetworkGamer g in all.Where(g => g.Machine == m).ToList())
                    {
                        machines.Where(o => o.NetLink != null).ToList().ForEach(o => o.NetLink.Send(NetMsg.GamerLeft, w => w.Write(g.Id)));
                        RemoveGamer(g);
                    }
                }
            }
        }

        void HandleJoin(NetLink l, BinaryReader r)
        {
            string name = r.ReadString();
            ushort version = r.ReadUInt16();
            string pass = r.ReadString();
            int count = r.ReadInt32();
            NetworkSessionJoinResult result = NetworkSessionJoinResult.Success;
            string reason = "";
            if (name != UniqueGameName || version != GameVersion || count == 0)
            {
                result = NetworkSessionJoinResult.SessionNotJoinable;
            }
            else if (!string.IsNullOrEmpty(password) && pass != password)
            {
                result = NetworkSessionJoinResult.WrongPassword;
                reason = "Wrong password.";
            }
            else if (all.Count + count > maxGamers)
            {
                result = NetworkSessionJoinResult.SessionFull;
            }
            if (result != NetworkSessionJoinResult.Success)
            {
                l.Send(NetMsg.JoinReply, w => { w.Write((byte)result); w.Write(reason); });
                return;
            }
            var m = new NetworkMachine { Session = this, Id = nextMachineId++, NetLink = l };
            var joined = new List<NetworkGamer>();
            for (int i = 0; i < count; i++)
            {
                var g = new NetworkGamer { Gamertag = r.ReadString(), Machine = m, Id = FreeId() };
                int len = r.ReadInt32();
                g.GamerData = len < 0 ? null : r.ReadBytes(len);
                AddGamer(g);
                joined.Add(g);
            }
            foreach (NetworkMachine o in machines.Where(o => o.NetLink != null))
            {
                joined.ForEach(g => o.NetLink.Send(NetMsg.GamerJoined, w => NetLink.WriteGamer(w, g)));
            }
            machines.Add(m);
            pendingLinks.Remove(l);
            l.Send(NetMsg.JoinReply, w =>
            {
                w.Write((byte)result);
                w.Write(reason);
                w.Write(maxGamers);
                w.Write(m.Id);
                w.Write(all.Count);
                all.ForEach(g => NetLink.WriteGamer(w, g));
            });
            joined.ForEach(g => GamerJoined?.Invoke(this, new GamerJoinedEventArgs(g)));
        }

        void PumpClient()
        {
            foreach (var (kind, r) in HostLink.Receive())
            {
                if (ended)
                {
                    return;
                }
                switch (kind)
                {
                    case NetMsg.GamerJoined:
                        int none = 0;
                        ReadGamer(r, -1, null, ref none);
                        GamerJoined?.Invoke(this, new GamerJoinedEventArgs(all[all.Count - 1]));
                        break;
                    case NetMsg.GamerLeft:
                        byte id = r.ReadByte();
                        NetworkGamer left = all.FirstOrDefault(g => g.Id == id);
                        if (left != null)
                        {
                            RemoveGamer(left);
                        }
                        break;
                    case NetMsg.Data:
                        byte fromId = r.ReadByte();
                        r.ReadByte();
                        NetworkGamer from = all.FirstOrDefault(g => g.Id == fromId);
                        if (from != null)
                        {
                            Inbox.Enqueue(Tuple.Create(from, NetLink.Rest(r)));
                        }
                        break;
                    case NetMsg.End:
                        End((NetworkSessionEndReason)r.ReadByte());
                        return;
                }
            }
            if (HostLink.Closed)
            {
                End(NetworkSessionEndReason.Disconnected);
            }
        }
    }
}
