// Stand-in for Unity: the field rules shared by JsonUtility and Resources. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Reads and writes the serialised fields of an object. In asset mode (Resources) a field whose type derives
    /// from UnityEngine.Object holds that asset's Resources path; otherwise such fields are skipped.
    /// </summary>
    internal static class JsonData
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static Type Element(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool IsAsset(Type t) => typeof(Object).IsAssignableFrom(t);

        static bool Serialisable(Type t, bool assets)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (IsAsset(t)) return assets;
            var el = Element(t);
            if (el != null) return Element(el) == null && Serialisable(el, assets);
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsGenericTypeDefinition) return false;
            return t.Assembly == typeof(Object).Assembly || (t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true);
        }

        static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var c = t; c != null && c != typeof(object) && !(IsAsset(c) && c.Assembly == typeof(Object).Assembly); c = c.BaseType)
                list.InsertRange(0, Array.FindAll(c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                    x => !x.IsInitOnly && !x.IsDefined(typeof(NonSerializedAttribute), false) && (x.IsPublic || x.IsDefined(typeof(SerializeField), true))));
            return fields[t] = list.ToArray();
        }

        internal static object Create(Type t)
        {
            if (t == typeof(string) || IsAsset(t)) return null;
            var el = Element(t);
            if (t.IsArray) return Array.CreateInstance(el, 0);
            return Activator.CreateInstance(t, true);
        }

        internal static void Write(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, Inv));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v, Inv));
            else if (Element(t) is Type el)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) Write(w, item, el);
                w.WriteEndArray();
            }
            else
            {
                w.WriteStartObject();
                v ??= Create(t);
                foreach (var f in Fields(t))
                    if (Serialisable(f.FieldType, false)) { w.WritePropertyName(f.Name); Write(w, f.GetValue(v), f.FieldType); }
                w.WriteEndObject();
            }
        }

        /// <summary>Fills obj's fields from a JSON object; missing keys keep the current values, null nested objects become defaults.</summary>
        internal static void Fill(JsonElement e, object obj, Type t, bool assets)
        {
            foreach (var f in Fields(t))
            {
                if (!Serialisable(f.FieldType, assets)) continue;
                var cur = f.GetValue(obj);
                try
                {
                    if (e.TryGetProperty(f.Name, out var p)) f.SetValue(obj, Read(p, f.FieldType, cur, assets));
                    else if (cur == null) f.SetValue(obj, Create(f.FieldType));
                }
                catch (Exception x) when (x is InvalidOperationException || x is FormatException || x is OverflowException) { }
            }
        }

        static object Read(JsonElement e, Type t, object cur, bool assets)
        {
            var k = e.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null : e.GetRawText();
            if (t == typeof(bool)) return k == JsonValueKind.Number ? e.GetDouble() != 0 : e.GetBoolean();
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive)
            {
                if (k == JsonValueKind.String) return Convert.ChangeType(double.Parse(e.GetString(), Inv), t, Inv);
                if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(e.GetDouble(), t, Inv);
                if (t == typeof(ulong)) return e.GetUInt64();
                return Convert.ChangeType(e.TryGetInt64(out long l) ? l : (long)e.GetDouble(), t, Inv);
            }
            if (IsAsset(t)) return k == JsonValueKind.String ? Resources.Load(e.GetString(), t) : null;
            if (Element(t) is Type el)
            {
                if (k != JsonValueKind.Array) return cur ?? Create(t);
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(el));
                foreach (var item in e.EnumerateArray()) list.Add(Read(item, el, el.IsValueType ? Activator.CreateInstance(el) : null, assets));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(el, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            var obj = cur ?? Create(t);
            if (k == JsonValueKind.Object) Fill(e, obj, t, assets);
            return obj;
        }
    }
}
