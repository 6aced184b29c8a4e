/*
 * Turns the figure it sits on when the player drags across the select screen's preview area
 * (PreviewDragSurface forwards the drags). Grab stops any spin, Drag turns the figure by the
 * horizontal drag and remembers the turn speed, and EndDrag lets it coast to a stop.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Drag-to-turn turntable for a preview figure.</summary>
    public class CharacterPreview : MonoBehaviour
    {
        const float DegreesPerUnit = 0.5f;
        const float Friction = 4f;
        float spin;
        bool grabbed;

        public void Grab() { grabbed = true; spin = 0f; }

        /// <summary>Turns by dx canvas units; dtSeconds since the last step gives the coasting speed.</summary>
        public void Drag(float dx, float dtSeconds)
        {
            float deg = -dx * DegreesPerUnit;
            transform.Rotate(0f, deg, 0f, Space.World);
            spin = dtSeconds > 0.0001f ? deg / dtSeconds : 0f;
        }

        public void EndDrag() { grabbed = false; }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (!grabbed && Mathf.Abs(spin) >= 1f) transform.Rotate(0f, spin * dt, 0f, Space.World);
            // The speed also fades while the pointer is held still, so a late release does not fling.
            spin = Mathf.Lerp(spin, 0f, Friction * dt);
        }
    }
}
