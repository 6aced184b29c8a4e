/*
 * The bag and worn gear screen (C/B/I and the bag button). Left: the eight worn slots and the main
 * stats. Middle: gold, free room and the bag as a grid, with the bulk salvage of junk. Right: the
 * chosen item's lines, its comparison with the worn one and the one action it allows (equip,
 * unequip or drink). Every action goes through the game's own logic (Equipment, HUD.DrinkFromBag,
 * SalvageSystem); its answer or refusal shows in the status line. Opening signals the onboarding
 * and clears the bag badge; every open and close goes through HUD.OnPanelStateChanged.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    /// <summary>The bag and worn gear screen (C/B/I and the bag button).</summary>
    public class CharacterPanel
    {
        /// <summary>
        /// The bag grid has six columns. Cell i goes to column i % Cols and row i / Cols.
        /// </summary>
        const int Cols = 6;
        const float CellW = 106f, CellH = 60f, Gap = 4f;
        static readonly Vector2 TL = new Vector2(0f, 1f);
        readonly HUD hud;
        readonly GameObject root;
        readonly RectTransform grid;
        /// <summary>
        /// Eight slot labels, matching Equipment.Slots by index.
        /// </summary>
        readonly TextMeshProUGUI[] slotLabels = new TextMeshProUGUI[8];
        /// <summary>
        /// Grows up to the bag's capacity and never shrinks; unused cells are hidden.
        /// </summary>
        readonly List<Cell> cells = new List<Cell>();
        readonly TextMeshProUGUI stats, gold, detail, status, actionLabel;
        readonly Button action;
        /// <summary>
        /// The action button calls this when clicked. ShowItem sets it again on every Refresh.
        /// </summary>
        System.Action act;
        /// <summary>Items that were new when the bag opened keep their mark until it opens again.</summary>
        readonly HashSet<string> fresh = new HashSet<string>();
        /// <summary>
        /// The chosen item. selWorn says whether it was picked from a worn slot or from the bag,
        /// and Refresh drops the item once it is no longer where selWorn says.
        /// </summary>
        ItemInstance sel;
        bool selWorn;

        class Cell { public Button btn; public TextMeshProUGUI label; public GameObject mark; }

        public bool IsOpen => root.activeSelf;

        public CharacterPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            var rt = UIFactory.Panel(panelRoot, "CharacterPanel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1360f, 800f)).rectTransform;
            root = rt.gameObject;
            UIFactory.Header(rt, "ÇANTA VE EKİPMAN", Close);

            UIFactory.SectionTitle(rt, "GearTitle", "EKİPMAN", TL, TL, new Vector2(30f, -84f), new Vector2(300f, 34f));
            for (int i = 0; i < slotLabels.Length; i++)
            {
                var slot = Equipment.Slots[i];
                var b = UIFactory.StyledButton(rt, "Slot_" + slot, "", TL, TL, new Vector2(30f, -128f - i * 50f), new Vector2(300f, 44f),
                    () => Pick(hud.Player != null ? hud.Player.Equipment.Get(slot) : null, true), UIFactory.ButtonStyle.Ghost, 18f);
                slotLabels[i] = b.GetComponentInChildren<TextMeshProUGUI>(true);
                slotLabels[i].alignment = TextAlignmentOptions.Left;
            }
            stats = UIFactory.Text(rt, "Stats", "", 19f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            UIFactory.Place(stats.rectTransform, TL, TL, new Vector2(34f, -540f), new Vector2(296f, 200f));

            UIFactory.SectionTitle(rt, "BagTitle", "ÇANTA", TL, TL, new Vector2(350f, -84f), new Vector2(660f, 34f));
            gold = UIFactory.Text(rt, "Gold", "", 22f, UITheme.GoldBright, TextAlignmentOptions.Left);
            UIFactory.Place(gold.rectTransform, TL, TL, new Vector2(354f, -124f), new Vector2(650f, 32f));
            // The height fits six rows of cells: 6 × (60 + 4) + 8 = 392.
            grid = UIFactory.SubPanel(rt, "Bag", TL, TL, new Vector2(350f, -160f), new Vector2(660f, 6f * (CellH + Gap) + 8f)).rectTransform;
            UIFactory.StyledButton(rt, "SalvageJunk", "Çöpleri Parçala", TL, TL, new Vector2(350f, -580f), new Vector2(320f, 56f),
                SalvageJunk, UIFactory.ButtonStyle.Danger, 22f);

            UIFactory.SectionTitle(rt, "ItemTitle", "EŞYA", TL, TL, new Vector2(1030f, -84f), new Vector2(300f, 34f));
            detail = UIFactory.Text(rt, "Detail", "", 18f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            detail.textWrappingMode = TextWrappingModes.Normal;
            UIFactory.Place(detail.rectTransform, TL, TL, new Vector2(1034f, -128f), new Vector2(296f, 480f));
            action = UIFactory.StyledButton(rt, "ItemAction", "", TL, TL, new Vector2(1030f, -620f), new Vector2(300f, 60f),
                () => act?.Invoke(), UIFactory.ButtonStyle.Primary, 24f);
            actionLabel = action.GetComponentInChildren<TextMeshProUGUI>(true);

            status = UIFactory.Text(rt, "Status", "", 22f, UITheme.Ink);
            UIFactory.Place(status.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(1240f, 40f));
            root.SetActive(false);
        }

        public void Toggle() { if (IsOpen) Close(); else Show(); }

        void Show()
        {
            // Each opening starts with no chosen item and an empty status line.
            sel = null;
            status.text = "";
            // The marks are taken before MarkItemsSeen clears HUD's unseen list.
            fresh.Clear();
            var inv = hud.Player != null ? hud.Player.Inventory : null;
            // New items are remembered by uid.
            if (inv != null) foreach (var it in inv.items) if (hud.IsNewItem(it)) fresh.Add(it.uid);
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            // Fitting is done after activation.
            UIFactory.FitToScreen((RectTransform)root.transform, 16f);
            hud.OnBagOpened();
            hud.MarkItemsSeen();
            // Refresh returns early while the panel is closed, so it must come after SetActive.
            Refresh();
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>Redraws slots, bag, stats and the chosen item from the player's current state.</summary>
        public void Refresh()
        {
            var p = hud.Player;
            // Calls made while the panel is closed, or when the player or their parts are missing,
            // do nothing; the next Show redraws.
            if (!IsOpen || p == null || p.Inventory == null || p.Equipment == null) return;
            var inv = p.Inventory;
            var eq = p.Equipment;
            // Drops the selection when a worn item is no longer in its slot, or a bag item has
            // left the bag (for example a last potion that was drunk).
            if (sel != null && (selWorn ? sel.Def == null || eq.Get(sel.Def.slot) != sel : !inv.items.Contains(sel))) sel = null;

            for (int i = 0; i < slotLabels.Length; i++)
            {
                var w = eq.Get(Equipment.Slots[i]);
                slotLabels[i].text = RarityColors.SlotTR(Equipment.Slots[i]) + ": " + (w != null ? Coloured(w) : "<color=#888888>Boş</color>");
            }
            while (cells.Count < inv.capacity) cells.Add(MakeCell(cells.Count));
            for (int i = 0; i < cells.Count; i++)
            {
                var it = i < inv.items.Count ? inv.items[i] : null;
                // A cell shows only when it holds an item and lies within the current capacity.
                cells[i].btn.gameObject.SetActive(it != null && i < inv.capacity);
                if (it == null) continue;
                cells[i].label.text = Coloured(it) + (it.quantity > 1 ? " x" + it.quantity : "");
                // The mark shows if the item was new at opening, or has become unseen since. A
                // null uid is looked up as "".
                cells[i].mark.SetActive(fresh.Contains(it.uid ?? "") || hud.IsNewItem(it));
            }
            // Gold uses N0 in the UIText.TR culture, so thousands get group separators.
            gold.text = string.Format("Altın: {0}     Yer: {1}/{2}", inv.gold.ToString("N0", UIText.TR), inv.items.Count, inv.capacity);

            var s = p.Stats;
            // Mana shows 0 when the player has no skill executor.
            float mana = p.Skills != null ? p.Skills.mana : 0f;
            stats.text = string.Format(UIText.TR,
                "Seviye {0}\nCan: {1:0} / {2:0}\nMana: {3:0} / {4:0}\nHasar: {5:0} - {6:0}\nZırh: {7:0}\n{8} {9:0} · {10} {11:0}\n{12} {13:0} · {14} {15:0}\nKritik: %{16:0.#}",
                s.level, p.Health.current, s.MaxHealth, mana, s.MaxMana, s.MinDamage, s.MaxDamage, s.Armor,
                StatNames.TR(StatType.Strength), s.Strength, StatNames.TR(StatType.Dexterity), s.Dexterity,
                StatNames.TR(StatType.Intelligence), s.Intelligence, StatNames.TR(StatType.Vitality), s.Vitality, s.CritChance);
            // Runs after the selection check, so a removed item is never described.
            ShowItem(p);
        }

        Cell MakeCell(int i)
        {
            var c = new Cell();
            c.btn = UIFactory.StyledButton(grid, "Item_" + i, "", TL, TL,
                new Vector2(6f + (i % Cols) * (CellW + Gap), -4f - (i / Cols) * (CellH + Gap)), new Vector2(CellW, CellH),
                () => { var inv = hud.Player != null ? hud.Player.Inventory : null; Pick(inv != null && i < inv.items.Count ? inv.items[i] : null, false); },
                UIFactory.ButtonStyle.Ghost, 16f);
            c.label = c.btn.GetComponentInChildren<TextMeshProUGUI>(true);
            var mark = UIFactory.Text(c.btn.transform, "New", "YENİ", 12f, UITheme.Negative, TextAlignmentOptions.Top, bold: true);
            UIFactory.Place(mark.rectTransform, Vector2.one, Vector2.one, new Vector2(-3f, -2f), new Vector2(40f, 16f));
            c.mark = mark.gameObject;
            return c;
        }

        /// <summary>
        /// Wraps the name in a colour tag using its rarity's hex colour.
        /// </summary>
        static string Coloured(ItemInstance it) => "<color=" + RarityColors.Hex(it.rarity) + ">" + it.Name + "</color>";

        void Pick(ItemInstance it, bool worn)
        {
            sel = it;
            selWorn = worn;
            status.text = "";
            // A full redraw, so the item lines and the action follow the new choice.
            Refresh();
        }

        /// <summary>The chosen item's lines, for a bag item its comparison with the worn one, and its action.</summary>
        void ShowItem(PlayerController p)
        {
            // Cleared first, so no earlier item's action can outlive a change of selection.
            act = null;
            if (sel == null || sel.Def == null)
            {
                detail.text = "<color=#A0A0A0>Bir eşya seç.</color>";
                action.gameObject.SetActive(false);
                return;
            }
            var sb = new StringBuilder();
            sb.Append("<b>").Append(Coloured(sel)).Append("</b>\n<color=#A0A0A0>").Append(RarityColors.TR(sel.rarity));
            if (sel.Def.IsEquippable) sb.Append(" · ").Append(RarityColors.SlotTR(sel.Def.slot));
            sb.Append("</color>\n");
            foreach (var l in sel.DescribeLines()) sb.Append(l).Append('\n');
            // Captured so the action works on this item even if sel changes before the click.
            var it = sel;
            if (selWorn)
            {
                act = () => Unequip(p, it);
                actionLabel.text = "Çıkar";
            }
            else if (sel.Def.IsEquippable)
            {
                var worn = p.Equipment.Get(sel.Def.slot);
                sb.Append("\n<b>Takılı: ").Append(worn != null ? Coloured(worn) : "boş").Append("</b>\n");
                sb.Append(ItemCompare.DeltaLines(sel, worn)).Append('\n');
                // A positive verdict reads as better, a negative one as weaker, and zero as
                // similar.
                int v = ItemCompare.Verdict(sel, p);
                sb.Append(v > 0 ? "<color=#7CFF7C>Daha iyi</color>" : v < 0 ? "<color=#FF7C7C>Daha zayıf</color>" : "<color=#A0A0A0>Benzer</color>");
                // A CanEquip refusal is only shown as a warning; the button stays, and Equip
                // reports the refusal through Say.
                if (!p.Equipment.CanEquip(sel, out string err)) sb.Append("\n<color=#FF7C7C>").Append(err).Append("</color>");
                act = () => Equip(p, it);
                actionLabel.text = "Kuşan";
            }
            else if (sel.IsConsumable && (sel.Def.healAmount > 0f || sel.Def.manaAmount > 0f))
            {
                act = () => Drink(it);
                actionLabel.text = "İç";
            }
            detail.text = sb.ToString();
            action.gameObject.SetActive(act != null);
        }

        void Equip(PlayerController p, ItemInstance it)
        {
            // On success, the items moved to the bag are marked seen, and the item is reselected
            // as worn; Pick then redraws the panel.
            if (p.Equipment.Equip(it, out string err)) { Moved(); Pick(it, true); Say("Kuşanıldı: " + it.Name, true); }
            else Say(err, false);
        }

        void Unequip(PlayerController p, ItemInstance it)
        {
            // A false result from Unequip is shown as a full bag.
            if (p.Equipment.Unequip(it.Def.slot)) { Moved(); Pick(it, false); Say("Çıkarıldı: " + it.Name, true); }
            else Say("Çanta dolu! Önce yer aç.", false);
        }

        /// <summary>Gear the player moved into the bag is not new, though HUD would count it as unseen.</summary>
        void Moved() => hud.MarkItemsSeen();

        void Drink(ItemInstance it)
        {
            // There is no Pick here, so the redraw is called directly.
            if (hud.DrinkFromBag(it, out string err)) { Say("İçildi: " + it.Name, true); Refresh(); }
            else Say(err, false);
        }

        void SalvageJunk()
        {
            // n is the number of items salvaged. The message shows as success only when n is above
            // zero.
            int n = SalvageSystem.SalvageJunk(hud.Player, out string msg);
            Say(msg, n > 0);
            Refresh();
        }

        void Say(string msg, bool ok)
        {
            // A null message clears the line.
            status.text = msg ?? "";
            status.color = ok ? UITheme.Positive : UITheme.Negative;
            // The error sound plays only for refusals.
            if (!ok) SoundManager.Play("ui_error", 0.5f, 0.08f);
        }
    }
}
