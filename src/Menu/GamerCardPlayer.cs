/*
 * Shows an animated player portrait in menus, recoloured and posed from a PlayerProfile. Setting
 * CurrentProfile replays the base, hat, melee-weapon and face animations. Callers then steer the
 * eyes and gun arm. Update eases the eyes toward their target and returns the face to its smirk
 * once faceDefaultTimer runs out. Draw2D can limit drawing to ClippingRect through a scissor
 * rasterizer state.
 */
using System;
using System.IO;
using Gnomic.Anim;
using Gnomic.Core;
using Gnomic.Graphics;
using Gnomic.IO;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Profile;

namespace SquareHeroes.Menu
{
	public class GamerCardPlayer : UIClip
	{
		const string FACE_DEFAULT_ANIM = "mouth_smirk";
		const string FACE_SMILE_ANIM = "mouth_smile";
		const string FACE_LOOK_ANIM = "mouth_default";
		
		int gunArmJointId;
		int eye0JointId;
		int eye1JointId;
		SimpleTimer faceDefaultTimer = new SimpleTimer( 2 );
		/// <summary>
		/// SetEyeRotationTarget ignores requests until this timer, which RefreshClip resets, is
		/// ready again.
		/// </summary>
		SimpleTimer animDelayTimer = new SimpleTimer(0.5f);
		float eyeRotationTarget;
		float eyeRotation;

		RasterizerState defaultRasterizerState;
		RasterizerState clippingRasterizerState;
		PlayerProfile currentProfile;

		public PlayerProfile CurrentProfile
		{
			get { return currentProfile; }
			set { 
				currentProfile = value; 
				// RefreshClip uses ClipInstance and the cached joint ids, so a non-null profile
				// can only be set after LoadClipInstance has run.
				if( currentProfile == null )
				{
					Clear();
				}
				else
				{
					RefreshClip();
				}
			}
		}

		public Rectangle? ClippingRect { get; set; }

		public override void Initialize( Gnomic.GameScreen parentScreen )
		{
			base.Initialize( parentScreen );

			clippingRasterizerState = new RasterizerState();
			clippingRasterizerState.ScissorTestEnable = true;
		}

		protected override void LoadClipInstance()
		{
			Settings.ClipFile = FileUtils.GetCurrentPlatformPath( Settings.ClipFile );
			var ct = parentScreen.ParentGame.Content as ContentTracker;
			var clip = ct.LoadFromData<Clip>( Settings.ClipFile );
			clip.Init( parentScreen.ParentGame.Content, Path.GetDirectoryName( Settings.ClipFile ) );
			ClipInstance = new ClipInstance( clip );

			Entities.Player.InitPlayerJointColours( ClipInstance.Clip, Color.White );

			// These joint ids are cached once and indexed into JointStates by SetGunArmRotation
			// and UpdateEyeRotation.
			gunArmJointId = ClipInstance.FindJointId( "player.armBack.0" );
			eye0JointId = ClipInstance.FindJointId( "player.eye.0" );
			eye1JointId = ClipInstance.FindJointId( "player.eye.1" );
		}

		public void SetFromPlayerProfile( PlayerProfile profile )
		{
			CurrentProfile = profile;
			Refresh();
		}

		public void SetGunArmRotation( float gunRotRadians )
		{
			ClipInstance.JointStates[gunArmJointId].Transform.Rot = gunRotRadians;
		}

		public void SetEyeRotationTarget( float rotRadians )
		{
			if( animDelayTimer.Ready )
			{
				eyeRotationTarget = rotRadians;

				// The look animation starts only if the face has already gone back to default.
				// Resetting the timer then holds the look for another full period.
				if( faceDefaultTimer.Ready )
				{
					ClipInstance.Play( FACE_LOOK_ANIM );
					ClipInstance.Update( 0 );
				}

				faceDefaultTimer.Reset();
			}
		}

		public void SetEyeRotation( float rotRadians )
		{
			eyeRotation = rotRadians;
			eyeRotationTarget = rotRadians;
			UpdateEyeRotation();
		}

		void UpdateEyeRotation()
		{
			ClipInstance.JointStates[eye0JointId].Transform.Rot = eyeRotation;
			ClipInstance.JointStates[eye1JointId].Transform.Rot = eyeRotation;
		}
		
		
		public void Clear()
		{
		}

		internal void Refresh()
		{
			if( CurrentProfile != null )
			{
				RefreshClip();
			}
			else
			{
				Clear();
			}
		}

