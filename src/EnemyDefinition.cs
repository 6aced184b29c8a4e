/*
 * Holds one enemy type's authored data, created from the Editor's asset menu: stats, movement,
 * ranged and elite settings, boss kind, loot, visuals and death effects. EnemyDeathFx.KindFor
 * reads family and deathFx from it to choose the death effects, and AvgDamage derives a single
 * damage figure from the min and max.
 */
using UnityEngine;

namespace MMO
{
    // EnemyDefinition — an enemy TYPE, authored in the Editor. Data, not code: define a new enemy by
    // creating one of these assets.
    [CreateAssetMenu(menuName = "MMO/Enemy Definition")]
    public class EnemyDefinition : ScriptableObject
    {
        public string id;
        public string displayName;
        public int level = 1;
        /// <summary>
        /// A new asset starts at these defaults until a designer edits them in the Inspector.
        /// </summary>
        public float maxHealth = 40f;
        // The archetype; with deathFx left on Auto it also picks the death effects.
        [Header("Identity")]
        public EnemyFamily family;
        public EnemyAnimSet animSet;
        public float minDamage = 4f;
        /// <summary>
        /// With the defaults of 4 and 7, AvgDamage reads 5.5.
        /// </summary>
        public float maxDamage = 7f;
        public float armor = 0f;
        public float moveSpeed = 3.2f;
        public float attackRange = 1.9f;
        public float attackCooldown = 1.7f;
        public float hitDelay = 0.45f; // seconds into the attack anim before the hitbox goes live
        public float recovery = 0.5f; // seconds after the swing ends before it can move again
        public bool flying;
        public float hoverHeight;
        public bool swarm;
        public float aggroRange = 11f;
        /// <summary>
        /// The default leash of 35 m is more than three times the default aggro range of 11 m.
        /// </summary>
        public float leashRange = 35f;
        /// <summary>
        /// Range only limits the Inspector slider; values set from code are not clamped.
        /// </summary>
        [Range(0f, 1f)]
        public float knockbackResist; // 0 — staggers and is flung fully; 1 — rock-solid
        public bool heavyAttacks; // swings with the heavy wind-up (burly melee)
        public float onHitSlow; // a brute's strikes leave a slow (percent, 0 = never)
        public float onHitPoison; // …or a poison (share of the damage dealt)
        // The final rite (EnemyDeathFx.Blow/Land/Dissolve): what the body is made of decides what it
        // does when it dies — bones instead of blood, goo for slimes, embers for the burning.
        [Header("Death")]
        [Tooltip("What the body is made of for the death effects (Auto = from the family: bones, spectral dust, rubble, goo, ichor, fur and blood). Fire creatures use Embers.")]
        public DeathFxKind deathFx; // Flesh = Auto from the family
        public int xpReward = 20;
        public float scale = 1f;
        public float headHeight = 2f;
        /// <summary>
        /// White is the default tint.
        /// </summary>
        public Color tint = Color.white;
        public LootTable lootTable;
        public float lootLuck = 1f;
        public bool isBoss;
        /// <summary>
        /// A Header draws above the field that follows it, so isBoss shows in the block above this
        /// heading and bossKind below it.
        /// </summary>
        [Header("Boss")]
        public BossKind bossKind;

        // Combat feel: wind-up vocabulary differs per species. Defaults describe a normal bipedal grunt.
        [Header("Combat feel")]
        public float poise = 0.30f;   // stagger armour: 0 recoils on every swing, 1 shrugs basic hits
        public float attackArc = 70f; // the front arc the committed swing is angled to

        public float heavyChance = 0.30f; // chance of a heavy swing
        public float arenaRadius = 22f; // home-ring wander radius in metres

        // 3D prefab + per-enemy materials, used when the spawner doesn't pin these explicitly.
        public GameObject prefab;
        public Material[] materialOverride;

        // Ranged enemies (a dark mage, an archer…) keep their distance and lob a projectile instead of
        // swinging; attackCooldown is then the time between shots.
        [Header("Ranged")]
        public bool ranged;
        /// <summary>
        /// Defaults to 0 unless a designer sets it.
        /// </summary>
        public float preferredRange;
        [Header("Elites")]
        [Range(0f, 1f)]
        public float eliteChance = 0.12f;  // share of random (non-boss) spawns rolled as Elite

        [Range(0f, 1f)]
        public float championChance = 0.04f; // share rolled as Champion (rare)

        public int minionCount = 2;        // PackLeader: how many underlings it summons at the fight

        public float abilityCooldown = 8f; // seconds between tricks (channelled spell / summon / salvo)

        public bool wander = true;

        public float projectileSpeed = 14f;
        public bool lobProjectile; // a dragon's fireball arcs and bursts on arrival
        /// <summary>
        /// Zero means single-target.
        /// </summary>
        public float projectileAoe; // metres of area damage at the impact point (0 = single target)
        public HazardKind projectileHazard; // what the impact seeds on the ground (burn / frost …)
        public Element projectileElement = Element.Fire; // colours the dragon's fireball
        public Color projectileColor = new Color(1f, 0.5f, 0.2f);

        [Header("Behaviour")]
        public Behaviour behaviour;
        public EnemyDefinition minion;

        /// <summary>
        /// Counted in whole health-bar segments, with a default of one segment.
        /// </summary>
        public float hpTier = 1f; // full HP-bar segments
        public float damageTier = 1f;

        /// <summary>Mean of min/max — handy for simulator/spawn heuristics that used a single scalar before.</summary>
        public float AvgDamage => 0.5f * (minDamage + maxDamage);
    }
}
