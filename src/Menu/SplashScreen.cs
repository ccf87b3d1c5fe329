/*
 * Splash screen driven by TotalTime. It plays the splash sound once after one second, and after
 * three seconds it switches to FadeOut and asks the fade screen to deactivate it behind a fade.
 * State starts at Active, and Update handles no other state, so once FadeOut is set the screen
 * does nothing more in Update.
 */
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Gnomic.UI;
using Gnomic.Inputs;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Resources;
using SquareHeroes.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
    public class SplashScreen : GameScreen
    {
        bool audioPlayed;

        public SplashScreen()
        {
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);
        }

        private SplashState state = SplashState.Active;
        private enum SplashState
        {
            FadeIn,
            Active,
            FadeOut,
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            switch (state)
            {
                case SplashState.Active:
                    // Before anything else show logos
                    if (!audioPlayed && TotalTime > 1)
                    {
                        audioPlayed = true;
                        ParentGame.Audio.Play(Sounds.Splash);
                    }
                    else if (TotalTime > 3)
                    {
                        // Leaving Active before requesting the fade stops this branch from running
                        // again, so the fade action is queued only once.
                        state = SplashState.FadeOut;
                        ParentGame.GetScreen<FadeScreen>().DoActionWithFade(Deactivate);
                    }
                    break;
            }
        }
    }
}
