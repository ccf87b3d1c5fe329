/*
 * Capture point that players claim by standing within CAPTURE_RADIUS until amountCaptured reaches
 * GnomeSettings.TimeToCapture. Each Update rebuilds the set of players in the zone and the
 * per-faction counts, then hands off to the team or free-for-all rule, which raises, freezes or
 * rolls back the progress. After that it drives the wobble, the looping sound, the progress meter
 * and pad rumble from whether progress grew since the last frame. Only the spawn authority
 * completes a capture. Other peers hold just below the threshold until NetworkTeamCapture or
 * NetworkPlayerCapture arrives, and GetGnomeStatus and ApplyStatus carry capture state between
 * peers. ActuallyCapture scores, resets, deactivates the gnome and notifies the spawn manager, so
 * SetSpawnManager must be called before any capture.
 */
using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    public class Gnome : ClipEntity3D
    {
        /// <summary>
        /// Compared with Vector2.Distance between player and gnome positions, so only the two
        /// planar coordinates count.
        /// </summary>
        private const float CAPTURE_RADIUS = 3f;
        private const float ROTATION_RATE = 5.0f;
        private const float MAX_ROTATION = 0.07f;
        private const float MIN_ROTATION = -0.07f;

        private readonly List<Player> playersInZone = new List<Player>();
        /// <summary>
        /// Count of in-zone players per faction, keyed by the faction's int value. The constructor
        /// seeds the None, Blue and Red keys, and Update uses ++ and -- on them, so a player
        /// faction outside these three would throw.
        /// </summary>
        private readonly Dictionary<int, int> factionsInZoneCount;
        private SquareHeroesGame game;
        private LevelScreen levelScreen;
        private Faction currentFactionCapturing;
        private Player currentPlayerCapturing;
        /// <summary>
        /// Capture progress in the same time units as dt. Any value above zero means a capture is
        /// under way.
        /// </summary>
        private float amountCaptured;
        private GnomeSpawnManager manager;
        private bool isRotatingForward;
        private CircleProgressMeter progressMeter;
        private bool isPlayingCapturingSound;
        /// <summary>
        /// Progress at the end of the previous Update. Comparing it with amountCaptured tells
        /// whether progress grew this frame.
        /// </summary>
        private float lastAmountCaptured;

        internal GnomeSettings GnomeSettings;
        /// <summary>
        /// The Previous* fields record who held progress, and how much, at the first frame it began
        /// to roll back or change hands. They are cleared once progress drains to zero with an
        /// empty zone, and on activation.
        /// </summary>
        internal float PreviousAmountCaptured;
        internal Player PreviousPlayerCapturing;
        internal Faction PreviousFactionCapturing;

        public GnomeSpawnManager Manager { get { return manager; } }

        public Gnome()
        {
            factionsInZoneCount = new Dictionary<int, int>();
            factionsInZoneCount[(int)Faction.None] = 0;
            factionsInZoneCount[(int)Faction.Blue] = 0;
            factionsInZoneCount[(int)Faction.Red] = 0;
        }

        /// <summary>
        /// Clears all capture state after a capture; it needs progressMeter, so Initialize must
        /// have run first.
        /// </summary>
        private void Reset()
        {
            currentFactionCapturing = Faction.None;
            lastAmountCaptured = 0f;
            amountCaptured = 0f;
            factionsInZoneCount[(int)Faction.None] = 0;
            factionsInZoneCount[(int)Faction.Blue] = 0;
            factionsInZoneCount[(int)Faction.Red] = 0;
            playersInZone.Clear();
            this.Rotation = 0f;

            if (progressMeter.IsActivated)
            {
                progressMeter.Deactivate();
            }

            StopCapturingSoundIfStarted();
            currentPlayerCapturing = null;
        }

        /// <summary>
        /// The flag stops the sound from being restarted on every frame while Update keeps calling
        /// this during a capture.
        /// </summary>
        private void StartCapturingSoundIfStopped()
        {
            if (!isPlayingCapturingSound)
            {
                isPlayingCapturingSound = true;
                game.Audio.PlayPseudo3D("GnomeCapturing", this);
            }
        }

        private void StopCapturingSoundIfStarted()
        {
            if (isPlayingCapturingSound)
            {
                isPlayingCapturingSound = false;
                game.Audio.StopSoundEffect("GnomeCapturing");
            }
        }

        /// <summary>
        /// In free-for-all the tint reads currentPlayerCapturing, which UpdateFreeForAllGame
        /// assigns just before calling this.
        /// </summary>
        private void StartCapturing()
        {
            if (!progressMeter.IsActivated)
            {
                progressMeter.Activate();
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                progressMeter.Tint = currentFactionCapturing.GetFactionColour();
            }
            else
            {
                progressMeter.Tint = currentPlayerCapturing.PlayerInstanceSettings.Color;
            }

            StartCapturingSoundIfStopped();
        }

        /// <summary>
        /// Leaves currentFactionCapturing and currentPlayerCapturing in place; with progress back
        /// at zero, the next frame of gain assigns a new capturer.
        /// </summary>
        private void StopCapturing()
        {
            if (progressMeter.IsActivated)
            {
                progressMeter.Deactivate();
            }

            amountCaptured = 0f;
            this.Rotation = 0f;
            Input.UnsetAllConstantPadVibration();
        }

        /// <summary>
        /// Runs on every peer: on the authority through Capture, elsewhere through
        /// NetworkTeamCapture or NetworkPlayerCapture. In team mode the faction total rises by one,
        /// but only the first matching player in playersInZone gets the personal point, and that
        /// player is shown the faction total.
        /// </summary>
        private void ActuallyCapture()
        {
            Input.UnsetAllConstantPadVibration();

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                // Team games
                var score = levelScreen.LevelController.AddToFactionScore(currentFactionCapturing, 1);

                foreach (var player in playersInZone)
                {
                    if (player.Faction == currentFactionCapturing)
                    {
                        player.UpdateScore(1);
                        player.ShowGnomesText(score, 2);
                        player.OnGnomeCaptured();
                        break;
                    }
                }
            }
            else
            {
                // Free-for-alls
                if (currentPlayerCapturing != null)
                {
                    currentPlayerCapturing.UpdateScore(1);
                    currentPlayerCapturing.ShowGnomesText(currentPlayerCapturing.Score, 2);
                    currentPlayerCapturing.OnGnomeCaptured();
                }
            }

            game.Audio.PlayPseudo3D("GnomeHunt", this);
            game.Audio.PlayPseudo3D("GnomeCaptured", this);

            // Skipped when no capturing player is set.
            if (currentPlayerCapturing != null)
            {
                var victorySounds = currentPlayerCapturing.Settings.VictorySounds;
                game.Audio.PlayPseudo3D(victorySounds[Gnomic.Util.Rand.Next(4)], this);
            }

            // Order matters: state is cleared before deactivation, and the end-of-level check runs
            // last, so it sees the score just added.
            Reset();
            // Put me back to sleep
            Deactivate();
            manager.OnGnomeHunted();

            levelScreen.LevelController.DetectEndLevelOnScoreOrKill();
        }

        private void Capture()
        {
            // Only the authority completes a capture and, in a network game, broadcasts it before
            // scoring locally.
            if (levelScreen.LevelController.IsGnomeSpawnAuthority)
            {
                // We happen to be the gnome spawn authority AND in a network game.
                // We need to send a message telling all clients that we hunted the gnome.
                if (GameStatus.Instance.IsNetworkGame)
                {
                    if (GameStatus.Instance.IsAnyTeamMode)
                    {
                        Network.SendTeamCaptureGnome(currentFactionCapturing);
                    }
                    else
                    {
                        Network.SendPlayerCaptureGnome(currentPlayerCapturing);
                    }
                }

                ActuallyCapture();
            }
            else
            {
                // Hold back one frame until the authority confirms the capture.
                amountCaptured -= 1f / 60f;
            }
        }

        /// <summary>
        /// Team rule: a faction must outnumber everyone else in the zone. A tie for the top count
        /// gives no leader and a zero margin, which freezes progress. A leader matching
        /// currentFactionCapturing gains, and any other leader rolls the progress back. Each player
        /// of margin above one adds another half dt of speed in either direction.
        /// </summary>
        private void UpdateTeamGame(float dt)
        {
            if (playersInZone.Count > 0)
            {
                var highestFaction = Faction.None;
                var highestFactionCount = 0;
                var leadMargin = 0;

                // Example: None 0, Blue 2, Red 1 with 3 players. None ties the starting 0 and
                // gives no leader; Blue 2 beats it with margin 2-(3-2)=1; Red 1 changes nothing.
                // With Blue 1 and Red 1, Red's tie clears Blue and the margin is 0.
                foreach (var pair in factionsInZoneCount)
                {
                    if (pair.Value == highestFactionCount)
                    {
                        highestFaction = Faction.None;
                        leadMargin = 0;
                    }
                    else if (pair.Value > highestFactionCount)
                    {
                        highestFaction = (Faction)pair.Key;
                        highestFactionCount = pair.Value;
                        // The leader's margin over everyone else in range.
                        leadMargin = highestFactionCount - (playersInZone.Count - highestFactionCount);
                    }
                }

                if (amountCaptured > 0)
                {
                    if (leadMargin == 0)
                    {
                        return;
                    }

                    if (highestFaction == currentFactionCapturing)
                    {
                        // Update normally
                        amountCaptured += dt;

                        // Speed up for extra players
                        if (leadMargin > 1)
                        {
                            // Example: margin 3 adds dt + 2*0.5*dt, which is twice the base rate.
                            amountCaptured += (leadMargin - 1) * 0.5f * dt;
                        }

                        if (amountCaptured >= GnomeSettings.TimeToCapture)
                        {
                            Capture();
                        }
                    }
                    else
                    {
                        // Save first value to indicate that we've been blocked.
                        if (PreviousFactionCapturing == Faction.None)
                        {
                            PreviousFactionCapturing = currentFactionCapturing;
                            PreviousAmountCaptured = amountCaptured;
                        }

                        // Rollback
                        amountCaptured -= dt;

                        if (leadMargin > 1)
                        {
                            amountCaptured -= (leadMargin - 1) * 0.5f * dt;
                        }

                        // Once rolled back to zero, a later frame with a clear leader goes to the
                        // starting branch below and assigns that leader.
                        if (amountCaptured <= 0)
                        {
                            StopCapturing();
                        }
                    }
                }
                else
                {
                    // A new capture needs a clear leader; an empty or tied zone stays at zero.
                    if (leadMargin == 0)
                    {
                        return;
                    }

                    currentFactionCapturing = highestFaction;
                    amountCaptured += dt;

                    if (leadMargin > 1)
                    {
                        amountCaptured += (leadMargin - 1) * 0.5f * dt;
                    }

                    StartCapturing();
                }
            }
            else
            {
                // No players are in the zone
                if (amountCaptured > 0)
                {
                    // Save first value to indicate that we've been blocked.
                    if (PreviousFactionCapturing == Faction.None)
                    {
                        PreviousFactionCapturing = currentFactionCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }

                    // Rollback
                    amountCaptured -= dt;

                    if (amountCaptured <= 0)
                    {
                        StopCapturing();
                    }
                }
                else
                {
                    // Reset these saved values
                    if (PreviousFactionCapturing != Faction.None)
                    {
                        PreviousAmountCaptured = 0;
                        PreviousFactionCapturing = Faction.None;
                    }
                }
            }
        }

        /// <summary>
        /// Free-for-all rule: only a lone player can gain progress. Another player, or a crowd that
        /// does not contain the current capturer, drains it at double rate until it reaches zero. A
        /// crowd that does contain the capturer freezes it.
        /// </summary>
        private void UpdateFreeForAllGame(float dt)
        {
            if (playersInZone.Count == 0)
            {
                // No players are in the zone
                if (amountCaptured > 0)
                {
                    // Save first value to indicate that we've been blocked.
                    if (PreviousPlayerCapturing == null)
                    {
                        PreviousPlayerCapturing = currentPlayerCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }

                    // Rollback
                    amountCaptured -= dt;

                    if (amountCaptured <= 0)
                    {
                        StopCapturing();
                    }
                }
                else
                {
                    // Reset these saved values
                    if (PreviousPlayerCapturing != null)
                    {
                        PreviousPlayerCapturing = null;
                        PreviousAmountCaptured = 0;
                    }
                }
            }
            else if (playersInZone.Count == 1)
            {
                var player = playersInZone[0];

                // A different lone player cannot take over while progress remains; it first drains
                // to zero, and only on a later frame does the player pass through to the
                // assignment below.
                if (currentPlayerCapturing == null || currentPlayerCapturing != player)
                {
                    // A new player has entered
                    if (amountCaptured > 0)
                    {
                        // Save first value to indicate that we've changed hands.
                        if (PreviousPlayerCapturing == null)
                        {
                            PreviousPlayerCapturing = currentPlayerCapturing;
                            PreviousAmountCaptured = amountCaptured;
                        }

                        // Double rate: with dt of 1/60, a progress of 1.0 drains in 30 frames.
                        amountCaptured -= dt * 2f;

                        if (amountCaptured <= 0)
                        {
                            StopCapturing();
                        }

                        return;
                    }
                }

                currentPlayerCapturing = player;

                if (amountCaptured > 0)
                {
                    // Opposition is being pushed back
                    amountCaptured += dt;

                    if (amountCaptured >= GnomeSettings.TimeToCapture)
                    {
                        Capture();
                    }
                }
                else
                {
                    // We're making progress
                    amountCaptured += dt;

                    StartCapturing();
                }
            }
            else
            {
                // Several players are in the zone; don't do anything while the player is in a good position
                if (playersInZone.Contains(currentPlayerCapturing))
                {
                    return;
                }

                // Save first value to indicate that we've changed hands.
                if (PreviousPlayerCapturing == null)
                {
                    PreviousPlayerCapturing = currentPlayerCapturing;
                    PreviousAmountCaptured = amountCaptured;
                }

                amountCaptured -= dt * 2f;

                if (amountCaptured <= 0)
                {
                    StopCapturing();
                }
            }
        }

        /// <summary>
        /// Applies an authority's team capture directly, whatever the local progress is.
        /// </summary>
        public void NetworkTeamCapture(Faction faction)
        {
            currentFactionCapturing = faction;

            ActuallyCapture();
        }

        /// <summary>
        /// Whatever TryGetPlayer leaves in currentPlayerCapturing is used; ActuallyCapture skips
        /// player scoring and victory sounds when it is null.
        /// </summary>
        public void NetworkPlayerCapture(ushort networkId)
        {
            NetworkLevelManager.TryGetPlayer(networkId, out currentPlayerCapturing);

            ActuallyCapture();
        }

        public void SetSpawnManager(GnomeSpawnManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// parentScreen must be a LevelScreen whose game is a SquareHeroesGame, otherwise the casts
        /// throw.
        /// </summary>
        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            levelScreen = (LevelScreen)parentScreen;
            game = (SquareHeroesGame)levelScreen.ParentGame;

            // Create progress meter
            progressMeter = new CircleProgressMeter(this);
            progressMeter.Initialize(parentScreen);
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);

            GnomeSettings = CastSettings<GnomeSettings>(settings);
        }

        /// <summary>
        /// Only the zone list and the Previous* markers are cleared here; progress and faction
        /// counts are zeroed by Reset.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();

            // Clear state
            playersInZone.Clear();
            // Play spawn sound
            game.Audio.Play("GnomeSpawn");

            PreviousAmountCaptured = 0f;
            PreviousFactionCapturing = Faction.None;
            PreviousPlayerCapturing = null;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
        }

        /// <summary>
        /// Takes on a peer's capture snapshot. A status that is not being captured changes nothing.
        /// </summary>
        public void ApplyStatus(GnomeStatus status)
        {
            if (!status.IsBeingCaptured)
            {
                return;
            }

            // Players are only added, never removed, and only ids that resolve to a known player
            // are kept.
            foreach (var id in status.PlayersInZone)
            {
                Player player;
                if (NetworkLevelManager.TryGetPlayer(id, out player) && !playersInZone.Contains(player))
                {
                    playersInZone.Add(player);
                }
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                factionsInZoneCount[(int)Faction.Red] = status.RedInZone;
                factionsInZoneCount[(int)Faction.Blue] = status.BlueInZone;
                currentFactionCapturing = status.FactionCapturing;
            }
            else
            {
                Player player;
                if (NetworkLevelManager.TryGetPlayer(status.PlayerCapturing, out player))
                {
                    currentPlayerCapturing = player;
                }
            }

            amountCaptured = status.AmountCaptured;
        }

        /// <summary>
        /// When progress is zero, only IsBeingCaptured (false) is filled in, which ApplyStatus
        /// ignores.
        /// </summary>
        public GnomeStatus GetGnomeStatus()
        {
            var status = new GnomeStatus();

            status.IsBeingCaptured = amountCaptured > 0;

            if (!status.IsBeingCaptured)
            {
                return status;
            }

            status.PlayersInZone = new ushort[playersInZone.Count];
            for (var i = 0; i < playersInZone.Count; i++ )
            {
                status.PlayersInZone[i] = playersInZone[i].NetworkId;
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                status.RedInZone = factionsInZoneCount[(int)Faction.Red];
                status.BlueInZone = factionsInZoneCount[(int)Faction.Blue];
                status.FactionCapturing = currentFactionCapturing;
            }
            else
            {
                if (currentPlayerCapturing != null)
                {
                    status.PlayerCapturing = currentPlayerCapturing.NetworkId;
                }
            }

            return status;
        }

        /// <summary>
        /// Membership must be refreshed before the mode rules run, and lastAmountCaptured must be
        /// stored last, because the wobble, sound and rumble checks compare against the value from
        /// before this frame.
        /// </summary>
        public override void Update(float dt)
        {
            base.Update(dt);

            // Check for players in the Icon area
            foreach (var player in levelScreen.AllPlayers)
            {
                var distance = Vector2.Distance(player.Position, Position);

                // A player who dies inside the radius falls into the else branch and is removed,
                // so dead players never count toward capture.
                if (distance < CAPTURE_RADIUS && player.IsAlive)
                {
                    if (!playersInZone.Contains(player))
                    {
                        factionsInZoneCount[(int)player.Faction]++;
                        playersInZone.Add(player);
                    }
                }
                else
                {
                    // Don't both checking unnecessarily
                    if (playersInZone.Count > 0 )
                    {
                        // Only players already in the list are removed, so each faction count goes
                        // down once for each time it went up.
                        var i = playersInZone.IndexOf(player);

                        if (i > -1)
                        {
                            factionsInZoneCount[(int)player.Faction]--;
                            playersInZone.RemoveAt(i);

                            player.ClearVibration();
                        }
                    }
                }
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                UpdateTeamGame(dt);
            }
            else
            {
                UpdateFreeForAllGame(dt);
            }

            // Wobble while being captured
            if (amountCaptured > lastAmountCaptured)
            {
                var rotation = Rotation;
                if (isRotatingForward)
                {
                    rotation += ROTATION_RATE * dt;
                    if (rotation > MAX_ROTATION)
                    {
                        isRotatingForward = false;
                    }
                }
                else
                {
                    rotation -= ROTATION_RATE * dt;
                    if (rotation < MIN_ROTATION)
                    {
                        isRotatingForward = true;
                    }
                }

                Rotation = rotation;

                StartCapturingSoundIfStopped();
            }
            else
            {
                StopCapturingSoundIfStarted();
            }

            // Progress meter
            if (progressMeter.IsActivated)
            {
                // Clamped because progress can pass TimeToCapture, for example on a peer that is
                // waiting for the authority.
                var relativeProgress = amountCaptured / GnomeSettings.TimeToCapture;

                if (relativeProgress > 1f)
                {
                    relativeProgress = 1f;
                }

                progressMeter.ClipInstance.SetRelativeTimePosition(relativeProgress);
            }

            // Dem rumble pads
            if (amountCaptured > lastAmountCaptured)
            {
                foreach (var player in playersInZone)
                {
                    if (player.IsLocalHumanPlayer)
                    {
                        var isCapturing = false;

                        if (GameStatus.Instance.IsAnyTeamMode)
                        {
                            isCapturing = currentFactionCapturing == player.Faction;
                        }
                        else
                        {
                            isCapturing = currentPlayerCapturing == player;
                        }

                        if (isCapturing)
                        {
                            // Example: at half of TimeToCapture both motors get 0.5 * 0.5 = 0.25.
                            var strength = amountCaptured / GnomeSettings.TimeToCapture * 0.5f;
                            player.SetVibrationConstant(strength, strength);
                        }
                    }
                }
            }

            lastAmountCaptured = amountCaptured;
        }
    }
}
