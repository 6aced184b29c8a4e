/*
 * Keeps one shared, static storage chest list outside the bag. Deposit moves a bag item into it,
 * first topping up existing stacks of the same definition before taking a free slot. Withdraw
 * hands an item back through the inventory's TryAdd, and Store places an item directly without
 * touching the bag. Every change raises OnChanged and requests a save. Load replaces the list
 * wholesale from saved data, and Sort reorders it in place by a grouped rule.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Oyuncu deposu (kasa). Eşya kasadayken çantada sayılmaz. Kapasite sabit.</summary>
    public static class StashSystem
    {
        /// <summary>
        /// Capacity counts list entries, not units, so a stack of 20 uses one slot.
        /// </summary>
        public static int Capacity = 48;
        /// <summary>
        /// Static and shared for the whole session. Load swaps in a new list, so code holding the
        /// old reference won't see later changes.
        /// </summary>
        public static List<ItemInstance> Items = new List<ItemInstance>();
        /// <summary>
        /// Raised after deposits, withdrawals, stores, sorts and loads so views can redraw.
        /// </summary>
        public static event Action OnChanged;

        public static bool IsFull => Items.Count >= Capacity;
        /// <summary>
        /// Clamped at zero for the case where Capacity is below the current entry count.
        /// </summary>
        public static int FreeSlots => Capacity > Items.Count ? Capacity - Items.Count : 0;

        public static bool Contains(ItemInstance it) => it != null && Items.Contains(it);

        public static bool CanDeposit(ItemInstance it)
        {
            if (it == null || it.Def == null) return false;
            // With a free slot anything fits. When full, only a stackable item with room in an
            // existing stack of its kind is accepted, even if just part of it fits.
            if (!IsFull) return true;
            return it.Def.stackable && RoomInStacks(it.defId, it.Def.maxStack) > 0;
        }

        /// <summary>Kasadaki aynı tür yığınlarda doldurulabilecek miktar.</summary>
        private static int RoomInStacks(string defId, int maxStack)
        {
            int room = 0;
            foreach (var x in Items)
                if (x != null && x.defId == defId && x.quantity < maxStack) room += maxStack - x.quantity;
            return room;
        }

        /// <summary>Eşyayı doğrudan kasaya koy. Dönüş: konuldu mu (kasa doluysa false).</summary>
        public static bool Store(ItemInstance it)
        {
            // Unlike Deposit, this neither merges stacks nor takes the item out of the bag, and a
            // full chest rejects even stackable items.
            if (it == null || it.Def == null || IsFull) return false;
            it.EnsureUid();
            Items.Add(it);
            OnChanged?.Invoke();
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
            return true;
        }

        public static bool Deposit(PlayerController pc, ItemInstance it)
        {
            if (pc == null || it == null || pc.Inventory == null || it.Def == null) return false;
            if (!pc.Inventory.items.Contains(it)) return false;
            // Example: maxStack 20, the chest holds a stack of 15, and the player deposits 12.
            // Five go into that stack and 7 remain. If a slot is free, the same object then moves
            // in holding 7.
            if (it.Def.stackable)
            {
                int max = it.Def.maxStack;
                bool merged = false;
                foreach (var x in Items)
                {
                    if (it.quantity <= 0) break;
                    if (x == null || x.defId != it.defId || x.quantity >= max) continue;
                    int room = Math.Min(max - x.quantity, it.quantity);
                    x.quantity += room;
                    it.quantity -= room;
                    merged = true;
                }
                if (it.quantity <= 0)
                {
                    // Fully merged: the emptied bag entry is dropped and never added to the chest.
                    pc.Inventory.items.Remove(it);
                    Changed(pc);
                    return true;
                }
                // Full after a partial merge: the bag keeps the leftover, and the change is still
                // announced so the reduced quantity shows, but the call reports false.
                if (IsFull) { if (merged) Changed(pc); return false; }
            }
            else if (IsFull) return false;
            pc.Inventory.items.Remove(it);
            it.EnsureUid();
            Items.Add(it);
            Changed(pc);
            return true;
        }

        public static bool Withdraw(PlayerController pc, ItemInstance it)
        {
            // The starting quantity is noted so a failed TryAdd that lowered it can be detected as
            // a partial move.
            if (pc == null || it == null || pc.Inventory == null || !Items.Contains(it)) return false;
            int qty = it.quantity;
            if (!pc.Inventory.TryAdd(it))
            {
                if (it.quantity < qty) Changed(pc); // kısmen istiflendi
                return false;
            }
            // Removed only after a full add succeeds, so a partial move leaves the rest in the
            // chest.
            Items.Remove(it);
            Changed(pc);
            return true;
        }

        /// <summary>Çantadaki tüm malzemeleri kasaya taşır. Dönüş: tamamen taşınan yığın sayısı.</summary>
        public static int DepositMaterials(PlayerController pc)
        {
            if (pc == null || pc.Inventory == null) return 0;
            // Copied first because Deposit removes from inventory.items during the loop. Partial
            // merges that leave a remainder in the bag don't count toward n.
            var mats = new List<ItemInstance>();
            foreach (var x in pc.Inventory.items)
                if (x != null && x.Def != null && x.Def.type == ItemType.Material) mats.Add(x);
            int n = 0;
            foreach (var x in mats) if (Deposit(pc, x)) n++;
            return n;
        }

        /// <summary>Kasadaki eşyaları varsayılan sırayla sırala.</summary>
        public static void Sort() => Sort(DefaultOrder);

        /// <summary>Kasadaki eşyaları verilen sırayla yerinde sırala (null = varsayılan sıra).</summary>
        public static void Sort(Comparison<ItemInstance> cmp)
        {
            // A null comparer falls back to the default order. List.Sort is not stable, so items
            // that compare equal may swap places.
            Items.Sort(cmp ?? DefaultOrder);
            OnChanged?.Invoke();
            // Ordering changes no contents, so the regular save request is used instead of the
            // immediate one.
            if (GameManager.Instance != null) GameManager.Instance.RequestSave();
        }
        /// <summary>Varsayılan sıra: tür grubu → nadirlik → yuva → eşya seviyesi → defId.</summary>
        private static readonly Comparison<ItemInstance> DefaultOrder = CompareDefault;
        private static int CompareDefault(ItemInstance a, ItemInstance b)
        {
            // Order: group ascending, rarity high to low, slot ascending, item level high to low,
            // then ordinal defId as a tiebreak. For example, two equal-rarity helmets put the
            // higher item level first.
            int ga = Group(a), gb = Group(b);
            if (ga != gb) return ga.CompareTo(gb);
            // Items in the same group compare equal when either one is null.
            if (a == null || b == null) return 0;
            int r = b.rarity.CompareTo(a.rarity);
            if (r != 0) return r;
            if (a.Def != null && b.Def != null && a.Def.slot != b.Def.slot) return a.Def.slot.CompareTo(b.Def.slot);
            int il = b.itemLevel.CompareTo(a.itemLevel);
            return il != 0 ? il : string.CompareOrdinal(a.defId, b.defId);
        }
        private static int Group(ItemInstance it)
        {
            ItemDefinition d = it != null ? it.Def : null;
            // Items without a definition get 9 so they sort after every known group.
            if (d == null) return 9;
            if (d.IsEquippable) return 0;
            if (d.IsGem) return 1;
            if (d.type == ItemType.Material) return 2;
            return 3;
        }

        private static void Changed(PlayerController pc)
        {
            // Assumes pc and its Inventory are non-null, which every caller checks. Bag and chest
            // views are both notified, and the immediate save keeps a move between them from being
            // lost.
            pc.Inventory.NotifyChanged();
            OnChanged?.Invoke();
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow(); // kasa kaybetmesin
        }

        public static void Load(List<ItemInstance> items)
        {
            // Copies the given list so later edits to the caller's list don't reach the chest;
            // null gives an empty chest. Load raises OnChanged but requests no save.
            Items = items != null ? new List<ItemInstance>(items) : new List<ItemInstance>();
            OnChanged?.Invoke();
        }
    }
}
