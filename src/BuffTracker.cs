/*
 * Keeps one shared static list of timed effects, keyed by id, for the HUD to read. Add inserts or
 * refreshes an entry, and Remove and Clear drop entries on demand. Expired entries are pruned only
 * when Active is read, so the raw list can hold stale entries between reads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>HUD'da gösterilen aktif buff/debuff listesi (simge + kalan süre).</summary>
    public static class BuffTracker
    {
        public class Buff
        {
            public string id;
            public string displayName;
            public string glyph;
            public Color color;
            public float endTime;
            public float duration;
            public bool debuff;
            /// <summary>
            /// Clamped at zero, so a buff read after its end time but before pruning never shows
            /// negative time.
            /// </summary>
            public float Remaining { get { return Mathf.Max(0f, endTime - Time.time); } }
        }

        static readonly List<Buff> active = new List<Buff>();
        public static IReadOnlyList<Buff> Active { get { Prune(); return active; } }

        public static void Add(string id, string displayName, string glyph, Color color, float duration, bool debuff = false)
        {
            if (string.IsNullOrEmpty(id) || duration <= 0f) return;
            // Re-adding an existing id refreshes that entry in place and restarts its timer at the
            // new full duration, instead of stacking a second copy.
            Buff b = active.Find(x => x.id == id);
            if (b == null)
            {
                b = new Buff { id = id };
                active.Add(b);
            }
            b.displayName = displayName;
            b.glyph = glyph;
            b.color = color;
            b.duration = duration;
            b.debuff = debuff;
            b.endTime = Time.time + duration;
        }

        public static void Remove(string id)
        {
            active.RemoveAll(x => x.id == id);
        }

        public static void Clear()
        {
            active.Clear();
        }

        static void Prune()
        {
            active.RemoveAll(x => x.endTime <= Time.time);
        }
    }
}
