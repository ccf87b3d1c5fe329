/*
 * Keeps a static registry of achievements, each pairing a key, display text and a triggering game
 * event with a predicate over a player and that player's saved stats. Init builds the registry and
 * groups it by event. The public On methods then run only the predicates for their event against
 * one player, skipping achievements that player's profile already holds. A passing predicate marks
 * the profile, queues an award and forwards it to the unlocks callback. Update, called with a
 * frame delta, drains that queue one award at a time into the achievement screen and hides the
 * screen once the queue is empty.
 */
using System;
using System.Collections.Generic;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework;
using Gnomic;
using SquareHeroes.Weapons;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Menu;
using SquareHeroes.Resources;
using Gnomic.Net;

namespace SquareHeroes.Profile
{
	public static class AchievementManager
	{
		/// <summary>
		/// Seconds each notification stays up when no other award is waiting; Update counts it down
		/// twice as fast while more are queued.
		/// </summary>
		public const float ACHIEVEMENT_DISPLAY_TIME = 4f;

		public static int AchievementCount
		{
			// Subtracts one from the number of enum values for the None entry, the same entry
			// GetCompletionCount skips, so a full completion count equals this figure.
			get { return s_achievementKeys.Length - 1; }
		}
		
		/// <summary>
		/// Indexed by key and filled by Init; a repeated Init overwrites entries through the
		/// indexer rather than adding duplicates.
		/// </summary>
		private static readonly Dictionary<AchievementKey, Achievement> s_allAchievements;
		/// <summary>
		/// Holds one list per event value only after Init, so any On method called before Init
		/// throws on the lookup in CheckEventCompletionStatus.
		/// </summary>
		private static readonly Dictionary<AchievementEvent, List<Achievement>> s_achievementsOnEvent;
		/// <summary>
		/// Every AchievementKey value, cached once so GetCompletionCount does not query the enum on
		/// each call.
		/// </summary>
		private static readonly AchievementKey[] s_achievementKeys;
		/// <summary>
		/// Awards waiting for the achievement screen; Next shows them first in, first out.
		/// </summary>
		private static readonly Queue<AchievementAward> achievementAwards;
		
		private static AchievementScreen achievementScreen;
		
		/// <summary>
		/// Seconds left for the award now on screen; Next resets it and Update reduces it.
		/// </summary>
		private static float currentNotificationDisplayTime;
		
		/// <summary>
		/// Creates only empty containers; no achievement exists until Init runs.
		/// </summary>
		static AchievementManager()
		{
			s_allAchievements = new Dictionary<AchievementKey, Achievement>(
				AchievementKeyComparer.Instance );
			
			s_achievementsOnEvent = new Dictionary<AchievementEvent, List<Achievement>>(
				AchievementEventComparer.Instance );
			
			s_achievementKeys = Enum.GetValues( typeof( AchievementKey ) ) as AchievementKey[];
			
			achievementAwards = new Queue<AchievementAward>();
		}
		
