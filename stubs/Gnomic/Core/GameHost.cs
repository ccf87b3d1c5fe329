// Stand-in for the Gnomic engine's host: the MonoGame Game with window and graphics device that
// builds the GnomicGame once the device exists and drives its Update/Draw and exit.
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace Gnomic
{
    public class GameHost : Game
    {
        internal const int WindowedWidth = 1280;
        internal const int WindowedHeight = 720;

        private readonly Func<GnomicGame> create;
        private readonly GraphicsDeviceManager graphics;
        private GnomicGame game;

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public GameHost(Func<GnomicGame> create)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Every sound of the stand-in is silent: OpenAL's null output lets them play without audio hardware.
                setenv("ALSOFT_DRIVERS", "null", 0);
            }
            this.create = create;
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = WindowedWidth;
            graphics.PreferredBackBufferHeight = WindowedHeight;
            IsMouseVisible = true;
            Window.AllowUserResizing = true;
            Window.ClientSizeChanged += OnClientSizeChanged;
            Window.TextInput += (s, e) => { if (!char.IsControl(e.Character)) Gnomic.Inputs.Input.PendingChars.Add(e.Character); };
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            game = create();
            game.Host = this;
            game.Initialize(graphics);
        }

        protected override void Update(GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            Gnomic.Inputs.Input.Update(dt);
            game.Update(dt);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            game.Draw();
            base.Draw(gameTime);
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            if (game != null)
            {
                game.OnGameExiting();
            }
            base.OnExiting(sender, args);
        }

        private void OnClientSizeChanged(object sender, EventArgs e)
        {
            if (game == null || graphics.IsFullScreen || Window.ClientBounds.Width == 0 || Window.ClientBounds.Height == 0
                || (graphics.PreferredBackBufferWidth == Window.ClientBounds.Width && graphics.PreferredBackBufferHeight == Window.ClientBounds.Height))
            {
                return;
            }
            graphics.PreferredBackBufferWidth = Window.ClientBounds.Width;
            graphics.PreferredBackBufferHeight = Window.ClientBounds.Height;
            graphics.ApplyChanges();
            game.RaiseScreenSizeChanged();
        }
    }
}
