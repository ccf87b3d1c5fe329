/*
 * Shows a respawn message for the local human players on a level screen. It stays hidden outside
 * of play and on the tournament hub, shows the spectating text while spectating, and otherwise
 * counts down the shortest respawn wait among local players who can respawn by hand. When that
 * wait is over, it blinks the respawn prompt. Create must be used so that the level reference is
 * set before Update runs.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Gnomic;
using Gnomic.UI;
using Gnomic.Util;

namespace SquareHeroes.Entities
{
    class RespawnText : Text
    {

        private static readonly float MSG_HEIGHT = 0.035f;
        private static readonly Vector2 MSG_ANCHOR = new Vector2(-0.6f, 0.45f);
        private static readonly Vector2 MSG_SIZE = new Vector2(1.2f, 0.04f);

        /// <summary>
        /// Every message is built once, when the type is first used, so Update only swaps string
        /// references.
        /// </summary>
        private static readonly string RESPAWN_TEXT = Resources.Strings.InGameText_Respawn;
        private static readonly string RESPAWN_TEXT_5 = Resources.Strings.InGameText_RespawnIn + " 5...";
        private static readonly string RESPAWN_TEXT_4 = Resources.Strings.InGameText_RespawnIn + " 4...";
        private static readonly string RESPAWN_TEXT_3 = Resources.Strings.InGameText_RespawnIn + " 3...";
        private static readonly string RESPAWN_TEXT_2 = Resources.Strings.InGameText_RespawnIn + " 2...";
        private static readonly string RESPAWN_TEXT_1 = Resources.Strings.InGameText_RespawnIn + " 1...";
        private static readonly string SPECTATOR_TEXT = Resources.Strings.InGameText_Spectating;

        private bool isSpectating;

        internal LevelScreen level;

        public static RespawnText Create( LevelScreen ls )
        {
            // The assembly-qualified type name makes the screen create a RespawnText, and the cast
            // depends on that.
            RespawnText text = (RespawnText)ls.AddText("Fonts\\MenuFont", RESPAWN_TEXT, Color.White, new Vector2(MSG_HEIGHT),
                MSG_ANCHOR, MSG_SIZE, HorizontalAlignment.Center,
                false, true,
                "SquareHeroes.Entities.RespawnText, SquareHeroesTypes");

            text.level = ls;

            return text;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (!level.LevelController.IsInGame || GameStatus.Instance.IsTournamentHubLevel) {
                IsVisible = false;
                return;
            }

            // The text is set only when spectating begins. When spectating ends, the old text
            // stays until the countdown below replaces it.
            if (isSpectating != level.LevelController.IsSpectating)
            {
                isSpectating = level.LevelController.IsSpectating;
                if (isSpectating) {
                    TextValue = SPECTATOR_TEXT;
                } 
            }

            if (isSpectating) {
                IsVisible = true;
                return;
            }

            // float.MaxValue means that no local player can respawn by hand, and the text is then
            // hidden.
            float time = float.MaxValue;

            foreach (Player p in level.AllPlayers)
            {
                if (p.IsLocalHumanPlayer &&
                    p.IsManualRespawnAvailable)
                {
                    // With several local players, the shortest wait is the one shown.
                    time = Math.Min(time, p.TimeUntilRespawn);
                }
            }

            if (time < float.MaxValue)
            {
                IsVisible = true;
                if (time <= 0f)
                {
                    TextValue = RESPAWN_TEXT;
                    // TotalTime*2 changes its integer part every half second, so the prompt blinks
                    // on and off twice a second.
                    IsVisible = ((int)(level.TotalTime * 2.0) % 2 == 0);
                    return;
                }

                // The count is rounded up: 3.2 s left gives case 4, and 0.5 s gives case 1. A wait
                // above 5 s, such as 6.3 (case 7), matches no case, so the previous text stays.
                switch ((int)time + 1)
                {
                    case 5:
                        TextValue = RESPAWN_TEXT_5;
                        break;
                    case 4:
                        TextValue = RESPAWN_TEXT_4;
                        break;
                    case 3:
                        TextValue = RESPAWN_TEXT_3;
                        break;
                    case 2:
                        TextValue = RESPAWN_TEXT_2;
                        break;
                    case 1:
                        TextValue = RESPAWN_TEXT_1;
                        break;
                }
            } else {
                IsVisible = false;
            }
        }
    }
}
