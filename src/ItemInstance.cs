/*
 * Turns a saved item record (definition id, rarity, level, upgrades, affixes, socketed gems,
 * optional power) into live numbers by lazily resolving its definition from GameDatabase and
 * scaling the definition's base stats. AllModifiers is the single stream of stat modifiers the
 * item grants, and PowerScore and the tooltip read the same scaled values so they stay consistent
 * with it. ItemSets holds static tables of equipment sets and special powers: it looks powers up
 * by id, counts set pieces from the loaded database and rolls a random power for new gear. Nothing
 * here changes saved fields except EnsureUid, because gem and implicit modifiers are cloned fresh
 * on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    // A concrete item the player owns and can equip: references an ItemDefinition plus a
    // rolled rarity and random bonus affixes.

    [Serializable]
    public class ItemInstance
    {
        public string uid;                       // unique per item instance (for equip slot tracking)
        public string defId;                     // GameDatabase item id
        public Rarity rarity;
        public string customName;                // overrides the definition's name when set
        public string power;                     // special power id (ItemSets.GetPower), e.g. "burn"
        public int itemLevel = 1;                // level the item's stats are scaled to
        public int upgrades;                     // blacksmith upgrade attempts that succeeded (+N)
        public int upgradeFails;                 // failed blacksmith upgrade attempts
        public int sockets;                      // number of gem slots
        /// <summary>
        /// Slot order matters: the tooltip pairs entry i with socket i, and slots past the end of
        /// this list show as empty.
        /// </summary>
        public List<string> socketedGems = new List<string>(); // gem ids in slots (in order)
        public int quantity = 1;
        /// <summary>
        /// Rolled affixes are yielded unscaled, so they keep their rolled values whatever the
        /// item's level, rarity or upgrades.
        /// </summary>
        public List<StatModifier> affixes = new List<StatModifier>();

        /// <summary>
        /// Not serialized, so after loading it starts null and is looked up again on first access.
        /// </summary>
        [NonSerialized] private ItemDefinition cachedDef;
        public ItemDefinition Def
        {
            // Lookups are retried while the database is missing or the id is unknown; once a
            // definition is found it is kept for the object's lifetime, even if defId changes
            // later.
            get
            {
                if (cachedDef == null && GameDatabase.Instance != null)
                    cachedDef = GameDatabase.Instance.GetItem(defId);
                return cachedDef;
            }
        }

        /// <summary>
        /// Falls back from customName to the definition's displayName, then to the raw defId when
        /// no definition resolves; the " +N" suffix is added only when upgrades is positive.
        /// </summary>
        public string Name =>
            (string.IsNullOrEmpty(customName) ? (Def != null ? Def.displayName : defId) : customName)
            + (upgrades > 0 ? $" +{upgrades}" : "");
        public Color Color => RarityColors.Get(rarity);
        /// <summary>
        /// The Is* flags are all false when the definition cannot be resolved.
        /// </summary>
        public bool IsEquippable => Def != null && Def.IsEquippable;
        public bool IsConsumable => Def != null && Def.type == ItemType.Consumable;
        public bool IsGem => Def != null && Def.IsGem;

        /// <summary>
        /// itemLevel is treated as already counting upgrades, so they are subtracted to get the
        /// level the base stats grow from. For example, itemLevel 10 with 3 upgrades gives 7, and
        /// the result is always clamped to the range 1..45.
        /// </summary>
        public int BaseLevel => Mathf.Clamp(itemLevel - Mathf.Max(0, upgrades), 1, 45);
        public int RequiredLevel => Def != null ? Mathf.Max(1, Def.levelReq) : 1;

        // Item power is Balance-driven: definitions describe the base shape at their own level;
        // instances scale it to their base level, then rarity and blacksmith upgrades multiply it.
        int DefLevel => Def != null ? Mathf.Max(1, Def.levelReq) : 1;
        float RarityScale => Balance.RarityPower(rarity);
        float UpgradeScale => UpgradeSystem.PowerScale(upgrades);
        /// <summary>
        /// This ratio is 1 when the base level equals the definition's own level. A definition
        /// authored at level 5 on an item with base level 12 grows by WeaponAvg(12)/WeaponAvg(5).
        /// </summary>
        float WeaponGrowth => Balance.WeaponAvg(BaseLevel) / Balance.WeaponAvg(DefLevel);
        float ArmorGrowth => Balance.ArmorBudget(BaseLevel) / Balance.ArmorBudget(DefLevel);

        /// <summary>
        /// The result is rounded to a whole number and never drops below 1 while a definition
        /// exists. MaxDamage below is floored at MinDamage, so the range can never be inverted
        /// after rounding.
        /// </summary>
        public float MinDamage => Def == null ? 0 : Mathf.Max(1f, Mathf.Round(Def.minDamage * WeaponGrowth * RarityScale * UpgradeScale));
        public float MaxDamage => Def == null ? 0 : Mathf.Max(MinDamage, Mathf.Round(Def.maxDamage * WeaponGrowth * RarityScale * UpgradeScale));
        public float AverageDamage => (MinDamage + MaxDamage) * 0.5f;
        public float Armor => Def == null ? 0 : Mathf.Round(Def.armor * ArmorGrowth * RarityScale * UpgradeScale);

        // Already-percent and ratio affixes are level-invariant.
        float ImplicitScale(StatModifier m) =>
            m.type == ModifierType.Percent || StatNames.IsInherentlyPercent(m.stat)
                ? 1f
                : Balance.FlatStatScale(m.stat, BaseLevel) / Balance.FlatStatScale(m.stat, DefLevel) * RarityScale * UpgradeScale;

        // A socketed gem's modifier as it currently applies to THIS item (gear type + the item's
        // level). Generated afresh per call, so it never dirties the saved item.
        public StatModifier GemModifier(string gemId)
        {
            var d = Def;
            // Weapons take the gem's weaponMod and every other item type takes armorMod. The gem
            // value is scaled by BaseLevel only, not by rarity or upgrades. The result is null
            // when the definition, the gem or the chosen modifier is missing.
            var g = GemSystem.Get(gemId);
            if (d == null || g == null) return null;
            var src = d.type == ItemType.Weapon ? g.weaponMod : g.armorMod;
            return src == null ? null : src.Clone(uid, GemSystem.ValueScale(src, BaseLevel));
        }

        /// <summary>
        /// This is a lazy iterator, so Def is read when enumeration starts, not when the method is
        /// called. The yield order is base damage or armor, then implicits, then affixes, then
        /// gems. Each modifier is a clone tagged with this item's uid, so callers can change it
        /// without touching the saved data.
        /// </summary>
        public IEnumerable<StatModifier> AllModifiers()
        {
            var def = Def;
            if (def == null) yield break;
            // Weapons never yield a base Armor modifier even if their definition has armor. The
            // attack speed value is yielded as a flat modifier only when it is nonzero.
            if (def.type == ItemType.Weapon)
            {
                yield return new StatModifier(StatType.MinDamage, ModifierType.Flat, MinDamage, uid);
                yield return new StatModifier(StatType.MaxDamage, ModifierType.Flat, MaxDamage, uid);
                // Weapon speed tradeoff (per-weapon config): bonus reads as "Hızlı silah", a
                // penalty as "Ağır silah" in the tooltip.
                if (def.attackSpeedBonus != 0f)
                    yield return new StatModifier(StatType.AttackSpeed, ModifierType.Flat, def.attackSpeedBonus, uid);
            }
            else if (def.armor > 0) // only items with base armor contribute armor
                yield return new StatModifier(StatType.Armor, ModifierType.Flat, Armor, uid);

            // Implicits go through ImplicitScale, so flat ones follow the level, rarity and
            // upgrade growth, while percent ones are copied at their authored value.
            foreach (var m in def.implicitMods) // class-locked items carry their own stat shape
                if (m != null) yield return m.Clone(uid, ImplicitScale(m));

            foreach (var m in affixes)
                if (m != null) yield return m.Clone(uid);

            // Socketed gems — real modifiers, recomputed per call (level-matched to this item).
            if (socketedGems != null)
                foreach (var gid in socketedGems)
                {
                    // Gems whose id or modifier cannot be resolved are skipped silently.
                    var gm = GemModifier(gid);
                    if (gm != null) yield return gm;
                }
        }

        // Tooltip lines
        public List<string> DescribeLines()
        {
            // An unresolved definition gives an empty list rather than null.
            var lines = new List<string>();
            var def = Def;
            if (def == null) return lines;

            if (def.type == ItemType.Weapon)
            {
                // Damage is shown with no decimals and matches the scaled values that AllModifiers
                // yields.
                lines.Add($"Hasar: {MinDamage:0} - {MaxDamage:0}");
                // Weapon class label.
                lines.Add(def.weaponClass == WeaponClass.TwoHanded ? "İki elli silah"
                        : def.weaponClass == WeaponClass.Spear ? "Mızrak (iki elli)"
                        : def.weaponClass == WeaponClass.Dagger ? "Hançer"
                        : def.weaponClass == WeaponClass.Staff ? "Asa (iki elli)"
                        : def.weaponClass == WeaponClass.Bow ? "Yay (iki elli)"
                        : "Tek elli silah");
                // Say it plainly what the per-weapon speed number does.
                if (def.attackSpeedBonus > 0.001f)
                    lines.Add($"<color=#A0D0FF>Hızlı silah (+%{def.attackSpeedBonus * 100f:0} saldırı hızı)</color>");
                else if (def.attackSpeedBonus < -0.001f)
                    lines.Add($"<color=#C0A080>Ağır silah (−%{-def.attackSpeedBonus * 100f:0} saldırı hızı)</color>");
            }
            else if (def.armor > 0)
                lines.Add($"Zırh: {Armor:0}");

            if (def.healAmount > 0) lines.Add($"{def.healAmount:0} Can yeniler (+%25 azami can)");
            if (def.manaAmount > 0) lines.Add($"{def.manaAmount:0} Mana yeniler");
            // The full itemLevel is printed here, including upgrades, not BaseLevel.
            if (def.IsEquippable) lines.Add($"<color=#908878>Eşya seviyesi {itemLevel}</color>");
            if (def.IsEquippable && upgrades > 0)
                lines.Add($"<color=#E5C878>Demirci +{upgrades}: taban güç +%{UpgradeSystem.BonusPercent(upgrades)}</color>");

            // Implicits are scaled the same way AllModifiers scales them, so the tooltip numbers
            // match the applied stats. Affixes get the blue tint to set them apart.
            foreach (var m in def.implicitMods) if (m != null) lines.Add(m.Clone(uid, ImplicitScale(m)).Describe());
            foreach (var m in affixes)
                if (m != null) lines.Add("<color=#8FB8FF>" + m.Describe() + "</color>");
            // Sockets: filled gems show their name + (level-matched) effect; empties are invitations.
            if (sockets > 0)
            {
                // The loop runs over the socket count, not the gem list. A filled slot whose gem
                // id no longer resolves adds no line at all, neither a gem line nor an empty-slot
                // line.
                for (int i = 0; i < sockets; i++)
                {
                    if (socketedGems != null && i < socketedGems.Count)
                    {
                        var gemDef = GemSystem.Get(socketedGems[i]);
                        var gemMod = GemModifier(socketedGems[i]);
                        if (gemDef != null)
                            lines.Add($"<color=#{ColorUtility.ToHtmlStringRGB(gemDef.color)}>• [{gemDef.name}]:</color> {(gemMod != null ? gemMod.Describe() : "")}");
                    }
                    else lines.Add("<color=#888888>• Boş yuva (demircide mücevher takılabilir)</color>");
                }
            }

            // GetPower and ItemSets.Get return null for an empty or unknown id, so items without a
            // power or set add nothing here.
            var pow = ItemSets.GetPower(power);
            if (pow != null) lines.Add($"<color=#FFA040>{pow.name}:</color> {pow.desc}");
            var set = ItemSets.Get(def.setId);
            if (set != null)
            {
                // The piece count comes from the loaded database, and every bonus tier is listed
                // whether or not it is active.
                lines.Add($"<color=#80E080>Set: {set.name} ({ItemSets.PieceCount(def.setId)} parça)</color>");
                foreach (var b in set.bonuses) lines.Add($"<color=#6FA070>  ({b.pieces}) {b.mod.Describe()}</color>");
            }
            // The usage hint is shown only for materials, and only when the hint text is not
            // empty.
            if (def.IsMaterial && !string.IsNullOrEmpty(def.useHint))
                lines.Add($"<color=#C0B090>{def.useHint}</color>");
            return lines;
        }

        // A single comparison number for an equippable item, read for the given class and level.
        public float PowerScore(ClassDefinition cls, int playerLevel)
        {
            var def = Def;
            // Non-equippable or unresolved items always score 0, so they never win a comparison
            // against real gear.
            if (def == null || !def.IsEquippable) return 0f;
            int level = Mathf.Max(1, playerLevel);
            // A null class is read as "warrior" for the class-specific SpellPower check.
            string classId = cls != null ? cls.id : "warrior";
            StatType primary = CharacterStats.PrimaryFor(cls);
            float score = 0f;

            // The base stat is scored against the level's expected value. For example, average
            // damage 50 with WeaponAvg 40 gives 125, and a +0.1 speed bonus raises it to 137.5.
            // Armor pieces score their base armor as a share of the armor budget times 30.
            if (def.type == ItemType.Weapon)
                score += AverageDamage / Balance.WeaponAvg(level) * 100f * (1f + def.attackSpeedBonus);
            else if (def.armor > 0)
                score += Armor / Mathf.Max(1f, Balance.ArmorBudget(level)) * 30f;

            // AllModifiers yields the base damage (two modifiers) or base armor (one) first; they
            // are already scored above, so the loop skips them and counts every later modifier.
            int baseMods = def.type == ItemType.Weapon ? 2 : def.armor > 0 ? 1 : 0;
            foreach (var m in AllModifiers())
            {
                if (m == null) continue;
                if (baseMods > 0) { baseMods--; continue; }
                switch (m.stat)
                {
                    case StatType.MinDamage:
                    case StatType.MaxDamage:
                        score += m.value / Balance.WeaponAvg(level) * 50f;
                        break;
                    case StatType.Armor:
                        score += m.value / Mathf.Max(1f, Balance.ArmorBudget(level)) * 30f;
                        break;
                    case StatType.DamagePercent:
                        score += m.value;
                        break;
                    case StatType.CritChance:
                        score += m.value * 0.6f;
                        break;
                    case StatType.CritDamage:
                        score += m.value * 0.12f;
                        break;
                    // Only percent attack speed counts here. The flat per-weapon speed modifier
                    // adds 0 because it is already in the weapon multiplier above.
                    case StatType.AttackSpeed:
                        score += (m.type == ModifierType.Percent ? m.value : 0f) * 0.9f;
                        break;
                    case StatType.MoveSpeed:
                        score += m.value * 0.4f;
                        break;
                    case StatType.CooldownReduction:
                        score += m.value * 0.8f;
                        break;
                    case StatType.MagicFind:
                    case StatType.GoldFind:
                        score += m.value * 0.15f;
                        break;
                    case StatType.SpellPower:
                        // Spell power counts only for the mage class. A flat value is first
                        // converted into a percent of the level's expected weapon damage.
                        if (classId == "mage")
                            score += (m.type == ModifierType.Percent ? m.value : m.value / Balance.WeaponAvg(level) * 100f) * 0.7f;
                        break;
                    case StatType.MaxHealth:
                        score += (m.type == ModifierType.Percent ? m.value : m.value / Balance.PlayerMaxHpEstimate(level) * 100f) * 0.4f;
                        break;
                    case StatType.Vitality:
                        // Each Vitality point is scored as 5 health against the estimated max HP.
                        // For example, 10 Vitality with a 500 HP estimate gives 50/500*100*0.4 =
                        // 4.
                        score += m.value * 5f / Balance.PlayerMaxHpEstimate(level) * 100f * 0.4f;
                        break;
                    case StatType.LifeOnHit:
                        score += m.value / Balance.PlayerMaxHpEstimate(level) * 100f * 3f;
                        break;
                    case StatType.HealthRegen:
                        score += m.value / Balance.PlayerMaxHpEstimate(level) * 100f * 4f;
                        break;
                    case StatType.ManaRegen:
                        score += m.value * 0.5f;
                        break;
                    case StatType.MaxMana:
                        score += m.value * 0.05f;
                        break;
                    default:
                        // Any other stat scores only when it is the class's primary stat, at 0.65
                        // per point.
                        if (m.stat == primary) score += m.value * 0.0065f * 100f;
                        break;
                }
            }
            // Any special power adds a flat 12, whatever the power is.
            if (!string.IsNullOrEmpty(power)) score += 12f;
            return score;
        }

        // -1 if weaker, 1 if stronger, 0 if equal (3% tolerance) — same class/level read for both items.
        public int CompareTo(ItemInstance other, ClassDefinition cls, int playerLevel)
        {
            // Any item is reported as stronger than no item.
            if (other == null) return 1;
            float a = PowerScore(cls, playerLevel), b = other.PowerScore(cls, playerLevel);
            // The tolerance has a 3% band plus 0.5 slack on each side. Against b = 100, a must
            // exceed 103.5 to return 1 or fall below 96.5 to return -1. Both scores use the same
            // class and level.
            if (a > b * 1.03f + 0.5f) return 1;
            if (a < b * 0.97f - 0.5f) return -1;
            return 0;
        }

        // Item-borne value excluding global upgrade/market multipliers.
        public int BaseSellValue
        {
            get
            {
                var d = Def;
                // An unresolved definition still sells for 1, so a sale never yields 0 gold.
                if (d == null) return 1;
                if (d.type == ItemType.Consumable)
                    return Mathf.Max(1, Balance.VendorPotionPrice(d, Mathf.Max(1, itemLevel)) / 5);
                if (d.IsGem) return Mathf.Max(1, d.value);
                if (d.IsMaterial) return Mathf.Max(1, d.value);
                // The rarity enum's index drives the multiplier. For example, index 2 with 2
                // upgrades gives (1 + 3) * 1.3 = 5.2 times the gold per kill at BaseLevel, and a
                // power then multiplies that by 1.5.
                float gold = Balance.GoldPerKill(BaseLevel) * (1 + (int)rarity * 1.5f) * (1f + 0.15f * upgrades);
                if (!string.IsNullOrEmpty(power)) gold *= 1.5f;
                return Mathf.Max(1, Mathf.RoundToInt(gold));
            }
        }

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, and the first 16 of them form the id.
        /// </summary>
        public static string NewUid() => Guid.NewGuid().ToString("N").Substring(0, 16);

        /// <summary>
        /// Assigns a uid only when none exists, so repeated calls return the same id and keep
        /// equip-slot tracking stable.
        /// </summary>
        public string EnsureUid()
        {
            if (string.IsNullOrEmpty(uid)) uid = NewUid();
            return uid;
        }
    }

    // ---------------------------------------------------------------------
    // Set items & special powers (procedural content on top of authored data).

    public static class ItemSets
    {
        /// <summary>
        /// A bonus whose modifier applies once the wearer reaches the given number of pieces from
        /// the same set.
        /// </summary>
        public class SetBonus
        {
            public int pieces;
            public StatModifier mod;
        }
        public class SetDef
        {
            public string id;
            public string name;
            public List<SetBonus> bonuses = new List<SetBonus>();
        }

        /// <summary>
        /// Each dictionary key equals its SetDef.id. Every set here has tiers at 2, 4 and 6 pieces.
        /// </summary>
        static readonly Dictionary<string, SetDef> sets = new Dictionary<string, SetDef>
        {
            { "ranger", new SetDef { id = "ranger", name = "Korucu Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.AttackSpeed, ModifierType.Percent, 5) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 8) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.CritChance, ModifierType.Flat, 4) } } } },
            { "shadow", new SetDef { id = "shadow", name = "Gölge Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.MaxHealth, ModifierType.Percent, 8) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 10) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.CritDamage, ModifierType.Flat, 25) } } } },
            { "crimson", new SetDef { id = "crimson", name = "Kızıl Kan Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 10) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.CritChance, ModifierType.Flat, 5) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 15) } } } },
            { "sand", new SetDef { id = "sand", name = "Kum Gezgini Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.MoveSpeed, ModifierType.Percent, 6) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.CritDamage, ModifierType.Flat, 25) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 15) } } } },
            { "frost", new SetDef { id = "frost", name = "Buzul Muhafızı Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.Armor, ModifierType.Percent, 12) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.CooldownReduction, ModifierType.Flat, 8) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 18) } } } },
            { "ember", new SetDef { id = "ember", name = "Kor Yürek Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 10) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.MaxHealth, ModifierType.Percent, 12) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 20) } } } },
            { "marsh", new SetDef { id = "marsh", name = "Bataklık Avcısı Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.MoveSpeed, ModifierType.Percent, 8) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.CritChance, ModifierType.Flat, 6) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 25) } } } },
            { "abyss", new SetDef { id = "abyss", name = "Kadim Azrail Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 15) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.CritChance, ModifierType.Flat, 8) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 30) } } } },
            { "dragon", new SetDef { id = "dragon", name = "Lav Ejderi Seti", bonuses = {
                new SetBonus { pieces = 2, mod = new StatModifier(StatType.MaxHealth, ModifierType.Percent, 10) },
                new SetBonus { pieces = 4, mod = new StatModifier(StatType.Armor, ModifierType.Percent, 15) },
                new SetBonus { pieces = 6, mod = new StatModifier(StatType.DamagePercent, ModifierType.Flat, 35) } } } }
        };

        /// <summary>
        /// Returns null for a null, empty or unknown id instead of throwing.
        /// </summary>
        public static SetDef Get(string id) => !string.IsNullOrEmpty(id) && sets.TryGetValue(id, out var s) ? s : null;
        public static IEnumerable<string> AllIds => sets.Keys;

        // How many of a set's items exist in the loaded database. Falls back to the
        // highest bonus threshold if no count is known.
        static Dictionary<string, int> pieceCounts;
        /// <summary>
        /// The cache is keyed only on the database instance and its item count. It is rebuilt when
        /// either one differs from the last count.
        /// </summary>
        static GameDatabase countedDb;
        /// <summary>
        /// -1 can never equal a real count, so the first call with a loaded database always builds
        /// the cache.
        /// </summary>
        static int countedItems = -1;
        public static int PieceCount(string id)
        {
            // An item with no set id has no pieces.
            if (string.IsNullOrEmpty(id)) return 0;
            var db = GameDatabase.Instance;
            if (db != null && (pieceCounts == null || countedDb != db || countedItems != db.items.Count))
            {
                pieceCounts = new Dictionary<string, int>();
                foreach (var it in db.items)
                    if (it != null && !string.IsNullOrEmpty(it.setId))
                        pieceCounts[it.setId] = pieceCounts.TryGetValue(it.setId, out var c) ? c + 1 : 1;
                countedDb = db;
                countedItems = db.items.Count;
            }
            // When the database has never been counted, or it holds no items of this set, the
            // highest bonus threshold is used instead. That is 6 for every set here, and 0 for an
            // unknown id.
            if (pieceCounts != null && pieceCounts.TryGetValue(id, out var n)) return n;
            var s = Get(id);
            int m = 0;
            if (s != null) foreach (var b in s.bonuses) m = Mathf.Max(m, b.pieces);
            return m;
        }

        // Special random powers: weapons get procedural effects, armor gets reactive ones.
        public class Power
        {
            public string id;
            public string name;
            public string desc;
            public bool weapon;
            /// <summary>
            /// Class powers are only offered for that class's gear, and RollPower draws from them
            /// regardless of the weapon flag.
            /// </summary>
            public string classId = ""; // "" = any class; otherwise drops only on this class's gear
            public string skillId = ""; // for class powers: the active skill this power rides
        }

        /// <summary>
        /// Ids must be unique because GetPower returns the first match. Power ids share no lookup
        /// with set ids, so "frost" in both tables does not conflict.
        /// </summary>
        static readonly Power[] powers = {
            new Power { id = "burn", name = "Alev Dili", desc = "Vuruşlar hedefi 3 saniye yakar: vuruş hasarının %40'ı ateş hasarı (tazelenir, üst üste binmez).", weapon = true },
            new Power { id = "chain", name = "Zincir Yıldırım", desc = "Vuruşların %25 ihtimalle 6 m içindeki başka bir düşmana sıçrar (%70 hasar).", weapon = true },
            new Power { id = "leech", name = "Kan Emici", desc = "Verdiğin hasarın %6'sı kadar can çalarsın.", weapon = true },
            new Power { id = "frost", name = "Buz Kalbi", desc = "Vuruşlar düşmanı 2 saniye %30 yavaşlatır.", weapon = true },
            new Power { id = "executioner", name = "Celladın Baltası", desc = "Canı %35'in altındaki düşmanlara vuruşların %50 fazladan hasar verir.", weapon = true },
            new Power { id = "stormcaller", name = "Fırtına Çağıran", desc = "Her 5. vuruşta hedefe yıldırım düşer: çevresine %150 silah hasarı.", weapon = true },
            new Power { id = "abyss_reap", name = "Ruh Biçici", desc = "Vuruşların düşmanların ruhunu zayıflatır: ek %80 karanlık hasarı ve 3 saniye savunma kırma.", weapon = true },
            new Power { id = "dragon_fury", name = "Ejder Öfkesi", desc = "Kritik vuruşlarında alana lav saçar: hedefin çevresine %120 alev hasarı ve yakma.", weapon = true },
            new Power { id = "thorns", name = "Diken Zırhı", desc = "Aldığın hasarın %30'unu saldırana geri verirsin.", weapon = false },
            new Power { id = "haste", name = "Avcının Nefesi", desc = "Her öldürmede 5 saniye +%25 saldırı hızı ve +%10 hareket hızı.", weapon = false },
            new Power { id = "second_wind", name = "İkinci Nefes", desc = "Canın %30'un altına düşünce anında %25 can yenilersin (20 saniyede bir).", weapon = false },
            new Power { id = "bulwark", name = "Sarsılmaz", desc = "Canın %50'nin altındayken zırhın %60 artar.", weapon = false },
            new Power { id = "greed", name = "Hazine Avcısının Hırsı", desc = "+%40 altın bulma ve +%30 büyülü eşya bulma.", weapon = false },
            // ---- Class powers: build around one active skill ----
            new Power { id = "whirl_vortex", name = "Girdabın Kalbi", desc = "Kasırga, 8 m içindeki düşmanları sana çeker ve onlara ek %60 hasar verir.", weapon = true, classId = "warrior", skillId = "whirlwind" },
            new Power { id = "quake_fissure", name = "Fay Hattı", desc = "Deprem Yıkımı yerde 3 saniye yanan bir yarık bırakır: saniyede %50 silah hasarı.", weapon = false, classId = "warrior", skillId = "ground_slam" },
            new Power { id = "charge_quake", name = "Deprem Hücumu", desc = "Kahraman Hücumu vardığı yerde şok dalgası yaratır: %150 hasar ve 1 saniye sersemletme.", weapon = false, classId = "warrior", skillId = "charge" },
            new Power { id = "meteor_shower", name = "Göktaşı Yağmuru", desc = "Kıyamet Meteoru'nun ardından hedefin çevresine iki küçük göktaşı daha düşer (%60 hasar).", weapon = true, classId = "mage", skillId = "meteor" },
            new Power { id = "frost_shatter", name = "Paramparça Buz", desc = "Buz Novası düşmanları 1.5 saniye dondurur; donan düşmanlar çözülürken %40 buz hasarı alır.", weapon = false, classId = "mage", skillId = "frost_nova" },
            new Power { id = "split_fireball", name = "Üçlü Alev", desc = "Alev Küresi çarptığında 2 kor parçasına bölünür ve yakındaki düşmanlara %60 hasar verir.", weapon = true, classId = "mage", skillId = "fireball" },
            new Power { id = "orb_siphon", name = "Arkana Emici", desc = "Arkan Küre'nin değdiği düşmanlar 2 saniye %30 yavaşlar; her değen düşman sana 2 mana kazandırır (küre başına en fazla 12).", weapon = false, classId = "mage", skillId = "arcane_orb" },
            new Power { id = "venom_bloom", name = "Zehir Çiçeği", desc = "Zehirli Ok'la vurulan düşman ölürse patlar: 4 m içine %200 zehir hasarı.", weapon = true, classId = "ranger", skillId = "poison_arrow" },
            new Power { id = "volley_storm", name = "Ok Seli", desc = "Yaylım Ateşi 0.35 saniye sonra ikinci bir yaylım atar (önündeki 5 düşmana %50 hasar).", weapon = true, classId = "ranger", skillId = "multishot" },
            new Power { id = "roll_arrows", name = "Takla Okları", desc = "Takla attığında (kaçınma tuşu) en yakın 3 düşmana ok fırlatırsın (%80 hasar; en fazla 4 saniyede bir).", weapon = false, classId = "ranger", skillId = "evade" },
            new Power { id = "cluster_arrow", name = "Misket Barutu", desc = "Patlayıcı Ok patlayınca çevresine 3 barut kesesi saçılır: her biri 2 m içindeki düşmanlara okun vuruşunun %50'si kadar ateş hasarı verir.", weapon = true, classId = "ranger", skillId = "explosive_arrow" },
        };

        /// <summary>
        /// Exposes the array as a read-only list for callers that enumerate every power.
        /// </summary>
        public static IReadOnlyList<Power> AllPowers => powers;
        public static Power GetPower(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var p in powers) if (p.id == id) return p;
            return null;
        }

        // Class gear strongly prefers a matching class power (70%); otherwise a generic
        // power of the right kind (weapon/armor) is picked.
        public static string RollPower(bool weapon, string classId)
        {
            // The generic pool is filtered by the weapon/armor kind, but the class pool is not, so
            // class gear can roll either kind of class power.
            var classPool = new List<Power>();
            var generic = new List<Power>();
            foreach (var p in powers)
            {
                if (string.IsNullOrEmpty(p.classId)) { if (p.weapon == weapon) generic.Add(p); }
                else if (p.classId == classId) classPool.Add(p);
            }
            // UnityEngine.Random.value is in [0, 1], so the class pool is chosen about 70% of the
            // time. For "mage", that pool holds four powers, and Range's exclusive upper bound
            // keeps the index valid.
            if (!string.IsNullOrEmpty(classId) && classPool.Count > 0 && UnityEngine.Random.value < 0.7f)
                return classPool[UnityEngine.Random.Range(0, classPool.Count)].id;
            // In the other 30%, or when there is no class or no class power, a generic power is
            // drawn. That pool holds eight weapon powers or five armor powers, and the method
            // returns null only if the pool is empty.
            if (generic.Count == 0) return null;
            return generic[UnityEngine.Random.Range(0, generic.Count)].id;
        }

        /// <summary>
        /// With no class, the class pool stays empty, so this overload always returns a generic
        /// power of the requested kind.
        /// </summary>
        public static string RollPower(bool weapon) => RollPower(weapon, null);
    }
}
