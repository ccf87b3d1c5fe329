/*
 * Holds the shared state of the current game session: the player list, the chosen scenario and
 * options, and the tournament and network flags. One instance is created lazily and reached
 * through Instance. The mode properties read Scenario so callers can branch on game mode. The
 * faction helpers balance Red and Blue using counts taken from Players. RecreateBotInstances
 * rebuilds the scenario's bot list from those counts.
 */
using System.Collections.Generic;
using Gnomic;
using Gnomic.Inputs;
using SquareHeroes.Profile;
using System.Xml.Serialization;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Gnomic.Util;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
	public class GameStatus
	{
		static GameStatus instance;
		/// <summary>
		/// Created on first access, without locking.
		/// </summary>
		public static GameStatus Instance
		{
			get 
			{
				if (instance == null)
				{
					instance = new GameStatus();
				}
				return instance; 
			}
		}

		/// <summary>
		/// The list reference is readonly, but its contents are changed by the removal methods and
		/// by RecreateBotInstances.
		/// </summary>
		public readonly List<PlayerInstanceSettings> Players;
		public LevelScenario Scenario;
		public GameOptions Options;

		public bool IsTournament { get; set; }
		public bool IsTournamentHubLevel
		{
			get
			{
				// True only while the scenario points at the tournament hub level and a level is
				// actually loaded.
				return Scenario != null && Scenario.LevelId == SquareHeroesGame.TOURNAMENT_HUB_LEVEL_ID && SquareHeroesGame.Instance.CurrentLevel != null;
			}
		}
		public int TournamentLevelId { get; set; }
		public TournamentLevelResult TournamentLastResult { get; set; }
		public bool JustFinishedPenultimateLevelForFirstTime { get; set; }

		public bool IsDedicatedServer { get; set; }
		public Vector2? TournamentHubSpawnPos { get; set; }
		public bool IsFinalLevel { get; set; }

		public bool IsNetworkGame
		{
			get { return Scenario != null && Scenario.SessionType != GameSessionType.Offline; }
		}

		public bool IsHostOrOffline
		{
			get
			{
				// True when playing offline, or when this machine hosts the network session.
				return !IsNetworkGame  || Network.IsHost;
			}
		}

		public bool IsNetworkHost
		{
			get
			{
				return IsNetworkGame && Network.IsHost;
			}
		}

		/// <summary>
		/// This and the following mode properties dereference Scenario without a null check, so
		/// Scenario must be set before any of them is read.
		/// </summary>
		public bool IsDeathmatchMode
		{
			get
			{
				return Scenario.Mode == GameMode.Deathmatch;
			}
		}

		public bool IsAnyTeamMode
		{
			get
			{
				return Scenario.Mode == GameMode.TeamDeathmatch || Scenario.Mode == GameMode.TeamStayAlive || Scenario.Mode == GameMode.TeamGnomeHunt;
			}
		}

		public bool IsAnyStayAliveMode
		{
			get
			{
				return Scenario.Mode == GameMode.StayAlive || Scenario.Mode == GameMode.TeamStayAlive;
			}
		}

		public bool IsAnyGnomeMode
		{
			get
			{
				return Scenario.Mode == GameMode.GnomeHunt || Scenario.Mode == GameMode.TeamGnomeHunt;
			}
		}

		public bool IsAnyCoopMode
		{
			get
			{
				return Scenario.Mode == GameMode.Survival
					|| Scenario.Mode == GameMode.Kingslayer;
			}
		}

		public bool IsKingslayerMode
		{
			get
			{
				return Scenario.Mode == GameMode.Kingslayer;
			}
		}

		public bool IsMobaMode
		{
			get
			{
                return false;
			}
		}

		public bool IsTimeWinCondition
		{
			get
			{
				// Unlike the mode checks, this returns false when Scenario is null.
				return Scenario != null && Scenario.WinConditionOption.Condition == WinCondition.Minutes;
			}
		}

		public bool AreAnyRemotePlayersConnected
		{
			get
			{
				foreach (PlayerInstanceSettings pis in Players)
				{
					if (pis.IsRemoteNetworkPlayer)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Returns the first player in list order that is neither a bot nor remote, or null when
		/// there is none.
		/// </summary>
		public PlayerInstanceSettings FirstLocalHuman
		{
			get
			{
				foreach (PlayerInstanceSettings player in Players)
				{
					if (!player.IsBot && !player.IsRemoteNetworkPlayer)
					{
						return player;
					}
				}

				return null;
			}
		}

		public GameStatus()
		{
			Players = new List<PlayerInstanceSettings>();
		}

		public bool IsInputDeviceInUse(InputDevice dvc)
		{
			foreach (PlayerInstanceSettings settings in Players)
			{
				if (settings.InputDevice == dvc)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Scans devices from value 0 up to Keys3 in enum order. It returns true with the first
		/// free, connected device. Otherwise it returns false with the first free but disconnected
		/// device as a fallback, or None when every candidate is in use or skipped.
		/// </summary>
		internal bool TryGetFreeInputDevice(out InputDevice dvc)
		{
			InputDevice? fallback = null;

			for (InputDevice d = 0; d <= InputDevice.Keys3; d++)
			{

				if (!SquareHeroesGame.Instance.Config.IsGundashMode)
				{
					// Check we aren't using Gundash-only input devices in Hyperdash
					if (d == InputDevice.DualShock1 || d == InputDevice.DualShock2 || d == InputDevice.DualShock3 || d == InputDevice.DualShock4)
					{
						continue;
					}
				}
				
				if (IsInputDeviceInUse(d))
				{
					continue;
				}

				if (Input.IsInputDeviceConnected(d))
				{
                    dvc = d;
					return true;
				}
				else if(fallback == null)
				{
					fallback = d;
				}
			}

			dvc = fallback == null ? InputDevice.None : (InputDevice)fallback;
			return false;
		}

		public int CountPlayersInFaction(Faction faction)
		{
			int count = 0;
			foreach (PlayerInstanceSettings playerInstance in Players)
			{
				if (playerInstance.Faction == faction)
				{
					count++;
				}
			}

			return count;
		}

        public int CountBotsInFaction(Faction faction)
        {
            int count = 0;
            foreach (PlayerInstanceSettings playerInstance in Players)
            {
                if (playerInstance.Faction == faction && playerInstance.IsBot)
                {
                    count++;
                }
            }

            return count;
        }

		/// <summary>
		/// Puts a new team-mode player on the smaller team, with ties going to Blue: 2 Red and 2
		/// Blue returns Blue. Outside team modes the result is no faction.
		/// </summary>
		internal Faction GetDefaultFaction()
		{
			if (IsAnyTeamMode)
			{
				if (CountPlayersInFaction(Faction.Red) < CountPlayersInFaction(Faction.Blue))
				{
					return Faction.Red;
				}
				else
				{
					return Faction.Blue;
				}
			}

			return Faction.None;
		}

		/// <summary>
		/// Returns the faction of the first local human; in a team mode with no local human it
		/// falls back to Red.
		/// </summary>
		internal Faction GetLocalPlayersFaction()
		{
			if (IsAnyTeamMode)
			{
				foreach (PlayerInstanceSettings pis in Players)
				{
					if (pis.IsLocalHumanPlayer)
					{
						return pis.Faction;
					}
				}

				return Faction.Red;
			}

			return Faction.None;
		}

		internal PlayerInstanceSettings GetPlayerByName(string name)
		{
			foreach (PlayerInstanceSettings pis in Players)
			{
				// Uses an exact ordinal match, so names that differ only in case count as
				// different players.
				if (string.CompareOrdinal(pis.PlayerName, name) == 0)
				{
					return pis;
				}
			}

			return null;
		}

		internal PlayerInstanceSettings GetPlayerByProfile(PlayerProfile profile)
		{
			foreach (PlayerInstanceSettings pis in Players)
			{
				if (pis.Profile == profile)
				{
					return pis;
				}
			}

			return null;
		}

		internal void RemoveFirstPlayerByName(string name)
		{
			for (int i = 0; i < Players.Count; ++i)
			{
				PlayerInstanceSettings pis = Players[i];
				if (pis.PlayerName == name)
				{
					Players.RemoveAt(i);
					--i;
					break; //remove only the first instance
				}
			}
		}

		internal void RemoveAllPlayersByName(string name)
		{
			for (int i = 0; i < Players.Count; ++i)
			{
				PlayerInstanceSettings pis = Players[i];
				if (pis.PlayerName == name)
				{
					Players.RemoveAt(i);
					// Steps back so the element that shifted into index i is also checked; without
					// this, the second of two adjacent matches would stay in the list.
					--i;
				}
			}
		}

		internal int GetBotCount()
		{
			int count = 0;
			foreach (PlayerInstanceSettings pis in Players)
			{
				if(pis.IsBot)
				{
					count++;
				}
			}

			return count;
		}

		internal int GetHumanCount()
		{
			int count = 0;
			foreach (PlayerInstanceSettings pis in Players)
			{
				if (!pis.IsBot)
				{
					count++;
				}
			}

			return count;
		}

		public int MaxValidBotCount
		{
			get 
			{
				// Room left for bots under the scenario's player cap: MaxPlayers 8 with 3 humans
				// gives 5. The value is negative when humans exceed the cap.
				return Scenario.MaxPlayers - GetHumanCount();
			}
		}

		/// <summary>
		/// Kingslayer puts everyone on Red, and non-team modes clear factions. Team modes keep
		/// existing Red and Blue choices and give unassigned players Red unless Blue is behind. The
		/// counts cover only earlier players, so [Blue, None, None] gives Red and then Red, since 0
		/// &lt;= 1 and then 1 &lt;= 1.
		/// </summary>
		internal void AssignPlayerInstanceDefaultFactions()
		{
			int redCount = 0;
			int blueCount = 0;
			for (int i = 0; i < Players.Count; ++i)
			{
				PlayerInstanceSettings pis = Players[i];

				if (IsKingslayerMode)
				{
					pis.Faction = Faction.Red;
					redCount++;
				}
				else if(!IsAnyTeamMode)
				{
					pis.Faction = Faction.None;
				}
				else
				{
					if(pis.Faction == Faction.None)
					{
						if (redCount <= blueCount)
						{
							pis.Faction = Faction.Red;
							redCount++;
						}
						else
						{
							 pis.Faction = Faction.Blue;
							 blueCount++;
						}

						continue;
					}

					if(pis.Faction == Faction.Red)
					{
						redCount++;
					}
					else if(pis.Faction == Faction.Blue)
					{
						blueCount++;
					}
				}
			}
		}

		/// <summary>
		/// Removes the bot players, counts the remaining Red and Blue players, then refills
		/// scenario.Bots. The mode checks and MaxValidBotCount read the Scenario field, not the
		/// argument, so both should describe the same game.
		/// </summary>
		internal void RecreateBotInstances(LevelScenario scenario)
		{
			Players.RemoveAll(pis =>
			{
				return pis.IsBot;
			});

			int redCount = 0;
			int blueCount = 0;
			for(int i = 0; i < Players.Count; ++i)
			{
				PlayerInstanceSettings pis = Players[i];

				if(pis.Faction == Faction.Red)
				{
					redCount++;
				}
				else if(pis.Faction == Faction.Blue)
				{
					blueCount++;
				}
			}

			int botCount = scenario.BotCount;

			// A negative BotCount means filling every slot left under MaxPlayers.
			if (scenario.BotCount < 0)
			{
				botCount = MaxValidBotCount;
			}

			scenario.Bots.Clear();

			// Characters cycle through values 1 to 5 from a random offset: with offset 2, bots 0
			// to 4 get 3, 4, 5, 1, 2.
			int startOffset = Rand.Next(5);

			ushort nextNetworkId = NetworkLevelManager.BOT_START_ID;  // to prevent conflicts with human network player ids, which start at 0
			for (int i = 0; i < botCount; ++i)
			{
				Faction f = Faction.None;

				if (IsKingslayerMode)
				{
					f = Faction.Red;
					redCount++;
				}
				else if(IsAnyTeamMode)
				{
					// Bots join the smaller team, with ties going to Red; GetDefaultFaction breaks
					// ties toward Blue instead.
					if (redCount > blueCount)
					{
						f = Faction.Blue;
						blueCount++;
					}
					else
					{
						f = Faction.Red;
						redCount++;
					}
				}

				scenario.Bots.Add(new BotInstance()
				{
					Skill = scenario.BotSkill,
					Faction = f,
					Seed = Rand.Next(),
					Character = (TournamentCharacter)((startOffset + i) % 5 + 1),
					NetworkId = nextNetworkId++
				});
			}

			// Kingslayer adds one Blue Elite king on top of botCount, so Bots ends with botCount +
			// 1 entries, and the king takes the next network id.
			if (IsKingslayerMode)
			{
				scenario.Bots.Add(new BotInstance()
				{
					Skill = BotSkill.Elite,  // Alien king is always Elite
					Faction = Faction.Blue,
					Seed = Rand.Next(),
					Character = TournamentCharacter.AlienKing,
					NetworkId = nextNetworkId++
				});
			}
		}
	}
}
