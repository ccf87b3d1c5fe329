/*
 * Points an arrow entity at an objective in world space. TrackEntity binds the arrow to a target
 * entity and an offset, shows it and subscribes to the target's Deactivated event, which later
 * hides the arrow by deactivating it. Each Update moves the arrow to the target's position plus
 * the offset, then hides it while the target is a dead SquareHeroesEntity or an Artifact that is
 * carried or being collected.
 */
using Microsoft.Xna.Framework;
using Gnomic.Entities;
using Gnomic.Graphics;
using Gnomic.Physics;
using Gnomic;
namespace SquareHeroes.Entities
{
    public class ObjectiveArrow : ClipEntity3D
    {
        Vector2 worldOffset;
        Entity trackingEntity;

        /// <summary>
        /// Only SquareHeroesEntity and Teleporter targets supply a position; for any other target
        /// the offset alone is used as a world position.
        /// </summary>
        Vector2 GetPosition()
        {
            SquareHeroesEntity she = trackingEntity as SquareHeroesEntity;
            if (she != null)
                return she.Position + worldOffset;

            Teleporter gte = trackingEntity as Teleporter;
            if (gte != null)
                return gte.Position + worldOffset;

            return worldOffset;
        }

        public void TrackEntity(Entity entity, Vector2 offset)
        {
            worldOffset = offset;
            // A reused arrow lets go of its previous target, whose deactivation no longer reaches it.
            if (trackingEntity != null)
                trackingEntity.Deactivated -= new System.Action<Entity>(trackingEntity_Deactivated);
            trackingEntity = entity;
            // entity must be non-null, or this subscription throws NullReferenceException.
            trackingEntity.Deactivated += new System.Action<Entity>(trackingEntity_Deactivated);

            Activate();
            IsVisible = true;
            Position = GetPosition();
        }

        void trackingEntity_Deactivated(Entity obj)
        {
            // The reference is kept after unsubscribing, so TrackEntity will remove this handler
            // again; removing a handler that is not subscribed does nothing.
            trackingEntity.Deactivated -= new System.Action<Entity>(trackingEntity_Deactivated);
            if (IsActivated)
                Deactivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            Position = GetPosition();
            // Visibility is reset to true every frame, so the checks below only hide the arrow for
            // as long as their condition holds.
            IsVisible = true;
            SquareHeroesEntity she = trackingEntity as SquareHeroesEntity;
            if (she != null)
            {
                if (!she.IsAlive)
                    IsVisible = false;
            }

            Artifact artifact = trackingEntity as Artifact;
            if (artifact != null)
            {
                if (artifact.Carrier != null || artifact.IsCollecting)
                    IsVisible = false;
            }
        }
    }
}
