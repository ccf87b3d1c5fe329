using System;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Net;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Resources;
using Gnomic.Util;
using SquareHeroes.Profile;


namespace SquareHeroes.Entities
{
    class MatchStartingText : Text
    {
        public const float DURATION = 5f;

        const string STARTING_IN_5 = "Match starting in 5...";
        const string STARTING_IN_4 = "Match starting in 4...";
        const string STARTING_IN_3 = "Match starting in 3...";
        const string STARTING_IN_2 = "Match starting in 2...";
        const string STARTING_IN_1 = "Match starting in 1...";
        const string STARTING_IN_0 = "Fight!";

        public float SecondsEllapsed { get { return DURATION - timeRemaining; } }
        public float SecondsRemaining { get { return timeRemaining; } }

        float timeRemaining = 0f;
        Action onTimeUpCallback = null;
        int secondsRemainingLast = 0;

        private void UpdateText()
        {
            // Floor gives -1 once time passes zero. That value triggers deactivation one second
            // after "Fight". Time further past is held at 0 until the callback has fired, and at
            // -1 after.
            int seconds = Math.Max((int)Math.Floor(timeRemaining), onTimeUpCallback != null ? 0 : -1);

            // Text is rebuilt only when the whole-second value changes, not every frame.
            if (seconds != secondsRemainingLast)
            {
                secondsRemainingLast = seconds;

                if (seconds == -1)
                {
                    this.Deactivate();
                }
                else
                    if (seconds == 0)
                    {
                        // In timed matches no "Fight" text is shown.
                        if (GameStatus.Instance.IsTimeWinCondition)
                            this.TextValue = "";
                        else
                            this.TextValue = Strings.InGame_CountdownFight;

                        if (onTimeUpCallback != null)
                        {
                            LevelScreen levelscreen = SquareHeroesGame.Instance.CurrentLevel;
                            if (levelscreen != null)
                            {
                                // Records which players were already active when the round began,
                                // before the round-start callback runs.
                                foreach (Player player in levelscreen.AllPlayers)
                                    player.StartedWhenRoundStarted = player.IsActivated;
                            }
                            this.onTimeUpCallback();
                            // Cleared so the callback fires once only, even if Show is not called
                            // again.
                            onTimeUpCallback = null;
                        }
                    }
                    else
                    {
                        // Force Intl avoidance just in case need to split num out for langs.
                        this.ClearBuilder();
                        this.Append(Strings.InGame_Coundown);
                        this.Append(" ");
                        this.AppendNumber(seconds);
                        this.Append("...");
                    }
            }
        }

        internal static MatchStartingText CreateInstance(GameScreen parentScreen, string fontName)
        {
            return (MatchStartingText)parentScreen.AddText(fontName, STARTING_IN_5, Color.White, new Vector2(0.05f),
                new Vector2(-0.45f, -0.48f), new Vector2(0.9f, 0.2f), HorizontalAlignment.Center,
                true, false, "SquareHeroes.Entities.MatchStartingText, SquareHeroesTypes");
        }

        public void Show(Action onTimeUp, float secondsAlreadyEllapsed)
        {
            this.onTimeUpCallback = onTimeUp;
            // Lets a late joiner resume the countdown. Having 1.5 seconds already elapsed leaves
            // 3.5, so the display starts at 3.
            this.timeRemaining = DURATION - secondsAlreadyEllapsed;
            // Updating before showing avoids one frame of stale text. If the time is already 0 or
            // less, the callback fires here. No second equals the last value set here, so the
            // text is always rebuilt.
            this.secondsRemainingLast = int.MaxValue;
            this.UpdateText();
            this.IsVisible = true;
            if (!this.IsActivated)
                this.Activate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            timeRemaining -= dt;

            UpdateText();
        }
    }
}
