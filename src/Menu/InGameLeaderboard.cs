/*
 * Runs the pause and leaderboard screen shown over a level. Each refresh rebuilds player rows from
 * the current level's players, sorts them and binds them to one shared grid or to separate blue
 * and red team grids. Update repeats the refresh about every 0.4 seconds. The pause mode and the
 * voting state decide which menu items are shown or enabled, whether the level beneath keeps
 * updating and how much player input is blocked. Initialize must run first because every other
 * member uses the entities it looks up by name, and RefreshGrids and OnPauseModeChanged do nothing
 * while the screen is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Gnomic;
using Gnomic.UI;
using Gnomic.Entities;

using SquareHeroes.Entities;

using Res = SquareHeroes.Resources.Strings;

namespace SquareHeroes.Menu
{
	class InGameLeaderboard : MenuScreen
	{
		/// <summary>
		/// These lists are reused on every refresh and each one becomes its grid's DataSource. Row
		/// indices from a grid therefore index straight into the matching list.
		/// </summary>
		readonly List<PlayerRow> playerRows = new List<PlayerRow>(20);
		readonly List<PlayerRow> playerRowsBlue = new List<PlayerRow>(10);
		readonly List<PlayerRow> playerRowsRed = new List<PlayerRow>(10);

		/// <summary>
		/// Seconds between automatic refreshes in Update, added to totalTime to get
		/// nextRefreshTime.
		/// </summary>
		const double REFRESH_INTERVAL = 0.4;
		/// <summary>
		/// A team switch is refused when the target faction already has this many players in
		/// AllPlayers, spectators included, since that count applies no spectator filter.
		/// </summary>
		const int MAX_TEAM_SIZE = 5;

		/// <summary>
		/// Each delegate is created once and kept in a field, so every sort and column search
		/// reuses the same instance.
		/// </summary>
		readonly Comparison<PlayerRow> sortPlayersFunction = SortPlayers;
		readonly Comparison<PlayerRow> sortPlayersOnDeathsFunction = SortPlayersOnDeaths;
		readonly Predicate<GridColumn> findGnomeColumnPredicate = FindGnomeColumn;

		/// <summary>
		/// True if the game administrator - authority to kick players, change / add bots, adjust difficulty settings etc
		/// </summary>
		public bool IsGameAdmin
		{
			get
			{
				return GameStatus.Instance.IsHostOrOffline;
			}
		}

		Grid grdPlayers;
		Grid grdPlayersRed;
		Grid grdPlayersBlue;

		MenuItem mnuPlayers;
		MenuItem mnuPlayersRed;
		MenuItem mnuPlayersBlue;

		GridColumn grdColGnomes;
		GridColumn grdColGnomesRed;
		GridColumn grdColGnomesBlue;

		/// <summary>
		/// The index comes from grdPlayers alone, yet OnActivate also uses it for the header cells
		/// of both team grids.
		/// </summary>
		int columnIndexScore;

		Image bgHeaderRed;

		/// <summary>
		/// Update compares totalTime against this value, and only RefreshGrids moves it forward.
		/// </summary>
		double nextRefreshTime;

		MenuItem mnuKick;
		MenuItem mnuAddBot;
		MenuItem mnuSwitchTeams;
		MenuItem mnuContinue;
		MenuItem mnuSettings;
		MenuItem mnuChangeScenario;
		MenuItem mnuExit;
		MenuItem mnuVoteYes;
		MenuItem mnuVoteNo;

		Text txtActiveVote;
		Image imgActiveVote;
		Text txtAddBots;

		/// <summary>
		/// Set this only through the PauseMode property so that OnPauseModeChanged runs.
		/// </summary>
		PauseMode pauseMode;

		/// <summary>
		/// Holds the mode applied at the last OnActivate. It starts false, so a first activation
		/// outside team mode swaps no grids.
		/// </summary>
		bool isTeamMode;

		/// <summary>
		/// Both message box callbacks are stored once and passed to MessageBoxHelper on each exit
		/// confirmation.
		/// </summary>
		readonly Action<MessageBoxResponse> exitCallback;
		readonly Action<MessageBoxResponse> exit2Callback;

		Text txtHeading;

		/// <summary>
		/// When displayind this page at the end of the game, we can have <see cref="LevelScreen.IsPausePressed"/> toggle
		/// the leave/logout buttons visibility. This flag is used to track if we're showing the end game buttons or not.
		/// </summary>
		bool showExitButtonsAtEndLevel;

		/// <summary>
		/// The upper-cased gnome header text, cached once in Initialize.
		/// </summary>
		string gridHeaderGnomes;

		Text redTeamScoreText;
		Text blueTeamScoreText;

		public InGameLeaderboard()
		{
			exitCallback = ExitAreYouSureCallback;
			exit2Callback = ExitAreYouSureYouAreSureCallback;
		}

		public string HeadingText
		{
			set
			{
				// txtHeading is assigned in Initialize, so this setter needs Initialize to have
				// run first.
				txtHeading.TextValue = value;
			}
		}

		public PauseMode PauseMode
		{
			get
			{
				return pauseMode;
			}
			set
			{
				// Setting the same value again does not re-run OnPauseModeChanged.
				if (pauseMode != value)
				{
					pauseMode = value;
					OnPauseModeChanged();
				}
			}
		}

		/// <summary>
		/// Resolves the selection by indexing the grid's row list. In team mode the blue grid is
		/// checked first, and OnTeamGridRowSelected keeps at most one team grid selected.
		/// </summary>
		Player SelectedPlayer
		{
			get
			{
				if (isTeamMode)
				{
					if (grdPlayersBlue.SelectedRowId >= 0)
					{
						PlayerRow pr = playerRowsBlue[grdPlayersBlue.SelectedRowId];
						return pr.Player;
					}
					else if (grdPlayersRed.SelectedRowId >= 0)
					{
						PlayerRow pr = playerRowsRed[grdPlayersRed.SelectedRowId];
						return pr.Player;
					}
					else
					{
						return null;
					}
				}
				else
				{
					if (grdPlayers.SelectedRowId >= 0)
					{
						return playerRows[grdPlayers.SelectedRowId].Player;
					}
					else
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Asks the level controller to exit with a null argument, and does nothing when no level
		/// is loaded.
		/// </summary>
		void Exit()
		{
			LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
			if (level != null)
				level.LevelController.ExitLevel(null);
		}

		/// <summary>
		/// Empties the row lists so that no Player of the disposed level is still referenced. Grids
		/// bound to these lists now show no rows.
		/// </summary>
		internal void OnLevelDisposed()
		{
			playerRows.Clear();
			playerRowsBlue.Clear();
			playerRowsRed.Clear();
		}

		/// <summary>
		/// Rebuilds the rows for one grid, optionally filtered to a single faction, then restores
		/// the selection and focus and colours the visible rows.
		/// </summary>
		void RefreshGrid(Grid grid, List<PlayerRow> rows, Faction? faction)
		{
			if (SquareHeroesGame.Instance.CurrentLevel == null)
				return;

			// SelectedPlayer reads these lists, so it must be read before rows.Clear() below.
			Player selPlayer = SelectedPlayer;
			int focusedId = grid.FocusedRowId;

			rows.Clear();

			foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
			{
				// A null faction keeps every faction, which is the single-grid case.
				if (faction != null && p.Faction != faction)
					continue;

				// Spectators never get a row.
				if (p.PlayerInstanceSettings.JoinedAsSpectator)
					continue;

				rows.Add(new PlayerRow()
				{
					Player = p,
					Name = p.PlayerInstanceSettings.PlayerName,
					Score = p.Score,
					Kills = GameStatus.Instance.Scenario.Mode == GameMode.Survival ? p.AlienKills : p.PlayerKills,
					Deaths = p.PlayerDeaths,
					Ping = p.Ping,
				});
			}

			// TeamStayAlive ranks by fewest deaths, and every other mode ranks by score.
			rows.Sort(GameStatus.Instance.Scenario.Mode == GameMode.TeamStayAlive ? sortPlayersOnDeathsFunction : sortPlayersFunction);

			grid.DataSource = rows;

			// The sort can change row order, so the selection is found again by Player identity.
			// If the player is gone, FindIndex gives -1 and the selection clears.
			if (selPlayer != null)
				grid.SelectedRowId = rows.FindIndex(pr => pr.Player == selPlayer);

			// Focus is clamped to the new row count. For example, a focus of 4 with 3 rows becomes
			// 2, and with no rows it becomes -1.
			if (focusedId >= 0)
				grid.FocusedRowId = Math.Min(focusedId, rows.Count - 1);

			for (int i = 0; i < rows.Count; i++)
			{
				// Only rows the grid currently shows are coloured.
				if (grid.VisibleRowCount > i)
					grid.SetRowColour(i, rows[i].GetPlayerColour());
			}
		}

		/// <summary>
		/// Orders players by higher score, then more kills, then fewer deaths, then name. For
		/// example, with both scores at 10 and kills of 3 against 5, it returns 1 and p2 goes
		/// first.
		/// </summary>
		internal static int SortPlayers(PlayerRow p1, PlayerRow p2)
		{
			if (p1.Score > p2.Score)
				return -1;
			if (p2.Score > p1.Score)
				return 1;
			if (p1.Kills > p2.Kills)
				return -1;
			if (p2.Kills > p1.Kills)
				return 1;
			if (p1.Deaths < p2.Deaths)
				return -1;
			if (p2.Deaths < p1.Deaths)
				return 1;
			return string.Compare(p1.Name, p2.Name);
		}

		/// <summary>
		/// Orders players by fewest deaths, then more kills, then name, and ignores score
		/// completely.
		/// </summary>
		internal static int SortPlayersOnDeaths(PlayerRow p1, PlayerRow p2)
		{
			if (p1.Deaths < p2.Deaths)
				return -1;
			if (p2.Deaths < p1.Deaths)
				return 1;
			if (p1.Kills > p2.Kills)
				return -1;
			if (p2.Kills > p1.Kills)
				return 1;
			return string.Compare(p1.Name, p2.Name);
		}

		/// <summary>
		/// Matches the column bound to "Score", which is the column OnActivate hides or relabels
		/// for gnome and lives counts.
		/// </summary>
		static bool FindGnomeColumn(GridColumn col)
		{
			return col.DataMember == "Score";
		}

		void ExitAreYouSureYouAreSureCallback(MessageBoxResponse response)
		{
			if (response == MessageBoxResponse.Yes)
				Exit();
		}

		/// <summary>
		/// First exit confirmation. A host with remote players connected during InGame gets a
		/// second Yes/No box, and the level exits only on a second Yes.
		/// </summary>
		void ExitAreYouSureCallback(MessageBoxResponse response)
		{
			if (response == MessageBoxResponse.Yes)
			{
				if (Network.IsHost && GameStatus.Instance.AreAnyRemotePlayersConnected && SquareHeroesGame.Instance.CurrentLevel != null
					&& SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame)
				{
					MessageBoxHelper.Show(Res.MessageBox_ExitLevel_Title, Res.MessageBox_ExitLevelHost_Text, exit2Callback, MessageBoxButtons.YesNo);
				}
				else
				{
					Exit();
				}
			}
		}

		/// <summary>
		/// Keeps the two team grids mutually exclusive, so selecting a row in one clears the other.
		/// A deselect (row below 0) changes nothing.
		/// </summary>
		void OnTeamGridRowSelected(Grid grid, int row)
		{
			if (row >= 0)
			{
				if (grid == grdPlayersRed && grdPlayersBlue.SelectedRowId >= 0)
					grdPlayersBlue.SelectedRowId = -1;
				else if (grid == grdPlayersBlue && grdPlayersRed.SelectedRowId >= 0)
					grdPlayersRed.SelectedRowId = -1;
			}
		}

		void OnContinuePressed(MenuItem mi)
		{
			SquareHeroesGame.Instance.HidePause();
		}

		void OnSettingsPressed(MenuItem mi)
		{
			SettingsScreen settingsScreen = parentGame.GetScreen<SettingsScreen>();
			settingsScreen.Activate();
		}

		void OnChangeScenarioPressed(MenuItem mi)
		{
			EditScenarioMenu scenarioMenu = parentGame.GetScreen<EditScenarioMenu>();
			scenarioMenu.Activate();
		}

		/// <summary>
		/// Outside the tournament hub, leaving during the countdown or the game asks for
		/// confirmation first. Every other state exits immediately.
		/// </summary>
		void OnExitPressed(MenuItem mi)
		{
			LevelState levelState = SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState;

			if (!GameStatus.Instance.IsTournamentHubLevel)
			{
				if (levelState == LevelState.CountingDownToStartGame || levelState == LevelState.InGame)
				{
					MessageBoxHelper.Show(Res.MessageBox_ExitLevel_Title, Res.MessageBox_ExitLevel_Text, exitCallback, MessageBoxButtons.YesNo);
					return;
				}
			}

			Exit();
		}

		/// <summary>
		/// Players that are null, local humans or the alien king cannot be kicked, matching the
		/// enable check in Update. Network games start a kick vote and close the pause menu, while
		/// offline games kick at once.
		/// </summary>
		void OnKickPressed(MenuItem mi)
		{
			Player selPlayer = SelectedPlayer;
			if (selPlayer == null)
				return;

			if (selPlayer.IsLocalHumanPlayer || selPlayer.IsAlienKing)
				return;

			if (GameStatus.Instance.IsNetworkGame)
			{
				Voting.VoteKickPlayer(selPlayer);
				SquareHeroesGame.Instance.HidePause();
			}
			else
			{
				SquareHeroesGame.Instance.KickPlayer(selPlayer, false);
			}

			grdPlayers.SelectedRowId = -1;
			RefreshGrids();
		}

		/// <summary>
		/// Works as a toggle on the bot count, excluding the king. With zero bots it adds bots,
		/// otherwise it removes them all, by vote in network games or directly offline.
		/// </summary>
		void OnAddBotPressed(MenuItem mi)
		{
			int botsCount = SquareHeroesGame.Instance.CurrentLevel.GetBotsExcludingKingCount();
			
			if (GameStatus.Instance.IsNetworkGame)
			{
				//bots in a network game are fake players, they don't actually exist, so we can only add/remove all bots, not
				//per player
				if (botsCount == 0)
					Voting.VoteAddBots();
				else
					Voting.VoteRemoveBots();
			}
			else
			{
				if (botsCount == 0)
					SquareHeroesGame.Instance.CurrentLevel.FillEmptySlotsWithBots();
				else
					SquareHeroesGame.Instance.CurrentLevel.KickAllBots();
			}

			SquareHeroesGame.Instance.HidePause();
		}

		void OnSwitchTeamsPressed(MenuItem mi)
		{
			Player player = SelectedPlayer;
			if (player == null)
				return;

			// Selection and focus on the player's current grid are cleared before the size check,
			// so even a refused switch drops the selection.
			Grid grid = player.Faction == Faction.Red ? grdPlayersRed : grdPlayersBlue;
			grid.SelectedRowId = -1;
			grid.FocusedRowId = -1;

			// The target team is the faction after the player's own. A host applies the switch
			// through the level, and a client sends a request instead.
			Faction targetTeam = player.Faction.Next();
			int targetTeamCount = SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count(p => p.Faction == targetTeam);

			if (targetTeamCount >= MAX_TEAM_SIZE)
				return;

			if (GameStatus.Instance.IsNetworkGame)
			{
				if (Network.IsHost)
					SquareHeroesGame.Instance.CurrentLevel.OnSwitchTeamsRequested(player, targetTeam);
				else
					Network.SendRequestTeamChange(player, targetTeam);
			}
			else
			{
				player.SwitchTeamsTo(targetTeam, false);
			}

			RefreshGrids();
		}

		/// <summary>
		/// Does nothing while inactive, and only a refresh that actually runs schedules the next
		/// one REFRESH_INTERVAL later.
		/// </summary>
		void RefreshGrids()
		{
			if (!IsActivated)
				return;

			if (isTeamMode)
			{
				RefreshGrid(grdPlayersBlue, playerRowsBlue, Faction.Blue);
				RefreshGrid(grdPlayersRed, playerRowsRed, Faction.Red);
			}
			else
			{
				RefreshGrid(grdPlayers, playerRows, null);
			}

			nextRefreshTime = totalTime + REFRESH_INTERVAL;
		}

		/// <summary>
		/// Recomputes every visibility, enable flag and input block from the pause mode, team mode,
		/// tournament state and vote state.
		/// </summary>
		void OnPauseModeChanged()
		{
			if (!IsActivated)
				return;

			LevelScreen currentLevel = SquareHeroesGame.Instance.CurrentLevel;

			// Network games keep updating underneath the menu, because the menu cannot stop the
			// session. Offline, a plain pause (Paused) blocks the update.
			PassUpdate = PauseMode != PauseMode.Paused || GameStatus.Instance.IsNetworkGame;

			// The team score texts appear only on the end-level screen in team mode, and their
			// numbers are rewritten every time this runs.
			redTeamScoreText.IsVisible = isTeamMode && PauseMode == PauseMode.EndLevel;
			blueTeamScoreText.IsVisible = isTeamMode && PauseMode == PauseMode.EndLevel;

			if (PauseMode == PauseMode.EndLevel && currentLevel != null)
			{
				redTeamScoreText.ClearBuilder();
				redTeamScoreText.AppendNumber(currentLevel.LevelController.GetFactionScore(Faction.Red));

				blueTeamScoreText.ClearBuilder();
				blueTeamScoreText.AppendNumber(currentLevel.LevelController.GetFactionScore(Faction.Blue));
			}

			// When Paused this is always true. At EndLevel it is true only outside tournaments and
			// after OnPausePressedPostGame has toggled the exit buttons on.
			bool endLevelMenuEnabled = PauseMode == PauseMode.Paused || (PauseMode == PauseMode.EndLevel && !GameStatus.Instance.IsTournament && showExitButtonsAtEndLevel);
			mnuPlayers.MenuItemEnabled = isTeamMode ? false : endLevelMenuEnabled;
			mnuPlayersBlue.MenuItemEnabled = !isTeamMode ? false : endLevelMenuEnabled;
			mnuPlayersRed.MenuItemEnabled = !isTeamMode ? false : endLevelMenuEnabled;

			grdPlayers.CanSelectRows = endLevelMenuEnabled;
			grdPlayersRed.CanSelectRows = endLevelMenuEnabled;
			grdPlayersBlue.CanSelectRows = endLevelMenuEnabled;

			// Kick, add bot and switch teams only appear in the Paused mode, and Update decides
			// each frame whether they are enabled.
			mnuKick.MenuItemVisible = PauseMode == PauseMode.Paused && !GameStatus.Instance.IsTournament;

			mnuAddBot.MenuItemVisible = PauseMode == PauseMode.Paused && !GameStatus.Instance.IsTournament && !GameStatus.Instance.IsAnyStayAliveMode;
			mnuSwitchTeams.MenuItemVisible = PauseMode == PauseMode.Paused && GameStatus.Instance.IsAnyTeamMode && !GameStatus.Instance.IsTournament;

			// The label follows the same bot count test that OnAddBotPressed uses to choose
			// between adding and removing.
			txtAddBots.TextValue = (currentLevel != null && currentLevel.GetBotsExcludingKingCount() > 0) ? Res.PauseMenu_Item_RemoveBots : Res.PauseMenu_Item_AddBots;


			// While a vote the local player has not yet answered is running, the vote buttons are
			// shown and Continue and Settings are hidden.
			bool isVoteActiveAndNotVoted = Voting.IsVoteInProgress && !Voting.HasVotedInCurrentVote;

			txtActiveVote.IsVisible = isVoteActiveAndNotVoted;
			imgActiveVote.IsVisible = isVoteActiveAndNotVoted;

			mnuVoteYes.MenuItemVisible = isVoteActiveAndNotVoted;
			mnuVoteYes.MenuItemEnabled = isVoteActiveAndNotVoted;
			mnuVoteNo.MenuItemVisible = isVoteActiveAndNotVoted;
			mnuVoteNo.MenuItemEnabled = isVoteActiveAndNotVoted;

			if (isVoteActiveAndNotVoted)
				txtActiveVote.TextValue = Voting.ActiveVoteText;

			mnuContinue.MenuItemVisible = (PauseMode == PauseMode.Paused && !isVoteActiveAndNotVoted);
			mnuContinue.MenuItemEnabled = mnuContinue.MenuItemVisible;

			mnuSettings.MenuItemVisible = endLevelMenuEnabled && !isVoteActiveAndNotVoted;
			mnuSettings.MenuItemEnabled = mnuSettings.MenuItemVisible;

			// Changing the scenario is offered only in network games outside tournaments and the
			// tournament hub.
			mnuChangeScenario.MenuItemVisible = endLevelMenuEnabled && !isVoteActiveAndNotVoted && !GameStatus.Instance.IsTournament && !GameStatus.Instance.IsTournamentHubLevel && GameStatus.Instance.IsNetworkGame;
			mnuChangeScenario.MenuItemEnabled = mnuChangeScenario.MenuItemVisible;

			mnuExit.MenuItemVisible = endLevelMenuEnabled;
			mnuExit.MenuItemEnabled = mnuExit.MenuItemVisible;

			// The early return above means IsActivated is always true here. Leaderboard mode
			// re-enables human input, EndLevel blocks all input, a network pause blocks only human
			// input, and an offline pause blocks all input and pauses any countdown. OnDeactivate
			// undoes the block.
			if (currentLevel != null)
			{
				if (PauseMode == PauseMode.Leaderboard)
				{
					currentLevel.IsHumanPlayerInputDisabled = false;
				}
				else if (PauseMode == PauseMode.EndLevel)
				{
					currentLevel.IsPlayerInputDisabled = IsActivated;
				}
				else if (GameStatus.Instance.IsNetworkGame)
				{
					currentLevel.IsHumanPlayerInputDisabled = IsActivated;
				}
				else
				{
					//Should pause-menu pause human input or all player input, i.e. is this a for-show pause during offline gameplay, or is it actually a pause?
					currentLevel.IsPlayerInputDisabled = IsActivated;

					if (IsActivated)
						currentLevel.LevelController.PauseAnyCountdownTimer();
				}
			}
		}

		/// <summary>
		/// Called from both OnActivate and OnDeactivate so the level's win condition text follows
		/// this screen's active state.
		/// </summary>
		void OnActivatedChanged()
		{
			LevelScreen currentLevel = SquareHeroesGame.Instance.CurrentLevel;
			if (currentLevel != null)
				currentLevel.LevelController.UpdateScenarioWinConditionTextVisibility(IsActivated);
		}

		public override void Initialize(GnomicGame game)
		{
			base.Initialize(game);

			bgHeaderRed = GetEntity<Image>("backgroundHeaderRed");

			mnuPlayers = GetEntity<MenuItem>("mnuPlayers");
			mnuPlayersBlue = GetEntity<MenuItem>("mnuPlayersBlue");
			mnuPlayersRed = GetEntity<MenuItem>("mnuPlayersRed");

			grdPlayers = GetEntity<Grid>("grdPlayers");
			grdPlayersBlue = GetEntity<Grid>("grdPlayersBlue");
			grdPlayersRed = GetEntity<Grid>("grdPlayersRed");
			// Both team grids share one handler, which tells them apart by the grid it receives.
			grdPlayersBlue.OnSelectedRowChanged = OnTeamGridRowSelected;
			grdPlayersRed.OnSelectedRowChanged = OnTeamGridRowSelected;

			// The columns bound to "Score" in each grid are what OnActivate hides or relabels.
			grdColGnomes = grdPlayers.Settings.Columns.Find(findGnomeColumnPredicate);
			grdColGnomesBlue = grdPlayersBlue.Settings.Columns.Find(findGnomeColumnPredicate);
			grdColGnomesRed = grdPlayersRed.Settings.Columns.Find(findGnomeColumnPredicate);
			columnIndexScore = grdPlayers.Settings.Columns.IndexOf(grdColGnomes);

			mnuContinue = GetEntity<MenuItem>("mnuContinue");
			mnuContinue.OnItemExecuted = OnContinuePressed;

			mnuSettings = GetEntity<MenuItem>("mnuSettings");
			mnuSettings.OnItemExecuted = OnSettingsPressed;

			mnuChangeScenario = GetEntity<MenuItem>("mnuChangeScenario");
			mnuChangeScenario.OnItemExecuted = OnChangeScenarioPressed;

			mnuExit = GetEntity<MenuItem>("mnuExit");
			mnuExit.OnItemExecuted = OnExitPressed;

			mnuKick = GetEntity<MenuItem>("mnuKick");
			mnuKick.OnItemExecuted = OnKickPressed;

			mnuAddBot = GetEntity<MenuItem>("mnuAddBot");
			mnuAddBot.OnItemExecuted = OnAddBotPressed;

			mnuSwitchTeams = GetEntity<MenuItem>("mnuSwitchTeams");
			mnuSwitchTeams.OnItemExecuted = OnSwitchTeamsPressed;

			mnuVoteYes = GetEntity<MenuItem>("mnuVoteYes");
			mnuVoteYes.OnItemExecuted = OnVoteYesPressed;

			mnuVoteNo = GetEntity<MenuItem>("mnuVoteNo");
			mnuVoteNo.OnItemExecuted = OnVoteNoPressed;

			// Vote start and end events re-run OnPauseModeChanged, which returns early while the
			// screen is inactive.
			Voting.OnIsVoteInProgressChanged += OnIsVoteInProgressChanged;

			txtActiveVote = GetEntity<Text>("txtActiveVote");
			imgActiveVote = GetEntity<Image>("imgActiveVote");
			txtAddBots = GetEntity<Text>("txtAddBot");

			DefaultItem = mnuContinue;

			// OnPauseModeChanged later overrides PassUpdate based on the pause mode.
			PassDraw = true;
			PassUpdate = true;
			PassInput = true;

			txtHeading = GetEntity<Text>("txtHeading");

			gridHeaderGnomes = Res.WinCondition_Gnomes.ToUpper();

			redTeamScoreText = AddText("Fonts\\MenuFontBold", "0", Color.Red, new Vector2(0.1f), LevelController.TEAM_SCORE_RED_POS, false);
			blueTeamScoreText = AddText("Fonts\\MenuFontBold", "0", Color.Blue, new Vector2(0.1f), LevelController.TEAM_SCORE_BLUE_POS, false);
		}

		void OnIsVoteInProgressChanged(bool isVoteActive)
		{
			//refresh menu texts from active / inactive votes
			OnPauseModeChanged();
		}

		/// <summary>
		/// Casting either vote also closes the pause menu.
		/// </summary>
		void OnVoteYesPressed(MenuItem obj)
		{
			Voting.Vote(true);
			SquareHeroesGame.Instance.HidePause();
		}

		void OnVoteNoPressed(MenuItem obj)
		{
			Voting.Vote(false);
			SquareHeroesGame.Instance.HidePause();
		}

		protected override void OnActivate()
		{
			// The default item is chosen before base.OnActivate: Vote Yes for an unanswered vote,
			// Continue when Paused, otherwise the previous choice stays.
			if (Voting.IsVoteInProgress && !Voting.HasVotedInCurrentVote)
				DefaultItem = mnuVoteYes;
			else if (PauseMode == PauseMode.Paused)
				DefaultItem = mnuContinue;

			base.OnActivate();

			grdPlayers.SelectedRowId = -1;
			grdPlayersBlue.SelectedRowId = -1;
			grdPlayersRed.SelectedRowId = -1;

			// Grids and their menu items are swapped only when the team mode has changed since the
			// last activation.
			if (isTeamMode != GameStatus.Instance.IsAnyTeamMode)
			{
				isTeamMode = GameStatus.Instance.IsAnyTeamMode;

				bgHeaderRed.IsVisible = isTeamMode;

				if (isTeamMode)
				{
					grdPlayers.Deactivate();
					mnuPlayers.MenuItemEnabled = false;

					grdPlayersBlue.Activate();
					grdPlayersRed.Activate();
					mnuPlayersBlue.MenuItemEnabled = true;
					mnuPlayersRed.MenuItemEnabled = true;
				}
				else
				{
					grdPlayers.Activate();
					mnuPlayers.MenuItemEnabled = true;

					grdPlayersBlue.Deactivate();
					grdPlayersRed.Deactivate();
					mnuPlayersBlue.MenuItemEnabled = false;
					mnuPlayersRed.MenuItemEnabled = false;
				}
			}

			// The score column is shown in gnome modes and in StayAlive. Its header reads the
			// gnome text in gnome modes and the lives text in StayAlive.
			bool isGnomeMode = GameStatus.Instance.IsAnyGnomeMode || GameStatus.Instance.Scenario.Mode == GameMode.StayAlive;

			grdColGnomes.IsHidden = !isGnomeMode;
			grdColGnomesBlue.IsHidden = !isGnomeMode;
			grdColGnomesRed.IsHidden = !isGnomeMode;

			if (isGnomeMode)
			{
				string label = GameStatus.Instance.IsAnyGnomeMode ? gridHeaderGnomes : Res.PauseMenu_GridHeader_Lives;

				if (isTeamMode)
				{
					grdPlayersBlue.GetHeaderCell(columnIndexScore).TextValue = label;
					grdPlayersRed.GetHeaderCell(columnIndexScore).TextValue = label;
				}
				else
				{
					grdPlayers.GetHeaderCell(columnIndexScore).TextValue = label;
				}
			}

			// Runs after the grid swap and column setup so the rows bind to the grids now active.
			RefreshGrids();

			// The end-level exit buttons start hidden on every opening. This reset must come
			// before OnPauseModeChanged, which reads the flag.
			showExitButtonsAtEndLevel = false;

			txtHeading.IsVisible = !GameStatus.Instance.IsTournamentHubLevel;

			OnPauseModeChanged();
			OnActivatedChanged();

			// Whatever the game can pause, if we press pause, then clear all vibrations down
			LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
			if (level != null)
			{
				// Are we in a pre game countdown state. Pressing pause in this state needs different logic, so hide the header bar
				if (level.LevelController.LevelState < LevelState.CountingDownToStartGame)
					txtHeading.IsVisible = false;

				// All devices should stop vibrating when we hit Pause
				foreach (Player player in level.AllPlayers)
				{
					if (player.IsLocalHumanPlayer)
						player.ClearVibration();
				}
			}
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			LevelScreen currentLevel = SquareHeroesGame.Instance.CurrentLevel;

			// During CountingDownToStartGame, input stays blocked and the countdown stays paused
			// after the menu closes.
			if (currentLevel != null && currentLevel.LevelController.LevelState != LevelState.CountingDownToStartGame)
			{
				SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled = false;
				currentLevel.LevelController.ResumeAnyCountdownTimer();
			}

			OnActivatedChanged();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			// Periodic refresh, which keeps scores and pings current while the screen is open.
			if (totalTime > nextRefreshTime)
				RefreshGrids();

			if (SquareHeroesGame.Instance.CurrentLevel != null)
			{
				Player selectedPlayer = SelectedPlayer;
				// Enable rules mirror the refusals in the handlers. Kick needs a selected player
				// who is neither a local human nor the king and no running vote. Switch teams
				// needs a local human or bot during InGame. Add bot needs no vote and a state
				// before PostGame.
				mnuKick.MenuItemEnabled = mnuKick.MenuItemVisible && !Voting.IsVoteInProgress && selectedPlayer != null && !selectedPlayer.IsLocalHumanPlayer && !selectedPlayer.IsAlienKing;
				mnuSwitchTeams.MenuItemEnabled = mnuSwitchTeams.MenuItemVisible && selectedPlayer != null && (selectedPlayer.IsLocalHumanPlayer || selectedPlayer.IsBot)
					&& SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame;
				// Adding or removing bots is allowed only before the PostGame state and
				// while no vote is running.
				mnuAddBot.MenuItemEnabled = mnuAddBot.MenuItemVisible && !Voting.IsVoteInProgress && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState < LevelState.PostGame;
			}
			else
			{
				// With no level loaded, mnuAddBot is left as it was.
				mnuKick.MenuItemEnabled = false;
				mnuSwitchTeams.MenuItemEnabled = false;
			}
		}

		internal void OnPausePressedPostGame()
		{
			// Each pause press on the end-level screen flips the exit buttons, and
			// OnPauseModeChanged then recomputes the affected items.
			showExitButtonsAtEndLevel = !showExitButtonsAtEndLevel;
			OnPauseModeChanged();
		}

		public void HideHeading()
		{
			// OnActivate sets the heading's visibility again, so this lasts only until the next
			// activation.
			txtHeading.IsVisible = false;
		}
	}
}
