// Stand-in for the Gnomic engine's visual entities (Gnomic.Entities): clip entities, quads, models
// and the capture meter. The art is not available, so each draws as a flat placeholder square at
// its position, projected through the screen's Camera3D, in its tint.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gnomic.Anim;
using Gnomic.Core;
using Gnomic.UI;

namespace Gnomic.Entities
{
    internal static class StandIn3D
    {
        /// <summary>Draws a rectangle of size metres centred on a world point, turned by rotation (radians, counter-clockwise).</summary>
        internal static void DrawQuad(SpriteBatch sb, GameScreen screen, Vector3 centre, Vector2 size, float rotation, Color colour)
        {
            if (screen == null || screen.Camera3D == null)
                return;
            Vector3 p = screen.Camera3D.Project(centre);
            if (p.Z < 0 || p.Z > 1)
                return;
            float pixelsPerMetre = Vector2.Distance(new Vector2(p.X, p.Y), screen.Camera3D.Project(new Vector2(centre.X + 1, centre.Y)));
            sb.Draw(StandInDraw.Pixel(sb.GraphicsDevice), new Vector2(p.X, p.Y), null, colour, -rotation, new Vector2(0.5f),
                size * pixelsPerMetre, SpriteEffects.None, 0);
        }

        internal static Clip LoadClip(GameScreen screen, string clipFile)
        {
            var content = screen.ParentGame == null ? null : screen.ParentGame.Content as ContentTracker;
            if (string.IsNullOrEmpty(clipFile) || content == null)
                return new Clip();
            return content.LoadFromData<Clip>(clipFile);
        }
    }

    public class ClipEntity3DSettings : EntitySettings
    {
        public ClipEntity3DSettings()
        {
            EntityClass = typeof(ClipEntity3D).FullName;
            Scale = Vector2.One;
        }

