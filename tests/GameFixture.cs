using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading;
using Gnomic;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The real game started as Program does, on one thread that owns its window and GL context.
    /// Frames are run with MonoGame's RunOneFrame and a fixed game time step, so a second of game
    /// time costs only as long as the frames take.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        internal const float Dt = 1f / 30;

        class TestHost : GameHost
        {
            public TestHost(Func<GnomicGame> create) : base(create) { }

            protected override void Update(GameTime gameTime)
            {
                base.Update(new GameTime(gameTime.TotalGameTime, TimeSpan.FromSeconds(Dt)));
            }
        }

        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;
        GameHost host;
        int frame;

        public GameFixture()
        {
            thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            thread.Start();
            Do(() =>
            {
                GameOptionsStorage.Load();
                host = new TestHost(() => new SquareHeroesGame(new string[0], false, false));
                host.IsFixedTimeStep = false;
                host.InactiveSleepTime = TimeSpan.Zero;
                ((GraphicsDeviceManager)host.Services.GetService(typeof(IGraphicsDeviceManager))).SynchronizeWithVerticalRetrace = false;
            });
        }

        internal SquareHeroesGame Game { get { return SquareHeroesGame.Instance; } }

        /// <summary>Runs an action on the game's thread and waits for it; its exception is rethrown here.</summary>
        internal void Do(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }

        internal T Get<T>(Func<T> f)
        {
            T result = default(T);
            Do(() => result = f());
            return result;
        }

        /// <summary>Runs frames until the condition holds (checked after each frame) or the game time runs out.</summary>
        internal bool RunUntil(Func<bool> condition, float seconds)
        {
            return Get(() =>
            {
                for (float t = 0; t < seconds; t += Dt)
                {
                    // Drawing is the slow part under Xvfb: every fifth frame is drawn.
                    if (++frame % 5 != 0)
                        host.SuppressDraw();
                    host.RunOneFrame();
                    if (condition())
                        return true;
                }
                return false;
            });
        }

        internal void Run(float seconds)
        {
            RunUntil(() => false, seconds);
        }

        /// <summary>What a menu does when the item is chosen.</summary>
        internal void Choose(MenuScreen screen, string item)
        {
            Do(() => { MenuItem mi = screen.GetEntity<MenuItem>(item); mi.OnItemExecuted(mi); });
        }

        internal string[] ActiveScreenNames()
        {
            return Get(() => Game.ActiveScreens.Select(s => s.GetType().Name).ToArray());
        }

        public void Dispose()
        {
            Do(() => host.Dispose());
            work.CompleteAdding();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>Runs a class's tests in the order they are written, as the game's state carries over.</summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    /// <summary>
    /// A second machine in this process: its own load of the session layer (and of this assembly, for Peer),
    /// so its signed-in gamers and sessions are apart from the game's, as in another game process.
    /// </summary>
    sealed class RemoteMachine : AssemblyLoadContext
    {
        internal const string ContextName = "remote machine";
        readonly Type peer;

        internal RemoteMachine() : base(ContextName)
        {
            peer = LoadFromAssemblyPath(typeof(Peer).Assembly.Location).GetType(typeof(Peer).FullName, true);
        }

        protected override Assembly Load(AssemblyName name)
        {
            return name.Name == typeof(NetworkSession).Assembly.GetName().Name ? LoadFromAssemblyPath(typeof(NetworkSession).Assembly.Location) : null;
        }

        internal object Call(string method, params object[] args)
        {
            return peer.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }
    }

    /// <summary>What a joining game does, run in a RemoteMachine: signs in, finds the host, joins and chats.</summary>
    static class Peer
    {
        static IAsyncResult find, join;
        static NetworkSession session;
        static string state = "finding";

        static void Start(int localPort, int remotePort)
        {
            NetworkSession.SetEndPoints(localPort, remotePort, null);
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            NetworkSession.SetUniqueGameName(string.Format("SquareHeroes{0}.{1}", v.Major, v.Minor));
            NetworkSession.SetGameVersion((ushort)(v.Major << 8 | v.Minor));
            // The guest account is the last one the sign-in offers.
            Guide.HookUpUICallbacks(null, null, list => Guide.SignInGamer(list.Last(), null, null, null, SignInOptions.LocalOnly));
            Guide.ShowSignIn(1, false);
            GamerServicesDispatcher.Update();
            GamerServicesDispatcher.Update();
            find = NetworkSession.BeginFind(NetworkSessionType.SystemLink, 1, null, null, null);
        }

        /// <summary>One frame of the joiner: finishes the find and the join, then reads the session.</summary>
        static string Poll()
        {
            if (find != null && find.IsCompleted)
            {
                AvailableNetworkSession host = NetworkSession.EndFind(find).FirstOrDefault();
                find = null;
                state = host == null ? "not found" : "joining";
                join = host == null ? null : NetworkSession.BeginJoin(host, null, null, null);
            }
            if (join != null && join.IsCompleted)
            {
                session = NetworkSession.EndJoin(join);
                join = null;
                session.SessionEnded += (s, e) => state = "ended " + e.EndReason;
                state = "joined";
            }
            if (session != null)
            {
                session.Update();
                var reader = new PacketReader();
                while (session.LocalGamers.Count > 0 && session.LocalGamers[0].IsDataAvailable)
                    session.LocalGamers[0].ReceiveData(reader, out NetworkGamer sender);
            }
            return state;
        }

        /// <summary>A chat line laid out as Network.SendChatMsg writes it.</summary>
        static void Chat(string text)
        {
            var w = new PacketWriter();
            w.WriteByte((byte)NetworkPacketType.Chat);
            w.WriteStringPrefixSize(text, Encoding.UTF8);
            session.LocalGamers[0].SendData(w, SendDataOptions.Reliable);
        }

        /// <summary>A vote laid out as Voting.Vote sends it.</summary>
        static void Vote(bool yes)
        {
            var w = new PacketWriter();
            w.WriteByte((byte)NetworkPacketType.Vote);
            w.WriteBool(yes);
            session.LocalGamers[0].SendData(w, SendDataOptions.ReliableInOrder);
        }

        static void Leave()
        {
            session?.Dispose();
        }
    }
}
