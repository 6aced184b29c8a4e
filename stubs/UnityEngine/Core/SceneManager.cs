// Stand-in for Unity: scenes and SceneManager. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyHandle = -1;
        internal static int activeHandle;
        internal static readonly Dictionary<int, string> names = new();
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public string name => handle == DontDestroyHandle ? "DontDestroyOnLoad" : names.TryGetValue(handle, out var n) ? n : "";
        public bool isLoaded => handle == activeHandle || handle == DontDestroyHandle;
        public bool IsValid() => handle != 0;
        /// <summary>
        /// Always -1 in this stub, whereas Unity gives the scene's index in the build settings and
        /// -1 only for a scene that is not in the build.
        /// </summary>
        public int buildIndex => -1;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new(Scene.activeHandle);
        /// <summary>Ends the frame, destroys what is not kept across loads, builds the named scene, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName) => EngineLoop.RequestScene(sceneName);
        internal static void RaiseLoaded() => sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        internal static void ClearLoaded() => sceneLoaded = null;
    }
}
