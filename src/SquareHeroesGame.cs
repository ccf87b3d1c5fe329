/*
 * Runs the game's top level: player sign-in and profile merging, the queued loading of level
 * scenarios, switching screens and popups, the console and notifications, and per-frame network
 * and draw ordering. Gamer sign-in events turn stored or incoming profile data into entries in
 * GameStatus.Instance.Players, and sign-out removes them again. LoadScenario only records a
 * pending scenario. The next Update passes it to BeginLoadLevel, which calls EndLoadLevel directly
 * or behind a fade; EndLoadLevel tears down the old LevelScreen and builds the new one. Update
 * brackets all game logic between Network.Read and Network.Send, and much of the state here is
 * shared through the static GameStatus.Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;
using System.Reflection;
using System.Xml.Serialization;
using System.Text;

using Gnomic;
using Gnomic.Core;
using Gnomic.Inputs;
using Gnomic.Diagnostics;
using Gnomic.Util;
using Gnomic.IO;

using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
using SquareHeroes.Menu;
using SquareHeroes.Audio;
using SquareHeroes.Resources;

namespace SquareHeroes
{
    public class SquareHeroesGame : GnomicGame
    {
        /// <summary>
        /// LevelId used by the tournament hub scenario. EndLoadLevel maps it to fixed Map00
        /// settings paths instead of indexing Settings.Levels, and GetMapName returns "Unknown" for
        /// it because it is negative.
        /// </summary>
        public const int TOURNAMENT_HUB_LEVEL_ID = -1;
        public const float GRAVITY = -40f;

        /// <summary>
        /// Minimum gap in TotalTime between two "players joined" sounds in HandleGuideNotification.
        /// Notifications that arrive inside the gap are still shown, only without the sound.
        /// </summary>
        private const double MAX_NOTIFY_NEW_PLAYER_RATE = 1.0;

        /// <summary>
        /// Set to true by ToggleDiagnosticsScreen only while the diagnostics screen is shown over a
        /// level, and set back to false when that screen is hidden.
        /// </summary>
        internal bool showBotDiagnostics = false;

        /// <summary>
        /// Assigned as the first step of the constructor, so static callers and the event handlers
        /// hooked up there can reach the running game through it.
        /// </summary>
        public static SquareHeroesGame Instance { get; private set; }

        public LevelScreen CurrentLevel { get; protected set; }
        public bool IsInEditor { get; protected set; }

        public GameSettings Settings;

        public Config Config;

        /// <summary>
        /// Invoked by EndLoadLevel after the new level has been added as a screen and initialized,
        /// but before pending screen inserts are processed and before the level is activated.
        /// </summary>
        public Action<LevelScreen> OnLevelLoadComplete;

        protected internal SpriteFont debugFont;

        private float gameSpeedModifier = 1f;

        // Locally stored player profiles
        internal List<PlayerProfile> playerProfiles;

        /// <summary>
        /// Guest profiles are kept only here and never in playerProfiles, so PersistPlayerProfiles
        /// never writes them. Entries are removed by gamertag when the guest signs out.
        /// </summary>
        private List<PlayerProfile> guestProfiles = new List<PlayerProfile>();

        #region Scenario loading vars

        /// <summary>
        /// Pending scenario set by LoadScenario. The next Update hands it to BeginLoadLevel and
        /// then clears it, so repeated LoadScenario calls within one frame load only the last one.
        /// </summary>
        private LevelScenario scenarioToLoad = null;
        /// <summary>
        /// Optional status handed to the next level before its Initialize call. EndLoadLevel clears
        /// it after use, so it affects exactly one load.
        /// </summary>
        private LevelStatus levelStatusOnScenarioLoad = null;

        #endregion

        #region Dynamically created screens

        /// <summary>
        /// Taken from the screen list in SetupGameScreens. The null checks around it in this class
        /// cover calls made before that point.
        /// </summary>
        private InGameLeaderboard pauseScreen;

        private ConsoleScreen consoleScreen;

        private Texture2D reticleTexture;
        private Vector2 reticleOrigin;
        private float reticleScaleMod = 0;
        private Texture2D pointerTexture;
        private float pointerScaleMod = 0;
        internal Texture2D padlockIcon;

        /// <summary>
        /// Recomputed on each level load from whether any player uses keyboard and mouse, and
        /// cleared when returning to the menu. DrawMousePointer uses it to choose between the
        /// reticle and the pointer.
        /// </summary>
        private bool isMouseKBInUse = false;

        private NotificationsManager notificationsManager;
        private double timeLastAnnouncedNewPlayer = 0;
        /// <summary>
        /// Records, as of the end of the previous DetectPopupScreens call, whether chat was closed
        /// and the level was the top focus screen. The Enter shortcut for chat reads this earlier
        /// value, not the current frame's state.
        /// </summary>
        private bool wasTopScreenLevelScreen = false;

        /// <summary>
        /// Mode and level of the last load. The host compares the next scenario against them so
        /// that session properties are pushed only when one of them changes.
        /// </summary>
        private GameMode lastGameMode;
        private int lastLevelId = 0;

        private DedicatedServerManager dedicatedServerManager;

        #endregion

        /// <summary>
        /// One-shot value. The next non-guest sign-in copies it into the assigned profile and then
        /// sets it back to null.
        /// </summary>
        internal ulong? signingInSteamId;

        /// <summary>
        /// Wraps the raw argument array. A null array becomes an empty one, so HasArg and
        /// GetArgValue never need null checks.
        /// </summary>
        public class CommandLineArgs
        {
            private string[] argsArray = new string[0];

            public string[] Args
            {
                get
                {
                    return argsArray;
                }
                set
                {
                    if (value == null)
                    {
                        argsArray = new string[0];
                    }
                    else
                    {
                        argsArray = value;
                    }
                }
            }

            /// <summary>
            /// Matches only a whole token exactly, with case sensitivity, because Array.IndexOf
            /// uses the string's own equality.
            /// </summary>
            public bool HasArg(string arg)
            {
                return Array.IndexOf(argsArray, arg) > -1;
            }

            /// <summary>
            /// Returns the token that follows the first occurrence of the flag. For example, args
            /// {"/server","srv.xml"} give "srv.xml" for "/server". It returns null when the flag is
            /// absent or is the last token.
            /// </summary>
            public string GetArgValue(string arg)
            {
                int idx = Array.IndexOf(argsArray, arg);
                if (idx > -1 && argsArray.Length > idx + 1)
                {
                    return argsArray[idx + 1];
                }
                return null;
            }
        }

        public CommandLineArgs CommandLine = new CommandLineArgs();

        /// <summary>
        /// Sets up global state before Initialize runs. The instance is published, arguments are
        /// stored, editor and server modes choose source assets and logging, stored profiles are
        /// read, and sign-in handlers are hooked up.
        /// </summary>
        public SquareHeroesGame(string[] args, bool isInEditor = false, bool isDedicatedServer = false)
        {
            Instance = this;

            CommandLine.Args = args;
            IsInEditor = isInEditor;
            UseSourceAssets = isInEditor;
            IsNoAvi = isDedicatedServer;

            // Only dedicated servers dump their log to a file. Other runs initialize the logger
            // with no options.
            LogOptions logOptions = isDedicatedServer ? LogOptions.DumpToFile : LogOptions.None;
            Logger.Init(LogCategory.Startup, logOptions);

            playerProfiles = new List<PlayerProfile>();
            // Each stored gamer blob is parsed on its own. A blob that fails to parse leaves pp
            // null and is skipped, so one bad entry does not stop the others from loading.
            foreach (byte[] data in Guide.ReadGamerData())
            {
                PlayerProfile pp;
                PlayerProfile.TryReadFromBytes(data, out pp);
                if (pp != null)
                {
                    playerProfiles.Add(pp);
                }
            }

            base.Resources = Strings.ResourceManager;

            // The handlers are subscribed here, before any screen exists. The handlers call
            // GetScreen<MainMenu>(), so a sign-in must not be raised before SetupGameScreens has
            // run.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(OnSignedInGamerSignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(OnSignedInGamerSignedOut);

            GameStatus.Instance.IsDedicatedServer = isDedicatedServer;
            // A dedicated server takes its config path from the token after "/server". The path is
            // null when that flag is missing. Only non-dedicated runs hook up the guide's
            // notification, message and sign-in callbacks.
            if (isDedicatedServer)
            {
                string serverConfigPath = CommandLine.GetArgValue("/server");
                dedicatedServerManager = new DedicatedServerManager(this, serverConfigPath);
            }
            else
            {
                Guide.HookUpUICallbacks(HandleGuideNotification, HandleGuideMessage, HandelShowSignIn);
            }
        }

        public bool IsHiddenGamerSignedIn = false;

        public override void OnGameExiting()
        {
            base.OnGameExiting();
        }

        /// <summary>
        /// The leaderboard view uses the same screen but counts as not paused. IsPaused and
        /// IsShowingLeaderboard are never both true.
        /// </summary>
        public bool IsPaused { get { return pauseScreen != null && pauseScreen.IsActivated && pauseScreen.PauseMode != PauseMode.Leaderboard; } }
        private bool IsShowingLeaderboard { get { return pauseScreen != null && pauseScreen.IsActivated && pauseScreen.PauseMode == PauseMode.Leaderboard; } }

        /// <summary>
        /// No-op callback passed to MessageBoxHelper for guide messages, whose response needs no
        /// handling.
        /// </summary>
        private static void MessageBoxClosed(MessageBoxResponse response)
        {
        }

        #region Player profile management

        /// <summary>
        /// Each local profile is written into the gamer data of the signed-in, non-guest, Live
        /// gamer whose gamertag matches it. A profile with no match is left out of gamer data. The
        /// update and persist calls still run afterwards.
        /// </summary>
        public void PersistPlayerProfiles()
        {
            foreach (PlayerProfile profile in playerProfiles)
            {
                foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                {
                    if (gamer.IsSignedInToLive && !gamer.IsGuest && profile.GamerTag == gamer.Gamertag)
                    {
                        gamer.GamerData = profile.ToBytes();
                        break;
                    }
                }
            }
            NetworkSession.AddUpdateGamerData();
            Guide.PersistGamers();
        }

        public InputDevice? NewProfileInputDevice;
        public bool HasNotifiedNiceTry;

        /// <summary>
        /// Builds the profile for a newly signed-in gamer. On any parse failure, or when no data
        /// exists at all, the handler shows a message, signs the gamer out and returns before a
        /// player slot is created or the main menu is told.
        /// </summary>
        void OnSignedInGamerSignedIn(object sender, SignedInEventArgs e)
        {
            PlayerProfile profile = null;

            SignedInGamer gamer = e.Gamer;
            // A guest gets a fresh profile, takes its gamertag and stores it as gamer data. This
            // path skips parsing, merging, achievements and persistence.
            if (gamer.IsGuest)
            {
                profile = PlayerProfile.CreateGuest();
                guestProfiles.Add(profile);
                gamer.UpdateGamertag(profile.GamerTag);
                gamer.GamerData = profile.ToBytes();
            }
            else
            {
                PlayerProfile gamerDataProfile = null;
                if (gamer.GamerData != null)
                {
                    ParseProfileResult parseProfileResult = PlayerProfile.TryReadFromBytes(gamer.GamerData, out gamerDataProfile);
                    // Only the two named failures are handled in the switch. Any other result
                    // falls through to the null check below, which treats a missing profile as
                    // corrupted.
                    switch (parseProfileResult)
                    {
                        case ParseProfileResult.FailedCorrupted:
                            Instance.ShowMessage(Strings.MessageBox_ProfileParseError_Title, string.Format(Strings.MessageBox_ProfileParseError_Corrupted, gamer.Gamertag));
                            Guide.SignOut(gamer);
                            return;
                        case ParseProfileResult.FailedProfileForNewerVersion:
                            Instance.ShowMessage(Strings.MessageBox_ProfileParseError_Title, string.Format(Strings.MessageBox_ProfileParseError_NewerVersion, gamer.Gamertag));
                            Guide.SignOut(gamer); // Sign out since the user will consider attempting a new profile (will fail)
                            return;
                    }
                    if (gamerDataProfile == null)
                    {
                        Instance.ShowMessage(Strings.MessageBox_Error_Title, string.Format(Strings.MessageBox_ProfileParseError_Corrupted, gamer.Gamertag));
                        Guide.SignOut(gamer);
                        return;
                    }
                    // The signed-in gamer's tag replaces the tag stored in the blob, so the lookup
                    // in playerProfiles and the later persistence match on the same name.
                    gamerDataProfile.GamerTag = gamer.Gamertag;
                }

                // There are four cases. With both profiles, the blob is merged into the stored
                // one, which keeps the list entry. With only the blob, it is added to the list.
                // With only a stored profile, that one is used. With neither, the gamer is signed
                // out.
                PlayerProfile storedProfile = playerProfiles.Find((p) => p.GamerTag == gamer.Gamertag);
                if (gamerDataProfile == null && storedProfile == null)
                {
                    Instance.ShowMessage(Strings.MessageBox_Error_Title, "Profile data not found");
                    Guide.SignOut(gamer);
                    return;
                }

                if (gamerDataProfile != null && storedProfile != null)
                {
                    storedProfile.MergeInPlayerProfile(gamerDataProfile);
                    profile = storedProfile;
                }
                else if (gamerDataProfile != null)
                {
                    profile = gamerDataProfile;
                    playerProfiles.Add(gamerDataProfile);
                }
                else
                {
                    profile = storedProfile;
                }

                // The pending id is applied to whichever profile was picked above and then
                // cleared, so it goes to a single sign-in only.
                if (signingInSteamId.HasValue)
                {
                    profile.SteamId = signingInSteamId;
                    signingInSteamId = null;
                }

                AchievementManager.OnSignedInAndProfileAssigned(e.Gamer, profile);
                PersistPlayerProfiles();
            }

            // A hidden gamer sets only the flag and gets no player slot. A visible gamer becomes a
            // PlayerInstanceSettings bound to an input device chosen by
            // GetInputDeviceForNewPlayer.
            if (e.Gamer.IsHidden)
            {
                IsHiddenGamerSignedIn = true;
            }
            else
            {
                PlayerInstanceSettings logon = PlayerInstanceSettings.CreateFromPlayerProfile(profile, GetInputDeviceForNewPlayer());
                GameStatus.Instance.Players.Add(logon);
            }

            // The main menu is told about every sign-in that reaches this point, guests included.
            GetScreen<MainMenu>().OnGamerSignedIn(gamer);
        }

        /// <summary>
        /// Picks the device for a joining player. A pending NewProfileInputDevice overrides the
        /// last used device and is consumed. Keyboard-mouse can be swapped for a free controller up
        /// to Joy4 when the options prefer controllers. Any, or a device already in use, is
        /// replaced by a free device.
        /// </summary>
        private InputDevice GetInputDeviceForNewPlayer()
        {
            InputDevice inputDevice = Input.LastNormalisedInputDevice;
            if (NewProfileInputDevice.HasValue)
            {
                inputDevice = NewProfileInputDevice.Value;
                NewProfileInputDevice = null;
            }

            InputDevice firstController;
            if (inputDevice == InputDevice.KeyMouse)
            {
                if (GameStatus.Instance.Options.PreferControllersIfConnected && GameStatus.Instance.TryGetFreeInputDevice(out firstController) && firstController <= InputDevice.Joy4)
                {
                    inputDevice = firstController;
                }
            }

            // Example: if the last input came from Joy1 and Joy1 already belongs to a player, the
            // out value of TryGetFreeInputDevice becomes the result.
            if (inputDevice == InputDevice.Any || GameStatus.Instance.IsInputDeviceInUse(inputDevice))
            {
                GameStatus.Instance.TryGetFreeInputDevice(out inputDevice);
            }
            return inputDevice;
        }

        void OnSignedInGamerSignedOut(object sender, SignedOutEventArgs e)
        {
            // Several hidden gamers may be signed in at once, so the flag is recomputed from the
            // gamers that remain instead of simply being cleared.
            if (e.Gamer.IsHidden)
            {
                bool isStillSignedIn = false;
                foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                {
                    if (gamer.IsHidden)
                    {
                        isStillSignedIn = true;
                        break;
                    }
                }
                IsHiddenGamerSignedIn = isStillSignedIn;
            }
            else
            {
                // Removes every player entry with this gamertag, not only the first. KickPlayer,
                // by contrast, removes only the first.
                GameStatus.Instance.RemoveAllPlayersByName(e.Gamer.Gamertag);
            }

            if (e.Gamer.IsGuest)
            {
                guestProfiles.RemoveAll((p) => p.GamerTag == e.Gamer.Gamertag);
            }

            GetScreen<MainMenu>().OnGamerSignedOut(e.Gamer);

            // Once no gamer remains signed in, the profile, create-game and find-games screens are
            // closed.
            if (Gamer.SignedInGamers.Count == 0)
            {
                DeactivateActiveScreensOfType<ProfileEditScreen>();
                DeactivateActiveScreensOfType<CreateGameMenu>();
                DeactivateActiveScreensOfType<FindNetworkGamesMenu>();
            }
        }

        #endregion

        #region Drivers for level loading

        /// <summary>
        /// Swaps levels. It unloads the current level, resolves the settings path, builds, seeds
        /// and initializes a LevelScreen, registers it as "level", fires OnLevelLoadComplete,
        /// activates it relative to the fader, and lets a network host publish the mode and level.
        /// </summary>
        private void EndLoadLevel(LevelScenario scenario)
        {
            UnloadCurrentLevel();

            string levelSettingsPath;
            if (scenario.LevelId == TOURNAMENT_HUB_LEVEL_ID)
            {
                // Within the hub, IsFinalLevel, which LoadScenario sets, selects the final map's
                // settings instead of the normal hub settings.
                if (GameStatus.Instance.IsFinalLevel)
                {
                    levelSettingsPath = "Maps\\Map00\\MapFinal_Settings";
                }
                else
                {
                    levelSettingsPath = "Maps\\Map00\\Map00_Settings";
                }
            }
            else
            {
                levelSettingsPath = Settings.Levels[scenario.LevelId].Path;
            }

            CurrentLevel = new LevelScreen(levelSettingsPath, GameStatus.Instance.IsNetworkGame);
            // Seeding from the scenario's PseudoRandSeed before Initialize gives every machine
            // that loads the same scenario the same random sequence.
            CurrentLevel.InitPseudoRandom(scenario.PseudoRandSeed);
            if (levelStatusOnScenarioLoad != null)
            {
                // The saved status is applied before Initialize, then cleared so that later loads
                // start fresh.
                CurrentLevel.ApplyLevelStatusOnInitialize(levelStatusOnScenarioLoad);
                levelStatusOnScenarioLoad = null;
            }
            CurrentLevel.Initialize(this);

            AddScreen("level", CurrentLevel);

            if (OnLevelLoadComplete != null)
            {
                OnLevelLoadComplete(CurrentLevel);
            }

            // Commits pending screen adds so that the new level and any fader changes are in
            // ActiveScreens before the fade index below is computed.
            ProcessAddRemoveInserts();

            // The value is the distance of the fader from the end of the list. For example, with 5
            // active screens and the fader at index 2, fadeIndx is 3. It defaults to 1 when no
            // fader is active.
            int fadeIndx = 1;
            FadeScreen fadeScreen = GetActiveScreen<FadeScreen>();
            if (fadeScreen != null)
            {
                fadeIndx = ActiveScreens.Count - ActiveScreens.IndexOf(fadeScreen);
            }
            CurrentLevel.Activate(fadeIndx);

            // When no player uses keyboard and mouse, the cursor is moved to (ScreenWidth,
            // ScreenHeight), and DrawMousePointer draws the pointer rather than the reticle.
            isMouseKBInUse = GameStatus.Instance.IsInputDeviceInUse(InputDevice.KeyMouse);
            if (!isMouseKBInUse)
            {
                Mouse.SetPosition(ScreenWidth, ScreenHeight);
            }

            GarbageCollectCounter = 3;

            // Only the host publishes session properties: key 0 holds the game mode and key 1 the
            // level id. They are sent only when either value differs from the last load.
            if (Network.IsHost)
            {
                if (scenario.Mode != lastGameMode || scenario.LevelId != lastLevelId)
                {
                    List<Tuple<int, int?>> properties = new List<Tuple<int, int?>>();
                    properties.Add(new Tuple<int, int?>(0, (int)scenario.Mode));
                    properties.Add(new Tuple<int, int?>(1, scenario.LevelId));
                    Network.Session.UpdateSessionProperties(properties);
                }
            }
            // Recorded on every machine, not only on the host, so a machine that later becomes
            // host compares against the level it actually has loaded.
            lastLevelId = scenario.LevelId;
            lastGameMode = scenario.Mode;
        }

        /// <summary>
        /// Makes a scenario current. It resets default factions, rebuilds bot instances and queues
        /// the load. As host, it also sends the switch to clients right away, while the local load
        /// only starts in the next Update.
        /// </summary>
        internal void LoadAndApplyNewScenario(LevelScenario scenario)
        {
            GameStatus.Instance.Scenario = scenario;

            GameStatus.Instance.AssignPlayerInstanceDefaultFactions();
            GameStatus.Instance.RecreateBotInstances(scenario);

            LoadScenario(scenario);
            if (GameStatus.Instance.IsNetworkHost)
            {
                Network.SendSwitchLevel(scenario);
            }
        }

        /// <summary>
        /// Requeues the current scenario and, as host, broadcasts it. LoadNextScenario and
        /// RestartCurrentScenario both use this.
        /// </summary>
        private void LoadScenario()
        {
            LoadScenario(GameStatus.Instance.Scenario);
            if (GameStatus.Instance.IsNetworkHost)
            {
                Network.SendSwitchLevel(GameStatus.Instance.Scenario);
            }
        }

        #endregion

        #region Game screen management

        [Conditional("DIAGNOSTICS")]
        private void RefreshProcessMemory()
        {
        }

        [Conditional("DIAGNOSTICS")]
        private void CreateDiagnosticScreen()
        {
            // Both diagnostics methods compile only with the DIAGNOSTICS symbol. Without it, calls
            // to them are removed.
            Effect vectorEffect = Content.Load<Effect>("VectorEffect");
            AddScreen("diag", new DiagnosticsScreen(null, debugFont, vectorEffect));
        }

        [Conditional("DIAGNOSTICS")]
        internal void ToggleDiagnosticsScreen()
        {
            // Returns without doing anything when no screen is registered as "diag". The screen is
            // only shown when a level exists to attach it to.
            DiagnosticsScreen diag = (DiagnosticsScreen)GetScreen("diag");
            if (diag == null)
            {
                return;
            }
            if (diag.IsActivated)
            {
                showBotDiagnostics = false;
                diag.Deactivate();
            }
            else
            {
                if (CurrentLevel != null)
                {
                    showBotDiagnostics = true;
                    diag.Screen = CurrentLevel;
                    diag.Activate();
                }
            }
        }

        /// <summary>
        /// The mode is assigned even when the screen is already active, so a leaderboard view can
        /// turn into a full pause. While pause is shown, loadout screens stop drawing and taking
        /// input.
        /// </summary>
        internal void ShowPause(PauseMode pauseMode)
        {
            if (pauseScreen != null)
            {
                pauseScreen.PauseMode = pauseMode;
                if (!pauseScreen.IsActivated)
                {
                    pauseScreen.Activate();
                }
                SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(false);
            }
        }

        /// <summary>
        /// EndLevel mode is never closed here, so the end-of-level screen stays up until the level
        /// is unloaded. Loadout screens are re-enabled only when pause actually closes.
        /// </summary>
        internal void HidePause()
        {
            if (pauseScreen != null && pauseScreen.IsActivated && pauseScreen.PauseMode != PauseMode.EndLevel)
            {
                pauseScreen.Deactivate();
                SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(true);
            }
        }

        /// <summary>
        /// Called each frame while a level is loaded. It routes Start, B, Select, Escape, Chat and
        /// Enter to the pause, leaderboard, console and chat overlays.
        /// </summary>
        internal void DetectPopupScreens()
        {
            bool pausePressed = Input.ButtonJustDownMapped(MappedButtons.Start);

            // In post-game, Start goes only to the leaderboard's post-game handler, and the pause
            // and leaderboard toggles are skipped.
            if (CurrentLevel.LevelController.LevelState == LevelState.PostGame)
            {
                if (pausePressed && pauseScreen != null)
                {
                    pauseScreen.OnPausePressedPostGame();
                }
            }
            else
            {
                // When the console or chat is open, Start closes them, and the same press does not
                // also open pause.
                if (consoleScreen != null && pausePressed && (consoleScreen.IsFullConsoleVisible || consoleScreen.IsChatVisible))
                {
                    consoleScreen.IsChatVisible = false;
                    consoleScreen.IsFullConsoleVisible = false;
                }
                else
                {
                    if (pausePressed)
                    {
                        if (!IsPaused)
                        {
                            ShowPause(PauseMode.Paused);
                        }
                        else if (GetTopFocusNonConsoleScreen() == pauseScreen)
                        {
                            HidePause();
                        }
                    }
                    else if (IsPaused && GetTopFocusNonConsoleScreen() == pauseScreen && Input.ButtonJustDownMapped(MappedButtons.B))
                    {
                        HidePause();
                    }
                }

                if (!Instance.Config.IsGundashMode)
                {
                    // if any player is pressing <select>, show pause leaderboard
                    bool selectPressed = Input.ButtonDownMapped(MappedButtons.Select);
                    if (selectPressed)
                    {
                        if (!CurrentLevel.IsHumanPlayerInputDisabled && !IsPaused && CurrentLevel.LevelController.ActiveLoadoutScreenCount == 0)
                        {
                            ShowPause(PauseMode.Leaderboard);
                        }
                    }
                    else if (IsShowingLeaderboard)
                    {
                        HidePause();
                    }
                }
            }

            if (consoleScreen != null)
            {
                // Escape toggles the full console on release. This check runs in post-game as
                // well.
                if (Input.ButtonJustUpGeneric(ButtonGeneric.Escape))
                {
                    consoleScreen.IsFullConsoleVisible = !consoleScreen.IsFullConsoleVisible;
                }

                if (!Instance.Config.IsGundashMode && !consoleScreen.IsFullConsoleVisible && !consoleScreen.IsChatVisible)
                {
                    // Chat opens on the chat key, or on Enter when the level was on top in the
                    // previous call. An Enter that closes some other screen therefore does not
                    // also open chat.
                    if (PlayerInputState.KeyInputJustUp(PlayerInputs.Chat) || (Input.KeyJustDown(Keys.Enter) && wasTopScreenLevelScreen))
                    {
                        consoleScreen.IsChatVisible = true;
                    }
                }
            }

            // Saved for the next call, where the Enter shortcut reads it.
            wasTopScreenLevelScreen = (consoleScreen == null || !consoleScreen.IsChatVisible) && GetTopFocusNonConsoleScreen() == CurrentLevel;
        }

        /// <summary>
        /// Walks down from the top, skipping the console and any screen with PassFocus set. The
        /// walk stops at index 0 even if that screen passes focus. For example, [level, pause,
        /// console] gives pause unless pause passes focus, in which case it gives level.
        /// </summary>
        public GameScreen GetTopFocusNonConsoleScreen()
        {
            if (ActiveScreens.Count > 0)
            {
                int i = ActiveScreens.Count - 1;
                GameScreen screen = ActiveScreens[i];
                while (i > 0 && (screen.PassFocus || screen == consoleScreen))
                {
                    --i;
                    screen = ActiveScreens[i];
                }
                return screen;
            }
            return null;
        }

        #endregion

        #region In-game actions (kick, notifications)

        /// <summary>
        /// Removes a player everywhere: from the level, from GameStatus.Players by first matching
        /// name, and, for bots, from the scenario. When the removal starts locally in a network
        /// game, the kick is sent and human players are removed from the session. The console is
        /// then told.
        /// </summary>
        internal void KickPlayer(Player player, bool fromNetworkUpdate = false)
        {
            if (CurrentLevel != null)
            {
                CurrentLevel.RemovePlayer(player);
            }

            GameStatus.Instance.RemoveFirstPlayerByName(player.PlayerInstanceSettings.PlayerName);

            if (player.IsBot)
            {
                LevelScenario ls = GameStatus.Instance.Scenario;
                if (ls != null)
                {
                    // The bot is also removed from the scenario because LoadScenario rebuilds bot
                    // players from scenario.Bots. Without this, the bot would return on the next
                    // load or restart.
                    ls.RemoveBotWithPlayerName(player.PlayerInstanceSettings.PlayerName);
                }
            }

            // When the kick arrived as a network update, it is not sent again.
            if (GameStatus.Instance.IsNetworkGame && !fromNetworkUpdate)
            {
                Network.SendKickPlayer(player);

                if (!player.IsBot)
                {
                    // Remove from game session so that we don't see that we still have a ghost in the session.
                    player.NetworkGamer.Machine.RemoveFromSession();
                }
            }

            if (consoleScreen != null)
            {
                StringBuilder sb = SingleStringBuilder.AcquireBuilder();
                sb.AppendFormat(Strings.ConsoleNotify_PlayerKicked, player.PlayerInstanceSettings.PlayerName);
                consoleScreen.Notify(sb, Color.Gray);
            }
        }

        internal void ConsoleMessage(string msg, Color c)
        {
            if (consoleScreen != null)
            {
                StringBuilder sb = SingleStringBuilder.AcquireBuilder();
                sb.Append(msg);
                consoleScreen.Notify(sb, c);
            }
        }

        internal void ConsoleMessage(StringBuilder sb, Color c)
        {
            if (consoleScreen != null)
            {
                consoleScreen.Notify(sb, c);
            }
        }

        internal void ChatNotify(Player player, ChatMessageType chat)
        {
            if (consoleScreen != null)
            {
                // The id returned by the console is sent with the chat type, so remote machines
                // can refer to the same console entry.
                int id = consoleScreen.Notify(chat, player);
                if (GameStatus.Instance.IsNetworkGame)
                {
                    Network.SendChatType(player, chat, id);
                }
            }
        }

        internal void NotifyCombo(ComboType notification, Player player = null)
        {
            if (consoleScreen != null)
            {
                consoleScreen.NotifyCombo(notification, player);
            }
        }

        internal void Notify(string msg)
        {
            notificationsManager.Notify(msg);
        }

        internal void HandleGuideNotification(NotificationPosition pos, string msg)
        {
            // The sound plays only for messages ending with the "players joined" text, and only
            // when more than MAX_NOTIFY_NEW_PLAYER_RATE has passed. For example, joins at 10.0 and
            // 10.5 give one sound and two notifications.
            if (msg != null && msg.EndsWith(Strings.GuideNotify_PlayersJoined) && TotalTime - timeLastAnnouncedNewPlayer > MAX_NOTIFY_NEW_PLAYER_RATE)
            {
                audio.Play("NewPlayer");
                timeLastAnnouncedNewPlayer = TotalTime;
            }
            // Every message is forwarded, including a null one and those that were rate-limited
            // for sound.
            Notify(msg);
        }

        internal void ShowMessage(string title, string msg, Action<MessageBoxResponse> callback = null)
        {
            MessageBoxHelper.Show(title, msg, callback);
        }

        internal void HandleGuideMessage(MessageBoxIcon icon, string title, string msg)
        {
            MessageBoxHelper.Show(title, msg, MessageBoxClosed);
        }

        /// <summary>
        /// Text read from here on comes in the language GameOptions.ApplyLanguageChange just set.
        /// </summary>
        public void ApplyLanguageChange()
        {
            // The culture is copied from CurrentUICulture, and the base resource manager is
            // reassigned, so later lookups through Resources use the new language.
            Strings.Culture = System.Globalization.CultureInfo.CurrentUICulture;
            base.Resources = Strings.ResourceManager;
        }

        #endregion

        /// <summary>
        /// The guide's stored gamer list is handed to the profile select screen before it is shown.
        /// </summary>
        internal void HandelShowSignIn(List<StoredGamer> gamers)
        {
            ProfileSelectScreen screen = GetScreen<ProfileSelectScreen>();
            screen.Gamers = gamers;
            screen.Activate();
        }

        /// <summary>
        /// Builds every screen: the fader first, then one screen per entry in
        /// GameSettings.GameScreens, each initialized and added under its configured name. Fixed
        /// screens are then looked up by type for the pause, console, notification and achievement
        /// handling. The main menu is activated, and the splash screen too except on dedicated
        /// servers.
        /// </summary>
        protected virtual void SetupGameScreens()
        {
            // Create fade screen first to block input for new screens loading
            FadeScreen fadeScreen = new FadeScreen();
            fadeScreen.Initialize(this);
            AddScreen("fader", fadeScreen);

            // Settings is loaded here, and EndLoadLevel, LoadNextScenario and GetMapName index
            // Settings.Levels, so none of them work before this call.
            Settings = Content.Load<GameSettings>("GameSettings");
            foreach (GameScreenSettings gss in Settings.GameScreens)
            {
                GameScreen scr = gss.CreateScreen();
                scr.Initialize(this);
                AddScreen(gss.ScreenName, scr);
            }

            // These lookups rely on GameSettings defining the screens. Any one that is not defined
            // leaves its field null, and the callers in this class check for that.
            pauseScreen = GetScreen<InGameLeaderboard>();
            consoleScreen = GetScreen<ConsoleScreen>();

            NotificationScreen notificationsScreen = GetScreen<NotificationScreen>();
            notificationsManager = new NotificationsManager(notificationsScreen);

            AchievementManager.Init(GetScreen<AchievementScreen>(), GetScreen<UnlocksScreen>());

            GetScreen<MainMenu>().Activate();
            if (!GameStatus.Instance.IsDedicatedServer)
            {
                GetScreen<SplashScreen>().Activate();
            }
        }

        /// <summary>
        /// Resolves the source content folder. When running from the editor's bin folder, it goes
        /// four levels up into SquareHeroes\SquareHeroesContent. From another bin folder, it goes
        /// four levels up into SquareHeroesContent. Otherwise it uses the content root under the
        /// base directory. The editor check comes first because its path also contains "\bin\".
        /// </summary>
        protected string GetSourceContentFolder()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            if (path.Contains("\\ThrongEdit2D\\bin\\"))
            {
                return Path.GetFullPath(Path.Combine(path, "..\\..\\..\\..\\" + "SquareHeroes\\SquareHeroesContent"));
            }
            else if (path.Contains("\\bin\\"))
            {
                return Path.GetFullPath(Path.Combine(path, "..\\..\\..\\..\\" + "SquareHeroesContent"));
            }
            return Path.Combine(path, this.Content.RootDirectory);
        }

        [Conditional("DIAGNOSTICS")]
        protected virtual void DrawDiagnostics()
        {
        }

        #region Save/Load

        /// <summary>
        /// Fills the static hat and weapon tables that profiles read from. This requires Content to
        /// be a ContentTracker, and is called during Initialize before screens are set up.
        /// </summary>
        protected void LoadProfileData()
        {
            ContentTracker ct = Content as ContentTracker;
            PlayerProfile.Hats = ct.LoadFromData<List<HatDef>>("Weapons\\Hats");
            PlayerProfile.Weapons = ct.LoadFromData<List<WeaponSettings>>("Weapons\\Weapons");
            PlayerSheet.Init(Content);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// When the fader is already active, the load happens at once: the fader is raised, inserts
        /// are committed and the level is built. Otherwise EndLoadLevel runs as the fader's action,
        /// behind the fade.
        /// </summary>
        protected virtual void BeginLoadLevel(LevelScenario scenario)
        {
            FadeScreen fs = GetScreen<FadeScreen>();
            if (fs.IsActivated)
            {
                fs.BringToFront();
                ProcessAddRemoveInserts();
                EndLoadLevel(scenario);
            }
            else
            {
                fs.DoActionWithFade(() => { EndLoadLevel(scenario); });
            }
        }

        public static void Log(LogCategory category, string type, string msg)
        {
            Logger.Log(category, type, msg);
        }

        #endregion

        #region Level Loading

        /// <summary>
        /// Records the scenario and optional status for the next Update, sets the final-level flag,
        /// and rebuilds the bot players. Nothing is unloaded or built here.
        /// </summary>
        public void LoadScenario(LevelScenario scenario, LevelStatus levelStatus = null)
        {
            scenarioToLoad = scenario;
            levelStatusOnScenarioLoad = levelStatus;

            GameStatus.Instance.Scenario = scenario;
            // Tournament level 18 counts as the final level. LoadTournamentHub sends players there
            // after the penultimate level, and EndLoadLevel uses the flag to pick the final hub
            // map.
            GameStatus.Instance.IsFinalLevel = GameStatus.Instance.IsTournament && GameStatus.Instance.TournamentLevelId == 18;
            // Temporary bots are dropped from the scenario, and all bot entries are removed from
            // Players. One bot entry is then re-added for each remaining scenario bot, so the bot
            // set always matches scenario.Bots.
            scenario.Bots.RemoveAll(bi => bi.IsTemporary);
            GameStatus.Instance.Players.RemoveAll(pis => pis.IsBot);

            foreach (BotInstance bot in scenario.Bots)
            {
                GameStatus.Instance.Players.Add(PlayerInstanceSettings.CreateBot(bot, Network.IsHost));
            }
        }

        /// <summary>
        /// Tears down the current level. The unloading flag is set first, overlays tied to the
        /// level are closed, the level is unloaded and its screen removed. Sound effects are
        /// stopped and untracked assets disposed even when no level is loaded.
        /// </summary>
        public void UnloadCurrentLevel()
        {
            if (CurrentLevel != null)
            {
                // Set before any overlay is closed or the level is unloaded, so code that runs
                // during teardown can see the level is going away.
                CurrentLevel.LevelController.IsLevelUnloading = true;

                HidePause();
                if (pauseScreen != null)
                {
                    pauseScreen.OnLevelDisposed();
                }
                DeactivateActiveScreensOfType<ControlsScreen>();
                DeactivateActiveScreensOfType<SettingsScreen>();
                DeactivateActiveScreensOfType<LoadoutScreen>();
                DeactivateActiveScreensOfType<TutorialScreen>();
                DeactivateActiveScreensOfType<InGameLeaderboard>();
                DeactivateActiveScreensOfType<ConsoleScreen>();
                DeactivateActiveScreensOfType<ScenarioDescriptionScreen>();
                DeactivateActiveScreensOfType<DialogFoeScreen>();
                DeactivateActiveScreensOfType<TeamSelectScreen>();
                DeactivateActiveScreensOfType<EditScenarioMenu>();
                DeactivateActiveScreensOfType<UnlocksScreen>();

                CurrentLevel.Unload();
                RemoveScreen("level");
                CurrentLevel = null;

                GarbageCollectCounter = 1;
            }

            Audio.StopAllSoundEffects();
            Audio.ReleaseReferences();
            (Content as ContentTracker).DisposeUntrackedAssets();
        }

        /// <summary>
        /// After the penultimate level is cleared for the first time, this goes straight to level
        /// 18. Local humans are set to Red in team modes, or to no faction otherwise, and the flag
        /// is cleared. In every other case, it builds an offline deathmatch hub with no win
        /// condition, clears local factions and starts the hub music.
        /// </summary>
        public void LoadTournamentHub()
        {
            if (GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime)
            {
                int finalLevelId = 18;
                GameStatus.Instance.TournamentLevelId = finalLevelId;
                GameStatus.Instance.TournamentLastResult = TournamentLevelResult.None;
                GameStatus.Instance.Scenario = TournamentHubManager.GetScenario(finalLevelId);

                foreach (PlayerInstanceSettings player in GameStatus.Instance.Players)
                {
                    if (player.IsLocalHumanPlayer)
                    {
                        player.Faction = GameStatus.Instance.IsAnyTeamMode ? Faction.Red : Faction.None;
                    }
                }

                LoadScenario(GameStatus.Instance.Scenario);
                GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = false;
            }
            else
            {
                LevelScenario scenario = new LevelScenario();
                scenario.SessionType = GameSessionType.Offline;
                scenario.Mode = GameMode.Deathmatch;
                scenario.WinConditionOption = new WinConditionOption() { Condition = WinCondition.None };
                scenario.LevelId = TOURNAMENT_HUB_LEVEL_ID;

                foreach (PlayerInstanceSettings player in GameStatus.Instance.Players)
                {
                    if (player.IsLocalHumanPlayer)
                    {
                        player.Faction = Faction.None;
                    }
                }

                LoadScenario(scenario);
                Audio.PlaySong("octohub", 2.0f, GameStatus.Instance.Options.MusicLevel);
            }
        }

        /// <summary>
        /// Advances the current scenario according to its rotation, then requeues and, as host,
        /// broadcasts it. With rotation On, the level wraps: with 5 levels, id 4 becomes 0. Random
        /// redraws until the id differs from the current one. Off keeps the same level.
        /// </summary>
        public void LoadNextScenario()
        {
            LevelScenario scenario = GameStatus.Instance.Scenario;
            switch (scenario.MapRotation)
            {
                case MapRotation.On:
                    {
                        scenario.LevelId = (scenario.LevelId + 1) % Settings.Levels.Count;
                    }
                    break;
                case MapRotation.Random:
                    {
                        int id = scenario.LevelId;
                        do
                        {
                            scenario.LevelId = Rand.Next(1, Settings.Levels.Count);
                        } while (scenario.LevelId == id);
                    }
                    break;
                case MapRotation.Off:
                    {
                    }
                    break;
            }
            LoadScenario();
        }

        public void RestartCurrentScenario()
        {
            LoadScenario();
        }

        /// <summary>
        /// Runs the return directly when the fader is already active, and otherwise behind a fade.
        /// </summary>
        public void ReturnToMenu()
        {
            FadeScreen fadeScreen = GetScreen<FadeScreen>();
            if (fadeScreen.IsActivated)
            {
                ReturnToMenuInternal();
            }
            else
            {
                fadeScreen.DoActionWithFade(ReturnToMenuInternal);
            }
        }

        public void ReturnToMenuInternal()
        {
            // Computed before teardown. During a tournament, leaving a level that is not the hub
            // goes back to the hub instead of the menu.
            bool backToHub = GameStatus.Instance.IsTournament && !GameStatus.Instance.IsTournamentHubLevel;

            UnloadCurrentLevel();

            // Bots and remote network players are dropped. Local humans stay signed in for the
            // menu or hub.
            GameStatus.Instance.Players.RemoveAll((pis) => { return pis.IsBot || pis.IsRemoteNetworkPlayer; });

            if (backToHub)
            {
                LoadTournamentHub();
            }
            else
            {
                Audio.PlaySong("menu", 2.0f, GameStatus.Instance.Options.MusicLevel);
            }
            if (consoleScreen.IsFullConsoleVisible)
            {
                consoleScreen.IsFullConsoleVisible = false;
            }
            isMouseKBInUse = false;
            // The network session is left as the last step, after the level and the remote players
            // have been cleared.
            Network.LeaveAnyNetworkSession();
        }

        #endregion

        /// <summary>
        /// Startup order: base init, audio and display options, static textures, config file,
        /// command-line overrides, logging, sound effects, profile data, server endpoints and
        /// version, logging the config, building screens, and first-run handling.
        /// </summary>
        public override void Initialize(IGraphicsDeviceService deviceSvc)
        {
            base.Initialize(deviceSvc);

            bool isFirstRun = DeploymentUtils.GetIsFirstRun();
            ApplyGameOptionsAtStartup(isFirstRun);

            #region Load Static Textures

            padlockIcon = Content.Load<Texture2D>("UI\\padlockIcon");
            debugFont = Content.Load<SpriteFont>("Fonts\\DiagnosticsFont");

            pointerTexture = Content.Load<Texture2D>("UI\\pointer");
            // The scale is chosen so that the drawn width equals 0.05 × ScreenHeight. For example,
            // a 1080-pixel-high screen gives a 54-pixel pointer or reticle, whatever the texture
            // size.
            pointerScaleMod = 0.05f / pointerTexture.Width;

            reticleTexture = Content.Load<Texture2D>("UI\\reticle");
            reticleOrigin = new Vector2(reticleTexture.Width, reticleTexture.Height) *0.5f;
            reticleScaleMod = 0.05f / reticleTexture.Width;

            #endregion

            // A missing config file is written with defaults. A stored port equal to the first
            // value is rewritten to the second value and saved. Any exception while loading falls
            // back to defaults without saving.
            try
            {
                string configPath = ApplicationData.GetFullPath("config.xml");
                if (File.Exists(configPath))
                {
                    Config = XmlSerializerUtil.LoadAbsolute<Config>(configPath);
                    if (Config.ServerPort == 37898)
                    {
                        Config.ServerPort = 37895;
                        XmlSerializerUtil.SaveAbsolute(configPath, Config); // Just for backwards compatiblity
                    }
                }
                else
                {
                    Config = new Config();
                    XmlSerializerUtil.SaveAbsolute(configPath, Config);
                }
            }
            catch (Exception)
            {
                Config = new Config();
            }

            // Command-line values override the file. The latency and loss simulation values set
            // afterwards are forced to zero, whatever the file or the command line said.
            Config.UpdateFromCommandLine(this);

            Config.SimulateLatencyJitter = 0;
            Config.SimulateLatencyMillisecondsDelay = 0;
            Config.SimulatePacketLossPercentage = 0;

            Logger.LogCategory = Config.LogCategory;

            Sounds.LoadSfx(this.Audio);
            LoadProfileData();

            if (Config.IsGundashMode)
            {
                Input.SetGundashGenericMappings();
            }

            // A failed DNS lookup is swallowed and leaves the array null, and a fixed fallback
            // address is then used. On success, only the first returned address is used.
            IPAddress[] serverIpAddresses = null; 
            try
            {
                serverIpAddresses = Dns.GetHostAddresses(Config.ServerAddress);
            }
            catch
            {
            }

            IPAddress ip;
            if (serverIpAddresses != null)
            {
                ip = serverIpAddresses[0];
            }
            else
            {
                ip = IPAddress.Parse("203.0.113.45");
            }

            NetworkSession.SetEndPoints(Config.LocalPort, Config.RemotePort, new IPEndPoint(ip, Config.ServerPort));

            Version gameVersion = Assembly.GetEntryAssembly().GetName().Version;
            // Sessions are named from the major and minor version, for example 1.2 gives
            // "SquareHeroes1.2". Builds that differ in those numbers get different names.
            NetworkSession.SetUniqueGameName(string.Format("SquareHeroes{0}.{1}", gameVersion.Major, gameVersion.Minor));

            // Major goes into the high byte and Minor into the low byte. For example, 1.2 gives
            // 0x0102, which is 258. The two stay distinct only while Minor is below 256.
            ushort gameVersionNum = (ushort)(gameVersion.Major << 8 | gameVersion.Minor);
            NetworkSession.SetGameVersion(gameVersionNum);

            Log(LogCategory.Startup, "Startup", string.Format("\r\n\r\nSquareHeroesGame Initialized\r\n============================\r\nVersion:    {0}\r\nCommand:    {1}\r\nUser:       {2}\r\n\r\n------\r\nConfig\r\n------\r\n{3}\r\n", gameVersion, Environment.CommandLine, Environment.UserName, Config.ToString()));

            // Screens are built after the config has loaded, because SetupGameScreens and the
            // screens can read Config and the profile tables.
            SetupGameScreens();

            if (!IsInEditor)
            {
                // On first run, the first-run flag is cleared, the display is set to windowed, an
                // async server connect starts with an empty callback, and a firewall notice is
                // shown.
                if (isFirstRun)
                {
                    GameStatus.Instance.Options.IsFirstRunEver = false;
                    // Saved here because the first-run flag would not otherwise persist if the
                    // process is killed during the network session shutdown path.
                    GameOptionsStorage.Save(); // Persist here since it will not be applied if killed in condition NetworkSessionState.Ended -> OnNetworkSessionLifecycleEvent -> result.IsSignedInToLive() == false
                    SetBackBufferSize(false);
                    Graphics.ApplyChanges();
                    NetworkSession.ConnectToServerAsync(result => { });
                    MessageBoxHelper.Show(Strings.MessageBox_CheckFirewall_Title, Strings.MessageBox_CheckFirewall_Text);
                }
            }
        }

        /// <summary>
        /// Applies volumes always. Fullscreen is changed only outside the editor and not on first
        /// run, and only when it differs from the saved option; first run is set to windowed later
        /// in Initialize.
        /// </summary>
        private void ApplyGameOptionsAtStartup(bool isFirstRun)
        {
            Audio.SetVolumeFX(GameStatus.Instance.Options.SoundEffectsLevel);
            Audio.SetVolumeSongs(GameStatus.Instance.Options.MusicLevel);
            if (!IsInEditor && !isFirstRun)
            {
                if (IsFullscreen != GameStatus.Instance.Options.IsFullscreen)
                {
                    SetBackBufferSize(GameStatus.Instance.Options.IsFullscreen);
                    Graphics.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Asks the console screen to fast-forward its messages. This assumes a ConsoleScreen is
        /// registered.
        /// </summary>
        public void ClearConsole()
        {
            GetScreen<ConsoleScreen>().FastFowardMessages();
        }

        public override void Update(float dt)
        {
            // very important that network read happens here first:
            Network.Read();
            // Screens update between the network read and PostUpdate, so they see this frame's
            // incoming data.
            base.Update(dt);
            Network.PostUpdate(dt);

            if (CurrentLevel != null)
            {
                DetectPopupScreens();
            }

            // The queued scenario starts loading here, after the screens have updated. A
            // LoadScenario call made during the screen update is picked up in the same frame.
            if (scenarioToLoad != null)
            {
                GameStatus.Instance.Scenario = scenarioToLoad;
                BeginLoadLevel(scenarioToLoad);
                scenarioToLoad = null;
            }

            if (notificationsManager != null)
            {
                notificationsManager.Update(dt);
            }
            AchievementManager.Update(dt);

            // Voting is updated only in network games.
            if (GameStatus.Instance.IsNetworkGame)
            {
                Voting.Update(dt);
            }

            if (dedicatedServerManager != null)
            {
                dedicatedServerManager.Update(dt);
            }

            // Sending comes last, so outgoing messages include everything queued during this
            // frame.
            Network.Send();
        }

        public override void Draw()
        {
            // Drawing is skipped entirely while the graphics device is disposed or not in its
            // normal state.
            if (graphicsDevice.IsDisposed || graphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
            {
                return;
            }

            try
            {
                base.Draw();
                DrawMousePointer();
            }
            catch (ObjectDisposedException)
            {
                // If drawing hits a disposed object, ending the sprite batch closes any Begin left
                // open. Failure of that End is also ignored.
                try
                {
                    spriteBatch.End();
                }
                catch { }
            }
        }

        /// <summary>
        /// Draws the cursor on top of everything in its own sprite batch.
        /// </summary>
        private void DrawMousePointer()
        {
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            // The reticle is drawn only for a keyboard-mouse player in an unpaused level with no
            // loadout screen open. Everywhere else, the plain pointer is drawn.
            bool isShowingReticle = CurrentLevel != null && !IsPaused && CurrentLevel.LevelController.ActiveLoadoutScreenCount == 0;
            if (isMouseKBInUse && isShowingReticle)
            {
                if (!reticleTexture.IsDisposed)
                    spriteBatch.Draw(reticleTexture, new Vector2(Input.MouseX, Input.MouseY), null, GameStatus.Instance.Options.CrosshairColour, 0f, reticleOrigin, reticleScaleMod * ScreenHeight, SpriteEffects.None, 0f);
            }
            else
            {
                float alpha = 1.0f;
                if (isShowingReticle)
                {
                    // In gameplay without keyboard-mouse, the pointer fades out after the mouse
                    // has been still for 3 seconds. At 3.5 seconds alpha is 0.5, and from 4
                    // seconds on it is 0.
                    alpha = MathHelper.Lerp(1.0f, 0.0f, MathHelper.Clamp(Input.MouseStaticTime - 3.0f, 0.0f, 1.0f));
                }
                if (!pointerTexture.IsDisposed)
                    spriteBatch.Draw(pointerTexture, new Vector2(Input.MouseX, Input.MouseY), null, new Color(1f, 1f, 1f, alpha), 0f, Vector2.Zero, pointerScaleMod * ScreenHeight, SpriteEffects.None, 0f);
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Developer hotkeys, compiled only with TWEAK_KEYS. F11 resets the first local profile, or
        /// with Shift raises it to the highest level. Alt adjusts game speed, Shift adjusts music
        /// and language, Ctrl adjusts effects volume, and plain PageUp/PageDown change the level's
        /// minimum screen depth.
        /// </summary>
        [Conditional("TWEAK_KEYS")]
        private void HandleTweakKeys()
        {
            if (Input.KeyJustDown(Keys.F11))
            {
                PlayerInstanceSettings localPlayer = GameStatus.Instance.FirstLocalHuman;
                if (localPlayer != null && localPlayer.Profile != null)
                {
                    if (Input.KeyDown(Keys.LeftShift) || Input.KeyDown(Keys.RightShift))
                    {
                        localPlayer.Profile.Reset();
                    }
                    else
                    {
                        localPlayer.Profile.Level = (ushort)PlayerProfile.HighestLevel;
                    }
                }
            }
            else if (Input.KeyDown(Keys.LeftAlt) || Input.KeyDown(Keys.RightAlt))
            {
                if (Input.KeyJustDown(Keys.PageUp))
                {
                    // Below 0.1, steps are 0.01 and capped at 0.1, then steps become 0.1. For
                    // example, 0.09 goes to 0.1, and 0.1 goes to 0.2.
                    if (gameSpeedModifier < 0.1f)
                    {
                        gameSpeedModifier = Math.Min(0.1f, gameSpeedModifier + 0.01f);
                    }
                    else
                    {
                        gameSpeedModifier += 0.1f;
                    }

                    if (consoleScreen != null)
                    {
                        consoleScreen.Notify(null, string.Format("Set game speed: {0}", gameSpeedModifier), Color.LightCyan);
                    }
                }
                else if (Input.KeyJustDown(Keys.PageDown))
                {
                    // At or below 0.1, the value drops by 0.01 down to a floor of 0.01. Above
                    // that, it drops by 0.1 but not below 0.1. For example, 0.15 goes to 0.1.
                    if (gameSpeedModifier <= 0.1f)
                    {
                        gameSpeedModifier = Math.Max(0.01f, gameSpeedModifier - 0.01f);
                    }
                    else
                    {
                        gameSpeedModifier = Math.Max(0.1f, gameSpeedModifier - 0.1f);
                    }

                    if (consoleScreen != null)
                    {
                        consoleScreen.Notify(null, string.Format("Set game speed: {0}", gameSpeedModifier), Color.LightCyan);
                    }
                }
            }
            else if (Input.KeyDown(Keys.LeftShift) || Input.KeyDown(Keys.RightShift))
            {
                if (Input.KeyJustDown(Keys.PageUp))
                {
                    Audio.AdjustVolumeSongs(0.1f);
                }
                else if (Input.KeyJustDown(Keys.PageDown))
                {
                    Audio.AdjustVolumeSongs(-0.1f);
                }

                if (Input.KeyJustDown(Keys.OemMinus))
                {
                    // Cycles the language backward with minus and forward with plus. Both the
                    // options and the game resources are then refreshed.
                    GameStatus.Instance.Options.CurrentLanguage = GameStatus.Instance.Options.CurrentLanguage.NextEnumValue(false, true);
                    GameStatus.Instance.Options.ApplyLanguageChange();
                    Instance.ApplyLanguageChange();
                }
                else if (Input.KeyJustDown(Keys.OemPlus))
                {
                    GameStatus.Instance.Options.CurrentLanguage = GameStatus.Instance.Options.CurrentLanguage.NextEnumValue(true, true);
                    GameStatus.Instance.Options.ApplyLanguageChange();
                    Instance.ApplyLanguageChange();
                }
            }
            else if (Input.KeyDown(Keys.LeftControl) || Input.KeyDown(Keys.RightControl))
            {
                if (Input.KeyJustDown(Keys.PageUp))
                {
                    Audio.AdjustVolumeFX(0.1f);
                }
                else if (Input.KeyJustDown(Keys.PageDown))
                {
                    Audio.AdjustVolumeFX(-0.1f);
                }
            }
            else
            {
                if (CurrentLevel != null)
                {
                    if (Input.KeyJustDown(Keys.PageUp))
                    {
                        // Raising the minimum by 5 also raises the maximum when needed, so the
                        // maximum never ends up below the minimum.
                        float min = CurrentLevel.LevelController.Settings.ScreenDepthMin;
                        min += 5;
                        CurrentLevel.LevelController.Settings.ScreenDepthMin = min;
                        if (CurrentLevel.LevelController.Settings.ScreenDepthMax < min)
                        {
                            CurrentLevel.LevelController.Settings.ScreenDepthMax = min;
                        }
                    }
                    else if (Input.KeyJustDown(Keys.PageDown))
                    {
                        float min = CurrentLevel.LevelController.Settings.ScreenDepthMin;
                        // Minimum screen depth never falls below 2.
                        min = Math.Max(2, min - 5);
                        CurrentLevel.LevelController.Settings.ScreenDepthMin = min;
                    }
                }
            }
        }

        public bool IsLevelLoaded { get { return CurrentLevel != null; } }

        /// <summary>
        /// Kicks bots until the player count fits within MaxPlayers, plus one in Kingslayer mode,
        /// minus freeSlotsRequired. In team modes, it removes a bot from the side with more
        /// players. Otherwise it removes only bots with a tournament character. The loop stops when
        /// no kickable bot is found.
        /// </summary>
        internal void KickSurplusBots(int freeSlotsRequired)
        {
            int kingCost = GameStatus.Instance.IsKingslayerMode ? 1 : 0;
            // Example: with MaxPlayers 8, Kingslayer mode and 2 required slots, bots are kicked
            // while there are more than 7 players.
            while (GameStatus.Instance.Players.Count > GameStatus.Instance.Scenario.MaxPlayers + kingCost - freeSlotsRequired)
            {
                Player player = null;
                if (GameStatus.Instance.IsAnyTeamMode)
                {
                    Faction faction;
                    int redPlayers = GameStatus.Instance.CountPlayersInFaction(Faction.Red);
                    int bluePlayers = GameStatus.Instance.CountPlayersInFaction(Faction.Blue);

                    int redBots = GameStatus.Instance.CountBotsInFaction(Faction.Red);
                    int blueBots = GameStatus.Instance.CountBotsInFaction(Faction.Blue);

                    // When neither team has bots, nothing can be kicked, and the loop ends.
                    if (redBots == 0 && blueBots == 0)
                    {
                        break;
                    }

                    if (redPlayers > bluePlayers && redBots > 0)
                    {
                        faction = Faction.Red;
                    }
                    else if (bluePlayers > redPlayers && blueBots > 0)
                    {
                        faction = Faction.Blue;
                    }
                    else
                    {
                        // With an even count, or when the larger side has no bots, a side is
                        // picked at random and switched to the other side if the picked one has no
                        // bots.
                        faction = Rand.Next(2) == 0 ? Faction.Red : Faction.Blue;
                        if (faction == Faction.Red && redBots == 0 && blueBots > 0)
                        {
                            faction = Faction.Blue;
                        }
                        else if (faction == Faction.Blue && blueBots == 0 && redBots > 0)
                        {
                            faction = Faction.Red;
                        }
                    }

                    foreach (PlayerInstanceSettings candidate in GameStatus.Instance.Players)
                    {
                        if (candidate.IsBot && candidate.Faction == faction)
                        {
                            NetworkLevelManager.TryGetPlayer(candidate.NetworkGamerId, out player);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (PlayerInstanceSettings candidate in GameStatus.Instance.Players)
                    {
                        if (candidate.IsBot && candidate.BotInstance.Character != TournamentCharacter.None)
                        {
                            NetworkLevelManager.TryGetPlayer(candidate.NetworkGamerId, out player);
                            break;
                        }
                    }
                }

                // When no bot can be resolved to a live Player, the loop ends rather than
                // spinning. Each successful kick shrinks Players through KickPlayer.
                if (player == null)
                {
                    break;
                }
                KickPlayer(player);
            }
        }

        /// <summary>
        /// Returns the localized name of a map. Ids outside Settings.Levels, including the hub's
        /// -1, give "Unknown".
        /// </summary>
        public string GetMapName(int levelId)
        {
            if (levelId >= 0 && levelId < Settings.Levels.Count)
            {
                return Resources.GetString("MapName_" + Settings.Levels[levelId].LevelName);
            }
            return "Unknown";
        }
    }
}
