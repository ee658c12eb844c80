// Stand-in for Unity's UnityEngine.Random (seedable and deterministic), Pose and ColorUtility.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_random = new System.Random(0);

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>
        /// NextDouble stays below 1, so this never returns 1.0, while Unity's value can.
        /// </summary>
        public static float value => (float)s_random.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static Pose identity => new Pose(Vector3.zero, Quaternion.identity);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }
}
