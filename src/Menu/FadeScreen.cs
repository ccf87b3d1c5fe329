using Gnomic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public class FadeScreen : GameScreen
    {
        /// <summary>
        /// Timer for handling fade in and out times.
        /// </summary>
        private SimpleTimer fadeTimer;

        /// <summary>
        /// This counter is set each time a fade-out starts, but nothing in this class reads it or
        /// counts it down.
        /// </summary>
        private int skipFrames;

        private Texture2D blackSquare = null;

        // Are we currently fading in (that is: from black to screen graphics)
        private bool isFadingIn = false;

        // Function to run once the screen has faded completely out.
        private System.Action actionToRun = null;

        /// <summary>
        /// Gets or sets the interval over which the fade effect is spread over.
        /// </summary>
        public float FadeTime
        {
            get
            {
				return fadeTimer.Interval;
            }
            set
            {
				fadeTimer.Interval = value;
            }
        }

        /// <summary>
        /// The number of frames we do not udpate the screen in when we start fading.
        /// Without this, we get a flash of black before the transition screen appears.
        /// 40 by default - set to a higher number if your level requires loading from disk/etc.
        /// </summary>
        public int SkipFramesWhenFadingOut { get; set; }

		/// <summary>
		/// The remaining fade amount of the current effect.
		/// </summary>
		private float FadeAlpha
		{
			get
			{
				// Alpha is the elapsed time over the interval, clamped to 0..1. For example, 0.25
				// s of a 0.5 s fade gives 0.5. Fading in raises the black overlay's opacity from 0
				// to 1, and fading out lowers it.
				float amount = MathHelper.Clamp(fadeTimer.Elapsed / fadeTimer.Interval, 0.0f, 1.0f);
				// Despite the name, "fading in" here means the black overlay fading in to cover
				// the screen.
				return isFadingIn ? amount : 1f - amount;
			}
		}

        public FadeScreen()
        {
            // Overwrite the draw/update when active
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;

            // Delay between fade
			fadeTimer = new SimpleTimer(0.5f);

            this.SkipFramesWhenFadingOut = 40;
        }
        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            blackSquare = game.Content.Load<Texture2D>("UI\\blackSquare");
        }



        // Sets and overrides if an action is currently running a fade.
        public void DoActionWithFade(System.Action action)
        {
            // Deactivating first means a new request replaces any pending action. The old action
            // never runs.
            if (IsActivated)
                Deactivate();

            this.actionToRun = action;
            Activate(); // start it off by fading in.
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            fadeTimer.Reset();
            isFadingIn = true;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Sit above all other screens.
            BringToFront();

            if (isFadingIn)
            {
                // if we are currently done with the timer, we should be invisible
                if (!fadeTimer.Ready && fadeTimer.Update(dt))
                {
                    // Did some work before we fade in again
                    if (actionToRun != null)
                    {
                        // The action runs only once the screen is fully black, so screen swaps
                        // happen out of sight, and it is cleared so it runs once.
                        actionToRun.Invoke();
                        actionToRun = null;
                    }

                    isFadingIn = false;
                    fadeTimer.Reset();
                    skipFrames = SkipFramesWhenFadingOut;
					// Screens added by the action are committed before BringToFront, so the
					// overlay still ends up on top of them.
					parentGame.ProcessAddRemoveInserts();
                    BringToFront();

                }
            }
            else // not in state of fading in.
            {
                // if we are currently done with the timer, we should be invisible
                if (!fadeTimer.Ready && fadeTimer.Update(dt))
                {
                    // After the fade back out, the overlay removes itself. The timer is reset for
                    // the next use.
                    Deactivate();
                    fadeTimer.Reset();
                }
            }


        }
        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            // NonPremultiplied blending lets the colour's alpha alone control how dark the overlay
            // is.
            spriteBatch.Draw(blackSquare, new Rectangle(0, 0, parentGame.ScreenWidth, parentGame.ScreenHeight), new Color(1f, 1f, 1f, FadeAlpha));
            spriteBatch.End();
        }
    }
}
