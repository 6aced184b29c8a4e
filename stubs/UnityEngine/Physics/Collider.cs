// Stand-in for Unity: Collider (base of the query shapes). Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A query shape. Every collider registers itself at construction so Physics can find it.</summary>
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        protected Collider() { all.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Entry distance of a unit ray into this shape grown by r, or -1.</summary>
        internal abstract float Cast(Vector3 o, Vector3 d, float r);
        /// <summary>Closest point of the solid to p (p itself when inside).</summary>
        internal abstract Vector3 Closest(Vector3 p);
        /// <summary>World axis-aligned box.</summary>
        internal abstract void Aabb(out Vector3 min, out Vector3 max);

        internal float MaxScale(bool withY)
        {
            Vector3 s = transform.lossyScale;
            float m = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            return withY ? Mathf.Max(m, Mathf.Abs(s.y)) : m;
        }

        /// <summary>Capsule helpers shared by CapsuleCollider and CharacterController (a sphere when a == b).</summary>
        internal static Vector3 CapsuleClosest(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 q = Physics.OnSegment(p, a, b), v = p - q;
            float m = v.magnitude;
            return m <= r ? p : q + v * (r / m);
        }

        internal static void CapsuleAabb(Vector3 a, Vector3 b, float r, out Vector3 min, out Vector3 max)
        {
            Vector3 e = new Vector3(r, r, r);
            min = Vector3.Min(a, b) - e; max = Vector3.Max(a, b) + e;
        }
    }
}
