/*
 * Marks a pooled one-shot particle system made by EnemyFx.Rent. Its stop action is Callback, so
 * the particle system sends OnParticleSystemStopped once the burst has ended and its last particle
 * has died, and the object goes back to the stack that poolId names.
 */
using UnityEngine;

namespace MMO
{
    public class EnemyFxPooled : MonoBehaviour
    {
        /// <summary>The EnemyFx.PuffKind the system was built for, as an index into its pools.</summary>
        public int poolId = -1;

        void OnParticleSystemStopped() { EnemyFx.Return(this); }
    }
}
