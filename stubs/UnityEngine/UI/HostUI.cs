// Stand-in for Unity: the host's pointer on the UI and a readout of the visible UI (host-only API). Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace UnityEngine.UI
{
    /// <summary>
    /// HOST ONLY. The mouse pointer acting on UI objects as Unity's EventSystem would deliver it:
    /// PointerDown goes to the first object from the target up through its parents that handles it
    /// (EventTrigger entries included), PointerUp to that same object, and a click to the first
    /// click handler above the target when it is that object (Button.onClick fires if interactable).
    /// The mouse's left button follows the press (seen by the game from the next frame) and the
    /// pointer counts as over UI. Visible() lists what a player would see on the active canvases.
    /// </summary>
    public static class HostUI
    {
        /// <summary>kind: "button", "input", "control" (other pointer targets) or "text".
        /// text: the shown label (texts below a button/control joined), the input's text, or the text.
        /// clickable: reachable by the pointer (a raycast-target graphic at or below it, the canvas's
        /// GraphicRaycaster, CanvasGroups) and interactable.</summary>
        public struct Item
        {
            public GameObject gameObject;
            public string kind, text;
            public bool clickable;
        }

        static GameObject pressed, pressTarget, dragTarget;
        static ExtendedPointerEventData data;
        static bool dragging;
        static TMP_InputField selectedField;

        /// <summary>Presses the mouse on the object's centre (releases a press still held).</summary>
        public static void Press(GameObject go)
        {
            if (pressed != null) Release();
            var canvas = go.GetComponentInParent<Canvas>();
            var root = canvas != null ? canvas.rootCanvas : null;
            if (root != null) root.Refresh();
            Vector2 pos = Vector2.zero;
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                Vector3 mid = (c[0] + c[2]) * 0.5f;
                pos = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay && root.worldCamera != null
                    ? (Vector2)root.worldCamera.WorldToScreenPoint(mid) : (Vector2)mid;
            }
            data = new ExtendedPointerEventData(EventSystem.current) { pointerId = -1, pointerType = UIPointerType.MouseOrPen, position = pos };
            data.pressEventCamera = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            pressed = go;
            dragging = false;
            HostInput.mouse.position.value = pos;
            HostInput.MouseButtonOverUI(0, true);
            EventSystem.pointerOverUI = true;
            selectedField = go.GetComponentInParent<TMP_InputField>();
            pressTarget = Bubble<IPointerDownHandler>(go, h => h.OnPointerDown(data)) ?? Handler<IPointerClickHandler>(go);
            dragTarget = Handler<IDragHandler>(go);
        }

        /// <summary>Moves the held pointer by delta screen pixels: BeginDrag the first time, then Drag.</summary>
        public static void Drag(Vector2 delta)
        {
            if (pressed == null) return;
            data.delta = delta;
            data.position += delta;
            HostInput.mouse.position.value = data.position;
            if (dragTarget == null) return;
            if (!dragging) { dragging = true; Send<IBeginDragHandler>(dragTarget, h => h.OnBeginDrag(data)); }
            Send<IDragHandler>(dragTarget, h => h.OnDrag(data));
        }

        /// <summary>Releases the held pointer: PointerUp, then the click, then EndDrag after a drag.</summary>
        public static void Release()
        {
            if (pressed == null) return;
            var go = pressed;
            pressed = null;
            data.delta = Vector2.zero;
            HostInput.MouseButtonOverUI(0, false);
            if (pressTarget != null) Send<IPointerUpHandler>(pressTarget, h => h.OnPointerUp(data));
            var click = Handler<IPointerClickHandler>(go);
            if (click != null && click == pressTarget && (!dragging || pressTarget == dragTarget))
                Send<IPointerClickHandler>(click, h => h.OnPointerClick(data));
            if (dragging && dragTarget != null) Send<IEndDragHandler>(dragTarget, h => h.OnEndDrag(data));
        }

        public static void Click(GameObject go) { Press(go); Release(); }

        /// <summary>Replaces the text of the last pressed input field, else of the first visible one.</summary>
        public static bool Type(string text)
        {
            var field = selectedField != null && selectedField.isActiveAndEnabled ? selectedField
                : Visible().Where(i => i.kind == "input").Select(i => i.gameObject.GetComponent<TMP_InputField>()).FirstOrDefault();
            if (field == null) return false;
            field.text = text;
            return true;
        }

        /// <summary>The topmost clickable button/input/control whose label or object name equals the
        /// given one (case and accents ignored), else the topmost whose label or name contains it.</summary>
        public static GameObject Find(string labelOrName)
        {
            // "Ancestor/label" looks only under the named ancestor (e.g. "SlotCard_1/OYNA").
            int cut = labelOrName.IndexOf('/');
            if (cut > 0)
            {
                string under = labelOrName.Substring(0, cut);
                var found = Find(labelOrName.Substring(cut + 1), t => { for (; t != null; t = t.parent) if (t.name == under) return true; return false; });
                return found;
            }
            return Find(labelOrName, t => true);
        }

        static GameObject Find(string labelOrName, System.Func<Transform, bool> where)
        {
            var items = Visible().Where(it => where(it.gameObject.transform)).ToList();
            items.Reverse();
            var cmp = CultureInfo.InvariantCulture.CompareInfo;
            const CompareOptions opt = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            foreach (bool exact in new[] { true, false })
                foreach (var it in items)
                    if (it.kind != "text" && it.clickable)
                        foreach (var s in new[] { it.text, it.gameObject.name })
                            if (exact ? cmp.Compare(s.Trim(), labelOrName, opt) == 0 : cmp.IndexOf(s, labelOrName, opt) >= 0)
                                return it.gameObject;
            return null;
        }

        /// <summary>The visible UI in drawing order: root canvases by sortingOrder, then hierarchy order.</summary>
        public static List<Item> Visible()
        {
            var items = new List<Item>();
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                         .Where(c => c.isActiveAndEnabled && c.isRoot).OrderBy(c => c.sortingOrder))
                Walk(c.transform, 1f, true, true, items);
            return items;
        }

        static void Walk(Transform t, float alpha, bool blocks, bool rays, List<Item> items)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (!canvas.enabled) return;
                var gr = go.GetComponent<GraphicRaycaster>();
                rays = gr != null && gr.enabled;
            }
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) { alpha *= group.alpha; blocks &= group.blocksRaycasts; }
            if (alpha <= 0.01f) return;

            var sel = go.GetComponent<Selectable>();
            if (sel != null && !sel.enabled) sel = null;
            bool control = go.GetComponents<IEventSystemHandler>().Any(h => h is Behaviour b && b.isActiveAndEnabled);
            bool hit = (sel != null || control) && blocks && rays && go.GetComponentsInChildren<Graphic>().Any(g => g.enabled && g.raycastTarget);
            if (sel is TMP_InputField field)
            {
                items.Add(new Item { gameObject = go, kind = "input", text = field.text, clickable = hit && sel.IsInteractable() });
                return;
            }
            if (sel is Button || control)
            {
                var label = new List<Item>();
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, blocks, rays, label);
                items.Add(new Item
                {
                    gameObject = go, kind = sel is Button ? "button" : "control",
                    text = string.Join(" ", label.Where(l => l.kind == "text").Select(l => l.text)),
                    clickable = hit && (!(sel is Button) || sel.IsInteractable())
                });
                items.AddRange(label.Where(l => l.kind != "text"));
                return;
            }
            var txt = go.GetComponent<TMP_Text>();
            if (txt != null && txt.enabled && alpha * txt.color.a * txt.renderAlpha > 0.01f)
            {
                var s = txt.shownText.Trim();
                if (s.Length > 0) items.Add(new Item { gameObject = go, kind = "text", text = s });
            }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, blocks, rays, items);
        }

        /// <summary>The first object from go up through its parents with an active handler of T, after sending to them.</summary>
        static GameObject Bubble<T>(GameObject go, System.Action<T> send) where T : class
        {
            var target = Handler<T>(go);
            if (target != null) Send(target, send);
            return target;
        }

        static GameObject Handler<T>(GameObject go) where T : class
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        static IEnumerable<T> Handlers<T>(GameObject go) where T : class
            => go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled);

        static void Send<T>(GameObject go, System.Action<T> send) where T : class
        {
            foreach (var h in Handlers<T>(go).ToArray()) send(h);
        }
    }
}
