// Stand-in for the Farseer Physics Engine 3.5 narrow phase (FarseerPhysics.Collision): separating-axis
// contacts between convex pieces and circles, and segment ray casts.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;

namespace FarseerPhysics.Collision
{
    internal static class Collider
    {
        // Fills pts with the world contact points of a and b (normal from a to b, separation <= 0).
        public static void Evaluate(Fixture a, Fixture b, List<ContactPoint> pts)
        {
            pts.Clear();
            a.Sync();
            b.Sync();
            if (!Overlap(a.Lo, a.Hi, b.Lo, b.Hi)) return;
            var ca = a.Shape as CircleShape;
            var cb = b.Shape as CircleShape;
            // Farseer keeps at most two points per contact manifold (Settings.MaxManifoldPoints).
            // Here every overlapping pair of convex pieces adds its own points to the same list,
            // so a contact with a concave polygon can hold more than two.
            if (ca != null && cb != null) Circles(a.Wc, ca.Radius, b.Wc, cb.Radius, pts);
            else if (ca != null)
            {
                for (int k = 0; k < b.Wv.Length; k++)
                    if (Overlap(b.PLo[k], b.PHi[k], a.Lo, a.Hi)) PolyCircle(b.Wv[k], b.Wn[k], a.Wc, ca.Radius, pts, true);
            }
            else if (cb != null)
            {
                for (int k = 0; k < a.Wv.Length; k++)
                    if (Overlap(a.PLo[k], a.PHi[k], b.Lo, b.Hi)) PolyCircle(a.Wv[k], a.Wn[k], b.Wc, cb.Radius, pts, false);
            }
            else
                for (int i = 0; i < a.Wv.Length; i++)
                    if (Overlap(a.PLo[i], a.PHi[i], b.Lo, b.Hi))
                        for (int k = 0; k < b.Wv.Length; k++)
                            if (Overlap(a.PLo[i], a.PHi[i], b.PLo[k], b.PHi[k])) Polygons(a.Wv[i], a.Wn[i], b.Wv[k], b.Wn[k], pts);
        }

        static bool Overlap(Vector2 lo1, Vector2 hi1, Vector2 lo2, Vector2 hi2)
        {
            return lo1.X <= hi2.X && lo2.X <= hi1.X && lo1.Y <= hi2.Y && lo2.Y <= hi1.Y;
        }

        static void Add(List<ContactPoint> pts, Vector2 p, Vector2 n, float sep)
        {
            pts.Add(new ContactPoint { P = p, N = n, Sep = sep });
        }

        static void Circles(Vector2 ca, float ra, Vector2 cb, float rb, List<ContactPoint> pts)
        {
            Vector2 d = cb - ca;
            float l = d.Length();
            if (l > ra + rb) return;
            Vector2 n = l > 1e-6f ? d / l : Vector2.UnitY;
            float sep = l - ra - rb;
            Add(pts, ca + n * (ra + sep / 2), n, sep);
        }

        static void PolyCircle(Vector2[] v, Vector2[] n, Vector2 c, float r, List<ContactPoint> pts, bool flip)
        {
            int e = 0;
            float s = float.MinValue;
            for (int i = 0; i < v.Length; i++)
            {
                if (n[i] == Vector2.Zero) continue;
                float d = Vector2.Dot(n[i], c - v[i]);
                if (d > r) return;
                if (d > s) { s = d; e = i; }
            }
            Vector2 a = v[e], b = v[(e + 1) % v.Length], normal = n[e];
            float sep = s - r;
            if (s > 1e-6f)
            {
                Vector2 corner = Vector2.Dot(c - a, b - a) <= 0 ? a : Vector2.Dot(c - b, a - b) <= 0 ? b : c;
                if (corner != c)
                {
                    Vector2 d = c - corner;
                    float l = d.Length();
                    if (l > r) return;
                    if (l > 1e-6f) normal = d / l;
                    sep = l - r;
                }
            }
            Add(pts, c - normal * (r + sep / 2), flip ? -normal : normal, sep);
        }

