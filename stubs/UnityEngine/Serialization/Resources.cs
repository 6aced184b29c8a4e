// Stand-in for Unity: Resources. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Assets are JSON files at &lt;AppContext.BaseDirectory&gt;/Resources/&lt;path&gt;.json, filled like JsonUtility except
    /// that a field referring to another asset holds its Resources path. Loaded assets are cached by path.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
                    Load(Path.ChangeExtension(Path.GetRelativePath(Root, f), null).Replace('\\', '/'), typeof(T));
            var found = new List<T>();
            foreach (var kv in cache)
                if (kv.Value is T a && kv.Key.StartsWith(path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) found.Add(a);
            return found.ToArray();
        }

        /// <summary>Host-only: provides an asset built in code (e.g. a prefab) under a Resources path. Survives ResetCache.</summary>
        public static void Register(string path, Object asset) { registered[path] = asset; cache[path] = asset; }

        /// <summary>Forgets assets loaded from JSON (EngineLoop.Reset); registered ones stay.</summary>
        internal static void ResetCache()
        {
            cache.Clear();
            foreach (var kv in registered) cache[kv.Key] = kv.Value;
        }

        internal static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue(path, out var hit)) return type.IsInstanceOfType(hit) ? hit : null;
            string file = Path.Combine(Root, path + ".json");
            if (!File.Exists(file) || type.IsAbstract) return null;
            Object asset = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type)
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? (Object)Activator.CreateInstance(type, true) : null;
            if (asset == null) return null;
            asset.name = Path.GetFileName(path);
            cache[path] = asset;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            JsonData.Fill(doc.RootElement, asset, type, true);
            return asset;
        }
    }
}
