/*
 * Default settings for gib entities. They bind the entity to the Gib class and put it in the
 * enemy-gib collision category with the matching collision mask.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SquareHeroes.Entities
    {
    public class GibSettings : SquareHeroesEntitySettings
        {
        public GibSettings ()
            {
            EntityClass = typeof(Gib).FullName + ", SquareHeroesTypes";
            CollisionCategories = CollisionCategory.EnemyGib;
            CollidesWith = CollisionCategory.EnemyGibCollidesWith;
            }
        }
    }
