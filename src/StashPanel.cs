/*
 * The stash screen: the stash on the left and the bag on the right, each with its used and free
 * slots. Clicking a bag row deposits that item and clicking a stash row withdraws it; the two
 * buttons below deposit every material and sort the stash. StashSystem moves the items, merges
 * stacks and saves; it reports only success, so the panel words the failures itself. While open,
 * the panel follows StashSystem.OnChanged and redraws once on its next Update.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The stash screen: deposit, withdraw, deposit all materials and sort.</summary>
    public class StashPanel
    {
        readonly HUD hud;
        readonly GameObject root;
        readonly TextMeshProUGUI title, greeting, stashHead, bagHead, status;
        readonly RectTransform stashList, bagList;
        /// <summary>
        /// hooked records whether MarkDirty is on StashSystem.OnChanged, so repeated Open calls
        /// subscribe only once and Detach removes only what was added. dirty asks Update for one
        /// redraw.
        /// </summary>
        bool hooked, dirty;

        public bool IsOpen => root.activeSelf;

        public StashPanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            var c = new Vector2(0.5f, 0.5f);
            root = UIFactory.Panel(panelRoot, "StashPanel", c, c, Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            title = UIFactory.Header(root.transform, "SANDIK", Close);
            greeting = Label("Greeting", new Vector2(40f, -84f), new Vector2(1020f, 32f), 19f, UITheme.InkDim);
            stashHead = Label("StashHead", new Vector2(40f, -124f), new Vector2(500f, 34f), 22f, UITheme.Gold);
            bagHead = Label("BagHead", new Vector2(560f, -124f), new Vector2(500f, 34f), 22f, UITheme.Gold);
            // The stash list sits on the left and the bag list on the right, each 500 wide with a
            // 20 gap between them.
            UIFactory.ScrollList(root.transform, "Stash", Vector2.up, Vector2.up, new Vector2(40f, -164f), new Vector2(500f, 440f), out stashList);
            UIFactory.ScrollList(root.transform, "Bag", Vector2.up, Vector2.up, new Vector2(560f, -164f), new Vector2(500f, 440f), out bagList);
            UIFactory.StyledButton(root.transform, "DepositMaterials", "Malzemeleri Yatır", Vector2.up, Vector2.up, new Vector2(560f, -616f), new Vector2(300f, 56f), DepositMaterials, UIFactory.ButtonStyle.Primary, 22f);
            // This button triggers no Refresh itself; the lists change on screen only after
            // OnChanged marks the panel dirty.
            UIFactory.StyledButton(root.transform, "Sort", "Sırala", Vector2.up, Vector2.up, new Vector2(40f, -616f), new Vector2(200f, 56f), StashSystem.Sort, UIFactory.ButtonStyle.Normal, 22f);
            status = Label("Status", new Vector2(40f, -684f), new Vector2(1020f, 44f), 21f, UITheme.Ink);
            status.alignment = TextAlignmentOptions.Center;
            root.SetActive(false);
        }

        /// <summary>
        /// Left-aligned text anchored at the panel's top-left, with y growing downward as negative
        /// values.
        /// </summary>
        TextMeshProUGUI Label(string name, Vector2 pos, Vector2 size, float fontSize, Color color)
        {
            var t = UIFactory.Text(root.transform, name, "", fontSize, color, TextAlignmentOptions.Left);
            UIFactory.Place(t.rectTransform, Vector2.up, Vector2.up, pos, size);
            return t;
        }

        public void Open(StashInteractable s)
        {
            // Needs a player bag; without one, the panel stays as it was.
            if (s == null || PlayerController.Instance == null || PlayerController.Instance.Inventory == null) return;
            if (!hooked) { StashSystem.OnChanged += MarkDirty; hooked = true; }
            title.text = s.npcName;
            greeting.text = "<i>" + s.Greeting + "</i>";
            status.text = "";
            Refresh();
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            if (!IsOpen) return;
            // Unsubscribes on close, so a hidden panel gets no change events; the next Open
            // subscribes again.
            Detach();
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>Drops the StashSystem.OnChanged subscription (on close and on HUD teardown).</summary>
        public void Detach()
        {
            if (hooked) StashSystem.OnChanged -= MarkDirty;
            hooked = false;
        }

        void MarkDirty() { dirty = true; }

        public void Update(float dt)
        {
            if (IsOpen && dirty) Refresh();
        }

        /// <summary>Rebuilds both lists and their slot counts.</summary>
        void Refresh()
        {
            // Cleared even when the player is missing, so Update does not retry every frame.
            dirty = false;
            var pc = PlayerController.Instance;
            if (pc == null || pc.Inventory == null) return;
            var bag = pc.Inventory;
            stashHead.text = string.Format("Depo: {0}/{1} · {2} boş", StashSystem.Items.Count, StashSystem.Capacity, StashSystem.FreeSlots);
            bagHead.text = string.Format("Çanta: {0}/{1} · {2} boş", bag.items.Count, bag.capacity, bag.FreeSlots);
            // Stash rows withdraw on click and bag rows deposit; each list has its own empty-list
            // text.
            Fill(stashList, "Stash_", StashSystem.Items, Withdraw, "Depo boş.");
            Fill(bagList, "Bag_", bag.items, Deposit, "Çanta boş.");
        }

        void Fill(RectTransform content, string prefix, System.Collections.Generic.List<ItemInstance> items, System.Action<ItemInstance> onClick, string empty)
        {
            // Walks backwards and hides each old row at once, since Object.Destroy takes effect
            // only at the end of the frame.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var old = content.GetChild(i).gameObject;
                old.SetActive(false);
                Object.Destroy(old);
            }
            float y = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Null slots are skipped, but the row name keeps the list index.
                if (it == null) continue;
                string label = "<color=" + RarityColors.Hex(it.rarity) + ">" + it.Name + "</color>" + (it.quantity > 1 ? " ×" + it.quantity : "");
                // The lambda captures this iteration's item, so each row acts on its own item
                // object.
                var b = UIFactory.StyledButton(content, prefix + i, label, Vector2.up, Vector2.up, new Vector2(0f, -y), new Vector2(476f, 48f),
                    () => onClick(it), UIFactory.ButtonStyle.Normal, 19f);
                b.GetComponentInChildren<TextMeshProUGUI>(true).alignment = TextAlignmentOptions.Left;
                // Rows are 48 tall with a 6 gap, so three items give a content height of 162.
                y += 54f;
            }
            // With no rows, the placeholder text gives the list a height of 40.
            if (y == 0f)
            {
                var t = UIFactory.Text(content, "Empty", empty, 20f, UITheme.InkDim, TextAlignmentOptions.Left);
                UIFactory.Place(t.rectTransform, Vector2.up, Vector2.up, new Vector2(8f, 0f), new Vector2(460f, 40f));
                y = 40f;
            }
            content.sizeDelta = new Vector2(0f, y);
        }

        void Deposit(ItemInstance it)
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            // Quantity before the move. A failure with a smaller quantity means part of the stack
            // went in before space ran out; for example, 20 falling to 12 means 8 were stored.
            int before = it.quantity;
            // Failure messages are chosen in this order: partial move, full stash, otherwise the
            // item is refused.
            if (StashSystem.Deposit(pc, it)) Say("Depoya kondu: " + it.Name, true);
            else Say(it.quantity < before ? "Depo doldu: " + it.Name + " kısmen kondu" : StashSystem.IsFull ? "Depo dolu!" : "Bu eşya depoya konamaz", false);
            Refresh();
        }

        void Withdraw(ItemInstance it)
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            int before = it.quantity;
            // A withdraw failure is reported either as a partial move or as a full bag.
            if (StashSystem.Withdraw(pc, it)) Say("Çantaya alındı: " + it.Name, true);
            else Say(it.quantity < before ? "Çanta doldu: " + it.Name + " kısmen alındı" : "Çanta dolu!", false);
            Refresh();
        }

        void DepositMaterials()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            // n counts the stacks moved; at zero the message blames a full stash or a bag with no
            // material.
            int n = StashSystem.DepositMaterials(pc);
            if (n > 0) Say(n + " malzeme yığını depoya kondu", true);
            else Say(StashSystem.IsFull ? "Depo dolu!" : "Çantada depoya konacak malzeme yok", false);
            // Refreshed directly, so the result shows at once without waiting for Update.
            Refresh();
        }

        /// <summary>
        /// The status line has no timer; it stays until the next action or the next Open clears it.
        /// </summary>
        void Say(string msg, bool ok)
        {
            status.color = ok ? UITheme.Positive : UITheme.Negative;
            status.text = msg;
        }
    }
}
