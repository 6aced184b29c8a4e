// Stand-in for Unity: UnityEngine.UI Selectable, ColorBlock, Button, Scrollbar. Written from the game's calls and Unity's documented behaviour.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Tint colours for a Selectable's states; kept as data.</summary>
    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor, disabledColor;
        public float fadeDuration;
    }

    /// <summary>Base of the interactive controls. Transitions are kept as data.</summary>
    public class Selectable : MonoBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            fadeDuration = 0.1f
        };

        /// <summary>interactable, and every enabled CanvasGroup on this object and above interactable.</summary>
        internal bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    /// <summary>onClick fires on a pointer click while active, enabled and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
}