		/// <summary>
		/// Stores the screen that Next and Update use and registers every achievement. A null
		/// unlocksScreen keeps any callback set by an earlier call. Some predicates below record
		/// progress on the player, so they must run even on events where they return false.
		/// </summary>
		public static void Init( AchievementScreen screen, UnlocksScreen unlocksScreen )
		{
			achievementScreen = screen;
			
			if( unlocksScreen != null ) 
			{
				achievementCompletedDelegate = unlocksScreen.OnAchievementComplete;
			}
			
			Achievement achievement = new Achievement
			{
				Key = AchievementKey.FirstKill,
				Name = Strings.Achievement_FirstKill_Name,
				Description = Strings.Achievement_FirstKill_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = (player, stats) => 
				{ 
					// Each simple predicate reads one saved stats counter, so progress carries
					// across sessions with the profile.
					return stats.FirstKills > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Survivor,
				Name = Strings.Achievement_Survivor_Name,
				Description = Strings.Achievement_Survivor_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = (player, stats) => 
				{ 
					// Needs at least one coop win recorded in stats.
					return stats.GamesWonCoop > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Sapper,
				Name = Strings.Achievement_Sapper_Name,
				Description = Strings.Achievement_Sapper_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = (player, stats) => 
				{ 
					// Judged on the weapon of the kill that raised this event, read from
					// LastKillWeaponType.
					return player.LastKillWeaponType == WeaponType.ProximityMine;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.HiTech,
				Name = Strings.Achievement_HiTech_Name,
				Description = Strings.Achievement_HiTech_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = (player, stats) =>
				{
					// The flag for the weapon just used is set before the test, so the kill that
					// completes the pair earns the award. For example, a laser kill sets one flag
					// and returns false; a later machine kill sets the other and returns true.
					if( player.LastKillWeaponType == WeaponType.Laser )
					{
						player.HasKilledWithLaser = true;
					}
					else if( player.LastKillWeaponType == WeaponType.BagMachine )
					{
						player.HasKilledWithMachine = true;
					}
					
					return ( player.HasKilledWithLaser && player.HasKilledWithMachine );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.GoodSamaritan,
				Name = Strings.Achievement_GoodSamaritan_Name,
				Description = Strings.Achievement_GoodSamaritan_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) =>
				{ 
					// Earned by finishing a level as the network host while at least one remote
					// player is connected; no stats are read.
					return ( GameStatus.Instance.IsNetworkHost && 
						GameStatus.Instance.AreAnyRemotePlayersConnected );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.HostHero,
				Name = Strings.Achievement_HostHero_Name,
				Description = Strings.Achievement_HostHero_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Counts hosted games that had remote players, from saved stats; twenty are
					// needed.
					return stats.GamesHostedWithRemotePlayers >= 20;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.DoubleKill,
				Name = Strings.Achievement_DoubleKill_Name,
				Description = Strings.Achievement_DoubleKill_Desc,
				Event = AchievementEvent.BonusCombo,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Each combo achievement checks its own counter for at least one occurrence of
					// that combo.
					return stats.DoubleKills > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.TripleKill,
				Name = Strings.Achievement_MultiKill_Name,
				Description = Strings.Achievement_MultiKill_Desc,
				Event = AchievementEvent.BonusCombo,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					return stats.MultiKills > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.MegaKill,
				Name = Strings.Achievement_MegaKill_Name,
				Description = Strings.Achievement_MegaKill_Desc,
				Event = AchievementEvent.BonusCombo,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					return stats.MegaKills > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.QuadrupalKill,
				Name = Strings.Achievement_Devastation_Name,
				Description = Strings.Achievement_Devastation_Desc,
				Event = AchievementEvent.BonusCombo,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					return stats.Devastations > 0;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Winning,
				Name = Strings.Achievement_Winning_Name,
				Description = Strings.Achievement_Winning_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs five consecutive wins recorded in stats.
					return stats.GamesWonInARow >= 5;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Rasputin,
				Name = Strings.Achievement_Rasputin_Name,
				Description = Strings.Achievement_Rasputin_Desc,
				Event = AchievementEvent.BagWeaponEffectApplied,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Checks the player's own regeneration ratio against 2.0; Medic below uses the
					// team ratio instead.
					return player.HealthRegeneratedPerMax >= 2.0f;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Medic,
				Name = Strings.Achievement_Medic_Name,
				Description = Strings.Achievement_Medic_Desc,
				Event = AchievementEvent.BagWeaponEffectApplied,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					if( player.TeamHealthRegeneratedPerMax >= 2.0f )
					{
						// Red maps to Blue, and any other faction, Blue included, maps to Red.
						Faction opposingTeam = ( player.Faction == Faction.Red ?
						Faction.Blue : Faction.Red );
						
						// The award counts only when at least one opposing player is present.
						// Otherwise a one-time notice is shown, guarded by a flag on the game
						// instance that Medic and AmmoDrop share, so it appears once across both.
						if( GameStatus.Instance.CountPlayersInFaction( opposingTeam ) > 0 )
						{
							return true;
						}
						else if( !SquareHeroesGame.Instance.HasNotifiedNiceTry )
						{
							SquareHeroesGame.Instance.Notify( "Nice Try ;)" );
							SquareHeroesGame.Instance.HasNotifiedNiceTry = true;
						}
					}
					
					return false;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.AmmoDrop,
				Name = Strings.Achievement_AmmoDrop_Name,
				Description = Strings.Achievement_AmmoDrop_Desc,
				Event = AchievementEvent.BagWeaponEffectApplied,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Follows the same opposing-team rule as Medic, with a lower 1.5 threshold on
					// the team ammo ratio.
					if( player.TeamAmmoRegeneratedPerMax >= 1.5f )
					{
						Faction opposingTeam = ( player.Faction == Faction.Red ?
						Faction.Blue : Faction.Red );
						
						if( GameStatus.Instance.CountPlayersInFaction( opposingTeam ) > 0 )
						{
							return true;
						}
						else if( !SquareHeroesGame.Instance.HasNotifiedNiceTry )
						{
							SquareHeroesGame.Instance.Notify( "Nice Try ;)" );
							SquareHeroesGame.Instance.HasNotifiedNiceTry = true;
						}
					}
					
					return false;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Bombardier,
				Name = Strings.Achievement_Bombardier_Name,
				Description = Strings.Achievement_Bombardier_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Requires a free-for-all win, so team and coop modes are excluded. The player
					// needs at least one kill, every kill made with explosives as tracked on the
					// player, and more than two players in the level.
					return ( player.IsWinner 
						&& !GameStatus.Instance.IsAnyTeamMode 
						&& !GameStatus.Instance.IsAnyCoopMode 
						&& player.PlayerKills > 0
						&& player.HasKilledWithOnlyExplosives 
						&& SquareHeroesGame.Instance.CurrentLevel != null 
						&& SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count > 2 );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.GnomeStealer,
				Name = Strings.Achievement_GnomeStealer_Name,
				Description = Strings.Achievement_GnomeStealer_Desc,
				Event = AchievementEvent.GnomeCaptured,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					if( SquareHeroesGame.Instance.CurrentLevel != null )
					{
						Gnome gnome = SquareHeroesGame.Instance.CurrentLevel.LevelController.GnomeSpawnManager.Gnome;
						// Fraction of the capture the previous capturer had reached; for example,
						// 8 out of a capture time of 10 gives 0.8, which passes the 0.75 test
						// below.
						float previousGnomePercentage = ( gnome.PreviousAmountCaptured / gnome.GnomeSettings.TimeToCapture );
						
						if( previousGnomePercentage > 0.75f )
						{
							// In team modes, the earlier capture must belong to a real faction
							// other than the player's; in other modes, it must belong to another
							// player.
							if( GameStatus.Instance.IsAnyTeamMode )
							{
								if( gnome.PreviousFactionCapturing != Faction.None 
									&& gnome.PreviousFactionCapturing != player.Faction )
								{
									return true;
								}
							}
							else if( gnome.PreviousPlayerCapturing != null && gnome.PreviousPlayerCapturing != player )
							{
								return true;
							}
						}
					}
					
					return false;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Sparkling,
				Name = Strings.Achievement_Sparkling_Name,
				Description = Strings.Achievement_Sparkling_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs any kill streak recorded in saved stats.
					return ( stats.KillStreaks > 0 );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Rampage,
				Name = Strings.Achievement_Rampage_Name,
				Description = Strings.Achievement_Rampage_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Uses per-match streak counts: Rampage needs two streaks and Dominating below
					// needs three.
					return ( player.KillStreaksInMatch > 1 );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Dominating,
				Name = Strings.Achievement_Dominating_Name,
				Description = Strings.Achievement_Dominating_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					return ( player.KillStreaksInMatch > 2 );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.LanParty,
				Name = Strings.Achievement_LANParty_Name,
				Description = Strings.Achievement_LANParty_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs five LAN games recorded in stats.
					return stats.GamesPlayedLan >= 5;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Gladiator,
				Name = Strings.Achievement_Gladiator_Name,
				Description = Strings.Achievement_Gladiator_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs a hundred games played in total.
					return ( stats.GamesPlayedTotal ) >= 100;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.CarryTeam,
				Name = Strings.Achievement_CarryTeam_Name,
				Description = Strings.Achievement_CarryTeam_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Applies only in team modes that are not stay-alive modes, to a winner, in a
					// level with at least four players.
					if( !GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsAnyStayAliveMode 
						|| !player.IsWinner || SquareHeroesGame.Instance.CurrentLevel == null 
						|| SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count < 4 )
					{
						return false;
					}
					
					// Coop modes compare score and other team modes compare kills against the
					// winning faction's score; for example, 15 kills against a winning score of 20
					// gives 0.75 and passes.
					int killsOrPointsScored = ( GameStatus.Instance.IsAnyCoopMode ? player.Score : player.PlayerKills );
					int winningScoreOrKills = SquareHeroesGame.Instance.CurrentLevel.LevelController.WinningFactionScore;
					float score = ( (float)killsOrPointsScored / (float)winningScoreOrKills );
					return ( score >= 0.75f );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.KingSlayer,
				Name = Strings.Achievement_KingSlayer_Name,
				Description = Strings.Achievement_KingSlayer_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs a tournament game and a profile whose tournament GetIsComplete(18)
					// check holds.
					return ( GameStatus.Instance.IsTournament && player.Profile != null 
					 && player.Profile.Tournament.GetIsComplete( 18 ) );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Archer,
				Name = Strings.Achievement_Archer_Name,
				Description = Strings.Achievement_Archer_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Uses the same two-flag pattern as HiTech, for crossbow and harpoon.
					if( player.LastKillWeaponType == WeaponType.Crossbow )
					{
						player.HasKilledWithCorssbow = true;
					}
					else if( player.LastKillWeaponType == WeaponType.Harpoon )
					{
						player.HasKilledWithHarpoon = true;
					}
					
					return ( player.HasKilledWithCorssbow && player.HasKilledWithHarpoon );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Kamikaze,
				Name = Strings.Achievement_Kamikaze_Name,
				Description = Strings.Achievement_Kamikaze_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// A BagNuke kill counts only if the player is no longer alive when the kill
					// event is checked.
					return ( !player.IsAlive && player.LastKillWeaponType == WeaponType.BagNuke );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.DieHard,
				Name = Strings.Achievement_DieHard_Name,
				Description = Strings.Achievement_DieHard_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs a survivor with no deaths who scored by kills or points, was activated
					// and present from round start, in a level with more than two players.
					return ( SquareHeroesGame.Instance.CurrentLevel != null 
						&& SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count > 2 
						&& player.PlayerDeaths == 0 && ( player.PlayerKills > 0 || player.Score > 0 ) 
						&& player.IsActivated && player.IsAlive && player.StartedWhenRoundStarted );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Perfect,
				Name = Strings.Achievement_Perfect_Name,
				Description = Strings.Achievement_Perfect_Desc,
				Event = AchievementEvent.LevelCompleted,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					if( SquareHeroesGame.Instance.CurrentLevel == null )
					{
						return false;
					}
					
					// Requires a winner present from round start, in a level with more than two
					// players.
					if( ( SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count <= 2 ) 
						|| ( !player.IsWinner || !player.StartedWhenRoundStarted ) )
					{
						return false;
					}
					
					// Every other player must have scored nothing in the mode's terms: no kills in
					// the deathmatch modes, no score in the gnome hunt modes. Any other mode
					// returns false at the first other player, and with more than two players in
					// the list the loop always reaches one.
					foreach( Player otherPlayer in SquareHeroesGame.Instance.CurrentLevel.AllPlayers ) 
					{
						if( player == otherPlayer )
						{
							continue;
						}
						
						switch( GameStatus.Instance.Scenario.Mode )
						{
							case GameMode.Deathmatch: 
							case GameMode.TeamDeathmatch: 
								if( otherPlayer.PlayerKills > 0 ) return false;
								break;
							
							case GameMode.GnomeHunt: 
							case GameMode.TeamGnomeHunt: 
								if( otherPlayer.Score > 0 ) return false;
								break;

							default:
								return false;
						}
					}
					
					return true;
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Arsonist,
				Name = Strings.Achievement_Arsonist_Name,
				Description = Strings.Achievement_Arsonist_Desc,
				Event = AchievementEvent.MadeKill,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Uses the same two-flag pattern for flamethrower and molotov.
					if( player.LastKillWeaponType == WeaponType.FlameThrower )
					{
						player.HasKilledWithFlamethrower = true;
					}
					else if( player.LastKillWeaponType == WeaponType.Molotov )
					{
						player.HasKilledWithMolotov = true;
					}
					
					return ( player.HasKilledWithFlamethrower && player.HasKilledWithMolotov );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.AchievementHunter,
				Name = Strings.Achievement_AchievementHunter_Name,
				Description = Strings.Achievement_AchievementHunter_Desc,
				Event = AchievementEvent.AchievementAwarded,
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.GnomeHunter,
				Name = Strings.Achievement_GnomeHunter_Name,
				Description = Strings.Achievement_GnomeHunter_Desc,
				Event = AchievementEvent.GnomeCaptured,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs fifteen gnome captures from saved stats.
					return ( stats.GnomesCaptured >= 15 );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			achievement = new Achievement
			{
				Key = AchievementKey.Rookie,
				Name = Strings.Achievement_Rookie_Name,
				Description = Strings.Achievement_Rookie_Desc,
				Event = AchievementEvent.TutorialComplete,
				IsCompleteChecker = ( player, stats ) => 
				{ 
					// Needs a profile that records the tutorial as complete.
					return ( player.Profile != null && player.Profile.IsTutorialComplete );
				},
			};
			s_allAchievements[achievement.Key] = achievement;
			
			
			// Creates a list for every event value, including events no achievement uses, so event
			// lookups never miss a key.
			foreach( AchievementEvent evt in Enum.GetValues( typeof( AchievementEvent ) ) )
			{
				s_achievementsOnEvent[evt] = new List<Achievement>();
			}
			
			// Files each achievement under its single trigger event and picks its icon.
			foreach( KeyValuePair<AchievementKey, Achievement> kv in s_allAchievements )
			{
				s_achievementsOnEvent[kv.Value.Event].Add( kv.Value );
				
				// The first hat unlocked by this achievement supplies the icon; Find returns null
				// when no hat matches, and the baseball hat is used instead.
				HatDef hat = PlayerProfile.Hats.Find( ( h ) => h.UnlockAtAchievement == kv.Key );
				
				if( hat == null )
				{
					kv.Value.Graphic = "player-hatBaseball";
				}
				else
				{
					kv.Value.Graphic = hat.Graphic;
				}
			}
		}
		
		/// <summary>
		/// Throws KeyNotFoundException for any key Init did not register, including None.
		/// </summary>
		public static Achievement GetByKey( AchievementKey key )
		{
			return s_allAchievements[key];
		}
		
		/// <summary>
		/// Counts the keys the given status reports complete, skipping None.
		/// </summary>
		public static int GetCompletionCount( AchievementStatus status )
		{
			int count = 0;
			foreach( AchievementKey key in s_achievementKeys )
			{
				if( key == AchievementKey.None ) continue;
				if( status.GetIsComplete( key ) ) count++;
			}
			return ( count );
		}
		
		#region InternalMethods
		/// <summary>
		/// Shows the next queued award, or hides the screen when nothing is waiting. Only Update
		/// calls it, after checking that the screen is set.
		/// </summary>
		private static void Next()
		{
			if( achievementAwards.Count > 0 )
			{
				AchievementAward award = achievementAwards.Dequeue();
				
				achievementScreen.SetAcheivement( award.Achievement, award.PlayerProfile );
				
				// Each award gets a full display interval, whatever time was left on the previous
				// one.
				currentNotificationDisplayTime = ACHIEVEMENT_DISPLAY_TIME;
				SquareHeroesGame.Instance.Audio.Play( "Achievement" );
				
				// Activation and bringing to front happen only when the screen is hidden, so
				// successive awards reuse the visible screen.
				if( !achievementScreen.IsActivated )
				{
					achievementScreen.Activate();
					achievementScreen.BringToFront();
				}
			}
			else
			{
				achievementScreen.Deactivate();
			}
		}
		
		static bool anySteamAchievementsAwarded = false;
		
		private static void AwardAchievement( Player player, Achievement achievement )
		{
			if( player.Profile.SteamId != null ) 
			{
				bool storageStatsLoaded = false;
				if( !storageStatsLoaded ) 
				{
					return;
				}
			}
			
			// Marks the profile before queueing, so the GetIsComplete test in
			// CheckEventCompletionStatus rejects this achievement on every later event. The award
			// is then queued for display, and the earned hook and the unlocks callback, if set,
			// are notified.
			player.Profile.Achievements.SetIsComplete( achievement.Key );
			achievementAwards.Enqueue( new AchievementAward 
				{ Achievement = achievement, PlayerProfile = player.Profile } );
			
			OnAchievementEarned( player, achievement.Key );
			
			if( achievementCompletedDelegate != null ) 
			{
				achievementCompletedDelegate( player, achievement );
			}
		}
		
		/// <summary>
		/// Runs the predicates registered for one event. GetIsComplete is tested first and
		/// short-circuits, so a held achievement's predicate, including any flag-setting it does,
		/// is not run again. player.Profile is dereferenced here, so the player needs a profile.
		/// </summary>
		private static void CheckEventCompletionStatus( AchievementEvent achievementEvent, Player player )
		{
			foreach( Achievement achievement in s_achievementsOnEvent[achievementEvent] )
			{
				if( !player.Profile.Achievements.GetIsComplete( achievement.Key ) 
					&& achievement.IsCompleteChecker( player, player.Profile.Stats ) )
				{
					AwardAchievement( player, achievement );
				}
			}
		}
		
		/// <summary>
		/// Set from the unlocks screen in Init; stays null when no unlocks screen was ever given.
		/// </summary>
		static Action<Player, Achievement> achievementCompletedDelegate = null;
		#endregion
		
		#region Events
		public static void OnSignedInAndProfileAssigned( SignedInGamer gamer, PlayerProfile profile )
		{
		}
		
		public static void OnAchievementEarned( Player player, AchievementKey key )
		{
		}
		
		/// <summary>
		/// Each On method forwards one game event for one player; MadeKill covers the weapon-pair,
		/// streak and single-weapon achievements.
		/// </summary>
		public static void OnMadeKill( Player player )
		{
			CheckEventCompletionStatus( AchievementEvent.MadeKill, player );
		}
		
		public static void OnLevelCompleted( Player player )
		{
			CheckEventCompletionStatus( AchievementEvent.LevelCompleted, player );
		}
		
		public static void OnGnomeCaptured( Player player )
		{
			CheckEventCompletionStatus( AchievementEvent.GnomeCaptured, player );
		}
		
		public static void OnBonusAwarded( Player player )
		{
			CheckEventCompletionStatus( AchievementEvent.BonusCombo, player );
		}
		
		public static void OnTutorialComplete( Player player ) 
		{
			CheckEventCompletionStatus( AchievementEvent.TutorialComplete, player );
		}
		
		public static void OnBagWeaponEffectApplied( Player player )
		{
			CheckEventCompletionStatus( AchievementEvent.BagWeaponEffectApplied, player );
		}
		
		/// <summary>
		/// Advances the notification timer. When the screen is hidden and awards are waiting, the
		/// first award is shown at once.
		/// </summary>
		public static void Update( float dt )
		{
			if( achievementScreen == null ) return;
			
			if( achievementScreen.IsActivated )
			{
				if( achievementAwards.Count > 0 )
				{
					// Time runs twice as fast while awards are queued, so a 4-second notice lasts
					// about 2 seconds when a backlog exists.
					currentNotificationDisplayTime -= ( dt * 2.0f );
				}
				else 
				{
					currentNotificationDisplayTime -= dt;
				}
				
				// Next either shows the following award with a fresh timer or hides the screen.
				if( currentNotificationDisplayTime <= 0 )
				{
					Next();
				}
			}
			else if( achievementAwards.Count > 0 )
			{
				Next();
			}
		}
		#endregion
	}
}
