// Stand-in for Unity: GameObject (components, activation, lookups, primitives). Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;
        internal int sceneHandle = Scene.activeHandle;
        [ThreadStatic] internal static GameObject pending;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, whereas Unity throws when a tag is set
        /// that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Any(t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            CreateComponent(rect ? typeof(RectTransform) : typeof(Transform));
            EngineLoop.objects.Add(this);
        }

        public bool CompareTag(string t) => tag == t;

        /// <summary>Makes a component of the given type on this object without running any message.</summary>
        internal Component CreateComponent(Type t)
        {
            Component c;
            var saved = pending;
            pending = this;
            try { c = (Component)Activator.CreateInstance(t, true); }
            finally { pending = saved; }
            components.Add(c);
            EngineLoop.AddComponent(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t == typeof(RectTransform) && !(transform is RectTransform)) ((Transform)components[0]).ReplaceWithRect();
                return transform;
            }
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && GetComponent(r) is null) AddComponent(r);
            var c = CreateComponent(t);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (var c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var c = GetComponent<T>();
            if (c != null) return c;
            foreach (Transform ch in transform)
            {
                c = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
        void Collect<T>(List<T> l, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            l.AddRange(GetComponents<T>());
            foreach (Transform ch in transform) ch.gameObject.Collect(l, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) Propagate(value);
        }

        /// <summary>Delivers Awake/OnEnable or OnDisable down the part of the hierarchy whose active state changed.</summary>
        internal void Propagate(bool active)
        {
            foreach (var c in components.ToArray())
            {
                if (c.destroyed || activeInHierarchy != active) continue;
                if (active) c.Activate(); else c.Deactivate(true);
            }
            foreach (Transform ch in transform)
                if (ch.gameObject.activeSelfField && !ch.destroyed) ch.gameObject.Propagate(active);
        }

        public static GameObject Find(string name)
        {
            var parts = name.Trim('/').Split('/');
            foreach (var go in EngineLoop.objects.ToArray())
            {
                if (go.destroyed || go.name != parts[^1] || !go.activeInHierarchy) continue;
                var t = go.transform; int i = parts.Length - 1;
                while (i > 0 && t.parent is not null && t.parent.name == parts[i - 1]) { t = t.parent; i--; }
                if (i == 0 && (!name.StartsWith("/") || t.parent is null)) return go;
            }
            return null;
        }

        /// <summary>A primitive object with a MeshFilter, a MeshRenderer and a collider (a thin box for a Quad or Plane).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // A Quad or Plane gets a flat BoxCollider here, a Quad 1 by 1 and a Plane 10 by
                // 10, whereas Unity gives both primitives a MeshCollider.
                default: go.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : new Vector3(10f, 0f, 10f); break;
            }
            return go;
        }
    }
}
