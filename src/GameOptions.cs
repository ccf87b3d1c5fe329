/*
 * Holds the user's settings and applies them to the running game once they are loaded. OnLoaded
 * fills in default key and button bindings when the stored arrays are missing, copies stored
 * bindings into PlayerInputState's static tables, picks a language from the thread culture if none
 * is saved, and switches the thread culture to it. The binding setters keep each key or button
 * assigned to at most one input by unassigning any other input that held it.
 */
using System;
using System.Linq;
using Gnomic;
using Gnomic.UI;
using SquareHeroes.Entities;
using System.Threading;
using System.Globalization;
using Gnomic.Inputs;
using Gnomic.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes
{
    public class GameOptions
    {
        /// <summary>
        /// Positions in this array match the Languages enum values, so index and enum convert
        /// directly in CurrentLanguage.
        /// </summary>
        private static string[] s_languageCodes = new string[] { "en", "fr", "de", "es", "it", "pt-br", "ru" };

        public string LanguageCode;

        public bool IsFullscreen = true;
        public int WindowedResWidth = 1280;
        public int WindowedResHeight = 720;

        public float SoundEffectsLevel = 0.5f;
        public float MusicLevel = 0.7f;
        public float MusicLevelInGame = 0.3f;

        public bool AutoEquipNewItems = true;
        public Color CrosshairColour = Color.Red;

        public float StatBarsOpacity = 0.4f;

        public bool IsFirstRunEver = true;
        public bool HasNotifiedOfMusicError = false;

        public bool ReplaceInactivePlayersWithBots = true;

        public bool PreferControllersIfConnected = true;

        public GameOptions()
        {
        }

        /// <summary>
        /// An empty or unknown LanguageCode reads back as English; setting a value stores the code
        /// at that enum's index.
        /// </summary>
        internal Languages CurrentLanguage
        {
            get
            {
                int idx = Array.IndexOf(s_languageCodes, LanguageCode);
                if (idx >= 0)
                    return (Languages)idx;
                return Languages.English;
            }
            set
            {
                LanguageCode = s_languageCodes[(int)value];
            }
        }

        public enum Languages
        {
            English = 0,
            French,
            German,
            Spanish,
            Italian,
            Brazilian,
            Russian
        }

        public LevelScenario LastScenario
        {
            get { return GameStatus.Instance.Scenario; }
            set { GameStatus.Instance.Scenario = value; }
        }

        /// <summary>
        /// Must run after deserialization, because it pushes the loaded values into static game
        /// state.
        /// </summary>
        internal void OnLoaded()
        {
            // Reads through GameStatus.Instance.Options, which Load sets to this instance before
            // calling OnLoaded.
            ValueBarImage.HiddenOpacity = GameStatus.Instance.Options.StatBarsOpacity;

            // A null array means no bindings were stored, so defaults are created and not applied;
            // stored arrays are written into PlayerInputState's tables.
            if (InputKeys == null)
                SetKeysToDefault();
            else
                ApplyKeyInputs();
            if (InputButtons == null)
                SetButtonsToDefault();
            else
                ApplyButtonInputs();

            if (String.IsNullOrEmpty(LanguageCode))
            {
                string cultureName = Thread.CurrentThread.CurrentCulture.Name.ToLower();
                // Tries the full lowercased culture name first and then its first two letters; for
                // example, "en-AU" becomes "en-au", which is not listed, so "en" is used, while
                // "pt-BR" matches "pt-br" directly and anything else falls back to "en".
                string cultureLanguage = cultureName.Length <= 2 ? cultureName : cultureName.Substring(0, 2); //incase of en-au etc

                if (s_languageCodes.Contains(cultureName))
                    LanguageCode = cultureName;
                else if (s_languageCodes.Contains(cultureLanguage))
                    LanguageCode = cultureLanguage;
                else
                    LanguageCode = s_languageCodes[0];
            }
            ApplyLanguageChange();
        }

        public InputKey[] InputKeys;
        public InputButton[] InputButtons;
        
        public void ApplyButtonInputs()
        {
            // Each entry writes to the table slot indexed by its input's enum value.
            foreach (InputButton inputButton in InputButtons)
            {
                PlayerInputState.BUTTONS[(int)inputButton.Input] = inputButton.Button;
            }
        }
        public void ApplyKeyInputs()
        {
            foreach (InputKey inputKey in InputKeys)
            {
                PlayerInputState.KEYS[(int)inputKey.Input] = inputKey.Key;
            }
        }
        public void ApplyLanguageChange()
        {
            // The culture is replaced only when its name does not already start with the code;
            // "fr-FR" with code "fr" is left unchanged.
            if (!Thread.CurrentThread.CurrentCulture.Name.StartsWith(this.LanguageCode))
            {
                CultureInfo ci = CultureInfo.CreateSpecificCulture(LanguageCode);
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
        }
        public void SetKeysToDefault()
        {
            // Enum values are used as array indices, so the PlayerInputs values must run from 0 to
            // Length − 1.
            Array values = Enum.GetValues(typeof(PlayerInputs));
            InputKeys = new InputKey[values.Length];
            foreach (object oValue in values)
            {
                PlayerInputs value = (PlayerInputs)oValue;
                InputKeys[(int)value] = new InputKey() { Input = value, Key = PlayerInputState.DEFAULT_KEYS[(int)value] };
            }
        }
        public void SetButtonsToDefault()
        {
            Array values = Enum.GetValues(typeof(PlayerInputs));
            InputButtons = new InputButton[values.Length];
            foreach (object oValue in values)
            {
                PlayerInputs value = (PlayerInputs)oValue;
                InputButtons[(int)value] = new InputButton() { Input = value, Button = PlayerInputState.DEFAULT_BUTTONS[(int)value] };
            }
        }

        /// <summary>
        /// Gives input the key and clears the same key from any other input, so a key is never
        /// bound twice; the other input is left Unassigned.
        /// </summary>
        internal void SetInputKey(PlayerInputs input, ButtonGeneric key)
        {
            for (int i = 0; i < InputKeys.Length; i++)
            {
                if (InputKeys[i].Input == input)
                    InputKeys[i].Key = key;
                else if (InputKeys[i].Key == key)
                    InputKeys[i].Key = ButtonGeneric.Unassigned;
            }
        }

        internal ButtonGeneric? GetInputKey(PlayerInputs input)
        {
            for (int i = 0; i < InputKeys.Length; i++)
            {
                if (InputKeys[i].Input == input)
                    return InputKeys[i].Key;
            }
            return null;
        }

        internal GamePadButton? GetInputButton(PlayerInputs input)
        {
            for (int i = 0; i < InputButtons.Length; i++)
            {
                if (InputButtons[i].Input == input)
                    return InputButtons[i].Button;
            }
            return null;
        }

        /// <summary>
        /// Returns the first input bound to the button, or null if none is bound to it.
        /// </summary>
        internal PlayerInputs? GetInputForButton(GamePadButton button)
        {
            for (int i = 0; i < InputButtons.Length; i++)
            {
                if (InputButtons[i].Button == button)
                    return InputButtons[i].Input;
            }
            return null;
        }

        /// <summary>
        /// Same exclusivity rule as SetInputKey: the button moves to input, and any other holder
        /// becomes Unassigned.
        /// </summary>
        internal void SetInputButton(PlayerInputs input, GamePadButton button)
        {
            for (int i = 0; i < InputButtons.Length; i++)
            {
                if (InputButtons[i].Input == input)
                    InputButtons[i].Button = button;
                else if (InputButtons[i].Button == button)
                    InputButtons[i].Button = GamePadButton.Unassigned;
            }
        }
    }
}
