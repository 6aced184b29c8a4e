/*
 * Holds the tuning data for one skill as a ScriptableObject asset, with SkillKind choosing which
 * group of delivery fields applies. Nearly everything here is public fields read by other code.
 * The only logic is a lookup of a per-class evade variant and two rank formulas that scale damage
 * and cooldown linearly from rank 1. Ranks at or below 1 give the base values, because the rank
 * offset is clamped at zero.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// A skill definition. Each skill is its own asset, filled in per skill in the inspector.
    /// </summary>
    [CreateAssetMenu(menuName = "MMO/Skill Definition")]
    public class SkillDefinition : ScriptableObject
    {
        /// <summary>
        /// IsEvade compares this text against "evade", so the exact id decides whether the skill
        /// counts as the evade skill.
        /// </summary>
        public string id;
        public string displayName;
        public Color iconColor = Color.white;
        public string iconGlyph = "";
        [TextArea] public string description;
        public Sprite icon;

        [Header("Progression")]
        public int unlockLevel = 1;
        public int maxRank = 5;
        public float rankDamageBonus;              // % more damage per rank above 1
        public float rankCooldownReduction;        // % less cooldown per rank above 1
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public WeaponClass[] requiredWeapons = new WeaponClass[0];

        [Header("Cast")]
        public SkillKind kind = SkillKind.MeleeCone;
        public bool isBasicAttack;                 // the bar's Attack button casts this skill
        public bool requiresShield;


        /// <summary>
        /// Base cooldown before rank scaling; CooldownAtRank derives the per-rank value from this
        /// field and rankCooldownReduction.
        /// </summary>
        public float cooldown = 1f;
        public int charges = 1;             // max stored casts before cooldown locks it (1 = classic)
        public float manaCost;
        public float range = 2.4f;
        public float lineWidth;             // >0 casts a rectangle `range` long instead of a cone
        public float coneAngle = 110f;
        public int maxTargets = 8;

        [Header("Damage")]
        public float weaponDamagePercent = 100f;
        public float spellScaling;          // extra fraction of SPELL (INT-based spell power), where noted
        public Element element = Element.None;
        public float stagger = 0.4f;
        public float slowPercent;
        public float slowDuration;
        public float knockback;
        public float stunDuration;
        public bool heavy;                  // super armour
        public float resourceOnHit;

        [Header("Damage over time")]
        public DotType dot = DotType.None;
        public float dotPercent;
        public float dotDuration;
        public int dotMaxStacks = 1;

        public ModifierType buffType;       // buff on self (Self target)
        [Header("Buff")]
        public StatType buffStat = StatType.DamagePercent;
        public float buffValue;
        public float buffDuration;
        public StatType buffStat2 = StatType.MoveSpeed;
        public ModifierType buffType2 = ModifierType.Percent;
        public float buffValue2;

        public float healPercent;           // of max HP
        public float shieldPercent;         // absorb, of max HP

        [Header("Animation")]
        public string animTrigger = "Attack";
        public string[] animVariants;       // 1H variants
        public string[] animVariants2H;     // 2H variants
        public ComboStep[] combo1H;         // full-body combo chain - 1H weapons
        public ComboStep[] combo2H;         //                       - 2H weapons
        public ComboStep[] comboSpear;      //                       - spear
        public float animSpeed = 1f;
        public float hitDelay = 0.3f;       // damage lands this far into the swing
        public float lockDuration = 0.55f;  // can't act for this long
        public float recovery = 0.18f;
        public bool faceTarget = true;

        public bool weaponSkill;          // shown on the weapon strip, not the skill bar
        [Range(0f, 1f)] public float castMoveFactor;   // move speed while casting (0 = rooted, 1 = unchanged)

        [Header("Projectile / Dash")]
        public float projectileSpeed = 16f;
        public float projectileLifetime = 1.2f;
        public float spreadAngle;           // >0 fans `projectileCount` shots across this angle (multishot)
        public float explosionRadius = 2.5f;
        public int projectileCount = 1;
        public DashStyle dashStyle = DashStyle.PlayerDash;
        public float dashDistance = 5f;
        public float dashDuration = 0.3f;
        public float iframes;
        public bool knockbackImmune;       // immune to own knockback (charge skills)

        [Header("Channel")]
        public float channelDuration;
        public bool pierce;
        public bool homing;
        public float projectileRadius;      // >0 starts the shot as a wider bolt (drawn radius)
        public float tickInterval = 0.3f;
        public float pullStrength;          // channel: inward drag on targets
        [Range(0f, 1f)] public float channelMoveFactor;   // move speed while channelling

        [Header("Chain")]
        public int chainCount;
        public float chainRange = 6f;
        public float chainFalloff = 0.15f;

        public float radius = 3f;
        [Header("Area")]
        public float telegraph;
        public bool noInitialHit;           // no hit on cast, ticks only

        [Header("Lingering area")]
        public float lingerDuration;
        public float lingerTickPercent = 30f;
        public float lingerTickInterval = 0.5f;

        [Header("VFX")]
        public Color vfxColor = Color.white;
        public string vfxStyle = "slash";

        /// <summary>
        /// Both requirement texts always return an empty string whatever the skill's fields hold.
        /// </summary>
        public string ShortRequirementText() => "";
        public string RequirementText() => "";

        [Header("Evade (id \"evade\" only)")]
        public EvadeVariant[] evadeVariants = new EvadeVariant[0];

        /// <summary>True for dash skills.</summary>
        public bool IsMobility => kind == SkillKind.Dash;
        /// <summary>
        /// The id match is exact and case-sensitive. TryGetEvadeVariant does not consult this, so
        /// variants filled in on any other skill are still found.
        /// </summary>
        public bool IsEvade => id == "evade";

        /// <summary>The per-class variant for this skill, if it has one.</summary>
        public bool TryGetEvadeVariant(string classId, out EvadeVariant v)
        {
            // v must be assigned on every return path of an out parameter, including the early
            // false returns, so it is set to default first.
            v = default;
            // A null array, or a null or empty classId, returns false without scanning.
            if (evadeVariants == null || string.IsNullOrEmpty(classId)) return false;
            // Linear scan in array order; if two entries share a classId, the first one wins.
            for (int i = 0; i < evadeVariants.Length; i++)
                if (evadeVariants[i].classId == classId) { v = evadeVariants[i]; return true; }
            return false;
        }

        /// <summary>
        /// Example: rankDamageBonus 10 at rank 3 gives 1 + 0.10 × 2 = 1.2; rank 1, 0 or negative
        /// gives exactly 1.
        /// </summary>
        public float DamageMultiplierAtRank(int rank) =>
            1f + rankDamageBonus / 100f * Mathf.Max(0, rank - 1);

        /// <summary>
        /// Example: cooldown 8, rankCooldownReduction 5, rank 5 gives 8 × (1 − 0.05 × 4) = 6.4. The
        /// factor is not clamped, so it reaches zero once rankCooldownReduction × (rank − 1)
        /// reaches 100.
        /// </summary>
        public float CooldownAtRank(int rank) =>
            cooldown * (1f - rankCooldownReduction / 100f * Mathf.Max(0, rank - 1));
    }
}
