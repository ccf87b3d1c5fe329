/*
 * Runs the tournament hub. Initialize loads all 19 scenarios and builds one description text per
 * level, once per process in static arrays, then finds each level's particles and trophy and
 * queues state set-up at 0.01 s and a voice line at 1.5 s. Set-up shows trophies, opens the first
 * door or queues the tutorial, and shuts zones past the demo count. Level messages do the rest:
 * ActivateLevel and DeactivateLevel toggle a level's particles and description, and StartLevel
 * calls LoadTournamentScenario, which disables input and loads the level 2.5 s later.
 */
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Audio;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using Gnomic.UI;

namespace SquareHeroes
{
    /// <summary>
    /// Handles the lead-in entities to each tournament level, such as door opening/closing and level scenario description.
    /// </summary>
    public class TournamentHubManager : Entity
    {
        /// <summary>
        /// Levels with an index below this stay open. Zones for every later level are deactivated
        /// during set-up, and only these first levels count toward demo completion.
        /// </summary>
        public const int LEVEL_COUNT_DEMO = 3;
        /// <summary>
        /// Scenario assets are loaded as "Scenarios\\Level0" through "Scenarios\\Level18". The
        /// scene must hold "particlesN", "trophyN" and "zoneN" entities for every N in that range.
        /// </summary>
        public const int LEVEL_COUNT = 19;

        /// <summary>
        /// Door model entity names. Only index 0 is ever opened, through UnlockFirstDoor.
        /// </summary>
        private static readonly string[] doors = new string[] { "Bay_A", "Bay_B", "Bay_C", "Bay_D", "Bay_E", "Bay_F" };

        /// <summary>
        /// Static, so every hub instance shares these arrays and only the first Initialize fills
        /// them.
        /// </summary>
        private static LevelScenario[] s_scenarios;
        private static Text[] s_scenarioDescs;
        /// <summary>
        /// Set when the queued InitializeTournamentState runs. UnlockDoor and
        /// LoadTournamentScenario read it, so they depend on that command having run first.
        /// </summary>
        private LevelScreen levelScreen;
        private ParticleEmitterEntity[] particles;
        private ClipEntity3D[] trophies;
        private ScenarioDescriptionScreen scenarioDescScreen;
        private bool isLevelActivated;
        /// <summary>
        /// Set once by StartLevel and never cleared here, so at most one StartLevel per hub
        /// instance takes effect.
        /// </summary>
        private bool isLevelStarted;

        /// <summary>
        /// No bounds check: levelId must be 0 to 18, and a hub must already have run Initialize.
        /// </summary>
        public static LevelScenario GetScenario(int levelId) { return s_scenarios[levelId]; }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            this.scenarioDescScreen = parentScreen.ParentGame.GetScreen<ScenarioDescriptionScreen>();
            if (s_scenarios == null)
            {
                s_scenarios = new LevelScenario[LEVEL_COUNT];
                s_scenarioDescs = new Text[LEVEL_COUNT];
                // Every description clone starts from the settings of the description screen's
                // "txtObjective" text.
                var descSettingsTemplate = this.scenarioDescScreen.GetEntity<Text>("txtObjective").Settings;
                for (int i = 0; i < LEVEL_COUNT; i++)
                {
                    s_scenarios[i] = parentScreen.ParentGame.Content.Load<LevelScenario>("Scenarios\\Level" + i);

                    // Do a load of levels upfront so that there's no pause during menu navigation
                    var descSettings = (TextSettings)descSettingsTemplate.Clone(); // because we are accumulating lots of shared text entities, so need to clone them first
                    // Each clone gets its own level's full description before its entity is
                    // created. The entity is then initialized on the description screen and
                    // activated; ActivateLevel decides later which one is visible.
                    descSettings.Text = s_scenarios[i].GetDescriptionFull();
                    s_scenarioDescs[i] = (Text)descSettings.CreateEntity();
                    s_scenarioDescs[i].Initialize(this.scenarioDescScreen);
                    s_scenarioDescs[i].Activate();
                }
            }

            // Unlike the scenario data, these per-instance lookups are redone on every Initialize.
            particles = new ParticleEmitterEntity[LEVEL_COUNT];
            trophies = new ClipEntity3D[LEVEL_COUNT];
            for (int i = 0; i < LEVEL_COUNT; i++)
            {
                particles[i] = parentScreen.GetEntity<ParticleEmitterEntity>("particles" + i);
                trophies[i] = parentScreen.GetEntity<ClipEntity3D>("trophy" + i);
            }

