using System;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Gnomic.Util;

namespace SquareHeroes.Hud
{
    // A Text object that spawns at a location then floats upwards and fades out
    public abstract class FloatingText : Text
    {
        private Vector3 m_spawnPosition;
        private Vector2 m_velocity;
        private Vector2 m_offset;

        /// <summary>
        /// Runs from 1 at spawn down to 0 over LifeSpan seconds.
        /// </summary>
        private float m_lifeNormalized;

        public float LifeSpan; // life span in seconds
        public float VelocityFalloff;

        protected abstract void CreateText();
        protected Vector2 ScreenSpawnPosition { get { return parentScreen.Camera3D.Project(m_spawnPosition).AsVec2(); } }

        public override void Update(float dt)
        {
            base.Update(dt);

            // fall off velocity towards 0.0
            m_velocity *= (1.0f - VelocityFalloff * dt);

            // offset the actual position by the velocity
            m_offset += m_velocity;

            // Recomputed from the projected spawn point every frame so the text follows the
            // camera. The velocity is added once per frame, not scaled by dt.
            Position = m_offset + ScreenSpawnPosition;

            // fade towards nothing in the direction of 0
            m_lifeNormalized -= dt / LifeSpan;

            // Deactivates before alpha is set. The 0.1 power keeps the text nearly opaque, e.g.
            // half its life left still gives about 238.
            if (m_lifeNormalized <= 0.0f)
            {
                Deactivate();
                return;
            }

            // keep the text mostly opaque until near the end of its life
            Alpha = (byte)(255.0 * Math.Pow(m_lifeNormalized, 0.1f));
        }

        public virtual void SpawnAt(Vector2 position,
                                    Vector2 velocity,
                                    Color tint,
                                    float rotation = 0.0f,
                                    byte alpha = 255)
        {
            m_spawnPosition = new Vector3(position, 0.0f);
            CreateText();
            m_lifeNormalized = 1.0f;
            Tint = tint;
            Alpha = alpha;
            RotRadians = rotation;
            m_velocity = velocity;
            m_offset = Vector2.Zero;
            // Set now so the text draws at the spawn point before its first Update.
            Position = parentScreen.Camera3D.Project(m_spawnPosition).AsVec2();
            Activate();
        }
    }
}
