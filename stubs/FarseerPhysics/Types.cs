// Stand-in for the Farseer Physics Engine 3.5 (FarseerPhysics.*): categories, body types, callbacks,
// contacts, vertex lists and the two shapes (convex or concave polygons, circles).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics
{
    [Flags]
    public enum Category
    {
        None = 0, All = int.MaxValue,
        Cat1 = 1, Cat2 = 1 << 1, Cat3 = 1 << 2, Cat4 = 1 << 3, Cat5 = 1 << 4, Cat6 = 1 << 5, Cat7 = 1 << 6, Cat8 = 1 << 7,
        Cat9 = 1 << 8, Cat10 = 1 << 9, Cat11 = 1 << 10, Cat12 = 1 << 11, Cat13 = 1 << 12, Cat14 = 1 << 13, Cat15 = 1 << 14,
        Cat16 = 1 << 15, Cat17 = 1 << 16, Cat18 = 1 << 17, Cat19 = 1 << 18, Cat20 = 1 << 19, Cat21 = 1 << 20, Cat22 = 1 << 21,
        Cat23 = 1 << 22, Cat24 = 1 << 23, Cat25 = 1 << 24, Cat26 = 1 << 25, Cat27 = 1 << 26, Cat28 = 1 << 27, Cat29 = 1 << 28,
        Cat30 = 1 << 29, Cat31 = 1 << 30
    }

    public enum BodyType { Static, Kinematic, Dynamic }

    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact);

    public delegate void OnSeparationEventHandler(Fixture fixtureA, Fixture fixtureB);
}

namespace FarseerPhysics.Dynamics.Contacts
{
    // A touching fixture pair. Points carry world position, normal (from A to B) and separation.
    public class Contact
    {
        /// <summary>
        /// Farseer's Contact exposes FixtureA, FixtureB, IsTouching and a settable Enabled
        /// publicly. Here they are internal fields, so handlers outside this assembly can accept or
        /// refuse a contact only through their return value.
        /// </summary>
        internal Fixture A, B;
        internal bool Touching, Enabled = true;
        internal List<ContactPoint> Points = new List<ContactPoint>();
    }

    internal class ContactPoint
    {
        public Vector2 P, N;
        public Vector2 RA, RB;
        public float Sep, Pn, Pt, Bias;
    }
}

namespace FarseerPhysics.Common
{
    public class Vertices : List<Vector2>
    {
        public Vertices() { }

        public Vertices(int capacity) : base(capacity) { }

        public Vertices(IEnumerable<Vector2> vertices) : base(vertices) { }

        internal float GetSignedArea()
        {
            float a = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector2 p = this[i], q = this[(i + 1) % Count];
                a += p.X * q.Y - p.Y * q.X;
            }
            return a / 2;
        }

        public Vector2 GetCentroid()
        {
            float area = 0;
            Vector2 c = Vector2.Zero;
            for (int i = 0; i < Count; i++)
            {
                Vector2 p = this[i], q = this[(i + 1) % Count];
                float d = p.X * q.Y - p.Y * q.X;
                area += d / 2;
                c += d * (p + q) / 6;
            }
            if (Math.Abs(area) < 1e-9f)
            {
                c = Vector2.Zero;
                foreach (Vector2 v in this) c += v;
                return Count > 0 ? c / Count : c;
            }
            return c / area;
        }

        public void Translate(Vector2 value)
        {
            for (int i = 0; i < Count; i++) this[i] += value;
        }

        public void Scale(Vector2 value)
        {
            for (int i = 0; i < Count; i++) this[i] *= value;
        }
    }
}

namespace FarseerPhysics.Collision.Shapes
{
    public enum ShapeType { Circle, Polygon }

    public abstract class Shape
    {
        public float Density { get; set; }
        public float Radius { get; set; }
        public ShapeType ShapeType { get; protected set; }
        public abstract Shape Clone();
        // Mass, centroid and inertia about the body origin, in body coordinates.
        internal abstract void ComputeMass(out float mass, out Vector2 center, out float inertia);
    }

    public class CircleShape : Shape
    {
        public Vector2 Position { get; set; }

        public CircleShape(float radius, float density)
        {
            ShapeType = ShapeType.Circle;
            Radius = radius;
            Density = density;
        }

        public override Shape Clone()
        {
            return new CircleShape(Radius, Density) { Position = Position };
        }

        internal override void ComputeMass(out float mass, out Vector2 center, out float inertia)
        {
            mass = Density * MathHelper.Pi * Radius * Radius;
            center = Position;
            inertia = mass * (0.5f * Radius * Radius + Position.LengthSquared());
        }
    }

    // Counter-clockwise vertices; a concave outline is split into triangles for collision.
    public class PolygonShape : Shape
    {
        public Vertices Vertices { get; private set; }
        internal Vector2[][] Pieces, Normals;

