/*
 * Provides display labels and grouping for stat types, plus the balance curves the game scales
 * from. Balance estimates a typical player's hit, health and armor per level and derives enemy
 * health and damage from them. From the experience curve it builds per-kill and quest rewards, and
 * from gold per kill it builds every vendor, healer and gem price. Item power is scaled by
 * level-relative ratios that equal 1 at level 1.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Label lookup and the checks that decide how tooltips and descriptions format a stat.
    /// </summary>
    public static class StatNames
    {
        public static string TR(StatType t)
        {
            switch (t)
            {
                case StatType.Strength: return "Güç";
                case StatType.Dexterity: return "Çeviklik";
                case StatType.Intelligence: return "Zeka";
                case StatType.Vitality: return "Dayanıklılık";
                case StatType.MaxHealth: return "Can";
                case StatType.MaxMana: return "Mana";
                case StatType.Armor: return "Zırh";
                case StatType.MinDamage: return "Min. Hasar";
                case StatType.MaxDamage: return "Maks. Hasar";
                case StatType.AttackSpeed: return "Saldırı Hızı";
                case StatType.CritChance: return "Kritik Şansı";
                case StatType.CritDamage: return "Kritik Hasarı";
                case StatType.MoveSpeed: return "Hareket Hızı";
                case StatType.HealthRegen: return "Can Yenileme";
                case StatType.ManaRegen: return "Mana Yenileme";
                case StatType.DamagePercent: return "Hasar";
                case StatType.LifeOnHit: return "Vuruşta Can";
                case StatType.SpellPower: return "Büyü Gücü";
                case StatType.CooldownReduction: return "Bekleme Süresi Azaltma";
                case StatType.MagicFind: return "Büyülü Eşya Bulma";
                case StatType.GoldFind: return "Altın Bulma";
                // Stats without a label show their enum name.
                default: return t.ToString();
            }
        }

        /// <summary>Percent stats: the "%" is part of the number (even a Flat modifier says "+%100",
        /// not "+100 %").</summary>
        public static bool IsInherentlyPercent(StatType t)
        {
            return t == StatType.CritChance || t == StatType.CritDamage || t == StatType.DamagePercent
                || t == StatType.CooldownReduction || t == StatType.MagicFind || t == StatType.GoldFind;
        }

        /// <summary>Grouping used by the tooltip: the primary attributes are listed separately from the rest.</summary>
        public static bool IsAttribute(StatType t) =>
            t == StatType.Strength || t == StatType.Dexterity || t == StatType.Intelligence || t == StatType.Vitality;
    }

    /// <summary>
    /// Curves and tuning constants shared by combat, loot, rewards and prices; all methods are pure
    /// functions of their arguments.
    /// </summary>
    public static class Balance
    {
        public const int MaxLevel = 40;
        public const float ItemDropScale = 0.45f;
        public const float PrimaryCoefficient = 0.0065f;
        public const float StaffSpellPowerRatio = 0.5f;
        public const float HpPerVitality = 5f;
        public const float HpPerLevel = 12f;

        public const float TargetMitigation = 0.30f;
        public const float EnemyHpHits = 5.1f;
        public const float TrashHitShare = 0.061f;
        public const float KillTimeRatio = 1.45f;
        /// <summary>
        /// 8 at level 1, growing by 7.54 % per level, so about 16.5 at level 11.
        /// </summary>
        public static float WeaponAvg(int level) => 8f * Mathf.Pow(1.0754f, Mathf.Max(0, level - 1));
        /// <summary>
        /// Expected primary attribute: 16.5 at level 1, 44 at level 11.
        /// </summary>
        public static float PrimaryStatEstimate(int level) => 16.5f + 2.75f * (Mathf.Max(1, level) - 1);
        public static float PrimaryMultiplier(float primaryStat) => 1f + Mathf.Max(0f, primaryStat) * PrimaryCoefficient;
        /// <summary>
        /// About 8.86 at level 1: 8 × (1 + 16.5 × 0.0065).
        /// </summary>
        public static float PlayerHitEstimate(int level) => WeaponAvg(level) * PrimaryMultiplier(PrimaryStatEstimate(level));
        public static float SpellPowerEstimate(int level) => WeaponAvg(level) * StaffSpellPowerRatio;
        public static float PlayerMaxHpEstimate(int level) => (192f + 21.5f * (Mathf.Max(1, level) - 1)) * 1.08f;
        /// <summary>
        /// Armor equal to this constant halves damage: 70 armor against a level 1 attacker gives
        /// 0.5.
        /// </summary>
        public static float ArmorCurveK(int attackerLevel) => 20f * Mathf.Max(1, attackerLevel) + 50f;
        public static float ArmorReduction(float armor, int attackerLevel)
        {
            if (armor <= 0f) return 0f;
            // No armor means no reduction, and the result never goes above 75 %.
            return Mathf.Clamp(armor / (armor + ArmorCurveK(attackerLevel)), 0f, 0.75f);
        }
        /// <summary>
        /// Solves a / (a + K) = TargetMitigation, so the budget for a level's attackers gives
        /// exactly 30 %: at level 1 it is 30 armor against K = 70.
        /// </summary>
        public static float ArmorBudget(int level) => ArmorCurveK(level) * TargetMitigation / 0.7f;
        public static float ExpectedMitigation(int level) => TargetMitigation;
        public static float TreePowerGrowth(int level)
        {
            float a = Mathf.Clamp01((level - 5f) / 15f);
            // Smoothstep from 1 at level 5 and below to 1.62 at level 20 and above; level 12.5
            // gives 1.31.
            return 1f + 0.62f * a * a * (3f - 2f * a);
        }
        public static float EnemyHp(int level, float tierMult = 1f)
        {
            // Level 1 trash takes about 5.1 × 8.86 × 0.9 ≈ 40.7 health.
            return EnemyHpHits * PlayerHitEstimate(level) * TreePowerGrowth(level) * tierMult * EarlyEnemyHpEase(level);
        }
        public static float EnemyDamage(int level, float tierMult = 1f)
        {
            // Dividing by the unmitigated share means that, after 30 % mitigation, one hit removes
            // 6.1 % of the estimated player health; at level 1 that is about 15.4 before armor.
            return TrashHitShare * PlayerMaxHpEstimate(level) * tierMult / (1f - ExpectedMitigation(level)) * EarlyEnemyDamageEase(level);
        }
        // Early-game easing of enemy base damage/HP: damage starts at -15% and reaches normal by
        // level 6, HP starts at -10% and reaches normal by level 5.
        public static float EarlyEnemyDamageEase(int level) => Mathf.Lerp(0.85f, 1f, Mathf.Clamp01((level - 1) / 5f));
        public static float EarlyEnemyHpEase(int level) => Mathf.Lerp(0.90f, 1f, Mathf.Clamp01((level - 1) / 4f));

        // --------------------------------------------------------------- early-game comfort
        // New characters get faster and earlier out-of-combat regeneration and a bonus potion drop
        // chance; all of it fades out toward level 8.
        static float EarlyComfort(int playerLevel) => Mathf.Clamp01((8f - Mathf.Max(1, playerLevel)) / 7f); // 1 at level 1 .. 0 by level 8+.
        /// <summary>
        /// Level 1 regenerates 7 % of max health per second instead of 3.5 %.
        /// </summary>
        public static float OutOfCombatRegenShare(int playerLevel) => 0.035f * (1f + EarlyComfort(playerLevel));
        /// <summary>
        /// Out-of-combat delay goes from 3 s at level 1 to 5 s from level 8.
        /// </summary>
        public static float OutOfCombatDelay(int playerLevel) => Mathf.Lerp(5f, 3f, EarlyComfort(playerLevel));
        /// <summary>
        /// 12 % at level 1, reaching 0 by level 7, a level earlier than the other comfort bonuses.
        /// </summary>
        public static float EarlyPotionDropChance(int playerLevel) => 0.12f * Mathf.Clamp01((7f - Mathf.Max(1, playerLevel)) / 6f);

        public static float EnemyArmor(int level) => 2f * Mathf.Max(1, level); // monster "damage resistance"
        public static int XpToNext(int level)
        {
            // 100 * level^1.55 XP to reach the next level.
            return Mathf.RoundToInt(100f * Mathf.Pow(Mathf.Max(1, level), 1.55f));
        }
        public static float KillTimeGrowth(int level) => KillTimeRatio * TreePowerGrowth(level);
        /// <summary>
        /// Kills needed grow by 3 per level up to 36, reached at level 10, and are divided by the
        /// kill-time growth.
        /// </summary>
        public static float KillsPerLevel(int level) => Mathf.Min(36f, 10f + 3f * (Mathf.Max(1, level) - 1)) / KillTimeGrowth(level);
        /// <summary>
        /// Level 2 needs 293 XP over about 8.97 kills, so a kill gives 33 XP. Tier scales by its
        /// square root, and at least 1 XP is always given.
        /// </summary>
        public static int XpPerKill(int level, float tierMult = 1f) => Mathf.Max(1, Mathf.RoundToInt(XpToNext(level) / KillsPerLevel(level) * Mathf.Sqrt(Mathf.Max(0.1f, tierMult))));
        // +5% per level the monster is above the player (max +25%), -12% per level below; never below 10% of base.
        public static float XpLevelFactor(int monsterLevel, int playerLevel)
        {
            int d = monsterLevel - playerLevel;
            // A monster 3 levels above gives 1.15; the bonus stops at 1.25 from 5 levels up.
            if (d >= 0) return 1f + 0.05f * Mathf.Min(d, 5);
            // 5 levels below gives 0.4; 8 or more below hits the 0.1 floor.
            return Mathf.Max(0.1f, 1f + 0.12f * d);
        }
        /// <summary>
        /// Rounded to tens with a floor of 10: half of level 2's 293 XP becomes 150.
        /// </summary>
        public static int QuestXp(int level, float fractionOfLevel) => Mathf.Max(10, Mathf.RoundToInt(XpToNext(level) * fractionOfLevel / 10f) * 10);
        /// <summary>
        /// 3 gold at level 1 and 18 at level 10.
        /// </summary>
        public static int GoldPerKill(int level) => Mathf.Max(1, Mathf.RoundToInt(2f + 1.2f * level * Mathf.Pow(1.03f, level)));
        public static int QuestGold(int level, float kills) => Mathf.Max(10, Mathf.RoundToInt(GoldPerKill(level) * kills / 5f) * 5);
        public static int PotionPrice(int level) => 10 + 3 * GoldPerKill(level); // see VendorPotionPrice()
        public static int VendorItemPrice(int level) => 20 + 9 * GoldPerKill(level);
        /// <summary>
        /// Healing is free below level 5.
        /// </summary>
        public static int HealerPrice(int level) => level < 5 ? 0 : 2 * GoldPerKill(level);
        public static float VendorRarityFactor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Magic: return 1.9f;
                case Rarity.Rare: return 3.6f;
                case Rarity.Epic: return 7f;
                case Rarity.Legendary: return 12f;
                default: return 1f;
            }
        }

        public static float VendorSlotFactor(ItemDefinition d)
        {
            if (d == null) return 1f;
            if (d.type == ItemType.Weapon) return 1.25f;
            if (d.type == ItemType.Shield || d.slot == EquipSlot.OffHand) return 0.95f;
            if (d.slot == EquipSlot.Chest) return 1f;
            return 0.85f;
        }

        public static int VendorGearPrice(ItemDefinition d, int itemLevel, Rarity r)
        {
            // A level 10 rare weapon: 182 × 3.6 × 1.25 = 819, rounded to 820.
            float raw = VendorItemPrice(Mathf.Max(1, itemLevel)) * VendorRarityFactor(r) * VendorSlotFactor(d);
            return Mathf.Max(5, Mathf.RoundToInt(raw / 5f) * 5);
        }

        public static int VendorPotionPrice(ItemDefinition d, int level)
        {
            float amt = d != null ? d.healAmount + d.manaAmount : 0f;
            // Potions restoring 150 or more in total cost 2.5 times the base price; a null
            // definition is charged the base price.
            return Mathf.Max(1, Mathf.RoundToInt(PotionPrice(level) * (amt >= 150f ? 2.5f : 1f)));
        }

        public static int VendorIronPrice(int level) => Mathf.Max(5, Mathf.RoundToInt((10f + 5f * GoldPerKill(level)) / 5f) * 5);

        public static int GemPrice(int tier, int level)
        {
            level = Mathf.Max(1, level);
            float t = 40f + 5f * GoldPerKill(level);
            // Tier is clamped to 0..2; each step folds three of the previous gem plus a
            // level-scaled extra cost with a 10 % markup. At level 1, tier 0 costs 55 and tier 1
            // costs 250.
            for (int i = 1; i <= Mathf.Clamp(tier, 0, 2); i++)
            {
                float e = (4 + 6 * (i - 1)) * GoldPerKill(level) + 50 * i;
                t = (3f * t + e) * 1.10f;
            }
            return Mathf.Max(5, Mathf.RoundToInt(t / 5f) * 5);
        }

        public static float WeaponClassFactor(WeaponClass c)
        {
            switch (c)
            {
                case WeaponClass.TwoHanded: return 1.45f;
                case WeaponClass.Spear: return 1.35f;
                case WeaponClass.Dagger: return 0.80f;
                default: return 1f;
            }
        }

        public static float ArmorSlotShare(EquipSlot s)
        {
            switch (s)
            {
                // The six body slots add up to 1.0; the off-hand share is counted on top of them.
                case EquipSlot.Chest: return 0.26f;
                case EquipSlot.Legs: return 0.19f;
                case EquipSlot.Head: return 0.15f;
                case EquipSlot.Shoulders: return 0.14f;
                case EquipSlot.Hands: return 0.13f;
                case EquipSlot.Feet: return 0.13f;
                case EquipSlot.OffHand: return 0.30f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Adds 0.08 for each step of the rarity's underlying integer value.
        /// </summary>
        public static float RarityPower(Rarity r) => 0.92f + 0.08f * (int)r;

        public static float FlatStatScale(StatType t, int level)
        {
            level = Mathf.Max(1, level);
            switch (t)
            {
                case StatType.MinDamage:
                case StatType.MaxDamage:
                case StatType.SpellPower:
                    // Ratios to the level 1 value, so modifiers keep their authored size at level
                    // 1 and grow with the matching curve.
                    return WeaponAvg(level) / WeaponAvg(1);
                case StatType.Armor:
                    return ArmorBudget(level) / ArmorBudget(1);
                case StatType.MaxHealth:
                case StatType.HealthRegen:
                case StatType.LifeOnHit:
                    return PlayerMaxHpEstimate(level) / PlayerMaxHpEstimate(1);
                case StatType.Strength:
                case StatType.Dexterity:
                case StatType.Intelligence:
                case StatType.Vitality:
                    // 1 at level 1 and about 3.59 at level 11.
                    return (1f + 0.35f * level) / 1.35f;
                case StatType.MaxMana:
                    return 1f + 0.06f * (level - 1);
                case StatType.ManaRegen:
                    return 1f + 0.02f * (level - 1);
                default:
                    return 1f;
            }
        }

        public static int ClampToBand(int level, int zoneRecommended)
        {
            int lo = Mathf.Max(1, zoneRecommended);
            // The band runs from the zone's recommended level to 7 above it, capped at the maximum
            // level; recommended 10 allows levels 10 to 17.
            int hi = Mathf.Min(MaxLevel, zoneRecommended + 7);
            return Mathf.Clamp(level, lo, hi);
        }
    }
}
