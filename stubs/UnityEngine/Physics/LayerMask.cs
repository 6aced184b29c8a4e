// Stand-in for Unity: LayerMask and the project's layer table. Written from the game's calls and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    /// <summary>A 32-bit layer mask; layer names follow the project's tag manager.</summary>
    public struct LayerMask
    {
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "Ground", "Player", "Enemy", "Obstacle", "Loot",
        };

        int mask;
        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int v) => new LayerMask { mask = v };

        /// <summary>-1 for an unknown name.</summary>
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