        /// <summary>
        /// Farseer's PolygonShape holds one convex polygon of 3 up to Settings.MaxPolygonVertices
        /// vertices and sets Radius to Settings.PolygonRadius. This stub accepts any count and
        /// splits a concave outline into triangles. Fewer than three distinct points give no
        /// pieces, and so no collision and zero mass. Radius stays at zero.
        /// </summary>
        public PolygonShape(Vertices vertices, float density)
        {
            ShapeType = ShapeType.Polygon;
            Density = density;
            var v = new Vertices();
            foreach (Vector2 p in vertices)
                if (v.Count == 0 || Vector2.DistanceSquared(v[v.Count - 1], p) > 1e-10f) v.Add(p);
            if (v.Count > 1 && Vector2.DistanceSquared(v[0], v[v.Count - 1]) <= 1e-10f) v.RemoveAt(v.Count - 1);
            if (v.GetSignedArea() < 0) v.Reverse();
            Vertices = v;
            var pieces = v.Count < 3 ? new List<Vector2[]>() : IsConvex(v) ? new List<Vector2[]> { v.ToArray() } : Triangulate(v);
            Pieces = pieces.ToArray();
            Normals = new Vector2[Pieces.Length][];
            for (int k = 0; k < Pieces.Length; k++)
            {
                Vector2[] p = Pieces[k];
                Normals[k] = new Vector2[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    Vector2 e = p[(i + 1) % p.Length] - p[i];
                    Vector2 n = new Vector2(e.Y, -e.X);
                    Normals[k][i] = n == Vector2.Zero ? n : Vector2.Normalize(n);
                }
            }
        }

        public override Shape Clone()
        {
            return new PolygonShape(Vertices, Density);
        }

        internal override void ComputeMass(out float mass, out Vector2 center, out float inertia)
        {
            float area = 0, I = 0;
            Vector2 c = Vector2.Zero;
            foreach (Vector2[] p in Pieces)
            {
                Vector2 s = p[0];
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    Vector2 e1 = p[i] - s, e2 = p[i + 1] - s;
                    float d = e1.X * e2.Y - e1.Y * e2.X;
                    area += d / 2;
                    c += d / 2 * (s + (e1 + e2) / 3);
                    float ix = e1.X * e1.X + e2.X * e1.X + e2.X * e2.X, iy = e1.Y * e1.Y + e2.Y * e1.Y + e2.Y * e2.Y;
                    // inertia of the triangle about s, then moved to the origin
                    Vector2 tc = s + (e1 + e2) / 3;
                    float ts = d / 12 * (ix + iy);
                    I += ts + d / 2 * (tc.LengthSquared() - (tc - s).LengthSquared());
                }
            }
            mass = Density * area;
            center = area > 0 ? c / area : Vector2.Zero;
            inertia = Density * I;
        }

        static bool IsConvex(List<Vector2> v)
        {
            for (int i = 0; i < v.Count; i++)
            {
                Vector2 a = v[i], b = v[(i + 1) % v.Count], c = v[(i + 2) % v.Count];
                if (Cross(b - a, c - b) < -1e-7f) return false;
            }
            return true;
        }

        static float Cross(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        // Ear clipping of a counter-clockwise simple polygon.
        static List<Vector2[]> Triangulate(List<Vector2> v)
        {
            var res = new List<Vector2[]>();
            var idx = new List<int>();
            for (int i = 0; i < v.Count; i++) idx.Add(i);
            while (idx.Count > 3)
            {
                int n = idx.Count, ear = -1, flattest = 0;
                float minAbs = float.MaxValue;
                for (int i = 0; i < n && ear < 0; i++)
                {
                    Vector2 a = v[idx[(i + n - 1) % n]], b = v[idx[i]], c = v[idx[(i + 1) % n]];
                    float cr = Cross(b - a, c - b);
                    if (Math.Abs(cr) < minAbs) { minAbs = Math.Abs(cr); flattest = i; }
                    if (cr <= 1e-9f) continue;
                    bool inside = false;
                    for (int j = 0; j < n && !inside; j++)
                    {
                        int k = idx[j];
                        if (j == i || j == (i + n - 1) % n || j == (i + 1) % n) continue;
                        Vector2 p = v[k];
                        inside = Cross(b - a, p - a) >= 0 && Cross(c - b, p - b) >= 0 && Cross(a - c, p - c) >= 0;
                    }
                    if (!inside) ear = i;
                }
                if (ear < 0) ear = flattest;
                else res.Add(new[] { v[idx[(ear + n - 1) % n]], v[idx[ear]], v[idx[(ear + 1) % n]] });
                idx.RemoveAt(ear);
            }
            if (Cross(v[idx[1]] - v[idx[0]], v[idx[2]] - v[idx[1]]) > 1e-9f)
                res.Add(new[] { v[idx[0]], v[idx[1]], v[idx[2]] });
            return res;
        }
    }
}
