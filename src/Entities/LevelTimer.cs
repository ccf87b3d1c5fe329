/*
 * Counts a level's remaining time down from a settable number of seconds and shows it as minutes
 * and seconds. Each update takes the real time that has passed on a stopwatch, not the frame's dt,
 * so Pause and Resume freeze and restart the countdown however often Update is called. Below 60
 * seconds the tint flashes towards red, faster as time runs out. When the time reaches zero,
 * OnTimeUp fires once and later updates return early.
 */
using System;
using System.Diagnostics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Gnomic;
using Gnomic.UI;
using Gnomic.IO;
using Gnomic.Entities;
using Gnomic.Util;

namespace SquareHeroes.Entities
{
    public class LevelTimer : Text
    {
        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Starts at -1, which no whole-second value can equal, so the first counting update always
        /// writes the text.
        /// </summary>
        private int lastSecondsRemaining = -1;
        private float timeRemaining;
        private TimeSpan elapsedAtLastUpdate;

        public float TimeRemaining
        {
            get { return timeRemaining; }
            set { timeRemaining = value; }
        }

        public Action OnTimeUp { get; set; }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            elapsedAtLastUpdate = TimeSpan.Zero;
            // Restarted from zero like elapsedAtLastUpdate, so time from an earlier activation is
            // not taken off.
            stopwatch.Restart();
        }

        private Color Flash(float timeLeft)
        {
            if (timeLeft > 60.0f)
                return Settings.Tint;
            else
            {
                // The flash rate rises in 20-second steps: 50 s left gives 5*(3-2)=5, 30 s gives
                // 10, and 10 s gives 15. The lerp weight maps the sine from -1..1 onto 0..1.
                float freq = 5.0f * (3.0f - (int)(timeLeft / 20.0f));
                return Color.Lerp(Settings.Tint, Color.Red, 0.5f * (1f + (float)Math.Sin(ParentScreen.TotalTime * freq)));
            }
        }

        public void Pause()
        {
            if (stopwatch.IsRunning)
                stopwatch.Stop();
        }

        public void Resume()
        {
            if (!stopwatch.IsRunning)
                stopwatch.Start();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if(timeRemaining > 0) {
                 TimeSpan elapsed = stopwatch.Elapsed;
                 // Only the stopwatch time since the last update is taken off, so time spent
                 // paused is never counted.
                 TimeSpan delta = elapsed - elapsedAtLastUpdate;
                 elapsedAtLastUpdate = elapsed;
                 timeRemaining -= (float)delta.TotalSeconds;

                 if(timeRemaining <= 0) {
                     timeRemaining = 0;
                     if(OnTimeUp != null)
                         OnTimeUp();
                     Tint = Settings.Tint;
                 } else {
                     Tint = Flash(timeRemaining);
                 }
            } else {
                // Once the time is zero, the text and tint are no longer touched.
                return;
            }

            // The text is rebuilt only when the whole second changes. For example, 125.7 s becomes
            // 125 and is shown as 02:05. The update that reaches zero writes 00:00.
            int secondsRemaining = (int)timeRemaining;
            if(lastSecondsRemaining != secondsRemaining) {
                lastSecondsRemaining = secondsRemaining;
                ClearBuilder();
                AppendNumber(secondsRemaining / 60, 2);
                Append(':');
                AppendNumber(secondsRemaining % 60, 2);
            }
        }
    }
}
