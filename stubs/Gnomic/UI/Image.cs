// Stand-in for the Gnomic engine's image-like UI entities (Image, ImageButton, ValueBarImage, UIClip,
// UIGroup): there is no art, so each draws a blank placeholder rectangle in its tint.
using System;
using Gnomic.Anim;
using Gnomic.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.UI
{
    public class ImageSettings : UIEntitySettings
    {
        public ImageSettings()
        {
            EntityClass = typeof(Image).AssemblyQualifiedName;
        }
    }

    public class UIClipSettings : UIEntitySettings
    {
        public string ClipFile { get; set; }
        public bool FlipY { get; set; }

        public UIClipSettings()
        {
            EntityClass = typeof(UIClip).AssemblyQualifiedName;
        }
    }

    public class Image : UIEntity
    {
        public Image()
        {
            base.Settings = new ImageSettings();
        }

        public new ImageSettings Settings
        {
            get { return base.Settings as ImageSettings; }
            set { base.Settings = value; }
        }

        public Texture2D Texture { get; set; }
        public Rectangle? SourceRect { get; set; }

        public Vector2 DefaultSettingsScale
        {
            get { return UISettings == null ? Vector2.One : UISettings.Scale; }
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Rectangle r = DestRect;
            StandInDraw.FillRect(sb, r, StandInDraw.Fade(DrawColour, 0.25f));
            StandInDraw.DrawFrame(sb, r, StandInDraw.Fade(DrawColour, 0.6f));
        }
    }

    public class ImageButton : Image, IClickable
    {
        public Action<IClickable> ClickedAction { get; set; }
        public Action<IClickable> MouseDownAction { get; set; }

        public Rectangle DestRectForClick
        {
            get { return DestRect; }
        }
    }

    public class ValueBarImage : Image
    {
        float showTime, flickerTime;

        public static float HiddenOpacity { get; set; } = 1f;
        public float Amount { get; set; } = 1f;
        public float ZoomFactor { get; set; } = 1f;

        public Vector2 ZoomedSize
        {
            get { return PixelSize * ZoomFactor; }
        }

        public void SetAmount(float max, float current)
        {
            Amount = max > 0 ? MathHelper.Clamp(current / max, 0, 1) : 0;
        }

        public void ForceShow()
        {
            showTime = 2f;
        }

        public void ForceShowAndFlicker(float t = 1)
        {
            showTime = Math.Max(2f, t);
            flickerTime = t;
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            showTime = Math.Max(0, showTime - dt);
            flickerTime = Math.Max(0, flickerTime - dt);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            if (flickerTime > 0 && (int)(flickerTime * 10) % 2 == 0)
                return;
            float opacity = showTime > 0 ? 1f : HiddenOpacity;
            Vector2 size = ZoomedSize;
            Rectangle r = new Rectangle((int)Position.X, (int)Position.Y, (int)size.X, Math.Max(2, (int)size.Y));
            StandInDraw.FillRect(sb, r, StandInDraw.Fade(Color.Black, 0.5f * opacity));
            StandInDraw.FillRect(sb, new Rectangle(r.X, r.Y, (int)(r.Width * Amount), r.Height), StandInDraw.Fade(DrawColour, opacity));
        }
    }

    public class UIClip : UIEntity
    {
        public UIClip()
        {
            base.Settings = new UIClipSettings();
        }

        public new UIClipSettings Settings
        {
            get { return base.Settings as UIClipSettings; }
            set { base.Settings = value; }
        }

        public ClipInstance ClipInstance { get; set; }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            LoadClipInstance();
        }

        protected virtual void LoadClipInstance()
        {
            ContentTracker ct = parentScreen.ParentGame.Content as ContentTracker;
            if (ct == null || Settings == null)
                return;
            // A clip entity without a clip file (a placeholder) plays a placeholder clip.
            Clip clip = string.IsNullOrEmpty(Settings.ClipFile) ? new Clip() : ct.LoadFromData<Clip>(Settings.ClipFile);
            clip.Init(parentScreen.ParentGame.Content, System.IO.Path.GetDirectoryName(Settings.ClipFile));
            ClipInstance = new ClipInstance(clip);
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            if (ClipInstance != null)
                ClipInstance.Update(dt);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Rectangle r = DestRect;
            StandInDraw.FillRect(sb, r, StandInDraw.Fade(DrawColour, 0.25f));
            StandInDraw.DrawFrame(sb, r, StandInDraw.Fade(DrawColour, 0.6f));
        }
    }

    public class UIGroup : UIEntity
    {
    }
}
