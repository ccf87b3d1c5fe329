/*
 * Runs multiplayer votes, decided by the host, to kick a player, add or remove bots, or change the
 * scenario. A client asks the host with a VoteStartRequest packet. The host, or a host starting
 * its own vote, opens the vote in StartVote, broadcasts VoteStarted and counts the starter as a
 * yes. Yes/no choices travel as Vote packets and reach the shared votes dictionary through
 * OnPlayerVoted, on the host and on every client. Only the host decides the outcome: it ends the
 * vote once HasVoteSucceded holds, or as failed when the timer runs out or no level is loaded,
 * then sends VoteEnded so every machine runs OnVoteEnded and clears the same static state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Resources;

namespace SquareHeroes {
	public static class Voting {
		/// <summary>
		/// Length of a vote, in the units of the dt passed to Update; only the host counts it down.
		/// </summary>
		private const float VOTE_DURATION = 20.0f;

		/// <summary>
		/// Null whenever no vote runs. StartVote and ProcessVoteStarted set it, OnVoteEnded clears
		/// it, and most entry points return early while it is null.
		/// </summary>
		private static VoteType? activeVote;
		/// <summary>
		/// Remaining time, set by StartVote; only the host ever sets or decrements it.
		/// </summary>
		private static float voteTimer;
		/// <summary>
		/// Payload of the running vote on the host: the Player to kick or the LevelScenario to
		/// load. Clients never set it, because only the host applies the result in OnVoteEnded.
		/// </summary>
		private static object voteData;
		/// <summary>
		/// True once a human on this machine has voted; set in OnPlayerVoted and
		/// ProcessVoteStarted, reset in OnVoteEnded.
		/// </summary>
		private static bool hasVotedInCurrentVote;
		private static string activeVoteText;
		private static readonly Color CONSOLE_COLOR = Color.White;

		/// <summary>
		/// Each human player's choice in the running vote. ApplyVoteFromMachine fills it per
		/// machine, so one vote covers every human sharing that machine; OnVoteEnded clears it.
		/// </summary>
		private static Dictionary<Player, bool> votes = new Dictionary<Player, bool>();

		public static bool IsVoteInProgress { get { return activeVote.HasValue; } }
		public static bool HasVotedInCurrentVote { get { return hasVotedInCurrentVote; } }
		public static string ActiveVoteText { get { return activeVoteText; } }
		/// <summary>
		/// Raised with true when a vote opens on this machine, and with false after OnVoteEnded
		/// resets the state.
		/// </summary>
		public static Action<bool> OnIsVoteInProgressChanged;

		#region Start Votes

		//* KICK PLAYER
		public static void VoteKickPlayer(Player kickPlayer) {
			// The host opens the vote directly, with its first local player as the starter. A
			// client only sends a request, and nothing changes locally until the host's
			// VoteStarted packet arrives. If the host has no Player tagged, the request is dropped
			// without notice.
			if (Network.IsHost) {
				Player localPlayer = Network.FirstLocalGamer.Tag as Player;
				if (localPlayer == null) { return; }
				StartVoteKickPlayer(kickPlayer, localPlayer);
			} else {
				PacketWriter packetWriter = Network.PacketWriter;
				// Request layout: packet type, vote type, then the type-specific payload;
				// ProcessVoteStartRequest reads the fields back in this order.
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
				packetWriter.WriteByte((byte)VoteType.KickPlayer);
				packetWriter.WriteUInt16(kickPlayer.NetworkId);
				Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
			}
		}

		private static void StartVoteKickPlayer(Player kickPlayer, Player startingPlayer) {
			// StartVote returns false while another vote runs, so a second request is ignored and
			// the requester gets no reply.
			if (StartVote(startingPlayer, VoteType.KickPlayer)) {
				voteData = kickPlayer;
				// VoteStarted layout: vote type, starter id, then kick target id, matching the
				// reads in ProcessVoteStarted.
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
				packetWriter.WriteByte((byte)VoteType.KickPlayer);
				packetWriter.WriteUInt16(startingPlayer.NetworkId);
				packetWriter.WriteUInt16(kickPlayer.NetworkId);
				Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
				OnVoteKickPlayerStarted(kickPlayer, startingPlayer);
				if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(true); }
				// The starter's yes comes last and is not sent, since clients infer it from
				// VoteStarted. It must follow setting voteData and sending VoteStarted. If the
				// starter's machine alone is a majority, as with one human in the game,
				// OnPlayerVoted ends the vote at once. Clients must then receive VoteStarted
				// before VoteEnded on the reliable in-order channel.
				Vote(startingPlayer, true, false);
			}
		}

		private static void OnVoteKickPlayerStarted(Player kickPlayer, Player startingPlayer) {
			StringBuilder stringBuilder = SingleStringBuilder.AcquireBuilder();

			stringBuilder.Append(Strings.PauseMenu_Item_Kick);
			stringBuilder.Append(" ");
			stringBuilder.Append(kickPlayer.PlayerName);
			// The label is copied out with ToString before Clear, so the same builder can then
			// hold the console line.
			activeVoteText = stringBuilder.ToString();

			stringBuilder.Clear();
			stringBuilder.Append(startingPlayer.PlayerName);
			stringBuilder.Append(" ");
			stringBuilder.Append(Strings.Voting_StartedVote);
			stringBuilder.Append(" ");
			stringBuilder.Append(activeVoteText);
			SquareHeroesGame.Instance.ConsoleMessage(stringBuilder, CONSOLE_COLOR);
		}


		//* ADD BOTS
		internal static void VoteAddBots() {
			if (Network.IsHost) {
				Player localPlayer = Network.FirstLocalGamer.Tag as Player;
				if (localPlayer == null) { return; }
				StartVoteAddBots(localPlayer);
			} else {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
				packetWriter.WriteByte((byte)VoteType.AddBots);
				Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
			}
		}

		private static void StartVoteAddBots(Player startingPlayer) {
			if (StartVote(startingPlayer, VoteType.AddBots)) {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
				packetWriter.WriteByte((byte)VoteType.AddBots);
				packetWriter.WriteUInt16(startingPlayer.NetworkId);
				Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
				OnVoteAddBotsStarted(startingPlayer);
				if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(true); }
				Vote(startingPlayer, true, false);
			}
		}

		private static void OnVoteAddBotsStarted(Player startingPlayer) {
			// The console line goes through ShowVoteStartedConsoleMessage, unlike the kick
			// message, so it can carry the pause hint.
			activeVoteText = Strings.PauseMenu_Item_AddBots;
			ShowVoteStartedConsoleMessage(startingPlayer);
		}


		//* REMOVE BOTS
		internal static void VoteRemoveBots() {
			if (Network.IsHost) {
				Player localPlayer = Network.FirstLocalGamer.Tag as Player;
				if (localPlayer == null) { return; }
				StartVoteRemoveBots(localPlayer);
			} else {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
				packetWriter.WriteByte((byte)VoteType.RemoveBots);
				Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
			}
		}

		private static void StartVoteRemoveBots(Player startingPlayer) {
			if (StartVote(startingPlayer, VoteType.RemoveBots)) {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
				packetWriter.WriteByte((byte)VoteType.RemoveBots);
				packetWriter.WriteUInt16(startingPlayer.NetworkId);
				Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
				OnVoteRemoveBotsStarted(startingPlayer);
				if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(true); }
				Vote(startingPlayer, true, false);
			}
		}

		private static void OnVoteRemoveBotsStarted(Player startingPlayer) {
			activeVoteText = Strings.PauseMenu_Item_RemoveBots;
			ShowVoteStartedConsoleMessage(startingPlayer);
		}


		//* CHANGE SCENE
		internal static void VoteChangeMode(LevelScenario scenario) {
			if (Network.IsHost) {
				Player localPlayer = Network.FirstLocalGamer.Tag as Player;
				if (localPlayer == null) { return; }
				StartVoteChangeMode(localPlayer, scenario);
			} else {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
				packetWriter.WriteByte((byte)VoteType.ChangeScenario);
				scenario.WriteToPacket(packetWriter);
				Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
			}
		}

		private static void StartVoteChangeMode(Player startingPlayer, LevelScenario scenario) {
			if (StartVote(startingPlayer, VoteType.ChangeScenario)) {
				// Stored only on the host, where OnVoteEnded loads this scenario if the vote
				// passes.
				voteData = scenario;
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
				packetWriter.WriteByte((byte)VoteType.ChangeScenario);
				packetWriter.WriteUInt16(startingPlayer.NetworkId);
				// The scenario follows the starter id, so LevelScenario.ReadFromPacket in
				// ProcessVoteStarted finds it after reading the id.
				scenario.WriteToPacket(packetWriter);
				Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
				OnVoteChangeModeStarted(startingPlayer, scenario);
				if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(true); }
				Vote(startingPlayer, true, false);
			}
		}

		private static void OnVoteChangeModeStarted(Player startingPlayer, LevelScenario scenario) {
			StringBuilder stringBuilder = SingleStringBuilder.AcquireBuilder();
			stringBuilder.Append(Strings.PauseMenu_Item_ChangeMode);
			stringBuilder.Append(" - ");
			scenario.AppendAbbreviatedDescription(stringBuilder);
			// The label becomes the change-mode text, " - " and the scenario's abbreviated
			// description.
			activeVoteText = stringBuilder.ToString();
			ShowVoteStartedConsoleMessage(startingPlayer);
		}


		private static void ShowVoteStartedConsoleMessage(Player startingPlayer) {
			StringBuilder stringBuilder = SingleStringBuilder.AcquireBuilder();
			stringBuilder.Append(startingPlayer.PlayerName);
			stringBuilder.Append(" ");
			stringBuilder.Append(Strings.Voting_StartedVote);
			stringBuilder.Append(": ");
			stringBuilder.Append(activeVoteText);
			stringBuilder.Append(". ");
			// The pause hint appears only when the starter is not a local human, because a local
			// starter has already voted yes.
			if (!startingPlayer.IsLocalHumanPlayer) {
				stringBuilder.Append(Strings.Voting_PauseToVote);
			}
			SquareHeroesGame.Instance.ConsoleMessage(stringBuilder, CONSOLE_COLOR);
		}

		/// <summary>
		/// Host side of a client's request, where player is the requester and becomes the starter.
		/// A kick whose target id is no longer known is dropped, and an unknown vote type throws.
		/// </summary>
		internal static void ProcessVoteStartRequest(PacketReader packetReader, NetworkGamer sender, Player player) {
			VoteType voteType = (VoteType)packetReader.ReadByte();
			switch (voteType) {
				case VoteType.KickPlayer:
					ushort kickPlayerId = packetReader.ReadUInt16();
					Player kickPlayer;
					if (NetworkLevelManager.TryGetPlayer(kickPlayerId, out kickPlayer)) {
						StartVoteKickPlayer(kickPlayer, player);
					}
					break;
				case VoteType.ChangeScenario:
					LevelScenario scenario = LevelScenario.ReadFromPacket(packetReader);
					StartVoteChangeMode(player, scenario);
					break;
				case VoteType.AddBots:
					StartVoteAddBots(player); break;
				case VoteType.RemoveBots:
					StartVoteRemoveBots(player); break;
				default:
					throw new NotImplementedException();
			}
		}

		#endregion

		/// <summary>
		/// Client side of VoteStarted; fields are read in the order the StartVote methods write
		/// them. A client never sets voteTimer or voteData, so it cannot time out or apply the
		/// result and waits for VoteEnded.
		/// </summary>
		internal static void ProcessVoteStarted(PacketReader packetReader) {
			activeVote = (VoteType)packetReader.ReadByte();
			ushort startingPlayerID = packetReader.ReadUInt16();
			Player startingPlayer;
			if (!NetworkLevelManager.TryGetPlayer(startingPlayerID, out startingPlayer)) { return; }
			// The starter's yes is implied by VoteStarted, so a local starter on a client is
			// marked as having voted without any Vote packet.
			if (startingPlayer.IsLocalHumanPlayer) { hasVotedInCurrentVote = true; }
			switch (activeVote.Value) {
				case VoteType.KickPlayer:
					ushort kickPlayerID = packetReader.ReadUInt16();
					Player kickPlayer;
					if (NetworkLevelManager.TryGetPlayer(kickPlayerID, out kickPlayer)) {
						OnVoteKickPlayerStarted(kickPlayer, startingPlayer);
					}
					break;
				case VoteType.ChangeScenario:
					LevelScenario scenario = LevelScenario.ReadFromPacket(packetReader);
					OnVoteChangeModeStarted(startingPlayer, scenario);
					break;
				case VoteType.AddBots:
					OnVoteAddBotsStarted(startingPlayer);
					break;
				case VoteType.RemoveBots:
					OnVoteRemoveBotsStarted(startingPlayer);
					break;
				default:
					throw new NotImplementedException();
			}
			// The starter's yes is applied here rather than through a Vote packet, mirroring the
			// host's unsent Vote call.
			OnPlayerVoted(startingPlayer, true);
			if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(true); }
		}

		/// <summary>
		/// Runs on the host and on clients. Every machine prints the result, but only the host
		/// applies it, using voteData.
		/// </summary>
		private static void OnVoteEnded(bool succeeded) {
			if (!succeeded) {
				SquareHeroesGame.Instance.ConsoleMessage(Strings.Voting_VoteFailed, CONSOLE_COLOR);
			} else if (activeVote != null) {
				SquareHeroesGame.Instance.ConsoleMessage(Strings.Voting_VoteSucceeded, CONSOLE_COLOR);

				if (Network.IsHost) {
					switch (activeVote.Value) {
						case VoteType.KickPlayer:
							Player player = voteData as Player;
							// The host's own first local player is not kicked even when the vote
							// passes.
							if (player.NetworkGamer != Network.FirstLocalGamer) {
								SquareHeroesGame.Instance.KickPlayer(player);
							}
							break;
						case VoteType.ChangeScenario:
							LevelScenario scenario = voteData as LevelScenario;
							SquareHeroesGame.Instance.LoadAndApplyNewScenario(scenario);
							break;
						case VoteType.AddBots:
							if (SquareHeroesGame.Instance.CurrentLevel != null) {
								// The scenario's BotCount is set along with changing the level's
								// bots; nothing happens if no level is loaded.
								GameStatus.Instance.Scenario.BotCount = LevelScenario.BOT_AUTO_FILL;
								SquareHeroesGame.Instance.CurrentLevel.FillEmptySlotsWithBots();
							}
							break;
						case VoteType.RemoveBots:
							if (SquareHeroesGame.Instance.CurrentLevel != null) {
								GameStatus.Instance.Scenario.BotCount = 0;
								SquareHeroesGame.Instance.CurrentLevel.KickAllBots();
							}
							break;
						default:
							throw new NotImplementedException();
					}
				}
			}

			// State is reset after any outcome, so StartVote accepts a new vote and later Vote
			// packets are dropped.
			hasVotedInCurrentVote = false;
			activeVote = null;
			voteData = null;
			votes.Clear();
			if (OnIsVoteInProgressChanged != null) { OnIsVoteInProgressChanged(false); }
		}

		/// <summary>
		/// player is the sender's Player. Since the packet carries no id, there is no repeat check
		/// here, and a second vote from the same machine overwrites that machine's entries.
		/// </summary>
		internal static void ProcessVote(PacketReader packetReader, NetworkGamer sender, Player player) {
			bool voteYes = packetReader.ReadBoolean();
			// A vote arriving after the vote ended is dropped, as Vote does locally.
			if (!activeVote.HasValue) { return; }
			OnPlayerVoted(player, voteYes);
		}

		internal static void ProcessVoteEnded(PacketReader packetReader, NetworkGamer sender, Player player) {
			bool succeeded = packetReader.ReadBoolean();
			OnVoteEnded(succeeded);
		}

		/// <summary>
		/// Only opens the vote state; the caller sets voteData and sends VoteStarted.
		/// </summary>
		private static bool StartVote(Player startingPlayer, VoteType voteType) {
			if (activeVote.HasValue) { return false; }
			activeVote = voteType;
			voteTimer = VOTE_DURATION;
			return true;
		}

		/// <summary>
		/// Entry point for the local player's choice: the vote is sent to all and applied locally
		/// for the first local gamer's Player.
		/// </summary>
		public static void Vote(bool voteYes) {
			Player localPlayer = Network.FirstLocalGamer.Tag as Player;
			Vote(localPlayer, voteYes, true);
		}

		private static void Vote(Player player, bool voteYes, bool sendVote) {
			if (!activeVote.HasValue) { return; } //Not in right mode
			// The starter is already in votes, so a later local vote from the starter's machine is
			// ignored.
			if (votes.ContainsKey(player)) { return; }  //this player already voted
			if (sendVote) {
				PacketWriter packetWriter = Network.PacketWriter;
				packetWriter.WriteByte((byte)NetworkPacketType.Vote);
				packetWriter.WriteBool(voteYes);
				Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
			}
			OnPlayerVoted(player, voteYes);
		}

		/// <summary>
		/// Shared path for local votes, remote votes and the starter's implied yes.
		/// </summary>
		private static void OnPlayerVoted(Player player, bool voteYes) {
			if (player.IsLocalHumanPlayer) { hasVotedInCurrentVote = true; }
			// One vote is applied to every human on the sender's machine, because the Vote
			// packet carries no player id and a receiver can only tell which machine sent it.
			ApplyVoteFromMachine(player.PlayerInstanceSettings.NetworkGamer.Machine, voteYes);

			//Show the vote for each player on the same machine
			foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers) {
				if (!p.IsBot && p.NetworkGamer.Machine == player.NetworkGamer.Machine) {
					StringBuilder stringBuilder = SingleStringBuilder.AcquireBuilder();
					stringBuilder.Append(p.PlayerName);
					stringBuilder.Append(": ");
					if (voteYes) {
						stringBuilder.Append(Strings.MessageBox_Button_Yes);
					} else {
						stringBuilder.Append(Strings.MessageBox_Button_No);
					}
					SquareHeroesGame.Instance.ConsoleMessage(stringBuilder, CONSOLE_COLOR);
				}
			}
			// Only the host checks the tally, and only for success. A no vote never ends a vote
			// early, so failure comes from Update's timer.
			if (Network.IsHost) {
				if (HasVoteSucceded()) {
					SendVoteEnded(true);
					OnVoteEnded(true);
				}
			}
		}

		private static void SendVoteEnded(bool voteSucceeded) {
			PacketWriter packetWriter = Network.PacketWriter;
			packetWriter.WriteByte((byte)NetworkPacketType.VoteEnded);
			packetWriter.WriteBool(voteSucceeded);
			Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// Bots and players without a NetworkGamer are skipped; every other human on networkMachine
		/// gets the same choice.
		/// </summary>
		private static void ApplyVoteFromMachine(NetworkMachine networkMachine, bool voteYes) {
			foreach (Player player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers) {
				if (player.IsBot) { continue; }
				if (player.PlayerInstanceSettings.NetworkGamer == null) { continue; }
				if (player.PlayerInstanceSettings.NetworkGamer.Machine == networkMachine) {
					votes[player] = voteYes;
				}
			}
		}

		/// <summary>
		/// Only the host counts down and fails votes; clients wait for VoteEnded. With no level
		/// loaded the vote fails at once, since the tally needs the level's players.
		/// </summary>
		public static void Update(float dt) {
			if (!activeVote.HasValue) { return; }
			if (Network.IsHost) {
				if (SquareHeroesGame.Instance.CurrentLevel == null) {
					SendVoteEnded(false);
					OnVoteEnded(false);
					return;
				}

				voteTimer -= dt;
				if (voteTimer < 0.0f) {
					SendVoteEnded(false);
					OnVoteEnded(false);
				}
			}
		}

		/// <summary>
		/// Counts humans only. A human who has voted counts as yes or no. One who has not counts as
		/// outstanding unless AFK, and AFK non-voters are left out. The vote passes when yes
		/// outnumbers no plus outstanding. Example: four humans, one AFK and not voting, two yes
		/// gives three voting, one outstanding, and 2 &gt; 0 + 1 passes. With nobody AFK, two are
		/// outstanding and 2 &gt; 2 fails until a third yes.
		/// </summary>
		private static bool HasVoteSucceded() {
			LevelScreen currentLevel = SquareHeroesGame.Instance.CurrentLevel;
			if (currentLevel == null) { return false; }

			int yesVoteCount = 0;
			int noVoteCount = 0;
			int votingPlayerCount = 0;
			bool playerVotedYes;
			foreach (Player player in currentLevel.AllPlayers) {
				if (player.IsBot) { continue; }
				playerVotedYes = false;
				if (votes.TryGetValue(player, out playerVotedYes)) {
					votingPlayerCount++;
					if (playerVotedYes) {
						yesVoteCount++;
					} else {
						noVoteCount++;
					}
				} else if (!player.IsAFK) {
					votingPlayerCount++;
				}
			}

			int outstandingVotes = votingPlayerCount - yesVoteCount - noVoteCount;
			return yesVoteCount > noVoteCount + outstandingVotes;
		}
	}
}
