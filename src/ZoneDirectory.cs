/*
 * Holds the zone scene names with their display names, intended level bands and the links between
 * them. ZoneForLevel picks the zone whose band fits a level with the highest starting level.
 * NextHop runs a breadth-first search over Links to find the next scene to load toward a
 * destination.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>The hop graph and the level bands, in one place.</summary>
    public static class ZoneDirectory
    {
        public const string Village = "Demo";
        public const string Forest = "DeadForest";
        public const string Cave = "ShadowCave";
        public const string Desert = "RedValley";
        public const string Frost = "FrostPlains";
        public const string Ash = "AshMountain";
        public const string Marsh = "BlackMarsh";

        /// <summary>
        /// ZoneForLevel scans in this order, so of two bands with the same starting level the
        /// earlier scene wins.
        /// </summary>
        public static readonly string[] Scenes = { Village, Forest, Cave, Desert, Frost, Ash, Marsh };

        /// <summary>
        /// The scenes directly reachable from each scene. Every link here appears in both
        /// directions, so a path found one way exists the other way too.
        /// </summary>
        private static readonly Dictionary<string, string[]> Links = new Dictionary<string, string[]>
        {
            [Village] = new[] { Forest, Desert, Frost, Ash },
            [Forest] = new[] { Village, Cave, Marsh },
            [Cave] = new[] { Forest },
            [Marsh] = new[] { Forest },
            [Desert] = new[] { Village },
            [Frost] = new[] { Village },
            [Ash] = new[] { Village },
        };

        public static string DisplayName(string scene)
        {
            switch (scene)
            {
                case Village: return "Gölgeköy";
                case Forest: return "Ölü Orman";
                case Cave: return "Gölge Mağarası";
                case Desert: return "Kızıl Vadi";
                case Frost: return "Buzul Ova";
                case Ash: return "Kül Dağı";
                case Marsh: return "Kara Bataklık";
                // An unknown scene name is returned unchanged.
                default: return scene;
            }
        }

        /// <summary>The level band a zone is meant for.</summary>
        public static Vector2Int LevelBand(string scene)
        {
            switch (scene)
            {
                case Village: return new Vector2Int(1, 10);
                case Forest: return new Vector2Int(8, 15);
                case Cave: return new Vector2Int(14, 18);
                case Desert: return new Vector2Int(16, 22);
                case Frost: return new Vector2Int(22, 28);
                case Ash: return new Vector2Int(28, 34);
                case Marsh: return new Vector2Int(34, 40);
                // An unknown scene covers levels 1 to 40.
                default: return new Vector2Int(1, 40);
            }
        }

        public static string ZoneForLevel(int level)
        {
            string best = Village;
            int bestFloor = -1;
            foreach (var s in Scenes)
            {
                var band = LevelBand(s);
                // A band still counts up to 2 levels past its top, and the highest floor wins.
                // Level 16 fits Forest, Cave and Desert, so Desert (floor 16) is chosen. Above 42
                // nothing fits and Village is returned.
                if (level < band.x || level > band.y + 2) continue;
                if (band.x > bestFloor) { best = s; bestFloor = band.x; }
            }
            return best;
        }

        /// <summary>One hop from <paramref name="from"/> toward <paramref name="to"/>:
        /// the scene to load next along the shortest path, or null if already there or unreachable.</summary>
        public static string NextHop(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to)
                return null;
            // Maps each visited scene to the scene it was first reached from; the start maps to
            // null as the root.
            var prev = new Dictionary<string, string> { [from] = null };
            var q = new Queue<string>();
            q.Enqueue(from);
            while (q.Count > 0)
            {
                string cur = q.Dequeue();
                // Breadth-first order means the first path that reaches the destination has the
                // fewest hops.
                if (cur == to) break;
                if (!Links.TryGetValue(cur, out var nbrs)) continue;
                foreach (var n in nbrs)
                    if (!prev.ContainsKey(n)) { prev[n] = cur; q.Enqueue(n); }
            }
            // An unknown or unreachable destination was never recorded, so it returns null.
            if (!prev.ContainsKey(to)) return null;
            string step = to;
            // Walks back from the destination until the parent is the start. From Desert to Cave
            // the path is Desert, Village, Forest, Cave, so the walk stops at Village and returns
            // it.
            while (prev[step] != null && prev[step] != from)
                step = prev[step];
            return step;
        }
    }
}
