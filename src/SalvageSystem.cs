/*
 * Turns equippable bag items into crafting materials. Preview maps an item's rarity and plus level
 * to a list of material yields, and PreviewText renders that list for display. Salvage removes the
 * item from the bag and builds one material instance per yield from the game database. It also
 * returns socketed gems, drops anything that doesn't fit at the player's position, and then saves.
 * SalvageJunk picks low-rarity, unupgraded, gemless items and salvages each one through that same
 * path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Eşyayı parçalayıp üretim malzemesi kazan.</summary>
    public static class SalvageSystem
    {
        /// <summary>
        /// These ids are looked up in GameDatabase to create rewards, and UpgradeSystem uses the
        /// same ids for its material costs, so changing them affects both.
        /// </summary>
        public const string IronId = "mat_iron";
        public const string DustId = "mat_dust";
        public const string EssenceId = "mat_essence";

        /// <summary>
        /// One reward line: a definition id and how many units of it.
        /// </summary>
        public struct Yield { public string defId; public int count; }

        public static bool CanSalvage(ItemInstance it)
            => it != null && it.Def != null && it.Def.IsEquippable; // silah/zırh/yüzük/kolye

        /// <summary>Nadirlik + yükseltme seviyesine göre ödül.</summary>
        public static List<Yield> Preview(ItemInstance it)
        {
            var list = new List<Yield>();
            if (!CanSalvage(it)) return list;
            // Only Epic and Legendary read this bonus: an Epic at +5 gives 2 + 1 = 3 dust, while
            // at +4 it gives 2.
            int b = it.upgrades >= 5 ? 1 : 0; // yüksek +: bonus
            // A rarity not listed here leaves the list empty, which PreviewText shows as "-".
            switch (it.rarity)
            {
                case Rarity.Common:    list.Add(new Yield { defId = IronId, count = 1 }); break;
                case Rarity.Magic:     list.Add(new Yield { defId = IronId, count = 2 }); break;
                case Rarity.Rare:      list.Add(new Yield { defId = IronId, count = 2 });
                                       list.Add(new Yield { defId = DustId, count = 1 }); break;
                case Rarity.Epic:      list.Add(new Yield { defId = DustId, count = 2 + b }); break;
                case Rarity.Legendary: list.Add(new Yield { defId = DustId, count = 2 + b });
                                       list.Add(new Yield { defId = EssenceId, count = 1 }); break;
            }
            return list;
        }

        public static string PreviewText(ItemInstance it)
        {
            var db = GameDatabase.Instance;
            var parts = new List<string>();
            foreach (var y in Preview(it))
            {
                // Without a database or a definition, the raw id is shown instead of a display
                // name.
                var d = db != null ? db.GetItem(y.defId) : null;
                parts.Add($"{y.count} {(d != null ? d.displayName : y.defId)}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "-";
        }

        /// <summary>Çantadaki eşyayı parçalar ve malzeme ödülü verir; takılı gemler geri verilir.
        /// Çantada yer yoksa ödül oyuncunun yanına düşer.</summary>
        public static bool Salvage(PlayerController pc, ItemInstance it, out string message)
        {
            message = "";
            if (pc == null || pc.Inventory == null || !CanSalvage(it)) { message = "Bu eşya parçalanamaz"; return false; }
            var inv = pc.Inventory;
            if (!inv.items.Contains(it)) { message = "Eşya çantada değil (önce çıkar)"; return false; }
            var db = GameDatabase.Instance;
            var list = Preview(it); // sökmeden önce

            inv.Remove(it, it.quantity); // istif yığınıysa tamamını

            var parts = new List<string>();
            foreach (var y in list)
            {
                var d = db != null ? db.GetItem(y.defId) : null;
                if (d == null) continue;
                // Each yield becomes a single instance whose quantity is set to the yield count,
                // so 3 dust arrive as one stack entry. Yields with no database definition are
                // skipped and left out of the message.
                var mat = ItemGenerator.Create(d, 1, d.minRarity);
                mat.quantity = y.count;
                // When the bag refuses the material, it is spawned as a drop at the player, so
                // lack of bag space never stops a salvage.
                if (!inv.TryAdd(mat)) LootManager.SpawnPlayerDrop(mat, pc.transform.position);
                parts.Add($"{y.count} {d.displayName}");
            }
            if (it.socketedGems != null)
                foreach (var gid in it.socketedGems) // yuvalar boşa gitmesin: gemleri geri ver
                {
                    var gd = db != null ? db.GetItem(gid) : null;
                    if (gd == null) continue;
                    // One gem instance is created per socket id, so two identical ids give back
                    // two gems.
                    var gem = ItemGenerator.Create(gd, 1, gd.minRarity);
                    if (!inv.TryAdd(gem)) LootManager.SpawnPlayerDrop(gem, pc.transform.position);
                }
            message = "Parçalandı: " + (parts.Count > 0 ? string.Join(", ", parts) : "-");
            SoundManager.Play("upgrade", 0.7f, 0.08f);
            // Saves immediately because the item is already gone from the bag.
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
            return true;
        }

        /// <summary>Çantadaki sıradan (beyaz/mavi, yükseltmesiz, gemsiz) eşyaları toptan parçalar.
        /// Yükseltilmiş ya da gemli eşyalar korunur.</summary>
        public static int SalvageJunk(PlayerController pc, out string message)
        {
            message = "";
            if (pc == null || pc.Inventory == null) return 0;
            // Candidates are gathered into a separate list first because Salvage removes from
            // inventory.items, and changing a List inside its own foreach would throw.
            var items = new List<ItemInstance>();
            foreach (var it in pc.Inventory.items)
                if (CanSalvage(it)
                    && it.rarity <= Rarity.Magic && it.upgrades == 0
                    && (it.socketedGems == null || it.socketedGems.Count == 0))
                    items.Add(it);
            int n = 0;
            foreach (var it in items)
                if (Salvage(pc, it, out _)) n++;
            message = n > 0 ? $"{n} eşya parçalandı" : "Parçalanacak sıradan eşya yok";
            return n;
        }
    }
}
