/*
 * Moves a villager on the NavMesh to random points near where it started, and stops it to turn
 * toward the local player when that player comes close. Start captures the home point, configures
 * or adds the NavMeshAgent, and warps the agent onto the NavMesh if it sits off it. Each Update
 * first handles the player, then picks a new wander target once the agent is idle and the nextMove
 * timer has passed. Every frame it also sends a normalized speed to the Animator.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    /// <summary>
    /// Köy köylüleri için kendi kendine dolaşma + animasyon davranışı:
    ///  - Home konumundan <see cref="radius"/> içinde rastgele gezinir (NavMesh üstünde).
    ///  - Yakınında oyuncu varsa durur, animasyonda "idle"ye düşer ve oyuncuya döner.
    ///  - Hız parametresini Animator'a aktarır (Idle/Walk state geçişi için).
    /// Animator'a "Speed" float parametresi eklenmeli; 0 = Idle, >0 = Walk gibi davranır.
    /// </summary>
    public class VillagerWander : MonoBehaviour
    {
        /// <summary>
        /// Hashed once and shared by every villager, so SetFloat never hashes the parameter name
        /// per frame.
        /// </summary>
        static readonly int SpeedHash = Animator.StringToHash("Speed");

        /// <summary>
        /// Targets come from a disc of this radius around home, then snap to the NavMesh within 2.5
        /// units, so a real target can sit slightly outside the disc.
        /// </summary>
        public float radius = 12f;
        /// <summary>
        /// Also the divisor for the Animator Speed value, so moving at walkSpeed maps to 1.
        /// </summary>
        public float walkSpeed = 1.25f;

        public Animator animator;

        NavMeshAgent agent;
        Vector3 home;
        /// <summary>
        /// Time.time before which no new wander target is picked.
        /// </summary>
        float nextMove;

        void Start()
        {
            // Taken before any warp in Start, so home is the placed position even if the agent is
            // then snapped onto the NavMesh.
            home = transform.position;
            agent = GetComponent<NavMeshAgent>();
            if (agent == null) agent = gameObject.AddComponent<NavMeshAgent>();
            agent.speed = walkSpeed;
            agent.angularSpeed = 240f;
            agent.acceleration = 6f;
            agent.radius = 0.35f;
            agent.height = 1.9f;
            agent.stoppingDistance = 0.4f;
            agent.avoidancePriority = 80;   // villagers yield early — no blocking
            agent.autoBraking = true;

            if (animator == null) animator = GetComponentInChildren<Animator>();
            // Keep villagers animating even off-screen, and keep skinned meshes
            // updating while off-camera — otherwise the wandering NPC renders frozen.
            if (animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (var sm in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                sm.updateWhenOffscreen = true;

            // A random 1–5 s first delay, so villagers spawned together do not all start walking
            // on the same frame.
            nextMove = Time.time + Random.Range(1f, 5f);

            // An agent placed off the NavMesh never moves: snap it to the nearest valid NavMesh point.
            if (!agent.isOnNavMesh && NavMesh.SamplePosition(transform.position, out var snapHit, 3f, NavMesh.AllAreas))
                agent.Warp(snapHit.position);
        }

        void Update()
        {
            // An agent off the NavMesh cannot take path calls, so the whole frame is skipped,
            // including the Animator update.
            if (agent == null || !agent.isOnNavMesh) return;

            // Lokal oyuncuya karşı duyarlı: yakındaki oyuncusuna durup bakar.
            var player = PlayerController.Instance;
            // The squared distance includes height; 6.5 is about 2.55 units.
            bool playerClose = player != null &&
                               (player.transform.position - transform.position).sqrMagnitude < 6.5f;

            if (playerClose)
            {
                if (!agent.isStopped) { agent.isStopped = true; agent.ResetPath(); }
                var dir = player.transform.position - transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(dir), Time.deltaTime * 5f);
                // This is pushed forward on every frame the player stays close, so wandering
                // resumes no sooner than 2 s after the player leaves.
                nextMove = Time.time + 2f;
            }
            else if (agent.isStopped || (!agent.pathPending && agent.remainingDistance < 0.5f))
            {
                if (Time.time >= nextMove)
                {
                    var rnd = Random.insideUnitCircle * radius;
                    var target = home + new Vector3(rnd.x, 0f, rnd.y);
                    if (NavMesh.SamplePosition(target, out var hit, 2.5f, NavMesh.AllAreas))
                    {
                        agent.isStopped = false;
                        agent.SetDestination(hit.position);
                        // The timer starts when the destination is set, so a walk longer than the
                        // delay gets its next target as soon as it arrives.
                        nextMove = Time.time + Random.Range(4f, 11f);
                    }
                    else nextMove = Time.time + 1.5f;
                }
                // Edge case: agent already arrived but flagged as still moving —
                // stop it explicitly so isStopped stays consistent.
                else if (!agent.isStopped && !agent.pathPending && agent.remainingDistance < 0.5f)
                {
                    agent.isStopped = true;
                }
            }

            // Güvenli hız: NavMesh ajanı yola çıkış anında hızı 0 gösterebilir — bu da
            // villager'ı boşta animasyonunda heykel gibi dondurur.
            // Hedefe doğru yol hızı (desiredVelocity) esas alınır; velocity da birleştirilir.
            float animSpeed = agent.velocity.magnitude;
            if (animSpeed < 0.1f && agent.enabled && !agent.isStopped)
            {
                if (agent.hasPath || agent.pathPending)
                    animSpeed = agent.desiredVelocity.magnitude > 0.1f
                        ? agent.desiredVelocity.magnitude
                        : walkSpeed;
            }
            // Example: velocity 0.6 with walkSpeed 1.25 gives 0.48. The 0.1 floor keeps a zero
            // walkSpeed from dividing by zero.
            if (animator != null)
                animator.SetFloat(SpeedHash, Mathf.Clamp01(animSpeed / Mathf.Max(0.1f, walkSpeed)));
        }
    }
}
