/*
 * The vendor's trade screen. Three tabs share the list on the left: the vendor's offers under their
 * group headings, the bag's items with what the vendor pays for each, and the buyback list all
 * vendors share. Picking a row shows the item's tooltip lines (and, for gear, the difference to the
 * worn piece) on the right, where one button buys, sells or buys back through VendorInteractable;
 * that call moves the gold and items, plays the sound and saves. Stackable unlimited offers take a
 * quantity. While open, the panel follows the vendor's OnStockChanged and the bag's OnChanged and
 * redraws once on its next Update; the restock countdown is redrawn each second.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The vendor's trade screen: buy, sell and buy back.</summary>
    public class ShopPanel
    {
        /// <summary>
        /// Indexed by tab: 0 is the vendor's offers, 1 the bag, 2 the buyback list. ShowDetail
        /// labels the action button with ActionNames[tab], so both arrays must keep this order and
        /// match the length of tabs.
        /// </summary>
        static readonly string[] TabNames = { "Mallar", "Çanta", "Geri Alım" };
        static readonly string[] ActionNames = { "Satın Al", "Sat", "Geri Al" };

        readonly HUD hud;
        readonly GameObject root;
        readonly TextMeshProUGUI title, greeting, restock, purse, detail, qtyText, status;
        readonly RectTransform content;
        readonly Button action, minus, plus;
        readonly Button[] tabs = new Button[3];
        /// <summary>
        /// Set only between Open and Unhook; while vendor or bag is null, Update and Refresh do
        /// nothing.
        /// </summary>
        VendorInteractable vendor;
        Inventory bag;
        /// <summary>
        /// tab picks which list Refresh builds. qty is the purchase count, kept by Step between 1
        /// and the offer's stack limit. shownSecs is the countdown second last drawn; -1 makes the
        /// next Update redraw it.
        /// </summary>
        int tab, qty = 1, shownSecs = -1;
        /// <summary>The picked row: a VendorOffer, a bag ItemInstance or a BuybackEntry.</summary>
        object selected;
        /// <summary>
        /// Set by the vendor and bag events and cleared at the top of Refresh, so several events in
        /// one frame cause one rebuild.
        /// </summary>
        bool dirty;

        public bool IsOpen => root.activeSelf;

        public ShopPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            var c = new Vector2(0.5f, 0.5f);
            root = UIFactory.Panel(panelRoot, "ShopPanel", c, c, Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            title = UIFactory.Header(root.transform, "TÜCCAR", Close);
            greeting = Label("Greeting", new Vector2(40f, -84f), new Vector2(740f, 32f), 19f, UITheme.InkDim, TextAlignmentOptions.Left);
            restock = Label("Restock", new Vector2(780f, -84f), new Vector2(280f, 32f), 19f, UITheme.Info, TextAlignmentOptions.Right);
            // Tabs sit 186 apart starting at x 40 (40, 226 and 412), each 176 wide, leaving a 10
            // gap between them.
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copy of the loop index, so each button's lambda keeps its own tab number;
                // capturing i would give every button the final value 3.
                int t = i;
                tabs[i] = UIFactory.StyledButton(root.transform, "Tab_" + TabNames[i], TabNames[i], Vector2.up, Vector2.up,
                    new Vector2(40f + i * 186f, -124f), new Vector2(176f, 52f), () => ShowTab(t), UIFactory.ButtonStyle.Ghost, 22f);
            }
            UIFactory.ScrollList(root.transform, "List", Vector2.up, Vector2.up, new Vector2(40f, -188f), new Vector2(580f, 450f), out content);
            purse = Label("Purse", new Vector2(40f, -648f), new Vector2(580f, 34f), 22f, UITheme.Gold, TextAlignmentOptions.Left);
            var box = UIFactory.SubPanel(root.transform, "Detail", Vector2.up, Vector2.up, new Vector2(640f, -124f), new Vector2(420f, 376f));
            detail = UIFactory.Text(box.transform, "Text", "", 19f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            UIFactory.Stretch(detail.rectTransform, 16f, 14f, 16f, 14f);
            minus = UIFactory.StyledButton(root.transform, "QtyMinus", "-", Vector2.up, Vector2.up, new Vector2(640f, -512f), new Vector2(80f, 52f), () => Step(-1), UIFactory.ButtonStyle.Normal, 28f);
            qtyText = Label("Qty", new Vector2(730f, -512f), new Vector2(240f, 52f), 22f, UITheme.Ink, TextAlignmentOptions.Center);
            plus = UIFactory.StyledButton(root.transform, "QtyPlus", "+", Vector2.up, Vector2.up, new Vector2(980f, -512f), new Vector2(80f, 52f), () => Step(1), UIFactory.ButtonStyle.Normal, 28f);
            action = UIFactory.StyledButton(root.transform, "Action", ActionNames[0], Vector2.up, Vector2.up, new Vector2(640f, -576f), new Vector2(420f, 60f), DoAction, UIFactory.ButtonStyle.Primary, 26f);
            status = Label("Status", new Vector2(40f, -696f), new Vector2(1020f, 40f), 21f, UITheme.Ink, TextAlignmentOptions.Center);
            root.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivots the text at the panel's top-left corner, so positions count right and
        /// downward as negative y.
        /// </summary>
        TextMeshProUGUI Label(string name, Vector2 pos, Vector2 size, float fontSize, Color color, TextAlignmentOptions align)
        {
            var t = UIFactory.Text(root.transform, name, "", fontSize, color, align);
            UIFactory.Place(t.rectTransform, Vector2.up, Vector2.up, pos, size);
            return t;
        }

        public void Open(VendorInteractable v)
        {
            var pc = PlayerController.Instance;
            if (v == null || pc == null || pc.Inventory == null) return;
            // Drops any earlier vendor and bag subscriptions first, so opening on a second vendor
            // while open neither keeps the old one nor subscribes MarkDirty twice.
            Unhook();
            vendor = v;
            bag = pc.Inventory;
            vendor.OnStockChanged += MarkDirty;
            bag.OnChanged += MarkDirty;
            title.text = v.npcName;
            greeting.text = "<i>" + v.Greeting + "</i>";
            status.text = "";
            // Makes Update redraw the restock line for the new vendor even when its seconds match
            // the last value shown.
            shownSecs = -1;
            tab = 0; selected = null; qty = 1;
            // Runs before SetActive(true), so the panel appears already filled.
            Refresh();
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            if (!IsOpen) return;
            Unhook();
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>Drops the vendor and bag subscriptions (HUD teardown).</summary>
        public void Detach() { Unhook(); }

        void Unhook()
        {
            if (vendor != null) vendor.OnStockChanged -= MarkDirty;
            if (bag != null) bag.OnChanged -= MarkDirty;
            vendor = null; bag = null;
        }

        void MarkDirty() { dirty = true; }

        public void Update(float dt)
        {
            // After Close, vendor is null, so a hidden or detached panel does no work here.
            if (!IsOpen || vendor == null) return;
            if (dirty) Refresh();
            // Rounds up, so the countdown reads 0 only when the time is up: 125.3 seconds left
            // gives 126, drawn as "2:06"; 0.4 gives 1, drawn as "0:01". At zero or less the line
            // is blanked.
            int secs = Mathf.CeilToInt(vendor.RestockSecondsLeft);
            // The text is rebuilt only when the whole second changes, not every frame.
            if (secs == shownSecs) return;
            shownSecs = secs;
            restock.text = secs > 0 ? string.Format("Yeni mallar: {0}:{1:00}", secs / 60, secs % 60) : "";
        }

        void ShowTab(int t) { tab = t; selected = null; qty = 1; status.text = ""; Refresh(); }

        void Step(int d)
        {
            // Only an offer carries a definition to read a stack limit from; any other pick is
            // clamped to 1.
            var def = selected is VendorOffer o ? o.Def : null;
            // For example, a stackable item with maxStack 20 keeps qty in 1..20, while a
            // non-stackable item (or maxStack 0) fixes it at 1.
            qty = Mathf.Clamp(qty + d, 1, def != null && def.stackable ? Mathf.Max(1, def.maxStack) : 1);
            Refresh();
        }

        /// <summary>Rebuilds the list, the details and the buttons from the vendor, the bag and Buyback.</summary>
        void Refresh()
        {
            dirty = false;
            if (vendor == null || bag == null) return;
            // A row that left its list (sold, bought, restocked) is unpicked.
            if (selected is VendorOffer so && !vendor.Offers.Contains(so)) selected = null;
            // Buying, selling and buying back remove the picked object from its list. Without
            // these Contains checks, ShowDetail would describe an item that is no longer there.
            if (selected is ItemInstance si && !bag.items.Contains(si)) selected = null;
            if (selected is BuybackEntry sb && !VendorInteractable.Buyback.Contains(sb)) selected = null;
            // The current tab's button is disabled, which marks it as the active tab.
            for (int i = 0; i < tabs.Length; i++) UIFactory.SetButtonEnabled(tabs[i], i != tab);
            // Walks backwards and hides each old row at once, because Object.Destroy removes it
            // only at the end of the frame and it would otherwise show beside the new rows.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var old = content.GetChild(i).gameObject;
                old.SetActive(false);
                Object.Destroy(old);
            }
            // Running height of the list: each row adds 56 (50 tall plus a 6 gap) and each group
            // heading adds 36.
            float y = 0f;
            if (tab == 0)
            {
                // A heading is drawn whenever an offer's group differs from the previous offer's.
                // Groups A, A, B give two headings, and A, B, A give three. Null-group offers at
                // the start get none, since group starts as null.
                string group = null;
                for (int i = 0; i < vendor.Offers.Count; i++)
                {
                    var o = vendor.Offers[i];
                    // Skips empty offer slots; the row name still uses the list index i.
                    if (o == null || o.item == null) continue;
                    if (o.group != group)
                    {
                        group = o.group;
                        var g = UIFactory.Text(content, "Group", group ?? "", 21f, UITheme.Gold, TextAlignmentOptions.Left, bold: true);
                        UIFactory.Place(g.rectTransform, Vector2.up, Vector2.up, new Vector2(8f, -y), new Vector2(540f, 34f));
                        y += 36f;
                    }
                    // The row shows the unit price; the total for a quantity appears only in the
                    // details.
                    Row("Offer_" + i, o.item, vendor.BuyPrice(o) + " altın", o, ref y);
                }
            }
            else if (tab == 1)
                for (int i = 0; i < bag.items.Count; i++) Row("Bag_" + i, bag.items[i], vendor.SellPrice(bag.items[i]) + " altın", bag.items[i], ref y);
            else
                for (int i = 0; i < VendorInteractable.Buyback.Count; i++)
                {
                    var e = VendorInteractable.Buyback[i];
                    Row("Buyback_" + i, e.item, e.price + " altın", e, ref y);
                }
            // y stays 0 only when no row or heading was added; the placeholder then takes a
            // 40-high line.
            if (y == 0f)
            {
                var none = UIFactory.Text(content, "Empty", tab == 0 ? "Satıcının malı kalmadı." : tab == 1 ? "Çantan boş." : "Geri alınacak eşya yok.", 20f, UITheme.InkDim, TextAlignmentOptions.Left);
                UIFactory.Place(none.rectTransform, Vector2.up, Vector2.up, new Vector2(8f, 0f), new Vector2(540f, 40f));
                y = 40f;
            }
            // Sets the content height to the rows' total so the scroll view covers exactly the
            // rows.
            content.sizeDelta = new Vector2(0f, y);
            purse.text = string.Format(UIText.TR, "Altın: {0:N0}    Çanta: {1}/{2}", bag.gold, bag.items.Count, bag.capacity);
            ShowDetail();
        }

        void Row(string name, ItemInstance it, string price, object key, ref float y)
        {
            if (it == null) return;
            string label = string.Format("<color={0}>{1}</color>{2}   {3}", RarityColors.Hex(it.rarity), it.Name,
                it.quantity > 1 ? " ×" + it.quantity : "", price);
            // Clicking picks this row's key, resets quantity and status and redraws. The picked
            // row is drawn in the Primary style, matched to selected by reference.
            var b = UIFactory.StyledButton(content, name, label, Vector2.up, Vector2.up, new Vector2(0f, -y), new Vector2(556f, 50f),
                () => { selected = key; qty = 1; status.text = ""; Refresh(); },
                key == selected ? UIFactory.ButtonStyle.Primary : UIFactory.ButtonStyle.Normal, 20f);
            b.GetComponentInChildren<TextMeshProUGUI>(true).alignment = TextAlignmentOptions.Left;
            y += 56f;
        }

        /// <summary>Tooltip, comparison and price of the picked row; the quantity row only for stackable unlimited offers.</summary>
        void ShowDetail()
        {
            // Maps each kind of pick to the item it shows; "selected as ItemInstance" yields null
            // when nothing is picked.
            ItemInstance it = selected is VendorOffer o ? o.item : selected is BuybackEntry e ? e.item : selected as ItemInstance;
            // Quantity controls appear only for unlimited stackable offers; everything else trades
            // one at a time.
            bool stack = selected is VendorOffer so && so.unlimited && so.Def != null && so.Def.stackable;
            minus.gameObject.SetActive(stack); plus.gameObject.SetActive(stack); qtyText.gameObject.SetActive(stack);
            action.GetComponentInChildren<TextMeshProUGUI>(true).text = ActionNames[tab];
            UIFactory.SetButtonEnabled(action, it != null);
            // With nothing picked, the action button is disabled and the vendor's hint fills the
            // detail box.
            if (it == null) { detail.text = vendor.ShopHint; return; }
            var sb = new System.Text.StringBuilder();
            sb.Append("<b><color=").Append(RarityColors.Hex(it.rarity)).Append('>').Append(it.Name).Append("</color></b>\n");
            sb.Append("<color=#908878>").Append(RarityColors.TR(it.rarity));
            if (it.Def != null && it.Def.IsEquippable) sb.Append(" · Seviye ").Append(it.RequiredLevel);
            sb.Append("</color>\n");
            foreach (var line in it.DescribeLines()) sb.Append(line).Append('\n');
            var pc = PlayerController.Instance;
            // The comparison with the piece worn in the same slot is shown for offers and buyback
            // entries but not for bag items, which the ItemInstance test excludes.
            if (it.Def != null && it.Def.IsEquippable && !(selected is ItemInstance) && pc != null && pc.Equipment != null)
                sb.Append("\n<b>Kuşandığınla farkı:</b>\n").Append(ItemCompare.DeltaLines(it, pc.Equipment.Get(it.Def.slot))).Append('\n');
            if (selected is VendorOffer vo)
            {
                int price = vendor.BuyPrice(vo);
                qtyText.text = "Adet: " + qty;
                sb.Append("\n<b>Fiyat: ").Append(price.ToString("N0", UIText.TR)).Append(" altın");
                // The total appears only for more than one unit: a price of 15 with qty 4 shows
                // "Fiyat: 15 altın  (toplam 60)".
                if (stack && qty > 1) sb.Append("  (toplam ").Append((price * qty).ToString("N0", UIText.TR)).Append(')');
                sb.Append("</b>");
            }
            else if (selected is BuybackEntry be) sb.Append("\n<b>Geri alma: ").Append(be.price.ToString("N0", UIText.TR)).Append(" altın</b>");
            else sb.Append("\n<b>Satış: ").Append(vendor.SellPrice(it).ToString("N0", UIText.TR)).Append(" altın</b>");
            detail.text = sb.ToString();
        }

        void DoAction()
        {
            var pc = PlayerController.Instance;
            if (pc == null || vendor == null || selected == null) return;
            string msg;
            bool ok;
            // qty is passed for every offer; for offers without the quantity row, Step has kept it
            // at 1.
            if (selected is VendorOffer o) ok = vendor.Buy(pc, o, qty, out msg);
            else if (selected is BuybackEntry e) ok = vendor.BuyBack(pc, e, out msg);
            else
            {
                var it = (ItemInstance)selected;
                int paid = vendor.Sell(pc, it);
                // Sell reports the gold paid; zero or less counts as a failure.
                ok = paid > 0;
                // The message reads the name and quantity from the object still held in it after
                // the sale.
                msg = ok ? "Satıldı: " + it.Name + (it.quantity > 1 ? " ×" + it.quantity : "") + " (+" + paid.ToString("N0", UIText.TR) + " altın)" : "Bu eşya satılamadı";
            }
            status.color = ok ? UITheme.Positive : UITheme.Negative;
            status.text = msg;
            // Redraws at once; the sold or bought row drops out, and Refresh's Contains checks
            // clear the selection.
            Refresh();
        }
    }
}
