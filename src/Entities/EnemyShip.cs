using Gnomic.Entities;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Flying enemy that ignores terrain and, when killed, releases the entity it carries (an
    /// objective artifact) where it died.
    /// </summary>
    public class EnemyShip : Enemy
    {
        public Entity EntityToSpawnOnDeath;

        public override Faction Faction
        {
            get { return base.Faction; }
            set
            {
                if (Faction != value)
                {
                    base.Faction = value;
                    // Same as other enemies but without terrain, so the ship flies through it.
                    CollidesWith = CollisionCategory.EnemyShipCollidesWith | value.CollidesWith();
                }
            }
        }

        protected override void OnKilled()
        {
            base.OnKilled();

            if (EntityToSpawnOnDeath != null)
            {
                SquareHeroesEntity carried = EntityToSpawnOnDeath as SquareHeroesEntity;
                if (carried != null)
                    carried.SetPosition(Position);
                if (!EntityToSpawnOnDeath.IsActivated)
                    EntityToSpawnOnDeath.Activate();
                // Pooled ships are reused, so the carried entity is released only once.
                EntityToSpawnOnDeath = null;
            }
        }
    }
}
