/*
 * Holds shared effect materials and textures in one asset, and resolves named textures through
 * Get, which builds a lookup from the textures list on first use.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MMO
{
    /// <summary>Pool of shared Materials + soft textures. Reference one asset everywhere.</summary>
    [CreateAssetMenu(menuName = "MMO/VFX Library")]
    public class VfxLibrary : ScriptableObject
    {
        public Material additive;
        public Material alphaBlend;
        public Material additiveSmoke;
        public Material trail;

        public Texture2D softCircle;
        public Texture2D ring;
        public Texture2D slash;
        public Texture2D spark;
        public Texture2D beam;
        public Texture2D smoke;

        [System.Serializable]
        public class NamedTexture { public string name; public Texture2D tex; }
        public List<NamedTexture> textures = new List<NamedTexture>();

        /// <summary>
        /// Built lazily by Get and not saved with the asset, so it starts null after each load.
        /// </summary>
        [System.NonSerialized] Dictionary<string, Texture2D> map;
        public Texture2D Get(string name)
        {
            if (map == null)
            {
                map = new Dictionary<string, Texture2D>();
                if (textures != null)
                    foreach (var nt in textures)
                        if (nt != null && nt.tex != null && !string.IsNullOrEmpty(nt.name)) map[nt.name] = nt.tex;
            }
            // Unknown names return null.
            return map.TryGetValue(name, out var t) ? t : null;
        }
    }
}
