/*
 * Keeps a static registry of enabled markers and looks one up by id with a linear scan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Named arrival marker. Arrivals are placed at the marker whose id matches.
    /// </summary>
    public class SpawnPoint : MonoBehaviour
    {
        public string id = "default";

        public static readonly List<SpawnPoint> All = new List<SpawnPoint>();

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public static SpawnPoint Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Returns the earliest still-enabled marker with an exactly matching id. A null or
            // empty id, or no match, returns null.
            foreach (var s in All)
                if (s != null && s.id == id) return s;
            return null;
        }
    }
}
