/*
 * Equality comparer for WeaponSlot that uses plain == and the slot's byte value as its hash. A
 * single instance is created on first use and shared.
 */
using System.Collections.Generic;

namespace SquareHeroes.Weapons
{
    public class WeaponSlotEqualityComparer : IEqualityComparer<WeaponSlot>
    {
        private static WeaponSlotEqualityComparer s_instance;
        public static WeaponSlotEqualityComparer Instance
        {
            get
            {
                // Created on first access and returned on every later one.
                if (s_instance == null)
                {
                    s_instance = new WeaponSlotEqualityComparer();
                }
                return s_instance;
            }
        }

        public bool Equals(WeaponSlot x, WeaponSlot y)
        {
            return x == y;
        }

        public int GetHashCode(WeaponSlot obj)
        {
            // WeaponSlot is a byte enum, so each slot's value is its own hash.
            return (byte)obj;
        }
    }
}
