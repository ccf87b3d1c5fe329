/*
 * Scoreboard row data for one player, plus a helper that fades the player's colour.
 */
using Gnomic.Util;

using SquareHeroes.Entities;
using Microsoft.Xna.Framework;
using SquareHeroes.Menu;

namespace SquareHeroes.Menu
{
	public struct PlayerRow
	{
		public string Name { get; set; }
		public int Score { get; set; }
		public int Kills { get; set; }
		public int Deaths { get; set; }
		public int Ping { get; set; }
		public Player Player { get; set; }


		public Color GetPlayerColour()
		{
			Color col = Player.PlayerInstanceSettings.Color;
			// Players replaced by a bot fade most (alpha 32) and dead players fade by half (128),
			// while live players keep their own alpha.
			if (Player.ReplacementBot != null)
				col.A = 32;
			else if (Player.IsAlive == false)
				col.A = 128;
			return col;
		}

	}
}
