/*
 * Shows a countdown near the bottom of the screen before the next level, and calls back once when
 * the time runs out. CreateInstance builds and positions the text. Show arms it with a callback
 * and a duration. Update decrements the time each frame and rebuilds the label only when the
 * displayed whole second changes.
 */
using Gnomic.UI;
using Microsoft.Xna.Framework;
using System;

namespace SquareHeroes.Entities
{
    class NextLevelStartingText : Text
    {
        static readonly string NEXT_MATCH_STARTING_PRE_TEXT = Resources.Strings.InGameText_NextLevelStartingIn;

        /// <summary>
        /// Seconds left, reduced by dt in Update; it can go below zero on the final frame.
        /// </summary>
        private float timeRemaining;
        private Action onTimeUpCallback;
        private int secondsRemaining;
        /// <summary>
        /// Value last written to the label. It starts at 0, so the first Update always rebuilds the
        /// text.
        /// </summary>
        private int lastSecondsRemaining;

        public float TimeRemaining
        {
            get { return timeRemaining; }
        }


        internal static NextLevelStartingText CreateInstance(Gnomic.GameScreen parentScreen, string fontName)
        {
            Vector2 scale = new Vector2(0.03f);

            // The " 5..." placeholder gives the text a realistic width, so CalculatePixelSize
            // below can centre it.
            NextLevelStartingText ins = (NextLevelStartingText)parentScreen.AddText(
                fontName,                                                       // FontName
                NEXT_MATCH_STARTING_PRE_TEXT + " 5...",                         // Text
                Color.White,                                                    // Color
                scale,                                                          // scale
                Vector2.Zero,                                                   // Position
                Vector2.Zero,                                                   // Pivot
                Gnomic.Util.HorizontalAlignment.Centre,
                true,                                                           // IsCentredOnPosition
                false,                                                          // UsingWorldCoords
                "SquareHeroes.Entities.NextLevelStartingText, SquareHeroesTypes");   // Entity type

            Vector2 pixelSize = ins.CalculatePixelSize();

            // Centres the text horizontally: on an 800-pixel-wide screen, a 200-pixel text gets x
            // = 400 - 100 = 300, and y sits at 90% of the screen height.
            float xPos = SquareHeroesGame.Instance.ScreenWidth / 2.0f - pixelSize.X / 2.0f;
            float yPos = 0.9f * SquareHeroesGame.Instance.ScreenHeight;

            ins.Position = new Vector2(xPos, yPos);
            ins.Settings.SetPositionFromPixelPos(ins.Position, SquareHeroesGame.Instance.ScreenWidth, SquareHeroesGame.Instance.ScreenHeight);

            return ins;
        }

        public void Show(Action onTimeUp, float timeRemaining)
        {
            this.onTimeUpCallback = onTimeUp;
            this.timeRemaining = timeRemaining;

            IsVisible = true;

            // Activates only once, so calling Show on a running countdown just replaces the
            // callback and restarts the time.
            if (!IsActivated)
            {
                Activate();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            timeRemaining -= dt;

            // Rounds the remaining time up to whole seconds for display: 4.3 gives 5 and 0.2 gives
            // 1, and truncation toward zero makes -0.5 give 1 as well.
            secondsRemaining = (int)timeRemaining + 1;
            if(secondsRemaining != lastSecondsRemaining)
            {
                ClearBuilder();
				Append(NEXT_MATCH_STARTING_PRE_TEXT);
				Append(" ");
                AppendNumber(secondsRemaining);
                Append("...");

                lastSecondsRemaining = secondsRemaining;
            }

            // The text deactivates first and then onTimeUp runs, so Show must have been called
            // beforehand to set the callback.
            if(timeRemaining <= 0)
            {
                Deactivate();
                onTimeUpCallback();
            }

            return;
        }
    }
}
