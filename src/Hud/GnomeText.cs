/*
 * Floating HUD text that rebuilds its string from Count, choosing the singular wording when Count
 * is exactly 1 and the plural format otherwise, then marks the text dirty.
 */
using Gnomic;
using Gnomic.Rendering;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Resources = SquareHeroes.Resources;

namespace SquareHeroes.Hud
{
	/// <summary>
	/// Text that displays gnomes remaining in a level
	/// </summary>
	public class GnomeText : FloatingText
	{
		public int Count = 0;
		
		protected override void CreateText()
		{
			base.ClearBuilder();
			
			builder.AppendFormatNoGarbage(Count == 1 ? Resources.Strings.InGame_GnomesText_Singular : Resources.Strings.InGame_GnomesText,
				Count);
			
			textDirty = true;
		}
	}
}
