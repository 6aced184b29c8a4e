/*
 * The pause menu (Esc and the menu button). Only its frame so far: it opens and closes as HUD expects and tells HUD of each change
 * through OnPanelStateChanged; its content is still to be written.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>The pause menu (Esc and the menu button).</summary>
    public class PauseMenu
    {
        readonly HUD hud;
        readonly GameObject root;

        public bool IsOpen => root.activeSelf;

        public PauseMenu(HUD hud, RectTransform panelRoot)
        {
            this.hud = hud;
            root = UIFactory.Panel(panelRoot, "PauseMenu", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            UIFactory.Header(root.transform, "DURAKLATILDI", hud.TogglePause);
            root.SetActive(false);
        }

        public void Open() { root.SetActive(true); root.transform.SetAsLastSibling(); }
        /// <summary>HUD calls OnPanelStateChanged around Open and Close itself.</summary>
        public void Close() { root.SetActive(false); }
    }
}
