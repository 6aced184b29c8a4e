/*
 * Keeps at most MaxLights non-directional lights switched on, choosing those nearest a point
 * slightly ahead of the hero along the camera's flattened forward. Their flicker components are
 * switched on and off with them. Lights join the tracked list once each, through Collect scanning
 * the scene one frame and 2.5 seconds after start, or through Register. Update re-ranks every
 * interval seconds of unscaled time, or sooner when a light that was inactive becomes active
 * again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Limits runtime lights to a small, camera-relevant set.
    /// </summary>
    public class TorchLightManager : MonoBehaviour
    {
        readonly List<Light> lights = new List<Light>();
        /// <summary>
        /// Parallel to lights by index; an entry is null when that light has no LightFlicker.
        /// </summary>
        readonly List<UnityEngine.Behaviour> flickers = new List<UnityEngine.Behaviour>();
        /// <summary>
        /// Stops the same light from being added twice through Collect and Register.
        /// </summary>
        readonly HashSet<Light> known = new HashSet<Light>();
        /// <summary>
        /// Lights whose GameObject was inactive at the last pass. They are polled so a reactivated
        /// light is ranked without waiting for the interval.
        /// </summary>
        readonly List<Light> hidden = new List<Light>();
        /// <summary>
        /// Scratch arrays reused every pass; when too small they are regrown to twice the light
        /// count.
        /// </summary>
        float[] dist = new float[64];
        int[] order = new int[64];

        public static TorchLightManager Instance { get; private set; }
        /// <summary>
        /// Static, so one cap applies to every instance.
        /// </summary>
        public static int MaxLights = 4;
        public float maxDistance = 26f;
        public float viewAhead = 3f;
        public float interval = 0.4f;
        float next;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        IEnumerator Start()
        {
            // Scanning after one frame and again after 2.5 s picks up lights created during scene
            // setup; the second scan adds only new ones.
            yield return null;
            Collect();
            yield return new WaitForSeconds(2.5f);
            Collect();
        }

        public static void Register(Light l)
        {
            // This path skips only directional and duplicate lights; it applies no parent-based
            // exclusions.
            if (Instance == null || l == null || l.type == LightType.Directional) return;
            if (Instance.known.Add(l))
            {
                Instance.lights.Add(l);
                Instance.flickers.Add(l.GetComponent<LightFlicker>());
            }
        }

        void Collect()
        {
            foreach (var l in FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Lights under the player, an enemy or a CreationStage are left unmanaged.
                // known.Add runs last, so excluded lights are never marked as known.
                if (l == null || l.type == LightType.Directional ||
                    l.GetComponentInParent<PlayerController>(true) != null ||
                    l.GetComponentInParent<EnemyController>(true) != null ||
                    l.GetComponentInParent<CreationStage>(true) != null || !known.Add(l))
                    continue;
                lights.Add(l);
                flickers.Add(l.GetComponent<LightFlicker>());
            }
            // Forces the next Update to rank immediately.
            next = 0f;
        }

        void Update()
        {
            // Between scheduled passes, only a hidden light becoming active again can trigger an
            // early pass.
            if (Time.unscaledTime < next)
            {
                bool hadHidden = false;
                for (int i = 0; i < hidden.Count && !hadHidden; i++)
                    hadHidden = hidden[i] != null && hidden[i].gameObject.activeInHierarchy;
                if (!hadHidden)
                    return;
            }
            next = Time.unscaledTime + interval;

            var hero = PlayerController.Instance;
            var cam = Camera.main;
            // Without a hero, the centre falls back to the camera position and then the world
            // origin.
            Vector3 center = hero != null ? hero.transform.position : cam != null ? cam.transform.position : Vector3.zero;
            if (hero != null && cam != null)
            {
                var f = cam.transform.forward;
                f.y = 0f;
                if (f.sqrMagnitude > .01f) center += f.normalized * viewAhead;
            }

            int n = lights.Count;
            if (dist.Length < n) { dist = new float[n * 2]; order = new int[n * 2]; }
            int count = 0;
            hidden.Clear();
            for (int i = 0; i < n; i++)
            {
                var l = lights[i];
                if (l == null) continue;
                // Inactive lights are disabled and left out of the ranking, so they do not take a
                // slot.
                if (!l.gameObject.activeInHierarchy)
                {
                    hidden.Add(l);
                    if (l.enabled)
                    {
                        l.enabled = false;
                        var flicker = flickers[i];
                        if (flicker != null) flicker.enabled = false;
                    }
                    continue;
                }
                var d = l.transform.position - center;
                // Squared distance on the XZ plane; height is ignored.
                dist[count++] = d.x * d.x + d.z * d.z;
                order[count - 1] = i;
            }
            // Insertion sort of the candidates by distance, moving their list indices in order
            // alongside.
            for (int a = 1; a < count; a++)
            {
                float dv = dist[a]; int ov = order[a]; int b = a - 1;
                while (b >= 0 && dist[b] > dv) { dist[b + 1] = dist[b]; order[b + 1] = order[b]; b--; }
                dist[b + 1] = dv; order[b + 1] = ov;
            }

            float radius = maxDistance * maxDistance;
            int cap = Mathf.Max(0, MaxLights);
            for (int i = 0; i < count; i++)
            {
                var l = lights[order[i]];
                // Example: with cap 4 and six lights in range, the nearest four turn on. A light
                // 30 m away stays off even when fewer than four are lit, since 900 exceeds 676.
                bool active = i < cap && dist[i] <= radius;
                // Only state changes are written, so flicker scripts are not toggled every pass.
                if (l.enabled != active)
                {
                    l.enabled = active;
                    var flicker = flickers[order[i]];
                    if (flicker != null) flicker.enabled = active;
                }
            }
        }
    }
}
