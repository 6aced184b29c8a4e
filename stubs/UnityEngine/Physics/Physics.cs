// Stand-in for Unity: Physics scene queries (no simulation), RaycastHit, QueryTriggerInteraction. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>
    /// Queries over the registered colliders that are enabled, on active objects, in the layer mask and
    /// not triggers when triggers are ignored. A ray or sweep does not hit a collider it starts inside,
    /// except the NonAlloc sphere cast, which reports it at distance 0 as Unity does.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        /// <summary>Unsorted, as in Unity.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            Vector3 d = direction.normalized;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if ((c.Closest(origin) - origin).sqrMagnitude <= radius * radius)
                    results[n++] = new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c };
                else if (d != Vector3.zero && Hit(c, origin, d, radius, maxDistance, out var h)) results[n++] = h;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapCapsuleNonAlloc(position, position, radius, results, layerMask, queryTriggerInteraction);

        /// <summary>The capsule is the sphere swept from point0 to point1.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            Vector3 d = point1 - point0;
            float len = d.magnitude;
            d = len > 1e-6f ? d / len : Vector3.zero;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if ((c.Closest(point0) - point0).sqrMagnitude <= radius * radius
                    || (len > 1e-6f && Hit(c, point0, d, radius, len, out _))) results[n++] = c;
            }
            return n;
        }

        /// <summary>Only affects simulated contacts, which the stand-in has none of.</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) { }

        // ---- internals ----

        /// <summary>Colliders a query may see; destroyed ones are dropped from the registry first.</summary>
        internal static List<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            Collider.all.RemoveAll(c => c == null);
            var list = new List<Collider>();
            foreach (var c in Collider.all)
                if (c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) list.Add(c);
            return list;
        }

        static bool Nearest(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q, out RaycastHit best)
        {
            best = default;
            Vector3 d = dir.normalized;
            if (d == Vector3.zero) return false;
            bool any = false;
            foreach (var c in Live(mask, q))
            {
                if ((c.Closest(o) - o).sqrMagnitude <= r * r + 1e-10f) continue;
                if (Hit(c, o, d, r, any ? best.distance : max, out var h)) { best = h; any = true; }
            }
            return any;
        }

        /// <summary>Ray (r = 0) or sphere sweep against one collider that does not contain the start.</summary>
        static bool Hit(Collider c, Vector3 o, Vector3 d, float r, float max, out RaycastHit h)
        {
            h = default;
            float t = c.Cast(o, d, r);
            if (t < 0f || t > max) return false;
            Vector3 at = o + d * t, back = o + d * (t - 1e-3f), n = back - c.Closest(back);
            h = new RaycastHit
            {
                point = r > 0f ? c.Closest(at) : at,
                normal = n.sqrMagnitude > 0f ? n.normalized : -d,
                distance = t,
                collider = c,
            };
            return true;
        }

        internal static float Min(float a, float b) => b < 0f ? a : a < 0f ? b : Math.Min(a, b);

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), h = b * b - (Vector3.Dot(oc, oc) - r * r);
            if (h < 0f) return -1f;
            float t = -b - (float)Math.Sqrt(h);
            return t >= 0f ? t : -1f;
        }

        /// <summary>Entry distance of a unit ray into the capsule a-b of radius r, or -1.</summary>
        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float best = Min(RaySphere(o, d, a, r), RaySphere(o, d, b, r));
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (baba < 1e-10f || A < 1e-10f) return best;
            float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba, h = B * B - A * C;
            if (h < 0f) return best;
            float t = (-B - (float)Math.Sqrt(h)) / A, y = baoa + t * bard;
            return t >= 0f && y > 0f && y < baba ? Min(best, t) : best;
        }

        /// <summary>Entry distance of a unit ray into the box of half size h centred at the origin, or -1.</summary>
        internal static float RayBox(Vector3 o, Vector3 d, Vector3 h)
        {
            float tn = float.NegativeInfinity, tf = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (Math.Abs(o[i]) > h[i]) return -1f; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                tn = Math.Max(tn, Math.Min(t1, t2)); tf = Math.Min(tf, Math.Max(t1, t2));
            }
            return tn <= tf && tn >= 0f ? tn : -1f;
        }
    }
}
