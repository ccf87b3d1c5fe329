/*
 * Steers a bot player whose path and target come from the network, not from local AI decisions.
 * NetworkBotPath loads each received path into currentPath and NetworkBotTarget stores the chosen
 * target; Update then reads both every frame. Update moves a point along the path at the player's
 * max speed and steers the player after it, snapping the player onto it when it drifts too far. It
 * then aims at the target, passing whether terrain blocks the view. OnPostInitialise must run
 * before any path is read, which NetworkBotPath ensures.
 */
namespace SquareHeroes.Entities.PlayerControllers
{
#region Using Statements

using FarseerPhysics.Dynamics;
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Media;
using SquareHeroes.AI;
using SquareHeroes.AI.Path;
using SquareHeroes.Weapons;
using Gnomic.IO;

#endregion

public class NetworkBotController : PlayerControllerBase
{
    /// <summary>
    /// Built from the bot skill in OnPostInitialise; Update reads only its Accuracy.
    /// </summary>
    BotSettings Settings;
    BotTarget currentTargetType;
    SquareHeroesEntity currentTarget;
    AIPathManager pathManager;
    BezierSegment currentPath;

    /// <summary>
    /// Point advanced along the path each frame; the player is steered toward it, and it starts at
    /// the zero vector.
    /// </summary>
    Vector2 targetMovePosition;

    public NetworkBotController(Player p)
        : base(p)
    {
    }

    public override void OnPostInitialise()
    {
        base.OnPostInitialise();

        // With no path manager in the level, currentPath stays null and Update only zeroes
        // movement and aims with no waypoint.
        Settings = BotSettings.FromSkill(player.PlayerInstanceSettings.BotSkill);
        pathManager = player.ParentScreen.GetEntity<AIPathManager>();
        if (pathManager == null)
            return;

        currentPath = new BezierSegment(pathManager, false, LocalBotController.PATH_HISTORY_LENGTH);
    }

    public override void OnActivate()
    {
        base.OnActivate();

        // Start off with melee weapon
        player.SwitchToWeapon(WeaponSlot.Melee);
    }
    
    public override void Update(float dt)
    {
        LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
        // Stops movement and skips aiming; MoveDirection keeps its last value, and only MoveAmount
        // is zeroed.
        if (level == null || level.IsPlayerInputDisabled || !player.IsActivated || !player.IsAlive)
        {
            player.inputState.MoveAmount = 0;
            return;
        }

        // path 
        if (currentPath != null && currentPath.IsValid && SquareHeroesGame.Instance.CurrentLevel.LevelController.IsInGame)
        {
            targetMovePosition = currentPath.MoveForward(targetMovePosition, player.Settings.MaxSpeed, dt);
            Vector2 posDiff = targetMovePosition - player.Position;
            float dist = posDiff.Length();
            // Drift beyond 4 units snaps the player onto the path point; resetting dist gives the
            // slowest speed blend and sends control to the stop branch below.
            if (dist > 4f) // gone too far
            {
                player.SetPosition(targetMovePosition);
                dist = 0f;
            }
            // Max speed scales with lag behind the path point: dist 2.5 gives blend 0.5, so 1.0 ×
            // MaxSpeed; dist 4 gives 0.8, so 1.3 × MaxSpeed, letting a lagging bot catch up.
            float speedBlend = MathHelper.Clamp(dist*0.2f, 0, 1);
            player.defaultMaxSpeed = MathHelper.Lerp(player.Settings.MaxSpeed*0.5f, player.Settings.MaxSpeed*1.5f, speedBlend);

            // Within 0.05 units, or when the path reports stopped, input is zeroed so the bot does
            // not jitter around the point.
            if (dist > 0.05f && !currentPath.IsStopped)
            {
                player.inputState.MoveDirection = posDiff / dist;
                player.inputState.MoveAmount = 1;
            }
            else
            {
                player.inputState.MoveDirection = Vector2.Zero;
                player.inputState.MoveAmount = 0;
            }
        }
        else
        {
            player.inputState.MoveAmount = 0;
        }

        // Copies whatever MoveDirection now holds, including a stale value from the no-path
        // branch.
        player.inputState.MoveDirectionDiscrete = player.inputState.MoveDirection;        

        // target 

        bool withLos = false; 
        if (currentTarget != null)
        {
            // Squared distance 0.01 means 0.1 units; a target on the player's own spot leaves
            // withLos false.
            if ((currentTarget.Position - player.Position).LengthSquared() > 0.01f) // distance check
            {
                withLos = !player.ParentScreen.Physics.RayTerrainCollide(player.Position, currentTarget.Position, Category.Cat1);
            }
        }

        // Aiming is skipped on frames where the player just fired. Waypoint id 0 is passed when
        // there is no path or no next node.
        if (!player.inputState.JustFired)
            BotUtils.AimAtTarget(player, currentTarget, withLos, currentPath == null || currentPath.Next == null ? 0 : currentPath.Next.Id, Settings.Accuracy);
    }

    internal void NetworkBotPath(float latency, PacketReader packet)
    {
        // Packets are read before the screens update, so a path can come in before the level's
        // first update has post-initialised this bot and made currentPath: that is done now.
        if (currentPath == null)
            player.OnPostInitialise();
        currentPath.Read(packet);
        // fake to next step
        currentPath.MoveForward(currentPath.LastPos, player.Settings.MaxSpeed, latency);

    }

    /// <summary>
    /// Target type and entity as sent by the network; a null target leaves line of sight false in
    /// Update.
    /// </summary>
    internal void NetworkBotTarget(BotTarget targetType, SquareHeroesEntity target)
    {
        currentTargetType = targetType;
        currentTarget = target;
    }
}
}
