// Stand-in for Unity: PlayerPrefs. Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Typed key/value preferences kept in persistentDataPath/playerprefs.json as {"int":{},"float":{},"string":{}};
    /// read lazily (again when the folder changes), written by Save() and on quit (Flush).
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string folder;

        static Dictionary<string, object> Data
        {
            get
            {
                string dir = Application.persistentDataPath;
                if (values != null && folder == dir) return values;
                values = new Dictionary<string, object>();
                folder = dir;
                string file = Path.Combine(dir, "playerprefs.json");
                if (!File.Exists(file)) return values;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var section in doc.RootElement.EnumerateObject())
                    foreach (var p in section.Value.EnumerateObject())
                        values[p.Name] = section.Name == "int" ? p.Value.GetInt32() : section.Name == "float" ? p.Value.GetSingle() : (object)p.Value.GetString();
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetFloat(string key, float value) => Data[key] = value;
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);

        public static void Save()
        {
            var data = Data;
            Directory.CreateDirectory(folder);
            using var fs = File.Create(Path.Combine(folder, "playerprefs.json"));
            using var w = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            w.WriteStartObject();
            foreach (var section in new[] { "int", "float", "string" })
            {
                w.WriteStartObject(section);
                foreach (var kv in data)
                    if (kv.Value is int i && section == "int") w.WriteNumber(kv.Key, i);
                    else if (kv.Value is float f && section == "float") w.WriteNumber(kv.Key, f);
                    else if (kv.Value is string s && section == "string") w.WriteString(kv.Key, s);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        /// <summary>Called on application quit: writes the prefs if they were ever read.</summary>
        internal static void Flush() { if (values != null) Save(); }
    }
}
