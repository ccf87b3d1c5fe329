/*
 * Floating text that shows Value with a leading plus, so 25 renders as "+25".
 */
using Microsoft.Xna.Framework;
using Gnomic.Graphics;
using Gnomic.Entities;

namespace SquareHeroes.Hud
{
	public class JewelText : FloatingText
	{
		public int Value;

		protected override void CreateText()
		{
			ClearBuilder();
			Append( "+" );
			AppendNumber( Value );
		}
	}
}
