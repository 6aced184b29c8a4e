/*
 * Briefly slows animators on a hit and restores them on real-time timers. HitStop is the static
 * entry point; it lazily creates one persistent HitStopRunner. The runner records each animator's
 * prior speed, holds the freeze until an unscaled end time, and puts the speed back in Update.
 * Because timing uses unscaled time, a slowed game time scale does not stretch the freeze.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>Dondurulan animatörleri gerçek (ölçeksiz) zamanda geri açar. Sahne yüklenince veya nesne kapatılınca tüm yavaşlamalar anında iptal edilir.</summary>
    public class HitStopRunner : MonoBehaviour
    {
        public static HitStopRunner Instance { get; private set; }

        struct Entry
        {
            public Animator animator;
            public float saved, frozen, until;
        }

        readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>(16);

        public static HitStopRunner Ensure()
        {
            if (Instance != null) return Instance;
            GameObject go = new GameObject("HitStop");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<HitStopRunner>();
            return Instance;
        }

        void Awake()
        {
            // A second runner destroys its own object, so only one instance stays active.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            RestoreAll();
            if (Instance == this) Instance = null;
        }

        void OnDisable() { RestoreAll(); }

        void OnSceneLoaded(Scene s, LoadSceneMode m) { RestoreAll(); }

        public bool Contains(Animator a)
        {
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].animator == a) return true;
            return false;
        }

        public void Add(Animator a, float seconds, float frozenSpeed)
        {
            // A repeated freeze on the same animator merges with the existing one: the end time
            // becomes the later of the two and the speed the lower. The originally saved speed is
            // kept, so the restore still returns the pre-freeze value.
            float until = Time.unscaledTime + seconds;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].animator != a) continue;
                Entry e = entries[i];
                e.until = Mathf.Max(e.until, until);
                e.frozen = Mathf.Min(e.frozen, frozenSpeed);
                a.speed = e.frozen;
                entries[i] = e;
                return;
            }
            entries.Add(new Entry { animator = a, saved = a.speed, frozen = frozenSpeed, until = until });
            a.speed = frozenSpeed;
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Iterates backwards so that RemoveAt does not skip the next entry. Destroyed
            // animators are dropped without any restore.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry e = entries[i];
                if (e.animator == null) { entries.RemoveAt(i); continue; }
                if (now < e.until) continue;
                Restore(e);
                entries.RemoveAt(i);
            }
        }

        static void Restore(Entry e)
        {
            if (e.animator == null) return;
            // Speed is restored only if it still equals the frozen value, so a speed set by other
            // code during the freeze is left alone.
            if (Mathf.Abs(e.animator.speed - e.frozen) < 0.001f) e.animator.speed = e.saved;
        }

        public void RestoreAll()
        {
            for (int i = 0; i < entries.Count; i++) Restore(entries[i]);
            entries.Clear();
        }
    }

    /// <summary>
    /// Vuruş anında saldıranın ve vurulanın animasyonunu kısa bir süre dondurur.
    /// </summary>
    public static class HitStop
    {
        public static void Freeze(Animator animator, float seconds, float frozenSpeed = 0f)
        {
            // Requests outside play mode, without an animator, or with a non-positive length do
            // nothing and create no runner.
            if (animator == null || seconds <= 0f || !Application.isPlaying) return;
            HitStopRunner.Ensure().Add(animator, seconds, frozenSpeed);
        }

        public static void Request(Animator attacker, Animator victim, float seconds)
        {
            // The attacker keeps a slight crawl at 0.05, while the victim stops completely.
            Freeze(attacker, seconds, 0.05f);
            Freeze(victim, seconds, 0f);
        }

        public static bool IsFrozen(Animator animator)
        {
            return HitStopRunner.Instance != null && HitStopRunner.Instance.Contains(animator);
        }

        /// <summary>Sahne çıkışı vb. her yavaşlamayı kapat.</summary>
        public static void ReleaseAll()
        {
            if (HitStopRunner.Instance != null)
                HitStopRunner.Instance.RestoreAll();
        }
    }
}
