// Stand-in for the Farseer Physics Engine 3.5 rigid body and fixture (FarseerPhysics.Dynamics.Body/Fixture).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;

namespace FarseerPhysics.Dynamics
{
    public class Body : IDisposable
    {
        internal World World;
        internal Vector2 pos, lc, v, force;
        internal float rot, w, mass, invMass, inertia, invI;
        internal int version;
        internal OnCollisionEventHandler onCollision;
        internal OnSeparationEventHandler onSeparation;
        BodyType bodyType;
        bool enabled = true, fixedRotation;

        public Body(World world, Vector2? position = null, float rotation = 0, object userdata = null)
        {
            FixtureList = new List<Fixture>();
            pos = position ?? Vector2.Zero;
            rot = rotation;
            UserData = userdata;
            World = world;
            // The body joins BodyList at once here, whereas Farseer 3.5's World.AddBody queues it
            // and adds it when the world next processes changes.
            world.BodyList.Add(this);
        }

        public List<Fixture> FixtureList { get; private set; }
        public object UserData { get; set; }
        public bool IgnoreGravity { get; set; }
        public float LinearDamping { get; set; }
        public float AngularDamping { get; set; }

        public event OnCollisionEventHandler OnCollision { add { onCollision += value; } remove { onCollision -= value; } }
        public event OnSeparationEventHandler OnSeparation { add { onSeparation += value; } remove { onSeparation -= value; } }

        public BodyType BodyType
        {
            get { return bodyType; }
            set
            {
                // Here a type change only resets mass data and force and zeroes velocity for
                // static bodies. Farseer, like Box2D, also wakes the body and destroys its
                // existing contacts.
                if (bodyType == value) return;
                bodyType = value;
                ResetMassData();
                if (value == BodyType.Static) { v = Vector2.Zero; w = 0; }
                force = Vector2.Zero;
            }
        }

        public bool IsStatic
        {
            get { return bodyType == BodyType.Static; }
            set { BodyType = value ? BodyType.Static : BodyType.Dynamic; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                if (!value && World != null) World.DropContacts(this);
            }
        }

        public bool FixedRotation
        {
            get { return fixedRotation; }
            set { fixedRotation = value; ResetMassData(); }
        }

        public Vector2 Position
        {
            get { return pos; }
            set { pos = value; version++; }
        }

        public float Rotation
        {
            get { return rot; }
            set { rot = value; version++; }
        }

        public Vector2 LinearVelocity
        {
            get { return v; }
            set { if (bodyType != BodyType.Static) v = value; }
        }

        public float AngularVelocity
        {
            get { return w; }
            set { if (bodyType != BodyType.Static) w = value; }
        }

        public Vector2 WorldCenter
        {
            get { return GetWorldPoint(lc); }
        }

        public float Mass
        {
            get { return mass; }
            set
            {
                if (bodyType != BodyType.Dynamic) return;
                mass = value > 0 ? value : 1;
                invMass = 1 / mass;
            }
        }

        // Rotational inertia about the body origin; float.MaxValue stops rotation.
        public float Inertia
        {
            get { return inertia + mass * lc.LengthSquared(); }
            set
            {
                if (bodyType != BodyType.Dynamic || value <= 0 || fixedRotation) return;
                inertia = value - mass * lc.LengthSquared();
                invI = inertia > 0 ? 1 / inertia : 0;
            }
        }

        public float Restitution { set { foreach (Fixture f in FixtureList) f.Restitution = value; } }
        public float Friction { set { foreach (Fixture f in FixtureList) f.Friction = value; } }
        public bool IsSensor { set { foreach (Fixture f in FixtureList) f.IsSensor = value; } }
        public short CollisionGroup { set { foreach (Fixture f in FixtureList) f.CollisionGroup = value; } }

        // Write-only as in Farseer; typed System.Enum so both Category and the game's own bit enum fit.
        public Enum CollisionCategories
        {
            set { foreach (Fixture f in FixtureList) f.CollisionCategories = (Category)Convert.ToInt32(value); }
        }

        public Enum CollidesWith
        {
            set { foreach (Fixture f in FixtureList) f.CollidesWith = (Category)Convert.ToInt32(value); }
        }

        public Fixture CreateFixture(Shape shape, object userData = null)
        {
            var f = new Fixture(this, shape, userData);
            FixtureList.Add(f);
            if (shape.Density > 0) ResetMassData();
            return f;
        }

        public void ApplyForce(Vector2 force)
        {
            ApplyForce(ref force);
        }

        public void ApplyForce(ref Vector2 force)
        {
            if (bodyType == BodyType.Dynamic) this.force += force;
        }

        public void ApplyAngularImpulse(float impulse)
        {
            if (bodyType == BodyType.Dynamic) w += invI * impulse;
        }

        public void ResetDynamics()
        {
            v = Vector2.Zero;
            w = 0;
            force = Vector2.Zero;
        }

        // Mass, centre and inertia from the fixtures' area and density (mass 1 if there is none).
        public void ResetMassData()
        {
            mass = invMass = inertia = invI = 0;
            lc = Vector2.Zero;
            if (bodyType != BodyType.Dynamic) return;
            float I = 0;
            Vector2 c = Vector2.Zero;
            foreach (Fixture f in FixtureList)
            {
                if (f.Shape.Density == 0) continue;
                float fm, fi;
                Vector2 fc;
                f.Shape.ComputeMass(out fm, out fc, out fi);
                mass += fm;
                c += fm * fc;
                I += fi;
            }
            if (mass > 0) lc = c / mass;
            else mass = 1;
            invMass = 1 / mass;
            if (I > 0 && !fixedRotation)
            {
                inertia = I - mass * lc.LengthSquared();
                invI = inertia > 0 ? 1 / inertia : 0;
            }
            else inertia = 0;
        }

