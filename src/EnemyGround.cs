/*
 * Ground helpers for enemies, telegraphs and hazards. Distances and directions are measured on the
 * XZ plane, so height never counts. HeightAt casts a ray down through a point onto the ground
 * layers, falls back to the nearest NavMesh point, and keeps the caller's height hint when neither
 * finds ground.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    public static class EnemyGround
    {
        /// <summary>The ray starts this far above the hint and reaches twice as far below it.</summary>
        const float Probe = 4f;

        public static float Flat(Vector3 a, Vector3 b) { return Mathf.Sqrt(FlatSqr(a, b)); }

        public static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            return dx * dx + dz * dz;
        }

        /// <summary>Unit direction from one point to the other on the XZ plane; zero when they share x and z.</summary>
        public static Vector3 FlatDir(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0f;
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.zero;
        }

        /// <summary>Ground height under (x, z) near yHint; yHint itself when there is no ground.</summary>
        public static float HeightAt(float x, float z, float yHint)
        {
            if (Physics.Raycast(new Vector3(x, yHint + Probe, z), Vector3.down, out RaycastHit hit, Probe * 3f,
                                GameLayers.GroundMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            if (NavMesh.SamplePosition(new Vector3(x, yHint, z), out NavMeshHit nh, Probe, NavMesh.AllAreas))
                return nh.position.y;
            return yHint;
        }

        /// <summary>The point moved straight down (or up) onto the ground.</summary>
        public static Vector3 Snap(Vector3 pos) { return new Vector3(pos.x, HeightAt(pos.x, pos.z, pos.y), pos.z); }
    }
}
