// Stand-in drawing helper for the Gnomic engine's UI: a white pixel for rectangles and a system font
// (DejaVu Sans through FontStashSharp) for text, shared by every stand-in that draws.
using System.Collections.Generic;
using System.IO;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.UI
{
    internal static class StandInDraw
    {
        const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        static Texture2D pixel;
        static SpriteFont placeholderFont;
        static FontSystem fonts;
        static bool fontTried;

        public static Texture2D Pixel(GraphicsDevice gd)
        {
            if (pixel == null || pixel.IsDisposed || pixel.GraphicsDevice != gd)
            {
                pixel = new Texture2D(gd, 1, 1);
                pixel.SetData(new[] { Color.White });
            }
            return pixel;
        }

        // A measurable SpriteFont for code that asks for one (glyphs are blank, 11 x 22 px).
        internal static SpriteFont PlaceholderFont(GraphicsDevice gd)
        {
            if (placeholderFont == null)
            {
                var bounds = new List<Rectangle>();
                var crop = new List<Rectangle>();
                var chars = new List<char>();
                var kerning = new List<Vector3>();
                for (char c = ' '; c <= '~'; c++)
                {
                    bounds.Add(new Rectangle(0, 0, 1, 1));
                    crop.Add(new Rectangle(0, 0, 11, 22));
                    chars.Add(c);
                    kerning.Add(new Vector3(0, 11, 0));
                }
                placeholderFont = new SpriteFont(Pixel(gd), bounds, crop, chars, 22, 0, kerning, '?');
            }
            return placeholderFont;
        }

        public static void FillRect(SpriteBatch sb, Rectangle r, Color c)
        {
            sb.Draw(Pixel(sb.GraphicsDevice), r, c);
        }

        // Screens draw with non-premultiplied blending, so fading lowers alpha only.
        internal static Color Fade(Color c, float f)
        {
            return new Color(c.R, c.G, c.B, (byte)(c.A * MathHelper.Clamp(f, 0, 1)));
        }

        internal static void DrawFrame(SpriteBatch sb, Rectangle r, Color c)
        {
            FillRect(sb, new Rectangle(r.X, r.Y, r.Width, 2), c);
            FillRect(sb, new Rectangle(r.X, r.Bottom - 2, r.Width, 2), c);
            FillRect(sb, new Rectangle(r.X, r.Y, 2, r.Height), c);
            FillRect(sb, new Rectangle(r.Right - 2, r.Y, 2, r.Height), c);
        }

        static SpriteFontBase Font(float sizePx)
        {
            if (!fontTried)
            {
                fontTried = true;
                if (File.Exists(FontPath))
                {
                    fonts = new FontSystem(new FontSystemSettings { PremultiplyAlpha = false });
                    fonts.AddFont(File.ReadAllBytes(FontPath));
                }
            }
            return fonts == null ? null : fonts.GetFont(MathHelper.Clamp(sizePx, 6, 200));
        }

        public static void DrawString(SpriteBatch sb, string text, Vector2 pos, Color c, float sizePx = 22)
        {
            SpriteFontBase font = Font(sizePx);
            if (font != null && !string.IsNullOrEmpty(text))
                font.DrawText(sb, text, pos, c);
        }

        public static Vector2 MeasureString(string text, float sizePx = 22)
        {
            SpriteFontBase font = Font(sizePx);
            if (font == null || string.IsNullOrEmpty(text))
                return new Vector2(0, sizePx);
            return font.MeasureString(text);
        }
    }
}
