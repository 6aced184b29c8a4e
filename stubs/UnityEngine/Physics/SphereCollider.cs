// Stand-in for Unity: SphereCollider. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxScale(true);
        internal override float Cast(Vector3 o, Vector3 d, float r) => Physics.RayCapsule(o, d, C, C, R + r);
        internal override Vector3 Closest(Vector3 p) => CapsuleClosest(p, C, C, R);
        internal override void Aabb(out Vector3 min, out Vector3 max) => CapsuleAabb(C, C, R, out min, out max);
    }
}
