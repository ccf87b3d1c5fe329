/*
 * Breakable crate entity that keeps itself in a shared static list while active, accepts damage at
 * a limited rate and, when destroyed, plays a sound, spawns its pickup or a coin spray and bursts
 * into optional gibs. TakeDamage calls OnKilled once hit points run out. In network games it
 * accepts only hits from a local player or hits of Network type, and it broadcasts a local kill by
 * SpawnId so that peers can find the crate with TryGetActiveCrateBySpawnId and call NetworkKill.
 */
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Graphics.Anim;
using Gnomic.Graphics;
using Gnomic.Util;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
	/// <summary>
	/// EntityClass holds an assembly-qualified type name, the type to build from these settings.
	/// </summary>
	public class CrateSettings : SquareHeroesEntitySettings
	{
		public List <PickupType> PossiblePickups;
		public string GibsFile;

		public CrateSettings ()
		{
			EntityClass = "SquareHeroes.Entities.Crate, SquareHeroesTypes";
		}
	}

	public class Crate : SquareHeroesEntity
	{
		/// <summary>
		/// Shared by every crate; OnActivate adds and OnDeactivate removes, so it holds only crates
		/// that are currently active.
		/// </summary>
		public static readonly List<Crate> ActiveCrates = new List<Crate> ();

		private const float GIBS_LIFE_SPAN = 2.5f;
		/// <summary>
		/// Minimum time between two accepted ordinary hits; damageTimer counts it down.
		/// </summary>
		private const float MAX_DAMAGE_RATE = 0.25f;

		public CrateSettings Settings;
		public int PickupId;
		public byte SpawnId;
		public int SpawnPosId;
		public string DefaultAnim;

		SimpleTimer damageTimer;
		GibGroup gibs;

		public override void ApplySettings ( EntitySettings settings )
		{
			base.ApplySettings ( settings );
			Settings = CastSettings<CrateSettings> ( settings );
		}

		public override void Initialize ( GameScreen parentScreen )
 		{
 			base.Initialize ( parentScreen );

			// Gibs are optional; without a GibsFile, gibs stays null and OnKilled skips the burst.
			if ( !string.IsNullOrEmpty ( Settings.GibsFile ) )
			{
				GibGroupSettings settings = parentScreen.ParentGame.Content.Load<GibGroupSettings> ( Settings.GibsFile );
				settings.GibLife = GIBS_LIFE_SPAN;
				gibs = (GibGroup)settings.CreateEntity ();
				gibs.Initialize ( parentScreen );
			}

			damageTimer = new SimpleTimer ( MAX_DAMAGE_RATE );
		}

		/// <summary>
		/// Linear scan that returns the first active crate with a matching SpawnId; a crate that is
		/// not found yields null and false.
		/// </summary>
		public static bool TryGetActiveCrateBySpawnId ( byte spawnId, out Crate crate )
		{
			foreach ( Crate c in ActiveCrates )
			{
				if ( c.SpawnId == spawnId )
				{
					crate = c;
					return true;
				}
			}

			crate = null;
			return false;
		}

		public override void Update ( float dt )
		{
			base.Update ( dt );

			damageTimer.Update ( dt );
		}

		protected override void OnKilled ()
		{
			base.OnKilled ();

			parentScreen.ParentGame.Audio.PlayPseudo3D ( "CrateBreak", this );

			// The delay equals GIBS_LIFE_SPAN, the same lifetime given to the gibs in Initialize.
			Deactivate ( GIBS_LIFE_SPAN );

			// PickupId is read as a PickupType value; Coin gets a spray, and any other type spawns
			// that single pickup.
			PickupType type = (PickupType)PickupId;
			if ( type == PickupType.Coin )
			{
				screen.LevelController.SpawnLootSpray ( this, Vector2.Zero, Vector2.UnitY, 12, PickupType.Coin, 30, 0.15f );
			}
			else
			{
				screen.LevelController.SpawnPickup ( type, Position );
			}

			if ( gibs != null && !gibs.IsActivated )
			{
				gibs.Position = Position;
				gibs.Activate ();
			}
		}

		protected override float TakeDamage ( float damageHitpoints, DamageType type, bool forced, SquareHeroesEntity source, SquareHeroesEntity aggressor )
		{
			if ( !isAlive )
			{
				return 0.0f;
			}

			// Explosions and forced hits bypass the throttle, so several blasts in one frame all
			// apply.
			if ( type != DamageType.Explosion && !forced && !damageTimer.Ready )
			{
				return 0.0f;
			}

			// The timer restarts before the network check, so a hit that is then refused still
			// starts a new throttle window.
			damageTimer.Reset ();

			if ( GameStatus.Instance.IsNetworkGame 
			    && type != DamageType.Network )
			{
				Player player = aggressor as Player;
				
				if ( player == null || player.IsRemoteNetworkPlayer )
				{
					return 0.0f;
				}
			}

			float ret = base.TakeDamage ( damageHitpoints, type, forced, source, aggressor );

			if ( !isAlive )
			{
				OnKilled ();

				// A kill that came from the network is not sent again, so the message does not
				// bounce between peers.
				if ( GameStatus.Instance.IsNetworkGame 
				    && type != DamageType.Network )
				{
					Network.SendCrateDestroyed ( SpawnId );
				}
			}

			return ret;
		}

		protected override void OnActivate ()
		{
			base.OnActivate ();
			ActiveCrates.Add ( this );
			ClipInstance.Play ( DefaultAnim );
		}

		protected override void OnDeactivate ()
		{
			base.OnDeactivate ();
			ActiveCrates.Remove ( this );
		}

		/// <summary>
		/// Forced, Network-typed damage of the current hit points plus float.Epsilon skips both the
		/// throttle and the local-player check.
		/// </summary>
		public void NetworkKill ()
		{
			TakeDamage ( CurrentHP + float.Epsilon, DamageType.Network, true, null, null );
		}
	}
}
