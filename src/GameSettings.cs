/*
 * Plain data types for settings content: the deathmatch round time, the screens to create and the
 * playable levels, each with a player limit and the modes it excludes.
 */
using System.Collections.Generic;
using Gnomic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Gnomic.UI;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework;
using Gnomic.Inputs;
using SquareHeroes.Profile;

namespace SquareHeroes
{
    public class LevelDefinition
    {
        public string WorldName;
        public string LevelName;
        public string Path;
        public string Image;

		public int MaxPlayers;

		/// <summary>
		/// Optional in content; when absent, the initializer leaves an empty list, so no mode is
		/// excluded.
		/// </summary>
		[ContentSerializer(Optional = true)]
		public List<GameMode> UnsupportedModes = new List<GameMode>();
    }

    public class GameSettings
    {
        public int DeathMatchRoundTime;

        public List<GameScreenSettings> GameScreens;

		public List<LevelDefinition> Levels;
    }
}
