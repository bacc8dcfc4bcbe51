// Stand-in for UnityEngine.Random (Unity engine random numbers), written from the plug-in's calls.
namespace UnityEngine
{
    /// <summary>The engine's shared random source. InitState seeds it so runs repeat.</summary>
    public static class Random
    {
        const int Steps = 1 << 24;
        static System.Random _rng = new System.Random();

        public static void InitState(int seed) => _rng = new System.Random(seed);

        /// <summary>0..1, both ends included.</summary>
        public static float value => _rng.Next(0, Steps + 1) / (float)Steps;

        /// <summary>min..max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>min..max-1; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);

        /// <summary>A uniform point in the unit disc.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        /// <summary>A uniform point in the unit ball.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
