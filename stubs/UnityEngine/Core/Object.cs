// Stand-in for Unity: UnityEngine.Object (fake null, Destroy, Instantiate, Find). Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string objName;

        public virtual string name { get => objName ?? ""; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) EngineLoop.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // For an object below the root, this stub marks its whole root hierarchy as kept
            // across loads, whereas Unity logs a warning that DontDestroyOnLoad only works for
            // root GameObjects and does not keep the object.
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);

        /// <summary>
        /// The sort mode is ignored in this stub: results come object by object in the order they
        /// were registered, each object's components in the order they were added. Unity sorts them
        /// by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        /// <summary>Scene objects (GameObjects or components) of type T, on active objects unless inactive ones are asked for.</summary>
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in EngineLoop.objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToArray()) if (c is T t && !c.destroyed) yield return t;
            }
        }

        // ---- cloning ------------------------------------------------------------------------

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component sc) CopyFields(sc, kv.Value, map, sc.GetType().Assembly == typeof(Object).Assembly);
            var st = srcGo.transform; var rt = root.transform;
            if (parent is null)
            {
                rt.position = pos ?? st.position; rt.rotation = rot ?? st.rotation; rt.localScale = st.localScale;
            }
            else
            {
                rt.SetParent(parent, false);
                if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            }
            if (srcGo.activeSelf) root.SetActive(true);
            return map[original];
        }

        /// <summary>Builds the clone hierarchy inactive (root) so no message runs before every component exists.</summary>
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelfField = false;
            map[src] = go;
            map[src.transform] = go.transform;
            var t = go.transform; var s = src.transform;
            t.lp = s.lp; t.lr = s.lr; t.ls = s.ls;
            if (s is RectTransform sr && t is RectTransform tr)
            { tr.anchorMin = sr.anchorMin; tr.anchorMax = sr.anchorMax; tr.pivot = sr.pivot; tr.sizeDelta = sr.sizeDelta; tr.anchoredPosition = sr.anchoredPosition; }
            foreach (var c in src.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = go.CreateComponent(c.GetType());
            }
            foreach (Transform child in s)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform.SetParent(t, false);
                cg.activeSelfField = child.gameObject.activeSelf;
            }
            return go;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> fieldCache = new();
        static FieldInfo[] FieldsOf(Type type, bool all)
        {
            if (fieldCache.TryGetValue((type, all), out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (all || f.IsPublic || f.IsDefined(typeof(SerializeField), false))) list.Add(f);
            if (typeof(Behaviour).IsAssignableFrom(type)) list.Add(typeof(Behaviour).GetField("enabledField", BindingFlags.Instance | BindingFlags.NonPublic));
            return fieldCache[(type, all)] = list.ToArray();
        }

        /// <summary>Copies serialised fields (every field for engine types), remapping references into the clone.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool all, int depth = 0)
        {
            foreach (var f in FieldsOf(src.GetType(), all))
            {
                if (!Serializable(f.FieldType)) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), map, all, depth));
            }
        }

        static bool Serializable(Type t)
        {
            // Any struct, and lists or arrays nested in one another, count as copyable here, so
            // Instantiate copies them. Unity serialises only structs marked [Serializable] or
            // built in, and does not serialise nested lists or arrays directly, so such fields
            // keep their defaults in a Unity clone.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return PlainSerializable(t);
        }

        /// <summary>A class Unity would serialise by value: [Serializable] game types and the engine's data classes.</summary>
        static bool PlainSerializable(Type t) => !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly
            && (t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly)
            && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

        static object CopyValue(object v, Dictionary<Object, Object> map, bool all, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var r) ? r : o;
                case string: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, all, depth + 1), i);
                    return na;
            }
            var t = v.GetType();
            if (t.IsValueType || depth > 10) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, all, depth + 1));
                return nl;
            }
            if (PlainSerializable(t))
            {
                var n = Activator.CreateInstance(t, true);
                CopyFields(v, n, map, all, depth + 1);
                return n;
            }
            return v;
        }
    }
}
