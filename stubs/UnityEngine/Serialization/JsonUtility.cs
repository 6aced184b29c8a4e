// Stand-in for Unity: JsonUtility. Written from the game's calls and Unity's documented behaviour.
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Unity's JSON serializer: public and [SerializeField] fields of serialisable types; the top level must be an object.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                JsonData.Write(w, obj, obj.GetType());
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new System.ArgumentException("JSON must represent an object type.");
            object obj = JsonData.Create(typeof(T));
            JsonData.Fill(doc.RootElement, obj, typeof(T), false);
            return (T)obj;
        }
    }
}
