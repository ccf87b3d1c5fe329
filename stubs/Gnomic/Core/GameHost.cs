// Stand-in for the Gnomic engine's host: the MonoGame Game with window and graphics device that
// builds the GnomicGame once the device exists and drives its Update/Draw and exit.
using System;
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

        public GameHost(Func<GnomicGame> create)
        {
            this.create = create;
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = WindowedWidth;
            graphics.PreferredBackBufferHeight = WindowedHeight;
            IsMouseVisible = true;
            Window.AllowUserResizing = true;
            Window.ClientSizeChanged += OnClientSizeChanged;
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
            if (game == null || graphics.IsFullScreen || Window.ClientBounds.Width == 0 || Window.ClientBounds.Height == 0)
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
