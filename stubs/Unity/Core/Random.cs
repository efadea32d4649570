// Stand-in for Unity's UnityEngine.Random: a seeded random number source.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random random = new System.Random();

        public static void InitState(int seed) { random = new System.Random(seed); }

        /// <summary>
        /// NextDouble stays below 1, so this value and Range(float, float), which uses the same
        /// call, reach 1 or max only through float rounding; Unity includes both ends.
        /// </summary>
        public static float value { get { return (float)random.NextDouble(); } }

        // The float version includes max; the int version excludes it, as Unity's does.
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : random.Next(min, max); }

        public static Vector2 insideUnitCircle
        {
            get { float angle = Range(0f, 2f * Mathf.PI), radius = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius); }
        }

        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), angle = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z); }
        }

        public static Vector3 insideUnitSphere { get { return onUnitSphere * Mathf.Pow(value, 1f / 3f); } }

        public static Quaternion rotation { get { return Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)); } }
    }
}
