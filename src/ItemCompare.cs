/*
 * Compares a candidate item with the equipped one for item tooltips. Power sums the modifiers with
 * weights that favour the player's class, Verdict gives the upgrade decision, and PowerDelta takes
 * its score from the items' own PowerScore. DeltaLines sums each item's modifiers per stat, writes
 * a coloured line for every stat that differs, and ends with the power difference.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MMO
{

    public static class ItemCompare
    {
        /// <summary>
        /// Flat weights are biased toward the class's main stat. A percent modifier is multiplied
        /// by 2.5 unless its stat is already a percentage, so +10% Strength for a warrior scores 10
        /// × 1.5 × 2.5 = 37.5.
        /// </summary>
        private static float Weight(StatType t, bool percent, string cls)
        {
            float w;
            switch (t)
            {
                case StatType.MinDamage:
                case StatType.MaxDamage: w = 1.6f; break;
                case StatType.Armor: w = 0.45f; break;
                case StatType.Strength: w = cls == "warrior" ? 1.5f : 0.6f; break;
                case StatType.Dexterity: w = cls == "ranger" ? 1.5f : 0.7f; break;
                case StatType.Intelligence: w = cls == "mage" ? 1.5f : 0.6f; break;
                case StatType.Vitality: w = 1.1f; break;
                case StatType.MaxHealth: w = 0.14f; break;
                case StatType.MaxMana: w = 0.18f; break;
                case StatType.AttackSpeed: w = 30f; break;
                case StatType.CritChance: w = 2.6f; break;
                case StatType.CritDamage: w = 0.9f; break;
                case StatType.MoveSpeed: w = 3f; break;
                case StatType.HealthRegen: w = 1.4f; break;
                case StatType.ManaRegen: w = 1.8f; break;
                case StatType.DamagePercent: w = 2.4f; break;
                case StatType.LifeOnHit: w = 1.5f; break;
                case StatType.SpellPower: w = cls == "mage" ? 1.4f : 0.5f; break;
                default: w = 1f; break;
            }
            if (percent && t != StatType.CritChance && t != StatType.CritDamage && t != StatType.DamagePercent
                && !StatNames.IsInherentlyPercent(t))
                w *= 2.5f;
            return w;
        }

        private static string ClassId()
        {
            var p = PlayerController.Instance;
            var cd = p != null && p.Stats != null ? p.Stats.classDef : null;
            return cd != null ? cd.id : "";
        }

        /// <summary>
        /// Non-equippable items score 0; otherwise the score is the sum of each modifier's value
        /// times its weight for the current class.
        /// </summary>
        public static float Power(ItemInstance it)
        {
            if (it == null || it.Def == null || !it.Def.IsEquippable) return 0f;
            string cls = ClassId();
            float total = 0f;
            foreach (var m in it.AllModifiers())
            {
                if (m == null) continue;
                total += m.value * Weight(m.stat, m.type == ModifierType.Percent, cls);
            }
            return total;
        }

        /// <summary>
        /// Returns 0 for an unusable item, a missing player or equipment, or a level below the
        /// requirement, and 1 when the item's slot is empty; otherwise the result of CompareTo
        /// against the worn item.
        /// </summary>
        public static int Verdict(ItemInstance candidate, PlayerController p)
        {
            if (candidate == null || candidate.Def == null || !candidate.Def.IsEquippable) return 0;
            if (p == null || p.Equipment == null) return 0;
            int level = p.Stats != null ? p.Stats.level : 1;
            if (level < candidate.RequiredLevel) return 0;

            var worn = p.Equipment.Get(candidate.Def.slot);
            if (worn == null || worn.Def == null) return 1;

            return candidate.CompareTo(worn, p.Stats != null ? p.Stats.classDef : null, level);
        }

        /// <summary>
        /// A missing item counts as 0 power; with no player, the level defaults to 1 and no class
        /// is used.
        /// </summary>
        public static float PowerDelta(ItemInstance candidate, ItemInstance equipped)
        {
            var p = PlayerController.Instance;
            var cd = p != null && p.Stats != null ? p.Stats.classDef : null;
            int lvl = p != null && p.Stats != null ? p.Stats.level : 1;
            float candidatePower = candidate != null ? candidate.PowerScore(cd, lvl) : 0f;
            float equippedPower = equipped != null ? equipped.PowerScore(cd, lvl) : 0f;
            return candidatePower - equippedPower;
        }

        /// <summary>
        /// Static buffers reused on every call to avoid allocating; their contents are only valid
        /// during a single DeltaLines call.
        /// </summary>
        private static readonly Dictionary<int, float> candidateTotals = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> equippedTotals = new Dictionary<int, float>();
        private static readonly List<int> keys = new List<int>();

        private static void Totals(ItemInstance it, Dictionary<int, float> into)
        {
            into.Clear();
            if (it == null) return;
            foreach (var m in it.AllModifiers())
            {
                if (m == null) continue;
                bool pct = m.type == ModifierType.Percent && !StatNames.IsInherentlyPercent(m.stat);
                // Each stat gets two keys, 2s for flat and 2s+1 for percent, so the two kinds are
                // summed apart. Stats that are already percentages always use the flat key.
                int k = (int)m.stat * 2 + (pct ? 1 : 0);
                float cur;
                into.TryGetValue(k, out cur);
                into[k] = cur + m.value;
            }
        }

        public static string DeltaLines(ItemInstance candidate, ItemInstance equipped)
        {
            Totals(candidate, candidateTotals);
            Totals(equipped, equippedTotals);
            keys.Clear();
            foreach (var k in candidateTotals.Keys) keys.Add(k);
            // Keys are the union of both items' stats; a stat found on only one side counts as 0
            // on the other. Sorting orders lines by stat, with flat before percent.
            foreach (var k in equippedTotals.Keys) if (!candidateTotals.ContainsKey(k)) keys.Add(k);
            keys.Sort();

            var sb = new StringBuilder();
            foreach (int k in keys)
            {
                float vc, ve;
                candidateTotals.TryGetValue(k, out vc);
                equippedTotals.TryGetValue(k, out ve);
                var st = (StatType)(k / 2);
                bool pct = (k & 1) == 1 || StatNames.IsInherentlyPercent(st);
                AppendDelta(sb, st, vc - ve, pct);
            }

            float pw = PowerDelta(candidate, equipped);
            if (sb.Length == 0) sb.Append("<color=#A0A0A0>Fark yok</color>\n");
            // Within ±0.5 the power line is grey. For example, -3.4 shows in red as "-%3" and 0.3
            // shows in grey as "%0".
            sb.Append(pw > 0.5f ? "\n<color=#7CFF7C><b>Güç: +%" : pw < -0.5f ? "\n<color=#FF7C7C><b>Güç: -%" : "\n<color=#A0A0A0><b>Güç: %")
              .Append(Mathf.Abs(Mathf.RoundToInt(pw))).Append("</b></color>");
            return sb.ToString();
        }

        /// <summary>
        /// Differences under 0.05 are dropped. A "+" is written only for gains; losses get their
        /// minus from the number itself, which comes after the percent sign.
        /// </summary>
        private static void AppendDelta(StringBuilder sb, StatType t, float d, bool pct)
        {
            if (Mathf.Abs(d) < 0.05f) return;
            bool plus = d > 0f;
            sb.Append(plus ? "<color=#7CFF7C>+" : "<color=#FF7C7C>");
            if (pct) sb.Append("%");
            float mag = Mathf.Abs(d);
            // Magnitudes of 10 or more and whole numbers are rounded to integers, so -12.6 becomes
            // -13; other values keep one decimal in the UIText.TR format.
            string num = (mag >= 10f || Mathf.Approximately(mag, Mathf.Round(mag)))
                ? Mathf.RoundToInt(d).ToString()
                : d.ToString("0.#", UIText.TR);
            sb.Append(num).Append(' ').Append(StatNames.TR(t)).Append("</color>\n");
        }
    }
}
