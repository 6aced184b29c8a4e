/*
 * A ScriptableObject asset holding weighted item entries plus per-kill odds and scales that
 * LootManager.Spawn reads. Roll(level) reweights entries by how close their level requirement is
 * to the killed enemy's level. It falls back to the plain weighted Roll when no entry qualifies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// Weighted roll table. Entries and weights are set from the Inspector.
    [CreateAssetMenu(menuName = "MMO/Loot Table")]
    public class LootTable : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public ItemDefinition item;
            public float weight = 1f;
        }

        public List<Entry> entries = new List<Entry>();

        /// <summary>
        /// LootManager scales this by 0.45 for each unfloored roll.
        /// </summary>
        [Range(0f, 1f)] public float dropChance = 0.45f;   // chance this rolls an item at all
        /// <summary>
        /// Item rolls per Spawn; LootManager adds any non-negative extraRolls.
        /// </summary>
        public int rolls = 1;
        /// <summary>
        /// Checked once per Spawn against Random.value.
        /// </summary>
        [Range(0f, 1f)] public float goldChance = 0.65f;
        public int goldMin = 2;
        public int goldMax = 9;
        public float luck = 1f;
        [Tooltip("Gold pile size relative to Balance.GoldPerKill(level) (elites/bosses use bigger tables).")]
        public float goldScale = 1f;
        [Range(0f, 1f)]
        [Tooltip("Chance per kill of a blacksmith material (Demir Parçası) on top of the item roll.")]
        public float materialChance = 0.06f;

        public ItemDefinition Roll()
        {
            float total = 0f;
            foreach (var e in entries)
                if (e != null && e.item != null) total += e.weight;
            if (total <= 0f) return null;

            // Walks the entries, subtracting weights until pick reaches zero. With weights 3 and
            // 1, total 4, and a random value of 0.8, pick is 3.2, then 0.2 after the first entry,
            // then -0.8, so the second entry is chosen.
            float pick = Random.value * total;
            foreach (var e in entries)
            {
                if (e == null || e.item == null) continue;
                pick -= e.weight;
                if (pick <= 0f) return e.item;
            }
            return null;
        }

        /// Level-aware roll: gear far above the level is excluded and outdated gear is
        /// down-weighted. Falls back to the plain roll when nothing fits.
        public ItemDefinition Roll(int level)
        {
            float total = 0f;
            foreach (var e in entries)
                total += Weight(e, level);
            // If every entry is excluded for this level, the plain Roll ignores levels rather than
            // dropping nothing.
            if (total <= 0f) return Roll();

            float pick = Random.value * total;
            foreach (var e in entries)
            {
                float w = Weight(e, level);
                if (w <= 0f) continue;
                pick -= w;
                if (pick <= 0f) return e.item;
            }
            // Reached only if pick is still positive after the walk; the plain Roll then chooses
            // instead.
            return Roll();
        }

        static float Weight(Entry e, int level)
        {
            if (e == null || e.item == null) return 0f;
            if (!e.item.IsEquippable) return e.weight;
            // At level 10: levelReq 11 keeps its full weight, 12 or more is excluded, 2 to 11 keep
            // full weight, and 1 or below gets 15% of it. Non-gear entries always keep their
            // weight.
            if (e.item.levelReq > level + 1) return 0f;
            if (e.item.levelReq >= level - 8) return e.weight;
            return e.weight * 0.15f;
        }
    }
}
