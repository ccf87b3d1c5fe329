// Stand-in for the Gnomic engine's UI entity base and its settings. Settings positions and sizes are in
// screen units (screen height = 1, origin at the screen centre, y down); Position is in pixels.
using System;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.UI
{
    public interface IClickable
    {
        Action<IClickable> ClickedAction { get; set; }
        Action<IClickable> MouseDownAction { get; set; }
        Rectangle DestRectForClick { get; }
    }

    public class UIEntitySettings : EntitySettings
    {
        public Vector2 Pivot { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public Vector2 Size { get; set; } = new Vector2(0.2f, 0.03f);
        public Color Tint { get; set; } = Color.White;

        public void SetPositionFromPixelPos(Vector2 pos, int w, int h)
        {
            Position = new Vector2((pos.X - w * 0.5f) / h, (pos.Y - h * 0.5f) / h);
        }

        public void Transform(UIEntitySettings dest, Vector2 scale, Vector2 translate)
        {
            dest.Position = Position * scale + translate;
            dest.Size = Size * scale;
            dest.Pivot = Pivot;
            dest.Rotation = Rotation;
            dest.Scale = Scale;
            dest.Tint = Tint;
        }
    }

    public class UIEntity : Entity
    {
        Color tint = Color.White;
        bool settingsApplied, positionSynced;
        internal UIEntityAnimator animator;

        public UIEntity()
        {
            base.Settings = new UIEntitySettings();
        }

        public Vector2 Position { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public float RotRadians { get; set; }

        public virtual Color Tint
        {
            get { return tint; }
            set { tint = value; }
        }

        public byte Alpha
        {
            get { return Tint.A; }
            set { Color c = Tint; c.A = value; Tint = c; }
        }

        internal UIEntitySettings UISettings
        {
            get { return base.Settings as UIEntitySettings; }
        }

        internal Color DrawColour
        {
            get { return Tint; }
        }

        internal Point ScreenSize
        {
            get
            {
                GnomicGame g = ParentScreen == null ? null : ParentScreen.ParentGame;
                return g != null && g.ScreenHeight > 0 ? new Point(g.ScreenWidth, g.ScreenHeight) : new Point(1280, 720);
            }
        }

        internal Vector2 ToPixels(Vector2 screenCoords)
        {
            Point s = ScreenSize;
            return new Vector2(s.X * 0.5f + screenCoords.X * s.Y, s.Y * 0.5f + screenCoords.Y * s.Y);
        }

        internal virtual Vector2 PixelSize
        {
            get { return UISettings == null ? Vector2.Zero : UISettings.Size * ScreenSize.Y * Scale; }
        }

        public virtual Rectangle DestRect
        {
            get
            {
                Vector2 size = PixelSize;
                Vector2 pivot = UISettings == null ? Vector2.Zero : UISettings.Pivot;
                Vector2 topLeft = Position - pivot * size;
                return new Rectangle((int)topLeft.X, (int)topLeft.Y, (int)Math.Ceiling(size.X), (int)Math.Ceiling(size.Y));
            }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            base.Settings = settings;
            settingsApplied = true;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            if (settingsApplied)
                OnSettingsTransformed();
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            if (!positionSynced)
            {
                positionSynced = true;
                Point s = ScreenSize;
                if (!settingsApplied && UISettings != null)
                    UISettings.SetPositionFromPixelPos(Position, s.X, s.Y);
            }
            if (animator != null)
                animator.Step(dt);
        }

        public void OnSettingsTransformed()
        {
            UIEntitySettings s = UISettings;
            if (s == null)
                return;
            Position = ToPixels(s.Position);
            RotRadians = s.Rotation;
            Scale = s.Scale;
            Tint = s.Tint;
        }

        public void SetPositionFromScreenCoords(Vector2 pos)
        {
            Position = ToPixels(pos);
        }

        public virtual void OnMenuItemSelectionChanged(bool isSelected)
        {
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            StandInDraw.DrawFrame(sb, DestRect, StandInDraw.Fade(DrawColour, 0.5f));
        }
    }
}
