/*
 * Drives a locally controlled player each frame. It reads keyboard, mouse, gundash keys or a
 * gamepad into the player's input state, drops shots that would start inside terrain or lack ammo,
 * and handles weapon slot keys and the radial menu. In network games, UpdateNetwork compares the
 * current frame with lastInputState and the last*Sent fields so that it writes only what changed.
 * That is why Update sets lastInputState after calling it. Fire, movement, aim, weapon slot and
 * bag messages are written first, and a flag-prefixed state message for position, HP, ammo, loot
 * and scores can follow in the same packet.
 */
using FarseerPhysics.Dynamics;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Hud;
using SquareHeroes.Weapons;

namespace SquareHeroes.Entities.PlayerControllers
{

    class LocalPlayerController : PlayerControllerBase
    {
        /// <summary>
        /// Compared with the difference in ParentScreen.TotalTime, so the state check below runs at
        /// least this often even when nothing else is written.
        /// </summary>
        protected const float CHECK_STATE_MSG_PERIOD = 2f;
		/// <summary>
		/// Compared with a squared distance, so the position must drift by more than about 0.141
		/// before it is resent.
		/// </summary>
		private const float MIN_POS_DELTA_SQUARED = 0.02f;
        private const int MIN_UPDATE_ANGLE_FRAMES = 5;
        /// <summary>
        /// Measured in the byte units produced by VectorUtils.GetAngleAsByte.
        /// </summary>
        private const int MIN_APPROX_AIM_ANGLE_DELTA = 10;
        private const float MIN_LOOT_UPDATE_PERIOD = 2f;

        private RadialMenu radialMenu;

        /// <summary>
        /// Holds the previous frame's input, which UpdateNetwork compares with the current input to
        /// detect movement and aiming changes.
        /// </summary>
        PlayerInputState lastInputState;
        /// <summary>
        /// Each last*Sent field holds the value most recently written to a packet, so a message is
        /// written only when the current value differs.
        /// </summary>
        byte lastApproxAimAngleSent;
        WeaponSlot lastWeaponSlotSent;
        bool lastBagEquippedSent;
        int frameCountSinceAngleNetworkUpdate = 0;
        double lastTimePlayerStateUpdatesChecked;
        Vector2 lastPositionSent;
        float lastHPRatioSent;
        float lastAmmoRatioSent;
        byte lastLootSent;
        byte lastKillsSent;
        byte lastDeathsSent;
        ushort lastAlienKillsSent;

        /// <summary>
        /// Throttles loot updates: a changed loot value waits until this timer is ready, and
        /// sending it resets the timer.
        /// </summary>
        SimpleTimer lootSentTimer = new SimpleTimer(MIN_LOOT_UPDATE_PERIOD);

        public RadialMenu RadialMenu { get { return radialMenu; } }

        public override bool IsRadialMenuActive { get { return radialMenu.IsActivated; } }

        /// <summary>
        /// The as cast yields null when the player's network gamer is not local.
        /// </summary>
        LocalNetworkGamer LocalNetworkGamer { get { return player.NetworkGamer as LocalNetworkGamer; } }

        public LocalPlayerController(Player p) : base (p)
        {

        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();
            // The menu exists only after this call; RadialMenu, IsRadialMenuActive,
            // ApplyWeaponLoadoutChanges and UpdateInput all dereference it, so calling them before
            // initialisation throws NullReferenceException.
            radialMenu = new RadialMenu(player);
            radialMenu.Initialize(player.ParentScreen);
        }

        public override void ApplyWeaponLoadoutChanges()
        {
            base.ApplyWeaponLoadoutChanges();

            radialMenu.ApplyWeaponLoadoutChanges();
        }

        public override void Update(float dt)
        {
            // ignore update if game has ended
            if (SquareHeroesGame.Instance.CurrentLevel != null && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.PostGame)
                return;

            UpdateInput(dt);

            if (player.IsInNetworkGame)
            {
                UpdateNetwork();
                // The counter stops at MIN_UPDATE_ANGLE_FRAMES, so it cannot overflow and only
                // records that enough frames have passed.
                if (frameCountSinceAngleNetworkUpdate < MIN_UPDATE_ANGLE_FRAMES) 
                    ++frameCountSinceAngleNetworkUpdate;
                // didFire is cleared only after UpdateNetwork has read it, so each shot is
                // reported once.
                if (player.didFire) 
                    player.didFire = false;
            }

            // This must run after UpdateNetwork, which needs the previous frame's state to detect
            // changes.
            lastInputState = player.inputState;

            lootSentTimer.Update(dt);
        }

