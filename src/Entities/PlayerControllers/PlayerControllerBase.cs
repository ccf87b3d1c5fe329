/*
 * Base for objects that drive a Player: it keeps the player given to the constructor and offers
 * empty virtual lifecycle hooks (initialise, physics creation, activation, respawn, loadout
 * changes) that subclasses override only as needed.
 */
namespace SquareHeroes.Entities.PlayerControllers
{
    public abstract class PlayerControllerBase
    {
        internal const float MIN_HP_RATIO_DELTA = 0.05f;
        internal const float MIN_AMMO_RATIO_DELTA = 0.05f;

        protected Player player;

        public PlayerControllerBase(Player p)
        {
            player = p;
        }

        public virtual void Initialise()
        {
        }

        public virtual void OnPostInitialise()
        {
        }

        public virtual void OnCreatePhysics()
        {
        }

        public virtual void OnActivate()
        {
        }

        public virtual void OnDeactivate()
        {
        }
        
        public virtual void ToggleDeathmatchCollisions()
        {
        }
        
        public virtual void OnRespawnActivatedPlayer()
        {
        }

        public virtual void ApplyWeaponLoadoutChanges()
        {
        }

        /// <summary>
        /// Called every frame with elapsed time dt; the only member a subclass must supply.
        /// </summary>
        public abstract void Update(float dt);

        public virtual bool IsRadialMenuActive { get { return false; } }
    }
}
