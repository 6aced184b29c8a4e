/*
 * Turns a killed enemy's LootTable into ground drops. Each roll may pass a drop chance, draws a
 * level-weighted definition from the table, passes it through ClassLoot.Adapt and builds an
 * instance with ItemGenerator; a gold pile, an occasional material and an early-level potion may
 * follow. Every item ends in Create, which adds a LootDrop to a new GameObject and calls its
 * Setup. Gold goes through SpawnGold, which first tries to merge into a nearby pile. Boss helpers
 * for gems and class items use the same SpawnItem path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// The loot engine. Weighted tables + scaled rolls → item instances.
    /// Tables hold the odds, this just rolls them.
    public static class LootManager
    {
        /// <summary>
        /// Definition id looked up in GameDatabase for the early potion backstop.
        /// </summary>
        const string HealthPotionId = "potion_health";

        /// <param name="level">Killed enemy's level (scales gold, rarity, stats).</param>
        public static void Spawn(LootTable table, Vector3 pos, int level, float luckMult = 1f, int extraRolls = 0)
        {
            // Defaults: no gold multiplier and a Common floor, so no roll is forced to drop.
            Spawn(table, pos, level, luckMult, extraRolls, 1f, Rarity.Common);
        }

        /// <param name="firstFloor">Rarity floor for the first roll; above Common that roll always drops and prefers gear.</param>
        public static void Spawn(LootTable table, Vector3 pos, int level, float luckMult, int extraRolls, float goldMult, Rarity firstFloor)
        {
            if (table == null) return;

            // Both luck factors are raised to at least 0.25 and their product is capped at 6, e.g.
            // table luck 2 × luckMult 4 = 8, which becomes 6.
            float luck = Mathf.Min(6f, Mathf.Max(0.25f, table.luck) * Mathf.Max(0.25f, luckMult));
            // Negative extraRolls add nothing rather than removing table rolls.
            int rolls = table.rolls + Mathf.Max(0, extraRolls);
            for (int i = 0; i < rolls; i++)
            {
                bool floored = i == 0 && firstFloor > Rarity.Common;
                // An unfloored roll drops with probability dropChance × 0.45, e.g. the table
                // default 0.45 gives about 20% per roll.
                if (!floored && Random.value > table.dropChance * 0.45f) continue;
                var rolled = table.Roll(level);
                // A floored first roll skips the drop chance and rerolls up to 6 more times while
                // it lands on non-equippable items; after that it keeps whatever it got.
                if (floored)
                    for (int tries = 0; tries < 6 && rolled != null && !rolled.IsEquippable; tries++)
                        rolled = table.Roll(level);
                var def = ClassLoot.Adapt(rolled);
                if (def == null) continue;
                var item = def.IsEquippable
                    ? ItemGenerator.CreateDrop(def, level, luck, floored ? firstFloor : Rarity.Common)
                    : ItemGenerator.Create(def, level, def.minRarity, 1f);
                if (item == null) continue;
                // Consumable drops are always a single unit, whatever ItemGenerator set.
                if (def.type == ItemType.Consumable) item.quantity = 1;
                SpawnItem(item, pos);
            }

            // Gold is rolled once per Spawn call, independent of how many item rolls passed.
            if (Random.value <= table.goldChance)
            {
                float goldFind = 1f;
                var player = PlayerController.Instance;
                // GoldFind is read as a percentage: 25 gives a multiplier of 1.25.
                if (player != null && player.Stats != null) goldFind += player.Stats.GoldFind / 100f;
                // With Balance.GoldPerKill returning 10, a random factor of 1.2, both scales at 1
                // and goldFind 1.25, this gives 10 × 1.2 × 1.25 = 15. The result is never below 1.
                var amount = Mathf.Max(1, Mathf.RoundToInt(
                    Balance.GoldPerKill(level) * Random.Range(0.6f, 1.4f) * Mathf.Max(0.1f, table.goldScale)
                    * Mathf.Max(0.1f, goldMult) * goldFind));
                SpawnGold(amount, pos);
            }

            if (table.materialChance > 0f && Random.value <= table.materialChance)
                SpawnMaterial("mat_iron", 1, pos);

            // The potion backstop runs on every Spawn, even when no item roll passed.
            MaybeSpawnEarlyPotion(pos, level);
        }

        /// Early-level potion backstop: monster deaths may also drop 1 HP potion
        /// (bounded chance, doubled while the player carries fewer than 3 potions).
        static void MaybeSpawnEarlyPotion(Vector3 pos, int monsterLevel)
        {
            var player = PlayerController.Instance;
            // The player's level decides the chance when known; otherwise the monster's level
            // does.
            float chance = Balance.EarlyPotionDropChance(player != null && player.Stats != null ? player.Stats.level : monsterLevel);
            if (chance <= 0f) return;

            if (player != null && player.Inventory != null)
            {
                int potions = 0;
                var items = player.Inventory.items;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.Def == null || it.Def.type != ItemType.Consumable) continue;
                    // Only consumables that heal count, and whole stacks are summed, e.g. one
                    // stack of 2 potions counts as 2.
                    if (it.Def.healAmount <= 0f) continue;
                    potions += it.quantity;
                }
                // With fewer than 3 healing potions the chance doubles, e.g. 0.1 becomes 0.2.
                if (potions < 3) chance *= 2f;
            }

            if (Random.value > chance) return;

            var db = GameDatabase.Instance;
            var def = db != null ? db.GetItem(HealthPotionId) : null;
            if (def == null) return;
            // The level passed to the generator is at least 1.
            var potion = ItemGenerator.Create(def, Mathf.Max(1, monsterLevel), def.minRarity, 1f);
            if (potion == null) return;
            potion.quantity = 1;
            SpawnItem(potion, pos);
        }

        /// Existing items get their own drop; only coin spills make piles.
        public static LootDrop SpawnItem(ItemInstance it, Vector3 pos)
        {
            if (it == null) return null;
            // Items the player just removed from the inventory count as player drops.
            var player = PlayerController.Instance;
            // Items the inventory reports as just removed become player throws: silent and not
            // collectible until the player walks away.
            bool playerThrow = player != null && player.Inventory != null
                               && player.Inventory.WasJustRemoved(it);
            return Create(it, pos, playerThrow);
        }

        /// <summary>Player-thrown ground item — only collectible after the player walks away once.</summary>
        public static LootDrop SpawnPlayerDrop(ItemInstance it, Vector3 pos)
        {
            if (it == null) return null;
            return Create(it, pos, true);
        }

        static LootDrop Create(ItemInstance it, Vector3 pos, bool playerDropped)
        {
            // The object is named after the item's defId and raised 0.3 units so PopOut starts
            // above the spawn point.
            var go = new GameObject("Loot_" + it.defId);
            go.transform.position = pos + Vector3.up * 0.3f;
            var drop = go.AddComponent<LootDrop>();
            drop.Setup(it, 0, playerDropped);
            return drop;
        }

        public static LootDrop SpawnGold(int amount, Vector3 pos)
        {
            if (amount <= 0) return null;
            // Merge onto an existing nearby gold pile so big gold swings stay readable.
            foreach (var drop in LootDrop.All)
            {
                // Only live gold piles can absorb new gold; item drops and collected piles are
                // skipped.
                if (drop == null || !drop.IsGold || drop.Collected) continue;
                var toPos = drop.transform.position - pos;
                toPos.y = 0f;
                // The first pile in All order within 2 horizontal units takes the whole amount,
                // and its lifetime restarts.
                if (toPos.sqrMagnitude < 2f * 2f)
                {
                    drop.AddGold(amount);
                    return drop;
                }
            }
            var go = new GameObject("Loot_Gold");
            go.transform.position = pos + Vector3.up * 0.3f;
            var d = go.AddComponent<LootDrop>();
            d.Setup(null, amount);
            return d;
        }

        public static LootDrop SpawnMaterial(string defId, int count, Vector3 pos)
        {
            var db = GameDatabase.Instance;
            var def = db != null ? db.GetItem(defId) : null;
            if (def == null || count <= 0) return null;
            // Materials are always created at level 1 and their definition's minRarity, with the
            // requested count as the stack size.
            var item = ItemGenerator.Create(def, 1, def.minRarity, 1f);
            item.quantity = count;
            return SpawnItem(item, pos);
        }

        /// Boss/elite bonus gem: rolled by level tier and luck. Returns null if no gem
        /// was rolled (caller shows nothing).
        public static LootDrop SpawnGem(int level, float luck, Vector3 pos)
        {
            var db = GameDatabase.Instance;
            var gem = GemSystem.RollRandomGem(level, luck);
            // No gem rolled, or no matching definition in the database, means nothing spawns.
            var def = gem != null && db != null ? db.GetItem(gem.id) : null;
            if (def == null) return null;
            return SpawnItem(ItemGenerator.Create(def, level, def.minRarity, 1f), pos);
        }

        /// Boss class-exclusive drop: newest equippables matching class + weapon slot,
        /// at the forced rarity.
        public static LootDrop SpawnClassItem(Vector3 pos, int level, Rarity rarity, bool weapon)
        {
            var db = GameDatabase.Instance;
            if (db == null) return null;
            var cls = ClassLoot.PlayerClass();
            var pool = new List<ItemDefinition>();
            int best = -1;
            foreach (var def in db.items)
            {
                // Keeps equippables the level allows whose weapon or non-weapon type matches the
                // request and that ClassLoot.Adapt returns unchanged for the player's class.
                if (def == null || !def.IsEquippable || def.levelReq > level) continue;
                if (weapon != (def.type == ItemType.Weapon)) continue;
                if (ClassLoot.Adapt(def, cls) != def) continue;   // class-exclusive only
                // best tracks the highest levelReq seen so far; a higher one drops pool entries
                // more than 3 below it. Entries then join if they are within 3 below the current best.
                // For the order 10, 8, 12 the pool goes [10], then [10, 8], then [10, 12].
                if (def.levelReq > best) { best = def.levelReq; pool.RemoveAll(p => p.levelReq < best - 3); }
                if (def.levelReq >= best - 3) pool.Add(def);
            }
            if (pool.Count == 0) return null;
            var pick = pool[Random.Range(0, pool.Count)];
            var item = ItemGenerator.Create(pick, level, rarity, 1f);
            // A forced legendary resets the pity counter through RecordDrop, using level 40 for
            // the cap check.
            if (rarity == Rarity.Legendary) LootLedger.RecordDrop(Rarity.Legendary, 40);
            return SpawnItem(item, pos);
        }
    }
}
