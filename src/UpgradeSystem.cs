/*
 * Enhances equippable items for gold and materials. CanUpgrade checks gold and the required
 * materials, and TryUpgrade spends both before rolling. On success, TryUpgrade raises the plus and
 * item level, clears the failure count and asks Equipment to reapply the item. On failure it only
 * increments the failure count, which raises later chances up to a cap. Tables give the base
 * chance and gold multiplier by current plus, and the total power bonus by plus; the text helpers
 * build preview strings from these same calculations.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    [System.Serializable]
    public class UpgradeMaterialCost
    {
        /// <summary>
        /// The id used for inventory counting and removal; displayName only feeds messages.
        /// </summary>
        public string itemDefId;
        public string displayName;
        public int count;
    }

    public static class UpgradeSystem
    {
        /// <summary>
        /// Matches the length of BaseChance and Curve, and is one less than BonusTable's length, so
        /// changing it means resizing those tables.
        /// </summary>
        public const int MaxUpgrades = 9;
        /// <summary>
        /// Example: 3 failures add 0.15, and from 5 failures onward the bonus stays at 0.25.
        /// </summary>
        public const float PityPerFail = 0.05f;
        public const float MaxPityBonus = 0.25f;

        /// <summary>
        /// CannotAfford is also returned for items that can't be upgraded at all or are already at
        /// the maximum.
        /// </summary>
        public enum UpgradeResult { Success, FailedKept, CannotAfford }

        // Başarı şansı tablosu (index = mevcut artı; +3'e kadar kesin başarılı):
        //  +0→+1: %100  +1→+2: %100  +2→+3: %100  +3→+4: %85  +4→+5: %70
        //  +5→+6: %55   +6→+7: %40   +7→+8: %25   +8→+9: %15
        private static readonly float[] BaseChance = { 1.00f, 1.00f, 1.00f, 0.85f, 0.70f, 0.55f, 0.40f, 0.25f, 0.15f };

        // Artı başına toplam güç bonusu (%; hasar/zırh çarpanı ve önizleme buradan okur).
        private static readonly int[] BonusTable = { 0, 10, 20, 30, 40, 50, 60, 75, 90, 110 };

        // Altın maliyeti eğrisi (index = mevcut artı).
        private static readonly float[] Curve = { 1f, 1.5f, 2.2f, 3.2f, 4.6f, 6.5f, 9f, 12.5f, 17f };

        public static float GetSuccessRate(int currentPlus)
        {
            if (currentPlus < 0) currentPlus = 0;
            // A plus at or past the table's end, that is +9, gives 0; negative values read the +0
            // entry.
            if (currentPlus >= BaseChance.Length) return 0f; // +9'dan yukarı çıkılamaz
            return BaseChance[currentPlus];
        }

        public static int GetSuccessPercentage(int currentPlus)
        {
            // Example: 0.85 becomes 85.
            return Mathf.RoundToInt(GetSuccessRate(currentPlus) * 100f);
        }

        /// <summary>Başarısızlık birikimi (+%5/başarısızlık, en fazla %25).</summary>
        public static float PityBonus(ItemInstance it)
        {
            if (it == null || it.upgrades >= MaxUpgrades) return 0f;
            // Negative failure counts count as zero.
            return Mathf.Min(MaxPityBonus, Mathf.Max(0, it.upgradeFails) * PityPerFail);
        }
        public static float GetSuccessRate(ItemInstance it)
        {
            if (it == null || it.upgrades >= MaxUpgrades) return 0f;
            float b = GetSuccessRate(it.upgrades);
            // Guaranteed steps skip the bonus. Otherwise, +5 (0.55) with 3 failures gives 0.70,
            // and +8 (0.15) with 5 failures gives 0.40.
            return b >= 1f ? 1f : Mathf.Min(1f, b + PityBonus(it));
        }
        public static int GetSuccessPercentage(ItemInstance it) => Mathf.RoundToInt(GetSuccessRate(it) * 100f);

        /// <summary>Artıya göre toplam güç bonusu (%).</summary>
        public static int BonusPercent(int plus) { return BonusTable[Mathf.Clamp(plus, 0, 9)]; }
        /// <summary>Hasar ve zırh çarpanı.</summary>
        public static float PowerScale(int plus) { return 1f + BonusPercent(plus) / 100f; }

        /// <summary>Sonraki yükseltmenin altın maliyeti (seviye, nadirlik ve artıya göre, 5'in katına yuvarlı).</summary>
        public static int GetGoldCost(ItemInstance it)
        {
            if (it == null || it.Def == null) return 0;
            // Clamped to 8 so that Curve's last entry is used at +9 and above instead of indexing
            // past the array.
            int plus = Mathf.Clamp(it.upgrades, 0, 8);
            // Each step of the enum's integer value adds 0.25: a value of 2 gives 1.5.
            float rarityMult = 1f + (int)it.rarity * 0.25f; // Magic/Rare/Epic/Legendary daha pahalı
            // Dividing by 5, rounding and multiplying back lands on a multiple of 5. Example with
            // GoldPerKill at 10: rarity value 0 at +0 gives (60 + 10) / 5 = 14, so 70 gold; rarity
            // value 2 at +3 gives (60 × 1.5 × 3.2 + 10) / 5 = 59.6, rounded to 60, so 300.
            return Mathf.RoundToInt((6f * Balance.GoldPerKill(it.BaseLevel) * rarityMult * Curve[plus] + 10f) / 5f) * 5;
        }

        /// <summary>Sonraki yükseltmenin malzemeleri: +4-6 Demir, +7-9 Büyü Tozu, +9 ayrıca Efsanevi Öz.</summary>
        public static List<UpgradeMaterialCost> GetRequiredMaterials(ItemInstance it)
        {
            List<UpgradeMaterialCost> list = new List<UpgradeMaterialCost>();
            if (it == null || it.Def == null) return list;
            // Costs depend on the step being bought: reaching +5 needs 2 iron, +8 needs 2 dust,
            // and +9 needs 3 dust plus 1 essence. Steps +1 to +3 need only gold.
            int target = it.upgrades + 1;
            if (target >= 4 && target <= 6) Add(list, SalvageSystem.IronId, "Demir Parçası", target - 3);
            else if (target >= 7) Add(list, SalvageSystem.DustId, "Büyü Tozu", target - 6);
            if (target == 9) Add(list, SalvageSystem.EssenceId, "Efsanevi Öz", 1);
            return list;
        }

        private static void Add(List<UpgradeMaterialCost> list, string id, string fallbackName, int count)
        {
            GameDatabase db = GameDatabase.Instance;
            ItemDefinition def = db != null ? db.GetItem(id) : null;
            // The fallback name is used only when no database or definition is available.
            list.Add(new UpgradeMaterialCost { itemDefId = id, displayName = def != null ? def.displayName : fallbackName, count = count });
        }

        public static string CostText(ItemInstance it)
        {
            if (it == null) return "";
            // N0 adds thousands separators in the current culture.
            string txt = GetGoldCost(it).ToString("N0") + " altın";
            foreach (var m in GetRequiredMaterials(it)) txt += ", " + m.count + " " + m.displayName;
            return txt;
        }

        /// <summary>Sonraki artının önizleme metni.</summary>
        public static string NextStepText(ItemInstance it)
        {
            if (it == null || it.Def == null || !it.Def.IsEquippable) return "";
            if (it.upgrades >= MaxUpgrades) return "";
            // Example at +6: diff is 75 − 60 = 15 and the ratio is 1.75 / 1.6 = 1.09375, so 40
            // damage previews as 44 (43.75 rounded).
            int diff = BonusPercent(it.upgrades + 1) - BonusPercent(it.upgrades);
            float cur = PowerScale(it.upgrades);
            float ratio = PowerScale(it.upgrades + 1) / cur;
            string stat;
            if (it.Def.type == ItemType.Weapon)
                stat = $"Hasar {it.MinDamage:0}-{it.MaxDamage:0} » {Mathf.Round(it.MinDamage * ratio):0}-{Mathf.Round(it.MaxDamage * ratio):0}";
            else if (it.Def.armor > 0)
                stat = $"Zırh {it.Armor:0} » {Mathf.Round(it.Armor * ratio):0}";
            else
                stat = "";
            // Non-weapons with no armor omit the stat part, leaving just the power bonus.
            return (stat.Length > 0 ? stat + "  " : "") + $"(+%{diff} güç)";
        }

        public static string ChanceText(ItemInstance it)
        {
            if (it == null || it.upgrades >= MaxUpgrades) return "";
            int chance = GetSuccessPercentage(it);
            int pity = Mathf.RoundToInt(PityBonus(it) * 100f);
            // The accumulated bonus is shown only when there is one and the base chance is below
            // 100%, matching how GetSuccessRate ignores it on guaranteed steps.
            return $"%{chance} şans" + (pity > 0 && GetSuccessRate(it.upgrades) < 1f ? $" (+%{pity} birikim)" : "");
        }

        public static bool CanUpgrade(PlayerController pc, ItemInstance it, out string reason)
        {
            reason = "";
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { reason = "Bu eşya yükseltilemez."; return false; }
            if (it.upgrades >= MaxUpgrades) { reason = "Eşya zaten en yüksek seviyede (+9)!"; return false; }
            int cost = GetGoldCost(it);
            // Assumes pc.Inventory is non-null. Gold is checked before materials, and only the
            // first shortfall is reported.
            if (pc.Inventory.gold < cost) { reason = $"Yetersiz altın! ({cost:N0} gerekli)"; return false; }
            foreach (var m in GetRequiredMaterials(it))
            {
                int count = pc.Inventory.Count(m.itemDefId);
                if (count < m.count) { reason = $"Yetersiz malzeme: {m.displayName} ({count}/{m.count}). Çantadaki eşyaları parçalayarak ya da canavarlardan bulabilirsin."; return false; }
            }
            return true;
        }

        public static UpgradeResult TryUpgrade(PlayerController pc, ItemInstance it, out string message)
        {
            if (!CanUpgrade(pc, it, out message)) return UpgradeResult.CannotAfford;
            int cost = GetGoldCost(it);
            // Gold and materials are taken before the roll, so a failed attempt still costs them.
            pc.Inventory.AddGold(-cost);
            foreach (var m in GetRequiredMaterials(it)) pc.Inventory.Remove(m.itemDefId, m.count);

            float rate = GetSuccessRate(it);
            // Random.value can return exactly 1, so guaranteed steps skip the draw to make sure
            // they never fail.
            if (rate >= 1f || Random.value < rate)
            {
                // Taken before the increment so it describes the step just gained.
                int diff = BonusPercent(it.upgrades + 1) - BonusPercent(it.upgrades);
                it.upgrades++;
                it.itemLevel++;
                it.upgradeFails = 0; // başarıda birikim sıfırlanır
                // Equipment is told to reapply this item after its level changes.
                pc.Equipment.Reapply(it);
                string aura = "";
                // Only +7, +8 and +9 append an aura line to the message.
                if (it.upgrades == 7) aura = "\n<color=#00E5FF>Eşya parlamaya başladı! (+7 mistik mavi aura)</color>";
                else if (it.upgrades == 8) aura = "\n<color=#FFD700>Parlama alevlendi! (+8 güneş altını aura)</color>";
                else if (it.upgrades == 9) aura = "\n<color=#FF3399>EFSANEVİ İLAHİ AURA AÇILDI! (+9)</color>";
                message = $"Tebrikler! {it.Name} (+%{diff} güç, toplam +%{BonusPercent(it.upgrades)}){aura}";
                return UpgradeResult.Success;
            }
            it.upgradeFails = Mathf.Min(it.upgradeFails + 1, 99); // birikim zaten %25 ile sınırlı
            // Reports the bonus for the next try, which already includes this failure.
            int pityPct = Mathf.RoundToInt(PityBonus(it) * 100f);
            message = $"Yükseltme başarısız oldu! Eşya seviyesini korudu (+{it.upgrades}). Sonraki denemede şans +%{pityPct}.";
            return UpgradeResult.FailedKept;
        }
    }
}
