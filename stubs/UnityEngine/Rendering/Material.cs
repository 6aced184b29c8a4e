// Stand-in for Unity: materials, shaders and property blocks. Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader is only a name here; Find returns one for any name.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();

        /// <summary>
        /// Unity gives null when no shader has the given name; this stub never does.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    /// <summary>Holds the properties written to it so they read back; every property exists (the stand-in shader has them all). color is URP's main colour, _BaseColor.</summary>
    public class Material : Object
    {
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        Dictionary<int, Color> colors = new();
        Dictionary<int, float> floats = new();
        Dictionary<int, Texture> textures = new();
        Dictionary<int, Vector2> offsets = new(), scales = new();
        HashSet<string> keywords = new();
        Dictionary<string, string> tags = new();

        readonly Shader shader;
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            colors = new(source.colors); floats = new(source.floats); textures = new(source.textures);
            offsets = new(source.offsets); scales = new(source.scales); keywords = new(source.keywords); tags = new(source.tags);
        }

        public Color color { get => GetColor(BaseColorId); set => SetColor(BaseColorId, value); }

        public bool HasProperty(int id) => true;
        public bool HasProperty(string name) => true;
        public void SetColor(int id, Color c) => colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        /// <summary>
        /// A colour that was never set reads as white in this stub, whereas Unity returns the
        /// shader's default value for the property.
        /// </summary>
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int id, float v) => floats[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetTexture(int id, Texture t) => textures[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureOffset(int id, Vector2 v) => offsets[id] = v;
        public void SetTextureOffset(string name, Vector2 v) => SetTextureOffset(Shader.PropertyToID(name), v);
        public Vector2 GetTextureOffset(int id) => offsets.TryGetValue(id, out var v) ? v : Vector2.zero;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public void SetTextureScale(int id, Vector2 v) => scales[id] = v;
        public void SetTextureScale(string name, Vector2 v) => SetTextureScale(Shader.PropertyToID(name), v);
        public Vector2 GetTextureScale(int id) => scales.TryGetValue(id, out var v) ? v : Vector2.one;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    /// <summary>Per-renderer overrides; stored so a Get after a Set reads them back.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new();

        public void Clear() => values.Clear();
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        internal void CopyFrom(MaterialPropertyBlock o) { values.Clear(); foreach (var kv in o.values) values[kv.Key] = kv.Value; }
    }
}