        public string ClipFile { get; set; }
        public string DefaultAnim { get; set; }
        public bool DefaultAnimLooping { get; set; }
        /// <summary>Degrees.</summary>
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; }
    }

    /// <summary>Entity that plays a skeletal clip in the 3D scene; Position is in world metres on the play plane.</summary>
    public class ClipEntity3D : Entity
    {
        public const float PIXELS_PER_METER = 64f;

        ClipEntity3DSettings clipSettings;

        public ClipEntity3D()
        {
            Scale = Vector2.One;
            Tint = Color.White;
        }

        public ClipInstance ClipInstance { get; set; }
        public Vector2 Position { get; set; }
        public float PositionZ { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; }
        public Color Tint { get; set; }
        public float[] JointOffsetsZ { get; set; }

        public Vector3 Position3D
        {
            get { return new Vector3(Position, PositionZ); }
            set
            {
                Position = new Vector2(value.X, value.Y);
                PositionZ = value.Z;
            }
        }

        public bool FlipX
        {
            get { return ClipInstance != null && ClipInstance.FlipX; }
            set
            {
                if (ClipInstance != null)
                    ClipInstance.FlipX = value;
            }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            clipSettings = settings as ClipEntity3DSettings;
            Position = settings.Position;
            if (clipSettings != null)
            {
                Rotation = MathHelper.ToRadians(clipSettings.Rotation);
                Scale = clipSettings.Scale;
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            LoadClipInstance();
            ClipInstance.Owner = this;
            ClipInstance.ComputeAbsoluteTransforms();
        }

        protected virtual void LoadClipInstance()
        {
            ClipInstance = new ClipInstance(StandIn3D.LoadClip(parentScreen, clipSettings == null ? null : clipSettings.ClipFile));
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            if (clipSettings != null && !string.IsNullOrEmpty(clipSettings.DefaultAnim))
                ClipInstance.Play(clipSettings.DefaultAnim, clipSettings.DefaultAnimLooping);
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            ClipInstance.Owner = this;
            // A subclass that advances the clip itself each frame is not advanced a second time.
            if (ClipInstance.AdvancedExternally)
                ClipInstance.AdvancedExternally = false;
            else
                ClipInstance.Advance(dt);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Vector2 size = new Vector2(MathHelper.Clamp(Math.Abs(Scale.X), 0.2f, 3f), MathHelper.Clamp(Math.Abs(Scale.Y), 0.2f, 3f));
            StandIn3D.DrawQuad(sb, parentScreen, Position3D, size, Rotation, new Color(Tint.ToVector4() * ClipColour().ToVector4()));
        }

        /// <summary>The first colour the game gave the clip's first animation (e.g. a player's colour), else white.</summary>
        Color ClipColour()
        {
            if (ClipInstance != null && ClipInstance.Clip.AnimSet.Anims.Count > 0)
                foreach (JointAnim j in ClipInstance.Clip.AnimSet.Anims[0].JointAnims)
                {
                    var colour = j as JointAnimColour;
                    if (colour != null && colour.Frames != null && colour.Frames.Length > 0)
                        return new Color(colour.Frames[0].R, colour.Frames[0].G, colour.Frames[0].B, colour.Frames[0].A);
                }
            return Color.White;
        }
    }

    /// <summary>Ring shown over a parent entity while something is captured; follows the parent.</summary>
    public class CircleProgressMeter : ClipEntity3D
    {
        readonly Entity parent;

        public CircleProgressMeter()
        {
        }

        public CircleProgressMeter(Entity parent)
        {
            this.parent = parent;
        }

        public override void Update(float dt)
        {
            var clip = parent as ClipEntity3D;
            if (clip != null)
                Position3D = clip.Position3D + new Vector3(0, 1.5f, 0);
            base.Update(dt);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            float progress = ClipInstance.CurrentAnim.DurationInSeconds > 0 ? ClipInstance.CurrentAnim.Time / ClipInstance.CurrentAnim.DurationInSeconds : 0;
            StandIn3D.DrawQuad(sb, parentScreen, Position3D, new Vector2(0.8f * progress, 0.2f), 0, Tint);
        }
    }

    public class ClipEntitySettings : EntitySettings
    {
        public ClipEntitySettings()
        {
            EntityClass = typeof(ClipEntity).FullName;
        }

        public string ClipFile { get; set; }
    }

    /// <summary>Entity that plays a clip on the 2D overlay; Position is in screen pixels.</summary>
    public class ClipEntity : Entity
    {
        public ClipEntity()
        {
            Scale = Vector2.One;
        }

        public new ClipEntitySettings Settings { get; set; }
        public ClipInstance ClipInstance { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 Scale { get; set; }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = settings as ClipEntitySettings;
            Position = settings.Position;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            ClipInstance = new ClipInstance(StandIn3D.LoadClip(parentScreen, Settings == null ? null : Settings.ClipFile));
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            ClipInstance.Advance(dt);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            StandInDraw.FillRect(sb, new Rectangle((int)Position.X - 24, (int)Position.Y - 24, 48, 48), Color.White * 0.5f);
        }
    }

    /// <summary>Flat textured quad in the 3D scene spanning BasisX by BasisY, scaled by Scale (metres).</summary>
    public class QuadEntity3D : Entity
    {
        public QuadEntity3D()
        {
            Scale = Vector2.One;
            BasisX = Vector3.UnitX;
            BasisY = Vector3.UnitY;
            Color = Color.White;
        }

        public Vector2 Position { get; set; }
        public Vector2 Scale { get; set; }
        public Vector3 BasisX { get; set; }
        public Vector3 BasisY { get; set; }
        public Color Color { get; set; }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Position = settings.Position;
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            Vector2 axis = new Vector2(BasisX.X, BasisX.Y);
            float rotation = axis.LengthSquared() > 1e-4f ? (float)Math.Atan2(axis.Y, axis.X) : 0;
            StandIn3D.DrawQuad(sb, parentScreen, new Vector3(Position, 0), new Vector2(Math.Abs(Scale.X), Math.Abs(Scale.Y)), rotation, Color);
        }
    }

    /// <summary>3D model in the scene (its art is not available).</summary>
    public class ModelEntity : Entity
    {
        public Vector3 Position { get; set; }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Position = new Vector3(settings.Position, 0);
        }

        internal override void DrawStandIn(SpriteBatch sb)
        {
            StandIn3D.DrawQuad(sb, parentScreen, Position, Vector2.One, 0, Color.Gray);
        }
    }
}
