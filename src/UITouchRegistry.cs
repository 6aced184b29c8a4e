/*
 * Keeps a static list of pointer and touch ids recorded when UI presses begin, and answers whether
 * a given touch or pointer belongs to one of them. Callers add records with Press and remove them
 * with Release or Clear. Prune asks the Input System whether each record is still physically down
 * and drops those that are not. Press releases first, so each pointer id appears at most once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace MMO
{
    // Tracks UI gestures that are CURRENTLY DOWN.
    public static class UITouchRegistry
    {
        /// <summary>
        /// One record per pressed pointer; touchId is -1 for the mouse or for events other than
        /// touch.
        /// </summary>
        struct Held
        {
            public int pointerId;
            public int touchId;
        }

        /// <summary>
        /// Shared by every caller; the capacity of 8 only presizes, and the list grows past it.
        /// </summary>
        static readonly List<Held> held = new List<Held>(8);

        public static int HeldCount => held.Count;
        public static bool AnyHeld => held.Count > 0;

        /// True if this touch is registered as a UI gesture (a finger on a button, or a
        /// joystick drag that has crept off its pad). A touchId below 0 never matches.
        public static bool IsUITouch(int touchId)
        {
            for (int i = 0; i < held.Count; i++)
                if (held[i].touchId == touchId && touchId >= 0) return true;
            return false;
        }

        /// True if this pointer is registered as a UI gesture.
        public static bool IsUIPointer(int pointerId)
        {
            for (int i = 0; i < held.Count; i++)
                if (held[i].pointerId == pointerId) return true;
            return false;
        }

        /// ExtendedPointerEventData.touchId for Touch pointers; -1 for the mouse and for
        /// PointerEventData that isn't the InputSystemUIInputModule's flavour.
        public static int TouchIdOf(PointerEventData e)
        {
            var ex = e as ExtendedPointerEventData;
            if (ex != null && ex.pointerType == UIPointerType.Touch)
                return ex.touchId;
            return -1;
        }

        public static void Press(PointerEventData e)
        {
            if (e == null) return;
            // Removing first means a second press for pointer 3 replaces its record instead of
            // duplicating it.
            Release(e.pointerId);
            held.Add(new Held { pointerId = e.pointerId, touchId = TouchIdOf(e) });
        }

        public static void Release(PointerEventData e)
        {
            if (e != null) Release(e.pointerId);
        }

        public static void Release(int pointerId)
        {
            // Walking backwards keeps RemoveAt from skipping the element that shifts into index i.
            for (int i = held.Count - 1; i >= 0; i--)
                if (held[i].pointerId == pointerId) held.RemoveAt(i);
        }

        /// <summary>Drop everything (joystick reset, scene unload).</summary>
        public static void Clear() => held.Clear();

        /// True if the Unity InputSystem still reports the held record as down: the matching
        /// finger for a touch, otherwise the left mouse button or, without a mouse, any touch.
        public static bool StillDown(int pointerId, int touchId)
        {
            // Touch records match only their own finger, and count as up when there is no
            // touchscreen.
            if (touchId >= 0)
            {
                var ts = Touchscreen.current;
                if (ts == null) return false;
                foreach (var t in ts.touches)
                    if (t.touchId.ReadValue() == touchId && t.press.isPressed) return true;
                return false;
            }
            var mouse = Mouse.current;
            // Mouse records check only the left button, whichever button started the press.
            if (mouse != null) return mouse.leftButton.isPressed;

            var touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                foreach (var t in touchscreen.touches)
                    if (t.press.isPressed) return true;
                return false;
            }
            return true; // no device to ask: don't guess
        }

        public static void Prune()
        {
            // Reverse order keeps the remaining indices valid while records are removed.
            for (int i = held.Count - 1; i >= 0; i--)
                if (!StillDown(held[i].pointerId, held[i].touchId)) held.RemoveAt(i);
        }
    }
}
