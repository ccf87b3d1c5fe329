/*
 * Scatters a group of child gib entities outward from one burst point and deactivates each gib and
 * then the group after a set lifetime. OnInitialize collects the children as gibs, and OnActivate
 * positions, activates and launches every available one along evenly stepped angles from a
 * pseudo-random start. The caller must set Position before activation, because each gib is placed
 * there.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Gnomic.Entities;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class GibGroupSettings : EntitySettings
    {
        [ContentSerializer(Optional = true)]
        public float GibLife = 3;
        [ContentSerializer(Optional = true)]
        public float GibSpeed = 15;

        public GibGroupSettings()
        {
            // Type name the entity system uses to create the GibGroup entity for these settings.
            EntityClass = "SquareHeroes.Entities.GibGroup, SquareHeroesTypes";
        }
    }

    public class GibGroup : Entity
    {
        public GibGroupSettings Settings;

        private List<Gib> Gibs = new List<Gib>();

        public Vector2 Position;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<GibGroupSettings>(settings);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Gibs are gathered once, at initialization, from whatever children exist at that
            // point.
            foreach (Entity gib in this.Children)
            {
                Gibs.Add(gib as Gib);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Random starting angle in radians; each later gib is turned a further quarter turn,
            // so four gibs cover four perpendicular directions and a fifth would repeat the first.
            float angle = GetCurrentPseudoRandom(2) * 2 * MathHelper.Pi;
            float angleInc = MathHelper.PiOver2;
            for (int i = 0; i < Gibs.Count; i++)
            {
                Gib gib = Gibs[i];
                // Gibs that are not available are skipped, but their index still advances the
                // angle, so the remaining gibs keep their slots.
                if (!gib.IsAvailable)
                    continue;

                float gibAngle = angle - (angleInc * i);
                // Placed before activation, so the gib and its trail start at the burst.
                gib.SetPosition(Position);
                gib.Activate(parentScreen);
                // Unit direction times GibSpeed; for example, gibAngle 0 with the default speed of
                // 15 launches the gib at (15, 0).
                gib.SetVelocity(new Vector2((float)Math.Cos(gibAngle), (float)Math.Sin(gibAngle)) * Settings.GibSpeed);
                // Spin derived from the burst angle: for a non-negative angle, the fractional part
                // of angle × 10 minus 0.5 lies in [-0.5, 0.5), e.g. angle 1.23 gives 12.3 % 1 =
                // 0.3, so the impulse is -0.2.
                gib.body.ApplyAngularImpulse((angle * 10) % 1 - 0.5f);
                gib.Deactivate(Settings.GibLife);
            }
            // The group outlives its gibs by 0.1 s, so every gib's timed deactivation has already
            // run before the group itself deactivates.
            this.Deactivate(Settings.GibLife + 0.1f);
        }
    }
}
