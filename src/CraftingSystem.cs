/*
 * Defines a fixed table of recipes and a two-step crafting flow: one method checks a player
 * against a recipe, the other carries out the craft. The static constructor fills the shared
 * recipe list once, and AllRecipes exposes that same list read-only. Craft always runs CanCraft
 * first, so every check runs before anything is spent: player and inventory present, target item
 * defined, level, free bag space, gold and each material. After taking gold and materials, Craft
 * builds the item through ItemGenerator and puts it in the bag or on the ground. It then plays
 * effects, notifies the HUD and asks for a save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MMO
{
    public static class CraftingSystem
    {
        /// <summary>
        /// Static data for one craft. Craft reads targetItemId, rarity, goldCost and materials, and
        /// each material entry must be covered on its own by the player's inventory count.
        /// </summary>
        public class CraftingRecipe
        {
            public string id;
            public string name;
            public string desc;
            public string targetItemId;
            public Rarity rarity;
            public int itemLevel;
            public List<MaterialCost> materials = new List<MaterialCost>();
            public int goldCost;
            public CraftCategory category;
        }

        /// <summary>
        /// A value type, so each entry in a recipe's materials list holds its own copy of id and
        /// count; count is exactly how many Inventory.Remove takes away when crafting.
        /// </summary>
        public struct MaterialCost
        {
            public string defId;
            public int count;
            public MaterialCost(string defId, int count) { this.defId = defId; this.count = count; }
        }

        public enum CraftCategory
        {
            Weapons,
            Armor,
            Sets
        }

        /// <summary>
        /// Shared by all callers and filled only by RegisterRecipes; the order of the Add calls is
        /// the order AllRecipes returns.
        /// </summary>
        private static readonly List<CraftingRecipe> recipes = new List<CraftingRecipe>();

        /// <summary>
        /// Returns the live list behind a read-only view, so callers cannot add or remove recipes
        /// but see the same recipe objects that Craft uses.
        /// </summary>
        public static IReadOnlyList<CraftingRecipe> AllRecipes => recipes;

        /// <summary>
        /// Runs once, before the class is first used, so AllRecipes is already populated the first
        /// time any member is touched.
        /// </summary>
        static CraftingSystem()
        {
            RegisterRecipes();
        }

        private static void RegisterRecipes()
        {
            // Clearing first means a second call rebuilds the table instead of appending duplicate
            // recipes.
            recipes.Clear();

            // 1. Kadim Azrail Tırpanı
            recipes.Add(new CraftingRecipe
            {
                id = "craft_abyss_scythe",
                name = "Kadim Azrail Tırpanı",
                desc = "Gölge Azrailinin özüyle dövülmüş efsanevi ölüm tırpanı.",
                targetItemId = "scythe",
                rarity = Rarity.Legendary,
                itemLevel = 40,
                goldCost = 1500,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_reaper_shard", 4),
                    new MaterialCost("mat_essence", 2),
                    new MaterialCost("mat_bone_shard", 8),
                    new MaterialCost("mat_dust", 6)
                }
            });

            // 2. Kadim Azrail Zırhı (Göğüslüğü)
            recipes.Add(new CraftingRecipe
            {
                id = "craft_abyss_chest",
                name = "Kadim Azrail Zırhı",
                desc = "Karanlık ruh kristalleriyle güçlendirilmiş gölge zırhı.",
                targetItemId = "chest_abyss",
                rarity = Rarity.Epic,
                itemLevel = 40,
                goldCost = 1200,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_reaper_shard", 3),
                    new MaterialCost("mat_essence", 1),
                    new MaterialCost("mat_spider_silk", 8),
                    new MaterialCost("mat_dust", 4)
                }
            });

            // 3. Kadim Azrail Miğferi
            recipes.Add(new CraftingRecipe
            {
                id = "craft_abyss_head",
                name = "Kadim Azrail Miğferi",
                desc = "Ölümün soğuk bakışlarını gizleyen karanlık kukuleta.",
                targetItemId = "head_abyss",
                rarity = Rarity.Epic,
                itemLevel = 40,
                goldCost = 800,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_reaper_shard", 2),
                    new MaterialCost("mat_bone_shard", 6),
                    new MaterialCost("mat_dust", 4)
                }
            });

            // 4. Lav Ejderi Kılıcı
            recipes.Add(new CraftingRecipe
            {
                id = "craft_dragon_sword",
                name = "Lav Ejderi Kılıcı",
                desc = "Alev Ejderhasının dişinden ve korundan dövülmüş dev kılıç.",
                targetItemId = "sword_ember",
                rarity = Rarity.Legendary,
                itemLevel = 40,
                goldCost = 1400,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_dragon_scale", 4),
                    new MaterialCost("mat_magma_ember", 3),
                    new MaterialCost("mat_essence", 2),
                    new MaterialCost("mat_dust", 6)
                }
            });

            // 5. Lav Ejderi Zırhı
            recipes.Add(new CraftingRecipe
            {
                id = "craft_dragon_chest",
                name = "Lav Ejderi Zırhı",
                desc = "Lav nehirlerinde erimeyen ejderha pullu aşılmaz göğüslük.",
                targetItemId = "chest_dragon",
                rarity = Rarity.Epic,
                itemLevel = 40,
                goldCost = 1200,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_dragon_scale", 3),
                    new MaterialCost("mat_magma_ember", 2),
                    new MaterialCost("mat_essence", 1),
                    new MaterialCost("mat_dust", 4)
                }
            });

            // 6. Lav Ejderi Omuzluğu
            recipes.Add(new CraftingRecipe
            {
                id = "craft_dragon_shoulders",
                name = "Lav Ejderi Omuzluğu",
                desc = "Alev saçan pullarla zırhlanmış ejderha omuzlukları.",
                targetItemId = "shoulders_dragon",
                rarity = Rarity.Epic,
                itemLevel = 40,
                goldCost = 750,
                category = CraftCategory.Sets,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_dragon_scale", 2),
                    new MaterialCost("mat_magma_ember", 2),
                    new MaterialCost("mat_iron", 8)
                }
            });

            // 7. Buzul Devi Çekici (Mace / İki Elli Gürz)
            recipes.Add(new CraftingRecipe
            {
                id = "craft_glacier_hammer",
                name = "Buzul Devi Çekici",
                desc = "Buz kristali ve kaya devlerinin kalbinden dövülmüş yıkıcı çekiç.",
                targetItemId = "hammer_glacier",
                rarity = Rarity.Epic,
                itemLevel = 30,
                goldCost = 650,
                category = CraftCategory.Weapons,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_frost_crystal", 3),
                    new MaterialCost("mat_golem_core", 2),
                    new MaterialCost("mat_dust", 4)
                }
            });

            // 8. Bataklık Laneti Kılıcı
            recipes.Add(new CraftingRecipe
            {
                id = "craft_bog_sword",
                name = "Bataklık Laneti Kılıcı",
                desc = "Zehirli göletlerin balçığı ve örümcek ipeğiyle dengelenmiş kılıç.",
                targetItemId = "sword_bog",
                rarity = Rarity.Epic,
                itemLevel = 36,
                goldCost = 750,
                category = CraftCategory.Weapons,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_frog_gland", 4),
                    new MaterialCost("mat_spider_silk", 6),
                    new MaterialCost("mat_dust", 4)
                }
            });

            // 9. Antik Kemik Kalkanı
            recipes.Add(new CraftingRecipe
            {
                id = "craft_bone_shield",
                name = "Antik Kemik Kalkan",
                desc = "Gölge Mağarası muhafızlarının kemiklerinden örülmüş kalkan.",
                targetItemId = "shield_bone",
                rarity = Rarity.Rare,
                itemLevel = 20,
                goldCost = 250,
                category = CraftCategory.Armor,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_bone_shard", 6),
                    new MaterialCost("mat_iron", 6)
                }
            });

            // 10. Vahşi Kurt Postu Çizmeleri (Okçu)
            recipes.Add(new CraftingRecipe
            {
                id = "craft_wolf_boots",
                name = "Vahşi Bozkır Çizmeleri",
                desc = "Bozkır kurtlarının kalın kürkünden dikilmiş hafif ve hızlı çizmeler.",
                targetItemId = "feet_ranger",
                rarity = Rarity.Rare,
                itemLevel = 10,
                goldCost = 120,
                category = CraftCategory.Armor,
                materials = new List<MaterialCost>
                {
                    new MaterialCost("mat_wolf_pelt", 4),
                    new MaterialCost("mat_iron", 4)
                }
            });
        }

        /// <summary>
        /// Reports whether the craft would succeed, checking in a fixed order and returning at the
        /// first failure with a player-facing reason; reason stays empty on success. For example, a
        /// player who passes the earlier checks but holds 3 mat_reaper_shard against the scythe
        /// recipe's 4 fails with a reason ending in (3/4).
        /// </summary>
        public static bool CanCraft(PlayerController pc, CraftingRecipe recipe, out string reason)
        {
            reason = "";
            if (pc == null || pc.Inventory == null)
            {
                reason = "Oyuncu bilgisi bulunamadı.";
                return false;
            }
            if (recipe == null)
            {
                reason = "Geçersiz tarif.";
                return false;
            }

            // The target must exist in GameDatabase; with no database instance the recipe is
            // treated as unavailable instead of throwing.
            var def = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(recipe.targetItemId) : null;
            if (def == null)
            {
                reason = "Bu tarifin eşyası bu sürümde yok.";
                return false;
            }

            // Compares the player's level with the item definition's levelReq; the check is
            // skipped entirely when the player has no Stats.
            if (pc.Stats != null && pc.Stats.level < def.levelReq)
            {
                reason = $"Bu eşyayı dövmek için seviye {def.levelReq} gerekli (sen {pc.Stats.level}).";
                return false;
            }

            // A full bag blocks crafting before gold or materials are even looked at.
            if (pc.Inventory.IsFull)
            {
                reason = "Çantan dolu: önce bir yer aç.";
                return false;
            }

            // N0 formats both amounts with group separators, so a cost of 1500 shows as 1,500 in
            // an English culture.
            if (pc.Inventory.gold < recipe.goldCost)
            {
                reason = $"Yetersiz altın! Gerekli: {recipe.goldCost:N0}, Sende olan: {pc.Inventory.gold:N0}";
                return false;
            }

            var inv = pc.Inventory;
            // Each entry is compared with the inventory's total Count for its id; the first short
            // material ends the check, so only one missing material is reported at a time.
            foreach (var matCost in recipe.materials)
            {
                int owned = inv.Count(matCost.defId);
                if (owned < matCost.count)
                {
                    // Falls back to the raw defId when the material has no database entry, so the
                    // message still names something.
                    var matDef = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(matCost.defId) : null;
                    string mName = matDef != null ? matDef.displayName : matCost.defId;
                    reason = $"Eksik materyal: {mName} ({owned}/{matCost.count})";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Carries out the craft once CanCraft passes: takes gold and materials, generates the item
        /// and delivers it. On success createdItem is the new item and message is a coloured
        /// success line; when the check fails, message carries CanCraft's reason and createdItem
        /// stays null.
        /// </summary>
        public static bool Craft(PlayerController pc, CraftingRecipe recipe, out ItemInstance createdItem, out string message)
        {
            createdItem = null;
            message = "";

            // CanCraft writes straight into message, so its reason becomes the message returned to
            // the caller.
            if (!CanCraft(pc, recipe, out message))
                return false;

            // The definition is fetched again because CanCraft does not hand it back; the same
            // lookup has already succeeded there.
            var def = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(recipe.targetItemId) : null;
            if (def == null)
            {
                message = "Üretilecek eşya tanımı veri tabanında bulunamadı!";
                return false;
            }

            var inv = pc.Inventory;

            // 1. Altını düş
            if (recipe.goldCost > 0)
            {
                // Gold is taken by adding a negative amount; a zero cost skips the call.
                inv.AddGold(-recipe.goldCost);
            }

            // 2. Materyalleri sil
            foreach (var matCost in recipe.materials)
            {
                // Each entry removes exactly its count; CanCraft has already confirmed that at
                // least that many are owned.
                inv.Remove(matCost.defId, matCost.count);
            }

            // 3. Eşyayı üret
            int playerLevel = pc.Stats != null ? pc.Stats.level : def.levelReq;
            // The item's level is the player's level but never below the definition's levelReq,
            // and with no Stats it is levelReq itself. For example, a level 47 player crafting a
            // levelReq 40 item gets level 47, while a level 40 player gets 40.
            int itemLevel = Mathf.Max(playerLevel, def.levelReq);

            // The rarity comes from the recipe, so the scythe recipe always asks for Legendary and
            // the abyss chest for Epic.
            createdItem = ItemGenerator.Create(def, itemLevel, recipe.rarity, 1f);
            if (createdItem == null)
            {
                message = "Eşya oluşturulamadı!";
                return false;
            }

            // When the bag cannot take the item, it is spawned as a player drop at the character's
            // position, and the craft still counts as a success.
            if (!inv.TryAdd(createdItem))
            {
                LootManager.SpawnPlayerDrop(createdItem, pc.transform.position);
            }

            // Görsel efekt & ses
            VfxFactory.Nova(pc.transform.position + Vector3.up * 0.4f,
                recipe.rarity >= Rarity.Legendary ? new Color(1f, 0.8f, 0.2f) : new Color(0.6f, 0.2f, 0.9f),
                2.5f, "nova");
            // The nova effect above picks its colour by comparing rarity with Legendary, so only
            // Legendary and any later Rarity value get the first colour; every other rarity gets
            // the second.
            SoundManager.Play("upgrade", 1.0f, 0.08f);

            // The name is wrapped in a rich-text color tag, so UI text that supports rich text
            // shows it highlighted.
            message = $"Başarıyla üretildi: <color=#FFE270>{createdItem.Name}</color>!";

            // The HUD is optional; without it the craft still completes and only the returned
            // message reports it.
            if (HUD.Instance != null)
            {
                HUD.Instance.NotifyLoot(createdItem);
                HUD.Instance.ShowBanner("KADİM ZANAAT", createdItem.Name + " başarıyla dövüldü!", UITheme.Gold);
            }

            // Asks for an immediate save once gold, materials and the new item have all changed;
            // skipped when there is no GameManager.
            if (GameManager.Instance != null)
            {
                GameManager.Instance.RequestSaveNow();
            }

            return true;
        }
    }
}
