/*
 * Turns a character's class, level and stat modifiers into its final attributes, combat values and
 * regeneration, and tracks experience and level-ups. Modifiers come from gear and timed bonuses
 * and are kept in one list. Every derived property recomputes from that list on each read, so
 * nothing is cached. Damage taken sets a hurt timestamp that switches health and mana regeneration
 * between combat and out-of-combat rates. Any change to class, modifiers, level or experience
 * raises OnStatsChanged so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// One bonus to a single stat. Flat values are added to the base and Percent values scale the
    /// result; the source string groups modifiers so they can be refreshed or removed together.
    /// </summary>
    [Serializable]
    public class StatModifier
    {
        public StatType stat;
        public ModifierType type;
        public float value;
        /// <summary>
        /// Compared with plain equality for removal and refresh, so null is a valid group of its
        /// own.
        /// </summary>
        public string source;

        public StatModifier() { }

        public StatModifier(StatType stat, ModifierType type, float value, string source = null)
        {
            this.stat = stat;
            this.type = type;
            this.value = value;
            this.source = source;
        }

        public StatModifier Clone(string newSource) => new StatModifier { stat = stat, type = type, value = value, source = newSource };
        /// <summary>
        /// Scales only the value, so a +10 Flat bonus cloned with scale 0.5 becomes +5 under the
        /// new source.
        /// </summary>
        public StatModifier Clone(string newSource, float scale) => new StatModifier(stat, type, value * scale, newSource);

        public string Describe()
        {
            // Stats that are percentages by nature get the "%" prefix even when the modifier is
            // Flat.
            bool pct = type == ModifierType.Percent || StatNames.IsInherentlyPercent(stat);
            // A minus sign is never added here; FormatValue keeps it from the value. For example,
            // Percent +5 gives "+%5 " followed by the stat's label.
            return (value >= 0 ? "+" : "") + (pct ? "%" : "") + FormatValue(value) + " " + StatNames.TR(stat);
        }

        public static string FormatValue(float v)
        {
            float a = Mathf.Abs(v);
            // From 10 upward, or for whole numbers, the value is shown rounded with no decimals,
            // so 12.34 becomes "12" and 3.0 becomes "3".
            if (a >= 10f || Mathf.Approximately(a, Mathf.Round(a))) return Mathf.Round(v).ToString();
            // Smaller fractional values keep one decimal with an invariant dot, so 1.26 becomes
            // "1.3".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Derived combat/character stats: base (class) + level scaling + flat modifiers (gear).</summary>
    public class CharacterStats : MonoBehaviour
    {
        [Header("Level")] public int level = 1;

        [Header("Base attributes")]
        public float baseStrength = 12, baseDexterity = 10, baseIntelligence = 10, baseVitality = 12;
        public float perLevelStrength = 2, perLevelDexterity = 1.5f, perLevelIntelligence = 1.5f, perLevelVitality = 2f;

        [Header("Base derived")]
        public float baseHealth = 120, baseMana = 40;
        public float baseMinDamage = 3, baseMaxDamage = 6, baseAttackSpeed = 1.0f;
        public float baseCritChance = 5, baseCritDamage = 150f; // percentage of base damage (150 = +50%)
        public float baseMoveSpeed = 5.2f;
        public float baseHealthRegen = 0.4f, baseManaRegen = 2.5f;
        public float baseArmor;

        [Header("Out of combat")]
        [Tooltip("Seconds without taking damage before the out-of-combat regeneration kicks in.")]
        public float outOfCombatDelay = 5f;
        [Tooltip("Share of max HP regenerated per second out of combat.")]
        public float outOfCombatRegen = 0.035f;

        /// <summary>
        /// Every active modifier, timed ones included; the Timed entries point at the same objects,
        /// and removal matches by reference.
        /// </summary>
        readonly List<StatModifier> mods = new List<StatModifier>();
        /// <summary>
        /// Expiry record for a modifier that also sits in mods; until is in Time.time seconds.
        /// </summary>
        struct Timed { public StatModifier mod; public float until; }
        readonly List<Timed> timed = new List<Timed>();
        /// <summary>
        /// Starts far in the past, so InCombat is false from the first frame.
        /// </summary>
        float lastHurtTime = -999f;
        public ClassDefinition classDef;
        Health health;

        public IReadOnlyList<StatModifier> Modifiers => mods;
        public event Action OnStatsChanged;
        public event Action<int> OnLevelUp;

        void Awake() => health = GetComponent<Health>();

        /// <summary>
        /// Subscribes here and unsubscribes in OnDisable, so no damage callback arrives while the
        /// component is disabled.
        /// </summary>
        void OnEnable()
        {
            if (health == null) health = GetComponent<Health>();
            if (health != null) health.OnDamaged += OnHurt;
        }

        void OnDisable()
        {
            if (health != null) health.OnDamaged -= OnHurt;
        }

        void OnHurt(DamageInfo info)
        {
            // Hits of zero or less do not count as combat.
            if (info.amount > 0) lastHurtTime = Time.time;
        }

        /// <summary>Starts (or refreshes) the out-of-combat delay without dealing any damage - called
        /// when a damage-over-time mark is ticking so the player can't regen while being poisoned/burned.</summary>
        public void MarkInCombat() => lastHurtTime = Mathf.Max(lastHurtTime, Time.time - outOfCombatDelay * 0.5f);
        /// <summary>
        /// With a delay of 5, a hit at t=10 keeps the character in combat until t=15.
        /// </summary>
        public bool InCombat => Time.time - lastHurtTime < outOfCombatDelay;
        public float LastHurtTime => lastHurtTime;

        void Update()
        {
            if (timed.Count == 0) return;
            float now = Time.time;
            bool changed = false;
            // Runs backwards so RemoveAt does not skip the next entry. Several expiries in one
            // frame still raise only one change event.
            for (int i = timed.Count - 1; i >= 0; i--)
                if (timed[i].until <= now) { mods.Remove(timed[i].mod); timed.RemoveAt(i); changed = true; }
            if (changed) Changed();
        }

        // ------------------------------------------------------------- formation
        public void ApplyClass(ClassDefinition c)
        {
            // A null class clears classDef but keeps the current base values and raises no change
            // event. Crit, damage and regen bases are never copied from the class.
            classDef = c;
            if (c == null) return;
            baseStrength = c.baseStrength; baseDexterity = c.baseDexterity;
            baseIntelligence = c.baseIntelligence; baseVitality = c.baseVitality;
            perLevelStrength = c.perLevelStrength; perLevelDexterity = c.perLevelDexterity;
            perLevelIntelligence = c.perLevelIntelligence; perLevelVitality = c.perLevelVitality;
            baseHealth = c.baseHealth;
            baseMana = c.baseMana;
            Changed();
        }

        // ------------------------------------------------------------- modifiers
        public void AddModifier(StatModifier m)
        {
            if (m == null) return;
            mods.Add(m);
            Changed();
        }

        /// <summary>
        /// Raises the change event even when the list is empty or holds only nulls.
        /// </summary>
        public void AddModifiers(IEnumerable<StatModifier> list)
        {
            if (list == null) return;
            foreach (var m in list) if (m != null) mods.Add(m);
            Changed();
        }
        public void AddModifiers(params StatModifier[] list) => AddModifiers((IEnumerable<StatModifier>)list);

        /// <summary>
        /// Builds a new modifier and hands it to SetTimedModifier, so repeat calls with the same
        /// stat and source refresh the bonus instead of stacking it.
        /// </summary>
        public void AddTimedModifier(StatType stat, ModifierType type, float value, float duration, string source = "shrine")
        {
            SetTimedModifier(new StatModifier { stat = stat, type = type, value = value, source = source }, duration);
        }

        public void SetTimedModifier(StatModifier mod, float duration)
        {
            if (mod == null) return;
            // Drops an earlier timed bonus with the same stat and source. A permanent modifier
            // with that pair is left in place.
            for (int i = timed.Count - 1; i >= 0; i--)
                if (timed[i].mod.stat == mod.stat && timed[i].mod.source == mod.source) { mods.Remove(timed[i].mod); timed.RemoveAt(i); }
            mods.Add(mod);
            // Durations below 0.05 s are raised to it, so even a zero duration lasts into a later
            // frame.
            timed.Add(new Timed { mod = mod, until = Time.time + Mathf.Max(0.05f, duration) });
            Changed();
        }

        public float TimedRemaining(string source)
        {
            float r = 0f;
            // Returns the longest time left among the source's timed bonuses, or 0 when there are
            // none.
            foreach (var t in timed) if (t.mod.source == source) r = Mathf.Max(r, t.until - Time.time);
            return r;
        }

        public void RemoveModifiersFromSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return;
            // Also clears the expiry records, so Update never tries to remove these modifiers
            // again. The event fires only if mods shrank.
            timed.RemoveAll(t => t.mod.source == source);
            if (mods.RemoveAll(m => m.source == source) > 0) Changed();
        }

        /// <summary>Removes all bonuses whose source starts with a prefix.</summary>
        public void RemoveModifiersWithPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return;
            // Ordinal prefix match. Modifiers with a null source are never matched.
            timed.RemoveAll(t => t.mod.source != null && t.mod.source.StartsWith(prefix, StringComparison.Ordinal));
            if (mods.RemoveAll(m => m.source != null && m.source.StartsWith(prefix, StringComparison.Ordinal)) > 0) Changed();
        }

        /// <summary>Number of modifiers that carry the given source.</summary>
        public int CountModifiersFromSource(string source)
        {
            int n = 0;
            // Timed bonuses count too, since they also live in mods.
            for (int i = 0; i < mods.Count; i++) if (mods[i].source == source) n++;
            return n;
        }

        public void ClearModifiers()
        {
            mods.Clear();
            timed.Clear();
            Changed();
        }

        /// <summary>
        /// Every mutation ends here; derived values are read fresh afterwards.
        /// </summary>
        void Changed() => OnStatsChanged?.Invoke();

        /// <summary>
        /// Linear scan over all modifiers, repeated on every property read.
        /// </summary>
        float Flat(StatType t)
        {
            float s = 0;
            for (int i = 0; i < mods.Count; i++) if (mods[i].stat == t && mods[i].type == ModifierType.Flat) s += mods[i].value;
            return s;
        }

        float Percent(StatType t)
        {
            float s = 0;
            for (int i = 0; i < mods.Count; i++) if (mods[i].stat == t && mods[i].type == ModifierType.Percent) s += mods[i].value;
            return s;
        }

        /// <summary>
        /// Flat bonuses come before percentages: a base of 20 with +5 Flat and +10 Percent gives 25
        /// × 1.1 = 27.5.
        /// </summary>
        float Apply(StatType t, float baseValue) => (baseValue + Flat(t)) * (1f + Percent(t) / 100f);
        /// <summary>
        /// For stats that are percentages themselves, Flat and Percent values are simply added, so
        /// +3 Flat and +2 Percent crit give +5.
        /// </summary>
        float Sum(StatType t) => Flat(t) + Percent(t);

        // --------------------------------------------------------------- primaries
        public float Strength => Apply(StatType.Strength, baseStrength + perLevelStrength * (level - 1));
        /// <summary>
        /// Level scaling adds the per-level gain once per level above 1, so the default 10
        /// Dexterity at level 5 becomes 10 + 1.5 × 4 = 16 before modifiers.
        /// </summary>
        public float Dexterity => Apply(StatType.Dexterity, baseDexterity + perLevelDexterity * (level - 1));
        public float Intelligence => Apply(StatType.Intelligence, baseIntelligence + perLevelIntelligence * (level - 1));
        public float Vitality => Apply(StatType.Vitality, baseVitality + perLevelVitality * (level - 1));

        /// <summary>The attribute the class lives off (see ClassDefinition.primaryStat). Only
        /// Intelligence and Dexterity designate casters/hunters - everything else falls back to
        /// the class id, and to strength when nothing else matches.</summary>
        public StatType PrimaryStatType => PrimaryFor(classDef);

        /// <summary>
        /// Only Intelligence or Dexterity on the definition are taken as they are. Any other value
        /// falls through to a lookup by class id.
        /// </summary>
        public static StatType PrimaryFor(ClassDefinition c)
        {
            if (c == null) return StatType.Strength;
            var p = c.primaryStat;
            if (p == StatType.Intelligence || p == StatType.Dexterity) return p;
            return PrimaryFor(c.id);
        }

        /// <summary>
        /// Searches the database for any class with this id that names Intelligence or Dexterity,
        /// then tries the built-in ids, and otherwise returns Strength.
        /// </summary>
        public static StatType PrimaryFor(string classId)
        {
            var db = GameDatabase.Instance;
            if (db != null && db.classes != null && !string.IsNullOrEmpty(classId))
                foreach (var c in db.classes)
                    if (c != null && c.id == classId && (c.primaryStat == StatType.Intelligence || c.primaryStat == StatType.Dexterity))
                        return c.primaryStat;
            if (classId == "mage") return StatType.Intelligence;
            if (classId == "ranger") return StatType.Dexterity;
            return StatType.Strength;
        }

        /// <summary>
        /// Picks the matching attribute value, so a class resolving to Dexterity scales its damage
        /// off Dexterity.
        /// </summary>
        public float PrimaryStat => PrimaryStatType == StatType.Intelligence ? Intelligence
            : PrimaryStatType == StatType.Dexterity ? Dexterity : Strength;
        /// <summary>
        /// Without a class this reports "warrior".
        /// </summary>
        public string ClassId => classDef != null ? classDef.id : "warrior";

        // --------------------------------------------------------------- derived
        public float MaxHealth => Mathf.Round(Apply(StatType.MaxHealth, baseHealth + Vitality * 5f + (level - 1) * 12f));
        /// <summary>
        /// At level 1 with default values, 40 + 10 × 2 = 60 mana, rounded to a whole number after
        /// modifiers.
        /// </summary>
        public float MaxMana => Mathf.Round(Apply(StatType.MaxMana, baseMana + Intelligence * 2f + (level - 1) * 3f));
        /// <summary>
        /// Each Dexterity point adds 0.2 armor, and the result never drops below 0.
        /// </summary>
        public float Armor => Mathf.Max(0, Apply(StatType.Armor, baseArmor + Dexterity * 0.2f));

        // --------------------------------------------------------------- damage
        /// <summary>Total % damage bonus (item affix, passive skill).</summary>
        public float DamagePercent => Sum(StatType.DamagePercent);

        // Primary multiplier (see Balance.PrimaryCoefficient): Agi/Int users land exactly where Str
        // users do because their weapon base damage is sized that way (WeaponDatabase).
        public float DamageMultiplier => Balance.PrimaryMultiplier(PrimaryStat) * (1f + DamagePercent / 100f);

        /// <summary>True once the character actually wields a weapon - only then do weapon affixes (Minimum/Maximum Damage) kick in.</summary>
        public bool Armed => Flat(StatType.MaxDamage) > 0;
        // Empty-handed (bleeding-edge start, no gear) keeps the innate fist strikes below; the moment a
        // weapon is equipped (MaxDamage comes from an item) the weapon's own range takes over while the
        // bonus minimum damage affix still applies on top.
        public float WeaponMinDamage => Mathf.Max(0, (Armed ? 0 : baseMinDamage) + Flat(StatType.MinDamage)) * (1f + Percent(StatType.MinDamage) / 100f);
        /// <summary>
        /// Never below the minimum, so a large Minimum Damage affix cannot invert the roll range.
        /// </summary>
        public float WeaponMaxDamage => Mathf.Max(WeaponMinDamage, ((Armed ? 0 : baseMaxDamage) + Flat(StatType.MaxDamage)) * (1f + Percent(StatType.MaxDamage) / 100f));

        /// <summary>
        /// The displayed damage range already includes the primary-stat and percent bonus
        /// multiplier.
        /// </summary>
        public float MinDamage => WeaponMinDamage * DamageMultiplier;
        public float MaxDamage => Mathf.Max(MinDamage, WeaponMaxDamage * DamageMultiplier);

        /// <summary>
        /// Spell power has no base and comes only from modifiers.
        /// </summary>
        public float SpellPower => Mathf.Max(0, Apply(StatType.SpellPower, 0));

        /// <summary>
        /// Uses the same bounds as MinAttackSpeed and MaxAttackSpeed below.
        /// </summary>
        public float AttackSpeed => Mathf.Clamp(Apply(StatType.AttackSpeed, baseAttackSpeed), 0.5f, 1.8f);
        /// <summary>
        /// Dexterity 10 gives 5 + 0.8 = 5.8 %, and the total is capped at MaxCritChance.
        /// </summary>
        public float CritChance => Mathf.Clamp(baseCritChance + Dexterity * 0.08f + Sum(StatType.CritChance), 0f, MaxCritChance);
        /// <summary>
        /// Held at 100 or more, so a crit never deals less than a normal hit.
        /// </summary>
        public float CritDamage => Mathf.Max(100, baseCritDamage + Sum(StatType.CritDamage));
        /// <summary>
        /// The default 5.2 speed stays between 1.82 and 7.8 whatever the modifiers.
        /// </summary>
        public float MoveSpeed => Mathf.Clamp(Apply(StatType.MoveSpeed, baseMoveSpeed), baseMoveSpeed * MinMoveSpeedFactor, baseMoveSpeed * MaxMoveSpeedFactor);
        public float CooldownReduction => Mathf.Clamp(Sum(StatType.CooldownReduction), 0f, MaxCooldownReduction);
        /// <summary>
        /// At the 50 % cap, cooldowns run at half length.
        /// </summary>
        public float CooldownMultiplier => 1f - CooldownReduction / 100f;
        public float MagicFind => Mathf.Clamp(Sum(StatType.MagicFind), 0f, 300f);
        public float GoldFind => Mathf.Clamp(Sum(StatType.GoldFind), 0f, 500f);
        public float HealthRegenStat => Mathf.Max(0, Apply(StatType.HealthRegen, baseHealthRegen + Vitality * 0.02f));
        /// <summary>
        /// Out of combat it adds a share of max health per second: 180 max HP × 0.035 adds 6.3
        /// HP/s.
        /// </summary>
        public float HealthRegen => HealthRegenStat + (InCombat ? 0f : MaxHealth * outOfCombatRegen);
        public float ManaRegenStat => Mathf.Max(0, Apply(StatType.ManaRegen, baseManaRegen + Intelligence * 0.03f));
        /// <summary>
        /// Mana regeneration doubles out of combat.
        /// </summary>
        public float ManaRegen => ManaRegenStat * (InCombat ? 1f : 2f);
        /// <summary>
        /// Only Flat modifiers count; Percent ones are ignored.
        /// </summary>
        public float LifeOnHit => Mathf.Max(0, Flat(StatType.LifeOnHit));

        // --------------------------------------------------------------- caps
        public const int MaxLevel = 40;
        public const float MaxAttackSpeed = 1.8f;
        public const float MinAttackSpeed = 0.5f;
        public const float MaxCritChance = 60f;        // percent
        public const float MaxCooldownReduction = 50f; // percent; keeps short skills from uptiming
        public const float MaxMoveSpeedFactor = 1.5f;
        public const float MinMoveSpeedFactor = 0.35f;

        // --------------------------------------------------------------- progression
        public int xp;
        // Formula lives in Balance.
        public static int XpForLevel(int lvl) => Balance.XpToNext(lvl);
        public int XpToNext => XpForLevel(level);
        /// <summary>
        /// Always full at the level cap, and otherwise clamped to 0..1.
        /// </summary>
        public float XpNormalized => level >= MaxLevel ? 1f : Mathf.Clamp01((float)xp / XpToNext);

        public void AddXp(int amount)
        {
            // Zero or negative amounts and characters at the cap gain nothing.
            if (level >= MaxLevel || amount <= 0) return;
            xp += amount;
            // Excess carries over, so one large award can raise several levels. From level 1, 450
            // XP passes 100 and then 293 and ends at level 3 with 57 XP.
            while (level < MaxLevel && xp >= XpToNext)
            {
                xp -= XpToNext;
                level++;
                // Fires once per level gained, before the single stats-changed event below.
                OnLevelUp?.Invoke(level);
            }
            // Any overflow is dropped at the cap.
            if (level >= MaxLevel) xp = 0;
            Changed();
        }

        /// <summary>Clamps the saved values to current caps/curve before applying.</summary>
        public void SetLevelAndXp(int lvl, int xpValue)
        {
            level = Mathf.Clamp(lvl, 1, MaxLevel);
            // Kept at least one point below the next threshold, so loaded values never trigger a
            // level-up.
            xp = Mathf.Clamp(xpValue, 0, Mathf.Max(0, XpForLevel(level) - 1));
            Changed();
        }

        // --------------------------------------------------------------- combat math
        /// <summary>Damage of a hit with weapon percentage and optional spell scaling.</summary>
        public float RollDamage(float weaponPercent, float spellScaling, out bool crit)
        {
            // Uses the raw weapon range; the damage multiplier is applied once below to weapon and
            // spell parts together.
            float w = UnityEngine.Random.Range(WeaponMinDamage, WeaponMaxDamage) * (weaponPercent / 100f);
            float s = SpellPower * spellScaling;
            float dmg = (w + s) * DamageMultiplier;
            crit = UnityEngine.Random.value * 100f < CritChance;
            // For example, CritDamage 150 turns a crit into 1.5 times the hit.
            if (crit) dmg *= CritDamage / 100f;
            // Rounded, and at least 1 even when every input is zero.
            return Mathf.Max(1f, Mathf.Round(dmg));
        }

        public float AverageHit(float weaponPercent, float spellScaling)
        {
            float w = (WeaponMinDamage + WeaponMaxDamage) * 0.5f * (weaponPercent / 100f);
            float avg = (w + SpellPower * spellScaling) * DamageMultiplier;
            // Expected crit value: 20 % chance at 150 % crit damage multiplies by 1.1. Unlike
            // RollDamage, this is neither rounded nor floored.
            return avg * (1f + CritChance / 100f * (CritDamage / 100f - 1f));
        }

        public static float ArmorReduction(float armor, int attackerLevel) => Balance.ArmorReduction(armor, attackerLevel);
    }
}
