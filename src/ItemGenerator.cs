/*
 * Rolls randomised equipment from an item definition and a level: a rarity first, then bonus
 * stats, sockets, a legendary power and a display name, all derived from that rarity. Public entry
 * points resolve a minimum rarity and the player's class, then hand off to Build, which runs the
 * remaining rolls in a fixed order. Rarity odds come from BaseWeights raised by luck and damped by
 * TierScale until the level has grown into each tier. Affix values come from the Specs table,
 * scaled by a per-level budget and a rarity factor. MigrateAffixesFromV2 maps stored values from
 * the older scaling onto the same relative spot in the current ranges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public static class ItemGenerator
    {
        /// <summary>
        /// Upper bound for luck in every rarity roll; the lower bound is the 0.25 hard-coded beside
        /// it.
        /// </summary>
        public const float MaxLuck = 6f;

        /// <summary>
        /// Highest rarity a level may roll: levels 1–3 stop at Magic, 4–11 at Rare, 12–19 at Epic,
        /// and 20 and up reach Legendary.
        /// </summary>
        public static Rarity RarityCap(int level)
        {
            if (level < 4) return Rarity.Magic;
            if (level < 12) return Rarity.Rare;
            if (level < 20) return Rarity.Epic;
            return Rarity.Legendary;
        }

        /// <summary>
        /// Lowers a rarity to the level cap and never raises it; for example, Epic at level 8
        /// becomes Rare.
        /// </summary>
        public static Rarity CapRarity(Rarity r, int level) => (Rarity)Mathf.Min((int)r, (int)RarityCap(level));

        /// <summary>
        /// Damps a tier's weight as it opens: zero above the level cap, then a ramp up to full
        /// weight. Example: tier 3 at level 18 gives InverseLerp(12,24,18)=0.5, so
        /// Lerp(0.35,1,0.5)=0.675. Tiers 0 and 1 always get 1.
        /// </summary>
        private static float TierScale(int tier, int level)
        {
            if (tier > (int)RarityCap(level)) return 0f;
            switch (tier)
            {
                case 2: return Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(4f, 10f, level));
                case 3: return Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(12f, 24f, level));
                case 4: return Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(20f, 34f, level));
                default: return 1f;
            }
        }

        /// <summary>
        /// Weighted rarity roll with the level cap and tier ramp applied. A min above the cap is
        /// lowered to the cap, so the cap wins over any floor. Each weight is
        /// BaseWeights[i]·luck^(i/2). Example at luck 4, level 25: 64, 52, 30, 16, then 8·0.58≈4.6
        /// for the last tier.
        /// </summary>
        public static Rarity RollRarity(float luck, Rarity min, int level)
        {
            var cap = RarityCap(level);
            if (min > cap) min = cap;
            luck = Mathf.Clamp(luck, 0.25f, MaxLuck);
            var w = new float[(int)Rarity.Legendary + 1];
            float total = 0f;
            for (int i = 0; i <= (int)Rarity.Legendary; i++)
            {
                w[i] = i < (int)min ? 0f : BaseWeights[i] * Mathf.Pow(luck, i * 0.5f) * TierScale(i, level);
                total += w[i];
            }
            // Reached only if every allowed tier has zero weight; the floor is returned unrolled.
            if (total <= 0f) return min;

            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i <= (int)Rarity.Legendary; i++)
            {
                roll -= w[i];
                // Checking w[i] > 0 stops a zeroed tier from being picked when the roll lands
                // exactly on its boundary.
                if (roll < 0f && w[i] > 0f) return (Rarity)i;
            }
            // Fallback when float rounding leaves the roll at or above zero after the last tier.
            return min;
        }

        /// <summary>
        /// Variant with no level cap or tier ramp, so any rarity up to Legendary can come out at
        /// any level.
        /// </summary>
        public static Rarity RollRarity(float luck = 1f, Rarity min = Rarity.Common)
        {
            luck = Mathf.Clamp(luck, 0.25f, MaxLuck);
            var w = new float[(int)Rarity.Legendary + 1];
            float total = 0f;
            for (int i = 0; i < BaseWeights.Length; i++)
            {
                float v = i < (int)min ? 0f : BaseWeights[i] * Mathf.Pow(luck, i * 0.5f);
                w[Mathf.Min(i, (int)Rarity.Legendary)] = v;
                total += v;
            }
            if (total <= 0f) return min;

            float roll = UnityEngine.Random.value * total;
            // The last tier is never subtracted, so whatever is left of the roll after the lower
            // tiers falls to Legendary below.
            for (int i = 0; i < (int)Rarity.Legendary; i++)
            {
                roll -= w[i];
                if (roll < 0f && w[i] > 0f) return (Rarity)i;
            }
            return w[(int)Rarity.Legendary] > 0f
                ? Rarity.Legendary
                : (Rarity)Mathf.Max((int)min, (int)Rarity.Epic);
        }

        /// <summary>
        /// Normalised probabilities per rarity, using the same weights as the uncapped roll and no
        /// level scaling. At luck 1 the base weights add up to 100, so the result is 0.64, 0.26,
        /// 0.075, 0.02, 0.005. An all-zero total yields all zeros.
        /// </summary>
        public static float[] RarityOdds(float luck, Rarity min = Rarity.Common)
        {
            luck = Mathf.Clamp(luck, 0.25f, MaxLuck);
            var o = new float[BaseWeights.Length];
            float total = 0f;
            for (int i = 0; i < o.Length; i++)
            {
                o[i] = i < (int)min ? 0f : BaseWeights[i] * Mathf.Pow(luck, i * 0.5f);
                total += o[i];
            }
            for (int i = 0; i < o.Length; i++) o[i] = total > 0f ? o[i] / total : 0f;
            return o;
        }

        /// <summary>
        /// Returns null when there is no player, no stats or no class; downstream, a null id turns
        /// off class weighting and the guaranteed primary affix.
        /// </summary>
        private static string PlayerClassId()
        {
            var p = PlayerController.Instance;
            if (p == null || p.Stats == null || p.Stats.classDef == null) return null;
            return p.Stats.classDef.id;
        }

        // ---------------------------------------------------------------
        // Ureteici
        // ---------------------------------------------------------------

        public static ItemInstance Create(ItemDefinition def, int itemLevel,
            Rarity? forced = null, float luck = 1f)
        {
            if (def == null) return null;
            // A forced rarity skips the roll and the level cap; the next line still lifts it to
            // the definition's minimum.
            var r = forced ?? RollRarity(luck, def.minRarity, itemLevel);
            if (r < def.minRarity) r = def.minRarity;
            return Build(def, itemLevel, r, PlayerClassId());
        }

        /// <summary>
        /// Rolls with a caller floor merged with def.minRarity; RollRarity still lowers that floor
        /// to the level cap.
        /// </summary>
        public static ItemInstance CreateWithFloor(ItemDefinition def, int itemLevel,
            Rarity floor, float luck = 1f)
        {
            if (def == null) return null;
            var min = (Rarity)Mathf.Max((int)def.minRarity, (int)floor);
            return Build(def, itemLevel, RollRarity(luck, min, itemLevel), PlayerClassId());
        }

        /// <summary>
        /// Main loot-drop path. Non-equippable items skip luck, the ledger and the roll, and come
        /// out at their own minimum rarity.
        /// </summary>
        public static ItemInstance CreateDrop(ItemDefinition def, int itemLevel, float luck,
            Rarity floor = Rarity.Common)
        {
            if (def == null) return null;
            if (!def.IsEquippable)
                return Create(def, itemLevel, (Rarity?)def.minRarity);

            var p = PlayerController.Instance;
            if (p != null && p.Stats != null)
            {
                // Item level is held to at most two above the player's level. Magic find
                // multiplies luck: 50 magic find gives luck × 1.5, still clamped to MaxLuck inside
                // the roll.
                itemLevel = Mathf.Min(itemLevel, p.Stats.level + 2);
                luck *= 1f + p.Stats.MagicFind / 100f;
            }
            // The floor passed on is the higher of the definition's and the caller's;
            // LootLedger.DropFloor turns it and the level into the minimum the roll uses.
            floor = LootLedger.DropFloor((Rarity)Mathf.Max((int)def.minRarity, (int)floor), itemLevel);
            var e = Build(def, itemLevel, RollRarity(luck, floor, itemLevel), PlayerClassId());
            // The drop is recorded with its final rarity only after it is built, so the ledger
            // sees each equippable drop once.
            LootLedger.RecordDrop(e.rarity, itemLevel);
            return e;
        }

        /// <summary>
        /// Assembles the instance. Item level is raised to the definition's level requirement and
        /// then clamped to 1–42. Rarity is set before the affix, socket, power and name rolls
        /// because each one reads it.
        /// </summary>
        private static ItemInstance Build(ItemDefinition def, int itemLevel, Rarity rarity, string classId)
        {
            if (itemLevel < def.levelReq) itemLevel = def.levelReq;
            itemLevel = Mathf.Clamp(itemLevel, 1, 42);
            var it = new ItemInstance{uid = ItemInstance.NewUid(), defId = def.id, itemLevel = itemLevel, quantity = 1};

            // Tüketiciler (iksir/yemek) ve taşlar (craft materyali) rarity'den yoksundurlar;
            // affix rollamazlar, minRarity'de kayıtlı kalırlar.
            if (!def.IsEquippable) { it.rarity = def.minRarity; return it; }

            it.rarity = rarity;
            RollAffixes(it, def, classId);
            it.sockets = RollSockets(it.rarity, def);
            if (it.rarity == Rarity.Legendary) it.power = ItemSets.RollPower(def.type == ItemType.Weapon, classId);
            it.customName = BuildName(it, def);
            return it;
        }

        /// <summary>
        /// Socket count by rarity, limited to 2 on weapons, shields, chest, head and legs and to 1
        /// elsewhere.
        /// </summary>
        private static int RollSockets(Rarity r, ItemDefinition def)
        {
            int cap = def.type == ItemType.Weapon || def.slot == EquipSlot.Chest ||
                      def.slot == EquipSlot.Head  || def.slot == EquipSlot.Legs  || def.type == ItemType.Shield ? 2 : 1;
            int n;
            switch (r)
            {
                case Rarity.Magic:     n = UnityEngine.Random.value < 0.25f ? 1 : 0; break;
                // Two separate draws: 15% for two sockets, otherwise 60% for one. Overall that is
                // 15% two, 51% one and 34% none.
                case Rarity.Rare:      n = UnityEngine.Random.value < 0.15f ? 2 : UnityEngine.Random.value < 0.6f ? 1 : 0; break;
                case Rarity.Epic:      n = UnityEngine.Random.value < 0.5f ? 2 : 1; break;
                case Rarity.Legendary: n = 2; break;
                default:               n = 0; break;
            }
            return Mathf.Min(n, cap);
        }

        /// <summary>
        /// Integer Random.Range excludes its upper bound: Magic rolls 1–2 affixes, Rare 2–3, Epic
        /// 3–4 and Legendary 4–5. Common gets none.
        /// </summary>
        private static int AffixCount(Rarity r)
        {
            return r switch
            {
                Rarity.Magic     => UnityEngine.Random.Range(1, 3),
                Rarity.Rare      => UnityEngine.Random.Range(2, 4),
                Rarity.Epic      => UnityEngine.Random.Range(3, 5),
                Rarity.Legendary => UnityEngine.Random.Range(4, 6),
                _                => 0
            };
        }

        /// <summary>
        /// Maps a definition onto one Slots flag for matching against spec masks. Weapon and shield
        /// types win over the equip slot, and OffHand counts as Shield. Slots.None matches no spec,
        /// which leaves the affix pool empty.
        /// </summary>
        private static Slots SlotOf(ItemDefinition def)
        {
            if (def.type == ItemType.Weapon) return Slots.Weapon;
            if (def.type == ItemType.Shield) return Slots.Shield;
            switch (def.slot)
            {
                case EquipSlot.Head:      return Slots.Head;
                case EquipSlot.Shoulders: return Slots.Shoulders;
                case EquipSlot.Chest:     return Slots.Chest;
                case EquipSlot.Hands:     return Slots.Hands;
                case EquipSlot.Legs:      return Slots.Legs;
                case EquipSlot.Feet:      return Slots.Feet;
                case EquipSlot.OffHand:   return Slots.Shield;
                default:                  return Slots.None;
            }
        }

        /// <summary>
        /// Multiplier for Percent-budget affixes, which ignore level. Example: weapon crit damage
        /// rolled 5–10 becomes 10–20 on a Legendary.
        /// </summary>
        private static float RarityPercentFactor(Rarity r) => r switch { Rarity.Rare => 1.3f, Rarity.Epic => 1.6f, Rarity.Legendary => 2f, _ => 1f };

        /// <summary>
        /// Multiplies a spec's pick weight by class fit; a result of 0 drops the stat from the pool
        /// entirely. Example: for "mage", Strength and Dexterity vanish, Intelligence doubles and
        /// damage halves. With no class, every stat keeps weight 1.
        /// </summary>
        private static float ClassWeight(StatType s, string classId)
        {
            if (string.IsNullOrEmpty(classId)) return 1f;
            switch (s)
            {
                case StatType.Strength:     return classId == "warrior" ? 2f : 0f;
                case StatType.Dexterity:    return classId == "ranger" ? 2f : classId == "warrior" ? 0.4f : 0f;
                case StatType.Intelligence: return classId == "mage" ? 2f : 0f;
                case StatType.SpellPower:   return classId == "mage" ? 1f : 0f;
                case StatType.MaxMana:      return classId == "mage" ? 1.2f : 0.5f;
                case StatType.ManaRegen:    return classId == "mage" ? 1.2f : 0.6f;
                case StatType.MinDamage:
                case StatType.MaxDamage:    return classId == "mage" ? 0.5f : 1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Per-level base that non-percent affixes scale from. Attribute is 1+0.35·level, so 8 at
        /// level 20. ManaRegen is 1 at level 1 and grows 0.02 per level. Health, armor and weapon
        /// figures come from Balance.
        /// </summary>
        private static float BudgetValue(Budget b, int level)
        {
            switch (b)
            {
                case Budget.Attribute: return 1f + 0.35f * level;
                case Budget.Health:    return Balance.PlayerMaxHpEstimate(level);
                case Budget.Armor:     return Balance.ArmorBudget(level);
                case Budget.Weapon:    return Balance.WeaponAvg(level);
                case Budget.ManaRegen: return 1f + 0.02f * (level - 1);
                case Budget.MaxMana:   return 6f + 0.35f * level;
                default: return 1f;
            }
        }

        /// <summary>
        /// Float Random.Range includes both ends. Percent specs use lo–hi as the raw value before
        /// the rarity factor; other specs use lo–hi as a fraction of the level budget, then apply
        /// Balance.RarityPower.
        /// </summary>
        private static float RollValue(AffixSpec spec, int level, Rarity r)
        {
            float v;
            if (spec.budget == Budget.Percent)
                v = UnityEngine.Random.Range(spec.lo, spec.hi) * RarityPercentFactor(r);
            else
                v = BudgetValue(spec.budget, level) * UnityEngine.Random.Range(spec.lo, spec.hi) * Balance.RarityPower(r);
            return RoundAffix(spec.stat, v);
        }

        /// <summary>
        /// Regens, crit chance, life on hit and any value under 10 keep one decimal and are raised
        /// to at least 0.1; larger values round to whole numbers. Examples: 7.46→7.5, 0.03→0.1,
        /// 23.6→24.
        /// </summary>
        private static float RoundAffix(StatType s, float v)
        {
            if (s == StatType.HealthRegen || s == StatType.ManaRegen || s == StatType.CritChance ||
                s == StatType.LifeOnHit || Mathf.Abs(v) < 10f)
                return Mathf.Max(0.1f, Mathf.Round(v * 10f) / 10f);
            return Mathf.Round(v);
        }

        /// <summary>
        /// Builds a weighted pool of specs whose slot mask covers the item and whose class-adjusted
        /// weight is positive. It then draws without replacement up to the affix count, stopping
        /// early when the pool runs out.
        /// </summary>
        private static void RollAffixes(ItemInstance it, ItemDefinition def, string classId)
        {
            int count = AffixCount(it.rarity);
            if (count <= 0) return;

            var slot = SlotOf(def);
            var pool = new List<AffixSpec>();
            var weights = new List<float>();
            foreach (var spec in Specs)
            {
                if ((spec.slots & slot) == 0) continue;
                float w = spec.weight * ClassWeight(spec.stat, classId);
                if (w <= 0f) continue;
                pool.Add(spec);
                weights.Add(w);
            }

            // Epic and above guarantee the class's primary stat when it is in the pool. That affix
            // uses up one of the rolled count.
            if (it.rarity >= Rarity.Epic && !string.IsNullOrEmpty(classId))
            {
                StatType primary = CharacterStats.PrimaryFor(classId);
                int idx = pool.FindIndex(p => p.stat == primary);
                if (idx >= 0)
                {
                    AddAffix(it, pool[idx]);
                    pool.RemoveAt(idx);
                    weights.RemoveAt(idx);
                    count--;
                }
            }

            for (int k = 0; k < count && pool.Count > 0; k++)
            {
                float total = 0f;
                foreach (var w in weights) total += w;
                float roll = UnityEngine.Random.value * total;
                // Defaults to the last entry in case float rounding leaves the roll just above
                // zero after the loop.
                int pick = pool.Count - 1;
                for (int i = 0; i < pool.Count; i++)
                {
                    roll -= weights[i];
                    if (roll <= 0f) { pick = i; break; }
                }
                var chosen = pool[pick];
                AddAffix(it, chosen);
                // Removes every remaining spec for the chosen stat, so no stat appears twice on
                // one item. The loop runs backwards so the removals do not shift the indices still
                // to be visited.
                for (int i = pool.Count - 1; i >= 0; i--)
                {
                    if (pool[i].stat == chosen.stat)
                    {
                        pool.RemoveAt(i);
                        weights.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// The value is rolled from the item's BaseLevel and rarity, and the item uid is the
        /// modifier's source.
        /// </summary>
        private static void AddAffix(ItemInstance it, AffixSpec spec)
        {
            it.affixes.Add(new StatModifier(spec.stat, spec.type, RollValue(spec, it.BaseLevel, it.rarity), it.uid));
        }

        /// <summary>
        /// Rescales stored affixes from the old formula, which scaled by item level and rarity
        /// index. Each value's position t within the old range is kept and reapplied to the current
        /// spec range. Example: item level 11 at rarity index 2 gives oldScale 1.8·1.3=2.34.
        /// Strength on armour then spans 4.68–18.72, so 11.7 gives t=0.5, which maps to
        /// Lerp(0.5,1,0.5)=0.75 of the current budget.
        /// </summary>
        public static void MigrateAffixesFromV2(ItemInstance it)
        {
            var def = it != null ? it.Def : null;
            if (def == null || it.affixes == null || it.affixes.Count == 0) return;

            float oldScale = (1f + 0.08f * (it.itemLevel - 1)) * (1f + 0.15f * (int)it.rarity);
            var slot = SlotOf(def);
            foreach (var mod in it.affixes)
            {
                if (mod == null) continue;
                OldRange(mod.stat, def.type == ItemType.Weapon, out float lo, out float hi);
                float t = hi > lo ? Mathf.Clamp01(Mathf.InverseLerp(lo * oldScale, hi * oldScale, mod.value)) : 0.5f;

                // Prefers a spec whose slot mask fits the item; otherwise it takes the first spec
                // for the stat. A stat with no spec keeps its old value and type.
                AffixSpec? match = null;
                foreach (var spec in Specs)
                {
                    if (spec.stat == mod.stat && (spec.slots & slot) != 0) { match = spec; break; }
                }
                if (!match.HasValue)
                {
                    foreach (var spec in Specs)
                    {
                        if (spec.stat == mod.stat) { match = spec; break; }
                    }
                }
                if (!match.HasValue) continue;

                var s = match.Value;
                float v = s.budget == Budget.Percent
                    ? Mathf.Lerp(s.lo, s.hi, t) * RarityPercentFactor(it.rarity)
                    : BudgetValue(s.budget, it.BaseLevel) * Mathf.Lerp(s.lo, s.hi, t) * Balance.RarityPower(it.rarity);
                mod.value = RoundAffix(mod.stat, v);
                // The modifier type is overwritten as well, so it follows the current spec table.
                mod.type = s.type;
            }
        }

        /// <summary>
        /// Ranges of the old format, before level and rarity scaling. Stats not listed here, such
        /// as cooldown reduction or magic find, fall back to 1–10. Every branch keeps hi above lo.
        /// </summary>
        private static void OldRange(StatType s, bool weapon, out float lo, out float hi)
        {
            lo = 1f;
            hi = 10f;
            switch (s)
            {
                case StatType.DamagePercent:
                    if (weapon) { lo = 5f; hi = 20f; } else { lo = 2f; hi = 6f; }
                    break;
                case StatType.MinDamage:   lo = 2f;  hi = 6f;  break;
                case StatType.MaxDamage:   lo = 3f;  hi = 9f;  break;
                case StatType.CritChance:
                    if (weapon) { lo = 2f; hi = 6f; } else { lo = 1f; hi = 3f; }
                    break;
                case StatType.CritDamage:  lo = 10f; hi = 30f; break;
                case StatType.AttackSpeed: lo = 5f;  hi = 15f; break;
                case StatType.Strength:
                case StatType.Dexterity:
                case StatType.Intelligence:
                    if (weapon) { lo = 3f; hi = 10f; } else { lo = 2f; hi = 8f; }
                    break;
                case StatType.Vitality:    lo = 3f;  hi = 10f; break;
                case StatType.LifeOnHit:
                    if (weapon) { lo = 1f; hi = 4f; } else { lo = 1f; hi = 3f; }
                    break;
                case StatType.SpellPower:
                    if (weapon) { lo = 4f; hi = 12f; } else { lo = 3f; hi = 9f; }
                    break;
                case StatType.Armor:       lo = 3f;  hi = 12f; break;
                case StatType.MaxHealth:   lo = 10f; hi = 45f; break;
                case StatType.MaxMana:     lo = 8f;  hi = 30f; break;
                case StatType.HealthRegen:
                case StatType.ManaRegen:   lo = 0.5f; hi = 2.5f; break;
                case StatType.MoveSpeed:   lo = 3f;  hi = 8f;  break;
            }
        }

        /// <summary>
        /// Fixed-name and set items keep the definition name. Otherwise the name form depends on
        /// rarity: one prefix for Magic, two for Rare, a title for Epic and a unique name with the
        /// base in brackets for Legendary. Common keeps the plain name.
        /// </summary>
        private static string BuildName(ItemInstance it, ItemDefinition def)
        {
            if (def.fixedName || !string.IsNullOrEmpty(def.setId)) return def.displayName;
            switch (it.rarity)
            {
                case Rarity.Magic:
                    return MagicPrefixes[UnityEngine.Random.Range(0, MagicPrefixes.Length)] + " " + def.displayName;
                case Rarity.Rare:
                    return RarePrefixes[UnityEngine.Random.Range(0, RarePrefixes.Length)] + " " +
                           MagicPrefixes[UnityEngine.Random.Range(0, MagicPrefixes.Length)] + " " + def.displayName;
                case Rarity.Epic:
                    return EpicTitles[UnityEngine.Random.Range(0, EpicTitles.Length)] + " - " + def.displayName;
                case Rarity.Legendary:
                    return LegendaryNames[UnityEngine.Random.Range(0, LegendaryNames.Length)] + " (" + def.displayName + ")";
                default:
                    return def.displayName;
            }
        }

        /// <summary>
        /// Indexed by rarity; the weights total 100, so at luck 1 they read directly as percent
        /// chances.
        /// </summary>
        private static readonly float[] BaseWeights = { 64f, 26f, 7.5f, 2f, 0.5f };

        private static readonly string[] MagicPrefixes =
        {
            "Keskin", "Sağlam", "Hızlı", "Kadim", "Parlak", "Vahşi", "Soğuk", "Ateşli", "Kurnaz", "Cesur", "Sert", "Uğurlu"
        };

        private static readonly string[] RarePrefixes =
        {
            "Kartal", "Kurt", "Ejder", "Fırtına", "Gölge", "Şafak", "Alev", "Buz", "Yıldırım", "Taş", "Kuzgun", "Ay"
        };

        private static readonly string[] EpicTitles =
        {
            "Kralın Mirası", "Gece Avcısı", "Güneş Bekçisi", "Kan Yemini", "Zaman Yarığı", "Kuzey Rüzgarı", "Kayıp Lejyon", "Son Nöbet"
        };

        private static readonly string[] LegendaryNames =
        {
            "Gölgeyaran", "Ejderdişi", "Fırtınagöz", "Kutsal Yemin", "Kanlı Çığlık", "Sonsuz Gece",
            "Şafak Kıran", "Cehennem Dili", "Kül Taç", "Yıldız Düşüren", "Buzkıran", "Ruh Biçen"
        };

        // ------------------------------------------------------------------
        // Spec havuzu
        // ------------------------------------------------------------------

        private static readonly AffixSpec[] Specs =
        {
            new AffixSpec(StatType.Strength,          ModifierType.Flat,    Budget.Attribute, 0.5f,   1f,     Slots.Any,       1f),
            new AffixSpec(StatType.Dexterity,         ModifierType.Flat,    Budget.Attribute, 0.5f,   1f,     Slots.Any,       1f),
            new AffixSpec(StatType.Intelligence,      ModifierType.Flat,    Budget.Attribute, 0.5f,   1f,     Slots.Any,       1f),
            new AffixSpec(StatType.Vitality,          ModifierType.Flat,    Budget.Attribute, 0.5f,   1f,     Slots.Armor,     1.2f),
            new AffixSpec(StatType.MaxHealth,         ModifierType.Flat,    Budget.Health,    0.04f,  0.08f,  Slots.Armor,     1.3f),
            new AffixSpec(StatType.Armor,             ModifierType.Flat,    Budget.Armor,     0.05f,  0.1f,   Slots.Armor,     1f),
            new AffixSpec(StatType.HealthRegen,       ModifierType.Flat,    Budget.Health,    0.003f, 0.006f, Slots.Armor,     0.7f),
            new AffixSpec(StatType.LifeOnHit,         ModifierType.Flat,    Budget.Health,    0.003f, 0.006f, Slots.Weapon | Slots.Hands, 0.9f),
            new AffixSpec(StatType.MaxMana,           ModifierType.Flat,    Budget.MaxMana,   0.8f,   1.5f,   Slots.Armor,     0.5f),
            new AffixSpec(StatType.ManaRegen,         ModifierType.Flat,    Budget.ManaRegen, 0.6f,   1.4f,   Slots.Any,       0.6f),
            new AffixSpec(StatType.MinDamage,         ModifierType.Flat,    Budget.Weapon,    0.04f,  0.08f,  Slots.Weapon,    1f),
            new AffixSpec(StatType.MaxDamage,         ModifierType.Flat,    Budget.Weapon,    0.06f,  0.12f,  Slots.Weapon,    1f),
            new AffixSpec(StatType.SpellPower,        ModifierType.Flat,    Budget.Weapon,    0.08f,  0.16f,  Slots.Weapon,    1.3f),
            new AffixSpec(StatType.SpellPower,        ModifierType.Flat,    Budget.Weapon,    0.03f,  0.06f,  Slots.Armor,     0.8f),
            new AffixSpec(StatType.DamagePercent,     ModifierType.Flat,    Budget.Percent,   3f,     5f,     Slots.Weapon,    1.3f),
            new AffixSpec(StatType.DamagePercent,     ModifierType.Flat,    Budget.Percent,   1.5f,   3f,     Slots.Shoulders | Slots.Chest | Slots.Legs, 1f),
            new AffixSpec(StatType.AttackSpeed,       ModifierType.Percent, Budget.Percent,   3f,     5f,     Slots.Weapon,    1f),
            new AffixSpec(StatType.AttackSpeed,       ModifierType.Percent, Budget.Percent,   2f,     3.5f,   Slots.Hands,     1f),
            new AffixSpec(StatType.CritChance,        ModifierType.Flat,    Budget.Percent,   1f,     2f,     Slots.Weapon,    1f),
            new AffixSpec(StatType.CritChance,        ModifierType.Flat,    Budget.Percent,   0.5f,   1.2f,   Slots.Head | Slots.Hands, 1f),
            new AffixSpec(StatType.CritDamage,        ModifierType.Flat,    Budget.Percent,   5f,     10f,    Slots.Weapon,    1f),
            new AffixSpec(StatType.CritDamage,        ModifierType.Flat,    Budget.Percent,   4f,     8f,     Slots.Head | Slots.Hands, 1f),
            new AffixSpec(StatType.MoveSpeed,         ModifierType.Percent, Budget.Percent,   3f,     4.5f,   Slots.Feet,      1.5f),
            new AffixSpec(StatType.CooldownReduction, ModifierType.Flat,    Budget.Percent,   2f,     3f,     Slots.Weapon | Slots.Head | Slots.Shoulders, 0.8f),
            new AffixSpec(StatType.MagicFind,         ModifierType.Flat,    Budget.Percent,   3f,     6f,     Slots.Armor,     0.5f),
            new AffixSpec(StatType.GoldFind,          ModifierType.Flat,    Budget.Percent,   5f,     10f,    Slots.Armor,     0.5f),
        };

        /// <summary>
        /// One row of the affix table. lo/hi are either a fraction of the level budget or, for
        /// Percent, the raw range. slots is the mask of item slots the row can roll on, and weight
        /// is its relative pick chance before class weighting.
        /// </summary>
        private struct AffixSpec
        {
            public StatType stat;
            public ModifierType type;
            public Budget budget;
            public float lo;
            public float hi;
            public Slots slots;
            public float weight;

            public AffixSpec(StatType s, ModifierType t, Budget b, float lo, float hi, Slots slots, float weight = 1f)
            {
                stat = s;
                type = t;
                budget = b;
                this.lo = lo;
                this.hi = hi;
                this.slots = slots;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Chooses the per-level base a spec scales from; Percent means no level scaling at all.
        /// </summary>
        private enum Budget
        {
            Percent = 0,
            Attribute = 1,
            Health = 2,
            Armor = 3,
            Weapon = 4,
            ManaRegen = 5,
            MaxMana = 6,
        }

        /// <summary>
        /// Single-bit flags so a spec can list several slots. Armor excludes Weapon and Shield, so
        /// shields only roll Any specs: Strength, Dexterity, Intelligence and ManaRegen.
        /// </summary>
        [Flags]
        private enum Slots
        {
            None = 0,
            Weapon = 1, Shield = 2,
            Head = 4, Shoulders = 8, Chest = 16, Hands = 32, Legs = 64, Feet = 128,
            Armor = Head | Shoulders | Chest | Hands | Legs | Feet,      // 254
            /// <summary>
            /// Covers all eight bits, including Weapon and Shield.
            /// </summary>
            Any = 255,
        }
    }
}
