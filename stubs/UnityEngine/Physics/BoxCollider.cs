// Stand-in for Unity: BoxCollider. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    /// <summary>An oriented box from the transform's position, rotation and lossy scale.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half
        {
            get { Vector3 h = Vector3.Scale(size * 0.5f, transform.lossyScale); return new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)); }
        }

        internal override float Cast(Vector3 o, Vector3 d, float r)
        {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 lo = inv * (o - transform.TransformPoint(center)), ld = inv * d, h = Half;
            if (r <= 0f) return Physics.RayBox(lo, ld, h);
            // The box grown by r: three slabs grown along one axis each, plus twelve edge capsules.
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 e = h; e[i] += r;
                best = Physics.Min(best, Physics.RayBox(lo, ld, e));
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int s = 0; s < 4; s++)
                {
                    Vector3 a = Vector3.zero;
                    a[j] = (s & 1) == 0 ? h[j] : -h[j];
                    a[k] = (s & 2) == 0 ? h[k] : -h[k];
                    Vector3 b = a; a[i] = -h[i]; b[i] = h[i];
                    best = Physics.Min(best, Physics.RayCapsule(lo, ld, a, b, r));
                }
            }
            return best;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Quaternion rot = transform.rotation;
            Vector3 c = transform.TransformPoint(center), l = Quaternion.Inverse(rot) * (p - c), h = Half;
            Vector3 k = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return k == l ? p : c + rot * k;
        }

        internal override void Aabb(out Vector3 min, out Vector3 max)
        {
            Quaternion rot = transform.rotation;
            Vector3 h = Half, c = transform.TransformPoint(center), e = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = Vector3.zero; axis[i] = h[i];
                Vector3 w = rot * axis;
                e += new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z));
            }
            min = c - e; max = c + e;
        }
    }
}
