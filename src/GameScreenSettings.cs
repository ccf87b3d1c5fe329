/*
 * Describes one game screen loaded from settings and builds it through reflection. CreateScreen
 * resolves ScreenClass to a type, creates it with its parameterless constructor and hands it
 * ObjectSettingsFile.
 */
using System;
using Gnomic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Gnomic.UI;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework;
using Gnomic.Inputs;
using SquareHeroes.Profile;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Utils;
using Gnomic.Util;

namespace SquareHeroes
{
    public class GameScreenSettings
    {
        public string ScreenName;
        public string ScreenClass;
        public string ObjectSettingsFile;

        /// <summary>
        /// Optional in content, so settings entries may omit it and it stays false.
        /// </summary>
        [ContentSerializerAttribute(Optional = true)]
        public bool LoadInEditor;

        public GameScreen CreateScreen()
        {
            // This overload of Type.GetType returns null instead of throwing when no type matches
            // the name.
            Type type = Type.GetType(ScreenClass);

            if (type == null)
            {
                throw new InvalidOperationException("Failed to find GameScreen Type: " + ScreenClass);
            }

            // The as-cast yields null when the created object is not a GameScreen.
            GameScreen screen = Activator.CreateInstance(type) as GameScreen;
            if (screen == null)
            {
                throw new InvalidOperationException("Type is not a GameScreen with parameterless constructor: " + ScreenClass);
            }

            screen.ObjectSettingsFile = ObjectSettingsFile;

            return screen;
        }
    }
}
