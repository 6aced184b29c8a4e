// Stand-in for Unity: Random. Written from the game's calls and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    /// <summary>Static random source; deterministic after InitState.</summary>
    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }

        /// <summary>Float in [0, 1].</summary>
        public static float value => (float)(rng.Next(0x1000001) / (double)0x1000000);

        /// <summary>Float between min and max, both inclusive.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>Int from min (inclusive) to max (exclusive); min when they are equal.</summary>
        public static int Range(int min, int max)
        {
            if (min < max) return min + (int)(rng.NextInt64((long)max - min));
            if (min > max) return min - (int)(rng.NextInt64((long)min - max));
            return min;
        }

        public static Vector3 insideUnitSphere
        {
            get { Vector3 p; do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f); return p; }
        }
        public static Vector2 insideUnitCircle
        {
            get { Vector2 p; do p = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f); return p; }
        }
        public static Vector3 onUnitSphere
        {
            get { Vector3 p; do p = insideUnitSphere; while (p.sqrMagnitude < 1e-4f); return p.normalized; }
        }
        public static Quaternion rotation
        {
            get { Quaternion q; float n; do { q = new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); n = Quaternion.Dot(q, q); } while (n > 1f || n < 1e-4f); return q.normalized; }
        }
    }
}
