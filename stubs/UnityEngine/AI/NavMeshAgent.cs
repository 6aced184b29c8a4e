// Stand-in for Unity: NavMeshAgent walking straight over the flat NavMesh each frame. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance,
    }

    /// <summary>
    /// Each frame the agent snaps onto the NavMesh and, with a path and not stopped, walks straight to
    /// its destination at speed until within stoppingDistance (the path ends on reaching the point).
    /// The transform sits baseOffset above the agent while updatePosition is on. Acceleration and
    /// avoidance settings are held only.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        const float Snap = 4f;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; private set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;

        Vector3 dest, sim;
        bool syncPos = true;

        /// <summary>Off: the agent moves on its own and leaves the transform alone. On again: the transform jumps to the agent.</summary>
        public bool updatePosition
        {
            get => syncPos;
            set { if (value == syncPos) return; sim = Pos; syncPos = value; if (value) Place(sim); }
        }

        Vector3 Pos => syncPos ? transform.position - Vector3.up * baseOffset : sim;

        public Vector3 destination { get => dest; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Vector3.Distance(Pos, dest) : 0f;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(Pos, out _, Snap, NavMesh.AllAreas);

        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || isStopped) return Vector3.zero;
                Vector3 to = dest - Pos;
                return to.magnitude > stoppingDistance && to.magnitude > 1e-3f ? to.normalized * speed : Vector3.zero;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var h, 10f, NavMesh.AllAreas)) return false;
            dest = h.position;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; }

        /// <summary>Relative move kept on the NavMesh; leaves the path alone.</summary>
        public void Move(Vector3 offset)
        {
            if (NavMesh.SamplePosition(Pos + offset, out var h, Snap, NavMesh.AllAreas)) Place(h.position);
        }

        /// <summary>Moves the agent (and transform) to the nearest NavMesh point and drops the path.</summary>
        public void Warp(Vector3 newPosition)
        {
            Place(NavMesh.SamplePosition(newPosition, out var h, Snap, NavMesh.AllAreas) ? h.position : newPosition);
            hasPath = false;
            velocity = Vector3.zero;
        }

        void Place(Vector3 p)
        {
            sim = p;
            if (syncPos && transform.position != p + Vector3.up * baseOffset) transform.position = p + Vector3.up * baseOffset;
        }

        internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            velocity = Vector3.zero;
            if (!NavMesh.SamplePosition(Pos, out var h, Snap, NavMesh.AllAreas)) return;
            Vector3 p = h.position;
            if (hasPath && !isStopped && dt > 0f)
            {
                Vector3 to = dest - p;
                float d = to.magnitude;
                if (d <= 1e-3f) hasPath = false;
                else if (d > stoppingDistance)
                {
                    Vector3 next = p + to * (Mathf.Min(speed * dt, d) / d);
                    if (NavMesh.SamplePosition(next, out var n, Snap, NavMesh.AllAreas)) next = n.position;
                    velocity = (next - p) / dt;
                    p = next;
                    if ((dest - p).magnitude <= 1e-3f) hasPath = false;
                }
            }
            Place(p);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (syncPos && updateRotation && angularSpeed > 0f && flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
