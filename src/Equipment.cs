/*
 * Keeps the character's worn items by slot and keeps CharacterStats, the inventory's item list and
 * CharacterVisuals in step with them. Every change follows the same path: move items between the
 * bag list and the slot dictionary, drop the old item's modifiers by its uid, and add the new
 * item's modifiers. It then rebuilds set bonuses with RecomputeSets, updates visuals and raises
 * OnSlotChanged. Equip and Unequip check bag space before changing anything, while ForceEquip
 * skips the checks and never touches the bag. Components are cached in Awake, and several methods
 * fetch them again when the cache is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Unity adds a CharacterStats whenever this component is added, which the GetComponent lookups
    /// for stats depend on.
    /// </summary>
    [RequireComponent(typeof(CharacterStats))]
    public class Equipment : MonoBehaviour
    {
        /// <summary>
        /// The eight slots in a fixed order; items only ever gets keys taken from an item
        /// definition's slot.
        /// </summary>
        public static readonly EquipSlot[] Slots = new EquipSlot[]
        {
            EquipSlot.MainHand, EquipSlot.OffHand, EquipSlot.Head, EquipSlot.Shoulders,
            EquipSlot.Chest, EquipSlot.Hands, EquipSlot.Legs, EquipSlot.Feet
        };

        /// <summary>
        /// One item per slot; a missing key means the slot is empty, and Get turns that into null.
        /// </summary>
        private readonly Dictionary<EquipSlot, ItemInstance> items = new Dictionary<EquipSlot, ItemInstance>();
        private CharacterStats stats;
        private Inventory inventory;
        private CharacterVisuals visuals;

        /// <summary>
        /// Raised after each slot change with the new item, or with null when the slot is emptied.
        /// </summary>
        public event Action<EquipSlot, ItemInstance> OnSlotChanged;

        public IReadOnlyDictionary<EquipSlot, ItemInstance> Items => items;

        /// <summary>
        /// Inventory is looked up on this object and may be missing; every use checks for null, so
        /// equipping also works without a bag.
        /// </summary>
        void Awake()
        {
            stats = GetComponent<CharacterStats>();
            inventory = GetComponent<Inventory>();
            visuals = GetComponentInChildren<CharacterVisuals>();
        }

        public ItemInstance Get(EquipSlot slot)
        {
            return items.TryGetValue(slot, out var it) ? it : null;
        }

        // Kaçı takılı?
        public int SetPieces(string setId)
        {
            // Counts worn items whose definition has this setId; null or empty ids give 0, so
            // items without a set never form one. Two worn pieces of the same set give 2.
            if (string.IsNullOrEmpty(setId)) return 0;
            int n = 0;
            foreach (var kv in items)
                if (kv.Value != null && kv.Value.Def != null && kv.Value.Def.setId == setId) n++;
            return n;
        }

        // Takılı kuşanıdan set bonuslarını yeniden hesapla.
        // Kaynağı "set:" ile başlayan değiştiricileri temizler, takılı parça
        // sayısının yettiği set bonuslarını yeniden ekler.
        private void RecomputeSets()
        {
            if (stats == null) stats = GetComponent<CharacterStats>();
            if (stats == null) return;

            // Dropping every set: modifier first removes bonuses for sets no longer worn and keeps
            // bonuses from stacking when this runs after each change.
            stats.RemoveModifiersWithPrefix("set:");

            // Takılı parçalardaki tüm setleri topla
            var setIds = new HashSet<string>();
            // A HashSet, so each set is evaluated once however many of its pieces are worn.
            foreach (var kv in items)
                if (kv.Value != null && kv.Value.Def != null && !string.IsNullOrEmpty(kv.Value.Def.setId))
                    setIds.Add(kv.Value.Def.setId);

            foreach (var sid in setIds)
            {
                var sdef = ItemSets.Get(sid);
                // A set id with no ItemSets entry gives no bonuses.
                if (sdef == null) continue;
                int n = SetPieces(sid);
                var mods = new List<StatModifier>();
                // A bonus applies once the worn count reaches its pieces threshold: with bonuses
                // at 2 and 4 pieces and 3 pieces worn, only the 2-piece bonus is added. It is
                // cloned with source set:+setId so the next recompute can strip it.
                foreach (var b in sdef.bonuses)
                    if (n >= b.pieces) mods.Add(b.mod.Clone("set:" + sid));
                if (mods.Count > 0) stats.AddModifiers(mods);
            }
        }

        /// <summary>
        /// Uses the same threshold rule as RecomputeSets but only counts the active bonuses instead
        /// of applying them; an unknown set gives 0.
        /// </summary>
        public int ActiveSetBonusCount(string setId)
        {
            var d = ItemSets.Get(setId);
            if (d == null) return 0;
            int n = SetPieces(setId);
            int count = 0;
            foreach (var b in d.bonuses) if (n >= b.pieces) count++;
            return count;
        }

        // Bu eşyayı bu oyuncu kuşanabilir mi?
        public bool CanEquip(ItemInstance it, out string error)
        {
            error = null;
            if (it == null || it.Def == null || !it.Def.IsEquippable)
            {
                error = "Kuşanılamaz";
                return false;
            }
            // Stats is fetched here too in case Awake has not run; the level check uses the
            // instance's RequiredLevel.
            if (stats == null) stats = GetComponent<CharacterStats>();
            if (stats.level < it.RequiredLevel)
            {
                error = $"Seviye {it.RequiredLevel} gerekli";
                return false;
            }
            // İki elli silah takılıyken sol el kuşanılamaz
            if (it.Def.slot == EquipSlot.OffHand)
            {
                // Only the off hand is blocked here; putting a two-handed weapon in the main hand
                // while an off hand is worn is allowed, and Equip moves the off hand to the bag.
                var mainHand = Get(EquipSlot.MainHand);
                if (mainHand != null && mainHand.Def.IsTwoHanded)
                {
                    error = "İki elli silahla kalkan kullanılamaz";
                    return false;
                }
            }
            return true;
        }

        // Çantadan slota kuşan. Başarısız olursa çantadan çıkmaz.
        public bool Equip(ItemInstance it, out string error)
        {
            if (!CanEquip(it, out error)) return false;

            // A uid is ensured before modifiers are added, because every removal in this class
            // goes through RemoveModifiersFromSource with the item's uid.
            it.EnsureUid();
            var slot = it.Def.slot;
            var currentInSlot = Get(slot);

            // İki elli → sol el boşalmalı
            ItemInstance currentOffHand = it.Def.IsTwoHanded ? Get(EquipSlot.OffHand) : null;

            // Takas için çantada yer gerekli olabilir
            if (inventory != null)
            {
                // Counts the items that will go back to the bag: the one in the target slot plus,
                // for a two-handed item, the off hand. Equipping a two-hander while a main hand
                // and a shield are worn needs 2.
                int needed = (currentInSlot != null ? 1 : 0) + (currentOffHand != null ? 1 : 0);
                int freeAfter = inventory.FreeSlots + (inventory.items.Contains(it) ? 1 : 0);
                if (needed > freeAfter)
                {
                    error = "Çanta dolu! Önce yer aç.";
                    return false;
                }
                // The new item leaves the bag list before any displaced items are added back to
                // it.
                inventory.items.Remove(it);
            }

            // İki elli takılırken sol eli boşalt
            if (currentOffHand != null)
            {
                // The off hand gets its own visual update and event, since the later Apply and
                // event only cover the new item's slot.
                items.Remove(EquipSlot.OffHand);
                stats.RemoveModifiersFromSource(currentOffHand.uid);
                if (inventory != null) inventory.items.Add(currentOffHand);
                if (visuals != null) visuals.Apply(EquipSlot.OffHand, null);
                OnSlotChanged?.Invoke(EquipSlot.OffHand, null);
            }

            // The replaced item gets no visual call or event of its own, because Apply and
            // OnSlotChanged for the same slot follow with the new item.
            if (currentInSlot != null)
            {
                stats.RemoveModifiersFromSource(currentInSlot.uid);
                if (inventory != null) inventory.items.Add(currentInSlot);
            }

            items[slot] = it;
            stats.AddModifiers(it.AllModifiers());
            // Set bonuses are rebuilt once, after both displaced items are gone and the new one is
            // in place.
            RecomputeSets();
            if (visuals != null) visuals.Apply(slot, it);
            OnSlotChanged?.Invoke(slot, it);
            // The bag list was edited directly, so listeners are told once at the end.
            if (inventory != null) inventory.NotifyChanged();
            return true;
        }

        // Slottaki eşyayı çıkar ve çantaya koy
        public bool Unequip(EquipSlot slot)
        {
            var it = Get(slot);
            if (it == null) return true;
            // An empty slot counts as success; a full bag refuses before any state changes, so the
            // item stays worn.
            if (inventory != null && inventory.IsFull) return false;

            items.Remove(slot);
            stats.RemoveModifiersFromSource(it.uid);
            // Set bonuses are recomputed after the slot is cleared, so the removed piece no longer
            // counts.
            RecomputeSets();
            if (inventory != null) inventory.items.Add(it);
            if (visuals != null) visuals.Apply(slot, null);
            OnSlotChanged?.Invoke(slot, null);
            if (inventory != null) inventory.NotifyChanged();
            return true;
        }

        // Kontrol yapmadan ve çantaya dokunmadan doğrudan kuşan
        public void ForceEquip(ItemInstance it)
        {
            // Skips the level, two-handed and bag-space checks. The item previously in the slot is
            // dropped from items without being put in the bag, and no inventory notification is
            // sent.
            if (it == null || it.Def == null) return;
            it.EnsureUid();
            var slot = it.Def.slot;
            var old = Get(slot);
            if (old != null) stats.RemoveModifiersFromSource(old.uid);
            items[slot] = it;
            stats.AddModifiers(it.AllModifiers());
            RecomputeSets();
            if (visuals != null) visuals.Apply(slot, it);
            OnSlotChanged?.Invoke(slot, it);
        }

        // Eşyanın değerleri/tanımı değişince istatistik+görseli yeniden uygula.
        // Eşya kuşanılı değilse no-op.
        public void Reapply(ItemInstance it)
        {
            if (it == null) return;
            // Hangi slottaysa onu bul
            if (stats == null) stats = GetComponent<CharacterStats>();
            if (visuals == null) visuals = GetComponentInChildren<CharacterVisuals>();
            // Matches by reference, so only the exact worn instance is reapplied, and the first
            // match ends the search.
            foreach (var kv in items)
            {
                if (kv.Value == it)
                {
                    if (stats != null)
                    {
                        // Removing and then re-adding replaces the old modifier values with the
                        // current ones, and set bonuses are rebuilt from the current definitions.
                        stats.RemoveModifiersFromSource(it.uid);
                        stats.AddModifiers(it.AllModifiers());
                        RecomputeSets();
                    }
                    if (visuals != null) visuals.Apply(kv.Key, it);
                    OnSlotChanged?.Invoke(kv.Key, it);
                    return;
                }
            }
        }

        // Spawn/respawn sonrası tüm slotları görsele yansıt
        public void RefreshVisuals()
        {
            if (visuals == null) visuals = GetComponentInChildren<CharacterVisuals>();
            if (visuals == null) return;
            // Defaults go first, so slots with no entry in items show the default look; each worn
            // slot then overrides its own part.
            visuals.ApplyDefaults();
            foreach (var kv in items) visuals.Apply(kv.Key, kv.Value);
        }
    }
}
