using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;
using Gnomic.Core.Content;
using SquareHeroes.Resources;
using SquareHeroes.Profile;

namespace SquareHeroes.Menu
    {
    /// <summary>
    /// Sprite-sheet lookup plus the largest hat, weapon and melee sizes, so every item can be drawn
    /// at a scale that keeps pixel sizes consistent within its group.
    /// </summary>
    public static class PlayerSheet
        {

        static Dictionary<String, Rectangle> s_playerSheet;

        static Vector2 s_maxWeaponSize;
        static Vector2 s_maxHatSize;
        static Vector2 s_maxMeleeSize;

        public static void Init (ContentManager content)
            {
            // Runs once; later calls keep the first dictionary and the max sizes already computed.
            if (s_playerSheet != null)
                return;
            s_playerSheet = content.Load<Dictionary<String,Rectangle>> ("Clips\\playerSheetDef");
            // Adds a 1x1 "blank" entry. Add throws if the loaded sheet already has a "blank" key.
            s_playerSheet.Add ("blank", new Rectangle (0, 0, 1, 1));

            //Find the sizes of all the various graphics, this is so they can be scaled and pixel matched consistently

            foreach (var hat in PlayerProfile.Hats)
                {
                // Hats whose graphic is missing from the sheet are skipped and never count toward
                // the max size.
                if (s_playerSheet.ContainsKey (hat.Graphic))
                    {
                    s_maxHatSize.X = Math.Max (s_maxHatSize.X, ((float)s_playerSheet [hat.Graphic].Width));
                    s_maxHatSize.Y = Math.Max (s_maxHatSize.Y, ((float)s_playerSheet [hat.Graphic].Height));
                    }
                }

            foreach (var weaponsetting in PlayerProfile.Weapons)
                {
                string graphic = weaponsetting.WeaponGraphicName;
                if (s_playerSheet.ContainsKey (graphic))
                    {
                    // Melee weapons get their own max because their sprites are sized apart from
                    // ranged weapons.
                    if (weaponsetting.WeaponSlot == WeaponSlot.Melee)
                        {
                        s_maxMeleeSize.X = Math.Max (s_maxMeleeSize.X, ((float)s_playerSheet [graphic].Width));
                        s_maxMeleeSize.Y = Math.Max (s_maxMeleeSize.Y, ((float)s_playerSheet [graphic].Height));
                        }
                    else
                        {
                        s_maxWeaponSize.X = Math.Max (s_maxWeaponSize.X, ((float)s_playerSheet [graphic].Width));
                        s_maxWeaponSize.Y = Math.Max (s_maxWeaponSize.Y, ((float)s_playerSheet [graphic].Height));
                        }
                    }
                }
            }

        public static Vector2 GetScreenSizeWeapon(String graphic, Vector2 targetSize)
            {
            return GetScreenSizeForItem (graphic, targetSize, s_maxWeaponSize);
            }

        public static Vector2 GetScreenSizeMelee (String graphic, Vector2 targetSize)
            {
            return GetScreenSizeForItem (graphic, targetSize, s_maxMeleeSize);
            }

        public static Vector2 GetScreenSizeHat (String graphic, Vector2 targetSize)
            {
            return GetScreenSizeForItem (graphic, targetSize, s_maxHatSize);
            }

        /// <summary>
        /// Returns the screen size for one item. The largest item in its group is fitted inside
        /// targetSize with its aspect kept, and this item is then scaled by the same factor.
        /// Example: max 40x20, target 100x100, item 20x20. The max becomes 100x50 (2.5x), so the
        /// item comes out at 50x50. If Init found no item in the group, maxItemSize is zero and the
        /// divisions below give infinities or NaN.
        /// </summary>
        private static Vector2 GetScreenSizeForItem (String graphic, Vector2 targetSize, Vector2 maxItemSize)
            {
            //Which ever is smaller, X difference or Y difference - then that maintains for both.

            //Construct temp vector where it converts A into B

            Vector2 temp = targetSize / maxItemSize;

            //We need to chose either X of Y to have a certain size, the other dimension will be a lesser proportion to the ASPECT ratio
            float ratio = maxItemSize.X / maxItemSize.Y;

            Vector2 maxSize;

            // The smaller ratio is the tighter axis. That axis fills the target, and the other
            // follows the max aspect ratio.
            if (temp.X < temp.Y)
                {
                //Size depends on the X dimension being freely chosen
                maxSize = new Vector2 (targetSize.X, targetSize.X / ratio);
                }
            else
                {
                //Size depends on the Y dimension being freely chosen
                maxSize = new Vector2 (targetSize.Y * ratio, targetSize.Y);
                }

            //Then you need to figure out for the target graphic, how its aspect ratio is proportional to MAX ASPECT RATIO
            Rectangle itemRect;
            if (!s_playerSheet.TryGetValue (graphic, out itemRect))
                {
                // Graphics missing from the sheet draw at zero size, not full size.
                return Vector2.Zero;
                }
            float itemRatio = (float)itemRect.Width / (float)itemRect.Height;

            // How many times larger the group max is than this item on each axis. Dividing by it
            // scales the item down against the fitted max.
            temp = maxItemSize / new Vector2 (itemRect.Width, itemRect.Height);
            if (temp.X < temp.Y)
                {
                //Size depends on the X dimension being freely chosen
                return new Vector2 (maxSize.X, maxSize.X / itemRatio) / temp.X;
                }
            else
                {
                //Size depends on the Y dimension being freely chosen
                return new Vector2 (maxSize.Y * itemRatio, maxSize.Y) / temp.Y;
                }
            }

        /// <summary>
        /// Returns an empty Rectangle, all zeros, when the graphic is unknown.
        /// </summary>
        internal static Rectangle GetGraphicRect(String graphic)
            {
            Rectangle rect;
            s_playerSheet.TryGetValue (graphic, out rect);
            return rect;
            }
        }
    }
