using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ExtensionMethods
{
    /// <summary>
    /// Helpers used all over the game, callable as Utils.X(value, ...) or as value.X(...).
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// "TITANIUM_STORAGE" gives "TitaniumStorage".
        /// </summary>
        public static string EnumNameToCamelCase(this string enumName)
        {
            StringBuilder result = new StringBuilder(enumName.Length);
            foreach (string part in enumName.Split('_'))
            {
                if (part.Length > 0)
                {
                    result.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1).ToLowerInvariant());
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// "SHIELD_PIERCING" gives "shieldPiercing".
        /// </summary>
        public static string EnumNameToCamelCaseStartingLower(this string enumName)
        {
            string camelCase = enumName.EnumNameToCamelCase();
            return camelCase.Length == 0 ? camelCase : char.ToLowerInvariant(camelCase[0]) + camelCase.Substring(1);
        }

        /// <summary>
        /// "shieldPiercing" or "ShieldPiercing" gives "SHIELD_PIERCING".
        /// </summary>
        public static string CamelCaseToEnum(this string camelCase)
        {
            StringBuilder result = new StringBuilder(camelCase.Length + 4);
            for (int i = 0; i < camelCase.Length; i++)
            {
                if (i > 0 && char.IsUpper(camelCase[i]))
                {
                    result.Append('_');
                }
                result.Append(char.ToUpperInvariant(camelCase[i]));
            }
            return result.ToString();
        }

        /// <summary>
        /// A fixed duration in units, largest first, e.g. 3725 s with decimals 2 gives "1h 2m".
        /// decimals is the number of units shown; forceDisplayingHours starts at hours below a
        /// day. Negative durations show as 0.
        /// </summary>
        public static string FormatAsDurationStatic(this int seconds, int decimals = 3, bool forceDisplayingHours = false)
        {
            seconds = Math.Max(0, seconds);
            int[] values = { seconds / 86400, seconds / 3600 % 24, seconds / 60 % 60, seconds % 60 };
            string[] units = { "d", "h", "m", "s" };
            int first = 0;
            while (first < 3 && values[first] == 0 && !(forceDisplayingHours && first == 1))
            {
                first++;
            }
            List<string> parts = new List<string>();
            for (int i = first; i < units.Length && i < first + Math.Max(1, decimals); i++)
            {
                if (values[i] > 0 || i == first)
                {
                    parts.Add(values[i] + units[i]);
                }
            }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// A running countdown: "mm:ss", from an hour on "h:mm:ss", from a day on "1d 04:05:06".
        /// Negative durations show as 0.
        /// </summary>
        public static string FormatAsDurationDynamic(this int seconds)
        {
            seconds = Math.Max(0, seconds);
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (time.Days > 0)
            {
                return string.Format("{0}d {1:00}:{2:00}:{3:00}", time.Days, time.Hours, time.Minutes, time.Seconds);
            }
            if (time.Hours > 0)
            {
                return string.Format("{0}:{1:00}:{2:00}", time.Hours, time.Minutes, time.Seconds);
            }
            return string.Format("{0:00}:{1:00}", time.Minutes, time.Seconds);
        }

        /// <summary>
        /// Numbers from 10,000 on are shortened: 12345 gives "12.3K", 2500000 gives "2.5M".
        /// </summary>
        public static string FormatBigNumber(this int number)
        {
            double abs = Math.Abs((double)number);
            if (abs >= 1000000000)
            {
                return (number / 1000000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            }
            if (abs >= 1000000)
            {
                return (number / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }
            if (abs >= 10000)
            {
                return (number / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Roman numeral of a positive number, e.g. 14 gives "XIV"; other numbers stay digits.
        /// </summary>
        public static string ToRoman(this int number)
        {
            if (number <= 0)
            {
                return number.ToString();
            }
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                for (; number >= values[i]; number -= values[i])
                {
                    result.Append(numerals[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Seconds from 1970-01-01 UTC to the time, read as UTC.
        /// </summary>
        public static double TotalSeconds(this DateTime time)
        {
            return (time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static float NumericSin(float x)
        {
            return (float)Math.Sin(x);
        }

        /// <summary>
        /// A random element, or the default value for an empty list.
        /// </summary>
        public static T RandomElement<T>(this IList<T> list)
        {
            return list.Count == 0 ? default(T) : list[UnityEngine.Random.Range(0, list.Count)];
        }

        /// <summary>
        /// The rooms of ship whose floor area (x and z) the circle of radius around center
        /// touches.
        /// </summary>
        public static List<Room> GetRoomsTouchedByAOE(this Ship ship, Vector3 center, float radius)
        {
            List<Room> touched = new List<Room>();
            foreach (Room room in ship.Rooms)
            {
                Vector3 corner = room.transform.position;
                IntVector2 size = room.data.roomType.Size();
                float dx = center.x - Mathf.Clamp(center.x, corner.x, corner.x + size.x);
                float dz = center.z - Mathf.Clamp(center.z, corner.z, corner.z + size.y);
                if (dx * dx + dz * dz <= radius * radius)
                {
                    touched.Add(room);
                }
            }
            return touched;
        }

        /// <summary>
        /// Moves the object onto the grid of its parent (a ship's room container), whose cells are
        /// one unit wide in x and z.
        /// </summary>
        public static void SnapToGrid(this GameObject gameObject)
        {
            Vector3 position = gameObject.transform.localPosition;
            gameObject.transform.localPosition = new Vector3(Mathf.Round(position.x), position.y, Mathf.Round(position.z));
        }

        public static void SetStaticRecursive(this Transform transform, bool isStatic)
        {
            transform.gameObject.isStatic = isStatic;
            foreach (Transform child in transform)
            {
                child.SetStaticRecursive(isStatic);
            }
        }
    }
}
