// Stand-in for the Gnomic engine's UI animator: moves and scales a UI entity between its original
// settings and a target (absolute or relative screen position, scale) over a duration.
using System;
using Microsoft.Xna.Framework;

namespace Gnomic.UI
{
    public class UIEntityAnimator
    {
        readonly UIEntity entity;
        readonly Vector2 position, scale;
        readonly float duration;
        readonly bool relative, smooth;
        float time;
        bool animateOut;

        public UIEntityAnimator(UIEntity entity, Vector2 position, Vector2 scale, float duration, bool relative, bool smooth = false)
        {
            this.entity = entity;
            this.position = position;
            this.scale = scale;
            this.duration = duration;
            this.relative = relative;
            this.smooth = smooth;
            SettingsOriginal = new UIEntitySettings();
            if (entity.UISettings != null)
                entity.UISettings.Transform(SettingsOriginal, Vector2.One, Vector2.Zero);
        }

        public bool IsActivated { get; set; }
        public Action<UIEntityAnimator> OnAnimComplete { get; set; }
        public UIEntitySettings SettingsOriginal { get; set; }

        public void StartAnimation(bool animateOut = false)
        {
            this.animateOut = animateOut;
            time = 0;
            IsActivated = true;
            entity.animator = this;
            Apply(0);
        }

        public void Deactivate()
        {
            IsActivated = false;
            if (entity.animator == this)
                entity.animator = null;
        }

        void Apply(float t)
        {
            UIEntitySettings s = entity.UISettings;
            if (s == null)
                return;
            if (smooth)
                t = t * t * (3 - 2 * t);
            float p = animateOut ? t : 1 - t;
            Vector2 target = relative ? SettingsOriginal.Position + position : position;
            SettingsOriginal.Transform(s, Vector2.One, Vector2.Zero);
            s.Position = Vector2.Lerp(SettingsOriginal.Position, target, p);
            s.Size = SettingsOriginal.Size * Vector2.Lerp(Vector2.One, scale, p);
            entity.OnSettingsTransformed();
        }

        internal void Step(float dt)
        {
            if (!IsActivated)
                return;
            time += dt;
            float t = duration > 0 ? Math.Min(1, time / duration) : 1;
            Apply(t);
            if (t >= 1)
            {
                Deactivate();
                if (OnAnimComplete != null)
                    OnAnimComplete(this);
            }
        }
    }
}
