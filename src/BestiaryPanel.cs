/*
 * The bestiary (HUD.ToggleBestiary). A button per zone of ZoneDirectory with its seen count; the
 * chosen zone lists its enemy kinds (Bestiary.ZoneKinds) with the kill count of each, or "???"
 * while unseen, under the zone's completion line. It opens on the zone the player stands in and
 * tells HUD of each open and close through OnPanelStateChanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The bestiary: enemy kinds met per zone.</summary>
    public class BestiaryPanel
    {
        /// <summary>
        /// Kept so the panel can tell HUD each time it opens or closes.
        /// </summary>
        readonly HUD hud;
        readonly GameObject root;
        /// <summary>
        /// One label per entry of ZoneDirectory.Scenes, in the same order; Refresh walks both
        /// arrays by the same index.
        /// </summary>
        readonly TextMeshProUGUI[] zoneLabels = new TextMeshProUGUI[ZoneDirectory.Scenes.Length];
        readonly TextMeshProUGUI summary;
        /// <summary>Kind rows, grown on demand and hidden when unused: name on the left, kills on the right.</summary>
        readonly List<TextMeshProUGUI[]> rows = new List<TextMeshProUGUI[]>();
        /// <summary>
        /// The zone whose kinds are listed. A zone button sets it, and so does Show when the active
        /// scene is one of the bestiary's zones.
        /// </summary>
        string zone = ZoneDirectory.Village;

        public bool IsOpen => root.activeSelf;

        public BestiaryPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            root = UIFactory.Panel(panelRoot, "BestiaryPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            UIFactory.Header(root.transform, "CANAVAR KİTABI", Close);
            for (int i = 0; i < zoneLabels.Length; i++)
            {
                string scene = ZoneDirectory.Scenes[i];
                // Each click sets zone and redraws. The per-iteration local scene gives each
                // lambda its own zone. Buttons stack 86 px apart: i = 2 sits at y = -96 - 172 =
                // -268.
                var b = UIFactory.StyledButton(root.transform, "Zone_" + scene, "", new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(30f, -96f - i * 86f), new Vector2(330f, 74f), () => { zone = scene; Refresh(); }, UIFactory.ButtonStyle.Ghost, 22f);
                zoneLabels[i] = b.GetComponentInChildren<TextMeshProUGUI>();
            }
            summary = UIFactory.Text(root.transform, "Summary", "", 26f, UITheme.GoldBright, TextAlignmentOptions.Left, false, false, true);
            UIFactory.Place(summary.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(390f, -96f), new Vector2(680f, 40f));
            // Starts hidden. Kind rows are made later, by the first Refresh.
            root.SetActive(false);
        }

        public void Toggle() { if (IsOpen) Close(); else Show(); }
        void Show()
        {
            string here = SceneManager.GetActiveScene().name;
            // Outside a listed zone the last chosen zone stays selected.
            if (System.Array.IndexOf(ZoneDirectory.Scenes, here) >= 0) zone = here;
            Refresh();
            // Moving the panel to the last sibling draws it above the other panels under the same
            // parent.
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            // Called after activation, so HUD already sees IsOpen as true.
            hud.OnPanelStateChanged();
        }
        public void Close()
        {
            // Closing twice sends no second notice to HUD.
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        void Refresh()
        {
            for (int i = 0; i < zoneLabels.Length; i++)
            {
                string s = ZoneDirectory.Scenes[i];
                string mark = s == zone ? "» " : "";
                // Reads like "» Name  2/5": the marked button is the shown zone, and the count is
                // seen kinds over all kinds.
                zoneLabels[i].text = mark + ZoneDirectory.DisplayName(s) + "  " + Bestiary.SeenCount(s) + "/" + Bestiary.ZoneKinds(s).Count;
                zoneLabels[i].color = Bestiary.ZoneComplete(s) ? UITheme.Positive : UITheme.Ink;
            }
            var kinds = Bestiary.ZoneKinds(zone);
            // A finished zone gets the green mark, and a zone with no kinds gets no suffix. Any
            // other zone gets the reward hint.
            summary.text = ZoneDirectory.DisplayName(zone) + ": " + Bestiary.SeenCount(zone) + "/" + kinds.Count + " tür"
                + (Bestiary.ZoneComplete(zone) ? "  <color=#9BFF9B>Tamamlandı</color>" : kinds.Count == 0 ? "" : "  (hepsini tanı: ödül)");
            // Runs to the larger of the kind count and the row count. With 3 kinds and 5 rows,
            // rows 3 and 4 are hidden and rows 0 to 2 are reused.
            for (int i = 0; i < kinds.Count || i < rows.Count; i++)
            {
                // The parent of a row's name text is its background, so hiding it hides both
                // texts.
                if (i >= kinds.Count) { rows[i][0].transform.parent.gameObject.SetActive(false); continue; }
                // i grows by one each pass, so the new row lands at index i.
                if (i >= rows.Count) rows.Add(NewRow(i));
                var d = kinds[i];
                bool seen = Bestiary.Seen(d.id);
                rows[i][0].transform.parent.gameObject.SetActive(true);
                // Unseen kinds still show their level and boss tag, but hide their name.
                rows[i][0].text = (seen ? d.displayName : "???") + "  <size=80%><color=#A89A85>Sv. " + d.level + (d.isBoss ? ", Boss" : "") + "</color></size>";
                rows[i][0].color = seen ? UITheme.Ink : UITheme.InkDim;
                rows[i][1].text = seen ? "Öldürülen: " + Bestiary.Kills(d.id) : "Görülmedi";
                rows[i][1].color = seen ? UITheme.Gold : UITheme.InkDim;
            }
        }

        TextMeshProUGUI[] NewRow(int i)
        {
            // Rows are 80 px apart, starting below the summary: row 2 sits at y = -148 - 160 =
            // -308.
            var bg = UIFactory.SubPanel(root.transform, "Kind_" + i, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(390f, -148f - i * 80f), new Vector2(680f, 70f));
            var name = UIFactory.Text(bg.transform, "Name", "", 24f, UITheme.Ink, TextAlignmentOptions.Left);
            UIFactory.Stretch(name.rectTransform, 18f, 0f, 220f, 0f);
            var kills = UIFactory.Text(bg.transform, "Kills", "", 22f, UITheme.Gold, TextAlignmentOptions.Left);
            UIFactory.Stretch(kills.rectTransform, 470f, 0f, 10f, 0f);
            return new[] { name, kills };
        }
    }
}
