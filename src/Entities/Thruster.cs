/*
 * Drives an entity's exhaust effects: a smoke emitter that is always present, optional fire and
 * distortion emitters, and optional start and loop thrust sounds. The constructor subscribes to
 * the parent's Activated, Deactivated and Killed events, and Initialise must run before any of
 * these fire or before Update, because the smoke emitter is used without a null check. Each Update
 * moves the emitters to JetPos and resets particle positions when the entity flips. It then
 * measures how closely the last applied force points along +Y, and that value decides whether
 * thrust sounds play and which emitters are on and at what rate.
 */
namespace SquareHeroes.Entities
{
	using System;
	using System.Linq;

	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	using Gnomic;
	using Gnomic.Anim;
	using Gnomic.Entities;
	using Gnomic.Util;
	using Gnomic.Levels;
	using Gnomic.Audio;

	/// <summary>
	/// Per-thruster data; a null or empty particle or sound name turns that part off, except
	/// SmokeParticles, which is always used.
	/// </summary>
	public class ThrusterSettings
	{
		public Vector2 EmitOffsetPixels;

		public string SmokeParticles;
		public string FireParticles;
		public string DistortParticles;

		public double SmokePower;
		public double FirePower;
		public double DistortPower;

		public string ThrustSoundStart;
		public string ThrustSoundLoop;
	}

	public class Thruster
	{
		public ThrusterSettings Settings;

		private SquareHeroesEntity parentEntity;

		// Jetpack/contrail emitter.
		private ParticleEmitterEntity emitJetSmoke;

		// Fire emitter.
		private ParticleEmitterEntity emitRocketFire;

		// Distortion emitter.
		private ParticleEmitterEntity emitDistortion;

		// Thrust sounds
		private Cue thrustSound;

		/// <summary>
		/// FlipX as seen at the end of the last Update (or at Initialise), so a change of facing
		/// can be detected.
		/// </summary>
		private bool wasFlipped;

		/// <summary>
		/// Full emission rates; each is replaced in Initialise by the emitter's own rate and used
		/// as the baseline that Update scales down.
		/// </summary>
		private float emitRateJet = 1f;

		private float emitRateFire = 1f;

		private float emitRateDistort = 1f;

		public Vector2 JetPos
		{
			// Maps EmitOffsetPixels through the clip's first absolute transform, negating x when
			// the entity is flipped so the jet stays on the correct side.
			get { return parentEntity.ClipInstance.AbsoluteTransforms[0].TransformPoint(Settings.EmitOffsetPixels, new Vector2(parentEntity.FlipX ? -1 : 1, 1)); }
		}

		public Thruster(SquareHeroesEntity parent, ThrusterSettings settings)
		{
			parentEntity = parent;
			Settings = settings;

			// Deactivate and stop sounds when entity is deactivated.
			parent.Deactivated += parent_Deactivated;
			// Killed only winds the emitters down, whereas Deactivated also stops a playing thrust
			// sound.
			parent.Activated += parent_Activated;
			parent.Killed += parent_Killed;
		}

		void parent_Killed()
		{
			Deactivate();
		}

		void parent_Activated(Entity obj)
		{
			Activate();
		}

		void parent_Deactivated(Entity obj)
		{
			Deactivate();

			// Stop sounds.
			if ((thrustSound != null) && (thrustSound.IsPlaying))
			{
				thrustSound.Stop();
			}
		}

		/// <summary>
		/// Emitters are created here rather than in the constructor because they need the parent's
		/// ParentScreen.
		/// </summary>
		public void Initialise()
		{
			ParticleEmitterSettings smokeSettings = new ParticleEmitterSettings(Settings.SmokeParticles);
			smokeSettings.DrawGroup = (int)ParticleGroup.ContrailSmoke;
			emitJetSmoke = (ParticleEmitterEntity)smokeSettings.CreateEntity();
			emitJetSmoke.Initialize(parentEntity.ParentScreen);
			// The emitter's loaded rate becomes the full-thrust rate.
			emitRateJet = emitJetSmoke.emitter.EmitRate;

			if (!string.IsNullOrEmpty(Settings.FireParticles))
			{
				ParticleEmitterSettings fireSettings = new ParticleEmitterSettings(Settings.FireParticles);
				fireSettings.DrawGroup = (int)ParticleGroup.ExhaustFire;
				emitRocketFire = (ParticleEmitterEntity)fireSettings.CreateEntity();
				emitRocketFire.Initialize(parentEntity.ParentScreen);
				emitRateFire = emitRocketFire.emitter.EmitRate;
			}

			if (!string.IsNullOrEmpty(Settings.DistortParticles))
			{
				PostProcess.DistortionEmitterSettings distortSettings = new PostProcess.DistortionEmitterSettings(Settings.DistortParticles);
				emitDistortion = (ParticleEmitterEntity)distortSettings.CreateEntity();
				emitDistortion.Initialize(parentEntity.ParentScreen);
				emitRateDistort = emitDistortion.emitter.EmitRate;
			}

			wasFlipped = parentEntity.FlipX;
		}

