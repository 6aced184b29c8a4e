/*
 * Animates this renderer's own material copy every frame. The base map offset drifts by scroll per
 * second, and the emission colour is scaled by a sine wave. Start clones the material and records
 * its existing offset, and disables the component if the shader has no _BaseMap. Update then
 * writes the offset and emission, and OnDestroy frees the clone.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Makes the lava pool SURFACE look like a flowing boil.
    ///
    /// This scrolls the albedo/emission UVs (the default Lit shader always samples
    /// _BaseMap itself) and pulses the emission intensity, so the pool visibly
    /// shifts and breathes. Per-instance clone, touched only while playing.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class HazardSurface : MonoBehaviour
    {
        public Vector2 scroll = new Vector2(0.012f, 0.008f);
        public Color emission = new Color(3f, 0.9f, 0.2f);
        /// <summary>Pulse depth 0-1 (intensity wanders by ±pulse).</summary>
        public float pulse = 0.25f;
        public float pulseSpeed = 0.8f;

        Material mat;
        Vector2 offset;
        Vector2 baseOffset;
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        void Start()
        {
            if (!Application.isPlaying) return; // never clone in the prefab editor
            var mr = GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) { enabled = false; return; }
            // Reading material creates a copy that this component owns, which is why OnDestroy
            // must destroy it.
            mat = mr.material;                       // per-instance clone
            if (mat.HasProperty(BaseMap))
                baseOffset = mat.GetTextureOffset(BaseMap);
            else
            {
                Destroy(mat);                        // can't scroll this shader — leave it be
                mat = null;
                enabled = false;
            }
        }

        void Update()
        {
            if (mat == null) return;
            offset += scroll * Time.deltaTime;
            // Wrapping keeps the accumulated offset within one tile. Only positive overflow is
            // wrapped, matching the positive default scroll.
            if (offset.x > 1f) offset.x -= 1f;
            if (offset.y > 1f) offset.y -= 1f;
            mat.SetTextureOffset(BaseMap, baseOffset + offset);
            if (pulse > 0f)
            {
                // 6.2832 is two pi, so pulseSpeed is in cycles per second. With pulse 0.25 the
                // emission swings between 0.75 and 1.25 times the base colour.
                float breath = 1f + Mathf.Sin(Time.time * pulseSpeed * 6.2832f) * pulse;
                mat.SetColor(EmissionColor, emission * breath);
            }
        }

        void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }
    }
}
