/*
 * Makes a skull stand in for a player through the player's death animation. SetPlayer must run
 * before activation, since OnActivate and Update both read the player and its death-animation
 * length. While hidden, the player's Skull copies the player's position, velocity and rotation.
 * Near the end of the animation the skull appears and gains physics, and the player is then moved
 * to it.
 */
using Gnomic;
using Microsoft.Xna.Framework;
using Gnomic.Entities;
using SquareHeroes.Profile;

namespace SquareHeroes.Entities
{
	public class SkullSettings : SquareHeroesEntitySettings
	{
		public SkullSettings()
		{
			EntityClass = "SquareHeroes.Entities.Skull, SquareHeroesTypes";
		}
	}

	public class Skull
		:
		SquareHeroesEntity
	{
		Player player;
		float deathAnimDuration;

		float ellapsedSinceActivated;

		public void SetPlayer( Player player )
		{
			this.player = player;
			deathAnimDuration = player.DeathAnimDuration;
		}

		public override void Initialize( GameScreen parentScreen )
		{
			base.Initialize( parentScreen );
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			ellapsedSinceActivated = 0f;
			IsVisible = false;
			body.Enabled = false;

			player.Skull.SetPosition( player.Position );
		}

		public override void Update( float dt )
		{
			base.Update( dt );

			ellapsedSinceActivated += dt;
			// With a 2.0 s death animation, the skull becomes visible with its body enabled from
			// 1.3 s. From 2.0 s on, every update moves the player to the skull's position.
			if( ellapsedSinceActivated >= deathAnimDuration - 0.7f )
			{
				body.Enabled = true;
				IsVisible = true;
				if( ellapsedSinceActivated >= deathAnimDuration )
				{
					player.Position = Position;
					return;
				}
			}
			else
			{
				player.Skull.SetPosition( player.Position );
				player.Skull.SetVelocity( player.GetVelocity() );
				player.Skull.SetRotation( player.Rotation );
			}
		}
	}
}