		/// <summary>
		/// Moves emitters to the jet, clears old particles and activates them; only smoke starts
		/// emitting, while fire and distortion stay off until Update sees enough thrust.
		/// </summary>
		private void Activate()
		{
			Vector3 jetPos = new Vector3(JetPos, 0);

			emitJetSmoke.Position = jetPos;
			emitJetSmoke.ResetSystem();
			if (!emitJetSmoke.IsActivated)
			{
				emitJetSmoke.Activate();
			}
			emitJetSmoke.EnableEmitter(true);

			if (emitRocketFire != null)
			{
				emitRocketFire.Position = jetPos;
				emitRocketFire.ResetSystem();
				if (!emitRocketFire.IsActivated)
				{
					emitRocketFire.Activate();
				}
				emitRocketFire.EnableEmitter(false);
			}

			if (emitDistortion != null)
			{
				emitDistortion.Position = jetPos;
				emitDistortion.ResetSystem();
				if (!emitDistortion.IsActivated)
				{
					emitDistortion.Activate();
				}
				emitDistortion.EnableEmitter(false);
			}
		}

		/// <summary>
		/// Lets particles already emitted finish instead of removing them at once.
		/// </summary>
		private void Deactivate()
		{
			if (emitJetSmoke.IsActivated)
			{
				emitJetSmoke.DeactivateWhenCurrentParticlesExpire();
			}

			if ((emitRocketFire != null) && (emitRocketFire.IsActivated))
			{
				emitRocketFire.DeactivateWhenCurrentParticlesExpire();
			}

			if ((emitDistortion != null) && (emitDistortion.IsActivated))
			{
				emitDistortion.DeactivateWhenCurrentParticlesExpire();
			}
		}

		/// <summary>
		/// Order matters: position, flip reset, thrust direction, sound, emission rates, then
		/// wasFlipped is recorded for the next frame.
		/// </summary>
		public void Update(float dt)
		{
			// Update position for growing/shrinking entities.
			Vector3 jetPos = new Vector3(JetPos, 0);
			// Emitters keep their last position while the parent is not activated.
			if (parentEntity.IsActivated)
			{
				emitJetSmoke.Position = jetPos;
				if (emitRocketFire != null)
				{
					emitRocketFire.Position = jetPos;
				}
				if (emitDistortion != null)
				{
					emitDistortion.Position = jetPos;
				}
			}

			// Reset particles on flip to avoid momentary off-screen positions.
			if (wasFlipped != parentEntity.FlipX)
			{
				emitJetSmoke.emitter.ResetPosition(jetPos);
				if (emitRocketFire != null)
				{
					emitRocketFire.emitter.ResetPosition(jetPos);
				}
				if (emitDistortion != null)
				{
					emitDistortion.emitter.ResetPosition(jetPos);
				}
			}

			// Get the direction of the latest applied force.
			float dot = 0;
			Vector2 force = parentEntity.GetLastAppliedForce();
			// Forces with length 0.1 or less leave dot at 0, which counts as no thrust for sound
			// and fire, yet smoke stays on because 0 > -0.1.
			if (force.LengthSquared() > 0.01f)
			{
				// dot is the cosine between the force and +Y, from -1 to 1.
				dot = Vector2.Dot(Vector2.Normalize(force), Vector2.UnitY);
			}
			// Thrust pointing backwards doesn't count as a thrust.
			if (dot < 0.2f)
			{
				// Stop thrust sound if necessary.
				if ((thrustSound != null) && (thrustSound.IsPlaying))
				{
					// Clearing the cue lets the else branch start the sounds again on the next
					// thrust.
					thrustSound.Stop();
					thrustSound = null;
				}
			}
			// Otherwise start thrust and thrust loop if not already playing.
			else if ((thrustSound == null) || (!thrustSound.IsPlaying))
			{
				// Play the thrust sound when thrusting starts. Its cue is kept when there is no loop,
				// so it is not started again while it plays.
				if (!string.IsNullOrEmpty(Settings.ThrustSoundStart))
				{
					thrustSound = parentEntity.ParentScreen.ParentGame.Audio.PlayPseudo3D(Settings.ThrustSoundStart, parentEntity);
				}

				// Start looping sound.
				if (!string.IsNullOrEmpty(Settings.ThrustSoundLoop))
				{
					// When both names are set, the loop cue replaces the start cue in thrustSound,
					// so later checks and stops apply to the loop.
					thrustSound = parentEntity.ParentScreen.ParentGame.Audio.PlayPseudo3D(Settings.ThrustSoundLoop, true, parentEntity);
				}
			}

			// Emit smoke when direction slightly up and fast.
			EnableEmitter(emitJetSmoke, (dot > -0.1f), (dot > 0.8f) ? emitRateJet : emitRateJet * Math.Max(0.2f, (float)Math.Pow(dot + 0.2f, Settings.SmokePower)));

			// Emit fire when direction is up and very fast.
			EnableEmitter(emitRocketFire, (dot > 0.2f), (dot > 0.8f) ? emitRateFire : emitRateFire * Math.Max(0.2f, (float)Math.Pow(dot + 0.2f, Settings.FirePower)));

			// Emit distortion same as fire, scaled by its own power
			EnableEmitter(emitDistortion, (dot > 0.2f), (dot > 0.8f) ? emitRateDistort : emitRateDistort * Math.Max(0.2f, (float)Math.Pow(dot + 0.2f, Settings.DistortPower)));

			// Keep track of flipping direction.
			wasFlipped = parentEntity.FlipX;
		}

		/// <summary>
		/// Skips absent emitters, toggles only when the enabled state changes, and writes the rate
		/// only while enabled.
		/// </summary>
		private void EnableEmitter(ParticleEmitterEntity emitter, bool enable, float emitRate)
		{
			if (emitter != null)
			{
				if (emitter.EmitEnabled != enable)
				{
					emitter.EnableEmitter(enable);
				}
				if (enable)
				{
					emitter.emitter.EmitRate = emitRate;
				}
			}
		}
	}
}
