/*
 * The blacksmith's screen. The list on the left holds the worn gear, the bag's gear and the bag's
 * gems; picking a piece of gear shows its tooltip lines with the next upgrade's cost, chance and
 * gain, its sockets and what salvaging it gives, and picking a gem chooses the gem the socket and
 * combine buttons use. Every button calls the matching BlacksmithInteractable operation, which
 * checks, takes the gold and materials, changes the item, reapplies worn gear, plays the sound
 * and saves; the panel only shows the returned message or error and redraws. The forge button
 * closes the panel and opens the smith's crafting dialogue, whose "Ocağa Dön" reopens it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>The blacksmith's screen: upgrade, sockets and gems, combine, salvage and the way to crafting.</summary>
    public class UpgradePanel
    {
        readonly HUD hud;
        readonly GameObject root;
        readonly TextMeshProUGUI title, greeting, detail, status;
        readonly RectTransform content;
        readonly Button upgrade, addSocket, salvage, socket, unsocket, combine;
        /// <summary>
        /// One remove button and one replace button exist for each socket index, up to
        /// BlacksmithInteractable.MaxSockets. ShowDetail shows only as many pairs as the picked
        /// item has socketed gems.
        /// </summary>
        readonly Button[] removeGem = new Button[BlacksmithInteractable.MaxSockets], replaceGem = new Button[BlacksmithInteractable.MaxSockets];
        /// <summary>
        /// This is the panel's selection state. Open sets smith and clears item and gemId. The list
        /// rows set item and gemId. Refresh unpicks item or gemId once the item or gem is gone.
        /// </summary>
        BlacksmithInteractable smith;
        ItemInstance item;
        /// <summary>
        /// gemId holds a gem's defId, not an item instance, so it stays valid for as long as the
        /// bag holds at least one gem with that id.
        /// </summary>
        string gemId;

        public bool IsOpen => root.activeSelf;

        public UpgradePanel(RectTransform panelRoot, HUD hud)
        {
            this.hud = hud;
            var c = new Vector2(0.5f, 0.5f);
            // The panel is a fixed 1100 by 760 box centred on panelRoot. Every other element is
            // placed from its top-left corner, with y growing more negative going down.
            root = UIFactory.Panel(panelRoot, "UpgradePanel", c, c, Vector2.zero, new Vector2(1100f, 760f)).gameObject;
            title = UIFactory.Header(root.transform, "DEMİRCİ", Close);
            greeting = UIFactory.Text(root.transform, "Greeting", "", 19f, UITheme.InkDim, TextAlignmentOptions.Left);
            UIFactory.Place(greeting.rectTransform, Vector2.up, Vector2.up, new Vector2(40f, -84f), new Vector2(1020f, 32f));
            UIFactory.ScrollList(root.transform, "List", Vector2.up, Vector2.up, new Vector2(40f, -124f), new Vector2(460f, 470f), out content);
            // The crafting button sits under the 470-high list: the list starts at -124 and ends
            // at -594, and the button starts at -606.
            Btn("Craft", "Zanaat Ocağı", 40f, -606f, 460f, OpenCrafting);
            var box = UIFactory.SubPanel(root.transform, "Detail", Vector2.up, Vector2.up, new Vector2(520f, -124f), new Vector2(540f, 356f));
            detail = UIFactory.Text(box.transform, "Text", "", 18f, UITheme.Ink, TextAlignmentOptions.TopLeft);
            UIFactory.Stretch(detail.rectTransform, 16f, 12f, 16f, 12f);
            upgrade = Btn("Upgrade", "Yükselt", 520f, -492f, 172f, () => Run("upgrade"));
            addSocket = Btn("AddSocket", "Yuva Aç", 704f, -492f, 172f, () => Run("socket+"));
            salvage = Btn("Salvage", "Parçala", 888f, -492f, 172f, () => Run("salvage"));
            socket = Btn("SocketGem", "Mücevher Tak", 520f, -552f, 172f, () => Run("gem"));
            unsocket = Btn("Unsocket", "Tümünü Çıkar", 704f, -552f, 172f, () => Run("unsocket"));
            combine = Btn("Combine", "Birleştir", 888f, -552f, 172f, () => Run("combine"));
            // The loop copies i into idx so that each lambda keeps its own index. A C# for
            // variable is shared across iterations, so capturing i directly would make every
            // button use its final value.
            for (int i = 0; i < removeGem.Length; i++)
            {
                int idx = i;
                // Each pair of buttons takes 276 units of width. For index 1, the remove button
                // sits at x 796 and the replace button at x 934, each 126 wide.
                removeGem[i] = Btn("RemoveGem_" + i, (i + 1) + ". Taşı Çıkar", 520f + i * 276f, -612f, 126f, () => Run("remove", idx));
                replaceGem[i] = Btn("ReplaceGem_" + i, (i + 1) + ". Taşı Değiştir", 658f + i * 276f, -612f, 126f, () => Run("replace", idx));
            }
            status = UIFactory.Text(root.transform, "Status", "", 21f, UITheme.Ink, TextAlignmentOptions.Center);
            UIFactory.Place(status.rectTransform, Vector2.up, Vector2.up, new Vector2(40f, -672f), new Vector2(1020f, 70f));
            // The panel is built hidden. Only Open shows it.
            root.SetActive(false);
        }

        /// <summary>
        /// Btn places buttons on root, anchored top-left. Every one is 52 high and uses the Normal
        /// style at font size 21.
        /// </summary>
        Button Btn(string name, string label, float x, float y, float w, System.Action onClick)
            => UIFactory.StyledButton(root.transform, name, label, Vector2.up, Vector2.up, new Vector2(x, y), new Vector2(w, 52f), onClick, UIFactory.ButtonStyle.Normal, 21f);

        public void Open(BlacksmithInteractable s)
        {
            // Without a smith or a player the call returns at once, so the panel neither opens nor
            // changes.
            if (s == null || PlayerController.Instance == null) return;
            smith = s;
            title.text = s.npcName;
            greeting.text = "<i>" + s.Greeting + "</i>";
            status.text = "";
            // Clearing item and gemId keeps a pick or a message from an earlier visit from
            // carrying over to this smith.
            item = null; gemId = null;
            Refresh();
            // SetAsLastSibling draws the panel above its sibling panels. The HUD is told of the
            // change only after the panel is active, so it sees the new state.
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            hud.OnPanelStateChanged();
        }

        public void Close()
        {
            // Returning early when the panel is already closed keeps the HUD from being notified
            // for a change that did not happen.
            if (!IsOpen) return;
            root.SetActive(false);
            hud.OnPanelStateChanged();
        }

        /// <summary>Nothing runs on its own here: the panel redraws after each of its own operations.</summary>
        public void Update(float dt) { }

        /// <summary>
        /// An item counts as worn only when it is the equipment's item for the item's own slot. A
        /// null item, a null Def or null equipment gives false.
        /// </summary>
        bool Worn(PlayerController pc, ItemInstance it)
            => it != null && it.Def != null && pc.Equipment != null && pc.Equipment.Get(it.Def.slot) == it;

        /// <summary>Rebuilds the list and the details; a picked item or gem that is gone is unpicked.</summary>
        void Refresh()
        {
            var pc = PlayerController.Instance;
            if (pc == null || pc.Inventory == null || smith == null) return;
            var bag = pc.Inventory;
            // After salvage the item is in neither the bag nor a slot, so it is unpicked. An item
            // moved between the bag and a slot stays picked.
            if (item != null && !bag.items.Contains(item) && !Worn(pc, item)) item = null;
            // Socketing or combining the last gem of an id drops its count to zero, and that
            // unpicks the gem.
            if (gemId != null && bag.Count(gemId) <= 0) gemId = null;
            // The loop runs from the last child down. Each old row is deactivated before Destroy
            // because Unity destroys objects only at the end of the frame, and the old rows would
            // otherwise still show beside the new ones.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var old = content.GetChild(i).gameObject;
                old.SetActive(false);
                Object.Destroy(old);
            }
            // y is the running depth inside content: each heading adds 36 and each row adds 54.
            float y = 0f;
            Heading("Kuşanılanlar", ref y);
            if (pc.Equipment != null)
                foreach (var slot in Equipment.Slots)
                {
                    var it = pc.Equipment.Get(slot);
                    // Rows for worn gear add the slot name. Clicking a row picks that
                    // ItemInstance.
                    if (it != null) Row("Worn_" + slot, Label(it) + "  <color=#908878>" + RarityColors.SlotTR(slot) + "</color>", it == item, () => Pick(it), ref y);
                }
            Heading("Çanta", ref y);
            for (int i = 0; i < bag.items.Count; i++)
            {
                var it = bag.items[i];
                // Bag rows are named by their bag index, so two items with the same name still get
                // distinct objects. Only equippable items are listed.
                if (it != null && it.IsEquippable) Row("Bag_" + i, Label(it), it == item, () => Pick(it), ref y);
            }
            Heading("Mücevherler", ref y);
            foreach (var g in BlacksmithInteractable.GemChoices(pc))
            {
                string id = g.defId;
                // Picking a gem leaves the picked item as it is. A later Refresh keeps the pick
                // only while the bag still holds that gem id.
                Row("Gem_" + id, Label(g) + " ×" + bag.Count(id), id == gemId, () => { gemId = id; status.text = ""; Refresh(); }, ref y);
            }
            // The content height becomes the summed y so the scroll list can reach every row. For
            // example, 3 headings, 2 worn items, 1 bag item and 1 gem give 108 + 216 = 324.
            content.sizeDelta = new Vector2(0f, y);
            ShowDetail(pc);
        }

        static string Label(ItemInstance it) => "<color=" + RarityColors.Hex(it.rarity) + ">" + it.Name + "</color>";

        void Pick(ItemInstance it) { item = it; status.text = ""; Refresh(); }

        void Heading(string text, ref float y)
        {
            var t = UIFactory.Text(content, "Heading", text, 21f, UITheme.Gold, TextAlignmentOptions.Left, bold: true);
            UIFactory.Place(t.rectTransform, Vector2.up, Vector2.up, new Vector2(8f, -y), new Vector2(420f, 34f));
            y += 36f;
        }

        void Row(string name, string label, bool picked, System.Action onClick, ref float y)
        {
            var b = UIFactory.StyledButton(content, name, label, Vector2.up, Vector2.up, new Vector2(0f, -y), new Vector2(436f, 48f), onClick,
                picked ? UIFactory.ButtonStyle.Primary : UIFactory.ButtonStyle.Normal, 19f);
            b.GetComponentInChildren<TextMeshProUGUI>(true).alignment = TextAlignmentOptions.Left;
            y += 54f;
        }

        /// <summary>The picked item's tooltip with upgrade, socket and salvage figures, and the picked gem's combine cost.</summary>
        void ShowDetail(PlayerController pc)
        {
            var sb = new System.Text.StringBuilder();
            // gems is computed once. It drives both the socket text below and how many remove and
            // replace pairs are shown.
            int gems = item != null && item.socketedGems != null ? item.socketedGems.Count : 0;
            if (item == null) sb.Append("Soldan bir eşya seç: yükselt, yuva aç, mücevher tak ya da parçala.\n");
            else
            {
                bool worn = Worn(pc, item);
                sb.Append("<b>").Append(Label(item)).Append("</b>").Append(worn ? "  <color=#908878>(kuşanılmış)</color>" : "").Append('\n');
                foreach (var line in item.DescribeLines()) sb.Append(line).Append('\n');
                // At MaxUpgrades only the cap line shows. Otherwise the line shows the step from
                // the current level to one higher, for example +3 → +4, with its cost, chance and
                // gain.
                if (item.upgrades >= UpgradeSystem.MaxUpgrades) sb.Append("\n<color=#E5C878>En yüksek seviyede (+9).</color>\n");
                else
                    sb.Append("\n<b>Yükseltme +").Append(item.upgrades).Append(" → +").Append(item.upgrades + 1).Append(":</b> ")
                      .Append(UpgradeSystem.CostText(item)).Append(" · ").Append(UpgradeSystem.ChanceText(item)).Append('\n')
                      .Append(UpgradeSystem.NextStepText(item)).Append('\n');
                sb.Append("<b>Yuvalar:</b> ").Append(item.sockets).Append('/').Append(BlacksmithInteractable.MaxSocketsFor(item));
                // The new-socket price appears only when CanAddSocket allows another socket.
                if (BlacksmithInteractable.CanAddSocket(item)) sb.Append(" · yeni yuva ").Append(BlacksmithInteractable.AddSocketCost(item).ToString("N0", UIText.TR)).Append(" altın");
                if (gems > 0) sb.Append(" · taş çıkarma ").Append(BlacksmithInteractable.RemoveGemCost(item).ToString("N0", UIText.TR)).Append(" altın (tümü ")
                    .Append(BlacksmithInteractable.UnsocketCostFor(item).ToString("N0", UIText.TR)).Append(')');
                // A worn item shows a prompt to take it off instead of a salvage preview.
                sb.Append("\n<b>Parçala:</b> ").Append(worn ? "önce çıkar" : SalvageSystem.PreviewText(item)).Append('\n');
            }
            if (gemId != null)
            {
                var g = GemSystem.Get(gemId);
                // The ?? keeps a null next-tier id from reaching Get. The combine figure is added
                // only when a next-tier gem is found.
                var next = GemSystem.Get(GemSystem.NextTierId(gemId) ?? "");
                sb.Append("\n<b>Seçili mücevher:</b> ").Append(g != null ? g.name : gemId).Append(" ×").Append(pc.Inventory.Count(gemId));
                // The combine cost depends on the player's level, and level 1 is used when there
                // are no Stats.
                if (next != null) sb.Append(" · 3 → ").Append(next.name).Append(", ")
                    .Append(GemSystem.CombineCost(gemId, pc.Stats != null ? pc.Stats.level : 1).ToString("N0", UIText.TR)).Append(" altın");
            }
            sb.Append("\n<color=#E5C878>Altın: ").Append(pc.Inventory.gold.ToString("N0", UIText.TR)).Append("</color>");
            detail.text = sb.ToString();
            bool has = item != null;
            // The buttons check only that something is picked. Gold, materials and limits are
            // checked by the smith's operations, whose errors are shown in status.
            foreach (var b in new[] { upgrade, addSocket, salvage, unsocket }) UIFactory.SetButtonEnabled(b, has);
            UIFactory.SetButtonEnabled(socket, has && gemId != null);
            UIFactory.SetButtonEnabled(combine, gemId != null);
            for (int i = 0; i < removeGem.Length; i++)
            {
                removeGem[i].gameObject.SetActive(i < gems);
                replaceGem[i].gameObject.SetActive(i < gems);
                // Replacing a gem needs a picked gem, while removing one needs only the picked
                // item.
                UIFactory.SetButtonEnabled(replaceGem[i], gemId != null);
            }
        }

        /// <summary>Runs one smith operation on the picked item or gem and shows what it returned.</summary>
        void Run(string op, int idx = 0)
        {
            var pc = PlayerController.Instance;
            if (pc == null || smith == null) return;
            string msg = "";
            bool ok = false;
            switch (op)
            {
                case "upgrade":
                    // A missing pick returns before status or Refresh is touched, so the last
                    // message stays.
                    if (item == null) return;
                    var r = smith.Upgrade(pc, item, out msg);
                    // Only UpgradeResult.Success counts as ok. Any other result is shown in the
                    // negative colour with the smith's message.
                    ok = r == UpgradeSystem.UpgradeResult.Success;
                    break;
                // For adding a socket and for socketing, removing, replacing and unsocketing gems,
                // a success message is replaced by the panel's own text. Upgrade, combine and
                // salvage keep the smith's message.
                case "socket+": if (item == null) return; ok = smith.AddSocket(pc, item, out msg); if (ok) msg = "Yeni yuva açıldı: " + item.Name; break;
                case "gem": if (item == null || gemId == null) return; ok = smith.SocketGem(pc, item, gemId, out msg); if (ok) msg = "Mücevher takıldı: " + item.Name; break;
                case "remove": if (item == null) return; ok = smith.RemoveGem(pc, item, idx, out msg); if (ok) msg = "Mücevher çıkarıldı"; break;
                case "replace": if (item == null || gemId == null) return; ok = smith.ReplaceGem(pc, item, idx, gemId, out msg); if (ok) msg = "Mücevher değiştirildi"; break;
                case "unsocket": if (item == null) return; ok = smith.Unsocket(pc, item, out msg); if (ok) msg = "Bütün mücevherler çıkarıldı"; break;
                case "combine": if (gemId == null) return; ok = smith.CombineGems(pc, gemId, out msg); break;
                case "salvage": if (item == null) return; ok = smith.Salvage(pc, item, out msg); break;
            }
            status.color = ok ? UITheme.Positive : UITheme.Negative;
            status.text = msg;
            // Refresh runs after every completed operation, so consumed items and gems are
            // unpicked and the gold total is redrawn.
            Refresh();
        }

        /// <summary>Crafting is the smith's own dialogue; it needs this panel closed to open.</summary>
        void OpenCrafting()
        {
            var pc = PlayerController.Instance;
            var s = smith;
            if (pc == null || s == null) return;
            // Close runs before OpenCraftingMenu, so the HUD learns that this panel is closed
            // before the crafting dialogue opens.
            Close();
            s.OpenCraftingMenu(pc);
        }
    }
}