        protected virtual void UpdateInput(float dt)
        {
            if (player.screen.IsHumanPlayerInputDisabled)
            {
                // With input disabled the state is cleared and the method returns before weapon
                // selection and the radial menu are updated.
                PlayerInputState.ClearState(ref player.inputState);
                return;
            }

            // Get the game pad state.
            if (player.PlayerInstanceSettings.InputDevice == InputDevice.KeyboardAndMouse)
            {
                player.inputState.FromKeyboardAndMouse(PlayerInputState.KEYS, player.inputState.AimDirection, player, dt);
            }
            else if (player.PlayerInstanceSettings.InputDevice >= InputDevice.KeyboardMouseGundash1)
            {
                // InputDevice values from KeyboardMouseGundash1 upward map to key sets in order,
                // so KeyboardMouseGundash1 uses Input.GundashKeys[0] and the next value uses index
                // 1.
                int gundashIndex = player.PlayerInstanceSettings.InputDevice - InputDevice.KeyboardMouseGundash1;
                player.inputState.FromKeyboardAndMouse(Input.GundashKeys[gundashIndex], player.inputState.AimDirection, player, dt);
            }
            else
            {
                // All remaining devices are treated as gamepads, and the enum value is used as the
                // pad index.
                int index = (int)player.PlayerInstanceSettings.InputDevice;
                player.inputState.FromGamePad(index, ref Input.CurrentPadState[index]);
            }

            if (player.inputState.JustFired)
            {
                ProjectileWeapon weapon = player.ActiveWeapon as ProjectileWeapon;
                if (weapon != null)
                {
                    // If terrain lies between the player's position and the muzzle, the shot is
                    // cancelled before it is checked for ammo or sent.
                    bool nearWall = player.ParentScreen.Physics.RayTerrainCollide(player.Position, weapon.GetMuzzlePosition(), Category.Cat1);
                    if (nearWall)
                        player.inputState.JustFired = false;
                }
            }

            // When a living player lacks ammo, the method plays the empty sound, switches to
            // melee, flashes the ammo bar and returns early, which skips slot selection and the
            // radial menu for this frame. A dead player only has the shot cancelled.
            if (player.inputState.JustFired && player.Ammo.Amount < player.ActiveWeapon.AmmoCost)
            {
                player.inputState.JustFired = false;
                if (player.IsAlive)
                {
                    player.ParentScreen.ParentGame.Audio.PlayPseudo3D("EmptyClip", player);
                    player.SwitchToWeapon(WeaponSlot.Melee);
                    player.Hud.AmmoBar.ForceShowAndFlicker();
                    return;
                }
            }

            if (player.IsAlive)
            {
                if (player.PlayerInstanceSettings.InputDevice == InputDevice.KeyboardAndMouse)
                {
                    // The else-if chain selects at most one slot per frame, and the
                    // lowest-numbered key pressed takes priority.
                    if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon1))
                        player.SelectWeaponSlot(WeaponSlot.Melee);
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon2))
                        player.SelectWeaponSlot(WeaponSlot.Light);
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon3))
                        player.SelectWeaponSlot(WeaponSlot.Heavy);
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon4))
                        player.SelectWeaponSlot(WeaponSlot.Explosive);
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon5))
                        player.SelectWeaponSlot(WeaponSlot.Special);

                    // A negative wheel delta calls ToggleWeaponsAll(true) and a positive one calls
                    // it with false; either way the radial menu is shown for display only.
                    if (Input.MouseDW < 0)
                    {
                        player.ToggleWeaponsAll(true);
                        radialMenu.ActivateForDisplayOnly();
                    }
                    else if (Input.MouseDW > 0)
                    {
                        player.ToggleWeaponsAll(false);
                        radialMenu.ActivateForDisplayOnly();
                    }
                }
                else if (!SquareHeroesGame.Instance.Config.IsGundashMode)
                {
                    int index = (int)player.PlayerInstanceSettings.InputDevice;

                    if (PlayerInputState.PadInputJustDown(index, PlayerInputs.SetWeapon1))
                        player.SelectWeaponSlot(WeaponSlot.Melee);
                    else if (PlayerInputState.PadInputJustDown(index, PlayerInputs.SetWeapon2))
                        player.SelectWeaponSlot(WeaponSlot.Light);
                    else if (PlayerInputState.PadInputJustDown(index, PlayerInputs.SetWeapon3))
                        player.SelectWeaponSlot(WeaponSlot.Heavy);
                    else if (PlayerInputState.PadInputJustDown(index, PlayerInputs.SetWeapon4))
                        player.SelectWeaponSlot(WeaponSlot.Explosive);
                    else if (PlayerInputState.PadInputJustDown(index, PlayerInputs.SetWeapon5))
                        player.SelectWeaponSlot(WeaponSlot.Special);
                }
            }

            radialMenu.UpdateInput(dt);
        }

        private void UpdateNetwork()
        {
            // ignore update if there are no other players in the session
            if (Network.Session == null || Network.Session.RemoteGamers.Count == 0) return;

            // Every message this frame is appended to this shared writer, and the packet is sent
            // once at the end if anything was written.
            PacketWriter packetWriter = Network.PacketWriter;

            // The compressed angle is used both for change detection and as the payload of angle
            // updates.
            byte approxAimAngle = VectorUtils.GetAngleAsByte(player.inputState.AimAngle);
            bool isSentNewPos = false;

            // Each fire message starts with its type byte and the weapon type byte; a shot that
            // only began a hold sends nothing more.
            if (player.didFire)
            {
                if (player.justStartedHoldingDown)
                {
                    packetWriter.WriteByte((byte)NetworkPacketType.WeaponStartedHoldingDown);

                    Weapon activeWeapon = player.ActiveWeapon;
                    packetWriter.WriteByte((byte)activeWeapon.Settings.WeaponType);
                }
                else
                {
                    packetWriter.WriteByte((byte)NetworkPacketType.PlayerFiredWeapon);

                    Weapon activeWeapon = player.ActiveWeapon;
                    packetWriter.WriteByte((byte)activeWeapon.Settings.WeaponType);
                    // Each listed type is cast to ProjectileWeapon, so a weapon of that type that
                    // is not a ProjectileWeapon throws InvalidCastException. BombLauncher also
                    // writes its remaining hold life as a half float, and every other type sends
                    // the full-precision aim angle.
                    switch (activeWeapon.Settings.WeaponType)
                    {
                        case WeaponType.Pistol:
                        case WeaponType.DoubleShot:
                        case WeaponType.TripleShot:
                        case WeaponType.Crossbow:
                        case WeaponType.Shotgun:
                        case WeaponType.Harpoon:
                        case WeaponType.Laser:
                        case WeaponType.FlameThrower:
                        case WeaponType.RocketLauncher:
                        case WeaponType.GrenadeLauncher:
                        case WeaponType.StickyBomb:
                        case WeaponType.Molotov:
                        case WeaponType.ProximityMine:
                            ((ProjectileWeapon)activeWeapon).lastFireDetail.WriteToPacket(packetWriter);
						break;
                        case WeaponType.BombLauncher:
                            ProjectileWeapon pw = (ProjectileWeapon)activeWeapon;
                            pw.lastFireDetail.WriteToPacket(packetWriter);
                            packetWriter.WriteHalfSingle(pw.holdingProjectileLifeLeftWhenFired);
						break;
                        default:
                            packetWriter.Write(player.inputState.AimAngle);
						break;
                    }
                    // A fire message counts as sending the angle, so the baseline moves but the
                    // frame counter is not reset.
                    lastApproxAimAngleSent = approxAimAngle;
                }

            }

            // send moved the messages if needed
            if (player.inputState.MoveDirectionDiscrete != lastInputState.MoveDirectionDiscrete ||
                player.inputState.MoveAmount != lastInputState.MoveAmount)
            {
                // A movement change sends the whole input state and the body position. It also
                // resets the angle baseline and counter, because the input state carries the aim.
                packetWriter.Write((byte)NetworkPacketType.PlayerInputUpdate);
                player.inputState.Write(packetWriter);
                lastPositionSent = player.body.Position;
                packetWriter.Write(lastPositionSent);
                // This flag keeps the state message below from writing the same position a second
                // time.
                isSentNewPos = true;
                lastApproxAimAngleSent = approxAimAngle;
                frameCountSinceAngleNetworkUpdate = 0;
            }
            // check if we need to send the angle (or a new approx angle if we are moving) periodically
            else if (player.inputState.IsAiming != lastInputState.IsAiming || 
                (player.inputState.IsAiming && frameCountSinceAngleNetworkUpdate >= MIN_UPDATE_ANGLE_FRAMES && System.Math.Abs(approxAimAngle - lastApproxAimAngleSent) > MIN_APPROX_AIM_ANGLE_DELTA))
            {
                packetWriter.Write((byte)NetworkPacketType.PlayerAngleUpdate);
                packetWriter.Write(approxAimAngle);
                lastApproxAimAngleSent = approxAimAngle;
                frameCountSinceAngleNetworkUpdate = 0;
            }

            // Weapon slot and bag state are sent whenever they differ from the last sent value,
            // independently of the movement and angle messages.
            if (player.ActiveWeaponSlot != lastWeaponSlotSent)
            {
                packetWriter.Write((byte)NetworkPacketType.PlayerWeaponType);
                packetWriter.Write((byte)player.ActiveWeaponSlot);
                lastWeaponSlotSent = player.ActiveWeaponSlot;
            }

            if (player.IsBagEquipped != lastBagEquippedSent)
            {
                packetWriter.Write((byte)NetworkPacketType.PlayerBagEquipped);
                packetWriter.Write(player.IsBagEquipped);
                lastBagEquippedSent = player.IsBagEquipped;
            }

            // The state message piggybacks on any other traffic this frame or on queued in-order
            // sends, and otherwise runs when CHECK_STATE_MSG_PERIOD has passed.
            if (Network.IsAnyInOrderSendEnquedToAllPeers || packetWriter.Position > 0 || 
                player.ParentScreen.TotalTime - lastTimePlayerStateUpdatesChecked > CHECK_STATE_MSG_PERIOD)
            {
                PlayerStates flags = PlayerStates.None;

                if (!isSentNewPos && Vector2.DistanceSquared(player.body.Position, lastPositionSent) > MIN_POS_DELTA_SQUARED)
                    flags |= PlayerStates.Position;

                // HP and ammo are resent only when they have moved by at least MIN_HP_RATIO_DELTA
                // or MIN_AMMO_RATIO_DELTA, which filters out small fluctuations.
                if (lastHPRatioSent != player.CurrentHPRatio && System.Math.Abs(player.CurrentHPRatio - lastHPRatioSent) >= MIN_HP_RATIO_DELTA)
                    flags |= PlayerStates.HPRatio;

                if (lastAmmoRatioSent != player.Ammo.AmountAsRatio && System.Math.Abs(player.Ammo.AmountAsRatio - lastAmmoRatioSent) >= MIN_AMMO_RATIO_DELTA)
                    flags |= PlayerStates.AmmoRatio;

                // The byte casts here and below keep the low eight bits in the default unchecked
                // context, so a loot of 300 is sent as 44 and compared as 44.
                byte currLoot = (byte)player.CurrentLoot;
                if (lastLootSent != currLoot && lootSentTimer.Ready)
                    flags |= PlayerStates.Loot;

                byte kills = (byte)player.PlayerKills;
				if (lastKillsSent != kills)
                    flags |= PlayerStates.Kills;

                byte deaths = (byte)player.PlayerDeaths;
				if (lastDeathsSent != deaths)
                    flags |= PlayerStates.Deaths;

                // Outside coop modes alienKills stays 0 and is never flagged, so
                // lastAlienKillsSent keeps its old value.
                ushort alienKills = 0;
                if (GameStatus.Instance.IsAnyCoopMode)
                {
                    alienKills = (ushort)player.AlienKills;

                    if (lastAlienKillsSent != alienKills)
                        flags |= PlayerStates.AlienKills;
		        }

                if (flags != PlayerStates.None)
                {
                    packetWriter.Write((byte)NetworkPacketType.PlayerState);
                    // The flags byte is followed by the fields in the fixed order below, each
                    // present only when its flag is set. Only flag bits in the low eight survive
                    // the byte cast.
                    packetWriter.Write((byte)flags);

                    if ((flags & PlayerStates.Position) == PlayerStates.Position)
                    {
                        // The position is re-read at write time and becomes the new baseline for
                        // the drift check.
                        lastPositionSent = player.body.Position;
                        packetWriter.Write(lastPositionSent);
                    }

                    if ((flags & PlayerStates.HPRatio) == PlayerStates.HPRatio)
                    {
                        lastHPRatioSent = player.CurrentHPRatio;
                        packetWriter.WriteHalfSingle(lastHPRatioSent);
                    }

                    if ((flags & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio)
                    {
                        lastAmmoRatioSent = player.Ammo.AmountAsRatio;
                        packetWriter.WriteHalfSingle(lastAmmoRatioSent);
                    }

                    if ((flags & PlayerStates.Loot) == PlayerStates.Loot)
                    {
                        packetWriter.Write(currLoot);
                        lastLootSent = currLoot;
                        // Resetting the timer holds back further loot changes until the period has
                        // passed again.
                        lootSentTimer.Reset();
				    }

                    if ((flags & PlayerStates.Kills) == PlayerStates.Kills)
                    {
                        packetWriter.Write(kills);
                        lastKillsSent = kills;
                    }

                    if ((flags & PlayerStates.Deaths) == PlayerStates.Deaths)
                    {
                        packetWriter.Write(deaths);
                        lastDeathsSent = deaths;
                    }

                    if ((flags & PlayerStates.AlienKills) == PlayerStates.AlienKills)
                    {
                        packetWriter.Write(alienKills);
                        lastAlienKillsSent = alienKills;
                    }
                }

                // The timestamp is updated even when no flags were set, so the periodic check
                // restarts from this frame.
                lastTimePlayerStateUpdatesChecked = player.ParentScreen.TotalTime;
            }

            // send the packet if we have data to send
            if (packetWriter.Position > 0)
            {
                // Sent reliably and in order because each message is a one-off change that is not
                // repeated later, so an older one must not arrive after a newer one.
                LocalNetworkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            }
        }

    }
}
