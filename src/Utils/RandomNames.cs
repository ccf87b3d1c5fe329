using Gnomic.Util;

namespace SquareHeroes.Utils
{
    /// <summary>
    /// Random names for bots and guest profiles, made of a first and a second part.
    /// </summary>
    public static class RandomNames
    {
        private static readonly string[] firstParts =
        {
            "Captain", "Doctor", "Lucky", "Mighty", "Silent", "Brave", "Sneaky", "Turbo",
            "Major", "Happy", "Grumpy", "Rusty",
        };

        private static readonly string[] secondParts =
        {
            "Badger", "Toast", "Noodle", "Pixel", "Rocket", "Waffle", "Goose", "Sprout",
            "Pickle", "Blaster", "Square", "Nugget",
        };

        public static string GetRandomName()
        {
            return firstParts[Rand.Next(firstParts.Length)] + secondParts[Rand.Next(secondParts.Length)];
        }
    }
}
