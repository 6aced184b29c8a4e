/*
 * Stretches this RectTransform's anchors over the device safe area, narrowed further on very wide
 * screens, and publishes the resulting edge insets in pixels through a static property. Awake,
 * OnEnable and any Update that sees a new safe area or screen size all call Apply.
 */
using UnityEngine;

namespace MMO
{
    [RequireComponent(typeof(RectTransform))]
    public class SafeAreaFitter : MonoBehaviour
    {
        public float extraMargin = 0f;
        private RectTransform rt;
        private Rect lastSafe;
        private Vector2Int lastScreen;
        // 노치 inset 을 px 단위로 노출 — HUD/게임뷰 패딩에 사용.
        //  x=left  y=bottom  z=right  w=top
        public static Vector4 InsetsPx { get; private set; }

        void Awake()
        {
            rt = GetComponent<RectTransform>();
            Apply();
        }

        void OnEnable() { Apply(); }

        void Update()
        {
            if (Screen.safeArea != lastSafe || Screen.width != lastScreen.x || Screen.height != lastScreen.y)
                Apply();
        }

        public void Apply()
        {
            if (rt == null) rt = GetComponent<RectTransform>();
            // Clamping to at least 1 keeps the anchor divisions below from dividing by zero.
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            Rect sa = Screen.safeArea;
            // An empty safe area falls back to the whole screen.
            if (sa.width <= 0 || sa.height <= 0) sa = new Rect(0, 0, w, h);
            // 초광폭 화면 (폴드): 좌우 강제 inset.
            if (w >= h * 1.95f)
            {
                // Example: 2400x1080 passes the 1.95 ratio test (2400 >= 2106), so each side is
                // pushed in at least 48 px.
                float maxMargin = w * 0.02f;
                float xMin = Mathf.Max(sa.xMin, maxMargin);
                float xMax = Mathf.Min(sa.xMax, w - maxMargin);
                sa = new Rect(xMin, sa.yMin, Mathf.Max(1, xMax - xMin), sa.height);
            }
            // The raw safe area is stored, not the narrowed one, so Update's comparison stays
            // equal until the device value really changes.
            lastSafe = Screen.safeArea;
            lastScreen = new Vector2Int(w, h);
            InsetsPx = new Vector4(sa.xMin, sa.yMin, w - sa.xMax, h - sa.yMax);
            rt.anchorMin = new Vector2(sa.xMin / w, sa.yMin / h);
            rt.anchorMax = new Vector2(sa.xMax / w, sa.yMax / h);
            rt.offsetMin = new Vector2(extraMargin, extraMargin);
            rt.offsetMax = new Vector2(-extraMargin, -extraMargin);
        }
    }
}
