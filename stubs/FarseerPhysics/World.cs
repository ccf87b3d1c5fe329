// Stand-in for the Farseer Physics Engine 3.5 world (FarseerPhysics.Dynamics.World) and weld joint:
// integration, contact finding with FPE category filtering, begin/end callbacks, impulse response,
// a simple sweep for fast movers, and ray casts.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Dynamics
{
    public class World
    {
        const float MaxTranslation = 2f, Slop = 0.005f, Baumgarte = 0.2f, MaxCorrection = 0.2f, BounceThreshold = 1f;
        const int VelocityIterations = 8, PositionIterations = 3;
        readonly Dictionary<(Fixture, Fixture), Contact> contacts = new Dictionary<(Fixture, Fixture), Contact>();

        public World(Vector2 gravity)
        {
            Gravity = gravity;
            BodyList = new List<Body>();
            JointList = new List<Joint>();
        }

        public Vector2 Gravity { get; set; }
        public List<Body> BodyList { get; private set; }
        public List<Joint> JointList { get; private set; }

        public void AddJoint(Joint joint)
        {
            JointList.Add(joint);
        }

        public void RemoveJoint(Joint joint)
        {
            JointList.Remove(joint);
        }

        public void RemoveBody(Body body)
        {
            DropContacts(body);
            BodyList.Remove(body);
            JointList.RemoveAll(j => j.BodyA == body || j.BodyB == body);
            body.World = null;
        }

        internal void DropContacts(Body body)
        {
            foreach (var kv in contacts.Where(kv => kv.Key.Item1.Body == body || kv.Key.Item2.Body == body).ToList())
            {
                contacts.Remove(kv.Key);
                if (kv.Value.Touching) Separate(kv.Value);
            }
        }

        public void Step(float dt)
        {
            // Farseer's Step with a zero time step still updates contacts and fires their begin
            // and end callbacks, and only skips solving. This stub returns without doing anything.
            if (dt <= 0) return;
            Collide();
            Body[] bodies = BodyList.Where(b => b.Active).ToArray();

            Contact[] solid = contacts.Values.Where(c => c.Touching && c.Enabled && !c.A.IsSensor && !c.B.IsSensor
                && c.A.Body.Active && c.B.Body.Active).ToArray();
            foreach (Contact c in solid)
            {
                Body a = c.A.Body, b = c.B.Body;
                float e = Math.Max(c.A.Restitution, c.B.Restitution);
                foreach (ContactPoint p in c.Points)
                {
                    p.RA = p.P - a.Center;
                    p.RB = p.P - b.Center;
                    // Accumulated impulses start from zero every step. Farseer warm-starts them
                    // from the previous step's values by default.
                    p.Pn = p.Pt = 0;
                    float vn = Vector2.Dot(RelativeVelocity(a, b, p), p.N);
                    p.Bias = vn < -BounceThreshold ? -e * vn : 0;
                }
            }
            // bounce from the approach speed before this step's gravity, so resting bodies settle
            foreach (Body b in bodies)
            {
                if (b.BodyType != BodyType.Dynamic) continue;
                if (!b.IgnoreGravity) b.v += Gravity * dt;
                b.v += b.force * b.invMass * dt;
                b.v *= 1 / (1 + dt * b.LinearDamping);
                b.w *= 1 / (1 + dt * b.AngularDamping);
            }
            for (int i = 0; i < VelocityIterations; i++)
                foreach (Contact c in solid) SolveVelocity(c);

            foreach (Body b in bodies)
            {
                if (b.BodyType == BodyType.Static) continue;
                Vector2 from = b.Center;
                // Box2D's per-step limits on travel and turn
                float travel = b.v.Length() * dt, turn = Math.Abs(b.w) * dt;
                if (travel > MaxTranslation) b.v *= MaxTranslation / travel;
                if (turn > MathHelper.PiOver2) b.w *= MathHelper.PiOver2 / turn;
                b.Move(b.v * dt, b.w * dt);
                if (b.BodyType == BodyType.Dynamic) Sweep(b, from);
            }
            for (int i = 0; i < PositionIterations; i++)
                foreach (Contact c in solid) SolvePosition(c);

            foreach (Joint j in JointList.ToArray())
            {
                var weld = j as WeldJoint;
                if (weld != null && j.Enabled && j.BodyA != null && j.BodyB != null && j.BodyA.Active && j.BodyB.Active) Weld(weld);
            }
            foreach (Body b in bodies) b.force = Vector2.Zero;
        }

        // Calls back with each fixture the segment hits (point, normal, fraction). The callback returns
        // -1 to ignore the hit, 0 to stop, or a fraction to clip the segment to (1 = go on).
        public void RayCast(Func<Fixture, Vector2, Vector2, float, float> callback, Vector2 point1, Vector2 point2)
        {
            float max = 1;
            Vector2 lo = Vector2.Min(point1, point2), hi = Vector2.Max(point1, point2);
            foreach (Body b in BodyList.ToArray())
            {
                if (!b.Active) continue;
                foreach (Fixture f in b.FixtureList.ToArray())
                {
                    f.Sync();
                    if (f.Lo.X > hi.X || f.Hi.X < lo.X || f.Lo.Y > hi.Y || f.Hi.Y < lo.Y) continue;
                    float frac;
                    Vector2 n;
                    if (!Collider.RayCast(f, point1, point2, max, out frac, out n)) continue;
                    float r = callback(f, point1 + frac * (point2 - point1), n, frac);
                    if (r == 0) return;
                    if (r > 0) max = r;
                }
            }
        }

        bool ShouldCollide(Fixture a, Fixture b)
        {
            Body ba = a.Body, bb = b.Body;
            if (ba == bb || (ba.BodyType != BodyType.Dynamic && bb.BodyType != BodyType.Dynamic)) return false;
            // In Farseer, fixtures sharing a positive group always collide, and only a shared
            // negative group keeps them apart. Here any shared nonzero group blocks the pair.
            if (a.CollisionGroup != 0 && a.CollisionGroup == b.CollisionGroup) return false;
            // Farseer requires both directions to match: each fixture's CollidesWith must include
            // the other's categories. This stub lets the pair collide when either direction
            // matches.
            if ((a.CollisionCategories & b.CollidesWith) == 0 && (b.CollisionCategories & a.CollidesWith) == 0) return false;
            foreach (Joint j in JointList)
                if ((j.BodyA == ba && j.BodyB == bb) || (j.BodyA == bb && j.BodyB == ba)) return false;
            return true;
        }

        // Finds overlapping pairs (sort and sweep on x), reports new touches and ended ones.
        void Collide()
        {
            var fixtures = new List<Fixture>();
            foreach (Body b in BodyList)
                if (b.Active)
                    foreach (Fixture f in b.FixtureList) { f.Sync(); fixtures.Add(f); }
            fixtures.Sort((p, q) => p.Lo.X.CompareTo(q.Lo.X));
            var pairs = new List<(Fixture, Fixture)>();
            for (int i = 0; i < fixtures.Count; i++)
            {
                Fixture f = fixtures[i];
                for (int j = i + 1; j < fixtures.Count && fixtures[j].Lo.X <= f.Hi.X; j++)
                {
                    Fixture g = fixtures[j];
                    if (g.Lo.Y > f.Hi.Y || g.Hi.Y < f.Lo.Y || !ShouldCollide(f, g)) continue;
                    pairs.Add(f.Id < g.Id ? (f, g) : (g, f));
                }
            }

            var live = new HashSet<(Fixture, Fixture)>();
            foreach (var key in pairs)
            {
                Fixture fa = key.Item1, fb = key.Item2;
                // earlier handlers may have changed the world
                if (!fa.Body.Active || !fb.Body.Active || !ShouldCollide(fa, fb)) continue;
                Contact c;
                if (!contacts.TryGetValue(key, out c)) c = new Contact { A = fa, B = fb };
                Collider.Evaluate(fa, fb, c.Points);
                if (c.Points.Count == 0) continue;
                contacts[key] = c;
                live.Add(key);
                if (c.Touching) continue;
                bool ea = Report(fa.Body.onCollision, fa, fb, c);
                bool eb = Report(fb.Body.onCollision, fb, fa, c);
                // a refused contact is not touching, so it is reported again while it overlaps
                c.Enabled = c.Touching = ea && eb;
            }
            foreach (var kv in contacts.ToList())
            {
                if (live.Contains(kv.Key)) continue;
                contacts.Remove(kv.Key);
                if (kv.Value.Touching) Separate(kv.Value);
            }
        }

        static bool Report(OnCollisionEventHandler handler, Fixture own, Fixture other, Contact c)
        {
            bool ok = true;
            if (handler != null)
                foreach (OnCollisionEventHandler h in handler.GetInvocationList()) ok = h(own, other, c) && ok;
            return ok;
        }

        static void Separate(Contact c)
        {
            c.Touching = false;
            if (c.A.Body.onSeparation != null) c.A.Body.onSeparation(c.A, c.B);
            if (c.B.Body.onSeparation != null) c.B.Body.onSeparation(c.B, c.A);
        }

        static float Cross(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        static Vector2 Cross(float w, Vector2 r)
        {
            return new Vector2(-w * r.Y, w * r.X);
        }

        static Vector2 RelativeVelocity(Body a, Body b, ContactPoint p)
        {
            return b.v + Cross(b.w, p.RB) - a.v - Cross(a.w, p.RA);
        }

        static void Apply(Body a, Body b, ContactPoint p, Vector2 impulse)
        {
            a.v -= a.invMass * impulse;
            a.w -= a.invI * Cross(p.RA, impulse);
            b.v += b.invMass * impulse;
            b.w += b.invI * Cross(p.RB, impulse);
        }

        static float EffectiveMass(Body a, Body b, Vector2 ra, Vector2 rb, Vector2 dir)
        {
            float ca = Cross(ra, dir), cb = Cross(rb, dir);
            return a.invMass + b.invMass + a.invI * ca * ca + b.invI * cb * cb;
        }

        static void SolveVelocity(Contact c)
        {
            Body a = c.A.Body, b = c.B.Body;
            float friction = (float)Math.Sqrt(c.A.Friction * c.B.Friction);
            foreach (ContactPoint p in c.Points)
            {
                Vector2 t = new Vector2(p.N.Y, -p.N.X);
                float k = EffectiveMass(a, b, p.RA, p.RB, t);
                if (k > 0)
                {
                    float max = friction * p.Pn;
                    float acc = MathHelper.Clamp(p.Pt - Vector2.Dot(RelativeVelocity(a, b, p), t) / k, -max, max);
                    Apply(a, b, p, (acc - p.Pt) * t);
                    p.Pt = acc;
                }
                k = EffectiveMass(a, b, p.RA, p.RB, p.N);
                if (k > 0)
                {
                    float acc = Math.Max(p.Pn - (Vector2.Dot(RelativeVelocity(a, b, p), p.N) - p.Bias) / k, 0);
                    Apply(a, b, p, (acc - p.Pn) * p.N);
                    p.Pn = acc;
                }
            }
        }

        // Pushes the bodies apart along the contact normals, leaving a small overlap so contacts persist.
        static void SolvePosition(Contact c)
        {
            Body a = c.A.Body, b = c.B.Body;
            Collider.Evaluate(c.A, c.B, c.Points);
            foreach (ContactPoint p in c.Points)
            {
                Vector2 ra = p.P - a.Center, rb = p.P - b.Center;
                float C = MathHelper.Clamp(Baumgarte * (p.Sep + Slop), -MaxCorrection, 0);
                float k = EffectiveMass(a, b, ra, rb, p.N);
                if (C >= 0 || k <= 0) continue;
                Vector2 impulse = -C / k * p.N;
                a.Move(-a.invMass * impulse, -a.invI * Cross(ra, impulse));
                b.Move(b.invMass * impulse, b.invI * Cross(rb, impulse));
            }
        }

        // Stops a body that moved further than its own half size this step with its centre on the first
        // solid fixture on its path, so fast projectiles don't pass through thin terrain; the overlap is
        // found next step and the pair's handler decides whether it is solid.
        void Sweep(Body b, Vector2 from)
        {
            Vector2 d = b.Center - from;
            float core = float.MaxValue;
            foreach (Fixture f in b.FixtureList)
            {
                if (f.IsSensor) continue;
                f.Sync();
                core = Math.Min(core, Math.Min(f.Hi.X - f.Lo.X, f.Hi.Y - f.Lo.Y) / 2);
            }
            float len = d.Length();
            if (core == float.MaxValue || len <= core) return;
            float best = 1;
            foreach (Body o in BodyList)
            {
                if (!o.Active || o == b) continue;
                foreach (Fixture fo in o.FixtureList)
                {
                    if (fo.IsSensor || !b.FixtureList.Any(f => !f.IsSensor && ShouldCollide(f, fo) && Solid(f, fo))) continue;
                    float frac;
                    Vector2 n;
                    fo.Sync();
                    if (Collider.RayCast(fo, from, from + d, best, out frac, out n)) best = frac;
                }
            }
            if (best < 1) b.Move(-(1 - best) * d, 0);
        }

        bool Solid(Fixture f, Fixture g)
        {
            Contact c;
            return !contacts.TryGetValue(f.Id < g.Id ? (f, g) : (g, f), out c) || c.Enabled;
        }

        // Rigid weld: the lighter body follows the heavier one at the anchors, in angle and velocity.
        static void Weld(WeldJoint j)
        {
            Body a = j.BodyA, b = j.BodyB;
            float s = a.invMass + b.invMass, si = a.invI + b.invI;
            if (s == 0) return;
            float ta = a.invMass / s, tb = b.invMass / s;
            if (si > 0)
            {
                float da = b.rot - a.rot, dw = b.w - a.w;
                a.Move(Vector2.Zero, da * a.invI / si);
                b.Move(Vector2.Zero, -da * b.invI / si);
                a.w += dw * a.invI / si;
                b.w -= dw * b.invI / si;
            }
            Vector2 d = b.GetWorldPoint(j.LocalAnchorB) - a.GetWorldPoint(j.LocalAnchorA);
            a.Move(d * ta, 0);
            b.Move(-d * tb, 0);
            Vector2 p = a.GetWorldPoint(j.LocalAnchorA);
            Vector2 dv = b.v + Cross(b.w, p - b.Center) - a.v - Cross(a.w, p - a.Center);
            a.v += dv * ta;
            b.v -= dv * tb;
        }
    }
}

namespace FarseerPhysics.Dynamics.Joints
{
    public abstract class Joint
    {
        protected Joint()
        {
            Enabled = true;
            Breakpoint = float.MaxValue;
        }

        public Body BodyA { get; set; }
        public Body BodyB { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Breakpoint is never read by this stub's World, so its joints never break. Farseer
        /// disables a joint and raises its Broke event once the joint's reaction exceeds the
        /// breakpoint.
        /// </summary>
        public float Breakpoint { get; set; }
    }

    // Rigid weld (FrequencyHz 0, ReferenceAngle 0): BodyA's LocalAnchorA stays on BodyB's LocalAnchorB.
    public class WeldJoint : Joint
    {
        public Vector2 LocalAnchorA { get; set; }
        public Vector2 LocalAnchorB { get; set; }
        public float DampingRatio { get; set; }
    }
}
