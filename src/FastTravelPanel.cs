/*
 * The waypoint's fast-travel list: every zone of ZoneDirectory with its display name and level
 * band. Choosing one closes the panel and travels there through ZoneManager; the zone the player
 * stands in is shown but cannot be chosen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>Fast travel between zones from the town waypoint.</summary>
    public class FastTravelPanel
    {
        readonly HUD hud;
        readonly GameObject root;
        readonly UnityEngine.UI.Button[] buttons = new UnityEngine.UI.Button[ZoneDirectory.Scenes.Length];

        public bool IsOpen => root.activeSelf;

        public FastTravelPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            root = UIFactory.Panel(panelRoot, "FastTravelPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760f, 760f)).gameObject;
            UIFactory.Header(root.transform, "DİYAR GEÇİDİ", Close);
            for (int i = 0; i < ZoneDirectory.Scenes.Length; i++)
            {
                string scene = ZoneDirectory.Scenes[i];
                var band = ZoneDirectory.LevelBand(scene);
                string label = string.Format("{0}  (Seviye {1}-{2})", ZoneDirectory.DisplayName(scene), band.x, band.y);
                buttons[i] = UIFactory.StyledButton(root.transform, "Travel_" + scene, label, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -100f - i * 86f), new Vector2(620f, 72f), () => Travel(scene), UIFactory.ButtonStyle.Normal);
            }
            root.SetActive(false);
        }

        public void Open(TownWaypoint waypoint)
        {
            string here = SceneManager.GetActiveScene().name;
            for (int i = 0; i < buttons.Length; i++) UIFactory.SetButtonEnabled(buttons[i], ZoneDirectory.Scenes[i] != here);
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        public void Update(float dt)
        {
            // A zone load started elsewhere closes the list.
            if (IsOpen && ZoneManager.IsLoading) Close();
        }

        /// <summary>Drops the references on HUD teardown.</summary>
        public void Detach() { }

        void Travel(string scene)
        {
            if (scene == SceneManager.GetActiveScene().name || ZoneManager.IsLoading) return;
            Close();
            ZoneManager.Ensure();
            ZoneManager.Instance.TravelTo(scene, "default", ZoneDirectory.DisplayName(scene));
        }
    }
}
