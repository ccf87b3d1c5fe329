// Stand-in for the Gnomic engine's text entities: Text shows its string in the system font at its
// position and tint; TextInput takes typed characters while it has focus and reports Enter and Tab.
using System;
using System.Text;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Gnomic.UI
{
    public class TextSettings : UIEntitySettings
    {
        public string Text { get; set; }
        public string TranslationTag { get; set; }

        public TextSettings()
        {
            EntityClass = typeof(Text).AssemblyQualifiedName;
        }
    }

    public class TextInputSettings : TextSettings
    {
        public string FontName;
        public Vector2 FontScreenHeight;
        public int MaxLength;
        public bool Visible = true;

        public TextInputSettings()
        {
            EntityClass = typeof(TextInput).AssemblyQualifiedName;
        }
    }

    public class Text : UIEntity
    {
        protected StringBuilder builder = new StringBuilder();
        protected bool textDirty = true;
        string text = "";

        public Text()
        {
            base.Settings = new TextSettings();
        }

        public new TextSettings Settings
        {
            get { return base.Settings as TextSettings; }
            set { base.Settings = value; }
        }

        public string TextValue
        {
            get
            {
                if (textDirty)
                {
                    text = builder.ToString();
                    textDirty = false;
                }
                return text;
            }
            set
            {
                builder.Clear().Append(value);
                textDirty = true;
            }
        }

        public int TextLength
        {
            get { return builder.Length; }
        }

        public int DestRectWidth
        {
            get { return DestRect.Width; }
        }

        internal virtual float FontPx
        {
            get
            {
                float h = Settings != null && Settings.Size.Y > 0 ? Settings.Size.Y : 0.03f;
                return Math.Max(8f, h * ScreenSize.Y * Scale.Y);
            }
        }

        internal override Vector2 PixelSize
        {
            get { return CalculatePixelSize(); }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            if (builder.Length == 0 && Settings != null)
            {
                string translated = null;
                if (!string.IsNullOrEmpty(Settings.TranslationTag) && parentScreen.ParentGame != null && parentScreen.ParentGame.Resources != null)
                    translated = parentScreen.ParentGame.Resources.GetString(Settings.TranslationTag);
                TextValue = translated ?? Settings.Text ?? "";
            }
        }

        public void Append(StringBuilder sb)
        {
            builder.Append(sb);
            textDirty = true;
        }

        public void Append(char c)
        {
            builder.Append(c);
            textDirty = true;
        }

        public void Append(string s)
        {
            builder.Append(s);
            textDirty = true;
        }

        public void AppendNumber(int n, int digits = 0)
        {
            builder.Append(digits > 0 ? n.ToString("D" + digits) : n.ToString());
            textDirty = true;
        }

        public void ClearBuilder()
        {
            builder.Clear();
            textDirty = true;
        }

        public Vector2 CalculatePixelSize()
        {
            return StandInDraw.MeasureString(TextValue, FontPx);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Rectangle r = DestRect;
            StandInDraw.DrawString(sb, TextValue, new Vector2(r.X, r.Y), DrawColour, FontPx);
        }
    }

    public class TextInput : Text
    {
        static TextInput focused;

        public TextInput()
        {
            base.Settings = new TextInputSettings();
        }

        public StringBuilder Builder
        {
            get { return builder; }
            set { builder = value; textDirty = true; }
        }

        public float ExtraWidthForDynamicMaxLength { get; set; }
        SpriteFont font;

        public SpriteFont Font
        {
            get { return font ?? StandInDraw.PlaceholderFont(ParentScreen.ParentGame.GraphicsDevice); }
            set { font = value; }
        }
        public Action<bool> OnTabMoveFocus { get; set; }
        public Action<TextInput> OnTextEntered { get; set; }

        // Enter goes to a focused input that handles it, otherwise to the menu.
        internal static bool AnyFocused
        {
            get { return focused != null && focused.IsActivated && focused.OnTextEntered != null; }
        }

        internal override float FontPx
        {
            get
            {
                TextInputSettings s = Settings as TextInputSettings;
                return s != null && s.FontScreenHeight.Y > 0 ? s.FontScreenHeight.Y * ScreenSize.Y : base.FontPx;
            }
        }

        public void Clear()
        {
            ClearBuilder();
        }

        public void SetFocus()
        {
            focused = this;
        }

        public void RemoveFocus()
        {
            if (focused == this)
                focused = null;
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            if (focused != this)
                return;
            TextInputSettings s = Settings as TextInputSettings;
            foreach (char c in Inputs.Input.TypedChars)
                if (s == null || s.MaxLength <= 0 || builder.Length < s.MaxLength)
                    Append(c);
            if (Inputs.Input.KeyJustDown(Keys.Back) && builder.Length > 0)
            {
                builder.Length--;
                textDirty = true;
            }
            if (Inputs.Input.KeyJustDown(Keys.Tab) && OnTabMoveFocus != null)
                OnTabMoveFocus(!Inputs.Input.KeyDown(Keys.LeftShift));
            if (Inputs.Input.KeyJustDown(Keys.Enter) && OnTextEntered != null)
                OnTextEntered(this);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            base.DrawStandIn(sb);
            if (focused == this)
            {
                Rectangle r = DestRect;
                StandInDraw.FillRect(sb, new Rectangle(r.Right + 2, r.Y, 2, (int)FontPx), DrawColour);
            }
        }
    }
}
