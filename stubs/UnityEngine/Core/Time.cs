// Stand-in for Unity: Time, Application, Screen, Gizmos and Debug. Written from the game's calls and Unity's documented behaviour.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Simulated clocks: each frame is 1/60 s; the scaled ones follow timeScale.</summary>
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;
        static float scale = 1f;
        public static float time { get; internal set; }
        /// <summary>
        /// Every frame lasts exactly 1/60 s here, whereas Unity measures the real time each frame
        /// took.
        /// </summary>
        public static float deltaTime { get; internal set; } = FrameSeconds;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = FrameSeconds;
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Reset() { time = unscaledTime = 0f; deltaTime = unscaledDeltaTime = FrameSeconds; frameCount = 0; scale = 1f; }
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameSeconds; unscaledTime += FrameSeconds;
            deltaTime = FrameSeconds * scale; time += deltaTime;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, Android = 11, IPhonePlayer = 8 }
    public enum SystemLanguage { English = 10, Turkish = 37, Unknown = 42 }

    public static class Application
    {
        static string dataPath;
        internal static bool quitRequested;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? SystemLanguage.Turkish : SystemLanguage.English;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath
        {
            get { dataPath ??= Path.Combine(Path.GetTempPath(), "MMO-data"); Directory.CreateDirectory(dataPath); return dataPath; }
        }
        /// <summary>Host only: where saves and PlayerPrefs are kept.</summary>
        public static void SetPersistentDataPath(string path) => dataPath = path;
        public static bool CanStreamedLevelBeLoaded(string levelName) => EngineLoop.scenes.ContainsKey(levelName);
        public static void Quit() => quitRequested = true;
        /// <summary>
        /// Only logs the address, whereas Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the real size of the screen or
        /// window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    /// <summary>Editor drawing; inert outside the editor.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        static void Write(string kind, object message) => Console.Error.WriteLine(kind + message);
    }
}
