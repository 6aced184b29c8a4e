/*
 * Rescales the scene's linear fog band to follow the isometric camera's distance and keeps the fog
 * start behind the hero. Start repairs the baked band and applies it once. LateUpdate then writes
 * it again only when the camera distance has moved by at least 0.05. It changes global
 * RenderSettings, and only while playing with linear fog enabled.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Keeps the walls of atmospheric fog beyond the hero at every camera zoom.
    /// The baked linear fog band frames the reference camera distance; as the camera
    /// pulls back the band is scaled with it, and it never starts in front of the hero.
    /// Fog always still characterises distance (never disabled).
    /// </summary>
    [DisallowMultipleComponent]
    public class FogFraming : MonoBehaviour
    {
        /// <summary>Baked world-space band at the reference camera distance.</summary>
        public float baseStart = 24f;
        public float baseEnd = 70f;
        /// <summary>Camera distance the baked band already frames well.</summary>
        public float referenceDistance = 18f;
        /// <summary>The fog never starts closer than this many metres behind the hero.</summary>
        [Tooltip("The fog never starts closer than this many metres behind the hero.")]
        public float minStartPastTarget = 1.5f;

        IsoCamera iso;
        float applied = -1f;

        void Start()
        {
            iso = GetComponent<IsoCamera>();
            // Guarantees a positive baked band width before any scaling is applied.
            if (baseEnd <= baseStart) baseEnd = baseStart + 30f;
            Apply(true);
        }

        // After IsoCamera (default order 0) has resolved this frame's distance.
        void LateUpdate() { Apply(false); }

        void Apply(bool force)
        {
            if (!Application.isPlaying || !RenderSettings.fog ||
                RenderSettings.fogMode != FogMode.Linear) return;

            // Prefers an IsoCamera on this same object and falls back to the global instance.
            var cam = iso != null ? iso : IsoCamera.Instance;
            if (cam == null) return;

            float d = Mathf.Max(1f, cam.distance);
            // Skips redundant RenderSettings writes when the distance has barely changed.
            if (!force && Mathf.Abs(d - applied) < 0.05f) return;
            applied = d;

            // Hold the same relative band as the bake once the camera pulls back.
            float scale = Mathf.Max(1f, d / Mathf.Max(1f, referenceDistance));
            // Example: reference 18 and distance 36 give scale 2, so start is max(48, 37.5) = 48
            // and end is max(56, 140) = 140.
            float start = Mathf.Max(baseStart * scale, d + minStartPastTarget);
            // The end stays at least 8 m past the start, so the band keeps some width when the
            // hero clamp wins.
            float end   = Mathf.Max(start + 8f, baseEnd * scale);
            RenderSettings.fogStartDistance = start;
            RenderSettings.fogEndDistance = end;
        }
    }
}
