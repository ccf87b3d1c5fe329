// Stand-in for the Gnomic engine's game object: owns content, audio and graphics, and keeps the
// named screens and the stack of active screens (updated top-down, drawn bottom-up, input to the top).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Gnomic.Audio;
using Gnomic.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic
{
    public class GnomicGame
    {
        public enum ExtraInput
        {
            ButtonCancel = 1, // read by Input as MappedButtons.B
        }

        private readonly Dictionary<string, GameScreen> screens = new Dictionary<string, GameScreen>();
        private readonly List<Action> pendingScreenChanges = new List<Action>();
        private GameScreen focusScreen;

        protected AudioManager audio = new AudioManager();
        protected GraphicsDevice graphicsDevice;
        protected SpriteBatch spriteBatch;

        internal GameHost Host;

        public static bool IsNoAvi { get; set; }

        public event Action<int, int> OnScreenSizeChanged;

        public List<GameScreen> ActiveScreens { get; private set; } = new List<GameScreen>();
        public AudioManager Audio { get { return audio; } }
        public ContentManager Content { get; private set; }
        public GraphicsDeviceManager Graphics { get; private set; }
        public GraphicsDevice GraphicsDevice { get { return graphicsDevice; } }
        public SpriteBatch SpriteBatch { get { return spriteBatch; } }
        public GameServiceContainer Services { get { return Host.Services; } }
        public ResourceManager Resources { get; set; }
        public bool UseSourceAssets { get; set; }
        public int GarbageCollectCounter { get; set; }
        public double TotalTime { get; private set; }

        public int BackBufferWidth { get { return graphicsDevice.PresentationParameters.BackBufferWidth; } }
        public int BackBufferHeight { get { return graphicsDevice.PresentationParameters.BackBufferHeight; } }
        public int ScreenWidth { get { return BackBufferWidth; } }
        public int ScreenHeight { get { return BackBufferHeight; } }
        public float ScreenAspectRatio { get { return (float)ScreenWidth / ScreenHeight; } }
        public bool IsFullscreen { get { return Graphics.IsFullScreen; } }

        public virtual void Initialize(IGraphicsDeviceService deviceSvc)
        {
            Graphics = (GraphicsDeviceManager)deviceSvc;
            graphicsDevice = deviceSvc.GraphicsDevice;
            spriteBatch = new SpriteBatch(graphicsDevice);
            Content = new ContentTracker(Services, UseSourceAssets);
            Content.RootDirectory = "Content";
        }

        public virtual void Update(float dt)
        {
            TotalTime += dt;
            ProcessAddRemoveInserts();

            // Input goes down from the top while screens pass it on; OnFocus when the top focusable screen changes.
            bool input = true;
            for (int i = ActiveScreens.Count - 1; i >= 0; i--)
            {
                GameScreen screen = ActiveScreens[i];
                screen.HasFocus = input && screen.HandleInput;
                input = input && screen.PassInput;
            }
            GameScreen top = GetTopScreenThatCanFocus();
            if (top != focusScreen)
            {
                focusScreen = top;
                if (top != null)
                {
                    top.Focus();
                }
            }

            foreach (GameScreen screen in ActiveScreens.ToArray().Reverse())
            {
                if (screen.IsActivated)
                {
                    screen.Update(dt);
                }
                if (!screen.PassUpdate)
                {
                    break;
                }
            }

            if (GarbageCollectCounter > 0 && --GarbageCollectCounter == 0)
            {
                GC.Collect();
            }
        }

        public virtual void Draw()
        {
            graphicsDevice.SetRenderTarget(null);
            graphicsDevice.Clear(Color.Black);
            if (IsNoAvi)
            {
                // The dedicated server shows nothing (its post-processing is off).
                return;
            }
            int first = ActiveScreens.Count - 1;
            while (first > 0 && ActiveScreens[first].PassDraw)
            {
                first--;
            }
            bool drawn = false;
            foreach (GameScreen screen in ActiveScreens.Skip(Math.Max(first, 0)).ToArray())
            {
                if (screen.DrawEnabled)
                {
                    if (drawn && screen is Gnomic.UI.MenuScreen)
                    {
                        // Layouts have no backgrounds: screens below a menu are dimmed so it stays readable.
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                        Gnomic.UI.StandInDraw.FillRect(spriteBatch, graphicsDevice.Viewport.Bounds, new Color(0, 0, 0, 200));
                        spriteBatch.End();
                    }
                    screen.Draw(spriteBatch);
                    drawn = true;
                }
            }
        }

        public virtual void OnGameExiting()
        {
        }

        public void ExitGame()
        {
            Host.Exit();
        }

        public void AddScreen(string name, GameScreen screen)
        {
            screen.Name = name;
            screens[name] = screen;
        }

        public void RemoveScreen(string name)
        {
            GameScreen screen;
            if (screens.TryGetValue(name, out screen))
            {
                if (screen.IsActivated)
                {
                    screen.Deactivate();
                }
                screens.Remove(name);
            }
        }

        public GameScreen GetScreen(string name)
        {
            GameScreen screen;
            screens.TryGetValue(name, out screen);
            return screen;
        }

        public T GetScreen<T>() where T : GameScreen
        {
            return screens.Values.OfType<T>().FirstOrDefault();
        }

        public T GetScreen<T>(string name) where T : GameScreen
        {
            return GetScreen(name) as T;
        }

        public T GetActiveScreen<T>() where T : GameScreen
        {
            return ActiveScreens.OfType<T>().LastOrDefault();
        }

        public T GetInactiveScreen<T>() where T : GameScreen
        {
            return screens.Values.OfType<T>().FirstOrDefault(s => !s.IsActivated);
        }

        public GameScreen GetTopScreen()
        {
            return ActiveScreens.LastOrDefault();
        }

        public GameScreen GetTopScreenThatCanFocus()
        {
            return ActiveScreens.LastOrDefault(s => !s.PassFocus);
        }

        public void DeactivateActiveScreensOfType<T>() where T : GameScreen
        {
            foreach (T screen in ActiveScreens.OfType<T>().ToArray())
            {
                if (screen.IsActivated)
                {
                    screen.Deactivate();
                }
            }
        }

        public void SetDrawEnabledAndHandleInputOnActiveScreensOfType<T>(bool enabled) where T : GameScreen
        {
            foreach (T screen in ActiveScreens.OfType<T>())
            {
                screen.DrawEnabled = enabled;
                screen.HandleInput = enabled;
            }
        }

        /// <summary>Applies the activations, deactivations and reorderings asked for since the last call, in order.</summary>
        public void ProcessAddRemoveInserts()
        {
            while (pendingScreenChanges.Count > 0)
            {
                Action change = pendingScreenChanges[0];
                pendingScreenChanges.RemoveAt(0);
                change();
            }
        }

        /// <summary>fromTop 0 puts the screen on top; n puts it under the n screens now at the top.</summary>
        internal void QueueInsert(GameScreen screen, int fromTop)
        {
            pendingScreenChanges.Add(() =>
            {
                ActiveScreens.Remove(screen);
                if (screen.IsActivated)
                {
                    ActiveScreens.Insert(Math.Clamp(ActiveScreens.Count - fromTop, 0, ActiveScreens.Count), screen);
                }
            });
        }

        internal void QueueRemove(GameScreen screen)
        {
            pendingScreenChanges.Add(() =>
            {
                if (!screen.IsActivated)
                {
                    ActiveScreens.Remove(screen);
                }
            });
        }

        protected void SetBackBufferSize(bool x)
        {
            if (x)
            {
                DisplayMode mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
                Graphics.PreferredBackBufferWidth = mode.Width;
                Graphics.PreferredBackBufferHeight = mode.Height;
            }
            else
            {
                Graphics.PreferredBackBufferWidth = GameHost.WindowedWidth;
                Graphics.PreferredBackBufferHeight = GameHost.WindowedHeight;
            }
            Graphics.IsFullScreen = x;
        }

        public void ToggleFullscreen()
        {
            SetBackBufferSize(!IsFullscreen);
            Graphics.ApplyChanges();
        }

        internal void RaiseScreenSizeChanged()
        {
            if (OnScreenSizeChanged != null)
            {
                OnScreenSizeChanged(ScreenWidth, ScreenHeight);
            }
        }
    }
}
