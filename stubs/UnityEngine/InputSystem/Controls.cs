// Stand-in for Unity: Input System button, key, vector, integer and touch controls. Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button whose host-driven changes are queued and applied together at the next frame's start:
    /// wasPressedThisFrame / wasReleasedThisFrame tell whether it went down / up at any point since the
    /// last frame (so a tap between two frames shows both), isPressed is the last state.
    /// </summary>
    public class ButtonControl
    {
        readonly List<bool> queued = new List<bool>();
        bool now, down, up;
        public bool isPressed => now;
        public bool wasPressedThisFrame => down;
        public bool wasReleasedThisFrame => up;

        internal void Queue(bool press) => queued.Add(press);
        internal void Tick()
        {
            down = up = false;
            foreach (var q in queued)
            {
                if (q && !now) down = true;
                if (!q && now) up = true;
                now = q;
            }
            queued.Clear();
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class IntegerControl
    {
        internal int value;
        public int ReadValue() => value;
    }

    public class TouchControl
    {
        public IntegerControl touchId { get; } = new IntegerControl();
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}
