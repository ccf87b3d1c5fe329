using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Gnomic;
using Gnomic.UI;
using Microsoft.Xna.Framework;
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
}
