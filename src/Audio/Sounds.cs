using Gnomic.Audio;

namespace SquareHeroes.Audio
{
    /// <summary>
    /// Names of the sound effect cues the game picks by table rather than by a literal name.
    /// </summary>
    public static class Sounds
    {
        public static string Splash;

        /// <summary>
        /// Indexed by (int)ComboType; an empty entry plays no sound.
        /// </summary>
        public static string[] Combos;

        public static string[] ProfessorWin;
        public static string[] ProfessorWinBig;

        /// <summary>
        /// Fills the tables once at start-up. The audio manager loads each cue the first time it
        /// is played.
        /// </summary>
        public static void LoadSfx(AudioManager audio)
        {
            Splash = "Splash";
            Combos = new string[]
            {
                "FirstKill",
                "DoubleKill",
                "MultiKill",
                "MegaKill",
                "Devastation",
                "KillingStreak",
                "StreakBreaker",
                "Suicidal",
                "Jackpot",
            };
            ProfessorWin = new string[] { "ProfessorWin01", "ProfessorWin02", "ProfessorWin03" };
            ProfessorWinBig = new string[] { "ProfessorWinBig01", "ProfessorWinBig02" };
        }
    }
}
