using Gnomic;
using Gnomic.Graphics;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;

namespace SquareHeroes.Menu
{
	/// <summary>
	/// Has no members; the constructor does nothing.
	/// </summary>
	class LocalGameLobbyMenu
	{
		public LocalGameLobbyMenu()
		{
		}
	}
}
