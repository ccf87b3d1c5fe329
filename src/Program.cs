using System;
using Gnomic;

namespace SquareHeroes
{
    public static class Program
    {
        /// <summary>
        /// Loads the options before the game reads them, then runs the game through the engine's host.
        /// "/server gamertag" starts the dedicated server.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            GameOptionsStorage.Load();
            bool isDedicatedServer = Array.IndexOf(args, "/server") > -1;
            using (GameHost host = new GameHost(() => new SquareHeroesGame(args, false, isDedicatedServer)))
            {
                host.Run();
            }
        }
    }
}
