/*
 * Defines the per-shot data sent over the network when a projectile is fired, and the
 * content-loaded tuning of a projectile type. ProjectileFireDetail writes its four fields to an
 * XNA packet in one fixed order, and ReadFromPacket must read them back in that same order.
 * ProjectileSettings adds fields that content files may omit, which then keep their initial
 * values. Its constructor sets EntityClass to an assembly-qualified type name.
 */
using System.Collections.Generic;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Dynamics;
using Gnomic.Diagnostics;
using Microsoft.Xna.Framework.Graphics;
using Gnomic;
using Gnomic.Util;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using FarseerPhysics.Factories;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// Field order in WriteToPacket and ReadFromPacket must stay identical; the layout is two
    /// Vector2s, a float and a byte.
    /// </summary>
    public struct ProjectileFireDetail
    {
        internal Vector2 Pos;
        internal Vector2 AdditionalV;
        internal float Rotation;
        /// <summary>
        /// One byte, so the sequence wraps after 255.
        /// </summary>
        internal byte FiredSeq;

        /// <summary>
        /// Writes 8 + 8 + 4 + 1 = 21 bytes of payload: two Vector2s of two floats each, one float
        /// and one byte.
        /// </summary>
        public void WriteToPacket(Microsoft.Xna.Framework.Net.PacketWriter writer)
        {
            writer.WriteVector2(Pos);
            writer.WriteVector2(AdditionalV);
            writer.WriteSingle(Rotation);
            writer.WriteByte(FiredSeq);
        }

        public static ProjectileFireDetail ReadFromPacket(Microsoft.Xna.Framework.Net.PacketReader reader)
        {
            // Object initializer members are assigned in written order, so the reads run in the
            // same sequence as WriteToPacket's writes.
            return new ProjectileFireDetail()
            {
                Pos = reader.ReadVector2(),
                AdditionalV = reader.ReadVector2(),
                Rotation = reader.ReadSingle(),
                FiredSeq = reader.ReadByte()
            };
        }
    }

    public class ProjectileSettings : SquareHeroesEntitySettings
    {
        /// <summary>
        /// Optional lets a content file leave the element out; the field then keeps its
        /// initializer, here 15.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float FireSpeed = 15;
        [ContentSerializer(Optional = true)]
        public float MaxLife = 5.0f;

        [ContentSerializer(Optional = true)]
        public float AngularVelocity;
        [ContentSerializer(Optional = true)]
        public bool RotateWithVelocity;

        [ContentSerializer(Optional = true)]
        public ImpactBehaviour ImpactBehaviour;

        [ContentSerializer(Optional = true)]
        public float ImpactDamage = 1;

        [ContentSerializer(Optional = true)]
        public bool IsExplosive;
        /// <summary>
        /// Damage and radius apply only when IsExplosive is set.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float ExplosionDamage = 100.0f;
        [ContentSerializer(Optional = true)]
        public float ExplosionRadius = 5.0f;
        [ContentSerializer(Optional = true)]
        public float ExplosionFalloff = 2.0f;

        /// <summary>
        /// Stays null when the content omits it, since no initializer creates a list.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<Gnomic.Entities.ParticleEmitterSettings> TrailParticles;

        public ProjectileSettings()
        {
            // Uses the "Type,Assembly" form, so it has to change along with any rename of the
            // Projectile type or its assembly.
            EntityClass = "SquareHeroes.Weapons.Projectile,SquareHeroesTypes";
        }
    }
}
