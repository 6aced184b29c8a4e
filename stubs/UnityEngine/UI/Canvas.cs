// Stand-in for Unity: Canvas, RenderMode, CanvasGroup, CanvasRenderer. Written from the game's calls and Unity's documented behaviour.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>
    /// A root screen-space canvas covers the screen: its rect is Screen size / scale factor and, as in
    /// Unity, its transform sits at the screen centre scaled by the scale factor, so its world space
    /// is screen pixels. A Canvas below another Canvas is nested and shares the root's space.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode mode;
        public RenderMode renderMode { get => mode; set { mode = value; Refresh(); } }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>Topmost enabled Canvas among this object and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) root = c;
                }
                return root;
            }
        }

        internal bool isRoot => rootCanvas == this;

        public float scaleFactor
        {
            get
            {
                if (!isRoot) return rootCanvas.scaleFactor;
                var s = GetComponent<CanvasScaler>();
                return s != null && s.enabled && mode != RenderMode.WorldSpace ? s.Factor() : 1f;
            }
        }

        /// <summary>Hook for RectTransform: the size a root screen-space canvas drives, else null.</summary>
        internal static Vector2? RootSizeOf(RectTransform rt)
        {
            var c = rt.GetComponent<Canvas>();
            if (c == null || !c.enabled || c.mode == RenderMode.WorldSpace || !c.isRoot) return null;
            float s = c.scaleFactor;
            return new Vector2(Screen.width / s, Screen.height / s);
        }

        /// <summary>Places a root overlay canvas on the screen (world units = pixels).</summary>
        internal void Refresh()
        {
            if (!enabled || mode != RenderMode.ScreenSpaceOverlay || !isRoot) return;
            float s = scaleFactor;
            var p = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            transform.rotation = Quaternion.identity;
            transform.localScale = new Vector3(s / p.x, s / p.y, s / p.z);
        }

        internal override void EngineUpdate() => Refresh();
    }

    /// <summary>Alpha and input switches for a subtree; data only (read by the host's screen and pointer).</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Per-graphic render alpha (Graphic.canvasRenderer).</summary>
    public sealed class CanvasRenderer
    {
        readonly UI.Graphic owner;
        internal CanvasRenderer(UI.Graphic g) => owner = g;
        public void SetAlpha(float alpha) => owner.renderAlpha = alpha;
    }
}
