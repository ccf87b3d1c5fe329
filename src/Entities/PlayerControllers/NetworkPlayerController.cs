/*
 * Drives a player that is controlled over the network by keeping a hidden prediction body and
 * easing the visible player toward it. Incoming position packets place the prediction body at the
 * sent position, extrapolated by latency along the current input. Each Update pushes the player's
 * last applied force into the prediction body, caps its speed, and then either snaps or slides the
 * real body toward it. Aim and input packets overwrite the player's input state directly. The
 * prediction body is created in OnCreatePhysics and enabled only while the player is activated.
 */
using System;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
using Gnomic.Util;
using Gnomic.Diagnostics;

namespace SquareHeroes.Entities.PlayerControllers
{
    public class NetworkPlayerController : PlayerControllerBase
    {
        /// <summary>
        /// Above this separation the player snaps straight to the prediction; between this and
        /// SMOOTHING_DIST_MIN it slides at SMOOTHING_SPEED units per second; below the minimum it
        /// is left alone.
        /// </summary>
        private const float SMOOTHING_DIST_MAX = 4.0f;
        private const float SMOOTHING_DIST_MIN = 0.1f;
        private const float SMOOTHING_SPEED = 2.0f;
        private const float IS_AIMING_TIMOUT = 0.5f;
        private const float ACCEL_TIME = 0.03333f; //30 fps accel
        /// <summary>
        /// Subtracted from MaxSpeed × ACCEL_TIME to get how far the simple extrapolation
        /// overshoots, because the player is not yet at full speed during the first frame of
        /// movement.
        /// </summary>
        private const float ACCEL_DIST = 0.178f; //about how far we move in this amount of time

        private Vector2 lastPredictedPosition;
        private Body predictionBody;

        public NetworkPlayerController(Player p)
            : base(p)
        {
        }

        public override void OnCreatePhysics()
        {
            base.OnCreatePhysics();

            // Clone of the player's body with CollisionCategories None, so nothing collides with
            // it, while it still collides with Cat1; it starts disabled until activation.
            predictionBody = player.body.DeepClone(null);
            predictionBody.Inertia = player.body.Inertia;
            predictionBody.CollisionCategories = Category.None;
            predictionBody.CollidesWith = Category.Cat1;
            predictionBody.Enabled = false;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // Starts the prediction at the player's current position so there is no initial
            // correction.
            predictionBody.Position = player.body.Position;
            predictionBody.Enabled = true;
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            predictionBody.Enabled = false;
            // Clears leftover velocity so a later activation does not start with motion from the
            // previous life.
            predictionBody.ResetDynamics();
        }

        void ApplyNetworkPrediction(float dt)
        {
            // Same force the local simulation last applied to the player, so both bodies are
            // driven alike between packets.
            predictionBody.ApplyForce(player.GetLastAppliedForce());

            if (player.MaxSpeed > 0)
            {
                float predLen = predictionBody.LinearVelocity.Length();
                if (predLen > player.MaxSpeed)
                {
                    // Scales the velocity down to MaxSpeed while keeping its direction; for
                    // example, MaxSpeed 8 with predicted speed 10 multiplies the velocity by 0.8.
                    predictionBody.LinearVelocity *= player.MaxSpeed / predLen;
                }
            }

            Vector2 diff = predictionBody.Position - player.body.Position;
            float diffLength = diff.Length();
            if (diffLength > SMOOTHING_DIST_MAX)
            {
                player.SetPosition(predictionBody.Position);
            }
            else if (diffLength > SMOOTHING_DIST_MIN)
            {
                diff /= diffLength;
                // Moves SMOOTHING_SPEED × dt along the unit direction; at 60 fps that is about
                // 0.033 units per frame, so a 1-unit gap closes in about half a second.
                player.SetPosition(player.body.Position + diff * SMOOTHING_SPEED * dt);
            }
        }

        /// <summary>
        /// Only the prediction body is moved here; the visible player catches up over the next
        /// Updates through ApplyNetworkPrediction.
        /// </summary>
        public void NetworkPlayerPosition(float secondsSinceSent, ref Vector2 pos)
        {
            // Force along the discrete move direction, scaled by MaxSpeed and MoveAmount.
            Vector2 forceToApply = player.MaxSpeed * player.inputState.MoveAmount * player.inputState.MoveDirectionDiscrete;
            Vector2 predict = pos;
            //improvements for prediction:
            //apply secondsSinceSent period of latest motion to correct for latency (this is on top of the last force applied)
            //factor in accel issues by assuming all movement goes on without change by accel time
            if (forceToApply.LengthSquared() > float.Epsilon)
            {
                float distToCorrect = (player.MaxSpeed * ACCEL_TIME - ACCEL_DIST);
                // Extrapolates by the packet age and then pulls back by the acceleration
                // shortfall; with MaxSpeed 10, MoveAmount 1, direction (1, 0) and 0.1 s age, it
                // adds 1.0 − (0.333 − 0.178) ≈ 0.845 in X.
                predict += forceToApply * Math.Abs(secondsSinceSent) - Vector2.Normalize(forceToApply) * distToCorrect;
            }
            else if (predictionBody.LinearVelocity.LengthSquared() > float.Epsilon)
            {
                // With no movement input, the prediction body's velocity is cleared so it stays at
                // the sent position instead of drifting.
                predictionBody.LinearVelocity = Vector2.Zero;
            }
            predictionBody.Position = predict;
            lastPredictedPosition = predictionBody.Position;
        }

        public void NetworkAngleUpdate(float angle)
        {
            player.inputState.AimAngle = angle;
            player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(player.inputState.AimAngle);
        }

        /// <summary>
        /// A null angle means the remote player is not aiming; the aim direction then follows the
        /// movement direction and the angle is reset to 0.
        /// </summary>
        public void NetworkAimingUpdate(float? angle)
        {
            player.inputState.IsAiming = angle != null;
            if (player.inputState.IsAiming)
            {
                player.inputState.AimAngle = angle.Value;
                player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(player.inputState.AimAngle);
            }
            else
            {
                player.inputState.AimAngle = 0;
                player.inputState.AimDirection = player.inputState.MoveDirection;
            }
        }

        public void NetworkPlayerInputUpdate(ref float secondsSinceSent, ref PlayerInputState newInputState)
        {
            // Replaces the whole input state with the received one and records how old it was.
            player.inputState = newInputState;
            player.inputStateLatency = secondsSinceSent;
        }

        public override void ToggleDeathmatchCollisions()
        {
            base.ToggleDeathmatchCollisions();
            // Keeps the prediction body's categories matching the player's after the deathmatch
            // toggle.
            predictionBody.CollisionCategories = player.CollisionCategories;
        }

        public override void Update(float dt)
        {
            // Prediction and smoothing run only while the player is activated and alive.
            if (player.IsActivated && player.IsAlive)
            {
                ApplyNetworkPrediction(dt);
            }
        }
    }
}
