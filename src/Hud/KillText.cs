/*
 * Floating text that shows a kill count. It uses the singular format string when Count is exactly
 * 1 and the plural one for any other value.
 */
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using SquareHeroes.Profile;
using Gnomic.Util;
using SquareHeroes.Resources;

namespace SquareHeroes.Hud
{
    public class KillText : FloatingText
    {
        public int Count;

        protected override void CreateText()
        {
            this.ClearBuilder();
            builder.AppendFormatNoGarbage(Count == 1 ? Strings.InGame_KillsText_Singular : Strings.InGame_KillsText, Count);
            // Flags the freshly rebuilt builder contents as changed text.
            textDirty = true;
        }
    }
}
