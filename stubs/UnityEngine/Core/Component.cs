// Stand-in for Unity: Component and Behaviour with the lifecycle messages. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal readonly GameObject go;
        internal bool awoken, enabledCalled, started;

        protected Component() { go = GameObject.pending; GameObject.pending = null; }

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string t) => go.tag == t;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        /// <summary>Per-frame work of built-in components; the loop calls it before scripts' Update.</summary>
        internal virtual void EngineUpdate() { }
        internal virtual bool IsEnabled => true;

        /// <summary>The object became active in the hierarchy (or the component was added to an active one).</summary>
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Call(this, "Awake");
                if (destroyed || !go.activeInHierarchy) return;
            }
            if (IsEnabled && !enabledCalled) { enabledCalled = true; Messages.Call(this, "OnEnable"); }
        }

        internal void Deactivate(bool objectInactive)
        {
            if (objectInactive && this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (enabledCalled) { enabledCalled = false; Messages.Call(this, "OnDisable"); }
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal override bool IsEnabled => enabledField;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (destroyed || !go.activeInHierarchy) return;
                if (value) Activate(); else Deactivate(false);
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && go.activeInHierarchy;
    }

    /// <summary>Finds Unity message methods (private or public, in the class chain) by name, cached per type.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();

        internal static MethodInfo Find(Type type, string name, int args = 0)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.IsGenericMethod && mi.GetParameters().Length == args) { m = mi; break; }
            return cache[(type, name)] = m;
        }

        /// <summary>Calls the message if the object's type has it; exceptions are logged as Unity does and do not stop the caller.</summary>
        internal static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name, arg == null ? 0 : 1);
            if (m == null) return null;
            try { return m.Invoke(target, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }
}
