// Stand-in for Unity: NavMesh queries on a flat world, NavMeshHit, NavMeshPath, NavMeshPathStatus. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>
    /// The walkable surface is the top face of the world boxes of the enabled, non-trigger colliders on
    /// the Ground layer of active objects. Paths are straight lines over it.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        const float Step = 0.25f, Climb = 0.6f;

        /// <summary>Nearest walkable point within maxDistance of sourcePosition.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance * maxDistance;
            bool found = false;
            foreach (var c in Physics.Live(LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
            {
                c.Aabb(out var min, out var max);
                Vector3 p = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), max.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float d = (p - sourcePosition).sqrMagnitude;
                if (d <= best) { best = d; hit.position = p; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Walks the line over the surface; true when it leaves the surface before the target, with hit
        /// at the last walkable point. False with hit at the target otherwise.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!SamplePosition(sourcePosition, out var at, Climb, areaMask)) { hit.position = sourcePosition; return true; }
            Vector3 last = at.position, flat = targetPosition - last;
            flat.y = 0f;
            int n = Mathf.CeilToInt(flat.magnitude / Step);
            for (int i = 1; i <= n; i++)
            {
                Vector3 p = last + flat / n;
                if (!SamplePosition(p, out var h, Climb, areaMask)
                    || new Vector2(h.position.x - p.x, h.position.z - p.z).sqrMagnitude > 1e-6f) { hit.position = last; return true; }
                last = h.position;
            }
            hit.position = last;
            return false;
        }

        /// <summary>A straight path: complete when the line stays on the surface, partial otherwise.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (!SamplePosition(sourcePosition, out _, Climb, areaMask)) { path.status = NavMeshPathStatus.PathInvalid; return false; }
            path.status = Raycast(sourcePosition, targetPosition, out _, areaMask) ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
