namespace SquareHeroes.Audio
{
    /// <summary>
    /// The in-game playlist. Menu and hub songs are named where they are played.
    /// </summary>
    public static class Songs
    {
        private static readonly string[] inGameSongs = { "ingame1", "ingame2", "ingame3" };
        private static int nextInGameSong;

        /// <summary>
        /// Each read returns the next in-game song, wrapping round the playlist.
        /// </summary>
        public static string NextInGameSong
        {
            get
            {
                string song = inGameSongs[nextInGameSong];
                nextInGameSong = (nextInGameSong + 1) % inGameSongs.Length;
                return song;
            }
        }
    }
}
