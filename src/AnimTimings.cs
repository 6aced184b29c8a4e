/*
 * Supplies per-state timings for attack and action animations. On first use, timings are read
 * lazily from a Resources asset into a dictionary. Any state missing there falls back to a
 * built-in default table, and then to one generic timing. Callers ask for the strike moment, the
 * combo window edges or the full length in real seconds at a given playback speed; each is a
 * fraction of the clip length divided by that speed. Reload clears the cache so the next query
 * reads the asset again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Animasyon zamanlama tablosu (Resources varlığı).</summary>
    public class AnimTimingTable : ScriptableObject
    {
        /// <summary>
        /// Edited as an asset; when two entries share a state name, the later one wins at load.
        /// </summary>
        public List<AnimTiming> entries = new List<AnimTiming>();
    }

    /// <summary>Bir saldırı klibinin süresi, vuruş anı ve birleşme penceresi oranları.</summary>
    [System.Serializable]
    public struct AnimTiming
    {
        public string state;     // Animator state adı
        public float length;     // klip süresi (saniye, 1x hızda)
        /// <summary>
        /// These three are fractions of length, not seconds; the helpers multiply them by length
        /// and divide by speed.
        /// </summary>
        public float strike;     // vuruş anı / length ∈ (0,1]
        public float comboOpen;  // birleşme penceresi açılış / length
        public float comboClose; // birleşme penceresi kapanış / length
        public AnimTiming(string state, float length, float strike, float comboOpen, float comboClose)
        { this.state = state; this.length = length; this.strike = strike; this.comboOpen = comboOpen; this.comboClose = comboClose; }
    }

    public static class AnimTimings
    {
        /// <summary>
        /// Null means not loaded yet. Every reader loads it on demand, and Reload resets it to
        /// null.
        /// </summary>
        private static Dictionary<string, AnimTiming> table;
        /// <summary>
        /// Used for empty or unknown states: a 1-second clip striking at 40%, with the combo window
        /// from 45% to 80%.
        /// </summary>
        private static readonly AnimTiming Fallback = new AnimTiming("", 1f, 0.4f, 0.45f, 0.8f);

        /// <summary>Resources'taki "AnimTimingTable" varlığını yükler; geçersiz girişler atlanır.
        /// Tabloda olmayan state'ler <see cref="Defaults"/>a düşer.</summary>
        private static void Load()
        {
            table = new Dictionary<string, AnimTiming>();
            var t = Resources.Load<AnimTimingTable>("AnimTimingTable");
            if (t != null && t.entries != null)
                foreach (var e in t.entries)
                    if (!string.IsNullOrEmpty(e.state) && e.length > 0.05f && e.strike > 0f) table[e.state] = e;
        }
        /// <summary>Tabloyu bir sonraki okumada yeniden yükletir.</summary>
        public static void Reload() { table = null; }
        public static bool Has(string state)
        {
            if (table == null) Load();
            // True for names in either table, so it tells whether Get would return something other
            // than Fallback.
            return !string.IsNullOrEmpty(state) && (table.ContainsKey(state) || Defaults.ContainsKey(state));
        }

        public static AnimTiming Get(string state)
        {
            if (table == null) Load();
            // Lookup order: asset table, then Defaults, then Fallback.
            if (string.IsNullOrEmpty(state)) return Fallback;
            if (table.TryGetValue(state, out var v)) return v;
            if (Defaults.TryGetValue(state, out var d)) return d;
            return Fallback;
        }

        /// <summary>Hıza göre vuruş anı (gerçek saniye).</summary>
        public static float StrikeSeconds(string state, float speed)
        { var t = Get(state); return t.strike * t.length / Mathf.Max(0.05f, speed); }

        /// <summary>Birleşme penceresi açılma / kapanma anı (gerçek saniye).</summary>
        public static float ComboOpenSeconds(string state, float speed)
        { var t = Get(state); return t.comboOpen * t.length / Mathf.Max(0.05f, speed); }
        /// <summary>
        /// Every helper floors speed at 0.05, so zero or negative speeds can't divide by zero.
        /// Example: Attack at speed 1.25 strikes at 0.24 × 1.40 / 1.25 ≈ 0.27 s and closes its
        /// combo window at 0.62 × 1.40 / 1.25 ≈ 0.69 s.
        /// </summary>
        public static float ComboCloseSeconds(string state, float speed)
        { var t = Get(state); return t.comboClose * t.length / Mathf.Max(0.05f, speed); }

        /// <summary>Klip tam süresi (gerçek saniye, hıza göre).</summary>
        public static float LengthSeconds(string state, float speed)
        { return Get(state).length / Mathf.Max(0.05f, speed); }

        /// <summary>Varsayılan zamanlamalar.</summary>
        private static readonly Dictionary<string, AnimTiming> Defaults = new Dictionary<string, AnimTiming>
        {
            ["Attack"] = new AnimTiming("Attack", 1.40f, 0.24f, 0.30f, 0.62f),
            ["Attack2"] = new AnimTiming("Attack2", 1.56f, 0.26f, 0.33f, 0.62f),
            ["Attack3"] = new AnimTiming("Attack3", 2.00f, 0.26f, 0.34f, 0.72f),
            // 2 elli silahlar
            ["Slash2H"] = new AnimTiming("Slash2H", 1.40f, 0.42f, 0.50f, 0.84f),
            ["Chop2H"] = new AnimTiming("Chop2H", 1.40f, 0.40f, 0.48f, 0.84f),
            ["Heavy2H"] = new AnimTiming("Heavy2H", 1.50f, 0.38f, 0.46f, 0.86f),
            ["Spin2H"] = new AnimTiming("Spin2H", 0.67f, 0.45f, 0.55f, 0.86f),
            ["Stab2H"] = new AnimTiming("Stab2H", 1.60f, 0.38f, 0.46f, 0.82f),
            ["BlockAttack"] = new AnimTiming("BlockAttack", 0.83f, 0.38f, 0.46f, 0.82f),
            // Büyü / menzilli / kaçış
            ["Charge"] = new AnimTiming("Charge", 1.57f, 0.42f, 0.55f, 0.86f),
            ["Cast"] = new AnimTiming("Cast", 0.93f, 0.36f, 0.42f, 0.78f),
            ["CastRaise"] = new AnimTiming("CastRaise", 2.10f, 0.42f, 0.50f, 0.84f),
            ["CastLong"] = new AnimTiming("CastLong", 2.53f, 0.58f, 0.64f, 0.88f),
            ["Summon"] = new AnimTiming("Summon", 4.30f, 0.50f, 0.56f, 0.88f),
            ["Shoot"] = new AnimTiming("Shoot", 2.66f, 0.53f, 0.58f, 0.82f),
            ["ShootFast"] = new AnimTiming("ShootFast", 1.33f, 0.10f, 0.18f, 0.60f),
            ["Throw"] = new AnimTiming("Throw", 1.33f, 0.42f, 0.50f, 0.82f),
            ["Dodge"] = new AnimTiming("Dodge", 0.40f, 0.50f, 0.80f, 0.95f),
            ["Roll"] = new AnimTiming("Roll", 1.07f, 0.50f, 0.80f, 0.95f),
            // Tepki
            ["HitHeavy"] = new AnimTiming("HitHeavy", 0.83f, 0.30f, 0.70f, 0.90f),
        };
    }
}
