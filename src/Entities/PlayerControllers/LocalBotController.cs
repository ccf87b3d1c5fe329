/*
 * Drives one computer-controlled player on the local machine by turning world state into the same
 * input a human would give. Each frame `Update` calls `UpdateInput`, which first steers the player
 * along a Bezier path from the level's `AIPathManager`. When that path asks for new waypoints, it
 * chooses a destination through a ladder of opportunistic checks and the current `BotState`, and
 * it may add timed stop points. It then tracks visibility, picks a weapon and fires at the current
 * target. In a network game, `UpdateBotNetwork` sends every weapon, bag, target, shot, stat and
 * path change to remote peers. Fields such as `lastTarget` and `lastWeaponSlotSent` record what
 * was last sent, so only changes go out.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Gnomic;
using Gnomic.Entities;
using Gnomic.IO;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.AI.Path;
using SquareHeroes.Weapons;
using FarseerPhysics.Dynamics;

namespace SquareHeroes.Entities.PlayerControllers
{
    /// <summary>
    /// A player controller that sets `player.inputState` every frame instead of reading a gamepad.
    /// It assumes `OnPostInitialise` has run before `Update`, because that is where the path
    /// objects and skill settings are created.
    /// </summary>
    public class LocalBotController : PlayerControllerBase
    {
        /// <summary>
        /// Minimum gap after a weapon switch or a shot before `UpdateBotWeapons` may change weapon
        /// again. It stops the bot from flicking between slots on every frame.
        /// </summary>
        private const float WEAPON_CHANGE_MIN_DELAY = 0.5f;
        /// <summary>
        /// Retarget interval used outside coop, or for the alien king. It is applied to
        /// `targetChangeTimer` each time a non-coop retarget check runs.
        /// </summary>
        private const float TARGET_CHANGE_MIN_DELAY_DM = 0.3f;
        private const float TARGET_CHANGE_MIN_DELAY_COOP = 0.5f;
        /// <summary>
        /// `AttackTarget` only fires explosive-slot weapons at targets farther than this, so the
        /// blast does not reach the bot.
        /// </summary>
        private const float SAFE_EXPLOSION_DISTANCE = 7f;
        /// <summary>
        /// Smallest interval between two loot values in the network state packet. Loot changes that
        /// happen sooner wait for `lootSentTimer`.
        /// </summary>
        private const float MIN_LOOT_UPDATE_PERIOD = 2f;
        /// <summary>
        /// Enemies (not players) farther than this are never attacked, even when they are visible
        /// and the weapon would reach them.
        /// </summary>
        private const float MAX_TARGET_ENEMY_DIST = 10f;
        /// <summary>
        /// Passed to `BezierSegment` as its history length when the path is created in
        /// `OnPostInitialise`.
        /// </summary>
        internal const int PATH_HISTORY_LENGTH = 5;

        /// <summary>
        /// Built from the player's bot skill in `OnPostInitialise`. It supplies every attack delay,
        /// accuracy, low-HP and low-ammo threshold and search chance used below.
        /// </summary>
        private BotSettings Settings;

        /// <summary>
        /// High-level goal that picks how waypoints are generated. It changes only when the path
        /// asks for new waypoints, through `SwitchStatesIfNeeded` or
        /// `FindOpportunisticDestination`.
        /// </summary>
        private BotState currentState;
        private BotTarget currentTargetType;
        /// <summary>
        /// The entity the bot aims and fires at. It can be a `Player` or an `Enemy`, as recorded in
        /// `currentTargetType`, and both are kept in step by every method that assigns it.
        /// </summary>
        private SquareHeroesEntity currentTarget;
        /// <summary>
        /// The entity the latest destination search headed for, or null for a plain position. It is
        /// used to skip random stops while going to a gnome, and it is shown by `DebugDraw`.
        /// </summary>
        private Entity lastDestinationEntity;
        private PlayerInputState lastInputState;
        /// <summary>
        /// These four timers are all advanced in `Update` after the input step, so a reset made
        /// during `UpdateInput` counts from the next frame.
        /// </summary>
        private SimpleTimer lootSentTimer = new SimpleTimer(MIN_LOOT_UPDATE_PERIOD);
        private SimpleTimer weaponChangeDelayTimer = new SimpleTimer(WEAPON_CHANGE_MIN_DELAY);
        /// <summary>
        /// Blocks `AttackTarget` until ready. It is reset with a skill-based delay whenever the
        /// target or the weapon changes, so the bot pauses before its first shot.
        /// </summary>
        private SimpleTimer attackDelayTimer = new SimpleTimer(0.1f);
        private SimpleTimer targetChangeTimer = new SimpleTimer(TARGET_CHANGE_MIN_DELAY_DM);

        /// <summary>
        /// The last HP ratio and ammo ratio written to the network. New values are sent only once
        /// they move far enough from these.
        /// </summary>
        private float lastHPRatioSent;
        private float lastAmmoRatioSent;
        private byte lastLootSent;
        private byte lastKillsSent;
        private byte lastDeathsSent;
        /// <summary>
        /// Target and target type last announced to peers. When they differ from the current ones,
        /// `UpdateBotNetwork` sends a target-change packet and then copies the current values here.
        /// </summary>
        private SquareHeroesEntity lastTarget;
        private BotTarget lastTargetType;

        private AIPathManager pathManager;
        /// <summary>
        /// Null when the level has no `AIPathManager`. In that case `UpdateInput` returns early and
        /// `GeneratePathForSpawnPos` does nothing.
        /// </summary>
        private BezierSegment currentPath;
        /// <summary>
        /// Point on the path the bot is trying to reach this frame. `currentPath.MoveForward`
        /// advances it by the player's maximum speed times dt.
        /// </summary>
        private Vector2 targetMovePosition;
        /// <summary>
        /// Spawn position for which a path was last built. `SpawnBot` compares against it so that a
        /// path already made for this position is not rebuilt.
        /// </summary>
        private Vector2 positionPathGeneratedFor;
        /// <summary>
        /// Recomputed every frame by a terrain ray cast, and cleared at the start of `UpdateInput`.
        /// It gates firing and is passed along to path generation and aiming.
        /// </summary>
        private bool isCurrentTargetVisible;
        /// <summary>
        /// Time of the last single shot, in `ParentScreen.TotalTime` units. Each weapon slot adds
        /// its own skill delay on top of the weapon's fire delay before it fires again.
        /// </summary>
        private double lastFireTime;
        private WeaponSlot lastWeaponSlotSent;
        bool lastBagEquippedSent;

        public LocalBotController(Player p) : base(p) {}

        public override void Initialise()
        {
            base.Initialise();
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            // The path manager is looked up as an entity on the player's screen, so it must
            // already exist when post-initialisation runs.
            pathManager = player.ParentScreen.GetEntity<AIPathManager>();
            // Returning here leaves `currentPath` and `Settings` unset. Every later use of them is
            // guarded by `pathManager` or `currentPath` being null.
            if (pathManager == null) { return; }
            currentPath = new BezierSegment(pathManager, false, PATH_HISTORY_LENGTH);
            // The skill is read from the player's instance settings, so a skill change takes
            // effect only after this method runs again.
            Settings = BotSettings.FromSkill(player.PlayerInstanceSettings.BotSkill);
        }

        public override void OnActivate()
        {
            SpawnBot();
        }

        public override void OnRespawnActivatedPlayer()
        {
            SpawnBot();
        }

        /// <summary>
        /// Shared by first activation and respawn. It resets the weapon to melee and the network
        /// bookkeeping for weapon and bag, so the next sync compares against that starting state.
        /// </summary>
        private void SpawnBot()
        {
            // must make sure that it is actually melee
            player.SwitchToWeapon(WeaponSlot.Melee);

            // Set to match the forced melee switch, so `UpdateBotNetwork` does not send a weapon
            // packet only because of the spawn.
            lastWeaponSlotSent = WeaponSlot.Melee;
            lastBagEquippedSent = false;

            // Float equality on the two positions: a rebuild happens unless this exact position
            // was already used.
            if (positionPathGeneratedFor != player.Position)
            {
                GeneratePathForSpawnPos(player.Position);
            }
        }

        /// <summary>
        /// Input is computed only while the level allows player input, but the timers and the alien
        /// king's regeneration keep running even when it does not.
        /// </summary>
        public override void Update(float dt)
        {
            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
            if (!level.IsPlayerInputDisabled)
            {
                UpdateInput(dt);
            }

            // the alienking regenerates anyway no matter what
            if (player.IsAlienKing)
            {
                // Both amounts are scaled by dt, so they act as per-second rates: with dt = 0.5,
                // health gets 0.5 and ammo 2.5.
                player.RegenHealth(1f * dt, 1.0f);
                player.RegenAmmo(5f * dt, 1.0f);
            }

            // Timers are updated after `UpdateInput`, so a timer that becomes ready this frame is
            // first seen as ready on the next frame.
            weaponChangeDelayTimer.Update(dt);
            attackDelayTimer.Update(dt);
            targetChangeTimer.Update(dt);
            lootSentTimer.Update(dt);
        }

        /// <summary>
        /// Builds a fresh path starting at the given spawn point. In a network game it also sends a
        /// decision packet with `isRespawning` set, so peers get the new path at once.
        /// </summary>
        public void GeneratePathForSpawnPos(Vector2 spawnPos)
        {
            // `currentPath` is null only when `OnPostInitialise` found no path manager.
            if (currentPath == null) { return; }

            currentPath.GeneratePathStartingAt(spawnPos, 2);
            positionPathGeneratedFor = spawnPos;

            // The decision flag forces a `BotState` packet that carries the path. `lastInputState`
            // then holds the input state at the moment the path was sent.
            if (player.IsInNetworkGame)
            {
                UpdateBotNetwork(true, true);
                lastInputState = player.inputState;
            }
        }

        /// <summary>
        /// Per-frame brain: it follows the path, regenerates it when asked and otherwise rechecks
        /// targets on a timer, then aims and fires and finally syncs to the network. The order
        /// matters, because firing depends on the target and weapon chosen earlier in the same
        /// call.
        /// </summary>
        private void UpdateInput(float dt)
        {
            // Fire and aim flags are cleared first, so they stay set only if `AttackTarget` or
            // `AimAtTarget` sets them again this frame. A bot that loses its target stops firing
            // straight away.
            player.inputState.IsFiring = false;
            player.inputState.JustFired = false;
            player.inputState.IsAiming = false;
            isCurrentTargetVisible = false;

            // Outside an active game the bot sends no input and no network updates at all, because
            // this return comes before `UpdateBotNetwork`.
            if (SquareHeroesGame.Instance.CurrentLevel == null || 
                !SquareHeroesGame.Instance.CurrentLevel.LevelController.IsInGame) { return; }

            // Dead bots and levels without a path manager also skip every step below, including
            // the network sync.
            if (!player.IsAlive || pathManager == null) { return; }

            // Movement runs only while the path is valid. An invalid path leaves the move
            // direction and amount from the previous frame untouched.
            if (currentPath.IsValid)
            {
                // calculate input - calculate wanted position

                targetMovePosition = currentPath.MoveForward(targetMovePosition, player.Settings.MaxSpeed, dt);

                // calculate diff
                Vector2 diff = targetMovePosition - player.Position;
                // Distance from the player to the point it should be at; `MoveForward` moves that
                // point along the path with the player's `MaxSpeed` and dt.
                float dist = diff.Length();

                // If the player falls more than 4 units behind the path point, it is moved onto
                // the point directly. Setting `dist` to 0 then gives the lowest speed and no move
                // input for this frame.
                if (dist > 4f)
                {
                    player.SetPosition(targetMovePosition);
                    dist = 0f;
                }

                // speedup if the distance is higher
                float t = MathHelper.Clamp(dist * 0.2f, 0f, 1f);
                // Speed scales with lag: t = dist × 0.2, clamped to 0..1, and the speed goes from
                // 0.5× to 1.5× `MaxSpeed`. For example, dist = 2 gives t = 0.4 and 0.9×
                // `MaxSpeed`; any dist of 5 or more gives 1.5×.
                player.defaultMaxSpeed = MathHelper.Lerp(player.Settings.MaxSpeed * 0.5f,
                                                         player.Settings.MaxSpeed * 1.5f, t);

                // move only if distance is higher
                if (dist > 0.05f && !currentPath.IsStopped)
                {
                    // Dividing by `dist` gives a unit vector. The 0.05 guard keeps the division
                    // away from near-zero lengths.
                    player.inputState.MoveDirection = diff / dist;
                    player.inputState.MoveAmount = 1f;
                }
                else
                {
                    player.inputState.MoveDirection = Vector2.Zero;
                    player.inputState.MoveAmount = 0f;
                }

                // The discrete direction is the same as the analog direction, so code that reads
                // either one sees the same move.
                player.inputState.MoveDirectionDiscrete = player.inputState.MoveDirection;
            }

            bool didGenerate = false;

            // recalculate path if requested
            if (currentPath.RequiresNewWaypoints)
            {
                // These locals take the target and state before regeneration. The code compares
                // against them afterwards to detect a state change and a target change. The local
                // `lastTarget` hides the field with the same name inside this block.
                SquareHeroesEntity lastTarget = currentTarget;
                BotState lastState = currentState;

                didGenerate = true;
                // This is called before any state logic and may itself set `currentState`,
                // `currentTarget` and `currentTargetType` when it chooses to attack.
                Vector2? opportunisticDestination = FindOpportunisticDestination();

                // occasional state change if no opportunistic target is around
                if (opportunisticDestination.HasValue)
                {
                    // A found destination takes priority: the state is left as it is, and
                    // waypoints head straight for that point.
                    currentPath.GeneratePathWaypointsTowards(
                        opportunisticDestination.Value, 2, isCurrentTargetVisible, 0.2f);
                }
                else
                {
                    // Only when nothing nearby needs attention does the bot roll for a new goal
                    // state.
                    SwitchStatesIfNeeded();
                }

                // The state, whether new or old, decides how waypoints are filled in. Cases that
                // use the opportunistic destination generate waypoints toward it a second time.
                switch (currentState)
                {
                    case BotState.Attack:
                    case BotState.Follow:
                        {
                            // A new adversary is looked up on a state change or when the target is
                            // missing or dead. `FindNewPlayerAdversary` sets the target fields,
                            // and its returned position is not used here.
                            if (lastState != currentState ||
                                currentTarget == null || !currentTarget.IsAlive)
                            {
                                FindNewPlayerAdversary();
                            }

                            if (opportunisticDestination.HasValue)
                            {
                                currentPath.GeneratePathWaypointsTowards(
                                    opportunisticDestination.Value, 2, isCurrentTargetVisible, 0.2f);

                                // occasional stop randomly for a while
                                if (Rand.NextFloat() < 0.1f && !(lastDestinationEntity is Gnome))
                                {
                                    // Random stop at the next waypoint: the second argument is
                                    // drawn from −0.3 to 0.3 and the third from 0.5 to 1.0. No
                                    // stop is added while the destination is a gnome.
                                    currentPath.AddStopPoint(
                                        currentPath.Next, 
                                        -0.3f + 0.6f * Rand.NextFloat(), 
                                        0.5f + 0.5f * Rand.NextFloat());
                                }
                            }
                            else
                            {
                                // With no destination the bot roams. It keeps its Attack or Follow
                                // state and the target chosen above.
                                currentPath.GeneratePathWaypointsRandomly(2);

                                // occasional stop randomly for a while
                                if (Rand.NextFloat() < 0.1f && !(lastDestinationEntity is Gnome))
                                {
                                    currentPath.AddStopPoint(currentPath.Next, 
                                        -0.3f + 0.6f * Rand.NextFloat(), 
                                        0.5f + 0.5f * Rand.NextFloat());
                                }
                            }
                        } break;

                    case BotState.Wander:
                        // Wandering clears only the target type. `currentTarget` keeps its value,
                        // and aiming is skipped for this state further down.
                        currentTargetType = BotTarget.None;
                        currentPath.GeneratePathWaypointsRandomly(2);
                        break;
                    case BotState.SearchForHealth:
                    case BotState.SearchForAmmo:
                        {
                            // A crate or pickup search runs only when no opportunistic destination
                            // was found and the bot just entered this state or has no activated
                            // target.
                            if (opportunisticDestination == null)
                            {
                                if (lastState != currentState || 
                                    currentTarget == null || !currentTarget.IsActivated)
                                {
                                    // Only ammo and health searches reach this point, so the state
                                    // maps directly to the pickup type to look for.
                                    PickupType pickupType = (currentState == BotState.SearchForAmmo) ? PickupType.Ammo : PickupType.Health;
                                    opportunisticDestination = FindNewCrateOrPickup(pickupType);
                                }
                            }

                            if (opportunisticDestination.HasValue)
                            {
                                currentPath.GeneratePathWaypointsTowards(
                                    opportunisticDestination.Value, 2, isCurrentTargetVisible, 0.2f);
                            }
                            else
                            {
                                currentPath.GeneratePathWaypointsRandomly(2);
                            }
                        } break;

                    case BotState.SearchForJewels:
                        {
                            if (opportunisticDestination == null)
                            {
                                // Same gate as the pickup search: a new alien or jewel is searched
                                // for only on state entry or when the current target is gone or
                                // deactivated.
                                if (lastState != currentState ||
                                    currentTarget == null || !currentTarget.IsActivated)
                                {
                                    opportunisticDestination = FindNewAlienOrJewel();
                                }
                            }

                            if (opportunisticDestination.HasValue)
                            {
                                currentPath.GeneratePathWaypointsTowards(
                                    opportunisticDestination.Value, 2, isCurrentTargetVisible, 0.2f);

                                // occasional stop near a jewel to watch for the aliens
                                float stopNearAlienChance = 0.1f;
                                // In coop, while chasing an enemy, the stop chance rises from 10%
                                // to 80%, with a third argument drawn from 1.0 to 1.5.
                                if (GameStatus.Instance.IsAnyCoopMode && currentTargetType == BotTarget.Enemy)
                                {
                                    stopNearAlienChance = 0.8f;
                                }
                                if (Rand.NextFloat() < stopNearAlienChance)
                                {
                                    currentPath.AddStopPoint(currentPath.Next, 
                                        -0.3f + 0.6f * Rand.NextFloat(), 
                                        1.0f + 0.5f * Rand.NextFloat());
                                }
                            }
                            else
                            {
                                currentPath.GeneratePathWaypointsRandomly(2);
                            }
                        } break;
                }

                // at each regen of path, wait near the gnome if the path passes by it
                GnomeSpawnManager gsm = player.screen.LevelController.GnomeSpawnManager;
                // This runs after every path regeneration, whatever the state. A stop is added
                // only while the level has an activated gnome.
                if (gsm != null && gsm.Gnome.IsActivated)
                {
                    Gnome g = gsm.Gnome;

                    // The gnome stop uses a second argument from −0.1 to 0.1 and a third from 3.5
                    // to 4.0, longer than the other random stops.
                    if (currentPath.WillPassThroughWaypoint(g.Manager.GnomeClosestWaypoint))
                    {
                        // choose a spot to wait on which is before the gnome
                        currentPath.AddStopPoint(g.Manager.GnomeClosestWaypoint,
                            -0.1f + 0.2f * Rand.NextFloat(),
                            3.5f + 0.5f * Rand.NextFloat());
                    }
                }

                // Compares against the target from before regeneration. Any change delays the
                // first attack by the skill's target-change delay and restarts the retarget timer.
                if (currentTarget != lastTarget)
                {
                    attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                    targetChangeTimer.Reset();
                }
            }
            else
            {
                // Between path regenerations, targets are rechecked only when `targetChangeTimer`
                // allows, every 0.5 in coop and every 0.3 otherwise.
                if (targetChangeTimer.Ready)
                {
                    // The return value is ignored here. Only the target fields that
                    // `FindNewAlienOrJewel` sets are used.
                    if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing)
                    {
                        // in coop, look for aliens or jewels
                        FindNewAlienOrJewel();

                        // The interval is set again on each pass, so switching between coop and
                        // non-coop takes effect at the next reset.
                        targetChangeTimer.Interval = TARGET_CHANGE_MIN_DELAY_COOP;
                        targetChangeTimer.Reset();
                    }
                    else
                    {
                        // Both searches exclude the bot's faction, and the player search also
                        // excludes the bot itself.
                        Enemy enemy = player.screen.GetClosestTargetEnemy(player.Position,
                            player.Faction, BotUtils.FORCE_ATTACK_ENEMY_DISTANCE);
                        Player otherPlayer = player.screen.GetClosestTargetPlayer(player.Position,
                            player.Faction, BotUtils.FORCE_ATTACK_PLAYER_DISTANCE, player);

                        // Priority: a player closer than the enemy force-attack distance first,
                        // then any non-explosive enemy, then any other player the search returned.
                        // A candidate that is already the target is never re-chosen, so no timer
                        // is reset for it.
                        if (otherPlayer != null && otherPlayer != currentTarget && 
                            Vector2.Distance(otherPlayer.Position, player.Position) < BotUtils.FORCE_ATTACK_ENEMY_DISTANCE)
                        {
                            currentTarget = otherPlayer;
                            currentTargetType = BotTarget.Player;

                            attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                        }
                        else if (enemy != null && enemy != currentTarget && 
                            enemy.Settings.BehaviourType != EnemyBehaviourType.Explosive)
                        {
                            currentTarget = enemy;
                            currentTargetType = BotTarget.Enemy;

                            attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                        }
                        else if (otherPlayer != null && otherPlayer != currentTarget)
                        {
                            currentTarget = otherPlayer;
                            currentTargetType = BotTarget.Player;

                            attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                        }

                        // The retarget timer is reset even when no new target was picked, so the
                        // next check waits a full interval.
                        targetChangeTimer.Interval = TARGET_CHANGE_MIN_DELAY_DM;
                        targetChangeTimer.Reset();
                    }
                }
            }

            if (currentTarget != null)
            {
                Vector2 delta = currentTarget.Position - player.Position;
                // Targets within 0.1 units (squared 0.01) count as visible, so the ray is never
                // cast over a near-zero length.
                if (delta.LengthSquared() > 0.01f)
                {
                    // Only terrain in `Category.Cat1` blocks sight here. The explosive firing
                    // check in `AttackTarget` tests more categories.
                    isCurrentTargetVisible = !player.ParentScreen.Physics.RayTerrainCollide(
                        player.Position, currentTarget.Position, Category.Cat1);
                }
                else
                {
                    isCurrentTargetVisible = true;
                }

                // The weapon is chosen whenever a target exists, even in states that do not aim,
                // so the right slot is already active when aiming starts.
                UpdateBotWeapons();

                // orient the player either towards the path, if it is markforstop, or towards the target
                if (currentState != BotState.Wander &&
                    currentState != BotState.Follow &&
                    currentTarget.IsAlive)
                {
                    // orient and attack
                    BotUtils.AimAtTarget(
                        player, currentTarget, isCurrentTargetVisible, 
                        currentPath.Next != null ? currentPath.Next.Id : 0, 
                        Settings.Accuracy);

                    // Firing needs both a clear line of sight and the attack delay from the last
                    // target or weapon change to have passed.
                    if (isCurrentTargetVisible && attackDelayTimer.Ready)
                    {
                        AttackTarget();
                    }
                }
            }

            // Runs for both decision and ordinary frames. `didGenerate` marks frames where new
            // waypoints were made, so the path is sent only then.
            if (player.IsInNetworkGame)
            {
                UpdateBotNetwork(didGenerate, false);
            }
        }

        /// <summary>
        /// Chooses a slot at most once per `weaponChangeDelayTimer` period. Melee is used when ammo
        /// is short or nothing else is unlocked, the best slot for the distance against players,
        /// and the light weapon against everything else.
        /// </summary>
        private void UpdateBotWeapons()
        {
            // This also blocks switching for a short time after each single shot, because
            // `AttackTarget` resets this timer.
            if (!weaponChangeDelayTimer.Ready) { return; }

            WeaponSlot startingSlot = player.ActiveWeaponSlot;
            // The ammo cost of the weapon at index 1 is the threshold for leaving melee.
            int minAmmoRequired = player.Weapons[1].AmmoCost;

            // If ammo is below that cost, or the unlock level is still melee, the bot goes back to
            // melee whatever the target.
            if (player.Ammo.Amount < minAmmoRequired || player.CurrentUnlock == WeaponSlot.Melee)
            {
                player.SwitchToWeapon(WeaponSlot.Melee);
            }
            else if (currentTarget != null && currentTargetType == BotTarget.Player)
            {
                SelectBestWeaponFor(currentTarget);
            }
            else
            {
                player.SwitchToWeapon(WeaponSlot.Light);
            }

            // if the weapon change is non-trivial, set timer
            if (startingSlot != player.ActiveWeaponSlot)
            {
                // An actual change adds the skill's weapon-change attack delay and blocks further
                // switches for 0.5.
                attackDelayTimer.Reset(Settings.AttackDelayWeaponChange);
                weaponChangeDelayTimer.Reset(WEAPON_CHANGE_MIN_DELAY);
            }
        }

        /// <summary>
        /// Writes one packet for each kind of change, each as a type byte, the player's `NetworkId`
        /// and then the data. The writer is reused after each send. Weapon, bag, target and fire
        /// packets go out whenever they change; the stats and path packet goes out only on
        /// decisions or when the network reports in-order sends queued for all peers.
        /// </summary>
        private void UpdateBotNetwork(bool isDecision, bool isRespawning = false)
        {
            // With no remote gamers nothing is sent and no `last…Sent` field changes, so pending
            // changes go out once peers are present.
            if (Network.Session == null || Network.Session.RemoteGamers.Count == 0)
            {
                return;
            }

            // The same writer holds each packet in turn. Each block finishes with `SendDataToAll`
            // before the next one starts writing.
            PacketWriter pw = Network.PacketWriter;

            // synchronise weapon selection
            if (player.ActiveWeaponSlot != lastWeaponSlotSent)
            {
                // write the header
                pw.WriteByte((byte)NetworkPacketType.BotWeaponType);
                // The player's `NetworkId` follows the type byte in every packet here.
                pw.WriteUInt16(player.NetworkId);

                // write the data
                pw.WriteByte((byte)player.ActiveWeaponSlot);
                lastWeaponSlotSent = player.ActiveWeaponSlot;

                Network.SendDataToAll(pw, SendDataOptions.Reliable);
            }

            // synchronise bag equipping
            if (player.IsBagEquipped != lastBagEquippedSent)
            {
                // write the header
                pw.WriteByte((byte)NetworkPacketType.BotBagEquipped);
                pw.WriteUInt16(player.NetworkId);

                // write the data
                pw.WriteBool(player.IsBagEquipped);
                lastBagEquippedSent = player.IsBagEquipped;

                Network.SendDataToAll(pw, SendDataOptions.Reliable);
            }

            // The sent target's id is written only when the type is not `None`, so receivers must
            // read the type byte first to know whether an id follows.
            if (lastTarget != currentTarget || lastTargetType != currentTargetType)
            {
                // write the header
                pw.WriteByte((byte)NetworkPacketType.BotTargetChange);
                pw.WriteUInt16(player.NetworkId);

                // write the data
                pw.WriteByte((byte)currentTargetType);
                if (currentTargetType != BotTarget.None)
                {
                    pw.WriteUInt16(currentTarget.NetworkId);
                }
                Network.SendDataToAll(pw, SendDataOptions.Reliable);
                lastTarget = currentTarget;
                lastTargetType = currentTargetType;
            }

            // check firing
            if (player.didFire)
            {
                // The flag is cleared so each shot is reported once, even if several frames pass
                // before the next sync.
                player.didFire = false;

                // write the header
                pw.WriteByte((byte)NetworkPacketType.BotFiredWeapon);
                pw.WriteUInt16(player.NetworkId);

                // write the data
                Weapon playerWeapon = player.ActiveWeapon;
                // Melee shots send only this type byte. The listed projectile types add their last
                // fire details, and the bomb launcher adds one more half-precision value.
                pw.WriteByte((byte)playerWeapon.Settings.WeaponType);

                if (!playerWeapon.IsMelee)
                {
                    switch (playerWeapon.Settings.WeaponType)
                    {
                        case WeaponType.Pistol: case WeaponType.DoubleShot: case WeaponType.TripleShot:
                        case WeaponType.Crossbow: case WeaponType.Shotgun: case WeaponType.Harpoon:
                        case WeaponType.Laser: case WeaponType.FlameThrower: case WeaponType.RocketLauncher:
                        case WeaponType.GrenadeLauncher: case WeaponType.StickyBomb: case WeaponType.Molotov:
                        case WeaponType.ProximityMine:
                            {
                                ProjectileWeapon projectileWeapon = (ProjectileWeapon)playerWeapon;
                                projectileWeapon.lastFireDetail.WriteToPacket(pw);
                            }
                            break;
                        // The bomb launcher appends the remaining life of the projectile that was
                        // being held when fired, as a half float after the fire detail.
                        case WeaponType.BombLauncher:
                            {
                                ProjectileWeapon bombLauncher = (ProjectileWeapon)playerWeapon;
                                bombLauncher.lastFireDetail.WriteToPacket(pw);
                                pw.WriteHalfSingle(bombLauncher.holdingProjectileLifeLeftWhenFired);
                            } break;
                    }
                }

                Network.SendDataToAll(pw, SendDataOptions.Reliable);
            }

            // regularly send updates on continuous fields
            if (Network.IsAnyInOrderSendEnquedToAllPeers || isDecision)
            {
                // Bit flags for the fields that follow. Receivers read the fields in the fixed
                // order HP, ammo, loot, kills, deaths, path, skipping any whose bit is clear.
                PlayerStates updates = PlayerStates.None;

                // check for changing HP
                if (lastHPRatioSent != player.CurrentHP &&
                    Math.Abs(player.CurrentHPRatio - lastHPRatioSent) >= MIN_HP_RATIO_DELTA)
                {
                    updates |= PlayerStates.HPRatio;
                }

                // check for ammo changes
                if (lastAmmoRatioSent != player.Ammo.AmountAsRatio &&
                    Math.Abs(player.Ammo.AmountAsRatio - lastAmmoRatioSent) >= MIN_AMMO_RATIO_DELTA)
                {
                    updates |= PlayerStates.AmmoRatio;
                }

                // check for loot (range limited)
                byte thisLoot = (byte)player.CurrentLoot;
                // Loot is rate-limited: a change waits until 2 seconds have passed since the last
                // loot send, then the latest value goes out.
                if (lastLootSent != thisLoot && lootSentTimer.Ready)
                {
                    updates |= PlayerStates.Loot;
                }

                // The counts are cast to byte, which keeps only the low 8 bits: 300 kills is sent
                // as 44.
                byte thisKills = (byte)player.PlayerKills;
                if (lastKillsSent != thisKills)
                {
                    updates |= PlayerStates.Kills;
                }

                byte thisDeaths = (byte)player.PlayerDeaths;
                if (lastDeathsSent != thisDeaths)
                {
                    updates |= PlayerStates.Deaths;
                }

                // Decisions always set the path bit, so a `BotState` packet is sent on every
                // decision even when no stat changed.
                if (isDecision)
                {
                    updates |= PlayerStates.BotPath;
                }

                if (updates != PlayerStates.None)
                {
                    pw.WriteByte((byte)NetworkPacketType.BotState);
                    pw.WriteUInt16(player.NetworkId);

                    // write the data
                    pw.WriteByte((byte)updates);
                    // The sent value is stored before it is written, so the next change check
                    // compares against exactly what peers received.
                    if ((updates & PlayerStates.HPRatio) == PlayerStates.HPRatio)
                    {
                        lastHPRatioSent = player.CurrentHPRatio;
                        pw.WriteHalfSingle(lastHPRatioSent);
                    }
                    if ((updates & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio)
                    {
                        lastAmmoRatioSent = player.Ammo.AmountAsRatio;
                        pw.WriteHalfSingle(lastAmmoRatioSent);
                    }

                    if ((updates & PlayerStates.Loot) == PlayerStates.Loot)
                    {
                        pw.WriteByte(thisLoot);
                        lastLootSent = thisLoot;
                        lootSentTimer.Reset();
                    }

                    if ((updates & PlayerStates.Kills) == PlayerStates.Kills)
                    {
                        pw.WriteByte(thisKills);
                        lastKillsSent = thisKills;
                    }

                    if ((updates & PlayerStates.Deaths) == PlayerStates.Deaths)
                    {
                        pw.WriteByte(thisDeaths);
                        lastDeathsSent = thisDeaths;
                    }

                    // if it is a decision-making command, also send the new path
                    if ((updates & PlayerStates.BotPath) == PlayerStates.BotPath)
                    {
                        // The full current path is serialised by the segment itself, after all
                        // stat fields.
                        currentPath.Write(pw);
                    }

                    // Respawn decisions go out reliably, as the others do.
                    if (isRespawning)
                    {
                        Network.SendDataToAll(pw, SendDataOptions.Reliable);
                    }
                    else
                    {
                        Network.SendDataToAll(pw, SendDataOptions.Reliable);
                    }
                }
            }
        }

        /// <summary>
        /// With `Conditional("DEBUG")`, calls to this method are removed from non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugAssertTargetIsValid()
        {
            switch (currentTargetType)
            {
                case BotTarget.None:
                    break;
                case BotTarget.Player:
                    break;
                case BotTarget.Enemy:
                    break;
            }
        }

        /// <summary>
        /// Returns a point to head for before any state-based choice, or null, and records what it
        /// chose in `lastDestinationEntity`. Checks go in priority order: coop help or flight, the
        /// gnome, fleeing enemies or bombs, nearby players or aliens to attack, and nearby pickups
        /// or crates. Some branches also set the state and target directly.
        /// </summary>
        private Vector2? FindOpportunisticDestination()
        {
            // in coop games players defend each other if the aliens are far away
            // and they seek the aliens when close
            if (GameStatus.Instance.IsAnyCoopMode)
            {
                // find closest player
                Player closestPlayer = null;
                // Only living human players count. With no humans alive, `closestPlayer` stays
                // null and the coop step is skipped.
                float distFromClosestPlayer = float.MaxValue;
                foreach (var p in player.screen.AllPlayers)
                {
                    if (p.IsAlive && !p.IsBot)
                    {
                        var dist = Vector2.Distance(p.Position, player.Position);
                        if (dist < distFromClosestPlayer)
                        {
                            closestPlayer = p;
                            distFromClosestPlayer = dist;
                        }
                    }
                }

                if (closestPlayer != null)
                {
                    // if player is the alien king, run away from the players
                    if (player.IsAlienKing)
                    {
                        // The alien king flees only below 20% HP with a human within 15 units.
                        // Otherwise the search continues to the checks below.
                        if (player.CurrentHPRatio < 0.2f && distFromClosestPlayer < 15f)
                        {
                            Vector2 delta = player.Position - closestPlayer.Position;
                            lastDestinationEntity = null;
                            // Flight point lies 20 units from the human, on the far side of the
                            // bot. For a human at (0,0) and a bot at (5,0), the point is (20,0).
                            return closestPlayer.Position + Vector2.Normalize(delta) * 20f;
                        }
                    }
                    else
                    {
                        // players head to help other players
                        if (Rand.NextFloat() < 0.7f)
                        {
                            lastDestinationEntity = closestPlayer;
                            return closestPlayer.Position;
                        }
                    }
                }
            }

            // An active gnome beats every later check, so bots converge on it. In coop, a non-king
            // bot only gets here on the 30% of rolls where it did not head to a human.
            Gnome gnome = GetActiveGnome();
            if (gnome != null)
            {
                lastDestinationEntity = gnome;
                return gnome.Position;
            }

            Vector2 delForward = Vector2.Zero;
            float distSqClosestJewel = float.MaxValue;
            Pickup closestJewel = null;
            float distSqClosestCrate = float.MaxValue;
            Crate closestCrate = null;
            float distSqClosestBomb = float.MaxValue;
            Projectile closestBomb = null;
            // A single pass finds the closest pickup of any type, the closest crate and the
            // closest sticky bomb or proximity mine. In coop it also sums unit vectors toward
            // nearby hostile enemies.
            foreach (Entity e in player.screen.ActiveEntities)
            {
                // Every pickup type counts here; the type is checked later, when the jewel branch
                // decides.
                Pickup pickup = e as Pickup;
                if (pickup != null)
                {
                    float distSq = Vector2.DistanceSquared(pickup.Position, player.Position);
                    if (distSq < distSqClosestJewel)
                    {
                        distSqClosestJewel = distSq;
                        closestJewel = pickup;
                    }
                }
                else
                {
                    Crate crate = e as Crate;
                    if (crate != null)
                    {
                        float distSq = Vector2.DistanceSquared(crate.Position, player.Position);
                        if (distSq < distSqClosestCrate)
                        {
                            distSqClosestCrate = distSq;
                            closestCrate = crate;
                        }
                    }
                    else
                    {
                        Projectile bomb = e as Projectile;
                        if (bomb != null)
                        {
                            if (bomb.parentWeapon.Settings.WeaponType == WeaponType.StickyBomb ||
                                bomb.parentWeapon.Settings.WeaponType == WeaponType.ProximityMine)
                            {
                                float distSq = Vector2.DistanceSquared(bomb.Position, player.Position);
                                if (distSq >= distSqClosestBomb)
                                {
                                    // A bomb no closer than the best so far skips the rest of the
                                    // loop body for this entity.
                                    continue;
                                }
                                distSqClosestBomb = distSq;
                                closestBomb = bomb;
                            }
                        }

                        // Reached for entities that are neither pickups nor crates, so bombs fall
                        // through to this check as well.
                        if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing)
                        {
                            Enemy enemy = e as Enemy;
                            if (enemy != null && enemy.Faction != player.Faction)
                            {
                                float distSq = Vector2.DistanceSquared(enemy.Position, player.Position);
                                // Enemies within 12 units (squared 144) add a unit vector. The
                                // lower bound keeps the division away from zero length.
                                if (distSq < 144f && distSq > 0.001f)
                                {
                                    Vector2 forwardPush = enemy.Position - player.Position;
                                    forwardPush /= (float)Math.Sqrt(distSq);
                                    delForward += forwardPush;
                                }
                            }
                        }
                    }
                }
            }

            // if there are enemies, backoff
            if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing && delForward.LengthSquared() > 4f)
            {
                // run away in the direction of delforward
                lastDestinationEntity = null;
                // The summed length must exceed 2 (squared 4), for example three enemies on the
                // same side. The bot then targets a point 20 units the other way.
                return player.Position - Vector2.Normalize(delForward) * 20f;
            }

            // A sticky bomb or mine within 8 units (squared 64) makes the bot head for a point 20
            // units from the bomb, on its own side.
            if (closestBomb != null && distSqClosestBomb < 64f)
            {
                lastDestinationEntity = null;
                Vector2 delta = player.Position - closestBomb.Position;
                return closestBomb.Position + Vector2.Normalize(delta) * 20f;
            }

            // Outside coop, a close enemy player is attacked right away. In gnome modes this
            // happens only on 30% of checks, so the gnome keeps most of the attention.
            if (!GameStatus.Instance.IsAnyCoopMode)
            {
                Player closestEnemyPlayer; float distToClosestPlayer;
                Player winningPlayer;
                FindClosestEnemyPlayer(out closestEnemyPlayer, out distToClosestPlayer, out winningPlayer);
                if (closestEnemyPlayer != null && distToClosestPlayer < BotUtils.FORCE_ATTACK_PLAYER_DISTANCE)
                {
                    if (!GameStatus.Instance.IsAnyGnomeMode || Rand.NextFloat() < 0.3f)
                    {
                        currentState = BotState.Attack;
                        currentTargetType = BotTarget.Player;
                        currentTarget = closestEnemyPlayer;
                        lastDestinationEntity = currentTarget;
                        return closestEnemyPlayer.Position;
                    }
                }
            }

            Enemy mostAtEnemy, closestEnemy;
            float distToEnemySq;
            // The outputs describe aliens: the one the bot's velocity leads away from, and the
            // closest one with its squared distance.
            FindAlienCandidates(out mostAtEnemy, out closestEnemy, out distToEnemySq);

            // current conditions
            float closestEnemyReallyCloseDist = (float)Math.Sqrt(distToEnemySq);

            // With no enemies the squared distance stays at `float.MaxValue`, so its root is huge
            // and this branch is skipped.
            if (closestEnemyReallyCloseDist < 5f)
            {
                // In gnome modes a close alien is engaged on 70% of checks. When this check is
                // passed over, the lower-priority pickup and crate checks run.
                if (!GameStatus.Instance.IsAnyGnomeMode || Rand.NextFloat() < 0.7f)
                {
                    currentState = BotState.Attack;
                    currentTargetType = BotTarget.Enemy;
                    currentTarget = closestEnemy;
                    lastDestinationEntity = currentTarget;
                    return currentTarget.Position;
                }
            }
            
            // `&&` binds tighter than `||`, so the choice is: within about 14.1 units (squared
            // 200) and either a coin, health below 80% HP, or ammo below 80% ammo.
            if (closestJewel != null && distSqClosestJewel < 200f && 
                (closestJewel.Settings.PickupType == PickupType.Coin ||
                closestJewel.Settings.PickupType == PickupType.Health && player.CurrentHPRatio < 0.8f || 
                closestJewel.Settings.PickupType == PickupType.Ammo && player.Ammo.AmountAsRatio < 0.8f))
            {
                // grab the jewel first, blindly
                lastDestinationEntity = closestJewel;
                return closestJewel.Position;
            }

            // Crates within the same 14.1-unit radius are chosen whatever they hold.
            if (closestCrate != null && distSqClosestCrate < 200f)
            {
                // chance to break the crate
                lastDestinationEntity = closestCrate;
                return closestCrate.Position;
            }

            // Null tells the caller to fall back to `SwitchStatesIfNeeded` and the state-based
            // waypoint rules.
            lastDestinationEntity = null;
            return null;
        }

        /// <summary>
        /// Rolls a new goal state in priority order: health, ammo, attacking in gnome modes, jewel
        /// hunting, and otherwise attack. Each earlier branch is tested first, so a bot low on
        /// health seldom reaches the later rolls.
        /// </summary>
        private void SwitchStatesIfNeeded()
        {
            // Both the threshold and the chance come from the skill settings. A failed roll falls
            // through to the ammo check.
            if (player.CurrentHPRatio < Settings.LowHPRatio && Rand.NextFloat() < Settings.LookForHealthChance)
            {
                currentState = BotState.SearchForHealth;
            }
            else if (player.Ammo.AmountAsRatio < Settings.LowAmmoRatio && Rand.NextFloat() < Settings.LookForAmmoChance)
            {
                currentState = BotState.SearchForAmmo;
            }
            else if (GameStatus.Instance.IsAnyGnomeMode && Rand.NextFloat() < 0.9f)
            {
                // In gnome modes 90% of rolls go to Attack. The remaining 10% fall through to the
                // jewel and attack checks.
                currentState = BotState.Attack;
            }
            else if ((GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing) || 
                        player.CurrentUnlock < WeaponSlot.Light ||
                        (player.CurrentUnlock < WeaponSlot.Explosive && Rand.NextFloat() < 0.5f + 0.5f * player.CurrentLootLevel))
            {
                // Jewels are sought always in coop by non-king bots, always while the unlock is
                // below light, and below explosive with chance 0.5 + 0.5 × loot level. For
                // example, a loot level of 0.4 gives 70%.
                currentState = BotState.SearchForJewels;
            }
            else
            {
                currentState = BotState.Attack;
            }
        }

        /// <summary>
        /// Sets `JustFired` or `IsFiring` on the input state by slot and distance. The player's own
        /// update performs the shot; this method only decides whether to press.
        /// </summary>
        private void AttackTarget()
        {
            // Straight-line distance to the target, without checking terrain; line of sight was
            // already required by the caller.
            float dist = Vector2.Distance(currentTarget.Position, player.Position);
            Weapon weapon = player.ActiveWeapon;

            // don't attack explosive aliens when close, nor enemies that are too far away
            if (currentTargetType == BotTarget.Enemy)
            {
                // Explosive enemies are left alone within 4.2 units.
                Enemy enemyTarget = currentTarget as Enemy;
                if (enemyTarget != null && enemyTarget.Settings.BehaviourType == EnemyBehaviourType.Explosive)
                {
                    if (dist < 4.2f)
                    {
                        return;
                    }
                }
                // Applies only to enemies: players can be attacked at any distance the weapon
                // reaches.
                if (dist > MAX_TARGET_ENEMY_DIST)
                {
                    return;
                }
            }

            // Each branch compares the time since `lastFireTime` with the weapon's `FireDelay`
            // plus a skill delay for that slot. For example, a 0.4 fire delay plus a 0.2 skill
            // delay means a shot at most every 0.6.
            switch (weapon.Settings.WeaponSlot)
            {
                // Melee checks `CanFire`, range and the melee skill delay before pressing fire.
                case WeaponSlot.Melee:
                    {
                        // in range? then melee attack
                        if (weapon.CanFire && dist < weapon.Settings.Range &&
                            player.ParentScreen.TotalTime - lastFireTime > weapon.Settings.FireDelay + Settings.AttackDelayMelee)
                        {
                            player.inputState.JustFired = true;
                            lastFireTime = player.ParentScreen.TotalTime;
                        }
                    } break;
                
                // Explosive shells are fired only at targets farther than 7 units, and only when
                // both side rays are clear.
                case WeaponSlot.Explosive:
                    {
                        // logic for explosive weapons is different
                        // if target is far away, launch a shell
                        if (weapon.CanFire && dist > SAFE_EXPLOSION_DISTANCE &&
                            player.ParentScreen.TotalTime - lastFireTime > weapon.Settings.FireDelay + Settings.AttackDelayExplosive)
                        {
                            bool canShootExplosive = true;

                            // should take care to not shoot into obstacles
                            ProjectileWeapon projWeapon = player.ActiveWeapon as ProjectileWeapon;
                            if (projWeapon != null)
                            {
                                // Half-width of the test corridor: two rays start 0.3 units either
                                // side of the muzzle, so a shell grazing an obstacle is not fired.
                                const float RES = 0.3f;
                                Vector2 aimDir = player.inputState.AimDirection;
                                if (aimDir == Vector2.Zero)
                                {
                                    // The aim input may be zero on a frame where aiming did not
                                    // set it, so the player's current aim direction is used
                                    // instead.
                                    aimDir = Vector2.Normalize(player.AimDirection);
                                }
                                // Rotating (x, y) to (y, −x) gives a vector at right angles to the
                                // aim, used to offset the two test rays.
                                Vector2 aimPerp = new Vector2(aimDir.Y, -aimDir.X);

                                Vector2 ms = projWeapon.GetMuzzlePosition();
                                // Both rays go to the target position and test categories 1, 5 and
                                // 10. A hit on either one cancels the shot.
                                canShootExplosive = 
                                    !player.ParentScreen.Physics.RayTerrainCollide(
                                    ms + aimPerp * RES, currentTarget.Position, Category.Cat1 | Category.Cat5 | Category.Cat10) &&
                                    !player.ParentScreen.Physics.RayTerrainCollide(
                                    ms - aimPerp * RES, currentTarget.Position, Category.Cat1 | Category.Cat5 | Category.Cat10);
                            }

                            if (canShootExplosive)
                            {
                                player.inputState.JustFired = true;
                                lastFireTime = player.ParentScreen.TotalTime;
                            }
                        }
                    } break;

                default:
                    {
                        // check if in range
                        if (dist < weapon.Settings.Range)
                        {
                            // Automatic weapons hold fire while in range, without `CanFire` or the
                            // `lastFireTime` delay, so only the single-shot path sets
                            // `lastFireTime`.
                            if (weapon.Settings.IsAutomatic)
                            {
                                // Holding `IsFiring` does not set `JustFired`, so automatic fire
                                // does not reset the weapon-change timer below.
                                player.inputState.IsFiring = true;
                            }
                            else if (weapon.CanFire &&
                                     player.ParentScreen.TotalTime - lastFireTime >
                                     weapon.Settings.FireDelay + Settings.AttackDelayStandard)
                            {
                                player.inputState.JustFired = true;
                                lastFireTime = player.ParentScreen.TotalTime;
                            }
                        }
                    } break;
            }

            // if we are firing something, put a timer so that we dont twitch
            if (player.inputState.JustFired)
            {
                // After a single shot the bot keeps this weapon for at least 0.5, so it does not
                // switch right after firing.
                weaponChangeDelayTimer.Reset(WEAPON_CHANGE_MIN_DELAY);
            }
        }

        /// <summary>
        /// Used only against players. Below the melee distance it picks melee; otherwise it takes
        /// the highest unlocked slot that costs no more than the current ammo and reaches the
        /// target, and falls back to light.
        /// </summary>
        private void SelectBestWeaponFor(SquareHeroesEntity adversary)
        {
            // ease of use
            Vector2 aimDir = currentTarget.Position - player.Position;
            float dist = aimDir.Length();
            aimDir /= dist;

            // Distance is measured to `currentTarget`, so melee is chosen at close range.
            if (dist < BotUtils.USE_MELEE_DISTANCE)
            {
                player.SwitchToWeapon(WeaponSlot.Melee);
                return;
            }

            // find heaviest weapon which is affordable and in range
            for (WeaponSlot slot = WeaponSlot.Explosive; slot > WeaponSlot.Melee; --slot)
            {
                // check if we have the unlock rights and check if it is in range
                if (slot > player.CurrentUnlock) { continue; }

                // Slots are counted down from explosive to just above melee. For example, with
                // light unlocked and explosive locked, explosive is skipped and the next slots are
                // tried in turn.
                Weapon weapon = player.Weapons[(int)slot];
                if (weapon.AmmoCost <= player.Ammo.Amount &&
                    weapon.Settings.Range > dist)
                {
                    player.SwitchToWeapon(slot);
                    return;
                }
            }

            // fall back to the light weapon
            player.SwitchToWeapon(WeaponSlot.Light);
        }

        /// <summary>
        /// Returns the level's gnome only while it is activated, or null when the level has no
        /// gnome spawn manager.
        /// </summary>
        private Gnome GetActiveGnome()
        {
            GnomeSpawnManager gsm = player.screen.LevelController.GnomeSpawnManager;
            if (gsm == null || !gsm.Gnome.IsActivated) { return null; }

            return gsm.Gnome;
        }

        /// <summary>
        /// Chooses an alien or loot pickup to go after and returns its position, or null. Aliens
        /// set the target fields; a jewel sets only `lastDestinationEntity`, so the current target
        /// stays as it was.
        /// </summary>
        private Vector2? FindNewAlienOrJewel()
        {
            // find closest jewel/trinket
            float distanceSqClosestJewel = float.MaxValue;
            Pickup closestJewel = null;
            // Only pickups flagged as loot are considered, unlike `FindOpportunisticDestination`,
            // which takes every pickup type.
            foreach (Entity e in player.screen.ActiveEntities)
            {
                Pickup jewel = e as Pickup;
                if (jewel != null && jewel.IsLoot)
                {
                    float dist = Vector2.DistanceSquared(jewel.Position, player.Position);
                    if (dist < distanceSqClosestJewel)
                    {
                        distanceSqClosestJewel = dist;
                        closestJewel = jewel;
                    }
                }
            }

            // find closest alien
            Enemy mostAtEnemy;
            Enemy closestEnemy;
            float distToEnemySq;
            // Aliens come from the screen's enemy list, not from active entities, and faction
            // filtering happens inside `FindAlienCandidates`.
            FindAlienCandidates(out mostAtEnemy, out closestEnemy, out distToEnemySq);

            float distToJewelDist = (float)Math.Sqrt(distanceSqClosestJewel);
            float distToEnemyDist = (float)Math.Sqrt(distToEnemySq);

            // prefer to attack close by enemy
            if (distToEnemyDist < 5f)
            {
                // An alien within 5 units always wins. With no aliens, the distance is the root of
                // `float.MaxValue`, so this and the 30-unit check are skipped.
                currentTarget = closestEnemy;
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }

            // if someone is attacking, chase it
            if (mostAtEnemy != null)
            {
                // Next comes the alien that the bot's velocity leads away from, chosen within 10
                // units by `FindAlienCandidates`, before any jewel.
                currentTarget = mostAtEnemy;
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }

            // if there is a jewel nearby
            if (distToJewelDist < 20f)
            {
                // A loot pickup within 20 units comes before a more distant alien.
                lastDestinationEntity = closestJewel;
                return closestJewel.Position;
            }

            // default to the closest enemy
            if (distToEnemyDist < 30f)
            {
                // go after alien
                currentTarget = closestEnemy;
                // Aliens up to 30 units away are still chased once no jewel is close.
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }

            // if nothing to do, then free move. let other randoming code decide what to do next
            lastDestinationEntity = null;
            // Null here leaves the current target unchanged; callers then fall back to random
            // waypoints.
            return null;
        }

        /// <summary>
        /// Scans every enemy once. It returns the closest enemy with its squared distance, and
        /// among those within 10 units the one whose direction best matches the velocity, as
        /// explained below.
        /// </summary>
        private void FindAlienCandidates(out Enemy mostAtEnemy, out Enemy closestEnemy, out float distToEnemySq)
        {
            // With near-zero velocity the vector is left unnormalised, so its dot products stay
            // tiny and `mostAtEnemy` usually remains null.
            Vector2 moveDirection = player.GetVelocity();
            if (moveDirection.LengthSquared() > 0.0001f) { moveDirection.Normalize(); }
            // find enemy which is high up the list of priority
            float angularDiffSoFar = 0.2f;
            mostAtEnemy = null;
            distToEnemySq = float.MaxValue;
            closestEnemy = null;
            // Enemies of the bot's own non-`None` faction are skipped, except for the alien king,
            // who considers all of them.
            foreach (Enemy e in player.screen.Enemies)
            {
                // check faction
                if (e.Faction != Faction.None && e.Faction == player.Faction && !player.IsAlienKing) { continue; }

                // `finalDelta` points from the enemy to the bot. A positive dot with the velocity
                // therefore means the bot is moving away from that enemy.
                Vector2 finalDelta = player.Position - e.Position;
                float distSq = finalDelta.LengthSquared();
                if (distSq < distToEnemySq) { distToEnemySq = distSq; closestEnemy = e; }

                // Only enemies within 10 units (squared 100) can be `mostAtEnemy`. The
                // closest-enemy result covers every distance.
                if (distSq < 100f)
                {
                    finalDelta /= (float)Math.Sqrt(distSq);

                    // look for enemies lying along the direction of movement
                    float ang = Vector2.Dot(finalDelta, moveDirection);
                    // The dot must exceed 0.2 to start with, and each new pick raises the bar. For
                    // example, dots of 0.5 then 0.3 keep the first enemy.
                    if (ang > angularDiffSoFar)
                    {
                        angularDiffSoFar = ang;
                        mostAtEnemy = e;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the nearest matching pickup or crate, whichever is closer. If neither wins, it
        /// uses the nearest crate spawn marker for that type, and it sets `lastDestinationEntity`
        /// to whatever it chose.
        /// </summary>
        private Vector2? FindNewCrateOrPickup(PickupType pickupType)
        {
            // find closest pickup
            float distSqClosestPickup = float.MaxValue;
            Pickup closestPickup = null;
            float distSqClosestCrate = float.MaxValue;
            Crate closestCrate = null;
            // Pickups match on their type, and crates on their `PickupId` cast to `PickupType`.
            foreach (Entity entity in player.ParentScreen.ActiveEntities)
            {
                Pickup pickup = entity as Pickup;
                if (pickup != null && pickup.PickupType == pickupType)
                {
                    float dist = Vector2.DistanceSquared(pickup.Position, player.Position);
                    if (dist < distSqClosestPickup)
                    {
                        distSqClosestPickup = dist;
                        closestPickup = pickup;
                    }
                }
                Crate crate = entity as Crate;
                if (crate != null)
                {
                    PickupType crateType = (PickupType)crate.PickupId;
                    if (crateType == pickupType)
                    {
                        float dist = Vector2.DistanceSquared(crate.Position, player.Position);
                        if (dist < distSqClosestCrate)
                        {
                            distSqClosestCrate = dist;
                            closestCrate = crate;
                        }
                    }
                }
            }

            // Strict comparisons mean equal distances pick neither, including when nothing was
            // found and both distances stay at `float.MaxValue`. In that case the code goes on to
            // the spawn markers.
            if (closestPickup != null && distSqClosestPickup < distSqClosestCrate)
            {
                lastDestinationEntity = closestPickup;
                return closestPickup.Position;
            }
            if (closestCrate != null && distSqClosestCrate < distSqClosestPickup)
            {
                lastDestinationEntity = closestCrate;
                return closestCrate.Position;
            }

            // Fallback: head for where a matching crate would spawn, matched by the marker data
            // string.
            float distSqCrateMarker = float.MaxValue;
            LevelMarker closestCrateMarker = null;
            foreach (LevelMarker marker in player.screen.CrateManager.crateSpawnMarkers)
            {

                if ((pickupType == PickupType.Ammo && marker.Settings.Data == "Ammo") ||
                    (pickupType == PickupType.Health && marker.Settings.Data == "Health"))
                {
                    float dist = Vector2.DistanceSquared(marker.Position, player.Position);
                    if (dist < distSqCrateMarker)
                    {
                        distSqCrateMarker = dist;
                        closestCrateMarker = marker;
                    }
                }
            }

            if (closestCrateMarker != null)
            {
                lastDestinationEntity = closestCrateMarker;
                return closestCrateMarker.Position;
            }

            lastDestinationEntity = null;
            return null;
        }

        /// <summary>
        /// Picks a player to fight and sets the target fields. The caller uses only those fields;
        /// the returned position is not used. Order: give up in team modes when nobody is within
        /// 30, then a nearby enemy, then the last killer or the top killer on a vengeful roll in
        /// deathmatch, and finally the closest enemy.
        /// </summary>
        private Vector2? FindNewPlayerAdversary()
        {
            Player closestEnemyPlayer; float distToClosestPlayer;
            Player winningPlayer;
            FindClosestEnemyPlayer(out closestEnemyPlayer, out distToClosestPlayer, out winningPlayer);

            bool isDM = GameStatus.Instance.IsDeathmatchMode;
            bool isTeam = GameStatus.Instance.IsAnyTeamMode;
            // With no enemy player the distance stays at `float.MaxValue`, so team modes clear the
            // target here too.
            if (isTeam && distToClosestPlayer > 30f)
            {
                currentTarget = null;
                currentTargetType = BotTarget.None;
                lastDestinationEntity = currentTarget;
                return null;
            }

            // One roll decides both revenge choices below, so a bot that rolls revenge tries the
            // last killer first and then the kill leader.
            bool isRevenge = Rand.NextFloat() < Settings.Vengeful;

            // attack player nearby, maybe revenge if not so close
            if (closestEnemyPlayer != null && distToClosestPlayer < BotUtils.FORCE_ATTACK_PLAYER_DISTANCE)
            {
                currentTarget = closestEnemyPlayer;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }

            if (isRevenge)
            {
                // The last killer must be a living `Player` other than the bot itself; deaths from
                // enemies or self-kills do not count.
                if (isDM && player.LastKiller != null && player.LastKiller.IsAlive &&
                    player.LastKiller is Player && player.LastKiller != player)
                {
                    currentTarget = player.LastKiller;
                    currentTargetType = BotTarget.Player;
                    lastDestinationEntity = currentTarget;
                    return currentTarget.Position;
                }
            }

            if (isRevenge)
            {
                if (isDM && winningPlayer != null)
                {
                    currentTarget = winningPlayer;
                    currentTargetType = BotTarget.Player;
                    lastDestinationEntity = currentTarget;
                    return currentTarget.Position;
                }
            }

            // Outside those cases the closest enemy player at any distance becomes the target.
            if (closestEnemyPlayer != null)
            {
                currentTarget = closestEnemyPlayer;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }

            // No candidate leaves the bot without a target, and the caller then falls back to
            // random waypoints.
            currentTarget = null;
            currentTargetType = BotTarget.None;
            lastDestinationEntity = currentTarget;
            return null;
        }

        /// <summary>
        /// Skips self, the dead, and teammates (Faction.None means no team). Reports the nearest
        /// remaining player and the one with the most kills; on a tie the first one found is kept.
        /// </summary>
        private void FindClosestEnemyPlayer(out Player closestPlayer, out float distToClosestPlayer, out Player winningPlayer)
        {
            closestPlayer = null;
            distToClosestPlayer = float.MaxValue;
            winningPlayer = null;

            foreach (Player thisPlayer in player.screen.ActivePlayers)
            {
                if (thisPlayer == player) { continue; }
                if (!thisPlayer.IsAlive) { continue; }

                if (player.Faction != Faction.None && player.Faction == thisPlayer.Faction) { continue; }

                if (winningPlayer == null || winningPlayer.PlayerKills < thisPlayer.PlayerKills)
                {
                    winningPlayer = thisPlayer;
                }

                float dist = Vector2.Distance(thisPlayer.Position, player.Position);
                if (closestPlayer == null || dist < distToClosestPlayer)
                {
                    closestPlayer = thisPlayer;
                    distToClosestPlayer = dist;
                }
            }
        }

        /// <summary>
        /// Calls are removed in non-DEBUG builds. It calls `Begin` and `End` on the batch itself,
        /// so it must be called outside any other `Begin`/`End` pair on that batch.
        /// </summary>
        [Conditional("DEBUG")]
        internal void DebugDraw(SpriteBatch spriteBatch)
        {
            // The bot's world position is projected to screen space through the level's 3D camera,
            // so the text follows the bot.
            Vector2 pos = player.screen.Camera3D.Project(player.Position);

            spriteBatch.Begin();

            spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("State: {0}", currentState), pos, Color.White);
            // Each drawn line moves the cursor down by the font's line spacing, so state,
            // destination and target stack without overlap.
            pos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;

            // dest type
            if (lastDestinationEntity != null)
            {
                spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("Dest: {0}", lastDestinationEntity.GetType().Name), pos, Color.White);
                pos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;
            }
            // target type
            if (currentTarget != null)
            {
                spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("Target: {0}", currentTarget.GetType().Name), pos, Color.White);
                pos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;
            }

            spriteBatch.End();
        }
    }
}
