// Stand-in for the Farseer Physics Engine 3.5 factories (FarseerPhysics.Factories): bodies and fixtures.
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        public static Body CreateBody(World world, Vector2 position = new Vector2(), float rotation = 0, BodyType bodyType = BodyType.Static, object userData = null)
        {
            return new Body(world, position, rotation, userData) { BodyType = bodyType };
        }

        /// <summary>
        /// Farseer's factories throw ArgumentOutOfRangeException for a radius, width or height that
        /// is not above zero. None of these stub factories check their sizes, so a zero size gives
        /// a fixture with zero mass.
        /// </summary>
        public static Body CreateCircle(World world, float radius, float density, Vector2 position = new Vector2(), BodyType bodyType = BodyType.Static, object userData = null)
        {
            Body body = CreateBody(world, position, 0, bodyType, userData);
            FixtureFactory.AttachCircle(radius, density, body);
            return body;
        }

        public static Body CreateRectangle(World world, float width, float height, float density, Vector2 position = new Vector2(), float rotation = 0, BodyType bodyType = BodyType.Static, object userData = null)
        {
            Body body = CreateBody(world, position, rotation, bodyType, userData);
            FixtureFactory.AttachRectangle(width, height, density, Vector2.Zero, body);
            return body;
        }

        public static Body CreatePolygon(World world, Vertices vertices, float density, Vector2 position = new Vector2(), float rotation = 0, BodyType bodyType = BodyType.Static, object userData = null)
        {
            Body body = CreateBody(world, position, rotation, bodyType, userData);
            FixtureFactory.AttachPolygon(vertices, density, body);
            return body;
        }
    }

    public static class FixtureFactory
    {
        public static Fixture AttachPolygon(Vertices vertices, float density, Body body, object userData = null)
        {
            return body.CreateFixture(new PolygonShape(vertices, density), userData);
        }

        public static Fixture AttachCircle(float radius, float density, Body body, object userData = null)
        {
            return AttachCircle(radius, density, body, Vector2.Zero, userData);
        }

        public static Fixture AttachCircle(float radius, float density, Body body, Vector2 offset, object userData = null)
        {
            return body.CreateFixture(new CircleShape(radius, density) { Position = offset }, userData);
        }

        public static Fixture AttachRectangle(float width, float height, float density, Vector2 offset, Body body, object userData = null)
        {
            var v = new Vertices { new Vector2(-width / 2, -height / 2), new Vector2(width / 2, -height / 2),
                new Vector2(width / 2, height / 2), new Vector2(-width / 2, height / 2) };
            v.Translate(offset);
            return body.CreateFixture(new PolygonShape(v, density), userData);
        }
    }
}
