/*
 * Three standalone behaviours that act on the object they sit on. Rotator spins it every frame,
 * ScaleFade animates scale and the renderer's colour alpha once and then destroys the object, and
 * RuntimeLight adds and configures a point Light in Awake, optionally with a LightFlicker.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Slow rotation, for loot crystals, portal motes, target rings.</summary>
    public class Rotator : MonoBehaviour
    {
        public Vector3 degreesPerSecond = new Vector3(0, 45, 0);
        /// <summary>
        /// Rotates in local space; the vector is degrees per second about each axis.
        /// </summary>
        void Update() => transform.Rotate(degreesPerSecond * Time.deltaTime, Space.Self);
    }

    /// <summary>
    /// Scales (and optionally fades a material's alpha) over time from one value to
    /// another — the core "pop in" primitive.
    /// </summary>
    public class ScaleFade : MonoBehaviour
    {
        public float duration = 0.3f;
        public Vector3 fromScale = Vector3.zero;
        public Vector3 toScale = Vector3.one;
        public float fromAlpha = 1f;
        public float toAlpha = 0f;
        public Color color = Color.white;
        public float delay = 0f;

        float t;
        Renderer r;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// _BaseColor is the base-colour property of the Universal Render Pipeline's Lit and Unlit
        /// shaders.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        void Awake()
        {
            r = GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
        }
        void Update()
        {
            // The delay counts down first; time left over on the frame it ends is not carried into
            // t.
            if (delay > 0) { delay -= Time.deltaTime; return; }
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / duration);
            // Ease-out: at k = 0.5 the scale is 75% of the way there. Alpha stays linear in k.
            float ease = 1f - (1f - k) * (1f - k);
            transform.localScale = Vector3.LerpUnclamped(fromScale, toScale, ease);
            float a = Mathf.Lerp(fromAlpha, toAlpha, k);
            if (r != null)
            {
                // Reading the block first keeps any other per-renderer overrides, and sets colour
                // without creating a material instance.
                r.GetPropertyBlock(mpb);
                var c = color; c.a *= a;
                mpb.SetColor(BaseColorId, c);
                r.SetPropertyBlock(mpb);
            }
            if (k >= 1f) Destroy(gameObject);
        }
    }

    /// <summary>Adds a runtime Light to anything (effects, shops, fountains).</summary>
    public class RuntimeLight : MonoBehaviour
    {
        public Color color = Color.white;
        public float intensity = 2f;
        public float range = 8f;
        public float flicker;   // amplitude of an added LightFlicker; 0 = steady
        void Awake()
        {
            var l = gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None; // shadows on point lights are expensive on mobile
            // LightFlicker is added after the Light, so its Awake finds the Light and takes this
            // intensity as its base. Amplitude is only read in Update, so setting it after
            // AddComponent still takes effect.
            if (flicker > 0) gameObject.AddComponent<LightFlicker>().amplitude = flicker;
        }
    }
}
