/*
 * Runs one level's lifecycle as a LevelState that moves from WaitingForPlayers through
 * CountingDownToStartGame and InGame to PostGame. Along the way it spawns players at faction
 * markers, keeps team scores, picks winners for each game mode and hands off to the next scenario
 * or the menu. Initialize builds the spawn lists, terrain physics, pooled entities, on-screen
 * texts and a queued OnLevelStarted event, and Update then drains the timed-event queue every
 * frame. Loadout screens closing, network messages and kill or score callbacks push the state
 * forward. The host or offline instance decides when a match starts and ends and broadcasts it,
 * while clients apply what they receive, shifted by the host latency. Pooled entities go back to
 * their caches through Deactivated handlers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Gnomic;
using Gnomic.Audio;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Inputs;
using Gnomic.IO;
using Gnomic.Physics;
using Gnomic.Util;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
using SquareHeroes.Audio;
using Gnomic.UI;
using SquareHeroes.Resources;
using FarseerPhysics.Dynamics;

namespace SquareHeroes.Entities
{	
	public class LevelController : Entity
    {	
		/// <summary>
		/// Positions handed to AddText for the red and blue team score texts in Initialize. Red
		/// sits on the negative-x side and blue on the positive-x side, both at the same height.
		/// </summary>
		public static readonly Vector2 TEAM_SCORE_RED_POS = new Vector2(-0.53f, -0.48f);
        public static readonly Vector2 TEAM_SCORE_BLUE_POS = new Vector2(0.43f, -0.48f);

		#region FactionSpawns

		/// <summary>
		/// Holds the PlayerSpawn markers of one faction, which Initialize fills, and picks
		/// positions from them. _lastSpawnId survives between calls, so successive calls to
		/// GetNextSpawnPos rotate through the markers instead of restarting.
		/// </summary>
		private class FactionSpawns
        {
            private readonly List<LevelMarker> _playerSpawns = new List<LevelMarker>();
            /// <summary>
            /// -1 means no marker has been chosen yet. GetNextSpawnPos seeds it with a random index
            /// on its first call.
            /// </summary>
            private int _lastSpawnId = -1;
            /// <summary>
            /// Used only to ask whether an active player stands near a candidate spawn position.
            /// </summary>
            private readonly LevelScreen _levelScreen;

            internal FactionSpawns(LevelScreen screen)
            {
                _levelScreen = screen;
            }

            internal List<LevelMarker> PlayerSpawns
            {
                get
                {
                    return _playerSpawns;
                }
            }

			/// <summary>
			/// Round-robin with a crowding check. With 3 markers and the seed at 1, the candidates
			/// are indices 2, 0, 1 and then 2 again. The loop runs while spawnsCount &lt;= Count,
			/// so it tries Count + 1 candidates, one of them twice, before giving up.
			/// </summary>
			internal Vector2 GetNextSpawnPos()
            {

                // A faction with no markers (for example Faction.None on most maps) spawns at the
                // origin.
                if (_playerSpawns.Count == 0)
                {
                    return Vector2.Zero;
                }

                // On the first time, get a random spawn to kick it off because 
                // we don't have any player spawns yet.
                if (_lastSpawnId == -1)
                {
                    // The index is incremented before it is read, so the seeded index itself is
                    // not the first one used. A seed of 1 yields marker 2 first.
                    _lastSpawnId = Rand.Next(_playerSpawns.Count);
                }

                // Cycle through the factions' spawns until we find a spawn that isn't too
                // close to a some active player.
                int spawnsCount = 0;
                Vector2 spawnPos;
                do
                {
                    _lastSpawnId++;
                    spawnsCount++;
                    // The increment comes before the modulo, so the index wraps back to 0 after
                    // the last marker and always stays within [0, Count).
                    _lastSpawnId %= _playerSpawns.Count;
                    spawnPos = _playerSpawns[_lastSpawnId].Settings.Position;

                    // A candidate is accepted only if no active player is within 2 units of it.
                    if (!_levelScreen.GetIsActivePlayerNearPos(spawnPos, 2f))
                    {
                        return spawnPos;
                    }
                }
                while (spawnsCount <= _playerSpawns.Count);

                // Every candidate had a player nearby, so the last one tried is used anyway. A
                // crowded faction still spawns instead of failing.
                return spawnPos;
            }

            /// <summary>
            /// Uniform random pick that ignores crowding and leaves the round-robin index
            /// untouched.
            /// </summary>
            internal Vector2 GetRandomSpawnPos()
            {
                if (_playerSpawns.Count == 0)
                {
                    return Vector2.Zero;
                }

                // Rand.Next(Count) gives an index from 0 to Count - 1.
                int id = Rand.Next(_playerSpawns.Count);
                return _playerSpawns[id].Settings.Position;
            }

			internal Vector2 GetAverageSpawnPos()
			{
				// With no spawns for this faction the caller gets the origin.
				if (_playerSpawns.Count == 0)
				{
					return Vector2.Zero;
				}

				// Plain mean of the marker positions. Markers at (0,0) and (4,2) give (2,1).
				Vector2 averagePos = Vector2.Zero;
				for(int i = 0; i < _playerSpawns.Count; i++)
				{
					averagePos += _playerSpawns[i].Settings.Position;
				}

				return averagePos / _playerSpawns.Count;
			}
        }
        #endregion

        #region Private Members

        /// <summary>
        /// The same screen object as parentScreen, cast to LevelScreen in Initialize. It is still
        /// null when the constructor calls ResetFactionScores.
        /// </summary>
        private LevelScreen levelScreen;
        /// <summary>
        /// Terrain physics built in Initialize from the collision file, from Settings.Physics, or
        /// from both. Its first static body becomes TerrainBody.
        /// </summary>
        private PhysicsStructure physics;
		private List<EnemySettings> enemySettings;
		private List<PickupSettings> pickupSettings;
		/// <summary>
		/// Pool of loot-spawn timed events. SpawnPickupEventDone puts each one back after it fires.
		/// </summary>
		private CacheQueue<SpawnLootEvent> LootSpawners;
		/// <summary>
		/// Pool sized by Settings.MaxObjectiveArrows. Arrows return through ArrowDeactivated.
		/// </summary>
		private CacheQueue<ObjectiveArrow> ObjectiveArrows;
		/// <summary>
		/// Pool of ten blood particle emitters. They return through BloodDeactivated.
		/// </summary>
		private CacheQueue<ParticleEmitterEntity> BloodSpurts;
        private Text waitingForPlayersText;
        private Text scenarioDescText;
        private Text redTeamScoreText;
        private Text blueTeamScoreText;
        private NextLevelStartingText nextLevelCountdownText;
        private MatchStartingText matchStartingText;
        /// <summary>
        /// Keyed by (int)Faction. Initialize adds one entry for every Faction value, so lookups by
        /// any faction succeed after Initialize.
        /// </summary>
        private Dictionary<int, FactionSpawns> factionSpawns = new Dictionary<int, FactionSpawns>();
        /// <summary>
        /// Keyed by (int)Faction, with None, Red and Blue entries written by ResetFactionScores. In
        /// stay-alive modes a score starts at the win value and the end checks look for zero. In
        /// the other team modes it starts at zero and the end checks compare it against the win
        /// value.
        /// </summary>
        private Dictionary<int, int> factionScores = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by (int)PickupType. Only types listed in Settings.Pickups that also have matching
        /// PickupSettings get a pool.
        /// </summary>
        private readonly Dictionary<int, CacheQueue<Pickup>> Pickups = new Dictionary<int, CacheQueue<Pickup>>(10);
        /// <summary>
        /// Keyed by enemy pool name. Pools with the same name in the settings share one list.
        /// </summary>
        private readonly Dictionary<string, CacheList<Enemy>> Enemies = new Dictionary<string, CacheList<Enemy>>(10);
        /// <summary>
        /// Created only when the win condition is Minutes and null otherwise, hence the null checks
        /// wherever it is used.
        /// </summary>
        private LevelTimer countdownTimer;
        /// <summary>
        /// Created only for GnomeHunt and TeamGnomeHunt.
        /// </summary>
        private GnomeSpawnManager gnomeSpawnManager;
        /// <summary>
        /// New events are staged here and merged into pendingEvents at the start of
        /// HandlePendingEvents. An event's DoEvent may call AddTimedEvent while pendingEvents is
        /// being enumerated, which a direct Add would break.
        /// </summary>
        private List<TimedEvent> addedEvents = new List<TimedEvent>(20);
        private List<TimedEvent> pendingEvents = new List<TimedEvent>(50);
        /// <summary>
        /// Events to drop from pendingEvents. They are collected during enumeration and removed
        /// afterwards for the same reason.
        /// </summary>
        private List<TimedEvent> removedEvents = new List<TimedEvent>(20);
        /// <summary>
        /// Next-level countdown length carried from TransitionToPostGameOnNextUpdate or
        /// DetectEndLevelOnPlayerKilled into OnTransitionIntoPostGame. It is reset to 0 after use.
        /// </summary>
        private float transitionIntoPostGameSecondsTillNextLevel = 0;
        /// <summary>
        /// Screen time at which TransitionToInGame ran. It is 0 until then.
        /// </summary>
        private double matchStartTime;
		/// <summary>
		/// Created once in the constructor so every matchStartingText.Show call receives the same
		/// Action instance.
		/// </summary>
		private readonly Action transitionToInGame;
		/// <summary>
		/// Looping pre-game music started in OnLevelStarted. Update fades it out once the match is
		/// in progress.
		/// </summary>
		private Cue preGameLoopCue;
		/// <summary>
		/// Exists only in non-team, non-hub, non-Kingslayer levels. TransitionToPostGame checks it
		/// for null.
		/// </summary>
		private MiniLeaderboard miniLeaderboard;
		/// <summary>
		/// Delegates over the static comparers below, created once per controller.
		/// </summary>
		private readonly Comparison<Player> sortPlayersFunction = SortPlayers;
		private readonly Comparison<Player> sortPlayersOnDeathsFunction = SortPlayersOnDeaths;

		/// <summary>
		/// First static body of the terrain physics structure, found in Initialize.
		/// </summary>
		internal Body TerrainBody;

		/// <summary>
		/// Assigned in ApplySettings and read throughout Initialize.
		/// </summary>
		public LevelControllerSettings Settings;

        #endregion

        #region Internal Properties

        public bool IsInGame
        {
            get
            {
                return LevelState == LevelState.InGame;
            }
        }

        public bool IsPostGame
        {
            get
            {
                return LevelState == LevelState.PostGame;
            }
        }

        /// <summary>
        /// The code compares states with &lt; and &gt;, so it depends on the declaration order
        /// WaitingForPlayers, CountingDownToStartGame, InGame, PostGame.
        /// </summary>
        public LevelState LevelState { get; private set; }

		/// <summary>
        /// Determines when to start post game, and when to fire the timer warning events.
        /// </summary>
        public float SecondsRemainingTillMatchEnd
        {
            get
            {
                // Without a timer (any win condition other than Minutes) this reports 0.
                return countdownTimer != null ? countdownTimer.TimeRemaining : 0f;

            }
            set
            {
                // Without a timer the assignment is silently dropped.
                if (countdownTimer != null)
                {
                    countdownTimer.TimeRemaining = value;
                }
            }
        }

        public float SecondsEllapsedSinceMatchStart
        {
            get
            {
                // matchStartTime stays 0 before the match starts, so until then this returns the
                // whole screen time.
                return (float)(parentScreen.TotalTime - matchStartTime);
            }
        }

        public float SecondsEllapsedTillMatchStart
        {
            get
            {
                return matchStartingText.SecondsEllapsed;
            }
        }

		public float SecondsTillNextLevel
		{
			get{
				return nextLevelCountdownText.TimeRemaining;
			}
		}

		/// <summary>
		/// Host or offline instance. Only it decides gnome spawns.
		/// </summary>
		public bool IsGnomeSpawnAuthority { get { return GameStatus.Instance.IsHostOrOffline; } }

		/// <summary>
		/// Host or offline instance. Only it starts and ends matches and broadcasts those
		/// decisions.
		/// </summary>
		public bool IsStartMatchAuthority { get { return GameStatus.Instance.IsHostOrOffline; } }

		public GnomeSpawnManager GnomeSpawnManager { get { return gnomeSpawnManager; } }

		/// <summary>
		/// Appended in TransitionToInGame with every human present when play begins.
		/// </summary>
		public List<Player> HumanPlayersAtLevelStart { get; private set; }

		public int ActiveLoadoutScreenCount
		{
			get
			{
				// Counts the loadout screens still open. OnLoadoutDeactivated acts only when this
				// reaches 0.
				int count = 0;
				for(int i = 0; i < LoadoutScreens.Count; i++)
				{
					if (LoadoutScreens[i].IsActivated)
					{
						count ++;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Filled by ShowLoadoutScreens with each loadout screen it opened.
		/// </summary>
		public List<GameScreen> LoadoutScreens = new List<GameScreen>();

		/// <summary>
		/// Reset in TransitionToInGame and overwritten from the host's LevelStatus.
		/// </summary>
		public bool IsFirstKillDone;

		/// <summary>
		/// Set once TransitionToPostGame has run.
		/// </summary>
		public bool HasMatchJustEnded;

		/// <summary>
		/// Written by TransitionToPostGame according to the game mode's tie rule.
		/// </summary>
		public bool IsDrawnMatch;

		/// <summary>
		/// While set, OnLoadoutDeactivated returns at once.
		/// </summary>
		public bool IsLevelUnloading;

		/// <summary>
		/// Player states that arrived for network ids with no Player yet.
		/// OnNewPlayerJoinedActiveLevel applies and removes them.
		/// </summary>
		private Dictionary<ushort, PlayerState> pendingPlayerStates = new Dictionary<ushort, PlayerState>();
		/// <summary>
		/// Loadouts that arrived for players not yet joined. The latest one per id wins.
		/// </summary>
		private Dictionary<ushort, PlayerLoadout> pendingPlayerLoadouts = new Dictionary<ushort, PlayerLoadout>();

		/// <summary>
		/// Time the first human became ready in a coop level on the host. Update uses it for the
		/// WAIT_FOR_ALL_PLAYERS_TIME timeout.
		/// </summary>
		private double? timeFirstPlayerReady = null;

		/// <summary>
		/// Set in OnLevelStarted when local players arrive too late and join as spectators.
		/// </summary>
		public bool IsSpectating;
        
		/// <summary>
		/// Set when the host's NotifyMatchEnded message has been handled.
		/// </summary>
		public bool HasBeenNotifiedMatchEnded;

        #endregion

        
		public LevelController()
		{
            // ResetFactionScores runs here before Initialize, so levelScreen is null and the
            // stay-alive branch uses the plain win value. It also creates the dictionary entries
            // that the score properties index.
            transitionToInGame = TransitionToInGame;
			ResetFactionScores();
			HumanPlayersAtLevelStart = new List<Player>();
		}

		public Faction WinningFaction
        {
            get
            {
                // Indexes Red and Blue directly. Both entries exist from the constructor onward.
                int scoreRed = factionScores[(int)Faction.Red];
                int scoreBlue = factionScores[(int)Faction.Blue];
                // The higher score wins. Red 3 against Blue 5 gives Blue, and equal scores give
                // Faction.None.
                if (scoreBlue > scoreRed)
                {
                    return Faction.Blue;
                }
                else if (scoreRed > scoreBlue)
                {
                    return Faction.Red;
                }
                else
                {
                    return Faction.None;
                }
            }
        }

        public int WinningFactionMargin
        {
            get
            {
                // Absolute gap, so Red 3 against Blue 5 gives 2 whichever side leads.
                return Math.Abs(factionScores[(int)Faction.Blue] - factionScores[(int)Faction.Red]);
            }
        }

		public int WinningFactionScore
		{
			get
			{
				// On a tie this reads the Faction.None entry, which ResetFactionScores sets to 0.
				return factionScores[(int)WinningFaction];
			}
		}

		/// <summary>
		/// Ranks by higher Score first, then more PlayerKills, then fewer PlayerDeaths, then name.
		/// Two players with equal score and kills but 2 and 5 deaths rank the 2-death player first.
		/// </summary>
		private static int SortPlayers(Player p1, Player p2)
        {
            if (p1.Score > p2.Score)
            {
                return -1;
            }
            else if (p2.Score > p1.Score)
            {
                return 1;
            }
            else if (p1.PlayerKills > p2.PlayerKills)
            {
                return -1;
            }
            else if (p2.PlayerKills > p1.PlayerKills)
            {
                return 1;
            }
            else if (p1.PlayerDeaths < p2.PlayerDeaths)
            {
                return -1;
            }
            else if (p2.PlayerDeaths < p1.PlayerDeaths)
            {
                return 1;
            }
            else
            {
                // Last tie-break is a culture-sensitive string.Compare of names, which keeps the
                // order stable for otherwise equal players.
                return string.Compare(p1.Name, p2.Name);
            }
		}

        /// <summary>
        /// Ranks by fewer deaths first, then more kills, then name.
        /// </summary>
        private static int SortPlayersOnDeaths(Player p1, Player p2)
        {
			if (p1.PlayerDeaths < p2.PlayerDeaths)
            {
                return -1;
            }
            else if (p2.PlayerDeaths < p1.PlayerDeaths)
            {
                return 1;
            }
            else if (p1.PlayerKills > p2.PlayerKills)
            {
                return -1;
            }
            else if (p2.PlayerKills > p1.PlayerKills)
            {
                return 1;
            }
            else
            {
                return string.Compare(p1.Name, p2.Name);
            }
		}

		private void ArrowDeactivated(Entity obj)
		{
			// Returns the arrow to its pool so TrackObjectiveEntity can hand it out again.
			ObjectiveArrows.Insert((ObjectiveArrow)obj);
		}

		private void BloodDeactivated(Entity obj)
		{
			var entity = (ParticleEmitterEntity)obj;
			// Detaches the emitter from its old clip. SpawnBloodSpurt sets ParentClip only when
			// given one, so a reused spurt would otherwise keep following the previous clip.
			entity.ParentClip = null;
			BloodSpurts.Insert(entity);
		}

		private void EnemyDeactivated(Entity obj)
        {
            // Sends the enemy back to the pool named by its PoolName.
            InsertEnemy((Enemy)obj);
        }

        private void PickupDeactivated(Entity obj)
        {
            Pickup p = (Pickup)obj;
            // The pickup goes back into the pool for its own type. Pickups exist only for types
            // that got a pool in Initialize.
            Pickups[(int)p.Settings.PickupType].Insert(p);
        }

        private void OnLoadoutDeactivated(GameScreen gs)
        {
			// Screens closing during unload must not restart any level logic.
			if (IsLevelUnloading)
			{
				return;
			}

			// Detaches the callback so this screen's next deactivation does not run it again.
			// ShowLoadoutScreens attaches it anew.
			gs.OnDeactivated = null;

			if (LevelState == LevelState.PostGame)
			{
				// Hitting the tab key during a loadout to exit the game really fast starts to break things. 
				return;
			}

			if (!IsActivated)
			{
				return;
			}

			// Waits for the last loadout screen. Earlier closings return here, and only the final
			// one proceeds.
			if (ActiveLoadoutScreenCount > 0)
			{
				return;
			}

			// This is needed so that the players spawn at the correct time.
			foreach(Player p in levelScreen.AllPlayers)
			{
				if (p.IsLocalHumanPlayer || p.IsBot)
				{
					p.IsReady = true;
				}
			}

			// Host with company: in coop and stay-alive it waits until every human is ready.
			// Otherwise it starts the countdown if none has begun, or spawns the local humans into
			// a countdown or match already under way. A host alone waits for others.
			if (GameStatus.Instance.IsNetworkGame)
            {
                if (Network.IsHost)
                {
                    if (levelScreen.AllPlayers.Count > 1)
                    {
                        if ((GameStatus.Instance.IsAnyCoopMode ||
                            GameStatus.Instance.IsAnyStayAliveMode) &&
                            !AreAllHumansReady())
                        {
                            if (!waitingForPlayersText.IsActivated)
                            {
                                waitingForPlayersText.Activate();
                            }
                        }
                        else if (LevelState < LevelState.CountingDownToStartGame)
                        {
                            TransitionToCountingDownToLevelStart();
                        }
                        else
                        {
							SpawnAllLocalHumanPlayers();
                        }
                    }
                    else
                    {
						TransitionToWaitingForOtherPlayers();
					}
                }
                else
                {
                    // Client: during WaitingForPlayers it always tells the host its local humans
                    // are ready, also showing the waiting text in coop and stay-alive when others
                    // are not. During the countdown or match it spawns the local humans straight
                    // away.
                    switch (LevelState)
                    {
                        case LevelState.WaitingForPlayers:
							if (GameStatus.Instance.IsAnyCoopMode ||
                                GameStatus.Instance.IsAnyStayAliveMode)
                            {
                                if (!AreAllHumansReady())
                                {
                                    if (!waitingForPlayersText.IsActivated)
                                    {
                                        waitingForPlayersText.Activate();
                                    }
                                }
                            }

                            Network.SendAllLocalHumansAreReady();
                            break;
                        case LevelState.CountingDownToStartGame:
                        case LevelState.InGame:
                            SpawnAllLocalHumanPlayers();
                            if (scenarioDescText.IsActivated)
                            {
                                scenarioDescText.Deactivate();
                            }
                            break;
                    }
                }
            }
			else
			{
				// Offline play goes straight to the countdown, since nobody else needs to be
				// ready.
				TransitionToCountingDownToLevelStart();
			}

			parentScreen.ParentGame.GarbageCollectCounter = 3;
		}

		private void ResetFactionScores()
		{
			// Faction.None is always reset to 0, which WinningFactionScore reads on a tie.
			factionScores[(int)Faction.None] = 0;

            if (GameStatus.Instance.IsAnyStayAliveMode)
            {
                if (levelScreen == null)
                {
                    // Can't figure out how many players are in each faction so be safe and
                    // say there's 1 player on each team so that we don't instantly end.
                    factionScores[(int)Faction.Red] = GameStatus.Instance.Scenario.WinConditionOption.Value;
                    factionScores[(int)Faction.Blue] = GameStatus.Instance.Scenario.WinConditionOption.Value;
                }
                else
                {
                    // Each team gets the larger of the win value and its player count. With a win
                    // value of 3, five red players give Red 5 and two blue players give Blue 3.
                    factionScores[(int)Faction.Red] = Math.Max(GameStatus.Instance.Scenario.WinConditionOption.Value, levelScreen.GetPlayersInFactionCount(Faction.Red));
                    factionScores[(int)Faction.Blue] = Math.Max(GameStatus.Instance.Scenario.WinConditionOption.Value, levelScreen.GetPlayersInFactionCount(Faction.Blue));
                }
            }
            else
            {
                // All other modes count upward from zero.
                factionScores[(int)Faction.Red] = 0;
                factionScores[(int)Faction.Blue] = 0;
            }
        }

		private void ResetAllPlayersForLevelStarting()
		{
			// Called when the countdown starts, before anyone is spawned for it.
			foreach (Player p in levelScreen.AllPlayers)
			{
				p.OnLevelStarting ();
			}
		}

        private void SpawnPickupEventDone(TimedEvent obj)
        {
            SpawnLootEvent e = (SpawnLootEvent)obj;
            // The finished loot event goes back into LootSpawners for reuse.
            LootSpawners.Insert(e);
        }

        /// <summary>
        /// Scans for the highest PlayerKills and counts how many players share it. It returns true
        /// only when that count is 1. Because top starts at 0, zero-kill players tie at 0. Kills
        /// [0, 0, 2] give true with the third player, while [0, 0] or an empty list give false. A
        /// lone player with 0 kills gives true, so callers also check for a value above 0.
        /// </summary>
        private bool TryGetWinningPlayerByPlayerKills(out Player winningPlayer)
        {
            winningPlayer = null;

            int top = 0;
            int numPlayersWithTopKills = 0;
            foreach (Player p in levelScreen.AllPlayers)
            {
                if (p.PlayerKills > top)
                {
                    top = p.PlayerKills;
                    winningPlayer = p;
                    numPlayersWithTopKills = 1;
                }
                else if (p.PlayerKills == top)
                {
                    // On a tie the out parameter keeps the last tied player seen, but the false
                    // return tells callers to ignore it.
                    winningPlayer = p;
                    numPlayersWithTopKills++;
                }
            }

            return numPlayersWithTopKills == 1;
        }

        /// <summary>
        /// Same scan as the kill version, applied to Score. Scores [3, 3, 1] return false.
        /// </summary>
        private bool TryGetWinningPlayerByScore(out Player winningPlayer)
        {
            winningPlayer = null;

            int top = 0;
            int numPlayersWithTopScore = 0;
            foreach (Player p in levelScreen.AllPlayers)
            {
                if (p.Score > top)
                {
                    top = p.Score;
                    winningPlayer = p;
                    numPlayersWithTopScore = 1;
                }
                else if (p.Score == top)
                {
                    winningPlayer = p;
                    numPlayersWithTopScore++;
                }
            }

            return numPlayersWithTopScore == 1;
        }

        /// <summary>
        /// Same scan applied to AlienKills.
        /// </summary>
        private bool TryGetWinningPlayerByAlienKills(out Player winningPlayer)
        {
            winningPlayer = null;

            int top = 0;
            int numPlayersWithTopAlienKills = 0;
            foreach (Player p in levelScreen.AllPlayers)
            {
                if (p.AlienKills > top)
                {
                    top = p.AlienKills;
                    winningPlayer = p;
                    numPlayersWithTopAlienKills = 1;
                }
                else if (p.AlienKills == top)
                {
                    winningPlayer = p;
                    numPlayersWithTopAlienKills++;
                }
            }

            return numPlayersWithTopAlienKills == 1;
        }

        private Faction GetWinningFactionByKills()
        {
            int redKills = 0;
            int blueKills = 0;
            // Sums PlayerKills per team. Players of any other faction add nothing. Red 4+2 against
            // Blue 5 gives Red, and equal totals give Faction.None.
            foreach (Player p in levelScreen.AllPlayers)
            {
                switch (p.Faction)
                {
                    case Faction.Blue:
                        blueKills += p.PlayerKills;
                        break;
                    case Faction.Red:
                        redKills += p.PlayerKills;
                        break;
                }
            }

            if (redKills == blueKills)
            {
                return Faction.None;
            }
            else if (redKills > blueKills)
            {
                return Faction.Red;
            }
            else
            {
                return Faction.Blue;
            }
        }

        private Vector2 GetRandomSpawnPosition(Faction faction)
        {
            // Every Faction value has an entry after Initialize, so this lookup cannot miss once
            // Initialize has run.
            FactionSpawns spawns = factionSpawns[(int)faction];
            return spawns.GetRandomSpawnPos();
        }

        /// <summary>
        /// Picks a random teammate and tries points 3 units away from them along +y, -y, +x and -x
        /// in that order. It takes the first one with a clear terrain line to the teammate, and
        /// falls back to a random marker when no teammate exists or all four are blocked.
        /// </summary>
        private Vector2 GetSpawnPositionCloseToComrades(Faction faction)
        {
            Vector2 comradePos;
            if (levelScreen.TryGetRandomPlayerPos(faction, out comradePos))
            {
                Vector2 spawnPos = comradePos + 3 * Vector2.UnitY;
                if (IsPointVisibleFrom(ref spawnPos, ref comradePos))
                {
                    return spawnPos;
                }

                spawnPos = comradePos - 3 * Vector2.UnitY;
                if (IsPointVisibleFrom(ref spawnPos, ref comradePos))
                {
                    return spawnPos;
                }

                spawnPos = comradePos + 3 * Vector2.UnitX;
                if (IsPointVisibleFrom(ref spawnPos, ref comradePos))
                {
                    return spawnPos;
                }

                spawnPos = comradePos - 3 * Vector2.UnitX;
                if (IsPointVisibleFrom(ref spawnPos, ref comradePos))
                {
                    return spawnPos;
                }
            }

            return GetRandomSpawnPosition(faction);
        }

		private bool IsPointVisibleFrom(ref Vector2 posA, ref Vector2 posB)
        {
            // Visible means the ray between the two points hits no Cat1 terrain. Initialize gives
            // the collision-file fixtures Cat1.
            return !parentScreen.Physics.RayTerrainCollide(ref posA, ref posB, Category.Cat1);
		}

        private void HandlePendingEvents()
        {
            // Merges staged additions and removals before enumerating. Events added during a
            // previous DoEvent join here and may fire this frame if already due.
            if (addedEvents.Count > 0)
            {
                foreach (TimedEvent e in addedEvents)
                {
                    pendingEvents.Add(e);
                }
                addedEvents.Clear();
            }
            if (removedEvents.Count > 0)
            {
                foreach (TimedEvent e in removedEvents)
                {
                    pendingEvents.Remove(e);
                }
                removedEvents.Clear();
            }

            // An event fires once the screen time has passed its Time. Events queued during
            // DoEvent go to addedEvents and are not seen until the next frame.
            foreach (TimedEvent e in pendingEvents)
            {
                if (e.Time < parentScreen.TotalTime)
                {
                    e.DoEvent(this);
                    // Fired events are collected and dropped after the loop, because removing from
                    // pendingEvents inside the foreach would break the enumeration.
                    removedEvents.Add(e);
                }
            }

            if (removedEvents.Count > 0)
            {
                foreach (TimedEvent e in removedEvents)
                {
                    pendingEvents.Remove(e);
                }
                removedEvents.Clear();
            }
        }

        private void OnTransitionIntoPostGame(TimedEvent te)
        {
            // Uses the length stored by whoever queued this event.
            TransitionToPostGame(transitionIntoPostGameSecondsTillNextLevel);
            // reset
            transitionIntoPostGameSecondsTillNextLevel = 0;
        }

        private void OnNextLevelCountdownComplete()
        {
            // Only the host or offline instance loads the next scenario when the countdown runs
            // out. On other instances the countdown ends without action here.
            if (!GameStatus.Instance.IsHostOrOffline)
            {
                return;
            }
            SquareHeroesGame.Instance.LoadNextScenario();          
		}

        private void StartNextLevelCountDown(float secondsRemaining = COUNTDOWN_TO_NEXT_LEVEL_DURATION)
        {
            // Defaults to COUNTDOWN_TO_NEXT_LEVEL_DURATION, 30 seconds.
            nextLevelCountdownText.Show(OnNextLevelCountdownComplete, secondsRemaining);
        }

        private void AddTimedEvent(TimedEvent evt)
        {
            // Staged, so it is safe to call from inside an event's DoEvent. The event joins
            // pendingEvents on the next HandlePendingEvents.
            addedEvents.Add(evt);
        }

		private void SpawnAllLocalHumanPlayers()
		{
			foreach(Player player in levelScreen.AllPlayers)
			{
				// Local humans only. Remote players and bots are spawned by their own paths.
				if (!player.IsRemoteNetworkPlayer && !player.IsBot)
				{
					if (player.IsActivated)
					{
						// Deactivates players already in the world first so the new spawn starts
						// from scratch.
						player.Deactivate();
					}

					Vector2 pos = GetNextSpawnPosition(player.Faction);
                    player.SetPosition(pos);

					// Uses the short first-spawn delay of 0.4 seconds. StartSpawningPlayer also
					// broadcasts the spawn when networking is on.
					StartSpawningPlayer(player, pos, PLAYER_FIRST_SPAWN_DURATION);
				}
			}
		}

		private void ShowLoadoutScreens()
		{
			List <PlayerInstanceSettings> players = new List<PlayerInstanceSettings>();
			foreach(PlayerInstanceSettings pixSettings in GameStatus.Instance.Players)
            {
				// One loadout screen per local human with a profile.
				if (!pixSettings.IsRemoteNetworkPlayer && !pixSettings.IsBot && pixSettings.Profile != null)
				{
					players.Add(pixSettings);
				}
			}

			var loadoutCounter = 0;
			// Screens are 0.33 wide and centered as a row. With three players totalWidth is 0.99,
			// giving offsets -0.33, 0 and 0.33.
			var totalWidth = 0.33f * players.Count;
			foreach (PlayerInstanceSettings pis in players)
            {
                // Screens are looked up as loadout0, loadout1 and so on. The counter advances even
                // when a screen is missing, so each player keeps their own slot.
                var loadoutScreen = parentScreen.ParentGame.GetScreen<LoadoutScreen>("loadout" + loadoutCounter);
                if (loadoutScreen != null)
                {
                    loadoutScreen.CurrentProfile = pis.Profile;
                    loadoutScreen.RestrictInput = pis.InputDevice;
                    loadoutScreen.Offset = new Vector2(-0.5f * (totalWidth - 0.33f) + 0.33f * loadoutCounter, 0f);
					loadoutScreen.DrawEnabled = true;
					loadoutScreen.HandleInput = true;
                    loadoutScreen.Activate();
                    // OnLoadoutDeactivated fires when this screen closes and acts after the last
                    // one.
                    loadoutScreen.OnDeactivated = OnLoadoutDeactivated;

					LoadoutScreens.Add(loadoutScreen);
                }

                loadoutCounter++;
            }
        }

        /// <summary>
        /// Runs PLAYER_FIRST_SPAWN_DURATION after Initialize, through the timed-event queue.
        /// </summary>
        private void OnLevelStarted(TimedEvent te)
        {
			if (GameStatus.Instance.IsHostOrOffline)
			{
				SquareHeroesGame.Instance.KickSurplusBots(0);
			}

			// Tournament hubs other than the final level skip loadouts and the countdown. Everyone
			// appears at once at the hub position, or at the next faction spawn when no hub
			// position is set, and play begins immediately.
			if (GameStatus.Instance.IsTournamentHubLevel && !GameStatus.Instance.IsFinalLevel)
			{
				Vector2 pos;
				foreach(Player p in levelScreen.AllPlayers)
				{
					pos = GameStatus.Instance.TournamentHubSpawnPos != null ?
						GameStatus.Instance.TournamentHubSpawnPos.Value : 
						GetNextSpawnPosition(p.Faction);
					SpawnPlayerInstantly(p, pos);
					p.IsReady = true;
				}
				LevelState = LevelState.InGame;
				return;
			}

            if (LevelState < LevelState.PostGame)
            {
				// Before a countdown has started everyone is a regular participant, so earlier
				// spectator flags are cleared.
				if (LevelState < LevelState.CountingDownToStartGame)
				{
					foreach (Player player in levelScreen.AllPlayers)
                    {
						player.PlayerInstanceSettings.JoinedAsSpectator = false;
					}
				}

				// In coop or stay-alive with a countdown already begun, local humans watch as
				// spectators instead of opening loadouts. The state jumps to InGame so the level
				// runs for them.
				if (NewPlayersShouldJoinAsSpectators)
				{
					IsSpectating = true;

					// This needs to happen last because of camera shenanigans.
					if (scenarioDescText.IsActivated)
					{
						scenarioDescText.Deactivate();
					}

					foreach (Player player in levelScreen.AllPlayers)
					{
						if (player.IsLocalHumanPlayer)
						{
							player.PlayerInstanceSettings.JoinedAsSpectator = true;
						}
					}

					LevelState = LevelState.InGame;
				}
				else
				{
					ShowLoadoutScreens();
				}

				// Tournament levels with dialog entries open the dialog screen on top.
				if (GameStatus.Instance.IsTournament &&
					GameStatus.Instance.Scenario.TournamentDialogs != null &&
					GameStatus.Instance.Scenario.TournamentDialogs.Count > 0)
				{
					parentScreen.ParentGame.GetScreen<DialogFoeScreen>("dialogFoe").Activate();
				}
			}

			// Needed to do this here because the pre-game sound seems to kick in late, hacky, may want to revist.
			if (LevelState < LevelState.InGame)
			{
				parentScreen.ParentGame.Audio.StopCurrentSong(1.5f);
				preGameLoopCue = parentScreen.ParentGame.Audio.Play("PreGameLoop", true);
			}

            // Bots are always ready.
            if (GameStatus.Instance.IsHostOrOffline)
		    {
                // Bots never get a loadout screen, so the host marks them ready here.
                foreach (Player player in levelScreen.AllPlayers)
		        {
                    if (player.IsBot)
                    {
                        player.IsReady = true;
                    }
		        }
			}
		}

		internal void AddPendingLoadoutChanges(ushort playerId, ref PlayerLoadout loadout)
		{
			// Keeps only the latest loadout per network id until that player joins.
			pendingPlayerLoadouts[playerId] = loadout;
		}

		internal void OnNewPlayerJoinedActiveLevel(Player player)
		{
			PlayerLoadout loadout;
			// Applies and forgets any loadout that arrived before this player existed.
			if (pendingPlayerLoadouts.TryGetValue(player.NetworkId, out loadout))
			{
				loadout.ApplyToProfile(player.Profile);
				player.ApplyLoadoutChanges();
				pendingPlayerLoadouts.Remove(player.NetworkId);
			}

			PlayerState state;
			if (pendingPlayerStates.TryGetValue(player.NetworkId, out state))
			{
				player.ApplyState(state);
				// A player whose queued state is active and ready is placed right away at the
				// position from that state.
				if (player.IsActivated && player.IsReady)
				{
					SpawnPlayerInstantly(player, player.Position);
				}
				pendingPlayerStates.Remove(player.NetworkId);
			}
		}

        /// <summary>
        /// Players already known take their state at once and are placed if active and ready.
        /// Unknown ids are kept for OnNewPlayerJoinedActiveLevel.
        /// </summary>
        private void ApplyPlayerStates(KeyValuePair<ushort, PlayerState>[] playerStates)
        {
            foreach (KeyValuePair<ushort, PlayerState> kvp in playerStates)
            {
                Player player;
                if (NetworkLevelManager.TryGetPlayer(kvp.Key, out player))
                {
                    player.ApplyState(kvp.Value);
                    if (player.IsActivated && player.IsReady)
                    {
                        SpawnPlayerInstantly(player, player.Position);
                    }
                }
                else
                {
                    pendingPlayerStates[kvp.Key] = kvp.Value;
                }
            }
        }

        public KeyValuePair<ushort, PlayerState>[] GetPlayerStates()
        {
            // One entry per player in AllPlayers order, paired with the network id.
            KeyValuePair<ushort, PlayerState>[] states = new KeyValuePair<ushort, PlayerState>[levelScreen.AllPlayers.Count];
            for (int i = 0; i < levelScreen.AllPlayers.Count; i++)
            {
                Player p = levelScreen.AllPlayers[i];
                states[i] = new KeyValuePair<ushort, PlayerState>(p.NetworkId, p.GetState());
            }
            return states;
        }

        private void TransitionToWaitingForOtherPlayers()
		{
			// Host alone in a network level: show the waiting text and put everyone into the world
			// instantly so they are visible while waiting.
			waitingForPlayersText.Activate();
			LevelState = LevelState.WaitingForPlayers;

			// Show players in the game.
			foreach(Player player in levelScreen.AllPlayers)
			{
				Vector2 pos = GetNextSpawnPosition(player.Faction);
				SpawnPlayerInstantly(player, pos);
			}
		}

		private void TransitionToEndOfTournament(bool won, Player player)
        {
			// Ends the tournament run. The state becomes PostGame and the scenario's dialogs are
			// swapped for ending lines. Four seconds later the dialog screen opens, and when it
			// closes the intro dialogs are restored and either the credits (won) or the exit timer
			// (lost) follow.
			GameStatus.Instance.TournamentLevelId = -2;

			DisableInputAndFadeToGrey();
            List<TournamentDialogEntry> endingDialogs = null;

            if (won)
            {
                endingDialogs = new List<TournamentDialogEntry>()
                {
                    new TournamentDialogEntry()
                    {
                        Character = TournamentCharacter.None,
                        IsScientist = true,
                        Dialog = "FoeDialog_Win_A",
                        SoundToPlay = "FinalLevelEnd01"
                    },
                    new TournamentDialogEntry()
                    {
                        Character = TournamentCharacter.None,
                        IsScientist = true,
                        Dialog = "FoeDialog_Win_B",
                        SoundToPlay = "FinalLevelEnd02"
                    },
                    new TournamentDialogEntry()
                    {
                        Character = TournamentCharacter.None,
                        IsScientist = true,
                        Dialog = "FoeDialog_Win_C",
                        SoundToPlay = "FinalLevelEnd03"
                    }
                };

                // On a win the profile's tournament is marked complete, achievements are checked
                // and profiles saved before any dialog shows.
                player.Profile.Tournament.SetIsComplete(18);
                AchievementManager.OnLevelCompleted(player);
                
                SquareHeroesGame.Instance.PersistPlayerProfiles();
            }
            else
            {
                endingDialogs = new List<TournamentDialogEntry>()
                {
                    new TournamentDialogEntry()
                    {
                        Character = TournamentCharacter.AlienKing,
                        Dialog = "FoeDialog_Lose_A"
                    }
                };
            }

            // The intro dialogs are kept so the closing callback can put them back into the
            // scenario.
            List<TournamentDialogEntry> introDialogs = GameStatus.Instance.Scenario.TournamentDialogs;
            GameStatus.Instance.Scenario.TournamentDialogs = endingDialogs;

            LevelState = LevelState.PostGame;
            SquareHeroesGame.Instance.ClearConsole();

            AddTimedEvent(new TimedEvent()
            {
                Time = parentScreen.TotalTime + 4d,
                EventDone = (te) =>
                {
                    SquareHeroesGame.Instance.ClearConsole();

                    DialogFoeScreen dialogScreen = parentScreen.ParentGame.GetScreen<DialogFoeScreen>("dialogFoe");
                    // An already active dialog screen is deactivated before being activated again.
                    if (dialogScreen.IsActivated)
                    {
                        dialogScreen.Deactivate();
                    }
                    dialogScreen.Activate();
                    dialogScreen.DeActivatedCallback = (gs) =>
                    {
                        // The callback clears itself first so it runs only once.
                        dialogScreen.DeActivatedCallback = null;

                        GameStatus.Instance.Scenario.TournamentDialogs = introDialogs;

                        if (won)
                        {
                            // Credits open 2 seconds after the ending dialog closes.
                            AddTimedEvent(new TimedEvent()
                            {
                                EventDone = (te2) =>
                                {
                                    CreditsScreen creditsScreen = parentScreen.ParentGame.GetScreen<CreditsScreen>("creditsScreen");
                                    creditsScreen.Activate();
                                },
                                Time = parentScreen.TotalTime + 2d,
                            });
                        }
                        else
                        {
                            StartExitLevelTimer(gs);
                        }
                    };
                },
            });
		}

		public int GetFactionScore(Faction faction)
		{			
			// Throws for a faction with no entry. Only None, Red and Blue are ever written.
			return factionScores[(int)faction];
		}

		private void SetFactionScore(Faction faction, int score)
		{			
			int oldScore = factionScores[(int)faction];
			// The text is rebuilt only when the value changes. Faction.None has no text and only
			// its stored value changes.
			if(oldScore != score)
			{
				factionScores[(int)faction] = score;

				switch(faction)
				{
					case Faction.Red: 
					redTeamScoreText.ClearBuilder();
					redTeamScoreText.AppendNumber(score);
					break;
					case Faction.Blue: 
					blueTeamScoreText.ClearBuilder();
					blueTeamScoreText.AppendNumber(score);
					break;
				}
			}
		}

        /// <summary>
        /// secondsEllapsed is NaN on the host and offline. Clients pass the host's elapsed
        /// countdown through ApplyLevelStatus. Players are reset, ready players are spawned, the
        /// countdown text starts and play input stays disabled until TransitionToInGame.
        /// </summary>
        internal void TransitionToCountingDownToLevelStart(float secondsEllapsed = float.NaN)
        {
            if (waitingForPlayersText.IsActivated)
            {
                waitingForPlayersText.Deactivate();
            }
            if (scenarioDescText.IsActivated)
            {
                scenarioDescText.Deactivate();
            }

			ResetAllPlayersForLevelStarting();

			if (GameStatus.Instance.IsNetworkGame)
			{
				if(Network.IsHost)
				{
					// The host places only players already ready. Others arrive later through
					// SpawnAllLocalHumanPlayers or their own state.
					foreach (Player player in levelScreen.AllPlayers)
					{
						if (player.IsReady)
						{
							Vector2 pos = GetNextSpawnPosition(player.Faction);
							SpawnPlayerInstantly(player, pos);
						}
					}

					// StartLevel packet layout is a type byte, a player count byte, then a UInt16
					// network id and a PlayerState for each player, sent reliably in order.
					var pw = Network.PacketWriter;
					pw.WriteByte((byte)NetworkPacketType.StartLevel);
					pw.WriteByte((byte)levelScreen.AllPlayers.Count);
					var playerStates = GetPlayerStates();
					foreach(var pair in playerStates)
					{
						pw.WriteUInt16(pair.Key);
						pair.Value.WriteToPacket(pw);
					}
					Network.SendDataToAll(pw, SendDataOptions.ReliableInOrder);

					matchStartingText.Show(transitionToInGame, 0f);
				}
				else
				{
					// The value passed to matchStartingText.Show is the host latency plus the
					// host's elapsed seconds when known, capped at START_LEVEL_COUNTDOWN. Latency
					// 0.1 with 2 elapsed gives 2.1, and with 6 elapsed gives 5. Host and offline
					// pass 0.
					float secondsTillMatchStart = Network.HostLatency;
					if(!float.IsNaN(secondsEllapsed))
					{
						secondsTillMatchStart += secondsEllapsed;
						if(secondsTillMatchStart > START_LEVEL_COUNTDOWN)
						{
							secondsTillMatchStart = START_LEVEL_COUNTDOWN;
						}
					}

					matchStartingText.Show(transitionToInGame, secondsTillMatchStart);

					if (GameStatus.Instance.IsAnyCoopMode)
					{
						// In coop, a client forces any still-open loadout screen ready once the
						// countdown has begun.
						ForceActiveLoadoutsReady();
					}
				}
			}
			else
			{
				foreach(Player player in levelScreen.AllPlayers)
				{
					Vector2 pos = GetNextSpawnPosition(player.Faction);
					SpawnPlayerInstantly(player, pos);
				}
				matchStartingText.Show(transitionToInGame, 0f);
			}

			if (GameStatus.Instance.Scenario.WinConditionOption.Condition == WinCondition.Minutes)
            {
                // The timer is set in seconds. A 5-minute win condition gives 300.
                SecondsRemainingTillMatchEnd = GameStatus.Instance.Scenario.WinConditionOption.Value * 60f;
            }

            // Input stays off for the countdown. TransitionToInGame turns it back on.
            levelScreen.IsPlayerInputDisabled = true;

			var leaderboard = parentScreen.ParentGame.GetScreen<InGameLeaderboard>();
			if (leaderboard != null && leaderboard.IsActivated)
			{
				leaderboard.HideHeading();
			}

			// The state changes last, after every step above has run.
			LevelState = LevelState.CountingDownToStartGame;
        }

		private void ForceActiveLoadoutsReady()
		{
			foreach (GameScreen gs in parentScreen.ParentGame.ActiveScreens)
			{
				LoadoutScreen loadout = gs as LoadoutScreen;
                // Skips screens already closing.
                if (loadout != null && loadout.IsActivated && !loadout.IsDeactivating)
                {
                    loadout.ForceReady();
                }
            }
        }

        // Game is starting.  Ready, steady, go!
        internal void TransitionToInGame()
        {
            // Reached through the transitionToInGame delegate when the start countdown ends, and
            // directly from ApplyLevelStatus for clients joining late. It clears the first-kill
            // flag, resets and shows team scores, arms the match timer and gnome manager, starts
            // the music, re-enables input and records the start time and human roster.
            if (waitingForPlayersText != null &&
                waitingForPlayersText.IsActivated)
            {
                waitingForPlayersText.Deactivate();
            }
            if (scenarioDescText.IsActivated)
            {
                scenarioDescText.Deactivate();
            }

            IsFirstKillDone = false;

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                // Team scores are recomputed here. In stay-alive modes levelScreen is now known,
                // so team sizes count.
                ResetFactionScores();

                // Team score texts are created deactivated in Initialize and shown only now. An
                // already visible text keeps its content.
                if(redTeamScoreText != null && !redTeamScoreText.IsActivated)
				{
					redTeamScoreText.ClearBuilder();
					redTeamScoreText.AppendNumber(factionScores[(int)Faction.Red]);
					redTeamScoreText.Activate();
				}

                if(blueTeamScoreText != null && !blueTeamScoreText.IsActivated)
				{
					blueTeamScoreText.ClearBuilder();
					blueTeamScoreText.AppendNumber(factionScores[(int)Faction.Blue]);
					blueTeamScoreText.Activate();
				}
            }

			var winCondition = GameStatus.Instance.Scenario.WinConditionOption.Condition;
			if (winCondition == WinCondition.Minutes)
			{
				countdownTimer.Activate();
				// When the timer runs out, OnCountdownTimerTimeUp decides the end of the match.
				countdownTimer.OnTimeUp = OnCountdownTimerTimeUp;
			}

			var gameMode = GameStatus.Instance.Scenario.Mode;
			switch (gameMode)
            {
                case GameMode.GnomeHunt:
                case GameMode.TeamGnomeHunt:
                    // Gnome spawning starts only with play. Initialize creates the manager
                    // inactive.
                    gnomeSpawnManager.Activate();
                    break;
            }

            parentScreen.ParentGame.Audio.PlaySong(Songs.NextInGameSong, 2f, GameStatus.Instance.Options.MusicLevelInGame);

            levelScreen.IsPlayerInputDisabled = false;

            LevelState = LevelState.InGame;

            // SecondsEllapsedSinceMatchStart counts from here.
            matchStartTime = parentScreen.TotalTime;

			foreach(Player p in levelScreen.AllPlayers)
			{
				if (p.IsHuman)
				{
					// Appended each time this runs. The list is never cleared here.
					levelScreen.LevelController.HumanPlayersAtLevelStart.Add(p);
				}
			}
		}

		internal void OnCountdownTimerTimeUp()
        {
            if (LevelState < LevelState.PostGame)
            {
                // Only the authority ends the match. Other instances disable input and desaturate,
                // and their TransitionToPostGame comes from HandelNotifyMatchEnded.
                if (IsStartMatchAuthority)
                {
                    TransitionToPostGame();
                }
                else
                {
                    DisableInputAndFadeToGrey();
                }
            }
        }

        internal void TransitionToPostGameOnNextUpdate(float secondsRemainingTillNextLevel)
        {
            // One 60 Hz frame is taken off the countdown, clamped at 0. 10 seconds becomes about
            // 9.983.
            transitionIntoPostGameSecondsTillNextLevel = Math.Max(0f, secondsRemainingTillNextLevel - 1f/60);
            // Transition desaturation a tiny bit later so other events can queue up
            AddTimedEvent(new TimedEvent()
            {
                Time = parentScreen.TotalTime + (1d / 120),
				EventDone = OnTransitionIntoPostGame,
            });
        }

        internal void TransitionToPostGame()
        {
            // NaN tells the overload to choose the next-level countdown length itself.
            TransitionToPostGame(float.NaN);
        }

        internal void TransitionToPostGame(float secondsRemainingTillNextLevel)
        {
			// Ends a match. Input is disabled, the timer stopped, winners flagged according to the
			// game mode, players notified, unlocks or tournament exit handled and profiles saved.
			// The next-level countdown then starts, and the authority broadcasts the final
			// statistics.
			DisableInputAndFadeToGrey ();

			HasMatchJustEnded = true;

            if (countdownTimer != null)
            {
                if (countdownTimer.IsActivated)
                {
                    countdownTimer.Deactivate();
                }
            }

            PacketWriter pw;

            var gameMode = GameStatus.Instance.Scenario.Mode;
            switch (gameMode)
            {
                #region GnomeHunt
                case GameMode.GnomeHunt:
					gnomeSpawnManager.Deactivate();

                    Player winningPlayer;
                    // A unique top score wins, and only if it is above 0. Ties, including everyone
                    // on 0, make it a draw.
                    IsDrawnMatch = !TryGetWinningPlayerByScore(out winningPlayer);
                    if (!IsDrawnMatch)
                    {
                        if (winningPlayer.Score > 0)
                        {
							winningPlayer.IsWinner = true;

                            if (winningPlayer.IsAlive)
                            {
                                winningPlayer.BeHappy();

                                winningPlayer.ShowGnomesText(winningPlayer.Score, 5f);
                            }
                        }
                    }
                    break;

                #endregion

                #region TeamGnomeHunt
                case GameMode.TeamGnomeHunt:
                    gnomeSpawnManager.Deactivate();

                    // The team with the higher gnome score wins. Equal scores draw, and spectators
                    // are never flagged as winners.
                    int scoreRed = factionScores[(int)Faction.Red];
                    int scoreBlue = factionScores[(int)Faction.Blue];

                    if (scoreRed == scoreBlue)
                    {
						IsDrawnMatch = true;
                        // It's a draw, no winner.
                    }
                    else
                    {
                        IsDrawnMatch = false;
						Faction faction = (scoreRed > scoreBlue) ? Faction.Red : Faction.Blue;
						foreach(Player player in levelScreen.AllPlayers)
						{
							if (player.Faction == faction && !player.PlayerInstanceSettings.JoinedAsSpectator)
							{
								player.IsWinner = true;

								if(player.IsAlive)
								{
									player.BeHappy();

									player.ShowGnomesText(player.Score, 5f);
								}
							}
						}
                    }
                    break;
                #endregion

                #region StayAlive
                case GameMode.StayAlive:
                    // Every living, non-spectating player with lives left (Score above 0) wins, so
                    // several can win together. It is a draw only if nobody qualifies.
                    Player lastAlivePlayer = null;
                    foreach(Player player in levelScreen.AllPlayers)
                    {
                        if (player.IsAlive && player.Score > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator)
                        {
							lastAlivePlayer = player;
							player.IsWinner = true;

                            if (player.IsAlive)
                            {
                                player.BeHappy();
                            }
                        }
                    }
                    IsDrawnMatch = lastAlivePlayer == null;
                    break;

                #endregion

                #region TeamStayAlive
                case GameMode.TeamStayAlive:

                    int redScore = factionScores[(int)Faction.Red];
                    int blueScore = factionScores[(int)Faction.Blue];

                    Faction winningFaction = Faction.None;

                    // The authority counts living non-spectators per team, and anyone not Red
                    // counts as Blue. A team with no lives and nobody alive loses. Red score 0
                    // with nobody alive against Blue score 2 gives Blue, and both teams out is a
                    // draw.
                    if (IsStartMatchAuthority)
                    {
                        int redLivesLeft = 0;
                        int blueLivesLeft = 0;

                        foreach(Player player in levelScreen.AllPlayers)
                        {
                            if (player.IsAlive && !player.PlayerInstanceSettings.JoinedAsSpectator)
                            {
                                if (player.Faction == Faction.Red)
                                {
                                    redLivesLeft++;
                                }
                                else
                                {
                                    blueLivesLeft++;
                                }
                            }
                        }

                        IsDrawnMatch = redScore == 0 && redLivesLeft == 0 && blueScore == 0 && blueLivesLeft == 0;
                        if (!IsDrawnMatch)
                        {
                            if (redScore == 0 && redLivesLeft == 0)
                            {
                                winningFaction = Faction.Blue;
                            }
                            else if (blueScore == 0 && blueLivesLeft == 0)
                            {
                                winningFaction = Faction.Red;
                            }
                        }
                    }
                    else
                    {
                        // Clients judge by score alone. Both at zero draws, otherwise the team not
                        // at zero wins.
                        IsDrawnMatch = redScore == 0 && blueScore == 0;
                        if (!IsDrawnMatch)
                        {
                            winningFaction = (redScore == 0) ? Faction.Blue : Faction.Red;
                        }
                    }

                    foreach(Player player in levelScreen.AllPlayers)
                    {
                        if (player.Faction == winningFaction && !player.PlayerInstanceSettings.JoinedAsSpectator)
                        {
                            player.IsWinner = true;

                            if (player.IsAlive)
                            {
                                player.BeHappy();
                            }
                        }
                    }

                    break;
                #endregion

                #region Deathmatch
                case GameMode.Deathmatch:
					Player winningPlayer2;
					// A unique top PlayerKills above 0 wins. Any tie is a draw.
					IsDrawnMatch = !TryGetWinningPlayerByPlayerKills(out winningPlayer2);
                    if (!IsDrawnMatch)
                    {
                        if (winningPlayer2.PlayerKills > 0)
                        {
							winningPlayer2.IsWinner = true;

                            if (winningPlayer2.IsAlive)
                            {
                                winningPlayer2.BeHappy();

								winningPlayer2.ShowKillText(winningPlayer2.PlayerKills, 5f);
                            }
                        }
                    }
                    break;
                #endregion

                #region TeamDeathmatch
                case GameMode.TeamDeathmatch:
                    // The team with more summed kills wins, and equal totals draw.
                    Faction winningFaction2 = GetWinningFactionByKills();

                    if (winningFaction2 == Faction.None)
                    {
						IsDrawnMatch = true;
						// No winner, it's a draw.
					}
                    else
                    {
						IsDrawnMatch = false;
                        foreach (Player player in levelScreen.AllPlayers)
                        {
                            if (player.Faction == winningFaction2 && !player.PlayerInstanceSettings.JoinedAsSpectator)
                            {
                                player.IsWinner = true;

                                if (player.IsAlive)
                                {
                                    player.BeHappy();

                                    player.ShowKillText(player.PlayerKills, 5f);
                                }
                            }
                        }
                    }
                    break;
                #endregion

                #region Survival
                case GameMode.Survival:
					Player winningPlayer3;
					// A unique top AlienKills above 0 wins, but the winner is flagged only if
					// still alive.
					IsDrawnMatch = !TryGetWinningPlayerByAlienKills(out winningPlayer3);
                    if (!IsDrawnMatch && winningPlayer3.AlienKills > 0)
                    {
                        if (winningPlayer3.IsAlive)
                        {
							winningPlayer3.IsWinner = true;

                            winningPlayer3.BeHappy();
                        }
                    }
                    break;
                #endregion

                #region Kings Slayer
                case GameMode.Kingslayer:
                    foreach (Player player in levelScreen.AllPlayers)
                    {
                        // Every living, non-spectating player other than the alien king who scored
                        // at least one kill wins. IsDrawnMatch is left unchanged for this mode.
                        if (!player.IsAlienKing && player.PlayerKills > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator && player.IsAlive)
                        {
							player.IsWinner = true;

                            player.BeHappy();
                        }
                    }
                    break;
                #endregion

                default:
                    // Any mode without an end rule above throws.
                    throw new NotImplementedException();
            }

            foreach (Player player in levelScreen.AllPlayers)
            {
                // Every player gets OnLevelEnding(true) after winners are flagged.
                player.OnLevelEnding(true);
            }

            if (miniLeaderboard != null)
            {
                miniLeaderboard.RefreshGrid();
            }

            SquareHeroesGame.Instance.ShowPause(PauseMode.EndLevel);
            UnlocksScreen unlocks = levelScreen.ParentGame.GetScreen<UnlocksScreen>();
            // Pending unlocks switch to the postgame song and open the unlocks screen 1.5 seconds
            // later. In a tournament, closing that screen starts the exit timer. A tournament with
            // no unlocks starts the exit timer at once.
            bool hasUnlocks = unlocks != null && unlocks.HasPendingUnlocks;
            if (hasUnlocks)
            {
                parentScreen.ParentGame.Audio.PlaySong("postgame", 0.5f, GameStatus.Instance.Options.MusicLevel);
                this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, 1.5f, (EntityCommand c) =>
                {
                    unlocks.Activate();
                    if (GameStatus.Instance.IsTournament)
                    {
                        unlocks.OnDeactivated = StartExitLevelTimer;
                    }
                }));
            }
            else if (GameStatus.Instance.IsTournament)
            {
				GameStatus.Instance.TournamentLevelId = -2;
				StartExitLevelTimer(null);
			}

			SquareHeroesGame.Instance.PersistPlayerProfiles();

			// The state becomes PostGame after winners and unlocks are settled, so end checks that
			// require InGame no longer fire.
			LevelState = LevelState.PostGame;

            // Show the level counter down text.
            if (GameStatus.Instance.IsNetworkGame)
            {
                // With no explicit length the authority uses the 5-second countdown when there are
                // no unlocks and every human is local, and 30 seconds otherwise. Clients use 30
                // seconds minus the host latency.
                if (float.IsNaN(secondsRemainingTillNextLevel))
                {
                    if (IsStartMatchAuthority)
                    {
                        if (!hasUnlocks &&
                            levelScreen.GetHumanPlayerCount() == levelScreen.GetLocalHumanPlayerCount())
                        {
                            StartNextLevelCountDown(COUNTDOWN_TO_NEXT_LEVEL_DURATION_SHORT);
                        }
                        else
                        {
                            StartNextLevelCountDown();
                        }
                    }
                    else
                    {
                        StartNextLevelCountDown(COUNTDOWN_TO_NEXT_LEVEL_DURATION - Network.HostLatency);
                    }
                }
                else
                {
                    // A length given by the caller is clamped at 0.
                    secondsRemainingTillNextLevel = Math.Max(0f, secondsRemainingTillNextLevel);
                    StartNextLevelCountDown(secondsRemainingTillNextLevel);
                }

                if (IsStartMatchAuthority)
				{
					// NotifyMatchEnded layout is a type byte, a player count byte, a UInt16 id and
					// statistics for each player, then the red and blue score bytes in team modes.
					// HandelNotifyMatchEnded reads it back in the same order.
					pw = Network.PacketWriter;
					pw.WriteByte((byte)NetworkPacketType.NotifyMatchEnded);
					pw.WriteByte((byte)levelScreen.AllPlayers.Count);
					foreach(Player player in levelScreen.AllPlayers)
					{
						pw.WriteUInt16(player.NetworkId);
						player.GetStatistics().WriteToPacket(pw);
					}

					if (GameStatus.Instance.IsAnyTeamMode)
					{
						// I'm hard coding team level score up to 255
						pw.WriteByte((byte)factionScores[(int)Faction.Red]);
						pw.WriteByte((byte)factionScores[(int)Faction.Blue]);
					}

					Network.SendDataToAll(pw, SendDataOptions.ReliableInOrder);
				}
			}
            else
            {
				// Offline tournaments rely on the exit timer. Other offline matches use 5 seconds
				// for a single human with no unlocks, and 30 seconds otherwise.
				if(!GameStatus.Instance.IsTournament)
				{
					if (levelScreen.GetHumanPlayerCount() == 1 && !hasUnlocks)
					{
						StartNextLevelCountDown(COUNTDOWN_TO_NEXT_LEVEL_DURATION_SHORT);
					}
					else
					{
						StartNextLevelCountDown();
					}
				}
            }
        }

        private void DisableInputAndFadeToGrey()
        {
            // Blends to the desaturated bloom over one second and stops player input.
            levelScreen.PostProcess.BloomLerpTo(BloomSettings.Desaturated, 1f);
            levelScreen.IsPlayerInputDisabled = true;
        }

        internal void UpdateScenarioWinConditionTextVisibility(bool isLeaderboardScreenShown)
        {
            // The scenario description shows only before the countdown, outside tournaments, and
            // while the leaderboard is hidden.
            bool showText = LevelState < LevelState.CountingDownToStartGame &&
                            !GameStatus.Instance.IsTournament &&
                            !isLeaderboardScreenShown;
            if (showText)
            {
                if (!scenarioDescText.IsActivated)
                {
                    scenarioDescText.Activate();
                }
            }
            else
            {
                if (scenarioDescText.IsActivated)
                {
                    scenarioDescText.Deactivate();
                }
            }
        }

        internal void StartExitLevelTimer(GameScreen screenDeactivated)
        {
			// The screen argument is not used. The signature matches screen OnDeactivated
			// callbacks so this can be assigned to them. ExitLevel runs 3 seconds later.
			this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, TOURNAMENT_EXIT_DURATION, ExitLevel));
		}

		internal void ExitLevel(EntityCommand e = null)
        {
			// Leaving before the match ends still gives every player OnLevelEnding(false) and
			// saves profiles. After PostGame that has already happened.
			if (LevelState < LevelState.PostGame)
			{
                foreach (Player player in levelScreen.AllPlayers)
                {
                    player.OnLevelEnding(false);
                }

                SquareHeroesGame.Instance.PersistPlayerProfiles();
            }
            SquareHeroesGame.Instance.ReturnToMenu();
        }
        
		internal Vector2 GetAveragePlayerSpawnPosition(Faction faction)
		{
			FactionSpawns spawns = null;
			// Returns the origin for a faction with no entry.
			if(factionSpawns.TryGetValue((int)faction, out spawns))
			{
				return spawns.GetAverageSpawnPos();
			}

			return Vector2.Zero;
		}

		/// <summary>
		/// Starts the spawning player with a specified delay locally.
		/// </summary>
		internal void StartSpawningPlayerLocally(Player player, Vector2 pos, float delay)
		{
			// Has three cases. A player already respawning gets their queued RespawnPlayerEvent
			// moved to the new time and position. A player waiting on a delayed respawn has that
			// flag cleared and the delayed event dropped, without queueing a new spawn. Any other
			// player gets a fresh RespawnPlayerEvent.
			if (player.IsRespawning)
			{
				// Try to find pending timed event that respawns this player.
				RespawnPlayerEvent rpe = null;
				// Searches pendingEvents only. An event added this frame is still in addedEvents
				// until the next HandlePendingEvents.
				foreach(TimedEvent te in pendingEvents)
				{
					rpe = te as RespawnPlayerEvent;
					if (rpe != null && rpe.ToRespawn == player)
					{
						break;
					}
					rpe = null;
				}

				if (rpe != null)
				{
					rpe.Time = parentScreen.TotalTime + delay;
					rpe.Position = pos;
				}
			}
			else if(player.IsRespawningDelayed)
			{
				player.IsRespawningDelayed = false;
				// Remove the pending RespawnPlayerDelayedEvent with this player
				foreach (TimedEvent te in pendingEvents)
				{
					RespawnPlayerDelayedEvent rpde = te as RespawnPlayerDelayedEvent;
					if (rpde != null && rpde.ToRespawn == player)
					{
						// Staged in removedEvents, since pendingEvents may be under enumeration.
						// HandlePendingEvents drops it.
						removedEvents.Add(rpde);
					}
				}
			}
			else
			{
				// A visible skull gives way to the ghost, which travels from the skull to the new
				// spawn point.
				if (player.Skull != null && player.Skull.IsActivated)
				{
					player.Skull.Deactivate();
					player.Ghost.SetTarget(player.Skull.Position, pos);
					player.Ghost.Activate();
				}

				if (player.ReplacementBot != null)
				{
					// The bot that stood in for this player is kicked before the player returns.
					SquareHeroesGame.Instance.KickPlayer(player.ReplacementBot, false);
					player.ReplacementBot = null;
				}

				player.IsRespawning = true;
				player.IsRespawningDelayed = false;
				AddTimedEvent(new RespawnPlayerEvent()
				{
					Time = parentScreen.TotalTime + delay,
					ToRespawn = player,
	                Position = pos,
				});

				if (player.IsBot)
				{
					// Bots warp in during the last half second of the delay, with the duration
					// clamped to 0.1–0.5. A delay of 2 gives a start of 1.5 and a duration of 0.5.
					// A delay of 0.4 gives 0 and 0.4, and 0.05 gives 0 and 0.1.
					float warpDelay = Math.Max(0f, delay - 0.5f);
					float warpDuration = MathHelper.Clamp(delay - warpDelay, 0.1f, 0.5f);
					player.WarpInBotParticles(pos, warpDelay, warpDuration);
				}
			}
		}

		internal void ApplyLevelStatus(LevelStatus levelStatus)
        {
            // Brings a client in line with the host. Player states come first, then the host's
            // state is replayed, then the first-kill flag, gnome status and team scores.
            ApplyPlayerStates(levelStatus.PlayerStates);

            switch (levelStatus.LevelState)
            {
                case LevelState.CountingDownToStartGame:
                    // The client countdown adds the host latency to the host's elapsed seconds itself.
                    TransitionToCountingDownToLevelStart(levelStatus.Seconds);
                    break;
                case LevelState.InGame:
                    // The remaining match time is reduced by the latency the message spent in
                    // transit.
                    SecondsRemainingTillMatchEnd = levelStatus.Seconds - Network.HostLatency;
                    TransitionToInGame();
                    break;
                case LevelState.PostGame:
					// The timer is left at 1/120 second so it is all but expired when
					// TransitionToInGame arms it. The next-update post-game transition then
					// follows with the host's remaining countdown minus latency.
					SecondsRemainingTillMatchEnd = 1f / 120;
                    TransitionToInGame();
                    TransitionToPostGameOnNextUpdate(levelStatus.Seconds - Network.HostLatency);
                    break;
                case LevelState.WaitingForPlayers:
                    break;
            }

			IsFirstKillDone = levelStatus.IsFirstKillDone;

            if (GameStatus.Instance.IsAnyGnomeMode)
            {
                gnomeSpawnManager.ApplyStatus(levelStatus.GnomeSpawnManagerStatus);
				gnomeSpawnManager.Gnome.ApplyStatus(levelStatus.GnomeStatus);
            }

			if (GameStatus.Instance.IsAnyTeamMode)
			{
				SetFactionScore(Faction.Red, levelStatus.RedScore);
				SetFactionScore(Faction.Blue, levelStatus.BlueScore);
			}
        }

        internal void StartLevel(KeyValuePair<ushort, PlayerState>[] playerStates)
        {
            // States are applied first, so positions and readiness are in place before the
            // countdown spawns anyone.
            ApplyPlayerStates(playerStates);
            TransitionToCountingDownToLevelStart();
        }
        #region End Level Auto Detection

        private void DetectFinalEndLevel()
        {
            // Final-level rule with one local human against the alien king. If the human is dead
            // the run is lost, and if the king is dead it is won. With several local humans the
            // last one found is used.
            Player humanPlayer = null;
            Player alienKing = null;

            foreach (Player player in levelScreen.AllPlayers)
            {
                if (player.IsLocalHumanPlayer)
                {
                    humanPlayer = player;
				}
				else if(player.IsAlienKing)
				{
					alienKing = player;
				}
			}

			if (!humanPlayer.IsAlive)
			{
				TransitionToEndOfTournament(false, humanPlayer);
			}
			else if (!alienKing.IsAlive)
			{
				// You won!
				TransitionToEndOfTournament(true, humanPlayer);
			}
        }

        internal void DetectEndLevelOnPlayerKilled()
        {
            // Only the authority during InGame checks this. The final level uses its own rule.
            // Coop counts living non-spectators, and a bot whose BotInstance.Character is 0 sets
            // foundAlienKing while everyone else counts as human.
            if (IsStartMatchAuthority)
            {
                if (LevelState == LevelState.InGame)
                {
                    if (GameStatus.Instance.IsFinalLevel)
                    {
                        DetectFinalEndLevel();
                    }
                    else if (GameStatus.Instance.IsAnyCoopMode && LevelState != LevelState.PostGame)
                    {
                        int humanPlayerCount = 0;
                        bool foundAlienKing = false;

                        foreach (Player player in levelScreen.AllPlayers)
                        {
                            if (player.IsAlive && !player.PlayerInstanceSettings.JoinedAsSpectator)
                            {
                                if (player.IsBot && player.PlayerInstanceSettings.BotInstance.Character == 0)
                                {
                                    foundAlienKing = true;
                                }
                                else
                                {
                                    humanPlayerCount++;
                                }
                            }
                        }

                        // The level ends when no humans remain, or in Kingslayer when the king is
                        // gone. PostGame comes 3 seconds later with the 30-second next-level
                        // countdown.
                        if (humanPlayerCount == 0 || (!foundAlienKing && GameStatus.Instance.IsKingslayerMode))
                        {
                            this.transitionIntoPostGameSecondsTillNextLevel = COUNTDOWN_TO_NEXT_LEVEL_DURATION;
                            AddTimedEvent(new TimedEvent()
                            {
                                Time = parentScreen.TotalTime + 3,
                                EventDone = this.OnTransitionIntoPostGame
                            });
                        }
                    }
                }
            }
        }

        internal bool DetectLastAliveEndOfLevel(GameMode mode)
        {
            bool lastAliveEnd = false;
            switch (mode)
            {
                // In StayAlive Score holds lives. The match ends when fewer than two
                // non-spectators have lives left, or in a tournament when no local human does.
                // Lives of 2, 0 and 0 among three players end it.
                case GameMode.StayAlive:
                    int activeHumanCount = 0;
                    int activeAuthHumanCount = 0;
                    foreach(Player player in levelScreen.AllPlayers)
                    {
                        if (player.Score > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator)
                        {
                            activeHumanCount++;
                            if (player.IsLocalHumanPlayer)
                            {
                                activeAuthHumanCount++;
                            }
                        }
                    }
                    if (activeHumanCount < 2 ||
                        (GameStatus.Instance.IsTournament && activeAuthHumanCount == 0))
                    {
                        lastAliveEnd = true;
                    }
                    break;

                case GameMode.TeamStayAlive:
                    int redCount = 0;
                    int blueCount = 0;
                    foreach (Player player in levelScreen.AllPlayers)
                    {
                        // Players who are alive or queued to respawn still count for their team,
                        // and anyone not Red counts as Blue.
                        if ((player.IsAlive || player.IsRespawning || player.IsRespawningDelayed) && !player.PlayerInstanceSettings.JoinedAsSpectator)
                        {
                            if (player.Faction == Faction.Red)
                            {
                                redCount++;
                            }
                            else
                            {
                                blueCount++;
                            }
                        }
                    }

                    // A team is out only when nobody is alive or respawning and its lives score is
                    // 0.
                    if ((redCount == 0 && factionScores[(int)Faction.Red] == 0) || 
                        (blueCount == 0 && factionScores[(int)Faction.Blue] == 0))
                    {
                        lastAliveEnd = true;
                    }
                    break;

                default:
                    throw new NotImplementedException();
            }

            return lastAliveEnd;
        }

        internal void DetectEndLevelOnScoreOrKill()
        {
            // Authority-only, during InGame. Timed matches return early because they end through
            // the countdown timer.
            if (IsStartMatchAuthority)
            {
                if (LevelState == LevelState.InGame)
                {
                    if (GameStatus.Instance.IsFinalLevel)
                    {
                        DetectFinalEndLevel();
                    }
                    else
                    {
                        var winCondition = GameStatus.Instance.Scenario.WinConditionOption;
                        if (winCondition.Condition == WinCondition.Minutes)
                        {
                            return;
                        }

                        GameMode mode = GameStatus.Instance.Scenario.Mode;
                        int winValue = winCondition.Value;
                        bool endLevel = false;
                        switch (mode)
                        {
                            case GameMode.Deathmatch:
                                foreach (Player p in levelScreen.AllPlayers)
                                {
                                    // Any single player reaching the kill target ends the match.
                                    // With a target of 10, a player at 10 kills triggers it.
                                    if (p.PlayerKills >= winValue)
                                    {
                                        endLevel = true;
                                        break;
                                    }
                                }
                                break;

                            case GameMode.GnomeHunt:
                                foreach (Player p in levelScreen.AllPlayers)
                                {
                                    if (p.Score >= winValue)
                                    {
                                        endLevel = true;
                                        break;
                                    }
                                }
                                break;

                            case GameMode.TeamDeathmatch:
                            case GameMode.TeamGnomeHunt:
                                // Team modes end when either team's score reaches the win value.
                                if (factionScores[(int)Faction.Red] >= winValue ||
                                    factionScores[(int)Faction.Blue] >= winValue)
                                {
                                    endLevel = true;
                                }
                                break;

                            case GameMode.StayAlive:
                            case GameMode.TeamStayAlive:
                                endLevel = DetectLastAliveEndOfLevel(mode);
                                break;

                            case GameMode.Survival:
                                // Survival never ends from score or kills here.
                                break;

                            default:
                                throw new NotImplementedException();
                        }

                        if (endLevel)
                        {
                            TransitionToPostGame();
                        }
                    }
                }
            }
        }
        #endregion

        #region Public Methods

        internal int WinningMarginKills(Player otherPlayer)
        {
            // Absolute gap between this player's kills and the best of everyone else. A player on
            // 7 against a best of 4 gives 3, and a player on 2 against 4 gives 2.
            int topKills = 0;
            foreach(Player player in levelScreen.AllPlayers)
            {
                if (player != otherPlayer)
                {
                    topKills = Math.Max(topKills, player.PlayerKills);
                }
            }

            return Math.Abs(otherPlayer.PlayerKills - topKills);
        }

        internal int WinningMarginScore(Player otherPlayer)
        {
            // Same gap computed on Score.
            int topScore = 0;
            foreach (Player player in levelScreen.AllPlayers)
            {
				if (player != otherPlayer)
                {
                    topScore = Math.Max(topScore, player.Score);
                }
            }

            return Math.Abs(otherPlayer.Score - topScore);
        }

        internal int WinningMarginAlienKills(Player otherPlayer)
        {
            // Same gap computed on AlienKills.
            int topAlienKills = 0;
            foreach (Player player in levelScreen.AllPlayers)
            {
				if (player != otherPlayer)
				{
                    topAlienKills = Math.Max(topAlienKills, player.AlienKills);
                }
            }

            return Math.Abs(otherPlayer.AlienKills - topAlienKills);
        }

        internal void StartRespawningPlayerDelayed(Player player)
        {
            // The delayed respawn event fires PLAYER_SPAWN_WAIT (3 s) plus the player's death
            // animation length later.
            player.IsRespawningDelayed = true;
            AddTimedEvent(new RespawnPlayerDelayedEvent()
            {
                Time = parentScreen.TotalTime + PLAYER_SPAWN_WAIT + player.DeathAnimDuration,
                ToRespawn = player,
            });
        }
		#endregion

		#region Public Interface
		public ObjectiveArrow TrackObjectiveEntity(Entity entity, Vector2 offset)
		{
            // Don't add a limit here, objectives need to be pointed at
            // regardless so it wouldn't be robust.
			ObjectiveArrow arrowEntity = ObjectiveArrows.Fetch();
			// Callers get null when the cache yields no arrow.
			if (arrowEntity == null)
			{
				return null;
			}
            arrowEntity.TrackEntity(entity, offset);
            return arrowEntity;
        }

		public ParticleEmitterEntity SpawnBloodSpurt(Vector2 pos, Vector2 direction, ClipEntity3D attachToClip, float duration = 0.12f, float positionZ = 0.3f)
		{
			ParticleEmitterEntity spurtEntity = BloodSpurts.Fetch();

			// The pool holds ten emitters, and a null fetch means no spurt this time.
			if (spurtEntity == null)
			{
				return null;
			}

			// The position is given depth positionZ, 0.3 by default.
			spurtEntity.Position = new Vector3(pos, positionZ);

			if (attachToClip != null)
			{
				spurtEntity.ParentClip = attachToClip;
				// The offset from the clip is stored so the spurt follows the clip as it moves.
				spurtEntity.ParentClipOffset = pos - attachToClip.Position;
			}

			spurtEntity.emitter.AdditionalVelocity = new Vector3(direction, 0);
			spurtEntity.Activate();

			// The burst length is set after Activate. The emitter deactivates itself when the
			// burst ends, which returns it to the pool through BloodDeactivated.
			spurtEntity.EmitBurstTime = duration;
			spurtEntity.EmitBurstDeactivateWhenDone = true;

			return spurtEntity;
		}

		public Enemy SpawnEnemy(string poolName, Vector2 position)
        {
            // Null when the pool is empty. The enemy is positioned before it is activated.
            Enemy e = FetchEnemyFromCache(poolName);
            if (e != null)
            {
                e.SetPosition(position);
                e.Activate();
            }
            return e;
        }

		public Enemy FetchEnemyFromCache(string poolName, Enemy enemy = null)
		{
			// The pool name must exist in Enemies, because a missing key makes the indexer throw
			// KeyNotFoundException.
			CacheList<Enemy> enemyList = Enemies[poolName];
			if (enemy == null)
			{
				return enemyList.Fetch();
			}
			else
			{
				// With an enemy given, that specific instance is removed from the pool and
				// returned, for callers that already hold it.
				enemyList.RemoveSpecificObject(enemy);
				return enemy;
			}
		}

		public void InsertEnemy(Enemy e)
		{
			// Enemies return to the pool named by their own PoolName, set in Initialize.
			CacheList<Enemy> enemyList = Enemies[e.PoolName];
			enemyList.Insert(e);
		}

		public Vector2 GetNextSpawnPosition(Faction faction)
        {
            FactionSpawns spawns = null;
            // Returns the origin for a faction with no entry, for example before Initialize.
            if (factionSpawns.TryGetValue((int)faction, out spawns))
            {
                return spawns.GetNextSpawnPos();
            }

            return Vector2.Zero;
        }

		public Vector2 GetSpawnPos(Player player)
		{
			// In coop and team modes players spawn near a teammate, otherwise at a random marker
			// of their faction.
			if (GameStatus.Instance.IsAnyCoopMode ||
				GameStatus.Instance.IsAnyTeamMode)
			{
				return GetSpawnPositionCloseToComrades(player.Faction);
			}
			else
			{
				return GetRandomSpawnPosition(player.Faction);
			}
        }

        public void RespawnPlayer(Player player)
        {
            Vector2 pos = GetSpawnPos(player);
            
            // Uses the two-argument overload, which applies PLAYER_SPAWN_DURATION (2 s).
            StartSpawningPlayer(player, pos);
        }

        public void StartSpawningPlayer(Player player, Vector2 pos, float delay)
        {
			// The flag is cleared first, so on this path StartSpawningPlayerLocally takes its
			// respawning or fresh-spawn branch, not its delayed-cancel branch.
			player.IsRespawningDelayed = false;
            StartSpawningPlayerLocally(player, pos, delay);
            if (levelScreen.IsNetworkEnabled)
            {
                // In network games the same spawn and delay are sent to the other machines.
                Network.SendPlayerSpawn(player, pos, delay);
            }

            // Need to generate a new bot path if this is a bot.
            if (player.IsBot)
            {
                ((LocalBotController)player.playerController).GeneratePathForSpawnPos(pos);
            }
        }

		public void SpawnPlayerInstantly(Player player, Vector2 pos)
        {
			// Force reset any running ghost.
			if (player.Ghost != null && player.Ghost.IsActivated)
			{
				player.Ghost.Deactivate();
			}

            // LevelScreen places and activates the player with no delay.
            levelScreen.SpawnPlayer(player, pos);
        }

        public Pickup SpawnPickup(PickupType pickupType, Vector2 position)
        {
            Pickup pickup = null;

            CacheQueue<Pickup> pickups = null;
            // Null when the type has no pool or its pool is empty.
            if (Pickups.TryGetValue((int)pickupType, out pickups))
            {
                pickup = pickups.Fetch();
            }

            if (pickup != null)
            {
                pickup.SetPosition(position);
                pickup.Activate();
            }
            return pickup;
        }

        public void SpawnLootSpray(SquareHeroesEntity entity, Vector2 offset, Vector2 direction, int lootValue, PickupType pickupType, float speed, double timeGap)
        {
            // Splits lootValue into pickups worth GetPickupValue each. Each one is launched along
            // direction plus (0.7·rand − 0.35) times the perpendicular. rand comes from FastHash
            // of the entity id plus the index, so the same entity always sprays the same pattern,
            // and rand 0.5 goes straight along direction.
            Vector2 perpendicular = VectorUtils.GetPerpendicular(direction) * 0.7f;
            Vector2 randomDir = perpendicular * 0.5f;

            // Loops until the value is used up. A value of 25 with pickups worth 10 launches
            // three, at 0, timeGap and 2·timeGap.
            for (uint i = 0; lootValue > 0; i++)
            {
                SpawnLootEvent e = LootSpawners.Fetch();
                if (e == null)
                {
                    // When the loot event pool is exhausted the rest of the spray is dropped.
                    return;
                }

                float rand = FastHash.GetHashFloat((uint)entity.Id + i);
                Vector2 trajectory = direction - randomDir + perpendicular * rand;
                trajectory.Normalize();

                e.PickupType = pickupType;
                e.Entity = entity;
                e.Offset = offset;
                e.Velocity = speed * trajectory;
                // Takes the fractional part of rand·23 and centers it, giving a spin between −10
                // and 10. rand 0.5 gives 11.5 % 1 = 0.5, so no spin.
                e.AngularImpulse = 20 * (rand * 23 % 1 - 0.5f);
                e.Time = parentScreen.TotalTime + timeGap * i;
                AddTimedEvent(e);

                lootValue -= Pickup.GetPickupValue(pickupType);
            }
        }

        public void NetworkSpawnGnome(int levelMarkerIndex, float secondsSinceSent)
        {
            gnomeSpawnManager.NetworkStartSpawningGnome(levelMarkerIndex, secondsSinceSent);
        }

        public void NetworkTeamCapturedGnome(Faction faction)
        {
            gnomeSpawnManager.NetworkTeamCaptureGnome(faction);
        }

        public void NetworkPlayerCapturedGnome(ushort networkId)
        {
            gnomeSpawnManager.NetworkPlayerCapturedGnome(networkId);
        }

        public void HandelNotifyReady(NetworkMachine sender)
        {
            // Every player owned by the sending machine becomes ready.
            foreach (Player player in levelScreen.AllPlayers)
            {
                if (player.NetworkGamer != null && player.NetworkGamer.Machine == sender)
                {
                    player.IsReady = true;
                }
            }

			// Before play, coop and stay-alive wait for every human. Other modes start the
			// countdown on any ready message.
			if (LevelState < LevelState.InGame)
			{
				if (GameStatus.Instance.IsAnyCoopMode ||
					(GameStatus.Instance.IsAnyStayAliveMode))
				{
					if (AreAllHumansReady())
					{
						TransitionToCountingDownToLevelStart();
					}
				}
				else
				{
					TransitionToCountingDownToLevelStart();
				}
			}
        }

		private bool AreAllHumansReady()
		{
			foreach (Player player in levelScreen.AllPlayers)
			{
				// Bots are skipped, so a level with only bots counts as all ready.
				if (!player.IsBot && !player.IsReady)
				{
					return false;
				}
			}
			return true;
		}

		private bool AreAnyHumansReady()
		{
			foreach (Player player in levelScreen.AllPlayers)
			{
				// True as soon as any non-bot player is ready.
				if (!player.IsBot && player.IsReady)
				{
					return true;
				}
			}
			return false;
		}

		public void HandelNotifyMatchEnded(PacketReader reader)
        {
            // First handle player stats.
            int numPlayers = reader.ReadByte();
            for (int i = 0; i < numPlayers; i++)
            {
                // Statistics are read even for unknown ids so the rest of the packet stays
                // aligned.
                ushort networkId = reader.ReadUInt16();
                PlayerStatistics stats = PlayerStatistics.ReadFromPacket(reader);
                Player player;
                if (NetworkLevelManager.TryGetPlayer(networkId, out player))
                {
                    player.ApplyStatistics(stats);
                }
            }

            // Now, if this is a team game, set the faction score.
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                // Team scores follow as single bytes, in the order the host wrote them.
                int redScore = reader.ReadByte();
                int blueScore = reader.ReadByte();

                SetFactionScore(Faction.Red, redScore);
                SetFactionScore(Faction.Blue, blueScore);
            }

			HasBeenNotifiedMatchEnded = true;
            // Runs the same end logic as the host. NaN gives clients a countdown of 30 seconds
            // minus latency.
            TransitionToPostGame();
        }

		public int AddToFactionScore(Faction faction, int amount)
		{
			int oldScore = factionScores[(int)faction];

			// Scores change only during InGame. Otherwise the old score comes back unchanged.
			if (LevelState == LevelState.InGame)
			{
				int score = oldScore + amount;
				// The stored score is clamped at 0 but the return value is not. Old 1 plus −3
				// stores 0 and returns −2.
				SetFactionScore(faction, Math.Max(0, score));

				return score;
			}
			else
			{
				return oldScore;
			}
		}

        public void PauseAnyCountdownTimer()
        {
            // Does nothing when there is no timer.
            if (countdownTimer != null)
            {
                countdownTimer.Pause();
            }
        }

        public void ResumeAnyCountdownTimer()
        {
            if (countdownTimer != null)
            {
                countdownTimer.Resume();
            }
		}

		#region Levels
		public float ScreenDepthMin { get { return Settings.ScreenDepthMin; } }
		public float ScreenDepthMax { get { return Settings.ScreenDepthMax; } }
		public float DefaultCameraZ { get { return Settings.DefaultCameraZ; } }

        #endregion

        public bool NewPlayersShouldJoinAsSpectators
		{
			get
			{
				// True in coop and stay-alive once the countdown has begun, so late joiners cannot
				// enter a running round.
				return (GameStatus.Instance.IsAnyCoopMode ||
				GameStatus.Instance.IsAnyStayAliveMode) &&
				!(LevelState < LevelState.CountingDownToStartGame);
			}
		}
        #endregion

        #region Game Logic
        public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);
			// Must run before Initialize, which reads Settings throughout.
			Settings = CastSettings<LevelControllerSettings>(settings);
		}

        public override void Initialize(GameScreen parentScreen)
		{
			// Order matters. Spawn entries exist for every faction before markers are sorted into
			// them. Physics must exist before TerrainBody is chosen. Pools come before anything
			// can spawn, and OnLevelStarted is queued last.
			base.Initialize(parentScreen);
			levelScreen = (LevelScreen)parentScreen;

			// Every level starts waiting for players.
			LevelState = LevelState.WaitingForPlayers;

			foreach (Faction faction in Enum.GetValues(typeof(Faction)))
            {
                factionSpawns.Add((int)faction, new FactionSpawns(levelScreen));
            }

            // Only PlayerSpawn markers are used. Each goes to the entry for its own faction.
            List<LevelMarker> spawns = parentScreen.GetAllEntities<LevelMarker>().FindAll(m => m.MarkerType == LevelMarkerType.PlayerSpawn);
            foreach (LevelMarker spawn in spawns)
            {
                factionSpawns[(int)spawn.Settings.Faction].PlayerSpawns.Add(spawn);
            }

            if (!String.IsNullOrEmpty(Settings.CollisionFile))
            {
                // Every polygon in the collision file becomes a fixture of one static body in
                // category Cat1. That is the category IsPointVisibleFrom ray-tests.
                PhysicsStructureSettings pss = new PhysicsStructureSettings();
                pss.Bodies.Add(new BodySettings());
                pss.Bodies[0].IsStatic = true;

                List<Vector2[]> verts = parentScreen.Content.Load<List<Vector2[]>>(Settings.CollisionFile);
                foreach (Vector2[] polygon in verts)
                {
                    FixtureSettings fs = new FixtureSettings();
                    fs.Verts = polygon;
                    fs.CollisionCategories = Category.Cat1;
                    pss.Bodies[0].Fixtures.Add(fs);
                }

                this.physics = pss.CreateStructure(parentScreen.Physics.World, Vector2.Zero, true);
            }

            if (Settings.Physics != null)
            {
                // Settings.Physics either creates the structure or is added to the one built from
                // the collision file.
                if (this.physics == null)
                {
                    //Add a body
                    this.physics = Settings.Physics.CreateStructure(parentScreen.Physics.World, Vector2.Zero, true);
                }
                else
                {
                    Settings.Physics.AddToStructure(this.physics, parentScreen.Physics.World, Vector2.Zero, true);
                }
            }

            foreach (Body b in this.physics.Bodies)
            {
                // The first static body found becomes TerrainBody.
                if (b.IsStatic)
                {
                    this.TerrainBody = b;
                    break;
                }
            }

			// Load objective arrow cache.
			ClipEntity3DSettings arrowSettings = parentScreen.ParentGame.Content.Load<ClipEntity3DSettings>("Props\\ObjectiveArrow");
			// Arrows are built on demand by the pool up to MaxObjectiveArrows, each wired to
			// return itself on deactivation.
			ObjectiveArrows = new CacheQueue<ObjectiveArrow>(Settings.MaxObjectiveArrows, () =>
			{
				ObjectiveArrow arrow = (ObjectiveArrow)arrowSettings.CreateEntity();
				arrow.Initialize(parentScreen);
				arrow.Deactivated += ArrowDeactivated;
				return arrow;
			});

			// Load blood splurt cache.
			ParticleEmitterSettings bloodSettings = new ParticleEmitterSettings("Particles\\BloodPlumeDefault");
			BloodSpurts = new CacheQueue<ParticleEmitterEntity>(10, () =>
			{
				ParticleEmitterEntity emitter = (ParticleEmitterEntity)bloodSettings.CreateEntity();
				emitter.Initialize(parentScreen);
				emitter.Deactivated += BloodDeactivated;
				return emitter;
			});

			enemySettings = parentScreen.ParentGame.Content.Load<List<EnemySettings>>("Enemies\\EnemySettings");
            foreach (EnemyPool pool in Settings.Enemies)
			{
				// Unnamed pools, and pools limited to other game modes, are skipped.
				if (String.IsNullOrEmpty(pool.PoolName))
				{
					continue;
				}

                if (pool.OnlyForModes != null && pool.OnlyForModes.Count > 0)
                {
                    if (!pool.OnlyForModes.Contains(GameStatus.Instance.Scenario.Mode))
                    {
                        continue;
                    }
                }

				CacheList<Enemy> enemyCacheList = null;
				// Pools sharing a name are merged into one list.
				if (!Enemies.TryGetValue(pool.PoolName, out enemyCacheList))
				{
					enemyCacheList = new CacheList<Enemy>();
					Enemies[pool.PoolName] = enemyCacheList;
				}

				List<Enemy> poolEnemies = new List<Enemy>();

				foreach (EnemyInstances eis in pool.EnemyTypes)
				{
					EnemySettings settings = enemySettings.Find(e => e.TemplateName == eis.TemplateName);				
					if (settings != null)
					{
						// Builds MaxActiveInstances enemies for each template found. Templates
						// without settings add none.
						for (int i = 0; i < eis.MaxActiveInstances; i++)
						{												
							Enemy enemy = (Enemy)settings.CreateEntity();
							enemy.Initialize(parentScreen);
							enemy.PoolName = pool.PoolName;
							enemy.Deactivated += EnemyDeactivated;

							poolEnemies.Add(enemy);
						}
					}
				}

				// shuffle added enemies
				if (pool.EnemyTypes.Count > 0)
				{
					// Deterministic shuffle. The swap index depends only on i and the count, so a
					// pool of a given size is mixed the same way on every load. With 4 enemies
					// each index swaps with FastHash(i) % 4.
					for (int i = 0; i < poolEnemies.Count; ++i)
					{
						uint hashId = FastHash.GetHash((uint)i);
						int swapIndex = (int)(hashId % (uint)poolEnemies.Count);
						if (i != swapIndex)
						{
							Enemy tempEnemy = poolEnemies[i];
							poolEnemies[i] = poolEnemies[swapIndex];
							poolEnemies[swapIndex] = tempEnemy;
						}
					}
				}

				foreach (Enemy e in poolEnemies)
				{
					enemyCacheList.Insert(e);
				}				
			}

            pickupSettings = parentScreen.ParentGame.Content.Load<List<PickupSettings>>("Props/PickupSettings");
            foreach (PickupsInLevel pis in Settings.Pickups)
            {
                PickupSettings ps = pickupSettings.Find(p => p.PickupType == pis.PickupType);
                if (ps != null)
                {
                    // Pickup pools build entities on demand up to the level's MaxActiveInstances
                    // for that type.
                    Pickups[(int)ps.PickupType] = new CacheQueue<Pickup>(pis.MaxActiveInstances, () =>
                    {
                        Pickup pickup = (Pickup)ps.CreateEntity();
                        pickup.Initialize(parentScreen);
                        pickup.Deactivated += PickupDeactivated;
                        return pickup;
                    });
                }
            }

            // Up to 50 loot events can be in flight at once.
            LootSpawners = new CacheQueue<SpawnLootEvent>(50, () =>
            {
                SpawnLootEvent spawnLootEvent = new SpawnLootEvent();
                spawnLootEvent.EventDone += SpawnPickupEventDone;
                return spawnLootEvent;
            });

            if (Settings.Events != null)
            {
                // Scripted events go straight into pendingEvents, since nothing is enumerating it
                // yet.
                this.pendingEvents.AddRange(Settings.Events);
            }

			switch(GameStatus.Instance.Scenario.WinConditionOption.Condition)
            {
                // Only Minutes gets an on-screen LevelTimer. Every other condition leaves
                // countdownTimer null.
                case WinCondition.Minutes:
                    this.countdownTimer = (LevelTimer)parentScreen.AddText(SCREEN_TEXT_FONT, "", Color.White, new Vector2(0.06f),
                        new Vector2(-0.05432434f, -0.48f), new Vector2(0.1086486f, 0.06486486f), HorizontalAlignment.Center, true, false, "SquareHeroes.Entities.LevelTimer,SquareHeroesTypes");
                    break;
                case WinCondition.Kills:
                    break;
                case WinCondition.TeamKills:
                    break;
                case WinCondition.Gnomes:
                    break;
            }

			var gameMode = GameStatus.Instance.Scenario.Mode;
            switch (gameMode)
            {
                case GameMode.GnomeHunt:
                case GameMode.TeamGnomeHunt:
                    {
                        GnomeSpawnManagerSettings settings = new GnomeSpawnManagerSettings();
						// The manager stays inactive until TransitionToInGame.
						settings.ActivateByDefault = false;
                        this.gnomeSpawnManager = (GnomeSpawnManager)settings.CreateEntity();
                        this.gnomeSpawnManager.Initialize(this.levelScreen);
                        break;
                    }
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                // Team score texts are created hidden and shown in TransitionToInGame.
                this.redTeamScoreText = parentScreen.AddText(SCREEN_TEXT_FONT, "0", Color.Red, new Vector2(TEAM_SCORE_SIZE), TEAM_SCORE_RED_POS, true);
                this.redTeamScoreText.Deactivate();

                this.blueTeamScoreText = parentScreen.AddText(SCREEN_TEXT_FONT, "0", Color.Blue, new Vector2(TEAM_SCORE_SIZE), TEAM_SCORE_BLUE_POS, true);
                this.blueTeamScoreText.Deactivate();
            }

            this.waitingForPlayersText = parentScreen.AddText(SCREEN_TEXT_FONT, Strings.InGameText_WaitingForOtherPlayers, Color.White, new Vector2(0.06f),
                new Vector2(-0.45f, 0.2f), new Vector2(0.9f, TEAM_SCORE_SIZE), HorizontalAlignment.Center, true,  false);

			matchStartingText = MatchStartingText.CreateInstance(parentScreen, SCREEN_TEXT_FONT);

			nextLevelCountdownText = NextLevelStartingText.CreateInstance(parentScreen, SCREEN_TEXT_FONT);

			var leaderboardScreen = parentScreen.ParentGame.GetScreen<InGameLeaderboard>();
			string description = GameStatus.Instance.Scenario.GetDescription();
			if (leaderboardScreen != null)
			{
				// Timed matches and tournament hubs show no leaderboard heading. Otherwise the
				// scenario description is used.
				if (GameStatus.Instance.IsTimeWinCondition || GameStatus.Instance.IsTournamentHubLevel)
				{
					leaderboardScreen.HeadingText = string.Empty;
				}
				else
				{
					leaderboardScreen.HeadingText = description;
				}
			}
			this.scenarioDescText = parentScreen.AddText(SCREEN_TEXT_FONT, description, Color.White, new Vector2(0.05f),
                new Vector2(-0.45f, -0.46f), new Vector2(0.9f, 0.06f), HorizontalAlignment.Center, true, !GameStatus.Instance.IsTournamentHubLevel);

			if (!GameStatus.Instance.IsAnyTeamMode && 
				!GameStatus.Instance.IsTournamentHubLevel &&
				!GameStatus.Instance.IsKingslayerMode)
		    {
		        string path = "Screens/MiniLeaderboard";
		        // The first two settings entries are the background image and the grid. Both are
		        // moved against the right edge (half the aspect ratio) and the y = −0.5 edge. With
		        // aspect 16/9 and a 0.4-wide background, x = 0.889 − 0.2 ≈ 0.689.
		        var miniLeaderboardSettings = (this.parentScreen.ParentGame.Content as ContentTracker).LoadFromData<List<EntitySettings>>(path);
				ImageSettings bgSettings = miniLeaderboardSettings[0] as ImageSettings;
				GridSettings gridSettings = miniLeaderboardSettings[1] as GridSettings;
				float rightEdge = this.parentScreen.ParentGame.ScreenAspectRatio * 0.5f;
                Vector2 translate = new Vector2(rightEdge - bgSettings.Size.X * 0.5f, -0.5f + bgSettings.Size.Y * 0.5f);
                bgSettings.Transform(bgSettings, Vector2.One, translate);
                Entity baseEntity = bgSettings.CreateEntity();
				baseEntity.Initialize(parentScreen);
				baseEntity.Activate();

                gridSettings.Transform(gridSettings, Vector2.One, translate);
                miniLeaderboard = gridSettings.CreateEntity() as MiniLeaderboard;
                miniLeaderboard.Initialize(parentScreen);
                miniLeaderboard.Activate();
                // The mini leaderboard only displays and does not allow row selection.
                miniLeaderboard.CanSelectRows = false;
			}

			// OnLevelStarted fires 0.4 seconds after Initialize.
			AddTimedEvent(new TimedEvent()
			{
				EventDone = OnLevelStarted,
				Time = parentScreen.TotalTime + PLAYER_FIRST_SPAWN_DURATION,
			});
        }

		public override void Update(float dt)
		{
			base.Update(dt);

			// Timed events run before the state checks, so transitions they trigger are seen this
			// frame.
			HandlePendingEvents();

			// Check if the host should move onto the next stage.
			if (GameStatus.Instance.IsAnyCoopMode)
			{
				// A coop host waits after the first human is ready. It starts the countdown when
				// everyone is ready, or after WAIT_FOR_ALL_PLAYERS_TIME (20 s). If the first is
				// ready at t = 5, the countdown starts by t = 25 at the latest.
				if (Network.IsHost && LevelState == LevelState.WaitingForPlayers)
				{
					if (timeFirstPlayerReady == null)
					{
						if (AreAnyHumansReady())
						{
							timeFirstPlayerReady = parentScreen.TotalTime;
						}
					}
					else
					{
						if (AreAllHumansReady() ||
						 (AreAnyHumansReady() &&
						  (parentScreen.TotalTime - timeFirstPlayerReady.Value) > WAIT_FOR_ALL_PLAYERS_TIME))
						{
							TransitionToCountingDownToLevelStart();
						}
					}
				}
			}

			// Fade out pre-game countdown sound.
			if (LevelState > LevelState.CountingDownToStartGame)
			{
				if (preGameLoopCue != null && preGameLoopCue.IsPlaying)
				{
					// Volume drops by dt per frame, so a full-volume loop fades out in about one
					// second and is then stopped.
					preGameLoopCue.Sound.Volume = Math.Max(0, preGameLoopCue.Sound.Volume - dt);
					if (preGameLoopCue.Sound.Volume <= 0)
					{
						preGameLoopCue.Stop();
						preGameLoopCue = null;
					}
				}
			}

            // Check for flashing team score text.
		    if (LevelState == LevelState.InGame &&
                GameStatus.Instance.IsAnyTeamMode &&
                GameStatus.Instance.Scenario.WinConditionOption.Condition != WinCondition.Minutes)
		    {
                // In team matches without a time limit, scoreDiff is the points still needed to
                // win (TeamDeathmatch, TeamGnomeHunt) or the lives left (TeamStayAlive).
                int scoreRedDiff = 0;
                int scoreBlueDiff = 0;

                switch(GameStatus.Instance.Scenario.Mode)
                {
                    case GameMode.TeamDeathmatch:
                    case GameMode.TeamGnomeHunt:
                        int winScore = GameStatus.Instance.Scenario.WinConditionOption.Value;

                        scoreRedDiff = winScore - factionScores[(int)Faction.Red];
                        scoreBlueDiff = winScore - factionScores[(int)Faction.Blue];
                        break;

                    case GameMode.TeamStayAlive:
                        scoreRedDiff = factionScores[(int)Faction.Red];
                        scoreBlueDiff = factionScores[(int)Faction.Blue];
                        break;
                }

                if (this.redTeamScoreText != null)
                {
                    this.redTeamScoreText.Tint = FlashScoreText(this.redTeamScoreText, scoreRedDiff);
                }
                if (this.blueTeamScoreText != null)
                {
                    this.blueTeamScoreText.Tint = FlashScoreText(this.blueTeamScoreText, scoreBlueDiff);
                }
		    }
		}

		private Color FlashScoreText(Text uiText, int scoreDiff)
		{
			// Above 2 the text keeps its normal tint.
			if (scoreDiff > 2)
			{
				return uiText.Settings.Tint;
			}

			// Flash frequency rises as the gap shrinks: 2 gives 5, 1 gives 10 and 0 gives 15
			// radians per second. The sine blends between the normal tint and white.
			float freq = 5f * (3f - scoreDiff);
			return Color.Lerp(uiText.Settings.Tint, Color.White, 0.5f * (1f + (float)Math.Sin(parentScreen.TotalTime * freq)));
		}
        #endregion

        #region UI/Entities/Scripting
        public const string SCREEN_TEXT_FONT = "Fonts\\MenuFontBold";

		public const float TEAM_SCORE_SIZE = 0.1f;
		/// <summary>
		/// Added to the player's death animation length in StartRespawningPlayerDelayed.
		/// </summary>
		public const float PLAYER_SPAWN_WAIT = 3;
		public const float PLAYER_FIRST_SPAWN_DURATION = 0.4f;
		public const float PLAYER_SPAWN_DURATION = 2f;
		public const float TOURNAMENT_EXIT_DURATION = 3f;
		/// <summary>
		/// Upper bound on the countdown time a client passes to matchStartingText.
		/// </summary>
		private const float START_LEVEL_COUNTDOWN = 5f;
        private const float COUNTDOWN_TO_NEXT_LEVEL_DURATION = 30f;
        private const float COUNTDOWN_TO_NEXT_LEVEL_DURATION_SHORT = 5f;

        #endregion

        public void StartSpawningPlayer(Player player, Vector2 pos)
        {
            // Respawns with the standard 2-second delay.
            StartSpawningPlayer(player, pos, PLAYER_SPAWN_DURATION);
        }

		/// <summary>
		/// Seconds a coop host waits after the first ready human before starting without the rest.
		/// </summary>
		private const double WAIT_FOR_ALL_PLAYERS_TIME = 20;
    }
}
