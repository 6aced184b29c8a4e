/*
 * Refits a full-screen view through UIFactory.FitNow on enable and whenever LateUpdate detects a
 * change in screen size, safe area or the view's own rect size.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// 전스크린 뷰에 부착.
    /// 매 OnEnable + Screen 사이즈/SafeArea/RectTransform 크기 변경 시
    /// UIFactory.FitNow 로 RectTransform 을 다시 맞춘다.
    /// </summary>
    [DisallowMultipleComponent]
    public class ScreenFit : MonoBehaviour
    {
        public float margin = 24f; // 화면 양 끝 최소 여백

        private RectTransform rt;
        private Vector2Int lastScreen;
        private Rect lastSafe;
        private Vector2 lastSize;

        void OnEnable() { Fit(); }

        public void Fit()
        {
            if (rt == null) rt = transform as RectTransform;
            if (rt == null) return;
            lastScreen = new Vector2Int(Screen.width, Screen.height);
            lastSafe = Screen.safeArea;
            // The size is recorded before FitNow runs, so a size change made by that call shows up
            // as a change in the next LateUpdate.
            lastSize = rt.rect.size;
            UIFactory.FitNow(rt, margin);
        }

        void LateUpdate()
        {
            if (rt == null) return;
            if (Screen.width != lastScreen.x || Screen.height != lastScreen.y
                || Screen.safeArea != lastSafe
                || (rt.rect.size - lastSize).sqrMagnitude > 0.25f)
            {
                Fit();
            }
        }
    }
}
