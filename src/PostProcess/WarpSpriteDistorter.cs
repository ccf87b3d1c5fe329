/*
 * Animates one sprite anchored at a world position and drawn in screen space. Update counts down
 * the lifetime and then calls the UpdateState delegate, usually one of the static curve methods.
 * Each curve derives Scale, Color or Rotation from the elapsed fraction and re-projects WorldPos
 * through the screen's 3D camera. Draw then scales the sprite by camera depth.
 */
using System;

using SquareHeroes;

namespace SquareHeroes.PostProcess
{
    public class WarpSpriteDistorter
    {
        public bool IsActive;
        /// <summary>
        /// Life is the total duration and LifeLeft counts down from it. A Life of zero or less
        /// means no countdown.
        /// </summary>
        public float Life;
        public float LifeLeft;
        public Microsoft.Xna.Framework.Color Color = Microsoft.Xna.Framework.Color.White;

        public LevelScreen Screen;

        public Microsoft.Xna.Framework.Vector2 WorldPos;
        public Microsoft.Xna.Framework.Vector2 ScreenPos;
        public Microsoft.Xna.Framework.Vector2 TargetScale;
        public Microsoft.Xna.Framework.Vector2 Scale;
        public Microsoft.Xna.Framework.Vector2 Offset;

        public Microsoft.Xna.Framework.Graphics.Texture2D Texture;

        public float Rotation;

        /// <summary>
        /// This is called on every Update with no null check, so it must be assigned before the
        /// first Update.
        /// </summary>
        public Action<WarpSpriteDistorter> UpdateState;

        public WarpSpriteDistorter(LevelScreen screen)
        {
            Screen = screen;
        }

        public void Update(float dt)
        {
            // With Life at zero or below, LifeLeft never changes and IsActive is never cleared
            // here.
            if (Life > 0.0f)
            {
                LifeLeft -= dt;
                if (LifeLeft <= 0.0f)
                {
                    LifeLeft = 0.0f;
                    IsActive = false;
                }
            }
            
            // This still runs on the tick that deactivates the sprite, so the curve applies its
            // final state at LifeLeft 0.
            UpdateState(this);
        }
        public static void ScaleInOut(WarpSpriteDistorter wsd)
        {
            // t rises from 0 to 2 over the lifetime. With Life 2 and LifeLeft 0.5, t is 1.5, is
            // mirrored to 0.5, and 0.5^0.3 gives about 0.81, so shrinking lags behind growing.
            float t = 2.0f * (1.0f - (wsd.LifeLeft / wsd.Life));
            if (t > 1.0f)
            {
                t = 2.0f - t;
                t = (float)Math.Pow(t, 0.3);
            }

            wsd.Scale = Microsoft.Xna.Framework.Vector2.Lerp(Microsoft.Xna.Framework.Vector2.Zero, wsd.TargetScale, t);
            wsd.ScreenPos = wsd.Screen.Camera3D.Project(wsd.WorldPos);
        }

        public static void ScaleOutAndFade(WarpSpriteDistorter wsd)
        {
            float t = 1.0f - (wsd.LifeLeft / wsd.Life);
            // fade is sqrt(1 - t), so at t = 0.75 alpha is 0.5.
            float fade = (float)Math.Pow(1.0f - t, 0.5);
            wsd.Scale = Microsoft.Xna.Framework.Vector2.Lerp(Microsoft.Xna.Framework.Vector2.Zero, wsd.TargetScale, t);
            wsd.Color = new Microsoft.Xna.Framework.Color(1.0f, 1.0f, 1.0f, fade);
            wsd.ScreenPos = wsd.Screen.Camera3D.Project(wsd.WorldPos);
        }

        public static void WinkInRotateWinkOut(WarpSpriteDistorter wsd)
        {
            float t;
            // Scale ramps up over the first second and down over the last second, and holds full
            // in between.
            if ((wsd.Life - wsd.LifeLeft) <= 1.0f)
            {
                t = (wsd.Life - wsd.LifeLeft);
            }
            else if (wsd.LifeLeft <= 1.0f)
            {
                t = wsd.LifeLeft;
            }
            else
            {
                t = 1.0f;
            }
            wsd.Scale = Microsoft.Xna.Framework.Vector2.Lerp(Microsoft.Xna.Framework.Vector2.Zero, wsd.TargetScale, t);
            // Rotation is in radians and unwinds to 0 as LifeLeft reaches 0.
            wsd.Rotation = wsd.LifeLeft * 6.0f;
            wsd.ScreenPos = wsd.Screen.Camera3D.Project(wsd.WorldPos);
        }

        public void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            // Doubling the camera's Z halves the drawn scale.
            float depthScalar = Screen.LevelController.Settings.ScreenDepthMin / Screen.Camera3D.Position.Z;
            spriteBatch.Draw(Texture, ScreenPos, null, Color, Rotation, Offset, Scale * depthScalar, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0.0f);
        }
    }
}
