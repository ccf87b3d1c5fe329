/*
 * Content settings for a gnome clip entity: an optional capture time, four seconds when absent,
 * and its entity class name.
 */
using Gnomic.Entities;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
	public class GnomeSettings : ClipEntity3DSettings
	{
		[ContentSerializer ( Optional = true )]
		public float TimeToCapture = 4.0f;

		public GnomeSettings ()
		{
			EntityClass = "SquareHeroes.Entities.Gnome, SquareHeroesTypes";
		}
	}
}
