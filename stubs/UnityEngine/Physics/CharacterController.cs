// Stand-in for Unity: CharacterController (an upright capsule collider moved by Move). Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    /// <summary>
    /// Move shifts the transform and keeps the capsule's bottom on the top of the Ground-layer colliders
    /// below (stepping up at most stepOffset). Walls and slopes are not simulated.
    /// </summary>
    public class CharacterController : Collider
    {
        const float StepOffset = 0.3f;

        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        void Seg(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * MaxScale(false);
            float half = Mathf.Max(0f, height * Mathf.Abs(transform.lossyScale.y) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
        }
        internal override float Cast(Vector3 o, Vector3 d, float r) { Seg(out var a, out var b, out var R); return Physics.RayCapsule(o, d, a, b, R + r); }
        internal override Vector3 Closest(Vector3 p) { Seg(out var a, out var b, out var R); return CapsuleClosest(p, a, b, R); }
        internal override void Aabb(out Vector3 min, out Vector3 max) { Seg(out var a, out var b, out var R); CapsuleAabb(a, b, R, out min, out max); }

        public void Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            Transform t = transform;
            Vector3 from = t.position, to = from + motion;
            Seg(out var a, out _, out var r);
            float foot = a.y - r - from.y;
            isGrounded = false;
            Vector3 probe = new Vector3(to.x, Mathf.Max(from.y, to.y) + foot + StepOffset, to.z);
            if (Physics.Raycast(probe, Vector3.down, out var hit, Mathf.Infinity, LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore)
                && to.y + foot <= hit.point.y + 0.001f)
            {
                to.y = hit.point.y - foot;
                isGrounded = true;
            }
            t.position = to;
            velocity = Time.deltaTime > 0f ? (to - from) / Time.deltaTime : Vector3.zero;
        }
    }
}
