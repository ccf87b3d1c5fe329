// Stand-in for the Gnomic engine's physics glue (Gnomic.Physics): the per-level PhysicsSystem that
// owns and steps the physics World and answers terrain ray casts, and the settings objects that
// create bodies and fixtures in it.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;

namespace Gnomic.Physics
{
    public class PhysicsSystem
    {
        public PhysicsSystem(GameScreen screen, float gravity)
        {
            World = new World(new Vector2(0, gravity));
        }

        public World World { get; set; }

        internal void Step(float dt)
        {
            if (dt > 0)
                World.Step(Math.Min(dt, 1 / 20f));
        }

        public bool RayTerrainCollide(Vector2 a, Vector2 b, Category cat)
        {
            return RayTerrainCollide(ref a, ref b, cat);
        }

        public bool RayTerrainCollide(ref Vector2 a, ref Vector2 b, Category cat)
        {
            float fraction;
            Vector2 point, normal;
            return RayTerrainCollide(ref a, ref b, cat, out fraction, out point, out normal);
        }

        /// <summary>True when the segment a-b hits a fixture in cat; gives the nearest hit.</summary>
        public bool RayTerrainCollide(ref Vector2 a, ref Vector2 b, Category cat, out float fraction, out Vector2 point, out Vector2 normal)
        {
            bool hit = false;
            float bestFraction = 1;
            Vector2 bestPoint = b, bestNormal = Vector2.Zero;
            if (a != b)
            {
                World.RayCast((fixture, p, n, f) =>
                {
                    if ((fixture.CollisionCategories & cat) == 0)
                        return -1;
                    hit = true;
                    bestFraction = f;
                    bestPoint = p;
                    bestNormal = n;
                    return f;
                }, a, b);
            }
            fraction = bestFraction;
            point = bestPoint;
            normal = bestNormal;
            return hit;
        }
    }

    public class FixtureSettings
    {
        public FixtureSettings()
        {
            CollisionCategories = Category.Cat1;
            CollidesWith = Category.All;
            Density = 1;
        }

        /// <summary>Polygon in body-local metres.</summary>
        public Vector2[] Verts { get; set; }
        public Category CollisionCategories { get; set; }
        public Category CollidesWith { get; set; }
        public float Density { get; set; }
        public float Restitution { get; set; }

        internal void Attach(Body body, Vector2[] verts)
        {
            if (verts == null || verts.Length < 3)
                return;
            Fixture f = FixtureFactory.AttachPolygon(new Vertices(verts), Density, body);
            f.CollisionCategories = CollisionCategories;
            f.CollidesWith = CollidesWith;
            f.Restitution = Restitution;
        }
    }

    public class BodySettings
    {
        public BodySettings()
        {
            Fixtures = new List<FixtureSettings>();
        }

        /// <summary>Joint of the animation clip this body belongs to (see PhysicsStructureSettings.TryFindBodyByAttachmentId).</summary>
        public int AttachmentId { get; set; }
        public bool IsStatic { get; set; }
        public bool IgnoreGravity { get; set; }
        public List<FixtureSettings> Fixtures { get; set; }

        /// <summary>
        /// A body at pos with one fixture per settings fixture; each extra polygon in verts becomes
        /// a further fixture made like the first settings fixture.
        /// </summary>
        public Body CreateBody(World w, Vector2 pos = default(Vector2), bool enabled = true, List<Vector2[]> verts = null)
        {
            Body body = BodyFactory.CreateBody(w, pos);
            body.IsStatic = IsStatic;
            body.IgnoreGravity = IgnoreGravity;
            foreach (FixtureSettings fs in Fixtures)
                fs.Attach(body, fs.Verts);
            if (verts != null)
            {
                FixtureSettings template = Fixtures.Count > 0 ? Fixtures[0] : new FixtureSettings();
                foreach (Vector2[] v in verts)
                    template.Attach(body, v);
            }
            body.Enabled = enabled;
            return body;
        }
    }

    public class PhysicsStructureSettings
    {
        public PhysicsStructureSettings()
        {
            Bodies = new List<BodySettings>();
        }

        public List<BodySettings> Bodies { get; set; }

        public PhysicsStructure CreateStructure(World w, Vector2 pos, bool enabled)
        {
            var structure = new PhysicsStructure(pos);
            AddToStructure(structure, w, pos, enabled);
            return structure;
        }

        public void AddToStructure(PhysicsStructure s, World w, Vector2 offset, bool enabled)
        {
            foreach (BodySettings bs in Bodies)
                s.Bodies.Add(bs.CreateBody(w, offset, enabled));
        }

        public bool TryFindBodyByAttachmentId(int id, out BodySettings settings)
        {
            settings = Bodies.Find(b => b.AttachmentId == id);
            return settings != null;
        }
    }

    /// <summary>A group of bodies made together, enabled, disabled and destroyed together.</summary>
    public class PhysicsStructure
    {
        bool enabled = true;

        public PhysicsStructure(Vector2 pos)
        {
            Bodies = new List<Body>();
        }

        public List<Body> Bodies { get; set; }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                foreach (Body b in Bodies)
                    b.Enabled = value;
            }
        }

        public void Destroy()
        {
            foreach (Body b in Bodies)
                b.Dispose();
            Bodies.Clear();
        }
    }
}
