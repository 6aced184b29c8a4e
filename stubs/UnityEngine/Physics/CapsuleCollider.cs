// Stand-in for Unity: CapsuleCollider. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    /// <summary>Upright along the transform's Y axis (direction 1).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        void Seg(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * MaxScale(false);
            float half = Mathf.Max(0f, height * Mathf.Abs(transform.lossyScale.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), up = transform.rotation * Vector3.up * half;
            a = c - up; b = c + up;
        }
        internal override float Cast(Vector3 o, Vector3 d, float r) { Seg(out var a, out var b, out var R); return Physics.RayCapsule(o, d, a, b, R + r); }
        internal override Vector3 Closest(Vector3 p) { Seg(out var a, out var b, out var R); return CapsuleClosest(p, a, b, R); }
        internal override void Aabb(out Vector3 min, out Vector3 max) { Seg(out var a, out var b, out var R); CapsuleAabb(a, b, R, out min, out max); }
    }
}
