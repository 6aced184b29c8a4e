/*
 * Holds per-scene zone data on the most recently awakened component and exposes it through static
 * helpers. IsSafeAt and TryGetPoiAt both measure only on the x and z plane, ignoring height. Both
 * return false when no instance exists.
 */
using UnityEngine;

namespace MMO
{
    public class ZoneInfo : MonoBehaviour
    {
        public static ZoneInfo Instance { get; private set; }

        /// <summary>
        /// Awake overwrites Instance every time, so the last copy to wake wins.
        /// </summary>
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public string displayName = "Bölge";
        public int recommendedLevel = 1;
        public bool safeZone = true;
        public float mapWorldSize = 180f;
        public Texture2D mapTexture;
        [Header("Level band")]
        public int levelMin = 1;
        public int levelMax = 10;
        [Header("Roster (non-boss enemy ids placed in this zone) and boss")]
        public string[] roster = new string[0];
        public string bossId = "";
        public Vector3 bossPosition;
        [Header("Named places, event sites")]
        public ZonePoiInfo[] pois = new ZonePoiInfo[0];
        public Vector3[] eventSites = new Vector3[0];
        [Header("Safe area (village square). 0 radius = none")]
        public Vector3 safeCenter;
        public float safeRadius;
        public Vector2[] mainRoad = new Vector2[0];
        public int layoutHash;

        public static bool IsSafeAt(Vector3 p)
        {
            var z = Instance;
            if (z == null) return false;
            // A radius above 0.01 switches to a circle test. For example, with the centre at the
            // origin and a radius of 10, the point (6, 5, 8) gives 36 + 64 = 100, which is not
            // over 100, so it is safe. Otherwise the safeZone flag decides.
            if (z.safeRadius > 0.01f)
            {
                float dx = p.x - z.safeCenter.x, dz = p.z - z.safeCenter.z;
                return dx * dx + dz * dz <= z.safeRadius * z.safeRadius;
            }
            return z.safeZone;
        }

        /// <summary>En yakın POI (üzerinde ya da maxDistance içindeyse).</summary>
        public static bool TryGetPoiAt(Vector3 p, float maxDistance, out ZonePoiInfo poi)
        {
            // poi keeps its default value when nothing qualifies.
            poi = default;
            var z = Instance;
            if (z == null || z.pois == null) return false;
            float best = float.MaxValue;
            bool any = false;
            foreach (var candidate in z.pois)
            {
                var q = candidate;
                float dx = p.x - q.position.x, dz = p.z - q.position.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // A POI qualifies within the larger of maxDistance and its own radius. With
                // maxDistance 5 and radius 12, a distance of 9 is accepted. The nearest qualifier
                // wins, and equal distances keep the earlier entry.
                if (d > Mathf.Max(maxDistance, q.radius)) continue;
                if (d < best) { best = d; poi = q; any = true; }
            }
            return any;
        }
    }
}
