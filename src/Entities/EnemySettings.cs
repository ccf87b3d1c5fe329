using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// One enemy template from the enemy list; level pools pick templates by TemplateName.
    /// </summary>
    public class EnemySettings : SquareHeroesEntitySettings
    {
        public string TemplateName;

        [ContentSerializer(Optional = true)]
        public EnemyBehaviourType BehaviourType;
        [ContentSerializer(Optional = true)]
        public bool AttackClosestPlayer;

        [ContentSerializer(Optional = true)]
        public string HitSound;
        [ContentSerializer(Optional = true)]
        public string AttackSound;
        [ContentSerializer(Optional = true)]
        public string DeathSound;

        [ContentSerializer(Optional = true)]
        public string GibsFile;
        /// <summary>
        /// Chance from 0 to 1 that the gibs burst on death.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float GibsChance = 1;

        /// <summary>
        /// Chance from 0 to 1; the jewel value is picked between the lower and upper bounds.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float JewelDropChance;
        [ContentSerializer(Optional = true)]
        public int JewelDropValueLower;
        [ContentSerializer(Optional = true)]
        public int JewelDropValueUpper;
        [ContentSerializer(Optional = true)]
        public PickupType JewelType;

        /// <summary>
        /// Extra hit points in co-op for each human player after the first.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float PerPlayerExtraHP;
        [ContentSerializer(Optional = true)]
        public float PlayerTouchDamage;
        [ContentSerializer(Optional = true)]
        public bool RandomiseDeathRotation;

        public EnemySettings()
        {
            EntityClass = "SquareHeroes.Entities.Enemy, SquareHeroesTypes";
            CollisionCategories = CollisionCategory.Enemy;
            CollidesWith = CollisionCategory.EnemyCollidesWith;
        }
    }
}