            // State set-up runs 0.01 s later rather than inside Initialize. The voice line follows
            // at 1.5 s.
            parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, 0.01f, InitializeTournamentState));
            parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, 1.5f, PlayProfessorResponse));
        }

        private void PlayProfessorResponse(EntityCommand e)
        {
            // The two win results pick a random clip from their list; Lose and LoseBadly use fixed
            // clips. Any other result, including None set when a level starts, plays nothing.
            switch (GameStatus.Instance.TournamentLastResult)
            {
                case TournamentLevelResult.WinBig:
                    parentScreen.ParentGame.Audio.Play(Sounds.ProfessorWinBig[Gnomic.Util.Rand.Next(Sounds.ProfessorWinBig.Length)]);
                    break;
                case TournamentLevelResult.Win:
                    parentScreen.ParentGame.Audio.Play(Sounds.ProfessorWin[Gnomic.Util.Rand.Next(Sounds.ProfessorWin.Length)]);
                    break;
                case TournamentLevelResult.Lose:
                    parentScreen.ParentGame.Audio.Play("nexttime");
                    break;
                case TournamentLevelResult.LoseBadly:
                    parentScreen.ParentGame.Audio.Play("disapoint");
                    break;
            }
        }

        private void InitializeTournamentState(EntityCommand cmd)
        {
            // Assumes the parent screen is a LevelScreen; the cast throws otherwise.
            this.levelScreen = (LevelScreen)this.parentScreen;

            // Set any status effects that have changed
            PlayerInstanceSettings p1 = GameStatus.Instance.FirstLocalHuman;
            // With no local human, every trophy is hidden and every level zone is shut, including
            // the demo ones.
            if (p1 != null)
            {
                PlayerProfile profile = p1.Profile;
                // A player without the tutorial gets it after 3 s, and the first door opens only
                // when the tutorial reports completion. Everyone else gets the door opened at
                // once.
                if (!profile.IsTutorialComplete)
                {
                    this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, 3, this.ShowTutorial));
                }
                else
                {
                    this.UnlockFirstDoor();
                }

                // Change trophy visiblity depending on player progress
                for (int i = 0; i < TournamentHubManager.LEVEL_COUNT; i++)
                {
                    trophies[i].IsVisible = profile.Tournament.GetIsComplete(i);
                }

                // Check if player has completed whole demo
                bool demoComplete = true;
                // One pass does two jobs: zones at or past LEVEL_COUNT_DEMO are shut, and the
                // earlier levels are ANDed into demoComplete. With LEVEL_COUNT_DEMO at 3, levels
                // 0, 1 and 2 must all be complete.
                for (int i = 0; i < TournamentHubManager.LEVEL_COUNT; i++)
                {
                    if (i >= LEVEL_COUNT_DEMO)
                    {
                        Sensor sensor = parentScreen.GetEntity<Sensor>("zone" + i);
                        if (sensor.IsActivated)
                        {
                            sensor.Deactivate();
                        }
                    }
                    else
                    {
                        demoComplete &= profile.Tournament.GetIsComplete(i);
                    }
                }
                if (demoComplete)
                {
                    // Shown every time the hub sets up while the demo levels are all complete.
                    Guide.Notify(NotificationPosition.BottomCenter, Strings.Demo_SinglePlayerComplete);
                }
            }
            else
            {
                for (int i = 0; i < TournamentHubManager.LEVEL_COUNT; i++)
                {
                    trophies[i].IsVisible = false;
                    Sensor sensor = parentScreen.GetEntity<Sensor>("zone" + i);
                    if (sensor.IsActivated)
                    {
                        sensor.Deactivate();
                    }
                }
            }
        }

        private void UnlockFirstDoor()
        {
            UnlockDoor(0);
        }

        private void ShowTutorial(EntityCommand e)
        {
            TutorialScreen tutorialScreen = parentScreen.ParentGame.GetScreen<TutorialScreen>();
            // If no tutorial screen is found, nothing is shown and the first door stays shut.
            if (tutorialScreen != null)
            {
                tutorialScreen.OnTutorialComplete = this.UnlockFirstDoor;
                tutorialScreen.Activate();
            }
        }

        private void UnlockDoor(int doorId)
        {
            // Unlocking a door means deactivating its model. A missing door, or one already
            // inactive, is left alone.
            CollidableModel door = levelScreen.GetEntity<CollidableModel>(TournamentHubManager.doors[doorId]);
            if (door != null)
            {
                if (door.IsActivated)
                {
                    door.Deactivate();
                }
            }
        }

        protected override void OnCommandMessage(string messageType, string messageArg)
        {
            base.OnCommandMessage(messageType, messageArg);

            switch (messageType)
            {
                case "ActivateLevel":
                    this.isLevelActivated = true;
                    // The argument is a level index, used directly to index particles; int.Parse
                    // throws on non-numeric text.
                    int newParticlesId = int.Parse(messageArg);
                    ParticleEmitterEntity newParticles = particles[newParticlesId];
                    // If an earlier DeactivateLevel left the emitter winding down, that countdown
                    // is cancelled instead of starting it again.
                    if (newParticles.IsCountingDownToDeactivate)
                    {
                        newParticles.CancelDeactivationTimer();
                    }
                    else if (!newParticles.IsActivated)
                    {
                        newParticles.Activate();
                    }
                    // Shows only this level's description, then makes sure the description screen
                    // is active.
                    for (int i = 0; i < s_scenarioDescs.Length; i++)
                    {
                        s_scenarioDescs[i].IsVisible = i == newParticlesId;
                    }
                    if (!this.scenarioDescScreen.IsActivated)
                    {
                        this.scenarioDescScreen.Activate();
                    }
                    break;
                case "DeactivateLevel":
                    this.isLevelActivated = false;
                    int currentParticlesId = int.Parse(messageArg);
                    // Existing particles are allowed to run out rather than vanish at once.
                    if (particles[currentParticlesId].IsActivated)
                    {
                        particles[currentParticlesId].DeactivateWhenCurrentParticlesExpire();
                    }
                    if (this.scenarioDescScreen.IsActivated)
                    {
                        this.scenarioDescScreen.Deactivate();
                    }
                    break;
                case "StartLevel":
                    // A start needs an activated level, no earlier start, and more than 2 s of hub
                    // time; any other StartLevel is ignored. The level loaded comes from this
                    // message's argument, not from the last activated level.
                    if (this.isLevelActivated && !this.isLevelStarted && this.parentScreen.TotalTime > 2.0)
                    {
                        this.isLevelStarted = true;
                        if (this.levelScreen.ActivePlayers.Count > 0)
                        {
                            // The 2.5 s warp-out matches the delay before the scenario loads.
                            this.levelScreen.ActivePlayers[0].WarpOutWithParticles(2.5f);
                        }
                        int levelId = int.Parse(messageArg);
                        this.LoadTournamentScenario(levelId);
                    }
                    break;
            }
        }

        internal void LoadTournamentScenario(int levelId)
        {
            // Disabled input also acts as a guard: a call made while input is already off does
            // nothing.
            if (!SquareHeroesGame.Instance.CurrentLevel.IsHumanPlayerInputDisabled)
            {
                SquareHeroesGame.Instance.CurrentLevel.IsHumanPlayerInputDisabled = true;
                this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, 2.5f,
                    (EntityCommand ec) => {
                        // These run 2.5 s later. They store the level, clear the last result and
                        // save the first player's hub position. AllPlayers must hold at least one
                        // player by then.
                        GameStatus.Instance.TournamentLevelId = levelId;
                        GameStatus.Instance.TournamentLastResult = TournamentLevelResult.None;
                        GameStatus.Instance.TournamentHubSpawnPos = this.levelScreen.AllPlayers[0].Position;
                        GameStatus.Instance.Scenario = s_scenarios[levelId];

                        foreach (PlayerInstanceSettings player in GameStatus.Instance.Players)
                        {
                            if (player.IsLocalHumanPlayer)
                            {
                                // In team modes, local humans join Faction.Red. Otherwise
                                // they have no faction.
                                player.Faction = (GameStatus.Instance.IsAnyTeamMode ? Faction.Red : Faction.None);
                            }
                        }
                       
                        // Loading happens last, after GameStatus holds the scenario and the
                        // players' factions.
                        SquareHeroesGame.Instance.LoadScenario(GameStatus.Instance.Scenario); 
                    }));
            }
        }
    }
}
