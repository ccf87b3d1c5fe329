using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Gnomic.Entities;
using Gnomic.Physics;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings shared by every entity with health, a physics body and clip animations.
    /// </summary>
    public class SquareHeroesEntitySettings : ClipEntity3DSettings
    {
        /// <summary>
        /// Speed cap in metres per second; zero or less means no cap.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float MaxSpeed;
        [ContentSerializer(Optional = true)]
        public float MoveForce;
        [ContentSerializer(Optional = true)]
        public float HitPointsMax = 100;

        /// <summary>
        /// Comma-separated animation names.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public string DeathAnims;
        [ContentSerializer(Optional = true)]
        public string HitAnims;
        [ContentSerializer(Optional = true)]
        public string AttackAnims;

        [ContentSerializer(Optional = true)]
        public ThrusterSettings ThrusterSettings;

        /// <summary>
        /// Builds one body per clip joint from the clip's collision shapes instead of using
        /// Physics alone.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool UseClipCollisions;
        [ContentSerializer(Optional = true)]
        public PhysicsStructureSettings Physics;
        [ContentSerializer(Optional = true)]
        public bool RotateWithPhysics;

        /// <summary>
        /// Seconds from death to deactivation; negative means the death animation decides.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float DeathDurationOverride = -1f;
        [ContentSerializer(Optional = true)]
        public bool DeathDisablePhysics;

        /// <summary>
        /// Zero keeps the categories of the body settings.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public CollisionCategory CollisionCategories;
        [ContentSerializer(Optional = true)]
        public CollisionCategory CollidesWith;

        [ContentSerializer(Optional = true)]
        public List<Vector2> EditableVerts = new List<Vector2>();

        /// <summary>
        /// Degrees when the body is created.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float Rotation;
        [ContentSerializer(Optional = true)]
        public Vector2 Scale = Vector2.One;
    }
}
