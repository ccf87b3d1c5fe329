using System;
using System.Resources;

namespace SquareHeroes
{
    public static class EnumExtensionMethods
    {
        /// <summary>
        /// Looks up "EnumType_Value" (plus "_Singular" when asked) in the resources, falling back
        /// to the plural key and then to the value's own name.
        /// </summary>
        public static string GetTranslatedValue(this Enum value, ResourceManager resources, bool singular = false)
        {
            string key = value.GetType().Name + "_" + value;
            string text = singular ? resources.GetString(key + "_Singular") : null;
            return text ?? resources.GetString(key) ?? value.ToString();
        }

        /// <summary>
        /// The next or previous declared value; at either end it wraps round or stays put.
        /// </summary>
        public static T NextEnumValue<T>(this T value, bool increment, bool wrap = false) where T : struct, Enum
        {
            T[] values = Enum.GetValues<T>();
            int index = Array.IndexOf(values, value) + (increment ? 1 : -1);
            if (wrap)
                index = (index + values.Length) % values.Length;
            else
                index = Math.Clamp(index, 0, values.Length - 1);
            return values[index];
        }

        /// <summary>
        /// The next non-zero declared value, wrapping round, so Faction steps Blue, Red, Blue.
        /// A zero (none) value stays as it is.
        /// </summary>
        public static T Next<T>(this T value) where T : struct, Enum
        {
            if (Convert.ToInt64(value) == 0)
                return value;
            T[] values = Array.FindAll(Enum.GetValues<T>(), v => Convert.ToInt64(v) != 0);
            return values[(Array.IndexOf(values, value) + 1) % values.Length];
        }
    }
}
