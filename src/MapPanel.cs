/*
 * The full zone map (M and the minimap). The whole zone, north up, drawn large: the zone's map
 * texture when the minimap has one (hud.MinimapReady), with the same marks the minimap draws small
 * (the player, the portals of ZonePortal.All, the QuestTargets and the town services) and a legend
 * with their counts. The marks follow the world each frame while the map is open. Opening and
 * closing tell HUD through OnPanelStateChanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The full zone map (M and the minimap).</summary>
    public class MapPanel
    {
        /// <summary>
        /// Side of the square map frame in pixels. At scales world units by MapSize / world, so
        /// with world at 180 one world unit is about 3.56 pixels.
        /// </summary>
        const float MapSize = 640f;
        readonly HUD hud;
        readonly GameObject root;
        readonly RawImage map;
        /// <summary>
        /// Parent of the pooled marks. It is created after the map image and before the player
        /// arrow, so marks draw above the texture and below the arrow.
        /// </summary>
        readonly RectTransform marks;
        readonly Image player;
        readonly TextMeshProUGUI title, legend;
        /// <summary>Pooled marks: an icon with an optional label under it; unused ones are hidden.</summary>
        readonly List<Image> icons = new List<Image>();
        /// <summary>
        /// Parallel to icons: labels[i] is the label child of icons[i], and Mark adds both together
        /// so the indices stay matched.
        /// </summary>
        readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
        /// <summary>
        /// How many pooled marks the current Update has filled. Update resets it to 0, Mark
        /// advances it, and marks from this index on are hidden.
        /// </summary>
        int used;
        /// <summary>
        /// World width and depth covered by the map, re-read from ZoneInfo on every Update while
        /// open.
        /// </summary>
        float world = 180f;

        public bool IsOpen => root.activeSelf;

        public MapPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            root = UIFactory.Panel(panelRoot, "MapPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            UIFactory.Header(root.transform, "HARİTA", Close);
            var frame = UIFactory.SubPanel(root.transform, "MapFrame", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -96f), new Vector2(MapSize, MapSize)).rectTransform;
            map = new GameObject("Map", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            map.transform.SetParent(frame, false);
            map.raycastTarget = false;
            UIFactory.Stretch(map.rectTransform);
            // Moved to the first sibling so the texture draws under the marks and the player
            // arrow.
            map.transform.SetAsFirstSibling();
            marks = UIFactory.Rect(frame, "Marks");
            UIFactory.Stretch(marks);
            // Created last in the frame, so the arrow draws on top of every mark.
            player = UIFactory.Image(frame, "Player", UIIcons.Get("pointer"), UITheme.GoldBright);
            UIFactory.Place(player.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f));
            title = UIFactory.Text(root.transform, "Zone", "", 30f, UITheme.GoldBright, TextAlignmentOptions.TopLeft, true);
            UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(700f, -100f), new Vector2(370f, 80f));
            title.textWrappingMode = TextWrappingModes.Normal;
            legend = UIFactory.Text(root.transform, "Legend", "", 23f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            UIFactory.Place(legend.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(700f, -200f), new Vector2(370f, 400f));
            // Starts hidden; only Show activates it.
            root.SetActive(false);
        }

        public void Toggle() { if (IsOpen) Close(); else Show(); }

        /// <summary>Moves the marks to where things stand now; nothing while closed.</summary>
        public void Update()
        {
            if (!IsOpen) return;
            var pc = PlayerController.Instance;
            var zi = ZoneInfo.Instance;
            // mapWorldSize is used only when it is above 1, so At never divides by zero or a tiny
            // size. A missing ZoneInfo, or a size of 0, falls back to 180.
            world = zi != null && zi.mapWorldSize > 1f ? zi.mapWorldSize : 180f;
            player.gameObject.SetActive(pc != null);
            if (pc != null)
            {
                player.rectTransform.anchoredPosition = At(pc.transform.position);
                // Yaw is negated because a positive world yaw turns the opposite way to a positive
                // UI z rotation, so the arrow turns the way the player does on the north-up map.
                player.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -pc.transform.eulerAngles.y);
            }
            // Reuses the pool from its start; Mark reactivates each entry it fills.
            used = 0;
            int gates = 0, targets = 0, services = 0;
            foreach (var g in ZonePortal.All)
                if (g != null) { gates++; Mark(g.transform.position, "portal", g.color.maxColorComponent < 0.35f ? new Color(0.5f, 0.8f, 1f) : g.color, 30f, string.IsNullOrEmpty(g.targetDisplayName) ? ZoneDirectory.DisplayName(g.targetScene) : g.targetDisplayName); }
            foreach (var t in QuestTargets.Current())
            {
                targets++;
                Mark(t.pos, t.kind == QuestTargets.Kind.TurnIn ? "question" : "exclaim", QuestTargets.ColorOf(t.kind), 34f, t.label);
            }
            // Only when no quest targets exist is the suggested portal marked, and it counts
            // toward the targets total in the legend.
            if (targets == 0)
            {
                var gate = HudQuestTracker.SuggestedPortal();
                if (gate != null) { targets++; Mark(gate.transform.position, "exclaim", QuestTargets.ColorOf(QuestTargets.Kind.QuestCamp), 34f, null); }
            }
            foreach (var v in VendorInteractable.All) if (v != null) { services++; Mark(v.transform.position, NpcServices.RoleIcon(v.role), NpcServices.RoleColor(v.role), 26f, null); }
            foreach (var s in StashInteractable.All) if (s != null) { services++; Mark(s.transform.position, "chest", NpcServices.StashColor, 26f, null); }
            foreach (var s in BlacksmithInteractable.All) if (s != null) { services++; Mark(s.transform.position, "anvil", NpcServices.SmithColor, 26f, null); }
            foreach (var s in HealerInteractable.All) if (s != null) { services++; Mark(s.transform.position, "heartplus", NpcServices.HealerColor, 26f, null); }
            foreach (var s in BountyBoard.All) if (s != null) { services++; Mark(s.transform.position, "scroll", NpcServices.BoardColor, 26f, null); }
            foreach (var s in TownAlchemist.All) if (s != null) { services++; Mark(s.transform.position, "potion", new Color(0.35f, 0.95f, 0.45f), 26f, null); }
            // Hides the pool entries left over from a frame that had more marks. The activeSelf
            // check skips SetActive on entries that are already hidden.
            for (int i = used; i < icons.Count; i++) if (icons[i].gameObject.activeSelf) icons[i].gameObject.SetActive(false);
            // The note about the missing drawn map appears only when HUD reports the minimap as
            // not ready.
            legend.text = "Sen: altın ok\nGeçitler: " + gates + "\nGörev hedefleri: " + targets + "\nHizmetler: " + services
                + (hud.MinimapReady ? "" : "\n\n<color=#A89A85>Bu bölgenin çizili haritası yok.</color>");
        }

        void Show()
        {
            var zi = ZoneInfo.Instance;
            // The texture is used only when HUD reports the minimap ready and ZoneInfo exists.
            // Otherwise the frame shows a flat dark fill with no texture.
            bool ready = hud.MinimapReady && zi != null;
            map.texture = ready ? zi.mapTexture : null;
            map.color = ready ? Color.white : new Color(0.09f, 0.08f, 0.1f, 1f);
            // With no ZoneInfo, a fixed title is shown and the level range is left out.
            title.text = zi != null ? zi.displayName + "\n<size=70%>Seviye " + zi.levelMin + "-" + zi.levelMax + "</size>" : "Gölge Diyarı";
            // Made the last sibling so it draws above panels opened earlier.
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            // Places the marks at once, so the first visible frame is already filled in.
            Update();
            // Called after activation, so HUD sees IsOpen as true.
            hud.OnPanelStateChanged();
        }
        public void Close()
        {
            // The guard keeps a second Close from notifying HUD again.
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>World x/z to map pixels: the texture spans world×world around the origin, as on the minimap; kept inside the frame.</summary>
        Vector2 At(Vector3 p)
        {
            // World x/z become map x/y. With world 180, a point at (45, y, -90) scales to (160,
            // -320) before clamping.
            var v = new Vector2(p.x, p.z) * (MapSize / world);
            // Half the frame minus a 12 px margin, here 308. The point above ends at (160, -308),
            // on the frame edge.
            float lim = MapSize * 0.5f - 12f;
            return new Vector2(Mathf.Clamp(v.x, -lim, lim), Mathf.Clamp(v.y, -lim, lim));
        }

        void Mark(Vector3 pos, string icon, Color c, float size, string label)
        {
            // The pool grows by one entry only when every existing entry is in use this frame.
            if (used == icons.Count)
            {
                var im = UIFactory.Image(marks, "Mark", null, Color.white);
                im.preserveAspect = true;
                UIFactory.Place(im.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
                var t = UIFactory.Text(im.transform, "Label", "", 18f, UITheme.Ink, TextAlignmentOptions.Center, false, true);
                // The label sits under the icon: its top edge is anchored to the icon's bottom, 2
                // px lower.
                UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, -2f), new Vector2(220f, 24f));
                icons.Add(im);
                labels.Add(t);
            }
            var m = icons[used];
            // Takes the label and claims the slot in one step; used now counts this mark.
            var l = labels[used++];
            if (!m.gameObject.activeSelf) m.gameObject.SetActive(true);
            m.sprite = UIIcons.Get(icon);
            // Alpha is forced to 1, so a translucent color still gives a solid icon.
            m.color = new Color(c.r, c.g, c.b, 1f);
            m.rectTransform.sizeDelta = new Vector2(size, size);
            m.rectTransform.anchoredPosition = At(pos);
            // A null label clears the text left from the slot's previous use.
            l.text = label ?? "";
        }
    }
}
