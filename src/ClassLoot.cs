/*
 * Swaps dropped or sold items for ones the player's class can use and, when asked, for ones at or
 * below the player's level. Adapt keeps weapons of the class's preferred kinds and swaps shields
 * for armour for classes other than "warrior". WearableVariant first adapts the item, then looks
 * for the best item of the same kind that the player can equip. Both search the game database
 * through Closest and fall back to the item they were given when nothing matches.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Class-aware loot and rewards. A mage should not farm warrior swords; a boss that drops
    /// nothing but plate is not really a boss. Stats follow the gear, so class identity has to.
    /// </summary>
    public static class ClassLoot
    {
        private static readonly WeaponClass[] Warrior = {
            WeaponClass.OneHanded, WeaponClass.TwoHanded, WeaponClass.Dagger, WeaponClass.Spear,
        };
        private static readonly WeaponClass[] Mage = { WeaponClass.Staff };
        private static readonly WeaponClass[] Ranger = { WeaponClass.Bow };

        public static WeaponClass[] PreferredWeapons(ClassDefinition cls)
        {
            // A missing class, or any id that is not "mage" or "ranger", gets the warrior weapon
            // kinds.
            if (cls == null) return Warrior;
            switch (cls.id)
            {
                case "mage": return Mage;
                case "ranger": return Ranger;
                default: return Warrior;
            }
        }

        public static ClassDefinition PlayerClass()
        {
            PlayerController p = PlayerController.Instance;
            // Returns null when there is no player or no stats, and Adapt then leaves the item
            // unchanged.
            return p != null && p.Stats != null ? p.Stats.classDef : null;
        }

        public static ItemDefinition Adapt(ItemDefinition def)
        {
            return Adapt(def, PlayerClass());
        }

        /// <summary>Same-level item of a class the player can use; itself when none exists.</summary>
        public static ItemDefinition Adapt(ItemDefinition def, ClassDefinition cls)
        {
            GameDatabase db = GameDatabase.Instance;
            if (def == null || cls == null || db == null) return def;

            WeaponClass[] preferred = PreferredWeapons(cls);
            if (def.type == ItemType.Weapon)
            {
                if (System.Array.IndexOf(preferred, def.weaponClass) >= 0) return def;
                // The replacement is chosen among preferred weapons near the original's level
                // requirement, so the swap keeps the same tier.
                return Closest(db, def.levelReq, (i) => i.type == ItemType.Weapon
                    && System.Array.IndexOf(preferred, i.weaponClass) >= 0) ?? def;
            }
            if (def.type == ItemType.Shield && cls.id != "warrior")
            {
                // Shields are replaced with any equippable armour near the same level; warriors
                // keep them.
                return Closest(db, def.levelReq, (i) => i.type == ItemType.Armor && i.IsEquippable) ?? def;
            }
            return def;
        }

        /// <summary>
        /// Adapts a drop/shop roll and, when it is above the player's level, swaps it for the strongest
        /// piece of the same kind (a class weapon, or gear for the same slot) that the player can already use.
        /// </summary>
        public static ItemDefinition WearableVariant(ItemDefinition def, int playerLevel, ClassDefinition cls)
        {
            GameDatabase db = GameDatabase.Instance;
            if (def == null || db == null) return def;
            def = Adapt(def, cls);
            // An item the player already meets the level for is returned after adapting, without a
            // search.
            if (def.levelReq <= playerLevel) return def;
            WeaponClass[] preferred = PreferredWeapons(cls);
            System.Predicate<ItemDefinition> ok;
            if (def.type == ItemType.Weapon)
            {
                ok = (i) => i.type == ItemType.Weapon && System.Array.IndexOf(preferred, i.weaponClass) >= 0;
            }
            else
            {
                EquipSlot slot = def.slot;
                ok = (i) => i.IsEquippable && i.slot == slot && i.type != ItemType.Weapon;
            }
            // Searches at the player's level instead of the item's. For example, a level-9 sword
            // for a level-5 player becomes a random preferred weapon with the highest requirement
            // that is 5 or less.
            return Closest(db, playerLevel, ok) ?? def;
        }

        /// <summary>
        /// A random item among those with the highest level requirement at or below <paramref name="maxLevel"/>
        /// that pass the filter; otherwise the lowest-level match above it.
        /// </summary>
        private static ItemDefinition Closest(GameDatabase db, int maxLevel, System.Predicate<ItemDefinition> ok)
        {
            System.Collections.Generic.List<ItemDefinition> best = new System.Collections.Generic.List<ItemDefinition>();
            int level = int.MinValue;
            ItemDefinition above = null;
            foreach (ItemDefinition i in db.items)
            {
                if (i == null || !ok(i)) continue;
                // Items above the cap are only remembered as a fallback, keeping the one with the
                // lowest requirement.
                if (i.levelReq > maxLevel)
                {
                    if (above == null || i.levelReq < above.levelReq) above = i;
                    continue;
                }
                // A higher level resets the candidates, so best only ever holds items at the top
                // level found so far.
                if (i.levelReq > level) { level = i.levelReq; best.Clear(); }
                if (i.levelReq == level) best.Add(i);
            }
            // Random.Range with ints excludes the upper bound, so the choice is uniform over the
            // candidates. For example, with a cap of 10 and matches at levels 4, 8, 8 and 12, it
            // picks one of the two 8s. With no matches at all it returns null.
            return best.Count > 0 ? best[Random.Range(0, best.Count)] : above;
        }
    }
}
