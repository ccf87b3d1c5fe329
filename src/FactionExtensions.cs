using Microsoft.Xna.Framework;

namespace SquareHeroes
{
    public static class FactionExtensions
    {
        /// <summary>
        /// The faction's own collision bit (Faction values are CollisionCategory bits).
        /// </summary>
        public static CollisionCategory CollisionCategories(this Faction faction)
        {
            return (CollisionCategory)faction;
        }

        /// <summary>
        /// What bodies of this faction react to: the other faction's bullets. A faction's bullets
        /// take faction.Next().CollidesWith() as their own category.
        /// </summary>
        public static CollisionCategory CollidesWith(this Faction faction)
        {
            switch (faction)
            {
                case Faction.Blue:
                    return CollisionCategory.RedFactionBullets;
                case Faction.Red:
                    return CollisionCategory.BlueFactionBullets;
                default:
                    return CollisionCategory.Default;
            }
        }

        public static Color GetFactionColour(this Faction faction, Color? fallback = null)
        {
            switch (faction)
            {
                case Faction.Blue:
                    return new Color(40, 110, 255);
                case Faction.Red:
                    return new Color(235, 40, 40);
                default:
                    return fallback ?? Color.White;
            }
        }
    }
}
