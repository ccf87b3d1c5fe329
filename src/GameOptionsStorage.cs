/*
 * Loads and saves the game options as XML in the application data folder and installs them on
 * GameStatus.Instance. Load keeps the file's options when parsing succeeds, falls back to a new
 * default GameOptions when nothing usable exists, and always finishes with OnLoaded so bindings
 * and language are applied. Save and Load both log errors instead of throwing.
 */
using System;
using Gnomic.IO;
using Gnomic.Util;
using System.IO;

namespace SquareHeroes
{
    public static class GameOptionsStorage
    {
        private const string FileName = "options.xml";
        private static readonly string FilePath;

        static GameOptionsStorage()
        {
            // Resolved once in the static constructor, before the first Save or Load.
            FilePath = ApplicationData.GetFullPath(FileName);
        }

        public static void Save()
        {
            try
            {
                // Writes whatever options are currently installed; a failure is only logged, so
                // the caller is not told it happened.
                XmlSerializerUtil.SaveAbsolute<GameOptions>(FilePath, GameStatus.Instance.Options);
            }
            catch (Exception ex)
            {
                SquareHeroesGame.Log(LogCategory.Error, "Error saving options.xml", ex.Message);
            }
        }

        public static void Load()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    // On a parse error the existing Options value is left as it was, and the null
                    // check below provides defaults if there was none.
                    GameStatus.Instance.Options = XmlSerializerUtil.LoadAbsolute<GameOptions>(FilePath);
                }
                catch (Exception ex)
                {
                    SquareHeroesGame.Log(LogCategory.Error, "Error loading options.xml", ex.Message);
                }
            }
            if (GameStatus.Instance.Options == null)
            {
                GameStatus.Instance.Options = new GameOptions();
            }
            // Runs in every case, including a missing file, so default bindings and the language
            // are always set up.
            GameStatus.Instance.Options.OnLoaded();
        }
    }
}
