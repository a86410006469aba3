// Stand-in for the Unity engine (not the real engine): UnityEngine.Random, a seeded pseudo-random source.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static void InitState(int seed) => s_Random = new System.Random(seed);

        // [0, 1] inclusive, as in Unity.
        public static float value => (float)(s_Random.Next(0, 16777217) / 16777216.0);

        // Float range: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max exclusive; when max < min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return s_Random.Next(minInclusive, maxExclusive);
            return maxExclusive + 1 + s_Random.Next(0, minInclusive - maxExclusive);
        }
    }
}
