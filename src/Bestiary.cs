/*
 * Process-wide static record of kill counts per enemy id and of zones whose reward has been
 * claimed. ZoneKinds builds a list of enemy kinds per scene from the ProgressionConfig camps and
 * the GameDatabase and caches it; Seen, SeenCount and ZoneComplete derive zone completion from it.
 * Load replaces all state from "id=count" strings and zone names, and Save appends the state back
 * out.
 */
using System;
using System.Collections.Generic;

namespace MMO
{
    public static class Bestiary
    {
        private static readonly Dictionary<string, int> kills = new Dictionary<string, int>();
        private static readonly HashSet<string> zonesDone = new HashSet<string>();
        private static readonly Dictionary<string, List<EnemyDefinition>> zoneKinds =
            new Dictionary<string, List<EnemyDefinition>>();

        static readonly HashSet<string> NotListed = new HashSet<string>
        {
            "slime_small", "treasure_goblin", "dark_knight"
        };

        public static int Kills(string id)
        {
            return !string.IsNullOrEmpty(id) && kills.TryGetValue(id, out var n) ? n : 0;
        }

        public static bool Seen(string id) => Kills(id) > 0;

        public static bool ZoneRewarded(string scene) => zonesDone.Contains(scene);

        public static void MarkZoneRewarded(string scene) => zonesDone.Add(scene);

        /// <summary>
        /// Returns true only on the first kill of an id, when the count goes from 0 to 1.
        /// </summary>
        public static bool Record(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            int before = Kills(id);
            kills[id] = before + 1;
            return before == 0;
        }

        public static IReadOnlyList<EnemyDefinition> ZoneKinds(string scene)
        {
            // Only non-empty lists are cached, so an empty result is rebuilt on the next call.
            if (zoneKinds.TryGetValue(scene, out var cached)) return cached;
            var list = new List<EnemyDefinition>();
            var prog = ProgressionConfig.Instance;
            var db = GameDatabase.Instance;
            var zone = prog != null ? prog.Get(scene) : null;
            if (zone != null && db != null)
                foreach (var camp in zone.camps)
                {
                    var def = camp != null ? db.GetEnemy(camp.enemyId) : null;
                    // Drops duplicates, ids ending in "_spawn" and the ids in NotListed.
                    if (def != null && !list.Contains(def) && !NotListed.Contains(def.id)
                        && !def.id.EndsWith("_spawn")) list.Add(def);
                }
            // Non-bosses come first, then lower level, then ordinal name order; a level 3 non-boss
            // sorts before a level 1 boss.
            list.Sort((a, b) =>
                a.isBoss != b.isBoss ? (a.isBoss ? 1 : -1) :
                a.level != b.level ? a.level.CompareTo(b.level) :
                string.CompareOrdinal(a.displayName, b.displayName));
            if (list.Count > 0) zoneKinds[scene] = list;
            return list;
        }

        public static int SeenCount(string scene)
        {
            int n = 0;
            foreach (var def in ZoneKinds(scene)) if (Seen(def.id)) n++;
            return n;
        }

        public static bool ZoneComplete(string scene)
        {
            var kinds = ZoneKinds(scene);
            // A scene with no listed kinds is never complete.
            return kinds.Count > 0 && SeenCount(scene) == kinds.Count;
        }

        public static void Load(List<string> killList, List<string> zones)
        {
            kills.Clear();
            zonesDone.Clear();
            if (killList != null)
                foreach (var s in killList)
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    // Splitting at the last '=' keeps any '=' inside the key; the key must be
                    // non-empty and the count must be positive.
                    int eq = s.LastIndexOf('=');
                    if (eq > 0 && int.TryParse(s.Substring(eq + 1), out var n) && n > 0)
                        kills[s.Substring(0, eq)] = n;
                }
            if (zones != null)
                foreach (var z in zones) if (!string.IsNullOrEmpty(z)) zonesDone.Add(z);
        }

        public static void Save(List<string> killList, List<string> zones)
        {
            // Appends to the caller's lists without clearing them first.
            foreach (var kv in kills) killList.Add(kv.Key + "=" + kv.Value);
            zones.AddRange(zonesDone);
        }
    }
}
