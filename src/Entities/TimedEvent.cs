/*
 * Defines scheduled level events and what each one does when a LevelController fires it. Every
 * event has a Time and an optional EventDone callback, and the base DoEvent raises that callback.
 * The subclasses spawn an enemy that carries an artifact, spawn a pickup at an entity's offset, or
 * respawn a player instantly or after a delay. Each subclass chooses whether the callback runs
 * before or after its own work.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using Gnomic.Entities;

namespace SquareHeroes.Entities
{
    public class TimedEvent : IEditableObject
    {
        /// <summary>
        /// When the event is due; it is serialized with the event, unlike the
        /// ContentSerializerIgnore members below.
        /// </summary>
        public double Time;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }
         
        [ContentSerializerIgnore]
        public Action<TimedEvent> EventDone;

        /// <summary>
        /// Raises EventDone if a handler is attached; subclasses call this as part of their own
        /// DoEvent.
        /// </summary>
        public virtual void DoEvent(LevelController controller)
        {
            if (EventDone != null)
                EventDone(this);
        }
    }

    public class SpawnEnemyWithArtifactEvent : TimedEvent
    {
        public string ArtifactName;
        public string PoolName;
        public Vector2 Position;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);
            // Spawns from the named pool, gives the enemy the named Artifact to spawn on death,
            // and tracks it as an objective with a (0, 4) offset.
            EnemyShip enemy = controller.SpawnEnemy(PoolName, Position) as EnemyShip;
            enemy.EntityToSpawnOnDeath = controller.ParentScreen.GetEntity<Artifact>(ArtifactName);
            controller.TrackObjectiveEntity(enemy, new Vector2(0, 4));
        }
    }

    public class SpawnLootEvent : TimedEvent
    {
        public PickupType PickupType;
        public SquareHeroesEntity Entity;
        public Vector2 Offset;
        public Vector2 Velocity;
        public float AngularImpulse;

        public override void DoEvent(LevelController controller)
        {
            // Spawn point is the entity's position plus Offset; velocity and spin are applied only
            // if a pickup was actually spawned.
            Pickup pickup = controller.SpawnPickup(PickupType, Entity.Position + Offset);
            if (pickup != null)
            {
                pickup.SetVelocity(Velocity);
                pickup.body.ApplyAngularImpulse(AngularImpulse);
            }
            // The entity reference is dropped once used, so the event does not keep that entity
            // alive, and EventDone is raised only after the spawn.
            Entity = null;

            base.DoEvent(controller);
        }
    }

    public class RespawnPlayerEvent : TimedEvent
    {
        public Player ToRespawn;
        public Vector2 Position;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);

            LevelScreen ls = controller.ParentScreen as LevelScreen;
            // A player who has left the level's player list is not respawned, although EventDone
            // has already fired.
            if (!ls.AllPlayers.Contains(ToRespawn))
            {
                return;
            }

            controller.SpawnPlayerInstantly(ToRespawn, Position);
        }
    }

    public class RespawnPlayerDelayedEvent : TimedEvent
    {
        public Player ToRespawn;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);

            LevelScreen ls = controller.ParentScreen as LevelScreen;
            if (!ls.AllPlayers.Contains(ToRespawn))
            {
                return;
            }

            // After the game has ended, no delayed respawn is started.
            if (controller.IsPostGame)
                return;

            // Unlike RespawnPlayerEvent, the spawn position is chosen by the controller, and the
            // spawn runs over PLAYER_SPAWN_DURATION instead of instantly.
            Vector2 pos = controller.GetSpawnPos(ToRespawn);
            controller.StartSpawningPlayer(ToRespawn, pos, LevelController.PLAYER_SPAWN_DURATION);
        }

    }
}
