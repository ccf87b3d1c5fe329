/*
 * Serializable settings for the level controller entity. Every field declared here is optional in
 * content, so the values set by the constructor and field initialisers stay in place whenever
 * content leaves an entry out.
 */
using System.Collections.Generic;
using Gnomic.Entities;
namespace SquareHeroes.Entities
{
    using Gnomic.Physics;
    using Microsoft.Xna.Framework.Content;

    public class LevelControllerSettings : EntitySettings
    {
        [ContentSerializer(Optional = true)]
        public float ScreenDepthMin;
        [ContentSerializer(Optional = true)]
        public float ScreenDepthMax;
        [ContentSerializer(Optional = true)]
        public float DefaultCameraZ;
        [ContentSerializer(Optional = true)]
        public string CollisionFile;
        [ContentSerializer(Optional = true)]
        public PhysicsStructureSettings Physics;

        /// <summary>
        /// Starts as an empty list rather than null, so code that loops over the pools still runs
        /// when content lists none; the same holds for Pickups and Events.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EnemyPool> Enemies = new List<EnemyPool>();

        [ContentSerializer(Optional = true)]
        public List<PickupsInLevel> Pickups = new List<PickupsInLevel>();

        [ContentSerializer(Optional = true)]
        public List<TimedEvent> Events = new List<TimedEvent>();

        [ContentSerializer(Optional = true)]
        public bool SpawnPlayersByDefault;

        [ContentSerializer(Optional = true)]
        public int MaxObjectiveArrows;

        public LevelControllerSettings()
        {
            EntityClass = "SquareHeroes.Entities.LevelController,SquareHeroesTypes";
            ActivateByDefault = true;
            ScreenDepthMin = 50f;
            ScreenDepthMax = 100f;
            // The camera starts at the near depth bound, which is 50 with the defaults set just
            // above.
            DefaultCameraZ = ScreenDepthMin;
            // Null stands for no collision file and no physics structure until content supplies
            // them.
            CollisionFile = null;
            Physics = null;
        }
    }
}
