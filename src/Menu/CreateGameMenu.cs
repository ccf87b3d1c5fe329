/*
 * Holds one LevelScenario that every option handler edits. Changes that can break the rules go
 * through FixScenario, and every change ends in UpdateGui, which rewrites all option texts. Each
 * option is wired by name to a menu item and its text entity from the screen's content. Activation
 * starts from a copy of the last scenario played. Play either loads the scenario offline, or
 * stores it in GameStatus and starts creating a network session; the options are saved in both
 * cases.
 */
using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// Main-menu screen that edits a LevelScenario and starts it offline or hosts it on LAN or the
    /// Internet. It stays open beneath the level, so quitting the level comes back here.
    /// </summary>
    public class CreateGameMenu : MenuScreen
    {
        /// <summary>
        /// Player cap for levels that set no MaxPlayers.
        /// </summary>
        private const int MAX_PLAYERS = 8;

        // Win value range per WinCondition: None, Minutes, Kills, TeamKills, Gnomes, Lives, TeamLives.
        private static readonly int[] winValueMin = { 0, 1, 5, 5, 1, 1, 1 };
        private static readonly int[] winValueMax = { 0, 30, 50, 100, 20, 10, 20 };
        /// <summary>
        /// Change per press; Kills at 10 goes up to 15, and never past 50.
        /// </summary>
        private static readonly int[] winValueStep = { 1, 1, 5, 5, 1, 1, 1 };
        /// <summary>
        /// Applied whenever the condition itself changes.
        /// </summary>
        private static readonly int[] winValueDefault = { 0, 4, 10, 20, 5, 3, 5 };

        /// <summary>
        /// Protected so derived menus can reach the Play item and preset the scenario.
        /// </summary>
        protected MenuItem mnuPlay;
        protected LevelScenario scenario;

        private Text txtSessionType, txtMode, txtLevel, txtWinCondition, txtWinValue, txtMaxPlayers, txtBots, txtBotSkill, txtMapRotation;
        private MenuItem mnuPassword;
        private Text txtPasswordLabel;
        private TextInput txtPassword;
        /// <summary>
        /// Once set, nothing shown here clears it.
        /// </summary>
        private bool isPasswordFieldHidden;

        public CreateGameMenu()
        {
            this.PassUpdate = true;
        }

        private List<LevelDefinition> Levels
        {
            get { return SquareHeroesGame.Instance.Settings.Levels; }
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);
            CanNavigateBack = true;

            this.txtSessionType = AddOption("SessionType", (mi, inc) => OnConnectionTypeOptionChanged(inc));
            this.txtMode = AddOption("Mode", OnModeChanged);
            this.txtLevel = AddOption("Level", OnLevelChanged);
            this.txtWinCondition = AddOption("WinCondition", OnWinConditionChanged);
            this.txtWinValue = AddOption("WinValue", OnWinValueChanged);
            this.txtMaxPlayers = AddOption("MaxPlayers", OnMaxPlayersChanged);
            this.txtBots = AddOption("Bots", OnBotsChanged);
            this.txtBotSkill = AddOption("BotSkill", OnBotSkillChanged);
            this.txtMapRotation = AddOption("MapRotation", OnMapRotationChanged);

            this.mnuPassword = GetEntity<MenuItem>("mnuPassword");
            this.txtPasswordLabel = GetEntity<Text>("txtPasswordLabel");
            this.txtPassword = GetEntity<TextInput>("txtPassword");
            // Executing the password item moves keyboard focus into the text field.
            this.mnuPassword.OnItemExecuted = (mi) => this.txtPassword.SetFocus();

            this.mnuPlay = GetEntity<MenuItem>("mnuPlay");
            this.mnuPlay.OnItemExecuted = OnPlayClicked;
            GetEntity<MenuItem>("mnuBack").OnItemExecuted = (mi) => Deactivate();

            // Tabbing forward out of the password goes straight to Play.
            this.txtPassword.OnTabMoveFocus = (fwd) =>
            {
                if (fwd)
                {
                    SetSelectedItem(this.mnuPlay.MenuItemId, MenuInputs.None, false);
                }
            };

            // Play is the item selected by default.
            DefaultItem = this.mnuPlay;
        }

        /// <summary>
        /// Wires the pair named from one stem: "Mode" gives item mnuMode and text txtModeOption.
        /// Every handler here returns true.
        /// </summary>
        private Text AddOption(string name, Func<MenuOptionItem, bool, bool> onChanged)
        {
            GetEntity<MenuOptionItem>("mnu" + name).OnOptionChanged = onChanged;
            return GetEntity<Text>("txt" + name + "Option");
        }

        protected override void OnActivate()
        {
            // A derived menu may have set the scenario already; otherwise the last one played is
            // the starting point, kept from then on between activations.
            if (scenario == null)
            {
                // Cloned, so edits stay local until Play stores the scenario back.
                scenario = GameStatus.Instance.Scenario != null ? GameStatus.Instance.Scenario.Clone() : new LevelScenario();
            }
            base.OnActivate();

            // A scenario saved as Internet with nobody signed in to Live is moved on to the next
            // allowed session type.
            if (scenario.SessionType == GameSessionType.Internet && !SignedInGamer.IsAnyGamerSignedInToLive)
            {
                OnConnectionTypeOptionChanged(true);
            }
            // Fixed before display because the level list or the human count may differ from when
            // the scenario was saved.
            FixScenario();
            UpdateGui();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // Focus is removed so typing does not keep going into a field that is no longer shown.
            this.txtPassword.RemoveFocus();
        }

        /// <summary>
        /// The scenario may have moved on in place (map rotation) while a level was played.
        /// </summary>
        protected override void OnFocus()
        {
            base.OnFocus();
            UpdateGui();
        }

        /// <summary>
        /// Steps the session type; Internet is skipped while nobody is signed in to Live.
        /// </summary>
        protected virtual bool OnConnectionTypeOptionChanged(bool inc)
        {
            GameSessionType type = scenario.SessionType;
            // Offline and LAN end the loop at once, so it only repeats to step past Internet.
            do
            {
                type = type.NextEnumValue(inc, true);
            } while (type == GameSessionType.Internet && !SignedInGamer.IsAnyGamerSignedInToLive);

            scenario.SessionType = type;
            UpdateGui();
            return true;
        }

        /// <summary>
        /// The password field stays hidden from now on, whatever the session type.
        /// </summary>
        protected void HidePasswordField()
        {
            isPasswordFieldHidden = true;
            UpdatePasswordField();
        }

        private void UpdatePasswordField()
        {
            // Offline never shows the field, and nothing shows before the first activation creates
            // a scenario.
            bool show = !isPasswordFieldHidden && scenario != null && scenario.SessionType != GameSessionType.Offline;
            this.mnuPassword.MenuItemVisible = show;
            this.mnuPassword.MenuItemEnabled = show;
            this.txtPassword.IsVisible = show;
            this.txtPasswordLabel.IsVisible = show;
        }

        #region Scenario rules

        private bool IsModeSupported(int levelId, GameMode mode)
        {
            // The bounds check makes -1, meaning no level, unsupported.
            return levelId >= 0 && levelId < Levels.Count && !Levels[levelId].UnsupportedModes.Contains(mode);
        }

        /// <summary>
        /// The next level after levelId (wrapping, ending on levelId itself) that supports mode, or
        /// -1 when none does.
        /// </summary>
        private int FindLevel(int levelId, int step, GameMode mode)
        {
            int count = Levels.Count;
            for (int i = 1; i <= count; i++)
            {
                // The double modulo keeps negative steps in range: count 5, levelId 0, step -1
                // gives (-1 % 5 + 5) % 5 = 4. Starting from -1 with step 1 checks 0 to count - 1.
                // An empty list skips the loop, so there is no modulo by zero.
                int id = ((levelId + step * i) % count + count) % count;
                if (IsModeSupported(id, mode))
                    return id;
            }
            return -1;
        }

        private static WinCondition[] GetWinConditions(GameMode mode)
        {
            switch (mode)
            {
                case GameMode.Deathmatch:
                    return new WinCondition[] { WinCondition.Minutes, WinCondition.Kills };
                case GameMode.TeamDeathmatch:
                    return new WinCondition[] { WinCondition.Minutes, WinCondition.TeamKills };
                case GameMode.GnomeHunt:
                case GameMode.TeamGnomeHunt:
                    return new WinCondition[] { WinCondition.Minutes, WinCondition.Gnomes };
                case GameMode.StayAlive:
                    return new WinCondition[] { WinCondition.Lives };
                case GameMode.TeamStayAlive:
                    return new WinCondition[] { WinCondition.TeamLives };
                default:
                    // Survival and Kingslayer only end on time.
                    return new WinCondition[] { WinCondition.Minutes };
            }
        }

        private int MinPlayers
        {
            // At least 2 even when only one human is present.
            get { return Math.Max(2, GameStatus.Instance.GetHumanCount()); }
        }

        private int LevelMaxPlayers
        {
            get
            {
                // No level (-1) or a level MaxPlayers of 0 gives 8. A level cap of 12 still gives
                // 8, and a cap of 4 gives 4.
                int max = scenario.LevelId >= 0 ? Levels[scenario.LevelId].MaxPlayers : 0;
                return max > 0 ? Math.Min(max, MAX_PLAYERS) : MAX_PLAYERS;
            }
        }

        private int MaxBots
        {
            // With MaxPlayers 6 and 2 humans, 4 bots fit; never below 0.
            get { return Math.Max(0, scenario.MaxPlayers - GameStatus.Instance.GetHumanCount()); }
        }

        private void SetWinCondition(WinCondition condition)
        {
            // The value always restarts at the condition's default, for example 10 for Kills.
            scenario.WinConditionOption = new WinConditionOption { Condition = condition, Value = winValueDefault[(int)condition] };
        }

        /// <summary>
        /// Brings the scenario within the rules: a mode some level supports, a level supporting the
        /// mode, a win condition of the mode with a value in range, and player and bot counts
        /// within the level's cap.
        /// </summary>
        private void FixScenario()
        {
            // Checks at most 8 modes; with no level for any of them, the mode is left as it is.
            for (int i = 0; i < 8 && FindLevel(-1, 1, scenario.Mode) < 0; i++)
            {
                scenario.Mode = scenario.Mode.NextEnumValue(true, true);
            }
            if (!IsModeSupported(scenario.LevelId, scenario.Mode))
            {
                // Becomes -1 when no level supports the mode.
                scenario.LevelId = FindLevel(scenario.LevelId, 1, scenario.Mode);
            }

            WinConditionOption win = scenario.WinConditionOption;
            // A condition the mode lacks is replaced by the mode's first allowed condition with
            // its default value; otherwise only the value is clamped.
            if (Array.IndexOf(GetWinConditions(scenario.Mode), win.Condition) < 0)
            {
                SetWinCondition(GetWinConditions(scenario.Mode)[0]);
            }
            else
            {
                win.Value = MathHelper.Clamp(win.Value, winValueMin[(int)win.Condition], winValueMax[(int)win.Condition]);
                scenario.WinConditionOption = win;
            }

            // The level cap is applied last, so it beats the minimum: with 3 humans and a level
            // cap of 2, the result is 2. MaxPlayers 1 with 1 human becomes max(1, 2) = 2.
            scenario.MaxPlayers = Math.Min(Math.Max(scenario.MaxPlayers, MinPlayers), LevelMaxPlayers);
            // Runs after MaxPlayers, so the bot cap uses the new player count; the bot count is
            // only ever lowered here.
            scenario.BotCount = Math.Min(scenario.BotCount, MaxBots);
        }

        #endregion

        #region Option events

        private bool OnModeChanged(MenuOptionItem mi, bool inc)
        {
            GameMode mode = scenario.Mode;
            do
            {
                mode = mode.NextEnumValue(inc, true);
            } while (mode != scenario.Mode && FindLevel(-1, 1, mode) < 0);

            scenario.Mode = mode;
            // The win condition is reset even when the current one suits the new mode.
            SetWinCondition(GetWinConditions(mode)[0]);
            FixScenario();
            UpdateGui();
            return true;
        }

        private bool OnLevelChanged(MenuOptionItem mi, bool inc)
        {
            // Wraps around the level list, skipping levels that lack the mode.
            scenario.LevelId = FindLevel(scenario.LevelId, inc ? 1 : -1, scenario.Mode);
            FixScenario();
            UpdateGui();
            return true;
        }

        private bool OnWinConditionChanged(MenuOptionItem mi, bool inc)
        {
            WinCondition[] conditions = GetWinConditions(scenario.Mode);
            // IndexOf gives -1 for a condition not in the list. Deathmatch has [Minutes, Kills],
            // so Kills with inc gives index 2, which wraps to 0, Minutes.
            int i = Array.IndexOf(conditions, scenario.WinConditionOption.Condition) + (inc ? 1 : -1);
            SetWinCondition(conditions[(i + conditions.Length) % conditions.Length]);
            UpdateGui();
            return true;
        }

        private bool OnWinValueChanged(MenuOptionItem mi, bool inc)
        {
            WinConditionOption win = scenario.WinConditionOption;
            int c = (int)win.Condition;
            // Clamped without wrapping: Minutes at 30 plus 1 stays 30. None has the range 0 to 0,
            // so it stays 0.
            win.Value = MathHelper.Clamp(win.Value + (inc ? winValueStep[c] : -winValueStep[c]), winValueMin[c], winValueMax[c]);
            scenario.WinConditionOption = win;
            UpdateGui();
            return true;
        }

        private bool OnMaxPlayersChanged(MenuOptionItem mi, bool inc)
        {
            // FixScenario clamps the result, so stepping past either limit leaves the count where
            // it was.
            scenario.MaxPlayers += inc ? 1 : -1;
            FixScenario();
            UpdateGui();
            return true;
        }

        /// <summary>
        /// Steps through auto-fill (BOT_AUTO_FILL), then 0 up to the free slots.
        /// </summary>
        private bool OnBotsChanged(MenuOptionItem mi, bool inc)
        {
            // No FixScenario follows, so the bot count is bounded only by this clamp.
            scenario.BotCount = MathHelper.Clamp(scenario.BotCount + (inc ? 1 : -1), LevelScenario.BOT_AUTO_FILL, MaxBots);
            UpdateGui();
            return true;
        }

        private bool OnBotSkillChanged(MenuOptionItem mi, bool inc)
        {
            scenario.BotSkill = scenario.BotSkill.NextEnumValue(inc);
            UpdateGui();
            return true;
        }

        private bool OnMapRotationChanged(MenuOptionItem mi, bool inc)
        {
            scenario.MapRotation = scenario.MapRotation.NextEnumValue(inc, true);
            UpdateGui();
            return true;
        }

        #endregion

        private void UpdateGui()
        {
            System.Resources.ResourceManager res = parentGame.Resources;
            this.txtSessionType.TextValue = scenario.SessionType.GetTranslatedValue(res);
            this.txtMode.TextValue = scenario.Mode.GetTranslatedValue(res);
            // LevelId may be -1 here when no level supports the mode.
            this.txtLevel.TextValue = SquareHeroesGame.Instance.GetMapName(scenario.LevelId);
            this.txtWinCondition.TextValue = scenario.WinConditionOption.Condition.GetTranslatedValue(res);
            this.txtWinValue.TextValue = scenario.WinConditionOption.GetTranslatedValue(res);
            this.txtMaxPlayers.TextValue = scenario.MaxPlayers.ToString();
            this.txtBots.TextValue = scenario.AutoFillBots ? Strings.CreateGameMenu_Bots_AutoFill : scenario.BotCount.ToString();
            this.txtBotSkill.TextValue = scenario.BotSkill.GetTranslatedValue(res);
            this.txtMapRotation.TextValue = scenario.MapRotation.GetTranslatedValue(res);
            UpdatePasswordField();
        }

        /// <summary>
        /// Offline loads the scenario at once. A network game publishes mode (slot 0) and level
        /// (slot 1) with the session; Network loads GameStatus' scenario once the session exists.
        /// </summary>
        private void OnPlayClicked(MenuItem mi)
        {
            // Focus leaves the password field before the level or session starts.
            this.txtPassword.RemoveFocus();
            SquareHeroesGame.Instance.ClearConsole();
            if (scenario.SessionType == GameSessionType.Offline)
            {
                SquareHeroesGame.Instance.LoadAndApplyNewScenario(scenario);
            }
            else
            {
                // Stores this same instance, not a copy, so later edits in this menu also change
                // GameStatus' scenario.
                GameStatus.Instance.Scenario = scenario;

                NetworkSessionProperties props = new NetworkSessionProperties();
                props[(int)NetworkGameProperty.GameMode] = (int)scenario.Mode;
                props[(int)NetworkGameProperty.Level] = scenario.LevelId;

                // An empty field means no password.
                string password = this.txtPassword.TextLength > 0 ? this.txtPassword.TextValue : null;
                // LAN maps to SystemLink and Internet to PlayerMatch.
                NetworkSessionType type = scenario.SessionType == GameSessionType.LAN ? NetworkSessionType.SystemLink : NetworkSessionType.PlayerMatch;
                Network.CreateGameAsync(type, props, scenario.MaxPlayers, password);
            }
            // Options are saved whether the game is offline or networked.
            GameOptionsStorage.Save();
        }
    }
}
