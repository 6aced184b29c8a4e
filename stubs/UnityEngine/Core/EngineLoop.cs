// Stand-in for Unity: the player's frame loop, object registry and scene loading, driven by the host. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the host calls: Reset, RegisterScene, LoadFirstScene, Step (one frame of 1/60 s), Pause, Quit.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Component> components = new();
        internal static readonly List<Coroutine> routines = new();
        internal static readonly Dictionary<string, Action> scenes = new();
        static readonly List<(Object obj, float due)> pendingDestroy = new();
        static readonly Dictionary<Type, int> orders = new();
        static Component[] sorted = Array.Empty<Component>();
        static bool dirty, inFrame, initRan;
        static string pendingScene;
        static int sceneCounter;

        /// <summary>Raised at the start of each frame after the clocks advance (input devices latch presses here).</summary>
        internal static event Action BeforeFrame;
        /// <summary>Raised by Reset so engine parts can drop per-run state.</summary>
        internal static event Action Resetting;

        /// <summary>True once the game called Application.Quit.</summary>
        public static bool QuitRequested => Application.quitRequested;

        public static void RegisterScene(string name, Action build) => scenes[name] = build;
        public static void LoadFirstScene(string name) => LoadNow(name);

        /// <summary>Destroys every object (with OnDisable/OnDestroy) and clears scenes, time and scene callbacks.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parentField is null) Kill(g);
            objects.Clear(); components.Clear(); routines.Clear(); pendingDestroy.Clear(); scenes.Clear();
            sorted = Array.Empty<Component>();
            dirty = inFrame = initRan = false; pendingScene = null; sceneCounter = 0;
            Scene.activeHandle = 0; Scene.names.Clear();
            Time.Reset();
            Application.quitRequested = false;
            SceneManager.ClearLoaded();
            Resources.ResetCache();
            Resetting?.Invoke();
        }

        /// <summary>One frame: Start, built-in updates, Update, coroutines, LateUpdate, destroys, then a requested scene load.</summary>
        public static void Step()
        {
            // The frame calls no FixedUpdate and no OnGUI on scripts, unlike Unity's player loop.
            inFrame = true;
            try
            {
                Time.Advance();
                BeforeFrame?.Invoke();
                Compact();
                // Scripts run by DefaultExecutionOrder alone; OrderBy is stable, so ties keep the
                // order in which components were added, where Unity sets no order among equal
                // ones.
                if (dirty) { sorted = components.OrderBy(c => Order(c.GetType())).ToArray(); dirty = false; }
                var list = sorted;
                foreach (var c in list)
                    if (c is MonoBehaviour mb && !mb.started && Runs(mb))
                    {
                        mb.started = true;
                        if (Messages.Call(mb, "Start") is IEnumerator e && Runs(mb)) mb.StartCoroutine(e);
                    }
                foreach (var c in list)
                    if (!(c is MonoBehaviour) && Runs(c))
                        try { c.EngineUpdate(); } catch (Exception ex) { Debug.LogException(ex); }
                foreach (var c in list) if (c is MonoBehaviour mb && mb.started && Runs(mb)) Messages.Call(mb, "Update");
                foreach (var r in routines.ToArray())
                {
                    if (r.done) continue;
                    if (r.owner.destroyed) r.Stop(); else r.Step();
                }
                foreach (var c in list) if (c is MonoBehaviour mb && mb.started && Runs(mb)) Messages.Call(mb, "LateUpdate");
                ProcessDestroys();
            }
            finally { inFrame = false; }
            if (pendingScene != null) { var s = pendingScene; pendingScene = null; LoadNow(s); }
        }

        /// <summary>OnApplicationPause(paused) and OnApplicationFocus(!paused) to the scripts of active objects.</summary>
        public static void Pause(bool paused)
        {
            Broadcast("OnApplicationPause", paused);
            Broadcast("OnApplicationFocus", !paused);
        }

        /// <summary>OnApplicationQuit to the scripts of active objects, then the engine's own quit work (PlayerPrefs).</summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit", null);
            PlayerPrefs.Flush();
        }

        static void Broadcast(string message, object arg)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour && !c.destroyed && c.go.activeInHierarchy) Messages.Call(c, message, arg);
        }

        static bool Runs(Component c) => c.enabledCalled && !c.destroyed;

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out var o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void AddComponent(Component c) { components.Add(c); dirty = true; }

        static void Compact()
        {
            objects.RemoveAll(g => g.destroyed);
            if (components.RemoveAll(c => c.destroyed) > 0) dirty = true;
            routines.RemoveAll(r => r.done);
        }

        // ---- destruction --------------------------------------------------------------------

        internal static void ScheduleDestroy(Object o, float t) => pendingDestroy.Add((o, Time.time + t));

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var due = pendingDestroy.Where(p => p.due <= Time.time).ToList();
                if (due.Count == 0) return;
                pendingDestroy.RemoveAll(p => p.due <= Time.time);
                foreach (var p in due) if (Object.Alive(p.obj)) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject g: Kill(g); break;
                case Transform: Debug.LogError("Destroying the transform component is not allowed."); break;
                case Component c:
                    c.Deactivate(true);
                    if (c.awoken) Messages.Call(c, "OnDestroy");
                    c.destroyed = true;
                    c.go.components.Remove(c);
                    break;
                default:
                    if (o is ScriptableObject) { Messages.Call(o, "OnDisable"); Messages.Call(o, "OnDestroy"); }
                    o.destroyed = true;
                    break;
            }
        }

        /// <summary>OnDisable then OnDestroy through the whole hierarchy, then everything in it reads as null.</summary>
        static void Kill(GameObject g)
        {
            if (g.destroyed) return;
            var all = new List<GameObject>();
            void Gather(GameObject x) { all.Add(x); foreach (var ch in x.transform.children.ToArray()) if (!ch.destroyed) Gather(ch.go); }
            Gather(g);
            foreach (var x in all) foreach (var c in x.components.ToArray()) c.Deactivate(true);
            foreach (var x in all) foreach (var c in x.components.ToArray()) if (c.awoken && !c.destroyed) Messages.Call(c, "OnDestroy");
            foreach (var x in all) { x.destroyed = true; foreach (var c in x.components) c.destroyed = true; }
            g.transform.parentField?.children.Remove(g.transform);
            g.transform.parentField = null;
        }

        // ---- scenes -------------------------------------------------------------------------

        internal static void RequestScene(string name) { if (inFrame) pendingScene = name; else LoadNow(name); }

        static void LoadNow(string name)
        {
            if (!scenes.TryGetValue(name, out var build)) { Debug.LogError("Scene '" + name + "' couldn't be loaded: the host has not registered it."); return; }
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.transform.parentField is null && g.sceneHandle != Scene.DontDestroyHandle) Kill(g);
            Compact();
            Scene.activeHandle = ++sceneCounter;
            Scene.names[sceneCounter] = name;
            build();
            SceneManager.RaiseLoaded();
            // Every kind of initialize method runs here, once, after the first scene is built; in
            // Unity every kind except AfterSceneLoad runs before the first scene loads.
            if (!initRan) { initRan = true; RunInitializeMethods(); }
        }

        /// <summary>Static [RuntimeInitializeOnLoadMethod] methods of the loaded game assemblies, before-load kinds first.</summary>
        static void RunInitializeMethods()
        {
            var found = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || asm != typeof(Object).Assembly && !asm.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) found.Add((m, a.loadType));
            }
            // Only AfterSceneLoad is moved last; the other four kinds keep the order they were
            // found in, while Unity runs them as SubsystemRegistration, AfterAssembliesLoaded,
            // BeforeSplashScreen, then BeforeSceneLoad.
            foreach (var (m, _) in found.OrderBy(f => f.t == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0))
                try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
