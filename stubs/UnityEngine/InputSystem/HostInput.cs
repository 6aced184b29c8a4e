// Stand-in for Unity: Input System, the host's side of the keyboard and mouse (host-only API). Written from the game's calls and Unity's documented behaviour.
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// HOST ONLY. Drives the keyboard and mouse. Button changes are seen by the game from the next
    /// frame (EngineLoop.Step): a press and release between two frames still shows wasPressedThisFrame
    /// (and wasReleasedThisFrame) for that one frame.
    /// </summary>
    public static class HostInput
    {
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();

        static HostInput()
        {
            EngineLoop.BeforeFrame += Tick;
            EngineLoop.Resetting += () => { keyboard = new Keyboard(); mouse = new Mouse(); EventSystem.pointerOverUI = false; };
        }

        /// <summary>
        /// Presses (down=true) or releases a key. Names: a b c d e f i j k l m q s w, 1 2 3 4,
        /// space, escape, up, down, left, right (other names are accepted and never read).
        /// </summary>
        public static void Key(string name, bool down) => keyboard.Key(name.ToLowerInvariant()).Queue(down);

        /// <summary>Moves the mouse (screen pixels, origin bottom-left); the pointer is then over the world, not UI.</summary>
        public static void MouseMove(Vector2 position)
        {
            mouse.position.value = position;
            EventSystem.pointerOverUI = false;
        }

        /// <summary>Presses or releases mouse button 0 (left) or 1 (right) where the mouse is, over the world.</summary>
        public static void MouseButton(int button, bool down)
        {
            EventSystem.pointerOverUI = false;
            MouseButtonOverUI(button, down);
        }

        internal static void MouseButtonOverUI(int button, bool down) => (button == 0 ? mouse.leftButton : mouse.rightButton).Queue(down);

        static void Tick()
        {
            foreach (var k in keyboard.keys.Values) k.Tick();
            mouse.leftButton.Tick();
            mouse.rightButton.Tick();
        }
    }
}
