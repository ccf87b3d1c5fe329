/*
 * A particle emitter whose output feeds the level's post-process distortion instead of the normal
 * scene. While active it is registered with the LevelScreen's PostProcess, and its regular Draw3D
 * draws nothing. ForceDraw renders it on demand.
 */
using Microsoft.Xna.Framework;
using Gnomic.Entities;
using Gnomic.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.PostProcess
{
	public class DistortionEmitterSettings : ParticleEmitterSettings
	{
		public DistortionEmitterSettings()
		{
		    EntityClass = "SquareHeroes.PostProcess.DistortionEmitter, SquareHeroesTypes";
		}

		public DistortionEmitterSettings( string particleFile ) : this()
		{
			ParticleFile = particleFile;
		}
	}

	public class DistortionEmitter
		:
		ParticleEmitterEntity
	{
		public DistortionEmitterSettings Settings;
		LevelScreen level;

		public override void ApplySettings( EntitySettings settings )
		{
			base.ApplySettings( settings );

			Settings = CastSettings<DistortionEmitterSettings>( settings );
		}

		public override void Initialize(Gnomic.GameScreen parentScreen)
		{
			base.Initialize( parentScreen );

			// Activation and deactivation need the parent to be a LevelScreen; otherwise level is
			// null.
			level = parentScreen as LevelScreen;
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			level.PostProcess.AddParticleDistorter( this );
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			level.PostProcess.RemoveParticleDistorter( this );
		}

		public override void Draw3D()
		{
			// turn off the default draw in the level
		}

		public void ForceDraw()
		{
			// Runs the base draw that Draw3D skips, then submits DrawGroup's batch at once.
			base.Draw3D();
			parentScreen.ApplyRenderBatch( DrawGroup );
		}
	}
}