		public void RefreshClip()
		{
			Entities.Player.SetRigJointColours( ClipInstance.Clip, CurrentProfile.Colour );
			
			// Each Play is followed by Update(0) so its pose takes effect at once. The base
			// animation comes first, then the hat, melee weapon and face.
			ClipInstance.Play( ClipInstance.Clip.AnimSet.Anims[0] );
			ClipInstance.Update( 0 );

			ClipInstance.Play( CurrentProfile.HatAnim );
			ClipInstance.Update( 0 );

			ClipInstance.Play( CurrentProfile.MeleeWeaponAnim );
			ClipInstance.Update( 0 );
			
			ClipInstance.Play( FACE_DEFAULT_ANIM );
			ClipInstance.Update( 0 );

			// Marking the timer ready records that the smirk is showing, so the next look request
			// plays the look animation.
			faceDefaultTimer.Ready = true;

			SetGunArmRotation( MathHelper.ToRadians( 20f ) );
			ClipInstance.Update( 0 );

			ClipInstance.ComputeAbsoluteTransforms();
			animDelayTimer.Reset();
		}

		public override void Update(float dt)
		{
			base.Update( dt );

			float delta = (eyeRotationTarget - eyeRotation);
			const float MIN_DELTA = 0.01f;
			if( Math.Abs( delta ) > MIN_DELTA )
			{
				if( delta > MathHelper.Pi )
				{
					delta -= MathHelper.Pi;
				}
				
				const float SPEED = 10.0f;
				const float MIN_SPEED = 3.0f;
				// The speed is 10 × |delta| clamped to 3..10 per unit of dt. A delta of 0.2 moves
				// at 3, 0.5 at 5 and 2.0 at 10. Movement stops within 0.01 of the target.
				float eyeSpeed = MathHelper.Clamp( Math.Abs( delta ) * SPEED, MIN_SPEED, SPEED );

				eyeRotation += Math.Sign( delta ) * eyeSpeed * dt;
				UpdateEyeRotation();
			}

			// The smirk is replayed once, at the update where the running timer reports it has
			// finished.
			if( !faceDefaultTimer.Ready && faceDefaultTimer.Update( dt ) )
			{
				ClipInstance.Play( FACE_DEFAULT_ANIM );
				ClipInstance.Update( 0 );
			}

			if( !animDelayTimer.Ready )
				animDelayTimer.Update( dt );
		}

		public override void Draw2D( SpriteBatch spriteBatch )
		{
			// Without a ClippingRect the card is drawn unclipped.
			if( ClippingRect != null )
			{
				// The rectangle is trimmed to the screen, and an empty overlap falls through to
				// unclipped drawing.
				Rectangle r = Rectangle.Intersect(ClippingRect.Value, new Rectangle(0, 0, parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight));
				if( r.Width > 0 && r.Height > 0 )
				{
					spriteBatch.End();
					// The batch is restarted so the scissor applies only to this card. Afterwards
					// it is reopened as Deferred with NonPremultiplied blending for the drawing
					// that follows.
					spriteBatch.Begin( SpriteSortMode.Immediate, BlendState.NonPremultiplied );

					var device = parentScreen.ParentGame.GraphicsDevice;
					defaultRasterizerState = device.RasterizerState;
					device.RasterizerState = clippingRasterizerState;
					try
					{
						// An ArgumentException here is logged, and the card is still drawn.
						device.ScissorRectangle = r;
					}
					catch( ArgumentException exc )
					{
						Logger.Log( LogCategory.Display, "ArgumentException", "GamerCardPlayer.Draw2D: set_ScissorRectangle - " + exc.Message );
					}
					

					base.Draw2D( spriteBatch );
		
					spriteBatch.End();
					device.RasterizerState = defaultRasterizerState;
					spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.NonPremultiplied );
					return;
				}
			}

			base.Draw2D( spriteBatch );
		}

		internal void PlayAnim( string animName )
		{
			ClipInstance.Play( animName );
			ClipInstance.Update( 0.0f );
			// Resetting the timer makes Update switch back to the smirk after a full period.
			faceDefaultTimer.Reset();
		}

		internal void Smile()
		{
			ClipInstance.Play( FACE_SMILE_ANIM );
			ClipInstance.Update( 0.0f );
		}

		internal void SwingMelee()
		{
			ClipInstance.Play( "melee" );
			ClipInstance.Update( 0.0f );
		}
	}
}
