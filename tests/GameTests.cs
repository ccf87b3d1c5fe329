/*
 * Plays one shared game through its menus and levels the way a player would, and checks what comes
 * out: start-up, hero creation, offline matches of every mode, combat, pickups, the tutorial and
 * tournament hub, LAN hosting against a second machine, saved profiles, language and window size.
 * Every read or change of game state goes through the fixture g (Get and Do), and game time passes
 * only through Run and RunUntil, so each test alternates frames with checks. The tests are ordered
 * by the WrittenOrder orderer and all use the same game, so later tests build on what earlier ones
 * leave: the first clears the first-run boxes and the second creates the hero that every match is
 * played with. That is why many tests begin by leaving a level left behind, or start a match only
 * when none is in game. Each LAN test claims its own pair of ports and leaves the session in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gnomic;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>The jobs of the game, done as its menus do them, one game for the whole class.</summary>
    [Collection("Game")]
    [TestCaseOrderer("SquareHeroes.Tests.WrittenOrder", "Tests")]
    public class GameTests
    {
        /// <summary>
        /// The one fixture for the "Game" collection; every access to the game goes through it.
        /// </summary>
        readonly GameFixture g;

        /// <summary>
        /// xUnit passes in the collection's fixture, so every test here drives the same running
        /// game.
        /// </summary>
        public GameTests(GameFixture fixture)
        {
            g = fixture;
        }

        /// <summary>
        /// Reads g.Game directly rather than through g.Get, and it is only ever used inside lambdas
        /// handed to g.
        /// </summary>
        SquareHeroesGame Game { get { return g.Game; } }

        /// <summary>
        /// Finds the screen of that type whether or not it is active; tests keep the result and act
        /// on it later through g.Choose.
        /// </summary>
        T Screen<T>() where T : GameScreen
        {
            return g.Get(() => Game.GetScreen<T>());
        }

        /// <summary>
        /// True while a screen of that type is active, read through the fixture.
        /// </summary>
        bool Active<T>() where T : GameScreen
        {
            return g.Get(() => Game.GetActiveScreen<T>() != null);
        }

        [Fact]
        public void StartUpShowsSplashThenMainMenuWithEveryScreen()
        {
            // A single frame is enough for start-up to activate the splash, and the main menu has
            // to be active beneath it at the same time.
            g.Run(GameFixture.Dt);
            Assert.True(Active<SplashScreen>() && Active<MainMenu>());
            // The splash has to go away by itself within 5 s of game time.
            Assert.True(g.RunUntil(() => !Game.GetScreen<SplashScreen>().IsActivated, 5));

            // First run: the firewall note, then the sign-in guide.
            MessageBoxScreen box = g.Get(() => Game.GetActiveScreen<MessageBoxScreen>());
            Assert.Equal(Strings.MessageBox_CheckFirewall_Title, box.txtTitle.TextValue);
            // Choosing "mnu2" on the firewall box leads to the sign-in screen, and the main menu
            // stays active underneath it.
            g.Choose(box, "mnu2");
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<ProfileSelectScreen>() != null, 2));
            Assert.True(Active<MainMenu>());
            Assert.False(GameStatus.Instance.Options.IsFirstRunEver);

            // Collects the names of every screen in the settings that was never created, so a
            // failure names all of them at once.
            string[] missing = g.Get(() => Game.Settings.GameScreens.Where(s => Game.GetScreen(s.ScreenName) == null).Select(s => s.ScreenName).ToArray());
            Assert.Empty(missing);
        }

        [Fact]
        public void NewHeroFromProfileCreateScreenIsSignedIn()
        {
            // With fewer than two heroes stored (other tests may have stored one), creation opens by itself.
            if (!Active<ProfileCreateScreen>())
                g.Choose(Screen<ProfileSelectScreen>(), "mnuNewProfile");
            // Gives the creation screen time to come up before it is looked up as the active one.
            g.Run(0.1f);
            ProfileCreateScreen create = g.Get(() => Game.GetActiveScreen<ProfileCreateScreen>());
            // The spaces around the name are there on purpose: the hero is expected as "Tester",
            // so the name must come out trimmed.
            g.Do(() => create.GetEntity<TextInput>("txtNameInput").TextValue = " Tester ");
            g.Choose(create, "mnuOK");
            // The sign-in screen closing shows that creating the hero also signed it in.
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<ProfileSelectScreen>() == null, 3));

            // Single throws unless exactly one player is signed in, so this also checks that no
            // second player was added.
            PlayerInstanceSettings hero = GameStatus.Instance.Players.Single();
            // Name, local-human flag and starting level are compared as one tuple, so a failure
            // shows all three.
            Assert.Equal(("Tester", true, 1), (hero.PlayerName, hero.IsLocalHumanPlayer, (int)hero.Profile.Level));
            // The hero must also be stored: some stored gamer data has to parse as a profile
            // carrying the new tag.
            Assert.Contains(Guide.ReadGamerData(), d => PlayerProfile.TryReadFromBytes(d, out PlayerProfile p) == ParseProfileResult.Success && p.GamerTag == "Tester");
            // Play turns on only once a hero is signed in.
            Assert.True(g.Get(() => Game.GetScreen<MainMenu>().GetEntity<MenuItem>("mnuPlay").MenuItemEnabled));
        }

        /// <summary>
        /// Null while no level is loaded; many tests branch on that.
        /// </summary>
        LevelScreen Level { get { return Game.CurrentLevel; } }

        /// <summary>
        /// The first local human in the level; First throws when there is none, so it is read only
        /// while a level is running.
        /// </summary>
        Player Human { get { return Level.AllPlayers.First(p => p.IsLocalHumanPlayer); } }

        /// <summary>Back to the menus at once, should an earlier test have left a level behind.</summary>
        void LeaveLevel()
        {
            // Always clears IsTournament, whether or not a level was open.
            g.Do(() => { if (Level != null) Game.ReturnToMenuInternal(); GameStatus.Instance.IsTournament = false; });
        }

        /// <summary>
        /// What a player does in CreateGameMenu: steps to offline, mode and level to the wanted ones, bots to
        /// auto-fill, then Play; then Ready on each local player's loadout, and the round's countdown.
        /// </summary>
        void StartOfflineGame(GameMode mode, int levelId)
        {
            StartGame(GameSessionType.Offline, mode, levelId);
        }

        /// <summary>
        /// The general form of StartOfflineGame. It also takes the session type, and with
        /// fewestKills it picks the Kills win condition and its lowest value.
        /// </summary>
        void StartGame(GameSessionType session, GameMode mode, int levelId, bool fewestKills = false)
        {
            LeaveLevel();
            // After ReturnToMenu the game lands back on CreateGameMenu, so the menu is opened from
            // the main menu only when it is not already up.
            if (!Active<CreateGameMenu>())
                g.Choose(Screen<MainMenu>(), "mnuCreateGame");
            CreateGameMenu menu = Screen<CreateGameMenu>();
            g.Do(() =>
            {
                // Reads the shown value of an option, for example "txtModeOption" for the name
                // "Mode".
                Func<string, string> text = name => menu.GetEntity<Text>("txt" + name + "Option").TextValue;
                // Steps an option as its arrow would: right gives the next value, left the
                // previous one.
                Action<string, bool> step = (name, right) => { var mi = menu.GetEntity<MenuOptionItem>("mnu" + name); mi.OnOptionChanged(mi, right); };
                // Each option is stepped until its shown text matches the wanted one, with a cap
                // (3, 8 or 8 steps) so that a value never reached ends the loop; the later asserts
                // on the loadout and the scenario then fail.
                for (int i = 0; i < 3 && text("SessionType") != session.GetTranslatedValue(Game.Resources); i++)
                    step("SessionType", true);
                for (int i = 0; i < 8 && text("Mode") != mode.GetTranslatedValue(Game.Resources); i++)
                    step("Mode", true);
                for (int i = 0; i < 8 && text("Level") != Game.GetMapName(levelId); i++)
                    step("Level", true);
                // Ten steps left with no check of the shown text, whatever value the bots option
                // started on.
                for (int i = 0; i < 10; i++)
                    step("Bots", false);
                // The Kills win condition, its value stepped down to the least.
                for (int i = 0; i < 3 && fewestKills && text("WinCondition") != WinCondition.Kills.GetTranslatedValue(Game.Resources); i++)
                    step("WinCondition", true);
                // As for bots, ten blind steps left on the win value, taken only when fewestKills
                // is set.
                for (int i = 0; i < 10 && fewestKills; i++)
                    step("WinValue", false);
            });
            g.Choose(menu, "mnuPlay");
            // The mode is named in the failure message so that a mode that stalls is easy to tell
            // apart.
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<LoadoutScreen>() != null, 5), "loadout of " + mode);
            // One loadout screen is open for each local player, and every one of them has to be
            // readied before the round starts.
            foreach (LoadoutScreen loadout in g.Get(() => Game.ActiveScreens.OfType<LoadoutScreen>().ToArray()))
                g.Choose(loadout, "mnuReady");
            // The 10 s limit also covers the round's countdown.
            Assert.True(g.RunUntil(() => Level.LevelController.LevelState == LevelState.InGame, 10), mode + " did not start");
        }

        [Fact]
        public void OfflineGameOfEveryModeLoadsItsLevelAndBotsThatMove()
        {
            // Each mode is played on level m modulo this count; with 3 levels, modes 0, 1, 2, 3
            // use levels 0, 1, 2, 0.
            int levels = g.Get(() => Game.Settings.Levels.Count);
            GameMode[] modes = (GameMode[])Enum.GetValues(typeof(GameMode));
            for (int m = 0; m < modes.Length; m++)
            {
                // Each level comes up in turn, so every level is loaded too.
                int levelId = m % levels;
                StartOfflineGame(modes[m], levelId);
                g.Do(() =>
                {
                    // The scenario has to keep both the mode and the level that were stepped to in
                    // the menu.
                    Assert.Equal((modes[m], levelId), (GameStatus.Instance.Scenario.Mode, GameStatus.Instance.Scenario.LevelId));
                    // Paths are compared with backslashes turned into slashes, so the two
                    // separators count as the same.
                    Assert.Equal(Game.Settings.Levels[levelId].Path.Replace('\\', '/'), Level.ObjectSettingsFile.Replace('\\', '/'));
                    Assert.True(GameStatus.Instance.Scenario.Bots.Count > 0, modes[m] + ": no bots");
                    // Every bot in the scenario has to appear in the level as a bot player, no
                    // more and no fewer.
                    Assert.Equal(GameStatus.Instance.Scenario.Bots.Count, Level.AllPlayers.Count(p => p.IsBot));
                    // The mini leaderboard of a free-for-all mode, frame and grid, lies inside the screen (to the
                    // pixel that the stand-in's sizes round up).
                    UIEntity[] board = Level.AllEntities.OfType<UIEntity>().Where(e => e.Name != null && e.Name.StartsWith("miniLeaderboard")).ToArray();
                    // Team modes and Kingslayer show no mini leaderboard; every other mode shows
                    // exactly two entities whose names start with "miniLeaderboard".
                    Assert.Equal(GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsKingslayerMode ? 0 : 2, board.Length);
                    foreach (UIEntity e in board)
                        Assert.True(new Rectangle(0, 0, Game.ScreenWidth + 1, Game.ScreenHeight + 1).Contains(e.DestRect), modes[m] + ": " + e.Name + " at " + e.DestRect);
                });
                // Each bot's position before play, keyed by the player, so the positions can be
                // compared after the run.
                var bots = g.Get(() => Level.AllPlayers.Where(p => p.IsBot).ToDictionary(p => p, p => p.Position));
                // Recorded before play, because the hero's height is checked against where it
                // started.
                float spawnY = g.Get(() => Human.Position.Y);
                g.Run(2);
                g.Run(1);
                g.Do(() =>
                {
                    // With no input, the hero stays on the floor (bots may knock it about; falling through drops far).
                    Assert.True(Human.IsAlive, modes[m] + ": hero died");
                    // Physics Y grows upward (the clip-body test puts px below the origin at
                    // negative metres), so a fall shows as a drop of 2 or more.
                    Assert.True(Human.Position.Y > spawnY - 2f, modes[m] + ": hero fell from " + spawnY + " to " + Human.Position);
                    // Passes as soon as one bot is more than one unit from where it started.
                    Assert.True(bots.Any(b => Vector2.Distance(b.Value, b.Key.Position) > 1), modes[m] + ": no bot moved");
                });
                // The pause board shows only its mode's grids, inside the screen, clear of each other and of the menu.
                g.Do(() => Game.ShowPause(PauseMode.Paused));
                // A short run so the pause board can come up before its grids are read.
                g.Run(0.1f);
                g.Do(() =>
                {
                    InGameLeaderboard pause = Game.GetScreen<InGameLeaderboard>();
                    // Only activated grids count, sorted by name so that team modes always give
                    // Blue before Red.
                    Grid[] grids = pause.AllEntities.OfType<Grid>().Where(e => e.IsActivated).OrderBy(e => e.Name).ToArray();
                    Assert.Equal(GameStatus.Instance.IsAnyTeamMode ? new[] { "grdPlayersBlue", "grdPlayersRed" } : new[] { "grdPlayers" }, grids.Select(e => e.Name));
                    // The areas of every visible menu item, which no grid may overlap.
                    Rectangle[] items = pause.AllEntities.OfType<MenuItem>().Where(mi => mi.MenuItemVisible).Select(mi => mi.ItemRect).ToArray();
                    foreach (Grid grid in grids)
                    {
                        Assert.True(new Rectangle(0, 0, Game.ScreenWidth, Game.ScreenHeight).Contains(grid.DestRect), modes[m] + ": " + grid.Name + " at " + grid.DestRect);
                        // Each grid may overlap neither the other grids nor any visible menu item.
                        Assert.DoesNotContain(grids.Where(e => e != grid).Select(e => e.DestRect).Concat(items), r => r.Intersects(grid.DestRect));
                    }
                });
                g.Do(() => Game.ReturnToMenu());
                // The next mode's StartGame reuses this CreateGameMenu without going through the
                // main menu.
                Assert.True(g.RunUntil(() => Level == null && Game.GetTopScreenThatCanFocus() is CreateGameMenu, 3));
            }
        }

        [Fact]
        public void FirstKillIsAwardedOnceAndNotAgain()
        {
            StartOfflineGame(GameMode.Deathmatch, 0);
            // The text entity is fetched once and reread on every check, so its current value is
            // what gets tested.
            Text shown = g.Get(() => Game.GetScreen<AchievementScreen>().GetEntity<Text>("txtAchievement"));
            // True only while the achievement screen is active and showing the first-kill name.
            Func<bool> showingFirstKill = () => Game.GetActiveScreen<AchievementScreen>() != null && shown.TextValue == Strings.Achievement_FirstKill_Name;
            Action killABot = () => g.Do(() =>
            {
                Player bot = Level.AllPlayers.First(p => p.IsBot && p.IsAlive);
                // A shot: a bot still reeling from another bot's melee ignores a second melee hit.
                bot.DoHit(bot.CurrentHP + 100, DamageType.Projectile, Human.Position, Human, Human, null);
                Assert.False(bot.IsAlive);
            });

            killABot();
            Assert.True(g.RunUntil(showingFirstKill, 2));
            Assert.True(g.Get(() => Human.Profile.Achievements.GetIsComplete(AchievementKey.FirstKill) && Level.LevelController.IsFirstKillDone));
            // Waiting for the achievement screen to close first means that a second first-kill
            // display could not go unnoticed.
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<AchievementScreen>() == null, 10));

            killABot();
            // RunUntil has to fail here: for 3 s the first-kill achievement must not show again.
            Assert.False(g.RunUntil(showingFirstKill, 3));
            // The first-kill stat grows once even though two kills were made.
            Assert.Equal(1, g.Get(() => (int)Human.Profile.Stats.FirstKills));
            Assert.Equal(2, g.Get(() => Human.PlayerKills));
        }

        [Fact]
        public void PauseFreezesTheOfflineGameAndExitReturnsToTheMenu()
        {
            // Uses a match left running by an earlier test, and starts one only when there is
            // none.
            if (g.Get(() => Level == null || Level.LevelController.LevelState != LevelState.InGame))
                StartOfflineGame(GameMode.Deathmatch, 0);
            InGameLeaderboard pause = Screen<InGameLeaderboard>();

            // Start pressed in a level.
            g.Do(() => Game.ShowPause(PauseMode.Paused));
            // Game time is recorded at the moment of pausing, and a second paused must leave it
            // exactly equal.
            double time = g.Get(() => Level.TotalTime);
            g.Run(1);
            Assert.True(g.Get(() => Game.IsPaused && Level.TotalTime == time));
            g.Choose(pause, "mnuContinue");
            g.Run(0.5f);
            // Half a second after Continue, the level's time has to be moving again.
            Assert.True(g.Get(() => !Game.IsPaused && Level.TotalTime > time));

            g.Do(() => Game.ShowPause(PauseMode.Paused));
            g.Run(0.2f);
            // The manager is taken before leaving, because Level is null afterwards.
            PostProcessManager post = g.Get(() => Level.PostProcess);
            g.Choose(pause, "mnuExit");
            g.Run(0.1f);
            MessageBoxScreen sure = g.Get(() => Game.GetActiveScreen<MessageBoxScreen>());
            Assert.Equal(Strings.MessageBox_ExitLevel_Title, sure.txtTitle.TextValue);
            // "mnu1" on the exit box confirms leaving the level.
            g.Choose(sure, "mnu1");
            Assert.True(g.RunUntil(() => Level == null && Game.GetTopScreenThatCanFocus() is CreateGameMenu, 3));
            // The level's post-processing released its render targets; a bloom preset can be set before any update.
            Assert.All(typeof(PostProcessManager).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(RenderTarget2D)),
                f => Assert.True(((RenderTarget2D)f.GetValue(post)).IsDisposed, f.Name));
            // A new manager that has never been updated still has to keep the preset set on it.
            Assert.Equal(BloomSettings.Desaturated, new PostProcessManager { BloomSettingId = BloomSettings.Desaturated }.BloomSettingId);
            // Goes back to the main menu so that the next test starts from there.
            g.Choose(Screen<CreateGameMenu>(), "mnuBack");
            g.Run(0.2f);
        }

        [Fact]
        public void TutorialInTheHubCompletesAndOpensTheFirstDoor()
        {
            LeaveLevel();
            // Play from the main menu opens the tournament hub, and the tutorial runs in it.
            g.Choose(Screen<MainMenu>(), "mnuPlay");
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<TutorialScreen>() != null, 8));
            // Bay_A is active before the tutorial; it is the door the test expects to be gone
            // afterwards.
            Assert.True(g.Get(() => GameStatus.Instance.IsTournamentHubLevel && Level.GetEntity<CollidableModel>("Bay_A").IsActivated));

            // The player picks up loot (unlocking weapon tiers), then keeps switching weapons with
            // the radial wheel, away from melee, until each step has seen what it waits for.
            g.Do(() => Human.CollectLoot(100, PickupType.Coin));
            Text goodbye = g.Get(() => Game.GetActiveScreen<TutorialScreen>().GetEntity<Text>("text06"));
            // The goodbye text starts out hidden, so seeing it later counts.
            Assert.False(g.Get(() => goodbye.IsVisible));
            bool saidGoodbye = false;
            // At most 30 rounds of one second each, stopping as soon as the tutorial closes.
            for (int i = 0; i < 30 && Active<TutorialScreen>(); i++)
            {
                g.Run(1);
                // Kept with |= because the goodbye may already be gone by the time the loop ends.
                saidGoodbye |= g.Get(() => goodbye.IsVisible && goodbye.TextValue == Strings.Tutorial_text06);
                g.Do(() =>
                {
                    // Switches between the Light and Heavy slots every time, so the hero never
                    // lands on melee.
                    Human.SwitchToWeapon(Human.ActiveWeaponSlot == WeaponSlot.Light ? WeaponSlot.Heavy : WeaponSlot.Light);
                    ((LocalPlayerController)Human.playerController).RadialMenu.OnRadialMenuUsedToSwitchWeapons?.Invoke();
                });
            }
            Assert.False(Active<TutorialScreen>());
            Assert.True(saidGoodbye);
            Assert.True(g.Get(() => Human.Profile.IsTutorialComplete && !Level.GetEntity<CollidableModel>("Bay_A").IsActivated));
        }

        [Fact]
        public void TournamentLevelZeroStartsFromTheHub()
        {
            // Reuses the hub when an earlier test left the game there; otherwise Play brings it
            // up.
            if (g.Get(() => !GameStatus.Instance.IsTournamentHubLevel))
            {
                g.Choose(Screen<MainMenu>(), "mnuPlay");
                Assert.True(g.RunUntil(() => Level != null && Level.ActivePlayers.Count > 0, 8));
            }
            // Two seconds for the hub to settle before the hero is moved.
            g.Run(2);
            // The hero walks into level 0's zone, whose description shows, and presses attack there.
            Sensor zone = g.Get(() => Level.GetEntity<Sensor>("zone0"));
            // The hero is placed inside the zone directly, through the editor's transform
            // interface.
            g.Do(() => ((Gnomic.Diagnostics.IEditableTransform2D)Human).Position = zone.Position);
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<ScenarioDescriptionScreen>() != null, 2));
            // Queues the zone's button commands as the level would if attack were pressed there.
            g.Do(() => zone.Settings.OnButtonPressedCommands.ForEach(c => Level.AddPendingCommand(c)));

            // Leaving the hub level is what shows that the tournament level was started.
            Assert.True(g.RunUntil(() => Level != null && !GameStatus.Instance.IsTournamentHubLevel, 6));
            // The scenario has to be the one the hub manager gives for level 0.
            Assert.True(g.Get(() => GameStatus.Instance.TournamentLevelId == 0 && GameStatus.Instance.Scenario == TournamentHubManager.GetScenario(0)));
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<DialogFoeScreen>() != null, 5));
        }

        [Fact]
        public void HerosGunShotHitsABotAndIsUsedUp()
        {
            StartOfflineGame(GameMode.Deathmatch, 0);
            Player bot = null;
            g.Do(() =>
            {
                // Loot unlocks the guns and the weapon key takes the light one.
                Human.CollectLoot(100, PickupType.Coin);
                // Selects the light slot, as the weapon key would.
                Human.SelectWeaponSlot(WeaponSlot.Light);
                // The hero flies beside a bot, on its side free of terrain, and turns to it.
                bot = Level.AllPlayers.First(p => p.IsBot && p.IsAlive);
                // A ray 2 units toward -X from the bot: if it hits terrain the hero goes on the +X
                // side, otherwise on the -X side, and either way it aims along side toward the
                // bot.
                Vector2 side = Level.Physics.RayTerrainCollide(bot.Position, bot.Position - 2 * Vector2.UnitX, FarseerPhysics.Dynamics.Category.Cat1) ? -Vector2.UnitX : Vector2.UnitX;
                ((Gnomic.Diagnostics.IEditableTransform2D)Human).Position = bot.Position - 2 * side;
                Human.aimDirection = side;
            });
            // One frame so that the move takes effect before the shot.
            g.Run(GameFixture.Dt);
            float hp = 0;
            Projectile shot = g.Get(() =>
            {
                hp = bot.CurrentHP;
                // Aims again at the bot's current position, because it may have moved during that
                // frame.
                Human.aimDirection = Vector2.Normalize(bot.Position - Human.Position);
                Human.ActiveWeapon.Fire();
                return Human.lastProjectileFired;
            });
            // The bot has half a second to lose HP or die.
            Assert.True(g.RunUntil(() => bot.CurrentHP < hp || !bot.IsAlive, 0.5f));
            // The projectile has to be used up by the hit.
            Assert.False(g.Get(() => shot.IsAlive));
        }

        [Fact]
        public void HealthPickupIsTakenByTheHeroThatReachesIt()
        {
            if (g.Get(() => Level == null || Level.LevelController.LevelState != LevelState.InGame))
                StartOfflineGame(GameMode.Deathmatch, 0);
            Pickup pickup = g.Get(() =>
            {
                Player bot = Level.AllPlayers.First(p => p.IsBot);
                // Half of the hero's HP as a melee hit from a bot, so there is something left to
                // heal.
                Human.DoHit(Human.CurrentHP / 2, DamageType.Melee, bot.Position, bot, bot, null);
                // The pickup appears where the hero is.
                return Level.LevelController.SpawnPickup(PickupType.Health, Human.Position);
            });
            // It drops to the floor below the hovering hero, which then flies onto it.
            g.Run(1);
            // After one second the pickup is still there and the hero is below 70% health; half
            // damage puts the ratio near 0.5.
            Assert.True(g.Get(() => pickup.IsActivated && Human.CurrentHPRatio < 0.7f));
            g.Do(() => ((Gnomic.Diagnostics.IEditableTransform2D)Human).Position = pickup.Position);
            Assert.True(g.RunUntil(() => !pickup.IsActivated, 0.5f));
            // Reaching the pickup has to heal the hero completely.
            Assert.Equal(1f, g.Get(() => Human.CurrentHPRatio));
        }

        [Fact]
        public void ExplosionHurtsWithinItsRadiusAndNotBeyond()
        {
            if (g.Get(() => Level == null || Level.LevelController.LevelState != LevelState.InGame))
                StartOfflineGame(GameMode.Deathmatch, 0);
            g.Do(() =>
            {
                Player near = Level.AllPlayers.First(p => p.IsBot && p.IsAlive);
                // First throws when no living bot is more than 3 units from near, and the test
                // then fails.
                Player far = Level.AllPlayers.First(p => p.IsBot && p.IsAlive && Vector2.Distance(p.Position, near.Position) > 3);
                float nearHp = near.CurrentHP, farHp = far.CurrentHP;
                Level.DoExplosion(Human, Human, near.Position, 1, 50, 2, 3, null);
                Assert.True(near.CurrentHP < nearHp || !near.IsAlive);
                // The far bot's HP has to be exactly unchanged.
                Assert.Equal(farHp, far.CurrentHP);
            });
        }

        [Fact]
        public void LateCountdownStillStartsTheRoundAndARestartedTimerCountsFromItsRestart()
        {
            StartOfflineGame(GameMode.Deathmatch, 0);
            // The round has just started. A joiner's countdown shown with 4.5 s or 7 s of its 5 already gone.
            MatchStartingText countdown = g.Get(() => Level.GetEntity<MatchStartingText>());
            foreach (float late in new[] { 4.5f, 7f })
            {
                int started = 0;
                // The callback counts how many times the round gets started, and late says how
                // much of the countdown has already passed.
                g.Do(() => countdown.Show(() => started++, late));
                Assert.True(g.RunUntil(() => !countdown.IsActivated, 2), late + " s late, still shows " + g.Get(() => countdown.TextValue));
                // Both late starts, even 7 s into a 5 s count, have to start the round exactly
                // once.
                Assert.Equal(1, started);
            }
            // The round timer deactivated, then activated again a second later for a minute.
            LevelTimer timer = g.Get(() => Level.GetEntity<LevelTimer>());
            g.Do(() => timer.Deactivate());
            // A real-time sleep, not game frames, so one second of wall-clock time passes while
            // the timer is deactivated.
            System.Threading.Thread.Sleep(1000);
            g.Do(() => { timer.Activate(); timer.TimeRemaining = 60; });
            g.Run(GameFixture.Dt);
            // After one frame the remaining time lies between 59.5 and 60, so the second spent
            // deactivated was not taken off.
            Assert.InRange(g.Get(() => timer.TimeRemaining), 59.5f, 60f);
        }

        [Fact]
        public void TeamWithMorePlayersAtTheGnomeCapturesIt()
        {
            StartOfflineGame(GameMode.TeamGnomeHunt, 0);
            Gnome gnome = g.Get(() => Level.LevelController.GnomeSpawnManager.Gnome);
            // Setting the spawn timer to 100 makes the gnome appear right away.
            g.Do(() => Level.LevelController.GnomeSpawnManager.TimeSinceStartSpawningGnome = 100);
            Assert.True(g.RunUntil(() => gnome.IsActivated, 2));
            // One Blue and two Red players stand at the gnome, still; everyone else is dead.
            Player[] atGnome = g.Get(() =>
            {
                // false sorts before true, so the local human comes first and is chosen if its
                // faction needs a player.
                var players = Level.AllPlayers.OrderBy(p => !p.IsLocalHumanPlayer).ToArray();
                Player[] chosen = players.Where(p => p.Faction == Faction.Blue).Take(1).Concat(players.Where(p => p.Faction == Faction.Red).Take(2)).ToArray();
                foreach (Player p in players.Except(chosen).Where(p => p.IsAlive))
                    p.DoHit(p.CurrentHP + 100, DamageType.Melee, Human.Position, Human, Human, null);
                // Input is turned off so that nobody walks away from the gnome during the run.
                Level.IsPlayerInputDisabled = true;
                return chosen;
            });
            try
            {
                // The condition is always false, so this runs the whole second, putting the chosen
                // players back on the gnome every frame.
                g.RunUntil(() =>
                {
                    foreach (Player p in atGnome)
                        ((Gnomic.Diagnostics.IEditableTransform2D)p).Position = gnome.Position;
                    return false;
                }, 1);
                GnomeStatus status = g.Get(() => gnome.GetGnomeStatus());
                // Two Red players against one Blue, so Red has to be the faction capturing.
                Assert.True(status.IsBeingCaptured && status.FactionCapturing == Faction.Red);
            }
            finally
            {
                // Input is turned back on even when the assert fails, because the next test uses
                // the same level.
                g.Do(() => Level.IsPlayerInputDisabled = false);
            }
        }

        [Fact]
        public void SurvivalZonesSpawnOnceAPeriodFromTheRoundsStart()
        {
            StartOfflineGame(GameMode.Survival, 0);
            // Spawning waits through the countdown and the first five seconds; that wait is not made up in a row.
            EnemySpawnZone[] zones = g.Get(() => Level.GetAllEntities<EnemySpawnZone>().Where(z => z.IsActivated).ToArray());
            Assert.NotEmpty(zones);
            // Each zone's set starts with its current next spawn time.
            var spawnTimes = zones.ToDictionary(z => z, z => new HashSet<double> { g.Get(() => z.NextSpawnTime) });
            g.RunUntil(() =>
            {
                foreach (EnemySpawnZone z in zones)
                    spawnTimes[z].Add(z.NextSpawnTime);
                return false;
            }, 2);
            // Exactly two distinct values per zone over 2 s means one spawn took place and the
            // time moved on once, not several times in a row.
            Assert.All(zones, z => Assert.Equal(2, spawnTimes[z].Count));
        }

        [Fact]
        public void LevelEntityWithoutABodyActivatesAndItsClipBodyKeepsUnits()
        {
            if (g.Get(() => Level == null || Level.LevelController.LevelState != LevelState.InGame))
                StartOfflineGame(GameMode.Deathmatch, 0);
            var settings = new SquareHeroesEntitySettings
            {
                EntityClass = typeof(SquareHeroesEntity).FullName,
                ActivateByDefault = false,
                ThrusterSettings = new ThrusterSettings { SmokeParticles = @"Particles\ThrusterSmoke", ThrustSoundStart = "TestThrustStart" },
            };
            // The entity is created outside the fixture's calls; everything else on it happens
            // inside g.Do.
            var e = (SquareHeroesEntity)settings.CreateEntity();
            g.Do(() =>
            {
                // No physics settings, no death animations.
                e.Initialize(Level);
                // Activating, deactivating and activating again has to work even with no body.
                e.Activate();
                e.Deactivate();
                e.Activate();
                Assert.Equal(0f, e.DeathAnimDuration);
                // The editor turns it a quarter turn, then its body is rebuilt from a clip shape 64 px
                // wide, 64 to 128 px down the screen (1 to 2 m below the origin).
                ((Gnomic.Diagnostics.IEditableTransform2D)e).Rotation = MathHelper.PiOver2;
                e.ClipInstance.Clip.Physics = new List<Gnomic.Anim.ClipJointPhysics> { new Gnomic.Anim.ClipJointPhysics() };
                e.ClipInstance.Clip.Physics[0].BodyShapes.Add(new Gnomic.Anim.ClipBodyShape());
                // A 64 by 64 px square whose top edge is 64 px down.
                e.ClipInstance.Clip.Physics[0].BodyShapes[0].Polygons.Add(new[] { new Vector2(0, 64), new Vector2(64, 64), new Vector2(64, 128), new Vector2(0, 128) });
                settings.UseClipCollisions = true;
                e.CreatePhysics();
                // The rebuilt body keeps the quarter turn, to three decimal places.
                Assert.Equal(MathHelper.PiOver2, e.body.Rotation, 3);
                Vector2 centroid = ((FarseerPhysics.Collision.Shapes.PolygonShape)e.body.FixtureList[0].Shape).Vertices.GetCentroid();
                // The expected centroid works out at 64 px per metre: x 0 to 64 px gives a centre
                // of 0.5 m, and y 64 to 128 px down gives -1 to -2 m, centre -1.5. Shape vertices
                // are local to the body, so the turn does not move them.
                Assert.True(Vector2.Distance(new Vector2(0.5f, -1.5f), centroid) < 0.001f, "centroid " + centroid);
                // Its settings applied again.
                e.ApplySettings(settings);
                Assert.Equal(MathHelper.PiOver2, e.body.Rotation, 3);
                e.ApplyForce(10 * Vector2.UnitY);
            });
            // Thrusting up for a few frames, its start sound (no loop) plays once.
            var cues = (System.Collections.IList)typeof(Gnomic.Audio.AudioManager).GetField("cues", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.Get(() => Game.Audio));
            var name = typeof(Gnomic.Audio.Cue).GetProperty("Name", BindingFlags.NonPublic | BindingFlags.Instance);
            g.Run(0.1f);
            // After 0.1 s of thrust, exactly one cue named TestThrustStart is there.
            Assert.Equal(1, g.Get(() => cues.Cast<object>().Count(c => (string)name.GetValue(c) == "TestThrustStart")));
            // Deactivated so the entity does not carry over into later tests.
            g.Do(() => e.Deactivate());
        }

        [Fact]
        public void RemoteBagAndBombStatesAreApplied()
        {
            if (g.Get(() => Level == null || Level.LevelController.LevelState != LevelState.InGame))
                StartOfflineGame(GameMode.Deathmatch, 0);
            Projectile bomb = null;
            Vector2 sent = Vector2.Zero;
            g.Do(() =>
            {
                // A routine state sync that reports the bag a player already holds keeps it.
                Player bot = Level.AllPlayers.First(p => p.IsBot && p.IsAlive);
                // Gives the bot the bag, then feeds its own state back to it.
                bot.NetworkBagEquipped(true);
                bot.ApplyState(bot.GetState());
                Assert.True(bot.IsBagEquipped);

                // A bomb that came in on time, fired straight up, then its sender's state one unit aside.
                Human.CreateWeaponInSlotIfRequired((int)WeaponSlot.Explosive, PlayerProfile.GetWeaponForSlotAndSlotValue(WeaponSlot.Explosive, 5));
                // FiredSeq 7 ties this bomb to the bomb state sent below with the same number.
                var detail = new ProjectileFireDetail { Pos = Human.Position, Rotation = -MathHelper.PiOver2, FiredSeq = 7 };
                float lag = 0, speedUp = 2;
                ((ProjectileWeapon)Human.Weapons[(int)WeaponSlot.Explosive]).NetworkFire(ref lag, ref detail, ref speedUp);
                bomb = Human.lastProjectileFired;
            });
            g.Run(GameFixture.Dt);
            g.Do(() =>
            {
                // A ray 2 units toward +X from the bomb picks the side free of terrain, so the
                // position sent is one unit that way.
                Vector2 side = Level.Physics.RayTerrainCollide(bomb.Position, bomb.Position + 2 * Vector2.UnitX, FarseerPhysics.Dynamics.Category.Cat1) ? -Vector2.UnitX : Vector2.UnitX;
                sent = bomb.Position + side;
                Human.NetworkBombState(7, sent, bomb.GetVelocity(), 0);
            });
            g.Run(0.15f);
            // Within 0.15 s the bomb has to come within 0.2 units of the sent X.
            Assert.True(g.Get(() => Math.Abs(bomb.Position.X - sent.X)) < 0.2f, g.Get(() => bomb.Position + " sent " + sent));
        }

        /// <summary>Frames until the condition holds, for up to 10 s of real time, as sockets take.</summary>
        bool RunUntilInRealTime(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            // The 3600 bound is never the limit; the deadline ends the run instead. The condition
            // is read again afterwards, so running out of time returns false even though RunUntil
            // itself returned true.
            return g.RunUntil(() => condition() || DateTime.UtcNow > end, 3600) && g.Get(condition);
        }

        [Fact]
        public void LanGameHostedHereGetsAJoinersChatAndKicksIt()
        {
            LeaveLevel();
            // The peer below uses the same two ports in swapped order; every LAN test here uses
            // its own pair.
            g.Do(() => NetworkSession.SetEndPoints(38101, 38102, null));
            StartGame(GameSessionType.LAN, GameMode.Deathmatch, 0);
            Assert.True(g.Get(() => Network.IsHost));

            // A second machine whose actions are called by name; Poll returns its session state as
            // text.
            var peer = new RemoteMachine();
            try
            {
                peer.Call("Start", 38102, 38101);
                // On failure, the message shows the peer's latest state.
                Assert.True(RunUntilInRealTime(() => (string)peer.Call("Poll") == "joined"), g.Get(() => (string)peer.Call("Poll")));
                Assert.True(RunUntilInRealTime(() => Level.AllPlayers.Any(p => p.IsRemoteNetworkPlayer && p.PlayerName == "Guest")));

                // Builds a condition that holds once any text in the console reads exactly the
                // given words.
                Func<string, Func<bool>> shown = text => () => Game.GetScreen<ConsoleScreen>().GetAllEntities<Text>().Any(t => t.TextValue == text);
                peer.Call("Chat", "hello host");
                Assert.True(RunUntilInRealTime(shown("hello host")));

                // The joiner's yes, sent after the host's vote ran out, does not carry the next vote;
                // its yes in that vote does.
                Func<bool> voteStarts = () => g.Get(() => { Voting.VoteAddBots(); return Voting.IsVoteInProgress; });
                Assert.True(voteStarts());
                // 21 seconds passed to the vote, enough for it to run out, as the comment above
                // says.
                g.Do(() => Voting.Update(21));
                peer.Call("Vote", true);
                // This chat goes out after the late yes, and the test waits until it shows before
                // starting the next vote.
                peer.Call("Chat", "late");
                Assert.True(RunUntilInRealTime(shown("late")));
                Assert.True(voteStarts());
                peer.Call("Vote", true);
                // Only the peer's fresh yes, together with the host's, ends the second vote.
                Assert.True(RunUntilInRealTime(() => !Voting.IsVoteInProgress));

                // The host kicks the joiner from its level, as the pause menu's kick does.
                g.Do(() => Game.KickPlayer(Level.AllPlayers.First(p => p.IsRemoteNetworkPlayer)));
                // The peer has to report its session ended with RemovedByHost.
                Assert.True(RunUntilInRealTime(() => (string)peer.Call("Poll") == "ended RemovedByHost"), g.Get(() => (string)peer.Call("Poll")));
                Assert.True(RunUntilInRealTime(() => Network.Session.RemoteGamers.Count == 0));
                // The kicked player has to be gone from the game's player list too.
                Assert.DoesNotContain(g.Get(() => GameStatus.Instance.Players), p => p.IsRemoteNetworkPlayer);
            }
            finally
            {
                // Runs whether the test passed or not, so later tests find no session and no
                // level.
                peer.Call("Leave");
                LeaveLevel();
                g.Do(() => Network.LeaveAnyNetworkSession());
            }
        }

        [Fact]
        public void RemoteBotsPathReadBeforeTheLevelsFirstUpdateIsTaken()
        {
            g.Do(() => NetworkSession.SetEndPoints(38107, 38108, null));
            StartGame(GameSessionType.LAN, GameMode.Deathmatch, 0);
            try
            {
                // As a joiner reads a host's bot and, in the same frame, the path it sends for it.
                g.Do(() =>
                {
                    // A bot the way a joiner would read it from the host, with network id 32000.
                    Player bot = Level.CreatePlayerFromInstance(PlayerInstanceSettings.CreateBot(new BotInstance { Name = "Far", NetworkId = 32000 }, false));
                    var path = new SquareHeroes.AI.Path.BezierSegment(Level.GetEntity<SquareHeroes.AI.Path.AIPathManager>(), false, 5);
                    path.GeneratePathStartingAt(Human.Position, 2);
                    // The path is written the way the host would send it, and Deliver hands the
                    // bytes to the controller as a received packet.
                    var w = new PacketWriter();
                    path.Write(w);
                    ((NetworkBotController)bot.playerController).NetworkBotPath(0, TestEnvironment.Deliver(w));
                });
            }
            finally
            {
                LeaveLevel();
                g.Do(() => Network.LeaveAnyNetworkSession());
            }
        }

        [Fact]
        public void HostsChangeOfModeFromThePauseMenuPassesItsVoteAndLoads()
        {
            LeaveLevel();
            g.Do(() => NetworkSession.SetEndPoints(38103, 38104, null));
            StartGame(GameSessionType.LAN, GameMode.Deathmatch, 0);
            try
            {
                LevelScreen before = g.Get(() => Level);
                InGameLeaderboard pause = Screen<InGameLeaderboard>();
                g.Do(() => Game.ShowPause(PauseMode.Paused));
                g.Run(0.2f);
                // The host's pause menu has to offer Change Scenario.
                Assert.True(g.Get(() => pause.GetEntity<MenuItem>("mnuChangeScenario").MenuItemVisible));
                g.Choose(pause, "mnuChangeScenario");
                g.Run(0.1f);
                EditScenarioMenu edit = g.Get(() => Game.GetActiveScreen<EditScenarioMenu>());
                // Steps the mode one option right and returns the name now shown.
                string mode = g.Get(() =>
                {
                    var mi = edit.GetEntity<MenuOptionItem>("mnuMode");
                    mi.OnOptionChanged(mi, true);
                    return edit.GetEntity<Text>("txtModeOption").TextValue;
                });
                // Alone in the session, the host's own yes carries the vote.
                g.Choose(edit, "mnuPlay");
                // A new level, a different one from before, has to load and show its loadout.
                Assert.True(g.RunUntil(() => Level != null && Level != before && Game.GetActiveScreen<LoadoutScreen>() != null, 5));
                Assert.Equal(mode, g.Get(() => GameStatus.Instance.Scenario.Mode.GetTranslatedValue(Game.Resources)));
                // The vote has to have moved the game off Deathmatch.
                Assert.NotEqual(GameMode.Deathmatch, g.Get(() => GameStatus.Instance.Scenario.Mode));
            }
            finally
            {
                LeaveLevel();
                g.Do(() => Network.LeaveAnyNetworkSession());
            }
        }

        [Fact]
        public void WinningADeathmatchByKillsEarnsXPAndStatsThatAreSaved()
        {
            // fewestKills sets the Kills win condition at its lowest value, so the round ends
            // after the fewest kills.
            StartGame(GameSessionType.Offline, GameMode.Deathmatch, 0, true);
            PlayerProfile profile = g.Get(() => Human.Profile);
            var before = g.Get(() => (profile.Level, profile.XP, profile.Stats.KillsBot, profile.Stats.GamesPlayedLocal, profile.Stats.GamesWonLocal));
            // The number of kills the round needs, as many bots as are killed below.
            int kills = g.Get(() => GameStatus.Instance.Scenario.WinConditionOption.Value);
            for (int k = 0; k < kills; k++)
            {
                // Killed bots come back after a few seconds.
                Assert.True(g.RunUntil(() => Level.AllPlayers.Any(p => p.IsBot && p.IsAlive), 10));
                g.Do(() =>
                {
                    Player bot = Level.AllPlayers.First(p => p.IsBot && p.IsAlive);
                    bot.DoHit(bot.CurrentHP + 100, DamageType.Projectile, Human.Position, Human, Human, null);
                });
            }
            // The round has to end within 2 s of the last kill.
            Assert.True(g.RunUntil(() => Level.LevelController.LevelState == LevelState.PostGame, 2));
            // The round won and the level gained are shown on the unlock cards, which then close.
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<UnlocksScreen>() != null, 3));
            // The unlock cards have 30 s to close by themselves.
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<UnlocksScreen>() == null, 30));
            var after = g.Get(() => (profile.Level, profile.XP, profile.Stats.KillsBot, profile.Stats.GamesPlayedLocal, profile.Stats.GamesWonLocal));
            // Kills, their combos and the win pay more XP than the first level asks.
            Assert.True(after.Level > before.Level, before + " to " + after);
            // Bot kills grow by the kill count, and games played and won by one each.
            Assert.Equal((before.KillsBot + kills, before.GamesPlayedLocal + 1, before.GamesWonLocal + 1), ((int)after.KillsBot, (int)after.GamesPlayedLocal, (int)after.GamesWonLocal));
            // The stored profile has to carry the new level, XP and wins, so the result was saved.
            Assert.Contains(Guide.ReadGamerData(), d => PlayerProfile.TryReadFromBytes(d, out PlayerProfile p) == ParseProfileResult.Success
                && p.GamerTag == profile.GamerTag && (p.Level, p.XP, p.Stats.GamesWonLocal) == (after.Level, after.XP, after.GamesWonLocal));
        }

        [Fact]
        public void HeroEditorShowsEveryPartOnTheScreen()
        {
            // In a window made smaller than the one the screens were laid out for.
            Action<int, int> resize = (w, h) => g.Do(() =>
            {
                Game.Graphics.PreferredBackBufferWidth = w;
                Game.Graphics.PreferredBackBufferHeight = h;
                Game.Graphics.ApplyChanges();
            });
            LeaveLevel();
            // 1024 by 600 instead of 1280 by 720.
            resize(1024, 600);
            try
            {
                g.Choose(Screen<MainMenu>(), "mnuProfile0");
                g.Run(0.2f);
                ProfileEditScreen edit = g.Get(() => Game.GetActiveScreen<ProfileEditScreen>());
                // Only each entity's top-left corner is checked against the screen.
                string[] outside = g.Get(() => edit.GetAllEntities<UIEntity>()
                    .Where(e => !new Rectangle(0, 0, Game.ScreenWidth, Game.ScreenHeight).Contains(e.DestRect.Location)).Select(e => e.Name).ToArray());
                Assert.Empty(outside);
                g.Choose(edit, "mnuOK");
                g.Run(0.2f);
            }
            finally
            {
                // The 1280 by 720 size is restored even when the test fails.
                resize(1280, 720);
            }
        }

        [Fact]
        public void KingslayersSlayerWinsTheRound()
        {
            // Kingslayer on level 1.
            StartOfflineGame(GameMode.Kingslayer, 1);
            g.Do(() =>
            {
                Player king = Level.AllPlayers.First(p => p.IsAlienKing);
                king.DoHit(king.CurrentHP + 100, DamageType.Melee, Human.Position, Human, Human, null);
            });
            Assert.True(g.RunUntil(() => Level.LevelController.LevelState == LevelState.PostGame, 6));
            // Killing the king counts as one kill for the hero and makes the hero the winner.
            Assert.True(g.Get(() => Human.PlayerKills == 1 && Human.IsWinner));
        }

        [Fact]
        public void CreateGameShowsTheLevelTheMapRotationMovedTo()
        {
            StartOfflineGame(GameMode.Deathmatch, 0);
            CreateGameMenu menu = Screen<CreateGameMenu>();
            g.Do(() =>
            {
                GameStatus.Instance.Scenario.MapRotation = MapRotation.On;
                // With rotation on, the next scenario moves on from level 0.
                Game.LoadNextScenario();
            });
            Assert.True(g.RunUntil(() => Game.GetActiveScreen<LoadoutScreen>() != null, 5));
            LeaveLevel();
            Assert.True(g.RunUntil(() => Game.GetTopScreenThatCanFocus() == menu, 3));
            // Back in Create Game, the level shown has to be level 1, where the rotation moved.
            Assert.Equal(g.Get(() => Game.GetMapName(1)), g.Get(() => menu.GetEntity<Text>("txtLevelOption").TextValue));
        }

        [Fact]
        public void MidRoundJoinerOfAStayAliveGameSpectatesOnTheHostUntilItLeaves()
        {
            g.Do(() => NetworkSession.SetEndPoints(38105, 38106, null));
            StartGame(GameSessionType.LAN, GameMode.StayAlive, 0);
            var peer = new RemoteMachine();
            try
            {
                peer.Call("Start", 38106, 38105);
                Assert.True(RunUntilInRealTime(() => (string)peer.Call("Poll") == "joined"), g.Get(() => (string)peer.Call("Poll")));
                Assert.True(RunUntilInRealTime(() => Level.AllPlayers.Any(p => p.IsRemoteNetworkPlayer)));
                // The joiner came into a round already under way, so it has to be a spectator.
                Assert.True(g.Get(() => Level.AllPlayers.Single(p => p.IsRemoteNetworkPlayer).PlayerInstanceSettings.JoinedAsSpectator));
                Assert.False(g.Get(() => Human.PlayerInstanceSettings.JoinedAsSpectator));

                // Leaving by itself ends the joiner's session as its own leave, not as the host's.
                peer.Call("Leave");
                // Poll is read right after Leave, with no frames run in between.
                Assert.Equal("ended ClientSignedOut", (string)peer.Call("Poll"));
                // The host has to drop the joiner's player as well.
                Assert.True(RunUntilInRealTime(() => !Level.AllPlayers.Any(p => p.IsRemoteNetworkPlayer)));
            }
            finally
            {
                peer.Call("Leave");
                LeaveLevel();
                g.Do(() => Network.LeaveAnyNetworkSession());
            }
        }

        [Fact]
        public void GlobalRankingHighlightsTheOwnRowOnItsFirstPage()
        {
            LeaveLevel();
            g.Choose(Screen<MainMenu>(), "mnuLeaderboard");
            Grid grid = Screen<GlobalRankingScreen>().GetEntity<Grid>("grdPlayers");
            // The grid gets up to 2 s to fill.
            Assert.True(g.RunUntil(() => grid.DataRowCount > 0, 2));
            string me = g.Get(() => GameStatus.Instance.FirstLocalHuman.PlayerName);
            g.Do(() =>
            {
                for (int i = 0; i < grid.DataRowCount; i++)
                    Assert.Equal(((RankEntry)grid.DataSource[i]).Name == me ? Color.WhiteSmoke : Color.Green, grid.GetCell(i, 0).Tint);
            });
            g.Choose(Screen<GlobalRankingScreen>(), "mnuBack");
        }

        [Fact]
        public void ChosenLanguageShowsItsTextsAndIsKeptForTheNextStart()
        {
            SettingsScreen settings = Screen<SettingsScreen>();
            Action<GameOptions.Languages> choose = language =>
            {
                g.Choose(Screen<MainMenu>(), "mnuSettings");
                g.Run(0.1f);
                g.Do(() =>
                {
                    var mi = settings.GetEntity<MenuOptionItem>("mnuLanguage");
                    // Steps right while the wanted language comes later in the enum than the
                    // current one, and left otherwise, until they match.
                    while (GameStatus.Instance.Options.CurrentLanguage != language)
                        mi.OnOptionChanged(mi, language > GameStatus.Instance.Options.CurrentLanguage);
                });
                g.Choose(settings, "mnuOk");
                g.Run(0.2f);
            };
            LeaveLevel();
            choose(GameOptions.Languages.French);
            try
            {
                var french = System.Globalization.CultureInfo.GetCultureInfo("fr");
                g.Choose(Screen<MainMenu>(), "mnuExit");
                g.Run(0.1f);
                ExitGameDemo box = g.Get(() => Game.GetActiveScreen<ExitGameDemo>());
                // The box text has to match the French resource and differ from the invariant one.
                Assert.Equal(Strings.ResourceManager.GetString("Demo_Upsell", french), g.Get(() => box.txtMessage.TextValue));
                Assert.NotEqual(Strings.ResourceManager.GetString("Demo_Upsell", System.Globalization.CultureInfo.InvariantCulture), g.Get(() => box.txtMessage.TextValue));
                g.Choose(box, "mnu2");
                // Reloading the stored options has to bring back French for both the language code
                // and the UI culture.
                g.Do(() => GameOptionsStorage.Load());
                Assert.Equal(("fr", "fr-FR"), g.Get(() => (GameStatus.Instance.Options.LanguageCode, System.Globalization.CultureInfo.CurrentUICulture.Name)));
            }
            finally
            {
                // English again, whatever happened, for the tests that follow.
                choose(GameOptions.Languages.English);
            }
        }

        [Fact]
        public void MainMenuTickerMessageScrollsBackAfterItsPause()
        {
            // Statistics with a ticker text come every 9 s; a message scrolls in, stays 8 s and
            // scrolls back, moving right frame after frame (a restart only jumps back).
            LeaveLevel();
            MainMenu menu = Screen<MainMenu>();
            Text ticker = g.Get(() => menu.GetEntity<Text>("txtTickerText"));
            var xs = new System.Collections.Generic.List<float>();
            // Records the ticker's X on every frame for 25 s, long enough for the 9 s and 8 s
            // cycle described above.
            g.RunUntil(() => { xs.Add(ticker.Position.X); return false; }, 25);
            // Range(2, Count - 2) gives i from 2 to Count - 1; some three frames in a row have to
            // move right, for example X of 10, 12 and then 15.
            Assert.Contains(Enumerable.Range(2, xs.Count - 2), i => xs[i - 2] < xs[i - 1] && xs[i - 1] < xs[i]);
        }

        [Fact]
        public void SecondLocalPlayerSignedInOnTheNextCardPlaysAnOfflineMatch()
        {
            // With no pad connected: card 1 opens the sign-in, whose last row is the guest.
            LeaveLevel();
            g.Choose(Screen<MainMenu>(), "mnuProfile1");
            g.Run(0.2f);
            // Selecting the last row signs in the guest.
            g.Do(() => { Grid grid = Game.GetActiveScreen<ProfileSelectScreen>().GetEntity<Grid>("grdProfiles"); grid.SelectedRowId = grid.DataRowCount - 1; });
            // Two local humans have to be signed in.
            Assert.True(g.RunUntil(() => GameStatus.Instance.Players.Count(p => p.IsLocalHumanPlayer) == 2, 2));
            try
            {
                StartOfflineGame(GameMode.Deathmatch, 0);
                g.Run(1);
                // Both local players have to be in the match.
                Assert.Equal(2, g.Get(() => Level.AllPlayers.Count(p => p.IsLocalHumanPlayer)));
            }
            finally
            {
                LeaveLevel();
                // Signs out card 1 so later tests play with one local hero again.
                g.Choose(Screen<MainMenu>(), "mnuProfileSignOut1");
                g.Run(0.2f);
            }
        }
    }
}
