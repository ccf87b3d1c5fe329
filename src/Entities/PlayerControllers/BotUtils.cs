/*
 * Helpers that let a bot steer a Player's aim input towards its current target. AimAtTarget first
 * resets aim to the movement direction, then, depending on the active weapon slot, either points
 * straight at a close, visible target for melee or calls PredictiveAim to lead a moving target for
 * ranged weapons. The ranged path adds a seeded deviation from GetAimDeviation, which grows as
 * accuracy drops.
 */
using System;
using Microsoft.Xna.Framework;
using Gnomic.Entities;
using Gnomic.Util;
using Gnomic.Inputs;
using SquareHeroes.Weapons;
using SquareHeroes.Profile;

namespace SquareHeroes.Entities.PlayerControllers
{
	public static class BotUtils
	{
		/// <summary>
		/// Distances in the same world units as entity positions.
		/// </summary>
		public static readonly float USE_MELEE_DISTANCE = 5;
		public static readonly float FORCE_ATTACK_PLAYER_DISTANCE = 10;
		public static readonly float FORCE_ATTACK_ENEMY_DISTANCE = 3;
		
		public static void AimAtTarget(Player player, SquareHeroesEntity currentTargetEntity, bool isVisible, int aimDeviationSeed, float accuracy)
		{
			// aim towards currentTargetEntity
			player.inputState.IsAiming = false;
			// Default is to face where the bot moves, with aiming off; every early return leaves
			// this default in place.
			player.inputState.AimDirection = player.inputState.MoveDirection;
			
			// Pickups are never aimed at, only moved towards.
			if(currentTargetEntity == null || currentTargetEntity is Pickup) return;
			
			float dist = Vector2.Distance(currentTargetEntity.Position, player.Position);
			if(player.ActiveWeaponSlot == WeaponSlot.Melee)
			{
				// melee, aim if close and visible
				if(dist > 0.001f && dist < USE_MELEE_DISTANCE)
				{
					if(isVisible)
					{
						player.inputState.AimDirection = Vector2.Normalize(currentTargetEntity.Position - player.Position);
						player.inputState.IsAiming = true;
					}
				}
			}
			else
			{
				// ranged
				if(dist > 0.001f)
				{
					// The ranged path assumes the active weapon is a ProjectileWeapon, and unlike
					// melee it does not require the target to be visible.
					ProjectileWeapon rWeap = player.ActiveWeapon as ProjectileWeapon;
					
					// attempt to predict aim
					Vector2 estTargetVelocity = currentTargetEntity.GetVelocity() - player.GetVelocity() * rWeap.Settings.HolderVelocityFactor;
					// Uses the game's gravity in the aim solution unless the projectile's first body
					// ignores gravity.
					float gravity = rWeap.Settings.ProjectileSettings.Physics.Bodies[0].IgnoreGravity ? 0 : SquareHeroesGame.GRAVITY;
					// Rocket launchers are led with a fixed speed of 30 rather than the
					// projectile's FireSpeed.
					float speed = rWeap.Settings.WeaponType == WeaponType.RocketLauncher ? 30 : rWeap.Settings.ProjectileSettings.FireSpeed;
					Vector2 predSource = PredictiveAim(player.Position, speed, currentTargetEntity.Position, estTargetVelocity, gravity);
					float aimTowardsAngle = VectorUtils.GetRotationAngle(predSource);
					// Only the angle of the predicted vector is used, so its length does not
					// matter; the deviation is added in radians.
					player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(aimTowardsAngle + GetAimDeviation(aimDeviationSeed, accuracy));
					player.inputState.IsAiming = true;
				}
			}
		}
		
		/// <summary>
		/// Solves (s² − |v|²)t² + 2·dist·|v|·cosθ·t − dist² = 0 for the flight time t, where θ is
		/// the angle between the target-to-muzzle direction and the target's velocity, then returns
		/// the launch vector that meets the target at t. Example: muzzle (0,0), still target
		/// (10,0), speed 10, no gravity: xx=100, xy=0, yy=−100, roots ±1, t=1, result (10,0).
		/// </summary>
		public static Vector2 PredictiveAim(Vector2 muzzlePosition, float projectileSpeed, Vector2 targetPosition, Vector2 targetVelocity, float gravity) {
		    // Equal positions give no direction to solve for, so straight along +Y is returned.
		    if (muzzlePosition == targetPosition)
	            return Vector2.UnitY;
		    
	        float a = projectileSpeed * projectileSpeed;
	        float b = targetVelocity.LengthSquared();
	        float c = (float) Math.Sqrt(b);

	        Vector2 targetToShootingPos = muzzlePosition - targetPosition;
	        float d = targetToShootingPos.LengthSquared();
	        float e = (float) Math.Sqrt(d);

	        Vector2 aimTargetToShootingPos = targetToShootingPos;
	        aimTargetToShootingPos.Normalize();

	        Vector2 normalisedTargetVelocity = targetVelocity;
	        // A near-zero velocity is left unnormalized, so f becomes 0 and the target is treated
	        // as still.
	        if (targetVelocity.LengthSquared() > 0.00001f)
	            normalisedTargetVelocity.Normalize();

	        float f = Vector2.Dot(aimTargetToShootingPos, normalisedTargetVelocity);

	        // find a_, b_, and c_ see http://forum.unity3d.com/threads/lead-prediction-for-projectile-fire-angle.41029/

	        float xx = a - b;
	        float xy = 2 * e * c * f;
	        float yy = -d;

	        // quadratic formula
	        float discriminant = (xy * xy) - 4 * xx * yy;
	        // Taking the absolute value means a negative discriminant still yields a number
	        // instead of NaN.
	        float roota = (float) Math.Sqrt(Math.Abs(discriminant));

	        float t1 = (0.5f * (-xy + roota)) / xx;
	        float t2 = (0.5f * (-xy - roota)) / xx;

	        // use minimum positive - can occasionally produce zero or negative values
	        float t = Math.Min(t1, t2);
	        // The smaller root is preferred; a negative one falls back to the larger root.
	        if (t < 0)
	            t = Math.Max(t1, t2);

	        // vector force for projectile to meet target in time t
	        Vector2 localGravity = gravity * Vector2.UnitY;
	        // Equals (target − muzzle)/t + v − ½·g·t along Y: the straight-line velocity to the
	        // future target, with a term that offsets gravity over the flight.
	        return targetVelocity - 0.5f * localGravity * t + -targetToShootingPos / t;
		}
		
		static float GetAimDeviation(int aimDeviationSeed, float accuracy)
		{
			// make a deviation in range [22.5* (accuracy-1) : 22.5* (1-accuracy)] degrees
			float x = FastHash.GetHashFloat(unchecked((uint) aimDeviationSeed));
			// Example: a hash of 0.75 with accuracy 0.5 gives 0.25 · π/4 · 0.5 ≈ 0.098 radians;
			// accuracy 1 always gives 0.
			return (x - 0.5f) * (float) Math.PI / 4f * (1f - accuracy);
		}
	}
}
