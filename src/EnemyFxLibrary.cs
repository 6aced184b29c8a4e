/*
 * Holds the baked materials for enemy effects in one asset. EnemyFx loads it from
 * Resources/Enemies/EnemyFxLibrary (or takes an enemy's fxLibrary field) and builds a runtime
 * material for any slot left empty, so a missing asset or slot only costs a fallback.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Materials for telegraphs, puffs, decals, auras and debris shards.</summary>
    [CreateAssetMenu(menuName = "MMO/Enemy FX Library")]
    public class EnemyFxLibrary : ScriptableObject
    {
        public Material telegraph;
        public Material telegraphAdd;
        public Material glow;
        public Material smoke;
        public Material scorch;
        public Material rune;
        public Material spark;
        public Material flame;
        public Material ring;
        public Material dirt;
        /// <summary>Opaque lit material for the rock shards of EnemyFx.Chunks.</summary>
        public Material chunk;
    }
}
