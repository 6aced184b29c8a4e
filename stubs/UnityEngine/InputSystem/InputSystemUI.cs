// Stand-in for Unity: Input System UI support (InputSystemUIInputModule, ExtendedPointerEventData, UIPointerType). Written from the game's calls and Unity's documented behaviour.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType { None = 0, MouseOrPen = 1, Touch = 2 }

    /// <summary>The event data the Input System's UI module sends: which kind of pointer, and its touch id.</summary>
    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public UIPointerType pointerType { get; set; }
        public int touchId { get; set; }
    }

    /// <summary>Marks the EventSystem as fed by the Input System; the host's pointer does the feeding.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
