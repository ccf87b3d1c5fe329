// Stand-in for the Gnomic engine's diagnostics (Gnomic.Diagnostics): the editor interfaces the
// game implements, a line renderer, and the overlay screen that asks a level's entities to draw
// their diagnostics.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.Diagnostics
{
    public interface IEditablePolygon
    {
        List<Vector2> EditableVerts { get; set; }
        bool IsEditablePolygon { get; }
    }

    public interface IEditableTransform2D
    {
        Vector2 Position { get; set; }
        float Rotation { get; set; }
        Vector2 Scale { get; set; }
    }

    public interface IDiagnosticsProvider
    {
        void DrawDiag(Color drawColor);
    }

    /// <summary>Draws coloured world-space lines on the device the diagnostics screen provides.</summary>
    public static class VectorRenderer
    {
        static BasicEffect effect;
        static Matrix viewProj = Matrix.Identity;

        internal static GraphicsDevice Device;

        public static void SetViewProjMatrix(Matrix m)
        {
            viewProj = m;
        }

        /// <summary>count segments from pairs of vertices.</summary>
        public static void DrawLineSegments(VertexPositionColor[] verts, int count)
        {
            Draw(PrimitiveType.LineList, verts, count);
        }

        /// <summary>A line through the first count vertices, back to the first when closed.</summary>
        public static void DrawLinePath(VertexPositionColor[] verts, int count, bool closed)
        {
            if (closed && count > 2)
            {
                var loop = new VertexPositionColor[count + 1];
                System.Array.Copy(verts, loop, count);
                loop[count] = verts[0];
                verts = loop;
                count++;
            }
            Draw(PrimitiveType.LineStrip, verts, count - 1);
        }

        static void Draw(PrimitiveType type, VertexPositionColor[] verts, int primitives)
        {
            if (Device == null || primitives <= 0)
                return;
            if (effect == null || effect.GraphicsDevice != Device)
                effect = new BasicEffect(Device) { VertexColorEnabled = true };
            effect.World = viewProj;
            effect.View = Matrix.Identity;
            effect.Projection = Matrix.Identity;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                Device.DrawUserPrimitives(type, verts, 0, primitives);
            }
        }
    }

    /// <summary>Overlay screen drawing the diagnostics of the active entities of Screen.</summary>
    public class DiagnosticsScreen : GameScreen
    {
        public DiagnosticsScreen()
        {
        }

        public DiagnosticsScreen(GameScreen screen, SpriteFont font, Effect vectorEffect)
        {
            Screen = screen;
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;
        }

        public GameScreen Screen { get; set; }

        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);
            if (Screen == null)
                return;
            VectorRenderer.Device = ParentGame.GraphicsDevice;
            foreach (var entity in Screen.ActiveEntities.ToArray())
            {
                var provider = entity as IDiagnosticsProvider;
                if (provider != null)
                    provider.DrawDiag(Color.White);
            }
        }
    }
}
