/*
 * A gib entity that drags an optional particle trail. The trail child is found once in Initialize,
 * started at the gib's position on activation and moved with it on each update. On deactivation it
 * is left to fade out. IsAvailable reports the gib as free only once both it and its trail are
 * inactive.
 */
using Gnomic;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Inputs;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace SquareHeroes.Entities
    {
    public class Gib : SquareHeroesEntity
        {
        ParticleEmitterEntity TrailParticles;
        /// <summary>
        /// Stays false after the gib deactivates for as long as its trail is still showing its last
        /// particles.
        /// </summary>
        public bool IsAvailable { get { return !IsActivated && (TrailParticles == null || !TrailParticles.IsActivated); } }

        public override void Initialize (GameScreen parentScreen)
            {
            base.Initialize (parentScreen);

            TrailParticles = base.GetChildByType<ParticleEmitterEntity> (false);
            }

        protected override void OnActivate ()
            {
            base.OnActivate ();
            if (TrailParticles != null)
                {
                // Position is 2D, so the trail gets z = 0. It is placed before Activate so its
                // first particles start at the gib.
                TrailParticles.Position = new Vector3 (Position, 0);
                TrailParticles.Activate ();
                }
            }

        protected override void OnDeactivate ()
            {
            base.OnDeactivate ();

            if (TrailParticles != null)
                {
                // Lets the existing particles finish rather than cutting the trail off.
                // IsAvailable waits for this to complete.
                TrailParticles.DeactivateWhenCurrentParticlesExpire ();
                }
            }

        public override void Update (float dt)
            {
            base.Update (dt);

            if (TrailParticles != null)
                {
                TrailParticles.Position = new Vector3 (Position, 0);
                }
            }
        }
    }
