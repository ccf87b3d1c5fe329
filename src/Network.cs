/*
 * Runs the game's side of a multiplayer session: starting, finding, joining and leaving it,
 * sending each game event, and applying incoming messages to the level, players, enemies, crates
 * and voting. Background create, find and join operations are polled in Read, which then drains
 * every received packet. Each packet is a run of messages. Each message starts with a
 * NetworkPacketType byte, and its fields are read back in the order the Send methods write them.
 * Messages that name a player or level not yet present are stashed and retried in PostUpdate.
 * While a level switch is loading, replacedLevel holds level-bound messages back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.AI.Path;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
    /// <summary>
    /// The game's side of network play: sessions, the shared packet writer and one message per
    /// game event. Read runs first in each frame, PostUpdate after the screens and Send last.
    /// </summary>
    internal static class Network
    {
        /// <summary>
        /// Written in place of a player id when a death has no attacker; the receiver looks it up
        /// like any other id, so a player holding this id would be taken as the attacker.
        /// </summary>
        const ushort NO_PLAYER_ID = ushort.MaxValue;
        /// <summary>
        /// How long a stashed message may wait for its level or player before it is dropped. It is
        /// compared against Ellapsed, which starts at the sender's one-way latency and grows by
        /// each PostUpdate dt. With latency 0.1 and frames of 1/60, a message is dropped after
        /// roughly 594 frames.
        /// </summary>
        const float STASH_TIMEOUT = 10f;

        /// <summary>
        /// Set once by Init; Read, PostUpdate and the event handlers all dereference it, so Init
        /// must run before the first Read.
        /// </summary>
        static SquareHeroesGame game;
        /// <summary>
        /// The one current session, or null; only StartSession and EndSession change it, and the
        /// properties below return null, false or zero when it is absent.
        /// </summary>
        static NetworkSession session;
        /// <summary>
        /// Every Send method writes into this single writer and sends it at once, so messages from
        /// different methods never interleave; Discard empties it when there is nobody to send to.
        /// </summary>
        static readonly PacketWriter packetWriter = new PacketWriter();
        /// <summary>
        /// Filled by ReceiveData with one packet at a time; ReadMessage and its helpers all consume
        /// from it, so each must read its whole payload to keep the next message aligned.
        /// </summary>
        static readonly PacketReader packetReader = new PacketReader();
        /// <summary>
        /// Death, spawn and start-level messages that could not be applied yet, retried each
        /// PostUpdate until they apply or pass STASH_TIMEOUT; cleared when the session ends.
        /// </summary>
        static readonly List<StashedNetworkPacket> stashedPackets = new List<StashedNetworkPacket>();
        static bool isInOrderSendEnqueued;
        // The level that was current when a level switch arrived; packets for the new level wait
        // until it has been replaced.
        static LevelScreen replacedLevel;

        /// <summary>
        /// These three handles hold background operations begun by the Async methods;
        /// UpdatePendingOperations polls them in each Read and sets each back to null before ending
        /// it, so a failing End call is never retried.
        /// </summary>
        static IAsyncResult pendingCreate;
        static IAsyncResult pendingFind;
        static IAsyncResult pendingJoin;
        /// <summary>
        /// Kept until the find completes, then called once with the sessions found, or with null
        /// when the find threw a NetworkException.
        /// </summary>
        static Action<AvailableNetworkSessionCollection> findCallback;
        /// <summary>
        /// Kept until the join completes; it receives the join result and message on failure, or
        /// Success and null once the session is set up.
        /// </summary>
        static Action<NetworkSessionJoinResult, string> joinCallback;

        #region Properties

        public static NetworkSession Session { get { return session; } }

        /// <summary>
        /// False when there is no session, so host-only code is skipped outside network play as
        /// well.
        /// </summary>
        public static bool IsHost { get { return session != null && session.IsHost; } }

        public static NetworkGamer Host { get { return session == null ? null : session.Host; } }

        public static LocalNetworkGamer FirstLocalGamer
        {
            // Null when there is no session or no local gamer in it; receiving and every default
            // send go through this gamer.
            get { return session == null || session.LocalGamers.Count == 0 ? null : session.LocalGamers[0]; }
        }

        public static PacketWriter PacketWriter { get { return packetWriter; } }

        /// <summary>
        /// One-way latency to the host in seconds; zero on the host itself.
        /// </summary>
        public static float HostLatency
        {
            // Zero both on the host and when there is no host to measure; clients read the host's
            // one-way latency estimate.
            get { return IsHost || Host == null ? 0f : Host.GetOneWayLatency(); }
        }

        /// <summary>
        /// Covers reliable in-order sends to all peers since the last Send; reset at the end of
        /// Send.
        /// </summary>
        public static bool IsAnyInOrderSendEnquedToAllPeers { get { return isInOrderSendEnqueued; } }

        /// <summary>
        /// The current level once it is no longer the one being replaced, otherwise null.
        /// Level-bound messages read it, so while a switch is loading they find no level and either
        /// stash, skip or drop.
        /// </summary>
        static LevelScreen ReadyLevel
        {
            get
            {
                LevelScreen level = game.CurrentLevel;
                // Suppose a SwitchLevels message arrives during level A, so replacedLevel is A.
                // Until the game makes B current, CurrentLevel is still A and this yields null. If
                // no level was current, both are null and the result is null too.
                return level == replacedLevel ? null : level;
            }
        }

        #endregion

        #region Frame hooks

        public static void Init(SquareHeroesGame squareHeroesGame)
        {
            // Must run before any other member; the stored game gives the handlers access to
            // screens, levels, message boxes and the menu.
            game = squareHeroesGame;
        }

        public static void Read()
        {
            // The layer's callbacks and events are raised here, on the game thread.
            GamerServicesDispatcher.Update();
            // Pending operations finish before the session check, so a create or join that
            // completes here already has its session read from below.
            UpdatePendingOperations();
            if (session == null)
            {
                return;
            }

            // Updating the session delivers joins, leaves and session end to the handlers before
            // any data is read; if the session ends here, OnSessionEnded clears it and
            // FirstLocalGamer turns null, so the loop below reads nothing.
            session.Update();
            NetworkGamer sender;
            // FirstLocalGamer is looked up again each time because a message such as a failed
            // GameSettings leaves the session mid-loop, and reading then stops.
            while (FirstLocalGamer != null && FirstLocalGamer.IsDataAvailable)
            {
                // Each call loads one whole packet into the shared reader; the sender's Tag and
                // latency steer every message in that packet.
                FirstLocalGamer.ReceiveData(packetReader, out sender);
                ReadPacket(sender);
            }
        }

        public static void PostUpdate(float dt)
        {
            // Ends the hold on a level switch once the game has made a different level current, so
            // ReadyLevel returns it and stashed messages can apply.
            if (replacedLevel != null && game.CurrentLevel != replacedLevel)
            {
                replacedLevel = null;
            }

            // Walks backward so RemoveAt only shifts entries already visited.
            for (int i = stashedPackets.Count - 1; i >= 0; i--)
            {
                StashedNetworkPacket stashed = stashedPackets[i];
                // Time counts on from the latency the stash started with and later shortens spawn
                // delays; it grows even in the frame that is skipped.
                stashed.Ellapsed += dt;
                // A new stash waits one PostUpdate before its first retry, since ApplyOrStash has
                // just failed to apply it; after that it is tried every frame.
                if (stashed.FramesTillApply > 0)
                {
                    stashed.FramesTillApply--;
                }
                else if (TryApplyStashed(stashed) || stashed.Ellapsed > STASH_TIMEOUT)
                {
                    // Removed once applied, or dropped unapplied after STASH_TIMEOUT; otherwise it
                    // stays for the next frame.
                    stashedPackets.RemoveAt(i);
                }
            }
        }

        public static void Send()
        {
            // Each Send method sends right after writing, so bytes left here were written into the
            // shared writer through the PacketWriter property by code that did not send them.
            if (packetWriter.Position > 0)
            {
                if (FirstLocalGamer != null)
                {
                    // Sent to all peers reliably and in order, which also sets
                    // isInOrderSendEnqueued just before the line below clears it.
                    SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
                }
                else
                {
                    // Without a local gamer the bytes are thrown away, so they cannot end up in
                    // front of the next session's first message.
                    Discard(packetWriter);
                }
            }
            // Cleared every frame, whether or not anything was sent, so the flag only covers sends
            // made since the previous Send.
            isInOrderSendEnqueued = false;
        }

        #endregion

        #region Sessions

        /// <summary>
        /// Hosts GameStatus.Instance.Scenario with the signed-in gamers; it loads once the session exists.
        /// </summary>
        public static void CreateGameAsync(NetworkSessionType type, NetworkSessionProperties properties, int maxPlayers, string password)
        {
            // Any current session is disposed first, so its gamers, stash and unsent bytes are
            // gone before the new one starts.
            LeaveAnyNetworkSession();
            // Completes later in UpdatePendingOperations, which starts the session and loads the
            // scenario; a NetworkException there shows a message box instead.
            pendingCreate = NetworkSession.BeginCreate(type, 4, maxPlayers, 0, properties, password, null, null);
        }

        /// <summary>
        /// LAN and Internet sessions are found the same way.
        /// </summary>
        public static void FindGamesAsync(FindGamesOption option, Action<AvailableNetworkSessionCollection> callback)
        {
            // Stored for UpdatePendingOperations, which calls it on the game thread once the find
            // completes.
            findCallback = callback;
            // LAN maps to SystemLink sessions and every other option to PlayerMatch. Unlike create
            // and join, finding leaves the current session in place.
            pendingFind = NetworkSession.BeginFind(option == FindGamesOption.LAN ? NetworkSessionType.SystemLink : NetworkSessionType.PlayerMatch, 4, null, null, null);
        }

        /// <summary>
        /// On success the session is set, and the host asked for its game, before the callback runs.
        /// </summary>
        public static void JoinGameAsync(AvailableNetworkSession availableSession, Action<NetworkSessionJoinResult, string> callback, string password = null)
        {
            // Leaves the current session first, as creating does; the result is handled in
            // UpdatePendingOperations.
            LeaveAnyNetworkSession();
            joinCallback = callback;
            pendingJoin = NetworkSession.BeginJoin(availableSession, password, null, null);
        }

        /// <summary>
        /// Finishes the layer's background operations on the game thread.
        /// </summary>
        static void UpdatePendingOperations()
        {
            if (pendingCreate != null && pendingCreate.IsCompleted)
            {
                // The handle is cleared before EndCreate, so a thrown exception does not make the
                // next Read try to finish it again.
                IAsyncResult result = pendingCreate;
                pendingCreate = null;
                try
                {
                    StartSession(NetworkSession.EndCreate(result));
                }
                catch (NetworkException e)
                {
                    // On failure the player sees the layer's message and no scenario loads; the
                    // return also defers the find and join checks to the next Read.
                    game.ShowMessage(Strings.MessageBox_NetworkError_Title, e.Message);
                    return;
                }
                // Runs only after StartSession has matched local humans to gamers, so the loaded
                // scenario already has its network players.
                game.LoadAndApplyNewScenario(GameStatus.Instance.Scenario);
            }

            if (pendingFind != null && pendingFind.IsCompleted)
            {
                IAsyncResult result = pendingFind;
                pendingFind = null;
                AvailableNetworkSessionCollection found = null;
                try
                {
                    // A failed find is swallowed, and the callback then receives null, so callers
                    // must handle a null collection.
                    found = NetworkSession.EndFind(result);
                }
                catch (NetworkException)
                {
                }
                findCallback(found);
            }

            if (pendingJoin != null && pendingJoin.IsCompleted)
            {
                IAsyncResult result = pendingJoin;
                pendingJoin = null;
                try
                {
                    StartSession(NetworkSession.EndJoin(result));
                }
                catch (NetworkSessionJoinException e)
                {
                    // Join failures report the layer's result and message; the session stays null
                    // and no settings request is sent.
                    joinCallback(e.JoinResult, e.Message);
                    return;
                }
                // The first message a joiner sends asks the host for its game; the host answers
                // with GameSettings, which the GameSettings case below loads.
                PacketWriter w = packetWriter;
                w.WriteByte((byte)NetworkPacketType.RequestGameSettings);
                SendDataTo(w, SendDataOptions.ReliableInOrder, FirstLocalGamer, Host);
                // Success is reported only after the session is set and the request has gone to
                // the host.
                joinCallback(NetworkSessionJoinResult.Success, null);
            }
        }

        public static void LeaveAnyNetworkSession()
        {
            // Kept in a local because EndSession clears the field; disposal comes after the
            // handlers are unhooked, so nothing raised while disposing reaches them.
            NetworkSession leaving = session;
            EndSession();
            if (leaving != null)
            {
                leaving.Dispose();
            }
        }

        /// <summary>
        /// Forgets the session without disposing it, as when the layer has already ended it.
        /// </summary>
        static void EndSession()
        {
            if (session != null)
            {
                // Handlers are unhooked first, so nothing this session raises later reaches code
                // that now expects no session.
                session.GamerJoined -= OnGamerJoined;
                session.GamerLeft -= OnGamerLeft;
                session.SessionEnded -= OnSessionEnded;
                session = null;
            }

            // Local humans lose their gamer, since it belonged to the session; remote player
            // entries are not removed here.
            foreach (PlayerInstanceSettings pis in GameStatus.Instance.Players)
            {
                if (pis.IsLocalHumanPlayer)
                {
                    pis.NetworkGamer = null;
                }
            }
            // Stashed messages and unsent bytes belong to the old session, so both are dropped;
            // replacedLevel is cleared so ReadyLevel no longer waits on a switch.
            stashedPackets.Clear();
            Discard(packetWriter);
            replacedLevel = null;
        }

        static void StartSession(NetworkSession newSession)
        {
            session = newSession;
            session.GamerJoined += OnGamerJoined;
            session.GamerLeft += OnGamerLeft;
            session.SessionEnded += OnSessionEnded;

            // Each local human plays as the local gamer of the same tag, or else a free one.
            List<LocalNetworkGamer> freeGamers = new List<LocalNetworkGamer>(session.LocalGamers);
            foreach (PlayerInstanceSettings pis in GameStatus.Instance.Players)
            {
                if (pis.IsLocalHumanPlayer && freeGamers.Count > 0)
                {
                    // With local gamers tagged A and B and local humans named B then C, human B
                    // takes gamer B and human C takes the first free one, A. If there are more
                    // local humans than gamers, the rest keep no gamer.
                    LocalNetworkGamer gamer = freeGamers.Find(g => g.Gamertag == pis.PlayerName) ?? freeGamers[0];
                    freeGamers.Remove(gamer);
                    pis.NetworkGamer = gamer;
                    // The id is kept as a ushort, the form ReadScenarioAndHumans compares against
                    // the ids the host sends.
                    pis.NetworkGamerId = (ushort)gamer.Id;
                }
            }
            // Gamers already in the session when it starts are added here; because AddRemoteGamer
            // skips gamers it already knows, a GamerJoined for the same gamer adds no second
            // entry.
            foreach (NetworkGamer gamer in session.RemoteGamers)
            {
                AddRemoteGamer(gamer);
            }
        }

        static void OnGamerJoined(object sender, GamerJoinedEventArgs e)
        {
            AddRemoteGamer(e.Gamer);
        }

        static void AddRemoteGamer(NetworkGamer gamer)
        {
            // Local gamers are handled by StartSession, and a gamer already tied to a player is
            // skipped, so repeated join events add nothing.
            if (gamer.IsLocal || GameStatus.Instance.Players.Exists(p => p.NetworkGamer == gamer))
            {
                return;
            }

            PlayerInstanceSettings pis = PlayerInstanceSettings.CreateForRemoteNetworkGamer(gamer);
            // Only a host with a loaded scenario picks the team; clients take the faction the host
            // later sends through ReadScenarioAndHumans.
            if (IsHost && GameStatus.Instance.Scenario != null)
            {
                pis.Faction = GameStatus.Instance.GetDefaultFaction();
            }
            GameStatus.Instance.Players.Add(pis);

            // With no level loaded, only the settings entry is added.
            LevelScreen level = game.CurrentLevel;
            if (level != null)
            {
                if (IsHost)
                {
                    // Inside a running level the host calls KickSurplusBots before the new player
                    // is created; clients leave that to the host.
                    game.KickSurplusBots(0);
                }
                // Joiners after the countdown of a co-op or stay-alive round watch, as local ones do.
                pis.JoinedAsSpectator = level.LevelController.NewPlayersShouldJoinAsSpectators;
                Player player = level.CreatePlayerFromInstance(pis);
                // Called after CreatePlayerFromInstance, with the player it returned.
                level.LevelController.OnNewPlayerJoinedActiveLevel(player);
            }
        }

        static void OnGamerLeft(object sender, GamerLeftEventArgs e)
        {
            // The settings entry and the level's player are removed separately: the entry is found
            // by gamer, and the player through the gamer's Tag when that holds a Player.
            PlayerInstanceSettings pis = GameStatus.Instance.Players.Find(p => p.NetworkGamer == e.Gamer);
            if (pis != null)
            {
                GameStatus.Instance.Players.Remove(pis);
            }

            Player player = e.Gamer.Tag as Player;
            if (player != null && game.CurrentLevel != null)
            {
                game.CurrentLevel.RemovePlayer(player);
            }
        }

        static void OnSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            // The layer has ended the session itself, so it is only forgotten, not disposed; a
            // running level then returns to the menu, while menus stay where they are.
            EndSession();
            if (game.CurrentLevel != null)
            {
                game.ReturnToMenu();
            }
        }

        #endregion

        #region Raw sends

        public static void SendDataToAll(PacketWriter writer, SendDataOptions options, LocalNetworkGamer from = null)
        {
            // With no gamer given, data goes from the first local gamer.
            if (from == null)
            {
                from = FirstLocalGamer;
            }
            // Flagged before the sender check, so a reliable in-order send that ends up discarded
            // still sets isInOrderSendEnqueued.
            if (options == SendDataOptions.ReliableInOrder)
            {
                isInOrderSendEnqueued = true;
            }
            if (from == null)
            {
                // Without a sender the writer is emptied anyway, so the next message does not
                // start behind this one's bytes.
                Discard(writer);
                return;
            }
            from.SendData(writer, options);
        }

        public static void SendDataTo(PacketWriter writer, SendDataOptions options, LocalNetworkGamer from, NetworkGamer to)
        {
            // A missing sender or receiver, such as no host, empties the writer instead of
            // sending.
            if (from == null || to == null)
            {
                Discard(writer);
                return;
            }
            from.SendData(writer, options, to);
        }

        /// <summary>
        /// Empties a writer that has nobody to send to, as a send would.
        /// </summary>
        static void Discard(PacketWriter writer)
        {
            // Flush first pushes any bytes the writer still buffers into the stream, so cutting
            // the length to zero removes all of them and Send's Position check sees an empty
            // writer.
            writer.Flush();
            writer.BaseStream.SetLength(0);
        }

        #endregion

        #region Game messages

        public static void SendSwitchLevel(LevelScenario scenario)
        {
            PacketWriter w = packetWriter;
            // A GameEvent byte is followed by an event kind; the receiver acts only on
            // SwitchLevels and then reads the scenario and humans that follow.
            w.WriteByte((byte)NetworkPacketType.GameEvent);
            w.WriteByte((byte)GameEventType.SwitchLevels);
            WriteScenarioAndHumans(w, scenario);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendKickPlayer(Player player)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.KickPlayer);
            // Players are named on the wire by their 16-bit NetworkId, which receivers look up
            // with NetworkLevelManager.TryGetPlayer.
            w.WriteUInt16(player.NetworkId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendChatMsg(string msg)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.Chat);
            // Chat is reliable but not ordered, so it does not set isInOrderSendEnqueued and may
            // arrive out of order relative to game events.
            w.WriteStringPrefixSize(msg, Encoding.UTF8);
            SendDataToAll(w, SendDataOptions.Reliable);
        }

        public static void SendChatType(Player player, ChatMessageType chat, int id)
        {
            PacketWriter w = packetWriter;
            // Carries the player, the chat kind and an id, which the receiver passes to the
            // console only when it knows the player.
            w.WriteByte((byte)NetworkPacketType.ChatType);
            w.WriteUInt16(player.NetworkId);
            w.WriteByte((byte)chat);
            w.WriteInt32(id);
            SendDataToAll(w, SendDataOptions.Reliable);
        }

        public static void SendBotAdded(Player bot)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.BotAdded);
            // The bot's instance data carries its own NetworkId, which receivers use to skip bots
            // they already have.
            bot.PlayerInstanceSettings.BotInstance.WriteToPacket(w);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendPlayerSpawn(Player player, Vector2 pos, float delay)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.PlayerSpawn);
            w.WriteUInt16(player.NetworkId);
            w.WriteVector2(pos);
            // The delay is the sender's; receivers subtract latency plus any time spent stashed
            // before starting the spawn.
            w.WriteSingle(delay);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendPlayerDeath(Player attacker, Player victim)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.PlayerDeath);
            w.WriteUInt16(victim.NetworkId);
            // The victim comes first, matching the order the PlayerDeath case fills
            // PlayerDeathParams.
            w.WriteUInt16(attacker == null ? NO_PLAYER_ID : attacker.NetworkId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendEnemySpawn(ushort zoneId, ushort enemyId, BezierSegment path, float delay, Vector2 pos)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.SpawnEnemy);
            w.WriteUInt16(zoneId);
            w.WriteUInt16(enemyId);
            // Field order must match the SpawnEnemy reader: zone, enemy, delay, position, then the
            // path, which the receiver reads into the enemy's currentPath.
            w.WriteSingle(delay);
            w.WriteVector2(pos);
            path.Write(w);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendEnemyState(ushort enemyId, BezierSegment path)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.EnemyState);
            w.WriteUInt16(enemyId);
            // The path follows the enemy id; a receiver that cannot find the enemy stops reading
            // the packet, since it cannot skip the path.
            path.Write(w);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendPlayerKilledEnemy(ushort enemyId, ushort playerId)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.EnemyKilledByPlayer);
            w.WriteUInt16(enemyId);
            w.WriteUInt16(playerId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendSpawnCrate(byte posId, byte pickupId)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.SpawnCrate);
            // Crates are named by a one-byte spawn position and a one-byte pickup id; receivers
            // spawn the crate after a short lead reduced by their latency.
            w.WriteByte(posId);
            w.WriteByte(pickupId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendCrateDestroyed(byte spawnId)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.CrateDestroyed);
            w.WriteByte(spawnId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendSpawnGnome(int levelMarkerIndex)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.SpawnGnome);
            w.WriteInt32(levelMarkerIndex);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendTeamCaptureGnome(Faction faction)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.GnomeTeamCaptured);
            // Factions travel as 32-bit integers here and in the team messages.
            w.WriteInt32((int)faction);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendPlayerCaptureGnome(Player player)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.GnomePlayerCaptured);
            w.WriteUInt16(player.NetworkId);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendBombState(Player holder, byte firedSeq, Vector2 pos, Vector2 vel)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.BombState);
            w.WriteUInt16(holder.NetworkId);
            // Bomb and mine updates are reliable but unordered; the holder's id, fired sequence
            // and vectors go straight to that holder's NetworkBombState on receipt.
            w.WriteByte(firedSeq);
            w.WriteVector2(pos);
            w.WriteVector2(vel);
            SendDataToAll(w, SendDataOptions.Reliable);
        }

        public static void SendProximityMineCountdown(Player holder, byte firedSeq, Vector2 pos)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.ProximityMineCountdown);
            w.WriteUInt16(holder.NetworkId);
            w.WriteByte(firedSeq);
            w.WriteVector2(pos);
            SendDataToAll(w, SendDataOptions.Reliable);
        }

        public static void SendLoadoutChanged(Player player)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.LoadoutChanged);
            w.WriteUInt16(player.NetworkId);
            w.WriteUInt16(player.Profile.Hat);
            player.Profile.Loadout.WriteToPacket(w);
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendRequestTeamChange(Player player, Faction faction)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.RequestSwitchTeams);
            w.WriteUInt16(player.NetworkId);
            w.WriteInt32((int)faction);
            // Sent to the host alone; only a host with a ready level acts on it, through
            // OnSwitchTeamsRequested.
            SendDataTo(w, SendDataOptions.ReliableInOrder, FirstLocalGamer, Host);
        }

        public static void SendSwitchTeams(Player player, Faction faction)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.SwitchTeams);
            w.WriteUInt16(player.NetworkId);
            w.WriteInt32((int)faction);
            // The broadcast form of a team change; receivers that do not know the player yet store
            // the faction under its id in the level's pendingPlayerTeams.
            SendDataToAll(w, SendDataOptions.ReliableInOrder);
        }

        public static void SendAllLocalHumansAreReady()
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.NotifyMachineReady);
            // Goes only to the host, which takes the ready machine from the sender rather than
            // from any payload.
            SendDataTo(w, SendDataOptions.ReliableInOrder, FirstLocalGamer, Host);
        }

        /// <summary>
        /// The scenario, then the human players, so a client learns the teams the host gave them.
        /// </summary>
        static void WriteScenarioAndHumans(PacketWriter w, LevelScenario scenario)
        {
            scenario.WriteToPacket(w);
            List<PlayerInstanceSettings> humans = GameStatus.Instance.Players.FindAll(p => !p.IsBot);
            // The count is a single byte, and bots are left out; the receiver also uses this list
            // to drop remote humans the host does not list.
            w.WriteByte((byte)humans.Count);
            foreach (PlayerInstanceSettings pis in humans)
            {
                pis.WriteToPacket(w);
            }
        }

        #endregion

        #region Receiving

        static void ReadPacket(NetworkGamer sender)
        {
            // A packet can hold several messages back to back; reading goes on until the reader
            // reaches the packet's length.
            while (packetReader.Position < packetReader.Length)
            {
                // A message whose target is unknown can't be skipped, so the rest is dropped.
                if (!ReadMessage((NetworkPacketType)packetReader.ReadByte(), sender))
                {
                    return;
                }
            }
        }

        static bool ReadMessage(NetworkPacketType type, NetworkGamer sender)
        {
            PacketReader r = packetReader;
            // The sender's one-way latency is taken once and used by every case that shortens a
            // delay or adjusts a received position.
            float latency = sender.GetOneWayLatency();
            // Messages about the sender's own human player use the Player in the gamer's Tag; it
            // is null when no player is tied to the gamer, and those cases still read their
            // payload.
            Player player = sender.Tag as Player;
            // Null while a level switch is pending, which makes level-bound cases stash, skip or
            // drop.
            LevelScreen level = ReadyLevel;
            Player other;
            Enemy enemy;

            // Most cases read their whole payload before checking whether the target exists, so a
            // missing target leaves the reader at the next message; cases that return false stop
            // the rest of the packet.
            switch (type)
            {
                case NetworkPacketType.PlayerState:
                    return ReadPlayerState(player, latency);

                case NetworkPacketType.BotState:
                    // Bot messages carry the same payload as their human form, prefixed with the
                    // bot's id.
                    NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                    return ReadPlayerState(other, latency);

                case NetworkPacketType.PlayerInputUpdate:
                    {
                        PlayerInputState input = new PlayerInputState();
                        input.Read(r);
                        Vector2 pos = r.ReadVector2();
                        NetworkPlayerController controller = player == null ? null : player.NetworkController;
                        if (controller != null)
                        {
                            // Latency passes by reference, so any change the controller makes to
                            // it also reaches the position call.
                            controller.NetworkPlayerInputUpdate(ref latency, ref input);
                            controller.NetworkPlayerPosition(latency, ref pos);
                        }
                    }
                    break;

                case NetworkPacketType.PlayerAngleUpdate:
                    {
                        // The angle comes as one byte of 256 steps around the circle: byte 64
                        // gives 64 * 2π / 256 = π/2, and byte 255 is just short of a full turn.
                        float angle = r.ReadByte() * MathHelper.TwoPi / 256f;
                        if (player != null && player.NetworkController != null)
                        {
                            player.NetworkController.NetworkAngleUpdate(angle);
                        }
                    }
                    break;

                case NetworkPacketType.PlayerWeaponType:
                    ReadWeaponSlot(player);
                    break;

                case NetworkPacketType.BotWeaponType:
                    NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                    ReadWeaponSlot(other);
                    break;

                case NetworkPacketType.PlayerBagEquipped:
                    ReadBagEquipped(player);
                    break;

                case NetworkPacketType.BotBagEquipped:
                    NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                    ReadBagEquipped(other);
                    break;

                case NetworkPacketType.PlayerFiredWeapon:
                    ReadFiredWeapon(player, latency, false);
                    break;

                case NetworkPacketType.BotFiredWeapon:
                    NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                    ReadFiredWeapon(other, latency, true);
                    break;

                case NetworkPacketType.WeaponStartedHoldingDown:
                    {
                        WeaponType weaponType = (WeaponType)r.ReadByte();
                        if (player != null)
                        {
                            player.NetworkStartHoldingDownWeapon(weaponType);
                        }
                    }
                    break;

                case NetworkPacketType.BagWeaponFired:
                    {
                        NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        ProjectileFireDetail detail = ProjectileFireDetail.ReadFromPacket(r);
                        // Bag weapon fire applies only when the named player's Special slot holds
                        // an AutoProjectileWeapon.
                        AutoProjectileWeapon weapon = other == null ? null : other.Weapons[(int)WeaponSlot.Special] as AutoProjectileWeapon;
                        if (weapon != null)
                        {
                            weapon.NetworkFire(latency, ref detail);
                        }
                    }
                    break;

                case NetworkPacketType.BotTargetChange:
                    {
                        NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        BotTarget targetType = (BotTarget)r.ReadByte();
                        SquareHeroesEntity target = null;
                        // A target id follows only for Player and Enemy targets; other kinds carry
                        // no id and leave target null.
                        if (targetType == BotTarget.Player)
                        {
                            Player targetPlayer;
                            NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out targetPlayer);
                            target = targetPlayer;
                        }
                        else if (targetType == BotTarget.Enemy)
                        {
                            NetworkLevelManager.TryGetEnemy(r.ReadUInt16(), out enemy);
                            target = enemy;
                        }
                        NetworkBotController controller = other == null ? null : other.playerController as NetworkBotController;
                        if (controller != null)
                        {
                            controller.NetworkBotTarget(targetType, target);
                        }
                    }
                    break;

                case NetworkPacketType.GameEvent:
                    // Other event kinds read nothing further.
                    if ((GameEventType)r.ReadByte() == GameEventType.SwitchLevels)
                    {
                        LevelScenario scenario = ReadScenarioAndHumans();
                        // The current level is remembered before loading, so ReadyLevel yields
                        // null and level messages wait until the new level has replaced it.
                        replacedLevel = game.CurrentLevel;
                        game.LoadScenario(scenario);
                    }
                    break;

                case NetworkPacketType.Chat:
                    {
                        string msg = r.ReadStringPrefixedWithSize(Encoding.UTF8);
                        ConsoleScreen console = game.GetScreen<ConsoleScreen>();
                        if (console != null)
                        {
                            console.OnChatMessageReceived(sender, msg);
                        }
                    }
                    break;

                case NetworkPacketType.ChatType:
                    {
                        NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        ChatMessageType chat = (ChatMessageType)r.ReadByte();
                        int id = r.ReadInt32();
                        ConsoleScreen console = game.GetScreen<ConsoleScreen>();
                        if (console != null && other != null)
                        {
                            console.OnChatTypeReceived(other, chat, id);
                        }
                    }
                    break;

                case NetworkPacketType.PlayerDeath:
                    {
                        PlayerDeathParams death = new PlayerDeathParams();
                        death.VictimId = r.ReadUInt16();
                        death.AttackerId = r.ReadUInt16();
                        ApplyOrStash(StashedNetworkPacketType.PlayerDeath, death, sender, latency);
                    }
                    break;

                case NetworkPacketType.PlayerSpawn:
                    {
                        PlayerSpawnParams spawn = new PlayerSpawnParams();
                        spawn.PlayerId = r.ReadUInt16();
                        spawn.Pos = r.ReadVector2();
                        spawn.Delay = r.ReadSingle();
                        ApplyOrStash(StashedNetworkPacketType.PlayerSpawn, spawn, sender, latency);
                    }
                    break;

                case NetworkPacketType.StartLevel:
                    {
                        StartLevelParams start = new StartLevelParams();
                        // A count byte, then that many pairs of player id and state, handed as one
                        // array to StartLevel.
                        start.PlayerStates = new KeyValuePair<ushort, PlayerState>[r.ReadByte()];
                        for (int i = 0; i < start.PlayerStates.Length; i++)
                        {
                            start.PlayerStates[i] = new KeyValuePair<ushort, PlayerState>(r.ReadUInt16(), PlayerState.ReadFromPacket(r));
                        }
                        // Applied at once when a ready level exists, otherwise stashed; starting
                        // needs only a level, not any particular player.
                        ApplyOrStash(StashedNetworkPacketType.StartLevel, start, sender, latency);
                    }
                    break;

                case NetworkPacketType.RequestGameSettings:
                case NetworkPacketType.RequestPostJoinSettings:
                    // Only the host answers, and only to the asking gamer; both request kinds get
                    // the same reply.
                    if (IsHost)
                    {
                        SendGameSettings(sender);
                    }
                    break;

                case NetworkPacketType.GameSettings:
                    if ((GetGameSettingsResult)r.ReadByte() != GetGameSettingsResult.Success)
                    {
                        // The host had no game to give, so the joiner leaves; false stops the
                        // packet, since its session no longer exists.
                        LeaveAnyNetworkSession();
                        return false;
                    }
                    else
                    {
                        LevelScenario scenario = ReadScenarioAndHumans();
                        LevelStatus levelStatus = LevelStatus.ReadFromPacket(r);
                        // As with a level switch, the old level is held back while the scenario
                        // and level status load.
                        replacedLevel = game.CurrentLevel;
                        game.LoadScenario(scenario, levelStatus);
                    }
                    break;

                case NetworkPacketType.SpawnEnemy:
                    {
                        ushort zoneId = r.ReadUInt16();
                        ushort enemyId = r.ReadUInt16();
                        float delay = r.ReadSingle();
                        Vector2 pos = r.ReadVector2();
                        EnemySpawnZone zone;
                        // Unlike most cases, this one checks before the path is read, so an
                        // unknown zone or enemy, or no ready level, leaves the path unread and the
                        // rest of the packet must be dropped.
                        if (level == null || !NetworkLevelManager.TryGetEnemySpawnZone(zoneId, out zone) || !NetworkLevelManager.TryGetEnemy(enemyId, out enemy))
                        {
                            return false;
                        }
                        enemy.currentPath.Read(r);
                        level.LevelController.FetchEnemyFromCache(enemy.PoolName, enemy);
                        // The spawn delay is shortened by latency and never goes negative: delay
                        // 0.5 with latency 0.1 waits 0.4, while latency 0.7 spawns at once.
                        zone.SetNextEnemyToSpawn(enemy, Math.Max(0f, delay - latency), pos);
                    }
                    break;

                case NetworkPacketType.EnemyState:
                    if (level == null || !NetworkLevelManager.TryGetEnemy(r.ReadUInt16(), out enemy))
                    {
                        return false;
                    }
                    enemy.NetworkEnemyStateUpdate(latency, r, true);
                    break;

                case NetworkPacketType.EnemyKilledByPlayer:
                    {
                        // Both ids are read before acting, so a missing enemy still leaves the
                        // reader aligned.
                        bool found = NetworkLevelManager.TryGetEnemy(r.ReadUInt16(), out enemy);
                        ushort attackerId = r.ReadUInt16();
                        if (found)
                        {
                            enemy.NetworkKill(attackerId);
                        }
                    }
                    break;

                case NetworkPacketType.BotAdded:
                    {
                        BotInstance bot = BotInstance.ReadFromPacket(r);
                        // Needs a ready level, and a bot whose NetworkId is already known is
                        // ignored, so a repeated message adds no second bot.
                        if (level != null && !NetworkLevelManager.TryGetPlayer(bot.NetworkId, out other))
                        {
                            // The bot joins both Players and the scenario's bot list before its
                            // player is created in the level.
                            PlayerInstanceSettings pis = PlayerInstanceSettings.CreateBot(bot, false);
                            GameStatus.Instance.Players.Add(pis);
                            GameStatus.Instance.Scenario.Bots.Add(bot);
                            level.CreatePlayerFromInstance(pis);
                        }
                    }
                    break;

                case NetworkPacketType.PlayerFactionChange:
                case NetworkPacketType.SwitchTeams:
                    {
                        ushort playerId = r.ReadUInt16();
                        Faction faction = (Faction)r.ReadInt32();
                        // A known player switches now; an unknown one has its faction kept under
                        // its id in the level's pendingPlayerTeams, as long as a level is ready.
                        if (NetworkLevelManager.TryGetPlayer(playerId, out other))
                        {
                            other.SwitchTeamsTo(faction, false);
                        }
                        else if (level != null)
                        {
                            level.pendingPlayerTeams[playerId] = faction;
                        }
                    }
                    break;

                case NetworkPacketType.RequestSwitchTeams:
                    {
                        bool found = NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        Faction faction = (Faction)r.ReadInt32();
                        // Acted on only by a host with a ready level; clients read it and ignore
                        // it.
                        if (found && level != null && IsHost)
                        {
                            level.OnSwitchTeamsRequested(other, faction);
                        }
                    }
                    break;

                case NetworkPacketType.SpawnCrate:
                    {
                        byte posId = r.ReadByte();
                        byte pickupId = r.ReadByte();
                        if (level != null && level.CrateManager != null)
                        {
                            // The crate spawns after 0.4 seconds less the latency, never below
                            // zero: latency 0.1 gives 0.3.
                            level.CrateManager.SpawnCrateIn(posId, pickupId, Math.Max(0f, 0.4f - latency));
                        }
                    }
                    break;

                case NetworkPacketType.CrateDestroyed:
                    {
                        Crate crate;
                        if (Crate.TryGetActiveCrateBySpawnId(r.ReadByte(), out crate))
                        {
                            crate.NetworkKill();
                        }
                    }
                    break;

                case NetworkPacketType.LoadoutChanged:
                    {
                        ushort playerId = r.ReadUInt16();
                        PlayerLoadout loadout = PlayerLoadout.ReadFromPacket(r);
                        // Applied now when the player and its profile exist; otherwise, with a
                        // ready level, the level controller keeps it under the player id.
                        if (NetworkLevelManager.TryGetPlayer(playerId, out other) && other.Profile != null)
                        {
                            loadout.ApplyToProfile(other.Profile);
                            other.ApplyLoadoutChanges();
                        }
                        else if (level != null)
                        {
                            level.LevelController.AddPendingLoadoutChanges(playerId, ref loadout);
                        }
                    }
                    break;

                case NetworkPacketType.KickPlayer:
                    if (NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other))
                    {
                        game.KickPlayer(other, true);
                    }
                    break;

                case NetworkPacketType.SpawnGnome:
                    {
                        int levelMarkerIndex = r.ReadInt32();
                        if (level != null)
                        {
                            level.LevelController.NetworkSpawnGnome(levelMarkerIndex, latency);
                        }
                    }
                    break;

                case NetworkPacketType.GnomeTeamCaptured:
                    {
                        Faction faction = (Faction)r.ReadInt32();
                        if (level != null)
                        {
                            level.LevelController.NetworkTeamCapturedGnome(faction);
                        }
                    }
                    break;

                case NetworkPacketType.GnomePlayerCaptured:
                    {
                        ushort playerId = r.ReadUInt16();
                        if (level != null)
                        {
                            level.LevelController.NetworkPlayerCapturedGnome(playerId);
                        }
                    }
                    break;

                case NetworkPacketType.NotifyMachineReady:
                    if (level != null)
                    {
                        // The host learns which machine is ready from the sender, since the
                        // message carries no payload.
                        level.LevelController.HandelNotifyReady(sender.Machine);
                    }
                    break;

                case NetworkPacketType.NotifyMatchEnded:
                    // Without a ready level the match result cannot be read, so the rest of the
                    // packet is dropped.
                    if (level == null)
                    {
                        return false;
                    }
                    level.LevelController.HandelNotifyMatchEnded(r);
                    break;

                case NetworkPacketType.BombState:
                    {
                        bool found = NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        byte firedSeq = r.ReadByte();
                        Vector2 pos = r.ReadVector2();
                        Vector2 vel = r.ReadVector2();
                        if (found)
                        {
                            other.NetworkBombState(firedSeq, pos, vel, latency);
                        }
                    }
                    break;

                case NetworkPacketType.ProximityMineCountdown:
                    {
                        bool found = NetworkLevelManager.TryGetPlayer(r.ReadUInt16(), out other);
                        byte firedSeq = r.ReadByte();
                        Vector2 pos = r.ReadVector2();
                        if (found)
                        {
                            other.NetworkProximityMineCountdown(firedSeq, pos, latency);
                        }
                    }
                    break;

                case NetworkPacketType.VoteStartRequest:
                    // Vote requests and votes count only from a gamer with a player; otherwise the
                    // payload stays unread and the packet is dropped.
                    if (player == null)
                    {
                        return false;
                    }
                    Voting.ProcessVoteStartRequest(r, sender, player);
                    break;

                case NetworkPacketType.VoteStarted:
                    Voting.ProcessVoteStarted(r);
                    break;

                case NetworkPacketType.Vote:
                    if (player == null)
                    {
                        return false;
                    }
                    Voting.ProcessVote(r, sender, player);
                    break;

                case NetworkPacketType.VoteEnded:
                    // VoteEnded is passed the sender's player even when it is null.
                    Voting.ProcessVoteEnded(r, sender, player);
                    break;

                default:
                    // An unknown message kind has an unknown length, so the rest of the packet is
                    // dropped.
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Human states carry the position and alien kills; bot states carry a new path instead.
        /// </summary>
        static bool ReadPlayerState(Player player, float latency)
        {
            PacketReader r = packetReader;
            // A flag byte says which fields follow, in the fixed order below, and each field that
            // is present is read even when the player is unknown. Flags Position and HPRatio, for
            // instance, mean a Vector2 then a half-precision float and nothing else.
            PlayerStates flags = (PlayerStates)r.ReadByte();
            if ((flags & PlayerStates.Position) == PlayerStates.Position)
            {
                Vector2 pos = r.ReadVector2();
                if (player != null && player.NetworkController != null)
                {
                    player.NetworkController.NetworkPlayerPosition(latency, ref pos);
                }
            }
            if ((flags & PlayerStates.HPRatio) == PlayerStates.HPRatio)
            {
                float hpRatio = r.ReadSingleFromHalfSingle();
                if (player != null)
                {
                    player.NetworkHPRatio(hpRatio);
                }
            }
            if ((flags & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio)
            {
                float ammoRatio = r.ReadSingleFromHalfSingle();
                if (player != null)
                {
                    player.NetworkAmmoRatio(ammoRatio);
                }
            }
            if ((flags & PlayerStates.Loot) == PlayerStates.Loot)
            {
                byte loot = r.ReadByte();
                if (player != null)
                {
                    player.NetworkLoot(loot);
                }
            }
            if ((flags & PlayerStates.Kills) == PlayerStates.Kills)
            {
                byte kills = r.ReadByte();
                if (player != null)
                {
                    player.NetworkKills(kills);
                }
            }
            if ((flags & PlayerStates.Deaths) == PlayerStates.Deaths)
            {
                byte deaths = r.ReadByte();
                if (player != null)
                {
                    player.NetworkDeaths(deaths);
                }
            }
            if ((flags & PlayerStates.AlienKills) == PlayerStates.AlienKills)
            {
                ushort alienKills = r.ReadUInt16();
                if (player != null)
                {
                    player.NetworkAlienKills(alienKills);
                }
            }
            // The bot path is read by the bot's own controller, so without a NetworkBotController
            // it cannot be skipped, and false drops the rest of the packet.
            if ((flags & PlayerStates.BotPath) == PlayerStates.BotPath)
            {
                NetworkBotController controller = player == null ? null : player.playerController as NetworkBotController;
                if (controller == null)
                {
                    return false;
                }
                controller.NetworkBotPath(latency, r);
            }
            return true;
        }

        static void ReadWeaponSlot(Player player)
        {
            // The slot byte is read before the null check so the reader stays aligned.
            WeaponSlot slot = (WeaponSlot)packetReader.ReadByte();
            if (player != null)
            {
                player.SwitchToWeapon(slot);
            }
        }

        static void ReadBagEquipped(Player player)
        {
            bool isEquipped = packetReader.ReadBoolean();
            if (player != null)
            {
                player.NetworkBagEquipped(isEquipped);
            }
        }

        /// <summary>
        /// Projectile weapons carry their fire detail; other weapons carry the aim angle from
        /// humans and nothing from bots.
        /// </summary>
        static void ReadFiredWeapon(Player player, float latency, bool isBot)
        {
            PacketReader r = packetReader;
            // The weapon type decides what the rest of the message holds.
            WeaponType weaponType = (WeaponType)r.ReadByte();
            switch (weaponType)
            {
                // Projectile weapons send their fire detail, which the player replays using the
                // latency.
                case WeaponType.Pistol: case WeaponType.DoubleShot: case WeaponType.TripleShot:
                case WeaponType.Crossbow: case WeaponType.Shotgun: case WeaponType.Harpoon:
                case WeaponType.Laser: case WeaponType.FlameThrower: case WeaponType.RocketLauncher:
                case WeaponType.GrenadeLauncher: case WeaponType.StickyBomb: case WeaponType.Molotov:
                case WeaponType.ProximityMine:
                    {
                        ProjectileFireDetail detail = ProjectileFireDetail.ReadFromPacket(r);
                        if (player != null)
                        {
                            player.NetworkFireProjectileWeapon(weaponType, ref detail, latency);
                        }
                    }
                    break;
                case WeaponType.BombLauncher:
                    {
                        ProjectileFireDetail detail = ProjectileFireDetail.ReadFromPacket(r);
                        // BombLauncher adds the bomb's remaining life, as a half-precision float,
                        // after the detail.
                        float lifeLeft = r.ReadSingleFromHalfSingle();
                        if (player != null)
                        {
                            player.NetworkFireProjectileWeapon(weaponType, ref detail, latency, lifeLeft);
                        }
                    }
                    break;
                default:
                    // With other weapons, only human fire sends a full-precision aim angle; for
                    // bots nothing follows the type.
                    if (!isBot)
                    {
                        float angle = r.ReadSingle();
                        if (player != null && player.NetworkController != null)
                        {
                            player.NetworkController.NetworkAngleUpdate(angle);
                        }
                    }
                    if (player != null)
                    {
                        player.NetworkFireWeapon(weaponType);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads what WriteScenarioAndHumans wrote; the scenario becomes current first, since later
        /// reads depend on its mode. Humans already known take the host's team and state, and remote
        /// gamers the host has no player for (a dedicated server's own gamer) are dropped.
        /// </summary>
        static LevelScenario ReadScenarioAndHumans()
        {
            LevelScenario scenario = LevelScenario.ReadFromPacket(packetReader);
            GameStatus.Instance.Scenario = scenario;
            // Collects the id of every human in the host's list, used afterwards to drop remote
            // humans the host no longer has.
            List<ushort> humanIds = new List<ushort>();
            // The count byte drives the loop; zero reads no players.
            for (int i = packetReader.ReadByte(); i > 0; i--)
            {
                PlayerInstanceSettings sent = PlayerInstanceSettings.ReadFromPacket(packetReader);
                humanIds.Add(sent.NetworkGamerId);
                // Compares each gamer id cut to a ushort, the form StartSession stores, against
                // the id sent.
                PlayerInstanceSettings pis = GameStatus.Instance.Players.Find(
                    p => !p.IsBot && p.NetworkGamer != null && (ushort)p.NetworkGamer.Id == sent.NetworkGamerId);
                // Only the team and game-state fields are copied, so the local entry keeps its own
                // gamer; a human the host lists who is not known here is not added.
                if (pis != null)
                {
                    pis.Faction = sent.Faction;
                    pis.CurrentLoot = sent.CurrentLoot;
                    pis.CurrentUnlock = sent.CurrentUnlock;
                    pis.CurrentWeapon = sent.CurrentWeapon;
                    pis.SkinId = sent.SkinId;
                    pis.JoinedAsSpectator = sent.JoinedAsSpectator;
                }
            }
            // Local humans and bots are kept; a remote human missing from the host's list is
            // removed.
            GameStatus.Instance.Players.RemoveAll(p => p.IsRemoteNetworkPlayer && !p.IsBot && !humanIds.Contains(p.NetworkGamerId));
            return scenario;
        }

        static void SendGameSettings(NetworkGamer to)
        {
            PacketWriter w = packetWriter;
            w.WriteByte((byte)NetworkPacketType.GameSettings);
            // A host without a scenario or a level answers NoLongerExists, which makes the joiner
            // leave the session.
            if (GameStatus.Instance.Scenario == null || game.CurrentLevel == null)
            {
                w.WriteByte((byte)GetGameSettingsResult.NoLongerExists);
            }
            else
            {
                w.WriteByte((byte)GetGameSettingsResult.Success);
                WriteScenarioAndHumans(w, GameStatus.Instance.Scenario);
                game.CurrentLevel.GetLevelStatus().WriteToPacket(w);
            }
            // Sent only to the asker, reliably and in order.
            SendDataTo(w, SendDataOptions.ReliableInOrder, FirstLocalGamer, to);
        }

        static void ApplyOrStash(StashedNetworkPacketType type, object parameters, NetworkGamer sender, float latency)
        {
            // Ellapsed starts at the sender's latency, because the message was already that old on
            // arrival; FramesTillApply makes a stashed copy wait one PostUpdate before its first
            // retry.
            StashedNetworkPacket stashed = new StashedNetworkPacket()
            {
                Type = type,
                SenderGamer = sender,
                senderPlayer = sender.Tag as Player,
                Params = parameters,
                FramesTillApply = 1,
                Ellapsed = latency,
            };
            // Tried at once, and stashed only if the level or the named player is missing.
            if (!TryApplyStashed(stashed))
            {
                stashedPackets.Add(stashed);
            }
        }

        /// <summary>
        /// False while the level or the player the packet names does not exist yet.
        /// </summary>
        static bool TryApplyStashed(StashedNetworkPacket stashed)
        {
            // No ready level means every kind waits, including StartLevel.
            LevelScreen level = ReadyLevel;
            if (level == null)
            {
                return false;
            }

            Player player;
            switch (stashed.Type)
            {
                case StashedNetworkPacketType.PlayerSpawn:
                    {
                        PlayerSpawnParams spawn = (PlayerSpawnParams)stashed.Params;
                        if (!NetworkLevelManager.TryGetPlayer(spawn.PlayerId, out player))
                        {
                            return false;
                        }
                        // The spawn delay is cut by how old the message is, latency included: a
                        // delay of 1.0 after 0.2 latency and 0.3 stashed starts in 0.5, and a
                        // message older than its delay starts at once.
                        level.LevelController.StartSpawningPlayerLocally(player, spawn.Pos, Math.Max(0f, spawn.Delay - stashed.Ellapsed));
                    }
                    return true;

                case StashedNetworkPacketType.PlayerDeath:
                    {
                        PlayerDeathParams death = (PlayerDeathParams)stashed.Params;
                        if (!NetworkLevelManager.TryGetPlayer(death.VictimId, out player))
                        {
                            return false;
                        }
                        Player attacker;
                        // The attacker is optional: an unknown attacker id leaves it null and the
                        // kill still applies.
                        NetworkLevelManager.TryGetPlayer(death.AttackerId, out attacker);
                        player.ApplyNetworkKill(attacker);
                    }
                    return true;

                case StashedNetworkPacketType.StartLevel:
                    level.LevelController.StartLevel(((StartLevelParams)stashed.Params).PlayerStates);
                    return true;
            }
            // Any other stash kind counts as applied and is removed.
            return true;
        }

        #endregion
    }
}