        static float MaxSeparation(Vector2[] v1, Vector2[] n1, Vector2[] v2, out int edge)
        {
            float best = float.MinValue;
            edge = 0;
            for (int i = 0; i < v1.Length; i++)
            {
                if (n1[i] == Vector2.Zero) continue;
                float m = float.MaxValue;
                foreach (Vector2 p in v2) m = Math.Min(m, Vector2.Dot(n1[i], p - v1[i]));
                if (m > best) { best = m; edge = i; }
            }
            return best;
        }

        // Reference face of least penetration, incident edge clipped to its side planes.
        static void Polygons(Vector2[] va, Vector2[] na, Vector2[] vb, Vector2[] nb, List<ContactPoint> pts)
        {
            int ea, eb;
            float sa = MaxSeparation(va, na, vb, out ea);
            // A polygon's Shape.Radius is never read here, so there is no skin margin as in
            // Box2D's polygon collider. Points appear only on actual overlap, and separation is
            // measured to the bare outline.
            if (sa > 0) return;
            float sb = MaxSeparation(vb, nb, va, out eb);
            if (sb > 0) return;
            bool flip = sb > sa + 0.0005f;
            Vector2[] v1 = flip ? vb : va, v2 = flip ? va : vb, n2 = flip ? na : nb;
            int e = flip ? eb : ea;
            Vector2 n = flip ? nb[e] : na[e];
            int ie = 0;
            float md = float.MaxValue;
            for (int i = 0; i < n2.Length; i++)
            {
                float d = Vector2.Dot(n, n2[i]);
                if (d < md) { md = d; ie = i; }
            }
            Vector2 p1 = v2[ie], p2 = v2[(ie + 1) % v2.Length];
            Vector2 r1 = v1[e], r2 = v1[(e + 1) % v1.Length];
            Vector2 t = Vector2.Normalize(r2 - r1);
            if (!Clip(ref p1, ref p2, -t, -Vector2.Dot(t, r1)) || !Clip(ref p1, ref p2, t, Vector2.Dot(t, r2))) return;
            foreach (Vector2 p in new[] { p1, p2 })
            {
                float s = Vector2.Dot(n, p - r1);
                if (s <= 0) Add(pts, p - n * (s / 2), flip ? -n : n, s);
            }
        }

        // Keeps the part of segment a-b where dot(m, p) <= o.
        static bool Clip(ref Vector2 a, ref Vector2 b, Vector2 m, float o)
        {
            float da = Vector2.Dot(m, a) - o, db = Vector2.Dot(m, b) - o;
            if (da > 0 && db > 0) return false;
            if (da > 0) a += (b - a) * (da / (da - db));
            else if (db > 0) b += (a - b) * (db / (db - da));
            return true;
        }

        // First entry of segment p1-p2 into the fixture within maxFraction; a start inside does not hit.
        public static bool RayCast(Fixture f, Vector2 p1, Vector2 p2, float maxFraction, out float fraction, out Vector2 normal)
        {
            f.Sync();
            fraction = maxFraction;
            normal = Vector2.Zero;
            Vector2 d = p2 - p1;
            var circle = f.Shape as CircleShape;
            if (circle != null)
            {
                Vector2 s = p1 - f.Wc;
                float b = s.LengthSquared() - circle.Radius * circle.Radius, c = Vector2.Dot(s, d), rr = d.LengthSquared();
                float sigma = c * c - rr * b;
                if (sigma < 0 || rr < 1e-12f) return false;
                float a = -(c + (float)Math.Sqrt(sigma));
                if (a < 0 || a > maxFraction * rr) return false;
                fraction = a / rr;
                normal = Vector2.Normalize(s + fraction * d);
                return true;
            }
            bool hit = false;
            for (int k = 0; k < f.Wv.Length; k++)
            {
                Vector2[] v = f.Wv[k], n = f.Wn[k];
                float lower = 0, upper = fraction;
                int index = -1;
                for (int i = 0; i < v.Length && upper >= lower; i++)
                {
                    float num = Vector2.Dot(n[i], v[i] - p1), den = Vector2.Dot(n[i], d);
                    if (den == 0) { if (num < 0) upper = -1; }
                    else if (den < 0 && num < lower * den) { lower = num / den; index = i; }
                    else if (den > 0 && num < upper * den) upper = num / den;
                }
                if (upper < lower || index < 0) continue;
                fraction = lower;
                normal = n[index];
                hit = true;
            }
            return hit;
        }
    }
}
