/*
 * Turns a press and drag inside this object's own rectangle into a stick vector whose length runs
 * from 0 at the dead-zone edge to 1 at the radius. OnPointerDown claims the pointer through
 * UITouchRegistry, sets the centre and shows the stick. OnDrag moves the knob and recomputes
 * Value. OnPointerUp, OnDisable and a LateUpdate poll all end in ResetStick, which drops the claim
 * and returns both graphics to the rest position cached after the first layout. Positions are kept
 * relative to the zone's bottom-left corner and are written straight into anchoredPosition.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace MMO
{
    /// <summary>
    /// On-screen movement stick, driven by touch or by mouse.
    ///
    ///   - ONE pointer id is tracked for the whole press (PointerEventData.pointerId is
    ///     stable for a touch's whole life), together with the raw touch id from
    ///     UITouchRegistry, so the claim made there resolves to the finger the stick is
    ///     tracking and nothing else. A second finger is ignored while the stick is held.
    ///
    ///   - the transform that's driven is the KNOB; in floating mode the base is also
    ///     recentred under the thumb and follows it when the drag runs past the radius.
    ///     In fixed mode the base stays at its rest position.
    ///
    ///   - the claim is made fresh on every press and dropped on every release, on
    ///     disable, and as soon as the pointer is no longer down.
    /// </summary>
    public class VirtualJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Set in Awake to the most recently awakened stick. OnDestroy clears it only if it still
        /// points here, so a newer stick's entry survives an older one being destroyed.
        /// </summary>
        public static VirtualJoystick Instance { get; private set; }

        public RectTransform baseRect;
        public RectTransform knobRect;
        public CanvasGroup visuals;
        /// <summary>True = the base stays at its rest position (fixed). False = recentre under the thumb on every press (floating).</summary>
        public bool fixedMode;

        public float radius = 120f;
        public float deadZone = 0.12f;

        const float IdleAlpha = 0.38f;
        const float ActiveAlpha = 0.92f;
        const float EdgePad = 24f;

        /// <summary>
        /// The RectTransform on this same object; every pointer position is converted into its
        /// space.
        /// </summary>
        RectTransform zone;
        /// <summary>
        /// int.MinValue is the "nothing held" sentinel; Active tests exactly this value.
        /// </summary>
        int pointerId = int.MinValue;
        /// <summary>
        /// -1 while idle; passed with pointerId to StillDown and reset together with it.
        /// </summary>
        int touchId = -1;
        Vector2 value;
        /// <summary>
        /// The knob position that means zero offset; it is fixed per press in fixed mode and slides
        /// with the thumb in floating mode.
        /// </summary>
        Vector2 center;
        Vector2 restPos;
        bool restCached;

        public Vector2 Value => value;
        public bool Active => pointerId != int.MinValue;

        void Awake()
        {
            Instance = this;
            zone = GetComponent<RectTransform>();
            if (visuals != null) visuals.alpha = IdleAlpha;
        }

        void Start() => CacheRest();

        /// <summary>The rest position is taken ONCE — after the first layout has placed us.</summary>
        void CacheRest()
        {
            if (restCached || baseRect == null) return;
            restPos = baseRect.anchoredPosition;
            restCached = true;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
        void OnDisable() => ResetStick();

        /// <summary>
        /// Converts the screen point into zone-local space and then subtracts rect.min, so (0,0) is
        /// the bottom-left corner. For a 400x300 rect with a centred pivot, min is (-200,-150), so
        /// the local point (-200,-150) becomes (0,0). A false return makes every caller ignore the
        /// event.
        /// </summary>
        bool ToZone(PointerEventData e, out Vector2 p)
        {
            var ok = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                zone, e.position, e.pressEventCamera, out var local);
            p = local - zone.rect.min;
            return ok;
        }

        /// <summary>
        /// Keeps a centre at least radius + 24 (144 by default) from every edge, so the whole ring
        /// stays visible. If the zone is narrower than 288, Max makes both bounds 144 and the
        /// centre is pinned there.
        /// </summary>
        Vector2 ClampToZone(Vector2 p)
        {
            var pad = radius + EdgePad;
            var s = zone.rect.size;
            return new Vector2(
                Mathf.Clamp(p.x, pad, Mathf.Max(pad, s.x - pad)),
                Mathf.Clamp(p.y, pad, Mathf.Max(pad, s.y - pad)));
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (Active) return;            // first finger holds the stick; ignore the second
            // A press can arrive before Start has run; this call is a no-op once the rest position
            // is cached.
            CacheRest();
            if (!ToZone(e, out var p)) return;

            pointerId = e.pointerId;
            touchId = UITouchRegistry.TouchIdOf(e);
            UITouchRegistry.Press(e);

            // Fixed mode uses the rest position only once it is cached; until then it falls back
            // to the clamped press point, as in floating mode.
            center = fixedMode && restCached ? restPos : ClampToZone(p);
            if (baseRect != null) baseRect.anchoredPosition = center;
            if (knobRect != null) knobRect.anchoredPosition = center;
            if (visuals != null) visuals.alpha = ActiveAlpha;
            value = Vector2.zero;

            // A fixed base means the press point may already be off-centre, so the drag logic runs
            // at once to place the knob and set Value.
            if (fixedMode) OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.pointerId != pointerId) return;
            if (!ToZone(e, out var p)) return;

            var off = p - center;
            var mag = off.magnitude;
            // In floating mode the centre is pushed toward the thumb by the overshoot. With radius
            // 120 and the thumb 200 px to the right, the centre moves 80 px, leaving the knob
            // exactly on the rim. If ClampToZone stops the centre at an edge, the remaining
            // overshoot is cut back to the radius below.
            if (mag > radius)
            {
                if (!fixedMode)
                {
                    // Floating: the thumb leading the base IS the drag gesture.
                    center = ClampToZone(center + off / mag * (mag - radius));
                    if (baseRect != null) baseRect.anchoredPosition = center;
                    off = p - center;
                    mag = off.magnitude;
                }
                if (mag > radius) { off = off / mag * radius; mag = radius; }
            }
            if (knobRect != null) knobRect.anchoredPosition = center + off;

            // Remaps the distance so the dead-zone edge reads 0. With deadZone 0.12 and radius
            // 120, anything under 14.4 px gives zero; at 60 px, m = 0.5 and InverseLerp gives (0.5
            // - 0.12) / 0.88 ≈ 0.43 along the unit direction. Max prevents division by zero when
            // deadZone is 0.
            var m = mag / radius;
            value = m < deadZone
                ? Vector2.zero
                : off / Mathf.Max(0.0001f, mag) * Mathf.InverseLerp(deadZone, 1f, m);
            if (value.sqrMagnitude > 1f) value.Normalize();
        }

        public void OnPointerUp(PointerEventData e)
        {
            // Ups from fingers other than the tracked one are ignored.
            if (e.pointerId != pointerId) return;
            UITouchRegistry.Release(e);
            ResetStick();
        }

        public void ResetStick()
        {
            // Uses the stored id because OnDisable and LateUpdate reach here without an event.
            if (pointerId != int.MinValue) UITouchRegistry.Release(pointerId);
            pointerId = int.MinValue;
            touchId = -1;
            value = Vector2.zero;
            // Before the rest position is cached, the knob simply snaps back onto the base
            // wherever the base is.
            if (restCached)
            {
                if (baseRect != null) baseRect.anchoredPosition = restPos;
                if (knobRect != null) knobRect.anchoredPosition = restPos;
            }
            else if (knobRect != null && baseRect != null)
                knobRect.anchoredPosition = baseRect.anchoredPosition;
            if (visuals != null) visuals.alpha = IdleAlpha;
        }

        /// <summary>
        /// Release the instant the pointer is truly gone — a release the input module
        /// never sent must still let go on the next frame.
        /// </summary>
        void LateUpdate()
        {
            if (Active && !UITouchRegistry.StillDown(pointerId, touchId)) ResetStick();
        }
    }
}
