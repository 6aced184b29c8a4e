// Stand-in for Unity: UnityEngine.UI.ScrollRect. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine.UI
{
    /// <summary>Scroll settings kept as data; the vertical position maps onto the content's offset.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>1 = top of the content in view, 0 = bottom (content hung from the viewport's top).</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float range = Range();
                if (range <= 0f) return 1f;
                return Mathf.Clamp01(1f - content.anchoredPosition.y / range);
            }
            set
            {
                if (content == null) return;
                var p = content.anchoredPosition;
                p.y = Mathf.Max(0f, Range()) * (1f - Mathf.Clamp01(value));
                content.anchoredPosition = p;
            }
        }

        float Range()
        {
            if (content == null) return 0f;
            var view = viewport != null ? viewport : transform as RectTransform;
            return content.rect.height - view.rect.height;
        }
    }
}
