/*
 * Keeps static loot state for the session. DropFloor reads two counters to raise a drop's minimum
 * rarity, and RecordDrop updates them after a drop. A set of story flags and per-boss last-chest
 * times in UTC ticks sit beside them. Reset clears everything. SaveBossKills and LoadBossKills
 * turn the boss times into "id|ticks" strings and back, and LoadFlags replaces the whole flag set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// Loot bookkeeping: a legendary pity counter that forces a legendary after 300
    /// drops without one (where the level allows legendaries), a rarity floor for the
    /// first few drops of a new character, story flags, and boss-chest cooldowns.
    public static class LootLedger
    {
        public const int PityThreshold = 300;
        public const int EarlyMagicDrops = 5;

        public static int legendaryPity;
        public static int earlyDrops;
        static readonly HashSet<string> flags = new HashSet<string>();
        /// <summary>
        /// Maps a boss id to the UTC ticks of the last chest it granted.
        /// </summary>
        static readonly Dictionary<string, long> bossKills = new Dictionary<string, long>();

        public static void Reset()
        {
            legendaryPity = 0;
            earlyDrops = 0;
            flags.Clear();
            bossKills.Clear();
        }

        public static bool HasFlag(string f) => !string.IsNullOrEmpty(f) && flags.Contains(f);
        public static void SetFlag(string f) { if (!string.IsNullOrEmpty(f)) flags.Add(f); }
        public static IEnumerable<string> Flags => flags;

        /// Boss clear → chest cooldown. Returns true if the chest may drop (20h gap).
        public static bool ConsumeDailyBossChest(string bossId)
        {
            // An empty boss id never grants a chest and stores nothing.
            if (string.IsNullOrEmpty(bossId)) return false;
            long now = System.DateTime.UtcNow.Ticks;
            long cooldown = System.TimeSpan.FromHours(20d).Ticks;
            // A stored time later than now, for example after the system clock moved back, doesn't
            // block: the chest is granted and the time overwritten.
            if (bossKills.TryGetValue(bossId, out long last) && last <= now && now - last < cooldown)
                return false;
            bossKills[bossId] = now;
            return true;
        }

        /// Raises a drop's rarity floor per the ledger state. Pity only applies
        /// where the level's rarity cap allows legendaries.
        public static Rarity DropFloor(Rarity floor, int level)
        {
            // Once 300 non-legendary drops have been recorded at legendary-capable levels, any
            // floor becomes Legendary, provided this level's cap also allows it.
            if (legendaryPity >= PityThreshold && ItemGenerator.RarityCap(level) == Rarity.Legendary)
                return Rarity.Legendary;
            // Until 5 drops are recorded, a Common floor rises to Magic; higher floors pass
            // through unchanged.
            if (earlyDrops < EarlyMagicDrops && floor == Rarity.Common)
                return Rarity.Magic;
            return floor;
        }

        /// Records any item-class drop so the counters reflect real play.
        public static void RecordDrop(Rarity r, int level = 40)
        {
            // Capped at 1000 so the counter stays bounded; it is only compared with
            // EarlyMagicDrops.
            earlyDrops = Mathf.Min(earlyDrops + 1, 1000);
            if (r == Rarity.Legendary) { legendaryPity = 0; return; }
            // Non-legendary drops count toward pity only at levels whose rarity cap reaches
            // Legendary.
            if (ItemGenerator.RarityCap(level) == Rarity.Legendary) legendaryPity++;
        }

        public static List<string> SaveBossKills()
        {
            var list = new List<string>();
            foreach (var kvp in bossKills)
                list.Add(kvp.Key + "|" + kvp.Value);
            return list;
        }

        public static void LoadBossKills(List<string> list)
        {
            bossKills.Clear();
            if (list == null) return;
            foreach (var raw in list)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // LastIndexOf splits at the final '|', so ids containing '|' still load. A
                // separator at index 0 or a missing separator skips the entry, as does an
                // unparseable tick value.
                int sep = raw.LastIndexOf('|');
                if (sep <= 0) continue;
                if (!long.TryParse(raw.Substring(sep + 1), out long ticks)) continue;
                bossKills[raw.Substring(0, sep)] = ticks;
            }
        }

        public static void LoadFlags(List<string> list)
        {
            flags.Clear();
            if (list == null) return;
            foreach (var f in list)
                if (!string.IsNullOrEmpty(f)) flags.Add(f);
        }
    }
}
