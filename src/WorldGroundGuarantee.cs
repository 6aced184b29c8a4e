/*
 * Keeps one ground collider alive across scene loads: Init runs once after the first scene loads
 * and subscribes to every later load, and each path calls EnsureSafetyGround, which only builds
 * the object when the static reference reports null.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Keeps a single persistent, very wide ground collider just below the world origin
    /// so that characters cannot fall into the void. It is recreated after a scene load
    /// if it has gone missing.
    /// </summary>
    public static class WorldGroundGuarantee
    {
        static GameObject safetyGround;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            EnsureSafetyGround();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            EnsureSafetyGround();
        }

        public static void EnsureSafetyGround()
        {
            // Unity's overloaded null check also reports a destroyed object as null, so a ground
            // that was destroyed gets rebuilt on the next call.
            if (safetyGround != null) return;
            safetyGround = new GameObject("__WorldSafetyGround");
            Object.DontDestroyOnLoad(safetyGround);
            safetyGround.layer = 8;
            BoxCollider bc = safetyGround.AddComponent<BoxCollider>();
            // Centre at y -1 with height 2 puts the top face at y 0, and the box spans -500 to 500
            // on x and z.
            bc.center = new Vector3(0f, -1f, 0f);
            bc.size = new Vector3(1000f, 2f, 1000f);
        }
    }
}
