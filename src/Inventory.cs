/*
 * Holds the player's bag as a list of item instances, limited to capacity slots, plus a gold
 * balance. OnChanged is raised after changes so listeners can refresh. Stackable items merge into
 * existing stacks on add, and removal by definition id drains stacks from the end of the list
 * first. Slots are counted as items.Count, so one stack of any size takes one slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public class Inventory : MonoBehaviour
    {
        /// <summary>
        /// Counts stacks, not individual items. IsFull, FreeSlots and CanFit all compare it with
        /// items.Count.
        /// </summary>
        public int capacity = 36;
        public List<ItemInstance> items = new List<ItemInstance>();
        public int gold;
        /// <summary>
        /// Direct edits to items, quantities or gold do not raise this; NotifyChanged raises it by
        /// hand.
        /// </summary>
        public event System.Action OnChanged;

        public bool IsFull => items.Count >= capacity;

        /// <summary>Number of free slots left in the bag.</summary>
        public int FreeSlots => Mathf.Max(0, capacity - items.Count);

        /// <summary>Adds an item; stackables merge into existing stacks first.</summary>
        public bool TryAdd(ItemInstance it)
        {
            // A partial merge changes both the existing stack and it.quantity, so the call can
            // return false with only the leftover still on it. For example, adding 7 potions (max
            // 10) when one stack holds 8 moves 2 across and leaves 5. It then returns false,
            // without raising OnChanged, if no slot is free.
            if (it == null || it.Def == null) return false;
            if (it.Def.stackable)
            {
                foreach (var s in items)
                {
                    if (s != null && s.defId == it.defId && s.quantity < it.Def.maxStack)
                    {
                        int space = Mathf.Min(it.Def.maxStack - s.quantity, it.quantity);
                        s.quantity += space;
                        it.quantity -= space;
                        if (it.quantity <= 0) { OnChanged?.Invoke(); return true; }
                    }
                }
            }
            if (IsFull) return false;
            // Gives the instance a uid before it enters the bag; WasJustRemoved compares against
            // that uid.
            it.EnsureUid();
            items.Add(it);
            OnChanged?.Invoke();
            return true;
        }

        /// <summary>True when this many NEW single-item slots could be added (used by bulk pickups).</summary>
        public bool CanFit(int newStacks) { return items.Count + newStacks <= capacity; }

        /// <summary>How many copies of <paramref name="it"/>'s item the bag could still take
        /// (room left in existing partial stacks plus free slots).</summary>
        public int RoomFor(ItemInstance it)
        {
            if (it == null || it.Def == null) return 0;
            // A non-stackable counts as at most one, however many slots are free. A stackable
            // counts max per free slot plus the gap in each partial stack; for example, max 10,
            // two free slots and a stack of 7 give 23.
            if (!it.Def.stackable) return IsFull ? 0 : 1;
            int max = Mathf.Max(1, it.Def.maxStack);
            int room = FreeSlots * max;
            foreach (var s in items)
                if (s != null && s.defId == it.defId && s.quantity < max)
                    room += max - s.quantity;
            return room;
        }

        /// <summary>True when removing qty of this def would empty a whole stack (frees one fixed bag slot).</summary>
        public bool RemoveFreesSlot(string defId, int qty)
        {
            // Looks only at the last stack of this def, the one Remove(string) drains first.
            // Returns true when qty covers that stack, e.g. a last stack of 3 and qty 3.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var it = items[i];
                if (it != null && it.defId == defId) return it.quantity <= qty;
            }
            return false;
        }

        public void Remove(ItemInstance it, int qty = 1)
        {
            if (it == null) return;
            // The whole instance is removed for non-stackables or when qty reaches the stack size.
            // The uid and time are recorded even if the instance was not in the list.
            if (it.Def != null && it.Def.stackable && it.quantity > qty) it.quantity -= qty;
            else items.Remove(it);
            lastRemovedUid = it.uid; lastRemovedTime = Time.unscaledTime;
            OnChanged?.Invoke();
        }

        /// <summary>True if this exact instance was removed within the last second.</summary>
        public bool WasJustRemoved(ItemInstance it)
        {
            // Only the latest removal is remembered. The window uses unscaled time, so it still
            // runs while timeScale is 0.
            return it != null && it.uid != null && it.uid == lastRemovedUid && Time.unscaledTime - lastRemovedTime < 1f;
        }

        string lastRemovedUid;
        /// <summary>
        /// Starts well in the past so nothing counts as just removed before the first removal.
        /// </summary>
        float lastRemovedTime = -10f;

        public int Count(string defId)
        {
            int n = 0;
            foreach (var it in items) if (it != null && it.defId == defId) n += it.quantity;
            return n;
        }

        /// <summary>Removes up to <paramref name="qty"/> items by definition id; true if fully satisfied.</summary>
        public bool Remove(string defId, int qty = 1)
        {
            // Zero or negative qty counts as already satisfied. Scanning backwards keeps indices
            // valid while RemoveAt shrinks the list. If fewer than qty exist, everything found is
            // still removed and false is returned.
            if (qty <= 0) return true;
            int need = qty;
            for (int i = items.Count - 1; i >= 0 && need > 0; i--)
            {
                var it = items[i];
                if (it == null || it.defId != defId) continue;
                if (it.quantity > need) { it.quantity -= need; need = 0; }
                else { need -= it.quantity; items.RemoveAt(i); }
            }
            OnChanged?.Invoke();
            return need == 0;
        }

        public void AddGold(int amount)
        {
            // Clamped at zero, so a charge larger than the balance empties it instead of going
            // negative.
            gold = Mathf.Max(0, gold + amount);
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Returns the first consumable in bag order that the predicate accepts, or null.
        /// </summary>
        public ItemInstance FindConsumable(System.Func<ItemDefinition, bool> pred)
        {
            foreach (var it in items)
                if (it != null && it.Def != null && it.Def.type == ItemType.Consumable && pred(it.Def))
                    return it;
            return null;
        }

        public void NotifyChanged() => OnChanged?.Invoke();
    }
}