        public Vector2 GetWorldPoint(Vector2 localPoint)
        {
            return pos + Rotate(localPoint);
        }

        public Vector2 GetLocalPoint(Vector2 worldPoint)
        {
            float c = (float)Math.Cos(rot), s = (float)Math.Sin(rot);
            Vector2 d = worldPoint - pos;
            return new Vector2(c * d.X + s * d.Y, -s * d.X + c * d.Y);
        }

        // A copy with fixtures, mass data, damping, flags and user data, but no event handlers.
        public Body DeepClone(World world = null)
        {
            var b = new Body(world ?? World, pos, rot, UserData);
            b.bodyType = bodyType;
            b.enabled = enabled;
            b.fixedRotation = fixedRotation;
            b.IgnoreGravity = IgnoreGravity;
            b.LinearDamping = LinearDamping;
            b.AngularDamping = AngularDamping;
            foreach (Fixture f in FixtureList)
            {
                Fixture g = b.CreateFixture(f.Shape.Clone(), f.UserData);
                g.CollisionCategories = f.CollisionCategories;
                g.CollidesWith = f.CollidesWith;
                g.CollisionGroup = f.CollisionGroup;
                g.IsSensor = f.IsSensor;
                g.Restitution = f.Restitution;
                g.Friction = f.Friction;
            }
            b.mass = mass; b.invMass = invMass; b.inertia = inertia; b.invI = invI; b.lc = lc;
            return b;
        }

        public void Dispose()
        {
            // This stub keeps no disposed flag, so a second Dispose calls RemoveBody again;
            // Farseer's Dispose skips the removal once IsDisposed is set.
            if (World != null) World.RemoveBody(this);
        }

        internal Vector2 Rotate(Vector2 p)
        {
            float c = (float)Math.Cos(rot), s = (float)Math.Sin(rot);
            return new Vector2(c * p.X - s * p.Y, s * p.X + c * p.Y);
        }

        internal Vector2 Center
        {
            get { return pos + Rotate(lc); }
        }

        // Moves the centre of mass by d and turns about it by a.
        internal void Move(Vector2 d, float a)
        {
            if (d == Vector2.Zero && a == 0) return;
            Vector2 c = Center + d;
            rot += a;
            pos = c - Rotate(lc);
            version++;
        }

        internal bool Active
        {
            get { return enabled && World != null; }
        }
    }

    public class Fixture
    {
        static int nextId;
        internal readonly int Id = nextId++;
        internal Vector2[][] Wv, Wn;
        internal Vector2[] PLo, PHi;
        internal Vector2 Wc, Lo, Hi;
        int version = -1;

        internal Fixture(Body body, Shape shape, object userData)
        {
            Body = body;
            Shape = shape;
            UserData = userData;
            Friction = 0.2f;
            // New fixtures here belong to every category, whereas Farseer's default category is
            // Cat1. CollidesWith defaults to All in both.
            CollisionCategories = Category.All;
            CollidesWith = Category.All;
        }

        public Body Body { get; private set; }
        public Shape Shape { get; private set; }
        public object UserData { get; set; }
        public Category CollisionCategories { get; set; }
        public Category CollidesWith { get; set; }
        public short CollisionGroup { get; set; }
        public bool IsSensor { get; set; }
        public float Restitution { get; set; }
        public float Friction { get; set; }

        // World-space vertices, normals and bounding box, refreshed when the body has moved.
        internal void Sync()
        {
            if (version == Body.version) return;
            version = Body.version;
            var circle = Shape as CircleShape;
            if (circle != null)
            {
                Wc = Body.GetWorldPoint(circle.Position);
                Lo = Wc - new Vector2(circle.Radius);
                Hi = Wc + new Vector2(circle.Radius);
                return;
            }
            var poly = (PolygonShape)Shape;
            int n = poly.Pieces.Length;
            if (Wv == null) { Wv = new Vector2[n][]; Wn = new Vector2[n][]; PLo = new Vector2[n]; PHi = new Vector2[n]; }
            Lo = new Vector2(float.MaxValue);
            Hi = new Vector2(float.MinValue);
            for (int k = 0; k < n; k++)
            {
                Vector2[] p = poly.Pieces[k];
                if (Wv[k] == null) { Wv[k] = new Vector2[p.Length]; Wn[k] = new Vector2[p.Length]; }
                PLo[k] = new Vector2(float.MaxValue);
                PHi[k] = new Vector2(float.MinValue);
                for (int i = 0; i < p.Length; i++)
                {
                    Wv[k][i] = Body.GetWorldPoint(p[i]);
                    Wn[k][i] = Body.Rotate(poly.Normals[k][i]);
                    PLo[k] = Vector2.Min(PLo[k], Wv[k][i]);
                    PHi[k] = Vector2.Max(PHi[k], Wv[k][i]);
                }
                Lo = Vector2.Min(Lo, PLo[k]);
                Hi = Vector2.Max(Hi, PHi[k]);
            }
        }
    }
}
