/*
 * Drives the game's main menu screen: it wires the menu items to their handlers, keeps the four
 * gamer-card slots in step with the players in GameStatus, and polls a server for statistics that
 * feed an online counter, a scrolling ticker, a chat notification and a bonus-hour countdown.
 * Initialize must run first, because it looks up every UI entity by name and stores it in fields
 * that the later handlers and Update use without null checks. Sign-in and sign-out events refresh
 * the cards and the enabled state of the play buttons. Update advances the poll timer, the ticker
 * state machine, the countdown and the chat-icon bounce each frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Gnomic;
using Gnomic.Entities;
using Gnomic.Inputs;
using Gnomic.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

using SquareHeroes.Profile;

namespace SquareHeroes.Menu
{
	// The main entry point to the game.
	public class MainMenu : MenuScreen
	{

		// ============
		// = Internal =
		// ============
		
		readonly GamerCard[] gamerCards = new GamerCard[4];
		/// <summary>
		/// Parallel to gamerCards: index i holds slot i's card, its profile item and its sign-out
		/// item.
		/// </summary>
		readonly MenuItem[] gamerCardMenuItems = new MenuItem[4];
		readonly MenuItem[] signOutMenuItems = new MenuItem[4];

		/// <summary>
		/// Both the stat values and their labels, so HideStats can hide the whole block in one
		/// loop.
		/// </summary>
		List<Text> txtStatsAll = new List<Text>();

		/// <summary>
		/// The newly signed-in gamer is matched to a player by gamertag, and only the card showing
		/// that player's profile flashes its controller icon.
		/// </summary>
		internal void OnGamerSignedIn(SignedInGamer gamer)
		{
			UpdateGamerCards();
			UpdateButtonsEnabledStatus();
			
			PlayerInstanceSettings playerInstance = GameStatus.Instance.GetPlayerByName(gamer.Gamertag);
			if(playerInstance != null && playerInstance.Profile != null)
			{
				// The profile argument is ignored by ShowStatsForPofile, which always hides the
				// stats and shows the upsell text.
				ShowStatsForPofile(playerInstance.Profile);
				foreach(GamerCard gc in gamerCards)
				{
					if(gc.CurrentProfile == playerInstance.Profile)
					{
						gc.FlashControllerIcon();
					}
				}
				
			}
		}
		
		internal void OnGamerSignedOut(SignedInGamer gamer)
		{
			UpdateGamerCards();
			UpdateButtonsEnabledStatus();
			
			// Passing null does not change the result here, because ShowStatsForPofile ignores its
			// argument.
			ShowStatsForPofile(null);
		}
		
		private void UpdateButtonsEnabledStatus()
		{
			// Play needs exactly one local player, so with two signed in it is disabled while the
			// other two stay enabled.
			GetEntity<MenuItem>("mnuPlay").MenuItemEnabled = GameStatus.Instance.Players.Count == 1;
			// Create Game also opens when only a hidden gamer is signed in, which Find Games does
			// not allow.
			GetEntity<MenuItem>("mnuCreateGame").MenuItemEnabled = GameStatus.Instance.Players.Count > 0 || SquareHeroesGame.Instance.IsHiddenGamerSignedIn;
			GetEntity<MenuItem>("mnuFindGames").MenuItemEnabled = GameStatus.Instance.Players.Count > 0;
		}
		
		/// <summary>
		/// Starting far in the past lets the first reported chat message count as new and bounce
		/// the icon.
		/// </summary>
		internal double lastChatMsgTime = -600;

		bool isFirstFocus = true;

		// ==============
		// = GameScreen =
		// ==============
		
        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

			btnTournamentText = GetEntity<Text>("btnTournamentText");
            GetEntity<MenuItem>("mnuPlay").OnItemExecuted = OnTournamentClicked;
            
            GetEntity<MenuItem>("mnuCreateGame").OnItemExecuted     = OnCreateGameClicked;
            GetEntity<MenuItem>("mnuFindGames").OnItemExecuted      = OnFindGamesClicked;
			GetEntity<MenuItem>("mnuSettings").OnItemExecuted      	= OnSettingsClicked;
			GetEntity<MenuItem>("mnuExit").OnItemExecuted		   	= OnExitClicked;
			GetEntity<MenuItem>("mnuChat").OnItemExecuted      		= OnChatClicked;
			GetEntity<MenuItem>("mnuLeaderboard").OnItemExecuted     = (MenuItem mni) =>
			{
				parentGame.GetScreen<GlobalRankingScreen>().Activate();
			};

			
			// The entity names carry the slot index, so mnuProfile2, mnuProfileSignOut2 and
			// grpProfile2 all belong to slot 2.
			for(int i = 0; i < 4; i++)
			{
				MenuItem mi = GetEntity<MenuItem>(String.Format("mnuProfile{0}", i));
				mi.OnItemExecuted = OnProfileClicked;
				gamerCardMenuItems[i] = mi;
				
				MenuItem soi = GetEntity<MenuItem>(String.Format("mnuProfileSignOut{0}", i));
				soi.OnItemExecuted = OnProfileSignOutClicked;
				// The slot index is stored in Tag so OnProfileSignOutClicked can find the card
				// without searching.
				soi.Tag = i;
				signOutMenuItems[i] = soi;
				
				GamerCard gc = GetEntity<GamerCard>(String.Format("grpProfile{0}", i));
				gamerCards[i] = gc;
			}
			
			
			txtInfo = GetEntity<Text>("txtInfo");
			
			txtStatsName = GetEntity<Text>("txtPlayerName");
			txtStatsWins = GetEntity<Text>("txtStatVal0");
			txtStatsTournament = GetEntity<Text>("txtStatVal1");
			txtStatsLevel = GetEntity<Text>("txtStatVal2");
			txtStatsAchievements = GetEntity<Text>("txtStatVal3");
			txtStatsWeapons = GetEntity<Text>("txtStatVal4");
			txtStatsKDRatio = GetEntity<Text>("txtStatVal5");
			
			txtStatsAll.Add(txtStatsName);
			txtStatsAll.Add(txtStatsWins);
			txtStatsAll.Add(txtStatsTournament);
			txtStatsAll.Add(txtStatsLevel);
			txtStatsAll.Add(txtStatsAchievements);
			txtStatsAll.Add(txtStatsWeapons);
			txtStatsAll.Add(txtStatsKDRatio);
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel0"));
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel1"));
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel2"));
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel3"));
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel4"));
			txtStatsAll.Add(GetEntity<Text>("txtStatLabel5"));
			
			// Runs after txtStatsAll is filled, otherwise nothing would be hidden.
			HideStats();
			
			txtGamersOnline = GetEntity<Text>("txtGamersOnlineVal");
			txtGamersOnlineLabel = GetEntity<Text>("txtGamersOnlineLabel");
			txtGamersOnline.TextValue = "";
			txtInternetGames = GetEntity<Text>("txtInternetGamesVal");
			txtInternetGamesLabel = GetEntity<Text>("txtInternetGamesLabel");
			txtInternetGames.TextValue = "";
			
			txtNotConnected = GetEntity<Text>("txtNotConnectedLabel");
			
			btnChat = GetEntity<ImageButton>("btnChat");
			imgChatIcon = GetEntity<Image>("imgChatIcon");
			
			btnLeaderboard = GetEntity<ImageButton>("btnLeaderboard");
			imgLeaderboardIcon = GetEntity<Image>("imgLeaderboardIcon");
			
			txtBonusHourLabel = GetEntity<Text>("txtBonusHourLabel");
			txtBonusHourVal = GetEntity<Text>("txtBonusHourVal");
			
			txtBonusHourLabel.IsVisible = false;
			txtBonusHourVal.IsVisible = false;
			
			// The icon's resting position, captured before any bounce, so the bounce in Update
			// always offsets from this base.
			btnChatPos = imgChatIcon.Settings.Position;
			
			// Called only after txtNotConnected and every label, button and icon it touches have
			// been assigned.
			SetServerStatsLabelsIsVisible(false);
			
			txtTickerText = GetEntity<Text>("txtTickerText");
			txtTickerText.TextValue = "";
			tickerTextInitalPos = txtTickerText.Position;
			// The animator is created with TICKER_TEXT_SCROLL_DURATION, and its completion
			// callback drives the ticker state machine.
			tickertextAnimator = new UIEntityAnimator(txtTickerText, new Vector2(-1.13f, 0), Vector2.One, TICKER_TEXT_SCROLL_DURATION, true, true);
			tickertextAnimator.OnAnimComplete = OnTickerTextAnimComplete;
			

			// Network events are routed through these callbacks, so server statistics arrive
			// asynchronously in OnServerStatisticsGot.
			NetworkSession.SetChatMessageCallback(parentGame.GetScreen<ChatScreen>().OnChatMessageReceived);
			NetworkSession.SetGetServerStatisticsCallback(OnServerStatisticsGot);
			NetworkSession.SetOnServerConnectionChangedCallback(OnServerConnectionChanged);
			
			Version v = Assembly.GetEntryAssembly().GetName().Version;
			GetEntity<Text>("txtVersionVal").TextValue = String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
			
			// Sets the initial enabled state before any sign-in event has fired.
			UpdateButtonsEnabledStatus();
			
			DefaultItem = gamerCardMenuItems[0];
			
			// Menu music starts once the splash screen deactivates. If it fails to play, the error
			// box appears only once, because the flag is kept in Options.
			parentGame.GetScreen<SplashScreen>().OnDeactivated = (GameScreen gs) =>
			{
				bool playingMusic = parentGame.Audio.PlaySong("menu");
				
				if(!playingMusic && !GameStatus.Instance.Options.HasNotifiedOfMusicError)
				{
					GameStatus.Instance.Options.HasNotifiedOfMusicError = true;
			        MessageBoxHelper.Show(
						SquareHeroes.Resources.Strings.MessageBox_MusicError_Title, 
						SquareHeroes.Resources.Strings.MessageBox_MusicError_Text
					);
				}
			};
            SquareHeroes.Network.Init(game as SquareHeroesGame);
        }
        
		/// <summary>
		/// Exits only on the Exit response. Cancel or any other response leaves the menu open.
		/// </summary>
		static void ExitMessageBoxCallback(MessageBoxResponse response)
		{
			if(response == MessageBoxResponse.Exit)
			{
				SquareHeroesGame.Instance.ExitGame();
			}
		}

		void OnExitClicked(MenuItem obj)
		{
			MessageBoxHelper.Show<ExitGameDemo>(SquareHeroes.Resources.Strings.MessageBox_ExitGame_Title, SquareHeroes.Resources.Strings.Demo_Upsell, ExitMessageBoxCallback, MessageBoxButtons.ExitCancel);
		}
		
		void OnChatClicked(MenuItem obj)
		{
			parentGame.GetScreen<ChatScreen>().Activate();
		}
		
		/// <summary>
		/// On every focus the cards and stats are refreshed and any network session is left. Only
		/// the first focus opens the sign-in guide, and later focuses rescan the PC gamepads
		/// instead.
		/// </summary>
		protected override void OnFocus()
		{
			base.OnFocus();
			UpdateGamerCards();
			ShowStatsForPofile(showingStatsForProfile);
			SquareHeroes.Network.LeaveAnyNetworkSession();
			
			
			if(isFirstFocus)
			{
				isFirstFocus = false;
				Guide.ShowSignIn(1, true);
			}
			else
			{
				PCGamepadManager.RefreshPads();
			}
		}
		
		
		
		/// <summary>
		/// Only local human players are kept. The remaining players fill the slots in list order,
		/// so slot i shows Players[i].
		/// </summary>
		void UpdateGamerCards()
		{
			
			// Remove controlllers that are not signed in
			// There should be no AI controlled players at this point
		    GameStatus.Instance.Players.RemoveAll((PlayerInstanceSettings p) =>
				{
					return !p.IsLocalHumanPlayer;
				});
			
			
			// Refresh displayed controller cards
			bool menuItemEnabled = true;
			// Sign-in through an empty slot is only offered to the first two slots.
			int maxPlayers = 2;
			for(int i = 0; i < 4; i++)
			{
				bool occupied = i < GameStatus.Instance.Players.Count;
				PlayerProfile profile = !occupied ? null : GameStatus.Instance.Players[i].Profile;
				
				signOutMenuItems[i].MenuItemEnabled = occupied;
				// A slot is enabled if it is occupied, or if the slot before it is occupied and i
				// < 2. With one player, slot 0 is occupied and slot 1 is enabled because slot 0 is
				// occupied and 1 < 2, while slots 2 and 3 are disabled. With no players only slot
				// 0 is enabled, because the starting value is true.
				gamerCardMenuItems[i].MenuItemEnabled = occupied || (menuItemEnabled && i < maxPlayers);
				
				gamerCards[i].CurrentProfile = profile;
				
				// Carries this slot's occupancy forward to decide the next slot.
				menuItemEnabled = occupied;
			}
		}

		/// <summary>
		/// When no gamer is signed in, this opens the sign-in guide and returns false so the caller
		/// drops the action, and the user must choose the item again after signing in.
		/// </summary>
		bool EnsureAGamerIsSignedIn()
		{
			if(SignedInGamer.SignedInGamers.Count == 0)
			{
				// No gamer is signed in at all right now.
				Guide.ShowSignIn(1, false);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Only warns: the caller goes on to open its screen whether or not anyone is online.
		/// </summary>
		void WarnIfNoOneSignedInToLive()
		{
			bool anySignedInToLive = SignedInGamer.IsAnyGamerSignedInToLive;
			if(!anySignedInToLive)
			{
				//At least one signed in gamer must be signed in to Live.
				SquareHeroesGame.Instance.Notify(SquareHeroes.Resources.Strings.Notification_NotSignedInOnline);
			}
		}
		
		/// <summary>
		/// Resets all tournament progress before loading the hub, so each tournament starts from
		/// level 0 with no previous result and no saved spawn position.
		/// </summary>
		void OnTournamentClicked(MenuItem mi)
		{
			if(EnsureAGamerIsSignedIn())
			{
				GameStatus.Instance.IsTournament = true;
				GameStatus.Instance.TournamentLevelId = 0;
				GameStatus.Instance.TournamentLastResult = TournamentLevelResult.None;
				GameStatus.Instance.TournamentHubSpawnPos = null;
				SquareHeroesGame.Instance.ClearConsole();
				SquareHeroesGame.Instance.LoadTournamentHub();
			}
		}

		void OnCreateGameClicked(MenuItem mi)
		{
			if(EnsureAGamerIsSignedIn())
			{
				GameStatus.Instance.IsTournament = false;
				WarnIfNoOneSignedInToLive();
				CreateGameMenu cgm = parentGame.GetScreen<CreateGameMenu>();
				cgm.Activate();
			}
		}

		void OnFindGamesClicked(MenuItem mi)
		{
			if(EnsureAGamerIsSignedIn())
			{
				GameStatus.Instance.IsTournament = false;
				WarnIfNoOneSignedInToLive();
				FindNetworkGamesMenu fngm = parentGame.GetScreen<FindNetworkGamesMenu>();
				fngm.Activate();
			}
		}

		void OnSettingsClicked(MenuItem mi)
		{
			SettingsScreen ss = parentGame.GetScreen<SettingsScreen>();
			ss.Activate();


		}
		
		/// <summary>
		/// Seconds between server statistic polls in Update.
		/// </summary>
		const float GET_SERVER_STATISTICS_INTERVAL = 9f;
		
		void OnProfileClicked(MenuItem mi)
		{
			// The item's entity is assumed to be a GamerCard, which holds for the mnuProfile items
			// wired in Initialize.
			GamerCard card = (GamerCard)mi.ItemEntity;
			if(card.IsPopulated)
			{
				ProfileEditScreen pes = parentGame.GetScreen<ProfileEditScreen>();
				pes.CurrentProfile = card.CurrentProfile;
				pes.Activate();
			}
			else
			{
				// Player 1 signin not yet done
				Guide.ShowSignIn(1, false);
			}
		}
		
		void OnProfileSignOutClicked(MenuItem mi)
		{
			// Tag holds the slot index set in Initialize.
			GamerCard card = gamerCards[(int)mi.Tag];
			
			if(card.CurrentProfile != null)
			{
					
				// Sign gamer out
				bool signedOutOfLive = false;
				// When a signed-in gamer owns the card's gamertag, the player is signed out
				// through the guide and the list is not changed here.
				foreach(SignedInGamer sg in SignedInGamer.SignedInGamers)
				{
					if(sg.Gamertag == card.CurrentProfile.GamerTag)
					{
						Guide.SignOut(sg);
						signedOutOfLive = true;
						break;
					}
				}
				
				// With no matching signed-in gamer there is no sign-out event, so the player is
				// removed from the list and the cards are refreshed directly.
				if(!signedOutOfLive)
				{
					// Remove the player that has no signed in gamer
					PlayerInstanceSettings pis = GameStatus.Instance.GetPlayerByProfile(card.CurrentProfile);
					if(pis != null)
					{
						GameStatus.Instance.Players.Remove(pis);
						UpdateGamerCards();
					}
				}
			}
		}
		
		/// <summary>
		/// Toggles the online stats, chat and leaderboard widgets together with the "not connected"
		/// label, and turns the chat and leaderboard menu items on or off with them.
		/// </summary>
		void SetServerStatsLabelsIsVisible(bool isConnected)
		{
			txtNotConnected.IsVisible = !isConnected;
			txtGamersOnline.IsVisible = isConnected;
			txtInternetGames.IsVisible = isConnected;
			txtGamersOnlineLabel.IsVisible = isConnected;
			txtInternetGamesLabel.IsVisible = isConnected;
			btnChat.IsVisible = isConnected;
			btnLeaderboard.IsVisible = isConnected;
			imgChatIcon.IsVisible = isConnected;
			imgLeaderboardIcon.IsVisible = isConnected;

			GetEntity<MenuItem>("mnuChat").MenuItemEnabled = isConnected;
			GetEntity<MenuItem>("mnuLeaderboard").MenuItemEnabled = isConnected;
		}
		
		void OnServerConnectionChanged(bool isConnected)
		{
			if(IsActivated)
			{
				// The counters are blanked so stale numbers are not shown until the next poll
				// arrives.
				if(isConnected && txtNotConnected.IsVisible)
				{
					SetServerStatsLabelsIsVisible(true);
					txtGamersOnline.TextValue = "";
					txtInternetGames.TextValue = "";
				}
				// Setting the timer 2 seconds below the interval makes Update poll about 2 seconds
				// later instead of waiting a full interval.
				timeSinceUpdatedServerStatistics = GET_SERVER_STATISTICS_INTERVAL - 2;
			}
		}
		
		/// <summary>
		/// When a reverse scroll finishes, the ticker returns to Stopped with its delay reset,
		/// ready for the next text. When a forward scroll finishes, the ticker pauses.
		/// </summary>
		void OnTickerTextAnimComplete(UIEntityAnimator animator)
		{
			if(tickerReverseAnimationStarted)
			{
				tickerTextState = TickerTextState.Stopped;
				tickerTextDelay = 0;
				tickerReverseAnimationStarted = false;
				return;
			}

			tickerTextState = TickerTextState.Paused;
			tickerTextPauseDelay = 0;
		}
		
		/// <summary>
		/// Cycles through tickerTexts with wrap-around: with three texts the index runs 0, 1, 2, 0.
		/// The text is moved back to its start position before the forward scroll.
		/// </summary>
		void NextTickerText()
		{
			tickerTextIndex ++;
			if(tickerTextIndex >= tickerTexts.Length)
			{
				tickerTextIndex = 0;
			}
			txtTickerText.Position = tickerTextInitalPos;
			txtTickerText.TextValue = tickerTexts[tickerTextIndex];
			tickertextAnimator.StartAnimation(true);
			tickerTextState = TickerTextState.Playing;
		}
		
		/// <summary>
		/// Runs when a statistics request completes. It updates the counters, replaces the ticker
		/// texts, bounces the chat icon for a newer message and sets or clears the bonus-hour
		/// countdown.
		/// </summary>
		void OnServerStatisticsGot(int gamersCount, int gamesCount, string tickerText, float chatMsgAgeInSeconds, int secondsUntilNextBonusHour)
		{
			txtGamersOnline.TextValue = gamersCount.ToString();
			txtInternetGames.TextValue = gamesCount.ToString();
			
			if(!String.IsNullOrEmpty(tickerText))
			{
				// The ticker arrives as one '|'-separated string. Known keys are replaced by
				// localized strings, and any other part is shown literally.
				tickerTexts = tickerText.Split(new char[]{'|'});
				for(int i = 0; i < tickerTexts.Length; i++)
				{
					string str = tickerTexts[i];
					
					switch (str) {
					case "TickerText_BonusHour":
						tickerTexts[i] = SquareHeroes.Resources.Strings.TickerText_BonusHour;
						break;
					case "TickerText_Steam":
						tickerTexts[i] = SquareHeroes.Resources.Strings.TickerText_Steam;
						break;
					case "TickerText_Welcome":
						tickerTexts[i] = SquareHeroes.Resources.Strings.TickerText_Welcome;
						break;
					default:
						break;
					}
				}
				
				// Only the first texts start the ticker; later ones are taken up by its own cycle.
				if(tickerTextIndex < 0)
					NextTickerText();
			}
			
			// float.MaxValue is treated as "no chat message".
			if(chatMsgAgeInSeconds != float.MaxValue)
			{
				// Converts the message's age into this screen's clock. With TotalTime 100 and an
				// age of 5, the message time is 95. A later poll at 109 reporting an age of 14
				// also gives 95, which is not more than 95.1, so there is no second bounce. The
				// 0.1 margin absorbs timing jitter between polls.
				double lastChatMsgTimeReal = TotalTime - chatMsgAgeInSeconds;
				
				if(lastChatMsgTimeReal > this.lastChatMsgTime + 0.1)
				{
					this.lastChatMsgTime = lastChatMsgTimeReal;
					BounceChatIcon();
				}
			}
			
			
			// A negative value hides the countdown and clears it to null, which stops Update from
			// ticking it.
			if(secondsUntilNextBonusHour < 0)
			{
				this.bonusHourSecondsRemaining = null;
				this.txtBonusHourLabel.IsVisible = false;
				this.txtBonusHourVal.IsVisible = false;
			}
			else
			{
				this.txtBonusHourLabel.IsVisible = true;
				this.txtBonusHourVal.IsVisible = true;
				
				this.bonusHourSecondsRemaining = secondsUntilNextBonusHour;
				
				// A dt of 0 redraws the counter from the new value without counting any time down.
				UpdateBonusHourCounter(0);
			}
			
		}

		Text btnTournamentText;
		Text txtInfo;
		Text txtStatsName, txtStatsWins, txtStatsTournament, txtStatsLevel, txtStatsAchievements, txtStatsWeapons, txtStatsKDRatio;
		Text txtGamersOnline, txtInternetGames, txtNotConnected, txtGamersOnlineLabel, txtInternetGamesLabel, txtTickerText;
		Text txtBonusHourLabel, txtBonusHourVal;
		/// <summary>
		/// Null means there is no bonus hour to show, and any value of zero or less means the bonus
		/// is running now.
		/// </summary>
		double? bonusHourSecondsRemaining = null;
		ImageButton btnChat, btnLeaderboard;
		Image imgChatIcon, imgLeaderboardIcon;
		
		Vector2 btnChatPos;
		/// <summary>
		/// Runs from 1 down to 0 over about one second of frames while the chat icon bounces.
		/// </summary>
		float   btnChatBouncePropn = 0;
		
		PlayerProfile showingStatsForProfile = null;
		
		/// <summary>
		/// Starts above the interval so the first Update polls the server at once.
		/// </summary>
		float timeSinceUpdatedServerStatistics = 999;
		Vector2 tickerTextInitalPos;
		string[] tickerTexts = null;
		/// <summary>
		/// -1 means no ticker text has been shown yet.
		/// </summary>
		int tickerTextIndex = -1;
		UIEntityAnimator tickertextAnimator;
		
		const float TICKER_TEXT_SCROLL_DURATION = 4f;
		const float TICKER_TEXT_DELAY = 6f;
		const float TICKER_TEXT_PAUSE_DELAY = 8f;
		
		
		float tickerTextDelay = 0;
		float tickerTextPauseDelay = 0;

		bool tickerReverseAnimationStarted = false;
		
		enum TickerTextState { Playing, Paused, Stopped }
		
		TickerTextState tickerTextState = TickerTextState.Stopped;
		
		void HideStats()
		{
			foreach(Text text in txtStatsAll)
			{
				text.IsVisible = false;
			}
		}

		/// <summary>
		/// Always clears the stats and shows the upsell text in txtInfo, whatever profile is
		/// passed.
		/// </summary>
		void ShowStatsForPofile(PlayerProfile profile)
		{
			showingStatsForProfile = null;
			HideStats();
			txtInfo.IsVisible = true;
			txtInfo.TextValue = SquareHeroes.Resources.Strings.Demo_Upsell;
		}
		
		/// <summary>
		/// Resets the poll timer, then either requests statistics asynchronously or switches the
		/// panel to "not connected".
		/// </summary>
		public void UpdateServerStats()
		{
			timeSinceUpdatedServerStatistics = 0;
			if(NetworkSession.IsConnectedToServer)
			{
				if(txtNotConnected.IsVisible)
				{
					SetServerStatsLabelsIsVisible(true);
					txtGamersOnline.TextValue = "";
					txtInternetGames.TextValue = "";
				}
				NetworkSession.GetServerStatisticsAsync();
			}
			else
			{
				SetServerStatsLabelsIsVisible(false);
			}
		}
		
		/// <summary>
		/// With 3725 seconds left the counter reads hours 1, minutes 2, seconds 5. At zero or below
		/// it shows the bonus-now text instead.
		/// </summary>
		void UpdateBonusHourCounter(float dt)
		{
			if(bonusHourSecondsRemaining <= 0 && bonusHourSecondsRemaining != null)
			{
				txtBonusHourVal.TextValue = SquareHeroes.Resources.Strings.MainMenu_BonusNow;
				// Visible only while the whole number of half-seconds is even, so the text blinks
				// every half second.
				txtBonusHourVal.IsVisible = (long)(TotalTime * 2) % 2 == 0;

			}
			else
			{
				this.bonusHourSecondsRemaining = this.bonusHourSecondsRemaining - dt;
				
				int totalSeconds = (int)this.bonusHourSecondsRemaining;
				
				int hours = totalSeconds / 3600;
				
				totalSeconds -= hours * (60 * 60);
				
				int minutes = totalSeconds / 60;
				
				totalSeconds -= minutes * 60;
				
				txtBonusHourVal.ClearBuilder();
				txtBonusHourVal.AppendNumber(hours, 2);
				txtBonusHourVal.Append(':');
				
				txtBonusHourVal.AppendNumber(minutes, 2);
				txtBonusHourVal.Append(':');
				txtBonusHourVal.AppendNumber(totalSeconds, 2);
				
				
			}
		}
		
		/// <summary>
		/// Arms the bounce animation that Update plays out, and plays the notification sound.
		/// </summary>
		void BounceChatIcon()
		{
			btnChatBouncePropn = 1f;
			parentGame.Audio.Play("ChatNotification");
		}
		
		public override void SetSelectedItem(int itemId, MenuInputs direction = default(MenuInputs), bool silently = false)
		{
			base.SetSelectedItem(itemId, direction, silently);
			// When the newly selected item is one of the gamer-card items, the stats area is
			// refreshed for that slot's profile.
			if(SelectedId >= 0)
			{
				MenuItem selItem = Items[SelectedId];
				
				int gci = Array.FindIndex<MenuItem>(gamerCardMenuItems, (MenuItem itm) => itm == selItem);
				if(gci >= 0)
				{
					PlayerProfile profile = gamerCards[gci].CurrentProfile;
					ShowStatsForPofile(profile);
				}
				
			}
			
		}

        public override void Update(float dt)
        {
            base.Update(dt);
			
			// Pressing A on a gamepad that no player is using yet, while the guide is closed,
			// opens sign-in. The keyboard and mouse are excluded.
			if(Guide.IsVisible == false && Input.ButtonJustDownMapped(MappedButtons.A) && 
				Input.LastNormalisedInputDevice != InputDevice.KeyboardPlusMouse && 
				!GameStatus.Instance.IsInputDeviceInUse(Input.LastNormalisedInputDevice))
			{
				Guide.ShowSignIn(1, false);
			}
			
			// The countdown only runs down while connected, so time spent offline is not
			// subtracted.
			if(NetworkSession.IsConnectedToServer && bonusHourSecondsRemaining != null)
			{
				UpdateBonusHourCounter(dt);
			}
			
			this.timeSinceUpdatedServerStatistics += dt;
			if(timeSinceUpdatedServerStatistics > GET_SERVER_STATISTICS_INTERVAL)
			{
				UpdateServerStats();
			}
			
			// Ticker cycle: Stopped waits TICKER_TEXT_DELAY and then scrolls the next text in.
			// Paused waits TICKER_TEXT_PAUSE_DELAY and then scrolls it back out. Each finished
			// animation moves the state on in OnTickerTextAnimComplete.
			if(tickerTexts != null && tickerTexts.Length > 0)
			{
				switch(tickerTextState)
				{
					case TickerTextState.Paused:
						tickerTextPauseDelay += dt;
						if(tickerTextPauseDelay > TICKER_TEXT_PAUSE_DELAY)
						{
							tickertextAnimator.StartAnimation(false);
							tickerReverseAnimationStarted = true;
							tickerTextState = TickerTextState.Playing;
						}
						break;
					case TickerTextState.Stopped:
						tickerTextDelay += dt;
						if(tickerTextDelay > TICKER_TEXT_DELAY)
						{
							NextTickerText();
						}
						break;
				}
				
			}
			
			if(btnChatBouncePropn > 0)
			{
				btnChatBouncePropn -= dt;
				// Lifts the icon by up to 0.015 screen units. The absolute cosine over 12 radians
				// gives several hops that shrink as the proportion falls to zero.
				imgChatIcon.SetPositionFromScreenCoords(btnChatPos + new Vector2(0, -btnChatBouncePropn * 0.015f * Math.Abs((float)Math.Cos((1 - btnChatBouncePropn) * 12))));
			}
        }
		
    }
}
