/*
 * Holds the look and loadout of computer-controlled players. Foes is a fixed static table of six
 * ready-made definitions, each built with an object initializer.
 */
using Microsoft.Xna.Framework;
using SquareHeroes.Profile;

namespace SquareHeroes
{
    public class BotDefinition
    {
        public string Name;
        public string SkinFile;
        public Color Colour;
        /// <summary>
        /// Every new instance gets its own Loadout. The Foes entries replace it in their
        /// initializers, so for them this default object is created and then dropped.
        /// </summary>
        public Loadout Loadout = new Loadout();
        public ushort Hat;

        /// <summary>
        /// The parameterless constructor lets the object initializers in Foes build each entry.
        /// </summary>
        public BotDefinition()
        {
        }

        #region Foes

        /// <summary>
        /// A single shared, writable array. Changing a field of any entry, such as Colour or
        /// Loadout, changes it for every reader of Foes for the rest of the run.
        /// </summary>
        public static BotDefinition[] Foes = new BotDefinition[]
        {
            new BotDefinition
            {
                // Each entry sets its own name, skin settings path, colour and loadout. Hat is
                // never set, so it stays 0 for every foe.
                Name = "BotName_AlienKing",
                SkinFile = @"Players\Foe1Settings",
                Colour = new Color(164, 217, 38),
                Loadout = new Loadout(0x10, 3, 3, 0, 2)
            },
            new BotDefinition
            {
                Name = "BotName_Robot",
                SkinFile = @"Players\Foe2Settings",
                Colour = new Color(78, 162, 203),
                Loadout = new Loadout(1, 0, 1, 1, 0)
            },
            new BotDefinition
            {
                Name = "BotName_Monster",
                SkinFile = @"Players\Foe3Settings",
                Colour = new Color(203, 80, 80),
                Loadout = new Loadout(0xc, 1, 0, 2, 1)
            },
            new BotDefinition
            {
                Name = "BotName_Octopus",
                SkinFile = @"Players\Foe4Settings",
                Colour = new Color(154, 108, 198),
                Loadout = new Loadout(3, 2, 1, 3, 2)
            },
            new BotDefinition
            {
                Name = "BotName_Bird",
                SkinFile = @"Players\Foe6Settings",
                Colour = new Color(224, 207, 77),
                Loadout = new Loadout(2, 1, 2, 4, 3)
            },
            new BotDefinition
            {
                Name = "BotName_Fish",
                SkinFile = @"Players\Foe5Settings",
                Colour = new Color(205, 114, 43),
                Loadout = new Loadout(10, 2, 3, 0, 2)
            }
        };

        #endregion
    }
}
