using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    //defines an entity which can belong to a faction (blue or red)
    public interface IAligned
    { 
        #region Properties
        Faction Faction { get; set; }
        #endregion
    }

    //interface for an entity that can be carried around
    interface ICarriable
    {
        #region Properties

        //the current carrier of the entity. If null the entity is free to be picked up
        SquareHeroesEntity Carrier { get; }
        /// <summary>
        /// Exposed so a carrier can move the carried item through the physics engine.
        /// </summary>
        FarseerPhysics.Dynamics.Body Body { get; }

        bool CanCarry { get; }
        #endregion

        #region Methods

        void StartCarry(SquareHeroesEntity carrier);
        void StopCarry(SquareHeroesEntity carrier);
        #endregion
    }//End of interface ICarriable

    //interface for an entity that has health
    interface IHealthy 
    { 
        #region Properties

        bool IsAlive { get; }
        float CurrentHP { get; set; }
        float MaximumHP { get; set; }
        #endregion
         
        #region Methods
        /// <summary>
        /// Returns a float describing the outcome of the hit.
        /// </summary>
        float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Entity implement);
        #endregion
    }//End of interface IHealthy
}//End of namespace
