/*
 * A timed weapon that aims and fires by itself. After SwitchToWeapon it runs for
 * Settings.SecondsActive, then tells its holder that the front-arm weapon expired. On the local
 * side, each update picks the nearest valid target and fires only if a terrain ray to it is clear.
 * In network games it also broadcasts the fire detail. GetMuzzlePosition and GetAimDirection work
 * from the muzzle and target cached in Update.
 */
using System;
using FarseerPhysics.Dynamics;
using Gnomic.Anim;
using Gnomic.Entities;
using Gnomic.Graphics;
using Gnomic.IO;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;

namespace SquareHeroes.Weapons
{
	public class AutoProjectileWeapon
		:
		ProjectileWeapon
	{


		private SquareHeroesEntity currentTarget;
		private Vector2 currentMuzzlePos;
		private Vector2 currentAimDirn;

		private float secondsRemaining;

		public AutoProjectileWeaponSettings Settings;

		public override void ApplySettings( EntitySettings settings )
		{
			base.ApplySettings( settings );

			Settings = CastSettings<AutoProjectileWeaponSettings>( settings );
		}


		public override void SwitchToWeapon()
		{
			base.SwitchToWeapon();

			secondsRemaining = Settings.SecondsActive;
		}

		public override void Update(float dt)
		{
			base.Update( dt );

			// The countdown pauses while the holder is dead or input is disabled, and remote
			// copies never count down or fire here.
			if( !Holder.IsAlive || Holder.screen.IsPlayerInputDisabled ) return;
			if( Holder.IsRemoteNetworkPlayer ) return;

			secondsRemaining -= dt;
			if( secondsRemaining < 0f )
			{
				Holder.OnFrontArmWeaponExpired();
				return;
			}

			if( CanFire )
			{
				currentMuzzlePos = Holder.GetWorldPositionFrontArm( Settings.MuzzleOffsetPixels );
				currentTarget = FindTarget();
				if( currentTarget != null )
				{
					// Only Category.Cat1 terrain blocks the shot, and a blocked target is not
					// swapped for another one.
					bool clear = !parentScreen.Physics.RayTerrainCollide( currentMuzzlePos, currentTarget.Position, Category.Cat1 );
					if( clear )
					{
						Fire();
						if( GameStatus.Instance.IsNetworkGame )
						{
							var packetWriter = Network.PacketWriter;
							// The packet holds the type byte, the holder's network id, then the
							// fire detail.
							packetWriter.Write( (byte) NetworkPacketType.BagWeaponFired );
							packetWriter.Write( Holder.NetworkId );
							lastFireDetail.WriteToPacket( packetWriter );
							Network.SendDataToAll( packetWriter, Microsoft.Xna.Framework.Net.SendDataOptions.Reliable );
						}
					}
				}
			}
		}

		internal void NetworkFire( float latency, ref ProjectileFireDetail detail )
		{
			float extraFactor = 2f;
			NetworkFire( ref latency, ref detail, ref extraFactor, float.NaN );
		}

		SquareHeroesEntity FindTarget()
		{
			// Co-op mode scans enemies by squared distance from the holder within 20 units, and
			// stops at the first one closer than 10. For enemies met at 15 and then 8, the 8 wins
			// and ends the scan. Other modes pick the nearest player to the muzzle within
			// Settings.Range.
			if( GameStatus.Instance.IsAnyCoopMode )
			{
				float minDist = float.MaxValue;
				Enemy closest = null;
				foreach( Enemy e in Holder.screen.Enemies )
				{
					// Enemies on another faction, or on the Cape faction, are always targetable, and an
					// Alien King holder may target any enemy.
					bool targetable = e.Faction == Faction.None || e.Faction != Holder.Faction || Holder.PlayerInstanceSettings.BotInstance.Character == TournamentCharacter.AlienKing;
					if( targetable )
					{
						Vector2 delta = Holder.Position - e.Position;
						float distSq = delta.LengthSquared();
						const float MAX_DIST_SQ = 20f*20f;
						if( distSq <= MAX_DIST_SQ && distSq < minDist )
						{
							minDist = distSq;
							closest = e;

							const float EARLY_OUT_DIST_SQ = 10f*10f;
							if( distSq < EARLY_OUT_DIST_SQ )
							{
								break;
							}
						}
					}
				}

				return closest;
			}
			else
			{
				var level = parentScreen as LevelScreen;

				float minDist = float.MaxValue;
				Player closest = null;
				foreach( Player player in level.ActivePlayers )
				{
					bool valid = player != Holder && player.IsAlive;
					if( valid )
					{
						// A player with Faction.None counts as an enemy to everyone, including
						// other None players.
						bool enemy = player.Faction != Holder.Faction || player.Faction == Faction.None;
						if( enemy )
						{
							float dist = Vector2.Distance( currentMuzzlePos, player.Position );
							bool inRange = dist <= Settings.Range;
							if( inRange && dist < minDist )
							{
								minDist = dist;
								closest = player;
							}
						}
					}
				}

				return closest;
			}
		}

		public override Vector2 GetMuzzlePosition()
		{
			return currentMuzzlePos;
		}

		protected override Vector2 GetAimDirection()
		{
			if( Holder.IsRemoteNetworkPlayer )
			{
				// Remote copies return the cached direction, since Update never picks a target for
				// them.
				return currentAimDirn;
			}

			Vector2 targetVel = currentTarget.GetVelocity() - Holder.GetVelocity() * Settings.HolderVelocityFactor;
			Vector2 pa = BotUtils.PredictiveAim( currentMuzzlePos, Settings.ProjectileSettings.FireSpeed, currentTarget.Position, targetVel, 0.0f );
			// The aim predicts the target's motion relative to a share of the holder's velocity. A
			// near-zero result keeps the previous direction.
			if( pa.LengthSquared() > float.Epsilon )
			{
				Vector2.Normalize( ref pa, out currentAimDirn );
			}
			return currentAimDirn;
		}
	}
}
