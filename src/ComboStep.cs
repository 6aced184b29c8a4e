/*
 * Defines the serializable value holding the tuning numbers for one melee combo blow, which can be
 * authored as a field and copied by value.
 */
namespace MMO
{
    /// <summary>
    /// One combo blow: the attack animation trigger, its damage, how long the swing commits
    /// the player, how far a landed hit pushes the target, how long it staggers the target,
    /// and whether this blow is a finisher.
    /// </summary>
    [System.Serializable]
    public struct ComboStep
    {
        public string trigger;
        public float damage;
        public float stepTime;    // swing commitment (seconds)
        public float knockback;   // push on a landed hit
        /// <summary>
        /// Like knockback, applies only when the blow lands.
        /// </summary>
        public float stagger;     // target movement-lock on a landed hit
        public bool finisher;     // closing blow of the chain

        /// <summary>
        /// The finisher flag defaults to false, so ordinary blows can leave it out.
        /// </summary>
        public ComboStep(string trigger, float damage, float stepTime, float knockback, float stagger, bool finisher = false)
        {
            this.trigger = trigger; this.damage = damage; this.stepTime = stepTime;
            this.knockback = knockback; this.stagger = stagger; this.finisher = finisher;
        }
    }
}
