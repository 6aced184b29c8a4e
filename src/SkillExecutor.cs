/*
 * Runs every combat action for one character, from the moment a press is accepted to the moment
 * damage lands. TryCast checks a skill with CanCast and ReadyFor, queues it when only timing
 * blocks it, and otherwise calls Begin. Begin settles the target, facing, animation pace and the
 * lock and root deadlines, then starts CastRoutine, which waits for the strike time and hands off
 * to the melee, area, projectile, chain, channel, dash, leap or buff resolvers. All of these meet
 * in DealDamageInternal. Update drives regeneration, evade recharge, approach, the queue and held
 * attacks, while AddStall shifts every deadline so hit-stop freezes don't eat timing windows.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    /// <summary>
    /// Needs CharacterStats on the same object, because mana, damage rolls, attack speed and regen
    /// read it without null checks. Every other collaborator is optional, and each use checks for
    /// null.
    /// </summary>
    [RequireComponent(typeof(CharacterStats))]
    public class SkillExecutor : MonoBehaviour
    {
        /// <summary>
        /// Physics layers searched by GatherTargets and passed to projectiles. If it is left empty
        /// in the inspector, Awake fills it with GameLayers.EnemyMask.
        /// </summary>
        public LayerMask targetMask;

        /// <summary>
        /// While true, Update starts a basic attack each frame that CanCast allows. Nothing starts
        /// while a skill is queued, an approach is running or suppressHoldAttack is set.
        /// </summary>
        public bool attackHeld;
        /// <summary>
        /// Absolute Time.time at which the next basic attack may chain. Begin, channels, cancels,
        /// stuns and AddStall all write it, and it is public only to be read.
        /// </summary>
        public float comboTransitionTime;

        /// <summary>
        /// Lets other components pause hold-to-attack without clearing attackHeld.
        /// </summary>
        [System.NonSerialized] public bool suppressHoldAttack;

        /// <summary>
        /// Current mana. Start sets it to MaxMana. Update regenerates it, and hits on skills with
        /// resourceOnHit refund it, always capped at MaxMana.
        /// </summary>
        public float mana = 40f;

        private const float EvadeDistance = 4.6f;
        private const float EvadeDuration = 0.28f;
        private const float EvadeIframes = 0.30f;
        private const float EvadeRecharge = 1.5f;
        /// <summary>
        /// Evade charges are a float. Each charge refills over EvadeRecharge seconds, up to this
        /// many stored.
        /// </summary>
        private const int EvadeChargesMax = 2;
        /// <summary>
        /// A press rejected only for timing is remembered for at least this long. Interrupt also
        /// uses it as the shortest lock it imposes.
        /// </summary>
        private const float QueueWindow = 0.35f;
        /// <summary>
        /// Farthest a basic melee lunge may carry the character. It also sets how far approaches
        /// start and stop.
        /// </summary>
        private const float MeleeLungeMax = 2.4f;
        /// <summary>
        /// A melee lunge only runs when the target is farther than this. Charges and shadow steps
        /// also use it as the stand-off distance from their target.
        /// </summary>
        private const float LungeMinGap = 1.3f;
        /// <summary>
        /// Distance taken off the lunge when the action clip has root motion, because the clip
        /// covers that much itself.
        /// </summary>
        private const float RootStepAllowance = 0.3f;
        /// <summary>
        /// Longest time an automatic approach is kept alive. AttackSpeedFactor also uses it as the
        /// lowest attack-speed factor for skills.
        /// </summary>
        private const float ApproachMaxTime = 0.75f;
        private const float ApproachExtraRange = 6f;
        /// <summary>
        /// Commit windows, in seconds after the strike, until a move cancel is allowed. The same
        /// constants also serve as small time and amount floors in other formulas.
        /// </summary>
        private const float CommitSkill = 0.15f;
        private const float CommitMeleeBasic = 0.08f;
        private const float CommitRangedBasic = 0.05f;
        private const float CommitImpact = 0.1f;
        private const float CommitChannel = 0.3f;
        private const float CancelBlendBase = 0.15f;
        private const float CancelBlendUpper = 0.12f;
        private const float BlinkEvadeDelay = 0.06f;
        /// <summary>
        /// Shared result buffer for OverlapSphereNonAlloc. It is static, so every executor writes
        /// into the same 64 slots, and colliders beyond 64 are dropped. Each loop reads it right
        /// after GatherTargets and before any other query.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[64];

        /// <summary>
        /// Timing per trigger, used by TimingFor when AnimTimings has no entry with length above
        /// 0.05 and a positive strike. Unknown triggers fall back to a generic timing built inline.
        /// </summary>
        private static readonly Dictionary<string, AnimTiming> FallbackTimings = new Dictionary<string, AnimTiming>
        {
            { "Attack",      new AnimTiming("Attack",      0.90f, 0.40f, 0.58f, 0.90f) },
            { "Attack2",     new AnimTiming("Attack2",     0.90f, 0.38f, 0.56f, 0.90f) },
            { "Attack3",     new AnimTiming("Attack3",     1.20f, 0.36f, 0.62f, 0.92f) },
            { "Slash2H",     new AnimTiming("Slash2H",     1.10f, 0.34f, 0.56f, 0.90f) },
            { "Chop2H",      new AnimTiming("Chop2H",      1.30f, 0.45f, 0.62f, 0.90f) },
            { "Heavy2H",     new AnimTiming("Heavy2H",     1.40f, 0.42f, 0.64f, 0.92f) },
            { "Stab2H",      new AnimTiming("Stab2H",      1.00f, 0.36f, 0.55f, 0.90f) },
            { "Spin2H",      new AnimTiming("Spin2H",      1.20f, 0.30f, 0.80f, 0.95f) },
            { "BlockAttack", new AnimTiming("BlockAttack", 1.07f, 0.45f, 0.65f, 0.90f) },
            { "Charge",      new AnimTiming("Charge",      0.80f, 0.55f, 0.80f, 0.95f) },
            { "Cast",        new AnimTiming("Cast",        0.93f, 0.36f, 0.56f, 0.90f) },
            { "CastRaise",   new AnimTiming("CastRaise",   1.40f, 0.45f, 0.65f, 0.90f) },
            { "CastLong",    new AnimTiming("CastLong",    1.80f, 0.50f, 0.70f, 0.92f) },
            { "Summon",      new AnimTiming("Summon",      1.50f, 0.50f, 0.70f, 0.92f) },
            { "Shoot",       new AnimTiming("Shoot",       1.07f, 0.45f, 0.60f, 0.90f) },
            { "ShootFast",   new AnimTiming("ShootFast",   0.90f, 0.42f, 0.58f, 0.90f) },
            { "Throw",       new AnimTiming("Throw",       1.37f, 0.50f, 0.65f, 0.90f) },
            { "Dodge",       new AnimTiming("Dodge",       0.40f, 0.50f, 0.80f, 0.95f) },
            { "Roll",        new AnimTiming("Roll",        1.00f, 0.50f, 0.80f, 0.95f) },
        };

        /// <summary>
        /// Every trigger that PlayAction and LeaveActionPose reset. Clearing them all before
        /// setting one stops a stale trigger from firing a second action.
        /// </summary>
        static readonly string[] ActionTriggers =
        {
            "Attack", "Attack2", "Attack3", "Slash2H", "Chop2H", "Heavy2H", "Spin2H", "Stab2H",
            "BlockAttack", "Charge", "Cast", "CastRaise", "CastLong", "Summon", "Shoot", "ShootFast",
            "Throw", "Dodge", "Roll",
        };
        /// <summary>
        /// Must stay declared after ActionTriggers, because static initializers run in text order
        /// and HashAll reads the array.
        /// </summary>
        static readonly int[] ActionTriggerHashes = HashAll(ActionTriggers);
        /// <summary>
        /// Substitutes used by Resolve when the animator lacks a trigger. Lookups can chain, for
        /// example Heavy2H goes to Chop2H, then Attack3, then Attack.
        /// </summary>
        static readonly Dictionary<string, string> TriggerFallback = new Dictionary<string, string>
        {
            { "Attack2", "Attack" }, { "Attack3", "Attack" }, { "Slash2H", "Attack" }, { "Chop2H", "Attack3" },
            { "Heavy2H", "Chop2H" }, { "Stab2H", "Attack" }, { "Spin2H", "Attack3" }, { "BlockAttack", "Attack" },
            { "Charge", "Roll" }, { "Dodge", "Roll" }, { "ShootFast", "Shoot" }, { "CastLong", "CastRaise" },
            { "CastRaise", "Cast" }, { "Summon", "CastRaise" }, { "Throw", "Attack" }, { "HitHeavy", "Hit" },
        };
        static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
        static readonly int LocomotionStateHash = Animator.StringToHash("Locomotion");
        static readonly int EmptyStateHash = Animator.StringToHash("Empty");
        static readonly int LocoTagHash = Animator.StringToHash("Loco");

        private CharacterStats stats;
        private Animator animator;
        private Health health;
        private PlayerController player;
        private SkillTree tree;
        private Equipment equipment;
        private CharacterVisuals visuals;
        private ProceduralCombatMotion proc;
        private CharacterController cc;
        private Transform modelRoot;
        private Vector3 modelRootLocal;

        /// <summary>
        /// Absolute end time of each skill's cooldown, keyed by skill id. Basic attacks store the
        /// current time, so their remaining cooldown always reads zero.
        /// </summary>
        private readonly Dictionary<string, float> cooldownEnd = new Dictionary<string, float>();
        /// <summary>
        /// Hashes of the animator's parameters. Triggers and floats are only set when present here,
        /// so controllers with fewer parameters don't log warnings.
        /// </summary>
        private readonly HashSet<int> animParams = new HashSet<int>();
        /// <summary>
        /// The value -1 means no combo in progress. NextComboStep moves it to 0 or to the next
        /// index.
        /// </summary>
        private int comboStep = -1;
        /// <summary>
        /// Weapon style (1, 2 or 3) of the chain that is stored. A change of weapon restarts the
        /// combo.
        /// </summary>
        private int chainStyle = -1;

        /// <summary>
        /// Hit settings for one action, passed by value. Coroutines and tick variants can change
        /// their copy without touching the caller's.
        /// </summary>
        struct HitCtx
        {
            public SkillDefinition s;
            public float mult;
            public float knockback;
            public float stagger;
            public float stun;
            public bool heavy;
            public bool finisher;
            public bool isSkill;
            public bool tick;
            public int style;
            public EnemyController primary;
        }

        /// <summary>
        /// What one DealDamageInternal call produced. OnConnect uses it for hit-stop and elite or
        /// boss kill feedback.
        /// </summary>
        struct HitResult
        {
            public bool crit;
            public bool killed;
            public float dealt;
            public EnemyController enemy;
        }

        // ------------------------------------------------------------------
        // Basic attack / melee
        // ------------------------------------------------------------------
        readonly HashSet<Health> seen = new HashSet<Health>();
        /// <summary>
        /// Animators of enemies hit in the current pass, capped at six. OnConnect and ApplyAreaTick
        /// freeze them.
        /// </summary>
        readonly List<Animator> victimAnims = new List<Animator>(8);

        /// <summary>
        /// The last action begun. It stays set after the lock ends until Interrupt or
        /// ClearControlEffects clears it.
        /// </summary>
        private SkillDefinition current;

        /// <summary>
        /// Until this time the character counts as busy, and ReadyFor only lets certain actions
        /// through.
        /// </summary>
        private float lockUntil;
        /// <summary>
        /// Absolute time when damage resolves. CastRoutine waits for it, and AddStall pushes it
        /// later.
        /// </summary>
        private float actionHitAt;
        /// <summary>
        /// Before this time a move cancel is refused.
        /// </summary>
        private float rootUntil;
        private bool windupSteerable;   // vuruşa kadar yön değiştirilebilir mi?
        /// <summary>
        /// Only one cast, lunge and movement routine runs at a time. Each is stopped before a new
        /// one starts.
        /// </summary>
        private Coroutine castRoutine;
        private Coroutine lungeRoutine;
        private Coroutine moveRoutine;

        /// <summary>
        /// One pending action, retried every frame in Update until it casts or passes
        /// queuedSkillExpires.
        /// </summary>
        private SkillDefinition queuedSkill;
        private float queuedSkillExpires;
        /// <summary>
        /// The combo array last used. NextComboStep compares it by reference to decide whether to
        /// continue or restart.
        /// </summary>
        private ComboStep[] chain;
        /// <summary>
        /// After this time, with the lock over, Update drops the combo back to -1.
        /// </summary>
        private float comboResetAt;
        /// <summary>
        /// Earliest time another basic attack may begin. AddStall only shifts it while it is still
        /// ahead.
        /// </summary>
        private float nextBasicAt;

        /// <summary>
        /// Non-null while a channel runs. Clearing it, as EndChannel does, makes the ChannelSkill
        /// loop exit on its next frame.
        /// </summary>
        private SkillDefinition channelSkill;
        private float channelEnd;

        private bool evading;
        private bool dashing;
        private bool passThrough;
        /// <summary>
        /// The whole part counts usable charges and the fraction is recharge progress. For example,
        /// 1.4 means one charge ready and the second 40% refilled.
        /// </summary>
        private float evadeCharges = EvadeChargesMax;
        private float evadeStartTime;
        private SkillDefinition evadeSkill;

        /// <summary>
        /// A basic attack's target the player is walking toward. Update starts the attack once in
        /// range, or drops it at approachUntil.
        /// </summary>
        private EnemyController approachTarget;
        private float approachUntil;

        /// <summary>
        /// Update copies now &lt; invulnUntil into health.invulnerable every frame, so the flag
        /// clears itself.
        /// </summary>
        private float invulnUntil;
        private float knockbackImmuneUntil;
        private float stunnedUntil;
        /// <summary>
        /// Total hit-stop seconds added so far. WaitUntilTime adds any growth during a wait to its
        /// deadline.
        /// </summary>
        private float stall;
        /// <summary>
        /// One arrow object reused for every bow draw. OnDestroy destroys it.
        /// </summary>
        private GameObject nockedArrow;
        private NockedArrow nockedComp;

        public event System.Action<SkillDefinition> OnSkillCast;
        public event System.Action<SkillDefinition, string> OnCastFailed;
        public event System.Action<Health, float, SkillDefinition> OnDamageDealt;
        public event System.Action OnMoveCancel;

        // ------------------------------------------------------------------
        // Queries
        // ------------------------------------------------------------------
        public SkillDefinition BasicSkill
        {
            // Takes the skill tree's basic skill when a tree exists. Otherwise it returns the
            // current action, but only if that is a basic attack.
            get
            {
                if (tree != null) return tree.BasicSkill;
                // Oyuncuya bağlı olmayan aktörlerin SkillTree'si yok: yaptığı dövüş hamlesi temel saldırıdır.
                if (current != null && current.isBasicAttack) return current;
                return null;
            }
        }

        /// <summary>
        /// True while the action lock lasts and during any evade or dash, whichever ends later.
        /// </summary>
        public bool IsLocked => Time.time < lockUntil || evading || dashing;
        public SkillDefinition CurrentSkill => current;
        public bool IsEvading => evading;
        public bool IsChanneling => channelSkill != null;
        public bool IsDashing => dashing;
        /// <summary>
        /// Buff skills can grant immunity for a time, and evades and dashes always have it. Stun
        /// also checks this.
        /// </summary>
        public bool KnockbackImmune => Time.time < knockbackImmuneUntil || evading || dashing;
        public bool IsStunned => Time.time < stunnedUntil;
        public float StunRemaining => Mathf.Max(0f, stunnedUntil - Time.time);
        public int ComboStepIndex => comboStep;
        public int ComboLength => chain == null ? 0 : chain.Length;
        /// <summary>
        /// Returns 0 rather than dividing when MaxMana is zero or stats are missing.
        /// </summary>
        public float ManaFraction => stats != null && stats.MaxMana > 0f ? Mathf.Clamp01(mana / stats.MaxMana) : 0f;

        // Evade yetenek ağacında değil — her sınıfın kendine has manevrası var:
        // Warrior: Atılma · Mage: Işınlanma · Ranger: Takla.
        // Veri EvadeSkill ve CurrentEvade'den okunur; TryDodge çalıştırır.
        public SkillDefinition EvadeSkill
        {
            // Resolved once and cached, so database lookups and the runtime fallback only happen
            // on first access.
            get
            {
                if (evadeSkill == null) evadeSkill = ResolveEvadeSkill();
                return evadeSkill;
            }
        }
        /// <summary>
        /// Adds 0.0001 so a count that is a hair below a whole number still shows that charge.
        /// </summary>
        public int EvadeCharges => Mathf.FloorToInt(evadeCharges + 0.0001f);
        public int EvadeMaxCharges => EvadeChargesMax;
        /// <summary>
        /// Fraction of the next charge. For example, 0.65 charges gives 0.65, and a full count
        /// gives 1.
        /// </summary>
        public float EvadeRechargeProgress => evadeCharges >= EvadeChargesMax ? 1f : (evadeCharges - Mathf.Floor(evadeCharges));

        /// <summary>
        /// Gathers collaborators. Only CharacterStats is sure to exist, and the animator, visuals
        /// and procedural motion may sit on children.
        /// </summary>
        void Awake()
        {
            stats = GetComponent<CharacterStats>();
            health = GetComponent<Health>();
            player = GetComponent<PlayerController>();
            tree = GetComponent<SkillTree>();
            equipment = GetComponent<Equipment>();
            cc = GetComponent<CharacterController>();
            animator = GetComponentInChildren<Animator>();
            visuals = GetComponentInChildren<CharacterVisuals>();
            proc = GetComponentInChildren<ProceduralCombatMotion>();
            if (targetMask.value == 0) targetMask = GameLayers.EnemyMask;
            CacheAnimator();
        }

        /// <summary>
        /// Rebuilds the parameter set. It runs again from Resolve and LeaveActionPose if the set is
        /// empty, for example when the controller was assigned late.
        /// </summary>
        void CacheAnimator()
        {
            animParams.Clear();
            if (animator == null) return;
            // Only a child animator is treated as the model root. Leaps lift it, and FinishMove
            // and OnDisable restore the stored local position.
            if (animator.transform != transform)
            {
                modelRoot = animator.transform;
                modelRootLocal = modelRoot.localPosition;
            }
            // Reading parameters needs a controller assigned, so without one the set stays empty.
            if (animator.runtimeAnimatorController != null)
            {
                foreach (AnimatorControllerParameter p in animator.parameters)
                    animParams.Add(p.nameHash);
            }
        }

        /// <summary>
        /// Mana is filled here rather than in Awake, so MaxMana comes from stats that have already
        /// initialised.
        /// </summary>
        void Start()
        {
            mana = stats.MaxMana;
            if (tree == null) tree = GetComponent<SkillTree>();
        }

        /// <summary>
        /// IgnoreLayerCollision is a global physics setting for the player and enemy layers. It
        /// must be turned back off here, or a disabled mid-dash character would leave every player
        /// passing through every enemy.
        /// </summary>
        void OnDisable()
        {
            SetPassThrough(false);
            if (modelRoot != null) modelRoot.localPosition = modelRootLocal;
            if (health != null) health.invulnerable = false;
            evading = false;
            dashing = false;
            channelSkill = null;
        }

        /// <summary>
        /// Runs in a fixed order: death cleanup, regen, recharge, invulnerability, approach, queued
        /// skill, held attack, then combo reset. A queued skill is tried before the held basic
        /// attack, so it wins.
        /// </summary>
        void Update()
        {
            if (health != null && health.IsDead)
            {
                queuedSkill = null;
                approachTarget = null;
                if (channelSkill != null) EndChannel();
                return;
            }

            float now = Time.time;
            // Regen is scaled by frame time. For example, 5 per second at 0.02 s adds 0.1.
            mana = Mathf.Min(stats.MaxMana, mana + stats.ManaRegen * Time.deltaTime);
            if (evadeCharges < EvadeChargesMax)
                evadeCharges = Mathf.Min(EvadeChargesMax, evadeCharges + Time.deltaTime / EvadeRecharge);
            if (health != null) health.invulnerable = now < invulnUntil;
            if (tree == null) tree = GetComponent<SkillTree>();

            string reason;
            if (approachTarget != null)
            {
                SkillDefinition basic = BasicSkill;
                // Gives up on a dead target, on timeout, or when no basic skill exists.
                if (approachTarget.IsDead || now > approachUntil || basic == null)
                    approachTarget = null;
                else if (HorizontalDistance(approachTarget.transform.position) <= Reach(basic) + MeleeLungeMax * 0.8f)
                {
                    approachTarget = null;
                    // The approach is cleared even when CanCast refuses, so a blocked attack is
                    // simply dropped.
                    if (CanCast(basic, out reason)) Begin(basic);
                }
            }

            if (queuedSkill != null)
            {
                // Expired entries are discarded without feedback.
                if (now > queuedSkillExpires) queuedSkill = null;
                else if (CanCast(queuedSkill, out reason))
                {
                    SkillDefinition q = queuedSkill;
                    queuedSkill = null;
                    Begin(q);
                }
            }

            // Held attacks wait for queued skills and approaches, so a hold never overrides them.
            if (attackHeld && queuedSkill == null && approachTarget == null && !suppressHoldAttack)
            {
                SkillDefinition basic = BasicSkill;
                if (basic != null && CanCast(basic, out reason)) Begin(basic);
            }

            // Waits for the lock to end as well, so a long recovery doesn't break the chain on its
            // own.
            if (comboStep >= 0 && now > comboResetAt && now >= lockUntil) comboStep = -1;
        }

        /// <summary>
        /// Actors without a SkillTree treat every skill as rank 1.
        /// </summary>
        public int Rank(SkillDefinition s)
        {
            return tree != null ? tree.GetRank(s) : 1;
        }

        /// <summary>
        /// The evade, and every skill on actors without a tree, always counts as unlocked.
        /// </summary>
        public bool IsUnlocked(SkillDefinition s)
        {
            return s != null && (s.IsEvade || tree == null || tree.IsUnlocked(s));
        }

        /// <summary>
        /// Tree reduction and the stat multiplier combine, but can't go below half the base
        /// cooldown. For example, 10 s with 20% and a multiplier of 0.9 gives 7.2 s, while 60% with
        /// 1.0 floors at 5 s.
        /// </summary>
        public float EffectiveCooldown(SkillDefinition s)
        {
            if (s == null) return 0f;
            if (s.IsEvade) return EvadeRecharge;
            float reduction = tree != null ? tree.GetSkillCooldownReduction(s) : 0f;
            float tome = stats != null ? stats.CooldownMultiplier : 1f;
            return s.cooldown * Mathf.Max(0.5f, (1f - reduction / 100f) * tome);
        }

        /// <summary>
        /// The bonus is in percent. For example, 25 gives 1.25.
        /// </summary>
        public float DamageMultiplier(SkillDefinition s)
        {
            if (s == null) return 1f;
            float bonus = tree != null ? tree.GetSkillDamageBonus(s) : 0f;
            return 1f + bonus / 100f;
        }

        float RadiusBonus(SkillDefinition s) { return tree != null ? tree.GetSkillRadiusBonus(s) : 0f; }

        public float SkillRadiusBonus(SkillDefinition s)
        {
            if (s == null) return 0f;
            return RadiusBonus(s);
        }

        /// <summary>
        /// For the evade this is the time until the next whole charge. For example, 0.4 charges
        /// gives (1 - 0.4) × 1.5 = 0.9 s.
        /// </summary>
        public float CooldownRemaining(SkillDefinition s)
        {
            if (s == null) return 0f;
            if (s.IsEvade) return evadeCharges >= 1f ? 0f : (1f - (evadeCharges - Mathf.Floor(evadeCharges))) * EvadeRecharge;
            return cooldownEnd.TryGetValue(s.id, out float e) ? Mathf.Max(0f, e - Time.time) : 0f;
        }

        /// <summary>
        /// Measures the remaining time against the current effective cooldown, floored at 0.01 s to
        /// avoid dividing by zero.
        /// </summary>
        public float CooldownFraction(SkillDefinition s)
        {
            if (s == null) return 0f;
            if (s.IsEvade) return evadeCharges >= 1f ? 0f : 1f - (evadeCharges - Mathf.Floor(evadeCharges));
            if (s.cooldown <= 0f) return 0f;
            return Mathf.Clamp01(CooldownRemaining(s) / Mathf.Max(0.01f, EffectiveCooldown(s)));
        }

        // Silah ön koşulu yok.
        public bool MeetsWeapon(SkillDefinition s, out string reason)
        {
            // CanCast relies on this leaving reason null when it succeeds.
            reason = null;
            return true;
        }

        /// <summary>
        /// Checks in a fixed order, and the first failure sets a readable reason. When only
        /// ReadyFor fails, reason stays null, and TryCast reads that as busy and queues the press.
        /// </summary>
        public bool CanCast(SkillDefinition s, out string reason)
        {
            reason = null;
            if (s == null) { reason = "Yetenek yok"; return false; }
            if (health != null && health.IsDead) { reason = "Ölüsün"; return false; }
            if (!IsUnlocked(s)) { reason = "Yetenek kilitli"; return false; }
            if (!MeetsWeapon(s, out reason)) return false;
            // Basic attacks are paced by nextBasicAt and the evade by charges, so both skip the
            // cooldown table.
            if (!s.isBasicAttack && !s.IsEvade && CooldownRemaining(s) > 0f)
            { reason = "Bekleme süresinde"; return false; }
            if (mana < s.manaCost) { reason = "Yetersiz mana"; return false; }
            return ReadyFor(s);
        }

        // Basic attacks chain with each other; combo cancels into skills once the damage has ALREADY LANDED (strike+0.05).
        bool ReadyFor(SkillDefinition s)
        {
            // Nothing starts during an evade or dash. TryDodge has its own rules for evading
            // again.
            if (evading || dashing) return false;
            float now = Time.time;
            if (now < stunnedUntil) return false;
            if (s.isBasicAttack && now < nextBasicAt) return false;
            // During a channel only non-basic skills get through, and Begin ends the channel
            // before starting them.
            if (channelSkill != null) return !s.isBasicAttack;
            if (now >= lockUntil) return true;

            if (current != null && current.isBasicAttack)
            {
                // Basic to basic chains at comboTransitionTime. The nextBasicAt check above
                // usually holds it to the same moment.
                if (s.isBasicAttack) return now >= comboTransitionTime;
                // A skill may cancel a basic attack 0.05 s after its strike. For example, a hit at
                // 10.20 allows skills from 10.25.
                return now >= actionHitAt + CommitRangedBasic;
            }

            // Any other skill: active until lockUntil, but dashes can cancel anything as long as rootUntil has passed.
            if (current != null)
            {
                // Only dashes and leaps cancel another skill, and only once its root time has
                // passed. Everything else waits for lockUntil.
                if (s.kind == SkillKind.Dash || s.kind == SkillKind.Leap) return now >= rootUntil;
            }

            return false;
        }

        /// <summary>
        /// The evade bypasses this whole path and goes to TryDodge.
        /// </summary>
        public bool TryCast(SkillDefinition s)
        {
            if (s == null) return false;
            if (s.IsEvade) return TryDodge();
            string reason;
            if (!CanCast(s, out reason))
            {
                // Usable means the skill would work but the timing is wrong, so it is queued
                // instead of rejected.
                bool usable = reason == null && IsUnlocked(s) && !(health != null && health.IsDead);
                if (usable)
                {
                    // A basic press never replaces a queued non-basic skill. Any other press
                    // replaces what is queued.
                    if (!(queuedSkill != null && s.isBasicAttack && !queuedSkill.isBasicAttack))
                    {
                        queuedSkill = s;
                        // The entry outlives the current lock by 0.2 s. For example, at 5.0 with
                        // the lock ending at 5.6, it expires at max(5.35, 5.8) = 5.8.
                        queuedSkillExpires = Mathf.Max(Time.time + QueueWindow, lockUntil + 0.2f);
                    }
                }
                else if (!string.IsNullOrEmpty(reason))
                {
                    OnCastFailed?.Invoke(s, reason);
                    // Only non-basic failures play the error sound, so spamming the attack button
                    // stays quiet.
                    if (!s.isBasicAttack) SoundManager.Play("ui_error", 0.5f, CommitMeleeBasic);
                }
                return false;
            }
            Begin(s);
            return true;
        }

        /// <summary>
        /// Starts an action that CanCast accepted, or turns a far basic melee attack into an
        /// approach. It sets every timing field before the cast routine starts.
        /// </summary>
        private void Begin(SkillDefinition s)
        {
            float now = Time.time;
            queuedSkill = null;
            approachTarget = null;

            // A new skill ends the channel. A basic attack leaves it running, though ReadyFor
            // blocks basics during channels anyway.
            if (channelSkill != null && !s.isBasicAttack) EndChannel();

            bool basic = s.isBasicAttack;
            // Basic and skill speeds use different clamp ranges, as set out in AttackSpeedFactor.
            float asf = AttackSpeedFactor(basic);

            Vector3 dir = player != null ? player.AimDirection : transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;

            EnemyController primary = null;
            // Only skills that face a target, basic attacks and chains search for one. Others fire
            // along the aim direction.
            if (s.faceTarget || basic || s.kind == SkillKind.Chain)
                primary = Targeting.Pick(transform.position, dir, SearchRange(s), true);

            // Yakın dövüş temel saldırısında hedef hamle menzilinin dışındaysa önce ona yaklaşılır;
            // menzile girince Update saldırıyı başlatır (en fazla ApproachMaxTime boyunca).
            bool meleeReach = IsMeleeReach(s);
            // Applies to the player only. When the target is beyond lunge reach plus 0.2, Begin
            // records an approach and returns before spending mana or touching timing, and Update
            // restarts the attack once in range.
            if (basic && meleeReach && primary != null && player != null
                && HorizontalDistance(primary.transform.position) > Reach(s) + MeleeLungeMax + 0.2f)
            {
                approachTarget = primary;
                approachUntil = now + ApproachMaxTime;
                Targeting.Confirm(primary);
                return;
            }

            // Mana is spent only after the approach decision, so approaching costs nothing.
            mana -= s.manaCost;
            Vector3 shotDir = dir;
            // Aims at the target's ground position when one exists. A target almost on top of the
            // character keeps the aim direction.
            if (primary != null)
            {
                Vector3 to = primary.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) shotDir = to.normalized;
                Targeting.Confirm(primary);
            }
            if (s.faceTarget || basic || primary != null) Face(shotDir);

            string trig = s.animTrigger;
            // Defaults come from the skill. The basic branch below overwrites them with the combo
            // step's values.
            HitCtx ctx = new HitCtx { s = s, mult = 1f, knockback = s.knockback, stagger = s.stagger, stun = s.stunDuration, heavy = s.heavy, isSkill = !basic, primary = primary, style = StyleFor(s.animTrigger, s) };
            Pace pace;

            if (basic)
            {
                // Advances the combo, then resolves the step's trigger against the animator so
                // pacing uses the clip that will really play.
                ComboStep stepDef = NextComboStep(s);
                if (!string.IsNullOrEmpty(stepDef.trigger)) trig = stepDef.trigger;
                trig = Resolve(trig) ?? trig;
                // A step damage of zero or below means 1×.
                ctx.mult = stepDef.damage > 0f ? stepDef.damage : 1f;
                ctx.knockback = stepDef.knockback;
                ctx.stagger = stepDef.stagger;
                ctx.finisher = stepDef.finisher;
                // Only finisher steps count as heavy, whatever the skill's own heavy flag says.
                ctx.heavy = stepDef.finisher;
                ctx.style = StyleFor(trig, s);

                // Uses a step time of 0.5 s when the step gives none.
                pace = PaceBasic(trig, stepDef.stepTime > 0f ? stepDef.stepTime : 0.50f, asf);
                // The next basic attack, the action lock and the chain point all fall at the same
                // moment. The reset point comes at least 0.3 s later.
                comboTransitionTime = now + pace.next;
                nextBasicAt = comboTransitionTime;
                lockUntil = comboTransitionTime;
                comboResetAt = now + pace.reset;
                // Storing the current time keeps CooldownRemaining at zero for basic attacks.
                cooldownEnd[s.id] = now;
            }
            else
            {
                // Dash, leap and channel triggers are played later by their own routines, so they
                // aren't resolved here.
                if (s.kind != SkillKind.Dash && s.kind != SkillKind.Leap && s.kind != SkillKind.Channel)
                    trig = Resolve(trig) ?? trig;
                pace = PaceSkill(trig, s.hitDelay, asf);
                // Recovery is at least 0.08 s and shortens with attack speed. For example, 0.3 at
                // speed 1.2 gives 0.25 s, so the lock ends 0.25 s after the hit.
                float recovery = Mathf.Max(CommitMeleeBasic, s.recovery) / asf;
                lockUntil = now + pace.hit + recovery;
                comboTransitionTime = lockUntil;
                // The cooldown starts at cast time, not at impact.
                cooldownEnd[s.id] = now + EffectiveCooldown(s);
                comboStep = -1;
            }

            current = s;
            actionHitAt = now + pace.hit;

            // Dashes and leaps can be move-cancelled at once. A channel that allows no movement
            // roots for 0.3 s.
            if (s.kind == SkillKind.Dash || s.kind == SkillKind.Leap) rootUntil = now;
            else if (s.kind == SkillKind.Channel) rootUntil = s.channelMoveFactor <= 0.001f ? now + 0.3f : now;
            else
            {
                // The root ends a short commit after the strike, but never after the lock. For
                // example, a hit at +0.4 with commit 0.08 and speed 1 roots until +0.48, unless
                // the lock ends first.
                float commit = basic ? (meleeReach ? CommitMeleeBasic : CommitRangedBasic) : CommitSkill;
                rootUntil = Mathf.Min(actionHitAt + commit / asf, Mathf.Max(lockUntil, actionHitAt));
            }

            // Hedef yoksa yönlendirilebilir türlerde yön vuruş anına kadar değiştirilebilir.
            windupSteerable = primary == null && SteerableKind(s.kind);

            // Only one cast routine runs. A lunge from the previous swing stops here so two moves
            // don't stack.
            if (castRoutine != null) StopCoroutine(castRoutine);
            if (lungeRoutine != null) { StopCoroutine(lungeRoutine); lungeRoutine = null; }

            // When the cast allows no movement, the locomotion blend snaps to zero so the action
            // doesn't play over a running pose.
            bool moveCast = (s.kind == SkillKind.Channel ? s.channelMoveFactor : s.castMoveFactor) > 0.001f;
            if (player != null && !moveCast) player.SnapAnimSpeed(0f);

            // Channels replay their own animation in ChannelSkill, and dashes and leaps pick
            // theirs in the dash or leap routines.
            if (s.kind != SkillKind.Dash && s.kind != SkillKind.Leap && s.kind != SkillKind.Channel)
                PlayAction(trig, pace.speed);

            // The trail lasts until 0.16 s past the strike.
            if (s.kind == SkillKind.MeleeCone && s.weaponSkill && visuals != null)
                visuals.WeaponSwing(pace.hit + 0.16f, pace.hit * 0.3f, s.vfxColor);

            // YAKIN DÖVÜŞ: saldırı HEDEFE doğru ilerler, aradaki boşluk hamlenin kendisiyle kapanır.
            if (meleeReach && primary != null && s.kind == SkillKind.MeleeCone)
            {
                // Closes the gap with a lunge. For example, a 3 m gap with Reach 2 and root motion
                // gives 3 - 1.4 - 0.3 = 1.3 m. Basic lunges are capped at 2.4 m and skills at 3 m.
                float gap = HorizontalDistance(primary.transform.position);
                // Kök hareketli klipler mesafenin bir kısmını kendileri kapatır.
                float staged = visuals != null && visuals.actionRootMotion ? RootStepAllowance : 0f;
                // Targets within 1.3 m get no lunge.
                if (gap > LungeMinGap)
                {
                    float lt = Mathf.Clamp(gap - (Reach(s) - 0.6f) - staged, 0f,
                        basic ? MeleeLungeMax : 3.0f);
                    // The lunge lasts 85% of the wind-up, kept between 0.08 and 0.24 s, so it
                    // lands before the strike.
                    if (lt > CommitRangedBasic)
                        lungeRoutine = StartCoroutine(LungeRoutine(shotDir, lt, Mathf.Clamp(pace.hit * 0.85f, CommitMeleeBasic, 0.24f)));
                }
            }

            PlayCastSound(s, trig, ctx);
            // The nocked arrow shows until the strike time, when FireProjectiles hides it.
            if (IsBowShot(s, trig)) ShowNockedArrow(pace.hit);

            if (!s.weaponSkill)
            {
                // Area and buff spells show a cast circle. Weapon skills and basic attacks never
                // do.
                if (s.kind == SkillKind.AreaSelf || s.kind == SkillKind.AreaTarget || s.kind == SkillKind.Buff)
                    if (!basic) VfxFactory.CastCircle(transform.position, s.vfxColor, 2.4f);
            }

            // Starts last, so the routine sees the final timing fields. Unity runs it at once up
            // to its first yield, and OnSkillCast fires after that.
            castRoutine = StartCoroutine(CastRoutine(s, shotDir, primary, pace, ctx, trig));
            OnSkillCast?.Invoke(s);
        }

        /// <summary>
        /// Basic attacks accept speeds from 0.6 to 2 and skills from 0.75 to 1.4. For example, a
        /// stat of 2.5 gives 2 for basic attacks and 1.4 for skills.
        /// </summary>
        private float AttackSpeedFactor(bool basic)
        {
            float v = stats != null ? stats.AttackSpeed : 1f;
            return basic
                ? Mathf.Clamp(v, 0.6f, 2f)
                : Mathf.Clamp(v, ApproachMaxTime, 1.4f);
        }

        // Aranan/yaklaşılan menzil — melee'de hamlenin kendisi de kapatır.
        private float SearchRange(SkillDefinition s)
        {
            // Melee search reaches past the lunge. With Reach 2, a basic attack searches 2 + 2.4 +
            // 6 = 10.4 m, which is where approaches come from, and a melee skill searches 4.9 m.
            if (IsMeleeReach(s)) return Reach(s) + MeleeLungeMax + (s.isBasicAttack ? ApproachExtraRange : 0.5f);
            if (s.kind == SkillKind.Dash) return Mathf.Max(s.dashDistance + 2f, 8f);
            if (s.kind == SkillKind.AreaSelf) return Mathf.Max(6f, s.radius + 2f);
            if (s.kind == SkillKind.Leap) return s.range > 0f ? s.range : s.dashDistance;
            return Mathf.Max(s.range, 6f);
        }

        /// <summary>
        /// Only weapon cones count as melee reach. Spell cones use range without lunge or approach.
        /// </summary>
        private static bool IsMeleeReach(SkillDefinition s)
        {
            return s.kind == SkillKind.MeleeCone && s.weaponSkill;
        }

        // Vuruşa kadar yönü değiştirilebilen türler.
        private static bool SteerableKind(SkillKind k)
        {
            // Skills of these kinds with no target re-aim at the strike from the current facing.
            return k == SkillKind.Projectile || k == SkillKind.MeleeCone || k == SkillKind.Chain;
        }

        /// <summary>
        /// Range plus tree radius bonus plus weapon bonus. ApplyMelee adds up reach the same way.
        /// </summary>
        private float Reach(SkillDefinition s)
        {
            return s.range + RadiusBonus(s) + WeaponReachBonus(s);
        }

        private float WeaponReachBonus(SkillDefinition s)
        {
            // Only weapon-based basic attacks get the weapon class bonus.
            if (!s.isBasicAttack || !s.weaponSkill) return 0f;

            return MainHandClass() switch
            {
                WeaponClass.Spear => 0.9f,
                WeaponClass.TwoHanded => 0.3f,
                _ => 0f, // OneHanded, Bow etc.
            };
        }

        /// <summary>
        /// Fetches Equipment again if it was missing. An empty main hand counts as one-handed.
        /// </summary>
        WeaponClass MainHandClass()
        {
            if (equipment == null) equipment = GetComponent<Equipment>();
            ItemInstance w = equipment != null ? equipment.Get(EquipSlot.MainHand) : null;
            return w != null && w.Def != null ? w.Def.weaponClass : WeaponClass.OneHanded;
        }

        /// <summary>
        /// Distance on the ground plane, so height gaps don't block melee ranges.
        /// </summary>
        float HorizontalDistance(Vector3 p)
        {
            Vector3 d = p - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// The player turns through PlayerController. Other actors rotate their transform directly.
        /// A near-zero direction is ignored.
        /// </summary>
        private void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            if (player != null) player.FaceTowards(dir, true);
            else transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Picks the combo array for the weapon style: spear is 3, two-handed is 2, anything else
        /// is 1. When none is set, it builds steps from animation variants. The combo restarts at
        /// step 0 if the array differs by reference, the style changed, no combo is active or the
        /// reset time passed, and otherwise it wraps forward (0, 1, 2, 0).
        /// </summary>
        ComboStep NextComboStep(SkillDefinition s)
        {
            WeaponClass weapon = MainHandClass();
            int style = weapon switch { WeaponClass.Spear => 3, WeaponClass.TwoHanded => 2, _ => 1 };
            ComboStep[] steps = null;
            // Spears fall back to the two-handed combo, and every style falls back to the
            // one-handed one.
            if (style == 3) steps = s.comboSpear != null && s.comboSpear.Length > 0 ? s.comboSpear : s.combo2H;
            else if (style == 2) steps = s.combo2H;
            if (steps == null || steps.Length == 0) steps = s.combo1H;
            if (steps == null || steps.Length == 0)
            {
                string[] v = style >= 2 && s.animVariants2H != null && s.animVariants2H.Length > 0 ? s.animVariants2H : s.animVariants;
                if (v == null || v.Length == 0) v = new[] { s.animTrigger };
                steps = new ComboStep[v.Length];
                // Generated steps deal 1×. With three or more variants, the last one is a 1.5×
                // finisher, while two variants have no finisher.
                for (int i = 0; i < v.Length; i++)
                    steps[i] = new ComboStep(v[i], i == v.Length - 1 && v.Length > 2 ? 1.5f : 1f, 0.45f, 0.30f, 0.30f,
                        i == v.Length - 1 && v.Length > 2);
            }

            if (steps != chain || style != chainStyle || comboStep < 0 || Time.time > comboResetAt)
                comboStep = 0;
            else
                comboStep = (comboStep + 1) % steps.Length;

            chain = steps;
            chainStyle = style;
            return steps[comboStep];
        }

        void ResetCombo() { comboStep = -1; }

        /// <summary>
        /// Takes the AnimTimings entry only when its length exceeds 0.05 and its strike is
        /// positive, then the fallback table, then a generic timing.
        /// </summary>
        static AnimTiming TimingFor(string trig)
        {
            if (!string.IsNullOrEmpty(trig) && AnimTimings.Has(trig))
            {
                AnimTiming t = AnimTimings.Get(trig);
                if (t.length > 0.05f && t.strike > 0f) return t;
            }
            return FallbackTimings.TryGetValue(trig ?? "", out AnimTiming r) ? r : new AnimTiming(trig, 1f, 0.40f, 0.55f, 0.85f);
        }

        /// <summary>
        /// Sets the playback speed so the combo-open point arrives at the step time, then derives
        /// hit, next and reset. For example, length 0.9, strike 0.4, open 0.58, close 0.9, step 0.5
        /// and speed factor 1 give speed 1.044, hit 0.345, next 0.5 and reset 0.8.
        /// </summary>
        static Pace PaceBasic(string trig, float stepTime, float asf)
        {
            AnimTiming t = TimingFor(trig);
            float duration = Mathf.Max(CommitImpact, t.length);
            float strike = Mathf.Clamp(t.strike, CommitRangedBasic, 0.9f);
            // The open point is kept at least 0.08 after the strike, and close at least 0.1 after
            // open, so the windows stay in order.
            float open = Mathf.Clamp(Mathf.Max(t.comboOpen, strike + CommitMeleeBasic), CommitImpact, 0.98f);
            float close = Mathf.Clamp(Mathf.Max(t.comboClose, open + CommitImpact), 0.2f, 1f);

            // Step times are floored at 0.15 s, so playback speed stays finite.
            float target = Mathf.Max(0.15f, stepTime);
            float speed = Mathf.Clamp(open * duration / target, 0.6f, 2.6f) * asf;
            Pace pace = new Pace { speed = speed };
            pace.hit = strike * duration / speed;
            // Next is the latest of the clip's open point, the step time divided by speed, and
            // 0.06 after the hit, so a chain never starts before the strike.
            pace.next = Mathf.Max(new[] { open * duration / speed, target / Mathf.Max(CommitImpact, asf), pace.hit + 0.06f });
            // Reset comes at least 0.3 s after next, so there is always a window to continue the
            // combo.
            pace.reset = Mathf.Max(close * duration / speed, pace.next + 0.3f);
            return pace;
        }

        /// <summary>
        /// Sets the speed so the strike lands at hitDelay. For example, length 1, strike 0.45 and
        /// delay 0.3 give speed 1.5 and a hit at 0.3. A delay of 0.1 wants 4.5, which is clamped to
        /// 3, so the hit comes at 0.15.
        /// </summary>
        static Pace PaceSkill(string trig, float hitDelay, float asf)
        {
            AnimTiming t = TimingFor(trig);
            float duration = Mathf.Max(CommitImpact, t.length);
            float strike = Mathf.Clamp(t.strike, CommitRangedBasic, 0.95f);
            float speed = Mathf.Clamp(strike * duration / Mathf.Max(CommitMeleeBasic, hitDelay), 0.6f, 3f) * asf;
            Pace pace = new Pace { speed = speed };
            pace.hit = strike * duration / speed;
            pace.next = pace.hit;
            pace.reset = pace.hit;
            return pace;
        }

        /// <summary>
        /// Timing offsets in seconds from the start of the action, and the animator speed they
        /// assume.
        /// </summary>
        struct Pace { public float speed; public float hit; public float next; public float reset; }

        static int[] HashAll(string[] names) { var h = new int[names.Length]; for (int i = 0; i < names.Length; i++) h[i] = Animator.StringToHash(names[i]); return h; }

        /// <summary>
        /// Follows TriggerFallback until the animator has the parameter, with at most four
        /// substitutions. It returns null when there is no animator or the chain runs out, and
        /// callers keep the original name with ??.
        /// </summary>
        string Resolve(string trig)
        {
            if (animator == null || string.IsNullOrEmpty(trig)) return null;
            if (animParams.Count == 0) CacheAnimator();
            for (int guard = 0; !string.IsNullOrEmpty(trig) && !animParams.Contains(Animator.StringToHash(trig)) && guard++ < 4;)
                trig = TriggerFallback.TryGetValue(trig, out string f) ? f : null;
            return trig;
        }

        /// <summary>
        /// Sets AttackSpeed only if the controller has it, and clears every action trigger so only
        /// this one is pending.
        /// </summary>
        void PlayAction(string trig, float speed)
        {
            string resolved = Resolve(trig);
            if (resolved == null) return;
            if (animParams.Contains(AttackSpeedHash)) animator.SetFloat(AttackSpeedHash, speed);
            for (int i = 0; i < ActionTriggerHashes.Length; i++)
            {
                int hash = ActionTriggerHashes[i];
                if (animParams.Contains(hash)) animator.ResetTrigger(hash);
            }
            animator.SetTrigger(resolved);
        }

        /// <summary>
        /// Leaves other triggers and the speed alone. It returns false when nothing resolves.
        /// </summary>
        public bool FireTrigger(string trig)
        {
            string resolved = Resolve(trig);
            if (resolved == null) return false;
            animator.SetTrigger(resolved);
            return true;
        }

        /// <summary>
        /// Checks cases in order: dashes are silent, bows draw, weapon, channel and leap actions
        /// swing, and everything else plays the cast or skill sound.
        /// </summary>
        void PlayCastSound(SkillDefinition s, string trig, HitCtx ctx)
        {
            if (s.kind == SkillKind.Dash) return;

            if (MainHandClass() == WeaponClass.Bow || s.vfxStyle == "arrow" || IsBowShot(s, trig))
            {
                SoundManager.Play("bow_draw", 0.7f, CommitMeleeBasic);
                return;
            }

            if (s.weaponSkill || s.kind == SkillKind.Channel || s.kind == SkillKind.Leap)
            {
                SoundManager.Play(ctx.finisher || ctx.heavy || !s.isBasicAttack ? "swing_heavy" : "swing_light", s.isBasicAttack ? 0.8f : 0.95f, CommitImpact);
                return;
            }

            SoundManager.Play(s.isBasicAttack ? "cast" : SoundManager.SkillSound(s), s.isBasicAttack ? 0.45f : 0.85f, CommitMeleeBasic);
        }

        /// <summary>
        /// Only shoot triggers with a bow equipped count.
        /// </summary>
        bool IsBowShot(SkillDefinition s, string trig) { return (trig == "Shoot" || trig == "ShootFast") && MainHandClass() == WeaponClass.Bow; }

        /// <summary>
        /// Waits for a deadline that grows by every stall added during the wait. For example, a
        /// 10.30 target with a 0.045 hit-stop mid-wait ends at 10.345.
        /// </summary>
        IEnumerator WaitUntilTime(float t)
        {
            float s0 = stall;
            while (Time.time < t + (stall - s0)) yield return null;
        }

        // ------------------------------------------------------------------
        // Cast routine -> resolution
        // ------------------------------------------------------------------
        IEnumerator CastRoutine(SkillDefinition s, Vector3 dir, EnemyController target, Pace pace, HitCtx ctx, string trig)
        {
            // Dashes, leaps and channels run their own routines and clear castRoutine when done.
            // Other kinds fall through to the strike wait.
            switch (s.kind)
            {
                case SkillKind.Dash:
                    yield return DashSkill(s, dir, target, ctx);
                    castRoutine = null;
                    yield break;
                case SkillKind.Leap:
                    yield return LeapSkill(s, dir, target, ctx);
                    castRoutine = null;
                    yield break;
                case SkillKind.Channel:
                    yield return ChannelSkill(s, ctx);
                    castRoutine = null;
                    yield break;
            }

            Vector3 targetPoint = Vector3.zero;
            if (s.kind == SkillKind.AreaTarget)
            {
                // The point is chosen at cast time, so the telegraph marks where damage will land.
                targetPoint = Targeting.ClusterPoint(this.transform.position, target, dir, s.radius + RadiusBonus(s), s.range);
                // The warning lasts until impact: wind-up plus telegraph. Meteors always fall for
                // at least 0.3 s.
                float warn = pace.hit + s.telegraph;
                if (s.vfxStyle == "meteor")
                {
                    VfxFactory.MeteorFall(targetPoint, s.vfxColor, Mathf.Max(0.3f, warn));
                    VfxFactory.Telegraph(targetPoint, s.vfxColor, s.radius + RadiusBonus(s), warn);
                }
                else if (warn > 0.15f)
                    VfxFactory.Telegraph(targetPoint, s.vfxColor, s.radius + RadiusBonus(s), warn);
            }

            // The wait reads actionHitAt, which AddStall may already have moved.
            yield return WaitUntilTime(actionHitAt);   // Hasar tam animasyonda bu noktada gerçekleşir.

            // A death during the wind-up cancels the effect.
            if (health != null && health.IsDead) { castRoutine = null; yield break; }

            // Hedef yoksa yön vuruş anındaki bakış yönünden alınır.
            if (target == null && SteerableKind(s.kind))
            {
                Vector3 now = this.transform.forward;
                now.y = 0f;
                if (now.sqrMagnitude > 0.01f) dir = now.normalized;
            }
            // Cleared at impact, so RotationLocked holds through the hit.
            windupSteerable = false;

            // Uses the position at impact, so any lunge distance is already covered.
            Vector3 origin = this.transform.position;
            switch (s.kind)
            {
                case SkillKind.MeleeCone:
                    // Melee uses the facing at impact, not the cast direction, because turning
                    // during the wind-up steers the swing.
                    ApplyMelee(s, origin, this.transform.forward, ctx);
                    break;
                case SkillKind.AreaSelf:
                    ApplyArea(s, origin, ctx, true);
                    break;
                case SkillKind.AreaTarget:
                    // Area and chain effects run in their own coroutines, so castRoutine clears
                    // and later casts can't stop them.
                    StartCoroutine(AreaImpact(s, targetPoint, ctx));
                    break;
                case SkillKind.Projectile:
                    FireProjectiles(s, dir, target, ctx, trig);
                    break;
                case SkillKind.Buff:
                    ApplyBuff(s, ctx);
                    break;
                case SkillKind.Chain:
                    StartCoroutine(ChainRoutine(s, target, dir, ctx));
                    break;
            }

            castRoutine = null;
        }

        /// <summary>
        /// Deals damage once the telegraph has also passed, then starts the lingering ticks. With a
        /// hit at 0.3 s and a 0.8 s telegraph, damage lands 1.1 s after the cast, when the warning
        /// VFX ends.
        /// </summary>
        IEnumerator AreaImpact(SkillDefinition s, Vector3 tp, HitCtx ctx)
        {
            if (s.telegraph > 0f) yield return WaitUntilTime(Time.time + s.telegraph);
            if (health != null && health.IsDead) yield break;
            // With noInitialHit, only the linger ticks deal damage.
            if (!s.noInitialHit) ApplyArea(s, tp, ctx, true);
            if (s.lingerDuration > 0f) StartCoroutine(LingerRoutine(s, tp, ctx));
        }

        /// <summary>
        /// Swing style index for VFX and the hit context. Unlisted triggers use 2 when the cone is
        /// at least 150°, and 0 otherwise.
        /// </summary>
        static int StyleFor(string trig, SkillDefinition s)
        {
            switch (trig)
            {
                case "Attack": return 0;
                case "Attack2": return 1;
                case "Attack3": return 2;
                case "Slash2H": return 0;
                case "Chop2H": return 3;
                case "Heavy2H": return 2;
                case "Stab2H": return 4;
                case "BlockAttack": return 3;
                case "Spin2H": return 5;
                case "Charge": return 2;
            }
            return s != null && s.coneAngle >= 150f ? 2 : 0;
        }

        // Shrinking lunge toward the confirmed target.
        IEnumerator LungeRoutine(Vector3 dir, float distance, float duration)
        {
            // Eases out quadratically and moves by the change in the eased value each frame, so
            // the steps add up to exactly the distance.
            float t = 0f, prev = 0f;
            while (t < duration)
            {
                float dt = Time.deltaTime; t += dt;
                float p = Mathf.Clamp01(t / duration);
                float eased = 1f - Mathf.Pow(1f - p, 2f);
                float frame = distance * (eased - prev); prev = eased;
                if (cc != null && cc.enabled)
                    cc.Move(dir * frame + Vector3.down * 0.5f * dt);
                yield return null;
            }
            // Stopped lunges never reach this line, so callers null lungeRoutine themselves.
            lungeRoutine = null;
        }

        int GatherTargets(Vector3 center, float radius)
        {
            // Trigger colliders count. Results fill the shared 64-slot buffer.
            return Physics.OverlapSphereNonAlloc(center, radius, overlap, targetMask, QueryTriggerInteraction.Collide);
        }

        /// <summary>
        /// Gathers around the origin, then keeps targets inside a cone or, when lineWidth is set, a
        /// line. It hits each Health once, up to maxTargets, then runs OnConnect.
        /// </summary>
        void ApplyMelee(SkillDefinition s, Vector3 origin, Vector3 forward, HitCtx ctx)
        {
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) forward = transform.forward;
            forward.Normalize();
            // Same sum as Reach, so what the lunge aims for matches what the swing hits.
            float reach = s.range + RadiusBonus(s) + WeaponReachBonus(s);

            Vector3 arcOrigin = origin + Vector3.up * 1.05f;
            bool line = s.lineWidth > 0f;
            // Line attacks use arc style 4 at 80% length. Others use the context's style.
            if (s.weaponSkill)
                VfxFactory.SwingArc(arcOrigin + forward * 0.1f, forward, s.vfxColor, line ? reach * 0.8f : reach, line ? 4 : ctx.style, ctx.finisher || ctx.heavy);
            else
                ConeVfx(s, origin, forward, reach);

            // Gathers 0.8 m past reach, then filters by root position at reach + 0.6.
            int n = GatherTargets(origin, reach + 0.8f);
            // Half-angle cosine. A 90° cone gives cos 45° ≈ 0.707.
            float cosHalf = Mathf.Cos(s.coneAngle * 0.5f * Mathf.Deg2Rad);
            seen.Clear(); victimAnims.Clear();
            int hits = 0; bool anyCrit = false; bool killedBig = false;
            // maxTargets counts accepted hits, not colliders. At zero, nothing is hit.
            for (int i = 0; i < n && hits < s.maxTargets; i++)
            {
                Health h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                // Several colliders of one actor map to a single Health, which seen removes. The
                // attacker's own Health is skipped.
                if (h == null || h.IsDead || seen.Contains(h) || h == health) continue;
                Vector3 to = h.transform.position - origin; to.y = 0f;
                float d = to.magnitude;
                // The target must lie between 0.3 m behind and reach + 0.6 ahead, within half the
                // width plus 0.4 sideways. For example, a width of 2 allows 1.4 m.
                if (line)
                {
                    float along = Vector3.Dot(to, forward);
                    float lateral = (to - forward * along).magnitude;
                    if (along < -0.3f || along > reach + 0.6f) continue;
                    if (lateral > s.lineWidth * 0.5f + 0.4f) continue;
                }
                else
                {
                    if (d > reach + 0.6f) continue;
                    // Anything within 0.6 m is hit whatever its angle, so enemies pressed against
                    // the character aren't missed.
                    if (d > 0.6f && Vector3.Dot(to / d, forward) < cosHalf) continue;
                }
                seen.Add(h);
                // Points from the attacker to the victim, or along the swing when they overlap.
                Vector3 hitDir = d > 0.05f ? to / d : forward;
                HitResult r = DealDamageInternal(h, s, h.transform.position + Vector3.up * 1.0f, hitDir, ctx);
                anyCrit |= r.crit;
                if (r.enemy != null)
                {
                    // At most six victim animators are frozen, which bounds the hit-stop work.
                    if (r.enemy.animator != null && victimAnims.Count < 6) victimAnims.Add(r.enemy.animator);

                    // An elite or boss kill lengthens the hit-stop in OnConnect.
                    if (r.killed && (r.enemy.IsElite || (r.enemy.def != null && r.enemy.def.isBoss)))
                        killedBig = true;
                }
                hits++;
            }

            if (hits > 0) OnConnect(s, ctx, hits, anyCrit, killedBig, forward, s.weaponSkill);
        }

        /// <summary>
        /// Sprays 26 particles across the cone. Fire adds flames and six smoke puffs, and every
        /// cone ends with a flash light. It returns quietly without a VFX runtime.
        /// </summary>
        void ConeVfx(SkillDefinition s, Vector3 origin, Vector3 forward, float reach)
        {
            VfxRuntime r = VfxRuntime.Get();
            if (r == null) return;
            Vector3 at = origin + Vector3.up * 0.8f + forward * 0.6f;
            float half = s.coneAngle * 0.5f;
            bool fire = s.element == Element.Fire;
            for (int i = 0; i < 26; i++)
            {
                Vector3 d = Quaternion.AngleAxis(Random.Range(-half, half), Vector3.up) * forward;
                if (fire)
                    r.Emit(r.Fire, at, d * Random.Range(reach * 1.6f, reach * 2.4f) + Vector3.up * 0.4f,
                        Random.Range(0.9f, 1.6f), 0.45f, new Color(1f, 0.55f, 0.2f, 0.95f), Random.Range(0f, 360f));
                else
                    r.Emit(r.Glow, at, d * Random.Range(reach * 1.6f, reach * 2.4f), 0.5f, 0.40f, s.vfxColor, 0f);
            }
            if (fire)
            {
                for (int i = 0; i < 6; i++)
                    r.Emit(r.SmokeFx, at + forward * reach * 0.6f, forward * 2f + Vector3.up * 1f,
                        1.4f, 0.8f, new Color(0.2f, 0.15f, 0.12f, 0.45f), Random.Range(0f, 360f));
            }
            r.FlashLight(at + forward * reach * 0.5f, s.vfxColor, 4f, reach * 1.5f, 0.35f);
        }

        // Shared on-connect logic (melee + area): mana on hit, combat tag, freeze, shake, hook.
        void OnConnect(SkillDefinition s, HitCtx ctx, int count, bool anyCrit, bool killedBig, Vector3 forward, bool weapon)
        {
            // Refunds per target, capped at three. For example, 4 per hit on five targets gives
            // 12.
            if (s.resourceOnHit > 0f)
                mana = Mathf.Min(stats.MaxMana, mana + s.resourceOnHit * Mathf.Min(count, 3));
            stats.MarkInCombat();
            KeepTargetFresh();

            bool big = ctx.finisher || ctx.heavy;
            if (big)
                SoundManager.Play("hit_heavy", 0.9f, 0.06f);

            float freeze = 0f;
            // Weapon hits always freeze: finisher 0.09, heavy 0.1, otherwise 0.045. Spells freeze
            // only when heavy or a finisher.
            if (weapon)
                freeze = ctx.finisher ? 0.090f : ctx.heavy ? 0.1f : 0.045f;
            else if (big)
                freeze = 0.06f;
            if (anyCrit && freeze > 0f) freeze += 0.02f;
            // An elite or boss kill replaces any other duration.
            if (killedBig) freeze = 0.14f;
            // No freeze while time is already slowed.
            if (Time.timeScale < 0.9f) freeze = 0f;
            if (freeze > 0f)
            {
                HitStop.Freeze(animator, freeze, CommitRangedBasic);
                // The attacker's freeze goes through AddStall, so its windows move with the paused
                // animation.
                AddStall(freeze);
                for (int i = 0; i < victimAnims.Count; i++)
                    HitStop.Freeze(victimAnims[i], freeze, 0f);
            }
            IsoCamera cam = IsoCamera.Instance;
            if (cam != null)
            {
                if (ctx.finisher) cam.Shake(0.22f, 0.22f);
                else if (big) cam.Shake(0.30f, 0.28f);
                else if (anyCrit && weapon) cam.Shake(0.10f, 0.12f);
            }
            // A finisher passes 2, and other hits pass the current combo index.
            if (weapon && proc != null)
                proc.OnMeleeHit(forward, ctx.finisher ? 2 : Mathf.Max(0, comboStep));
        }

        /// <summary>
        /// Refreshes the confirm time only for a live target within 15 m, so the current target
        /// stays selected during combat.
        /// </summary>
        void KeepTargetFresh()
        {
            EnemyController cur = Targeting.Current;
            if (cur == null || cur.IsDead || !cur.isActiveAndEnabled) return;
            Vector3 d = cur.transform.position - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 15f * 15f) Targeting.LastConfirmTime = Time.time;
        }

        /// <summary>
        /// Pushes every deadline later by the freeze time, so a frozen animation doesn't lose its
        /// windows. nextBasicAt and rootUntil only move when they are still ahead.
        /// </summary>
        void AddStall(float d)
        {
            stall += d;
            lockUntil += d;
            comboTransitionTime += d;
            comboResetAt += d;
            actionHitAt += d;
            if (nextBasicAt > Time.time) nextBasicAt += d;
            if (rootUntil > Time.time) rootUntil += d;
        }

        /// <summary>
        /// Hits every Health within the radius, measured on the ground from the roots. The vfx flag
        /// is off when another routine already drew the effect.
        /// </summary>
        void ApplyArea(SkillDefinition s, Vector3 center, HitCtx ctx, bool vfx)
        {
            float r = s.radius + RadiusBonus(s);
            if (vfx)
            {
                switch (s.vfxStyle)
                {
                    case "rain":
                    case "blizzard":
                    case "poisoncloud":
                        // Rain, blizzard and poison cloud show nothing here; LingerRoutine draws
                        // their looping visuals.
                        break; // handled by linger
                    case "meteor":
                        VfxFactory.Explosion(center + Vector3.up * 0.4f, s.vfxColor, r * 0.8f, "meteor");
                        VfxFactory.Shockwave(center, s.vfxColor, r * 0.7f, true);
                        SoundManager.PlayAt("explosion", center, 1f);
                        break;
                    case "slam":
                        VfxFactory.Shockwave(center, s.vfxColor, r * 0.6f, true);
                        VfxFactory.Nova(center, s.vfxColor, r * 0.8f, "nova");
                        SoundManager.PlayAt("hit_heavy", center, 1f);
                        break;
                    case "sweep":
                        VfxFactory.SwingArc(center + Vector3.up * 1f, transform.forward, s.vfxColor, r, 5, true);
                        VfxFactory.Shockwave(center, s.vfxColor, r * 0.5f, false);
                        break;
                    default:
                        VfxFactory.Nova(center + Vector3.up * CommitImpact, s.vfxColor, r, s.vfxStyle);
                        if (s.element == Element.Ice) SoundManager.PlayAt("frost", center, 0.9f);
                        break;
                }
            }

            int n = GatherTargets(center, r);
            seen.Clear(); victimAnims.Clear();
            int hits = 0; bool anyCrit = false; bool killedBig = false;
            for (int i = 0; i < n && hits < s.maxTargets; i++)
            {
                Health h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                if (h == null || h.IsDead || seen.Contains(h) || h == health) continue;
                Vector3 to = h.transform.position - center; to.y = 0f;
                // Measures by root position with 0.5 m slack, because the overlap tested
                // colliders.
                if (to.magnitude > r + 0.5f) continue;
                seen.Add(h);
                // Knockback points outward from the centre, or along the facing at the centre.
                HitResult res = DealDamageInternal(h, s, h.transform.position + Vector3.up * 1.0f, to.sqrMagnitude > 0.01f ? to.normalized : transform.forward, ctx);
                anyCrit |= res.crit;
                if (res.enemy != null)
                {
                    if (res.enemy.animator != null && victimAnims.Count < 6) victimAnims.Add(res.enemy.animator);
                    if (res.killed && (res.enemy.IsElite || (res.enemy.def != null && res.enemy.def.isBoss))) killedBig = true;
                }
                hits++;
            }
            // A heavy area that hits nothing still shakes the camera, so the impact is felt.
            if (hits > 0) OnConnect(s, ctx, hits, anyCrit, killedBig, transform.forward, s.weaponSkill);
            else if (s.heavy && IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.18f, 0.2f);
        }

        /// <summary>
        /// Deals damage every interval for lingerDuration, as weakened ticks. For example, 3 s at
        /// 0.5 s gives ticks at 0.5 through 3.0, about six.
        /// </summary>
        IEnumerator LingerRoutine(SkillDefinition s, Vector3 origin, HitCtx ctx)
        {
            float r = s.radius + RadiusBonus(s);
            // Meteor leaves a fire loop at 70% radius. Ticks use that same smaller radius.
            string style = s.vfxStyle == "meteor" ? "fire" : s.vfxStyle;
            if (style == "rain")
            {
                VfxFactory.ArrowRain(origin, r, s.vfxColor, s.lingerDuration);
                SoundManager.PlayAt("bow_release", origin, 0.95f);
            }
            else
            {
                VfxFactory.AreaLoop(origin, s.vfxStyle == "meteor" ? r * 0.7f : r, s.vfxColor, s.lingerDuration, style);
            }

            float end = Time.time + s.lingerDuration;
            float interval = Mathf.Max(0.2f, s.lingerTickInterval);
            HitCtx tick = ctx;
            // Tick multiplier is the percent over 100, at least 0.05. For example, 20% gives 0.2.
            tick.mult = Mathf.Max(CommitRangedBasic, s.lingerTickPercent / 100f);
            // Ticks carry no crowd control, so lingering areas never chain stuns or knockback.
            tick.knockback = 0f; tick.stun = 0f; tick.heavy = false; tick.finisher = false; tick.stagger = 0f; tick.tick = true;
            float tickR = s.vfxStyle == "meteor" ? r * 0.7f : r;
            while (Time.time < end)
            {
                // The first tick comes one interval after impact. Death stops the routine.
                yield return new WaitForSeconds(interval);
                if (health != null && health.IsDead) yield break;
                int n = GatherTargets(origin, tickR);
                seen.Clear();
                int hits = 0;
                for (int i = 0; i < n && hits < s.maxTargets; i++)
                {
                    Health h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                    if (h == null || h.IsDead || seen.Contains(h) || h == health) continue;
                    Vector3 to = h.transform.position - origin; to.y = 0f;
                    if (to.magnitude > tickR + 0.4f) continue;
                    seen.Add(h);
                    // The tick flag skips poise, stun, DoT, life-on-hit and hit VFX, and the zero
                    // direction gives no knockback.
                    DealDamageInternal(h, s, h.transform.position + Vector3.up, Vector3.zero, tick, true);
                    hits++;
                }
            }
        }

        // ------------------------------------------------------------------
        // Projectiles (single + multishot fan)
        // ------------------------------------------------------------------
        Vector3 ProjectileOrigin(SkillDefinition s, Vector3 dir, string trig)
        {
            // Fallback is chest height (1.35 m) and 0.6 m forward. It is used when sockets are
            // missing.
            Vector3 body = transform.position;
            Vector3 fallback = body + Vector3.up * 1.35f + dir * 0.6f;
            if (visuals == null) return fallback;

            WeaponClass weapon = MainHandClass();
            if (weapon == WeaponClass.Bow)
            {
                Transform l = visuals.LeftSocket;
                Transform r = visuals.RightSocket;
                if (l == null && r == null) return fallback;
                // Bows fire from 85% of the way from the right hand to the left, kept between 1
                // and 1.8 m high.
                Vector3 p = l != null && r != null ? Vector3.Lerp(r.position, l.position, 0.85f) : (l != null ? l.position : r.position);
                p.y = Mathf.Clamp(p.y, body.y + 1.0f, body.y + 1.8f);
                return p + dir * 0.25f;
            }

            Transform hand = visuals.RightSocket;
            if (hand == null) return fallback;
            // Staves fire from their tip when one is found. Otherwise the hand is used, at least
            // 0.9 m high.
            if (weapon == WeaponClass.Staff)
            {
                Transform tip = StaffTip(hand);
                if (tip != null)
                {
                    Vector3 p = tip.position;
                    p.y = Mathf.Clamp(p.y, body.y + 0.9f, body.y + 2.6f);
                    return p + dir * 0.15f;
                }
            }

            Vector3 hp = hand.position;
            hp.y = Mathf.Max(hp.y, body.y + 0.9f);
            return hp + dir * 0.30f;
        }

        /// <summary>
        /// Cached tip transform, checked on each use in case the weapon changed.
        /// </summary>
        Transform staffTip;
        Transform StaffTip(Transform hand)
        {
            if (staffTip != null && staffTip.gameObject.activeInHierarchy && staffTip.IsChildOf(hand)) return staffTip;
            staffTip = FindChild(hand, "StaffOrb");
            if (staffTip == null) staffTip = FindChild(hand, "WeaponTrail");
            return staffTip;
        }

        /// <summary>
        /// Depth-first search by exact name. It returns the first match, including the root itself.
        /// </summary>
        static Transform FindChild(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = FindChild(root.GetChild(i), name);
                if (c != null) return c;
            }
            return null;
        }
        /// <summary>
        /// Hides the nocked arrow, re-picks a dead or missing target, aims at its chest with
        /// limited pitch, and spawns a fan of projectiles.
        /// </summary>
        void FireProjectiles(SkillDefinition s, Vector3 dir, EnemyController target, HitCtx ctx, string trig)
        {
            HideNockedArrow();
            if (target == null || target.IsDead)
            {
                target = Targeting.Pick(transform.position, player != null ? player.AimDirection : transform.forward, Mathf.Max(s.range, 6f), true);
                ctx.primary = target;
            }

            // Hedef varsa yön ona çevrilir.
            if (target != null)
            {
                Vector3 to = target.transform.position - transform.position; to.y = 0f;
                if (to.sqrMagnitude > 0.01f) { dir = to.normalized; Face(dir); }
            }

            Vector3 origin = ProjectileOrigin(s, dir, trig);
            // Without a target, it aims at full range along dir.
            Vector3 aimTarget = target != null ? target.transform.position + Vector3.up : origin + dir * s.range;
            Vector3 d = aimTarget - origin;
            if (d.sqrMagnitude < 0.01f) d = dir;
            d.Normalize();
            // The vertical component is capped at 0.35 before renormalising, so shots at nearby
            // raised or lowered targets stay fairly flat.
            if (Mathf.Abs(d.y) > 0.35f)
            {
                d.y = Mathf.Sign(d.y) * 0.35f;
                d.Normalize();
            }

            // Orbs always fly level from the body, not from the hand.
            if (s.vfxStyle == "orb")
            {
                d.y = 0f;
                d = d.sqrMagnitude > 0.0001f ? d.normalized : dir;
                origin = transform.position + Vector3.up * 1.1f + d * 0.9f;
            }

            int shots = Mathf.Max(1, s.projectileCount);
            // One shared set lets multishot projectiles track who was already hit. A single shot
            // passes null.
            HashSet<Health> chainSeen = shots > 1 ? new HashSet<Health>() : null;
            for (int i = 0; i < shots; i++)
            {
                // Spreads evenly across spreadAngle. For example, 3 shots over 30° go at -15, 0
                // and 15.
                float off = shots > 1 ? Mathf.Lerp(-s.spreadAngle * 0.5f, s.spreadAngle * 0.5f, i / (float)(shots - 1)) : 0f;
                Vector3 dd = Quaternion.AngleAxis(off, Vector3.up) * d;
                // Only the middle projectile (index shots / 2) homes on the target. With 4 shots
                // that is index 2.
                Projectile.Spawn(this, s, origin, dd, targetMask, i == shots / 2 ? target : null, ctx.mult, chainSeen);
            }
            VfxFactory.MuzzleFlash(origin, d, s.vfxColor);

            if (MainHandClass() == WeaponClass.Bow || s.vfxStyle == "arrow" || IsBowShot(s, trig))
            {
                string sound = SoundManager.SkillSound(s);
                // Bow shots replace generic skill sounds with the release sound.
                if (s.isBasicAttack || string.IsNullOrEmpty(sound) || sound == "cast" || sound == "swing_light" || sound == "swing_heavy")
                    sound = "bow_release";
                SoundManager.Play(sound, s.isBasicAttack ? 0.95f : 1.05f, CommitMeleeBasic);
            }
            else
            {
                SoundManager.Play(SoundManager.SkillSound(s), s.isBasicAttack ? 0.55f : 0.85f, CommitMeleeBasic);
            }
        }

        // Routed through projectile -> executor -> Health.TakeDamage
        public void OnProjectileHit(Projectile p, Health target, Vector3 point, Vector3 dir, float mult, bool primaryHit)
        {
            // Projectiles can arrive after the caster died, so those hits are dropped.
            if (p == null || p.Skill == null || target == null) return;
            if (health != null && health.IsDead) return;
            SkillDefinition s = p.Skill;
            // The primary hit gets no extra impact sound here.
            if (!primaryHit && (s.vfxStyle == "arrow" || MainHandClass() == WeaponClass.Bow))
                SoundManager.PlayAt("arrow_hit", point, 0.75f);
            // Leaves primary unset, so DealDamageInternal only confirms the target when none is
            // live. The primary-hit branch below confirms it directly.
            HitCtx ctx = new HitCtx { s = s, mult = mult, knockback = s.knockback, stagger = s.stagger, stun = s.stunDuration, heavy = s.heavy, isSkill = !s.isBasicAttack };
            // Cleared so nothing from a melee pass carries over.
            victimAnims.Clear();
            HitResult r = DealDamageInternal(target, s, point, dir, ctx);
            if (primaryHit && r.enemy != null) { Targeting.Confirm(r.enemy); stats.MarkInCombat(); }
            // Only the primary hit refunds mana, once, not per target.
            if (primaryHit && s.resourceOnHit > 0f) mana = Mathf.Min(stats.MaxMana, mana + s.resourceOnHit);
            if (s.heavy && r.enemy != null && r.enemy.animator != null)
                HitStop.Freeze(r.enemy.animator, 0.07f, 0f);
            if (s.heavy && primaryHit && IsoCamera.Instance != null)
                IsoCamera.Instance.Shake(0.18f, 0.2f);
        }

        /// <summary>
        /// Makes the arrow once, with colliders removed and the layer matched, then reuses it. Its
        /// life covers at least 0.12 s.
        /// </summary>
        void ShowNockedArrow(float duration)
        {
            GameDatabase db = GameDatabase.Instance;
            if (db == null || db.arrowPrefab == null || visuals == null || visuals.RightSocket == null) return;
            if (nockedArrow == null)
            {
                nockedArrow = Object.Instantiate(db.arrowPrefab);
                nockedArrow.name = "NockedArrow";
                foreach (Collider col in nockedArrow.GetComponentsInChildren<Collider>())
                    Object.Destroy(col);
                GameLayers.SetLayerRecursive(nockedArrow, gameObject.layer);
                nockedComp = nockedArrow.AddComponent<NockedArrow>();
            }

            nockedComp.hand = visuals.RightSocket;
            nockedComp.bowHand = visuals.LeftSocket;
            nockedComp.body = transform;
            nockedComp.life = Mathf.Max(0.12f, duration);
            NockedArrow.Place(nockedArrow.transform, nockedComp.hand, nockedComp.bowHand, nockedComp.body);
            nockedArrow.SetActive(true);
        }

        void HideNockedArrow()
        {
            if (nockedArrow != null) nockedArrow.SetActive(false);
        }

        /// <summary>
        /// The arrow isn't parented to this object, so it is destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (nockedArrow != null) Object.Destroy(nockedArrow);
        }

        // ------------------------------------------------------------------
        // Chain lightning (instant hops) / thrown disc (~0.11s per hop)
        // ------------------------------------------------------------------
        IEnumerator ChainRoutine(SkillDefinition s, EnemyController first, Vector3 dir, HitCtx ctx)
        {
            // Every bolt or disc starts at the weapon and then jumps from each victim.
            Vector3 from = ProjectileOrigin(s, dir, s.animTrigger);
            if (first == null || first.IsDead)
                first = Targeting.Pick(transform.position, dir, s.range, true);
            // With no target, a short bolt fizzles forward and nothing is hit.
            if (first == null)
            {
                VfxFactory.ChainBolt(from, from + dir * 4f + Vector3.down * 0.4f, s.vfxColor);
                yield break;
            }

            HashSet<Health> chainSeen = new HashSet<Health>();
            EnemyController cur = first;
            float mult = ctx.mult;
            // chainCount counts jumps, so 3 hits up to four enemies.
            int jumps = Mathf.Max(0, s.chainCount);
            bool lightning = s.element == Element.Lightning;
            for (int i = 0; i <= jumps && cur != null; i++)
            {
                Health h = cur.Health;
                if (h == null || h.IsDead) break;
                Vector3 p = cur.transform.position + Vector3.up * 1.1f;
                if (lightning)
                    VfxFactory.ChainBolt(from, p, s.vfxColor);
                else
                {
                    VfxFactory.ThrownDisc(from, p, s.vfxColor, 0.11f);
                    // Discs travel for 0.11 s before striking, so the victim is checked again
                    // afterwards.
                    yield return new WaitForSeconds(0.11f);
                    // Bekleme sonrası hedef hâlâ canlı mı diye bakılır.
                    if (cur == null || h == null || h.IsDead || (health != null && health.IsDead)) break;
                    p = cur.transform.position + Vector3.up * 1.1f;
                    VfxFactory.HeavyImpact(p, s.vfxColor);
                }

                if (lightning) SoundManager.PlayAt("lightning", p, i == 0 ? 0.9f : 0.6f);
                else SoundManager.PlayAt("hit_metal", p, 0.8f);
                // Each hop takes the current falloff and marks its victim as primary, so it
                // becomes the confirmed target.
                HitCtx c = ctx; c.mult = mult; c.primary = cur;
                Vector3 to = cur.transform.position - from; to.y = 0f;
                DealDamageInternal(h, s, p, to.sqrMagnitude > 0.01f ? to.normalized : dir, c);
                chainSeen.Add(h);
                // Damage shrinks per hop, never below 10% per step. With falloff 0.25 the hops
                // deal 1, 0.75, then 0.5625.
                mult *= Mathf.Max(0.1f, 1f - s.chainFalloff);
                from = p;

                EnemyController next = null;
                // Starting from the range squared limits jumps to enemies within chainRange of the
                // last victim.
                float best = s.chainRange * s.chainRange;
                List<EnemyController> all = EnemyController.All;
                for (int k = 0; k < all.Count; k++)
                {
                    EnemyController e = all[k];
                    // Victims are excluded by Health, so nobody is hit twice in one chain.
                    if (e == null || e.IsDead || chainSeen.Contains(e.Health)) continue;
                    float sq = (e.transform.position - cur.transform.position).sqrMagnitude;
                    if (sq < best) { best = sq; next = e; }
                }
                cur = next;
                if (cur != null)
                    yield return new WaitForSeconds(lightning ? 0.06f : 0.02f);

                if (health != null && health.IsDead) yield break;
            }
        }

        // ------------------------------------------------------------------
        // Channels
        // ------------------------------------------------------------------
        IEnumerator ChannelSkill(SkillDefinition s, HitCtx ctx)
        {
            // Locks for the whole duration, at least 0.3 s. CancelRecovery or a new skill can end
            // it early.
            channelSkill = s;
            float now = Time.time;
            channelEnd = now + Mathf.Max(0.3f, s.channelDuration);
            lockUntil = channelEnd;
            comboTransitionTime = channelEnd;

            string trig = s.animTrigger;
            AnimTiming timing = TimingFor(trig);
            // The clip is sped up towards 0.9 s and replayed slightly before it ends. For example,
            // 1.8 s plays at 2× and replays every 0.828 s.
            float speed = Mathf.Clamp(timing.length / 0.9f, 0.8f, 2.2f);
            float animEvery = timing.length / speed * 0.92f;
            float nextAnim = now;
            // The first tick lands 0.12 s in, then every tickInterval (at least 0.15 s).
            float nextTick = now + 0.12f;
            float interval = Mathf.Max(0.15f, s.tickInterval);
            // The tick flag and the 0.12 stagger cap keep channel hits from staggering hard.
            ctx.stagger = Mathf.Min(ctx.stagger, 0.12f); ctx.tick = true;

            if (visuals != null) visuals.WeaponSwing(s.channelDuration, 0f, s.vfxColor);
            // Ends when channelSkill changes, time runs out or the caster dies.
            while (channelSkill == s && Time.time < channelEnd && !(health != null && health.IsDead))
            {
                if (Time.time >= nextAnim)
                {
                    PlayAction(trig, speed);
                    nextAnim = Time.time + animEvery;
                }
                if (Time.time >= nextTick)
                {
                    nextTick = Time.time + interval;
                    Vector3 o = transform.position;
                    VfxFactory.SwingArc(o + Vector3.up * 1.0f, transform.forward, s.vfxColor, s.radius * 0.8f, 5, false);
                    SoundManager.Play("swing_light", 0.55f, 0.15f);
                    ApplyAreaTick(s, o, ctx);
                }
                yield return null;
            }
            if (channelSkill == s) EndChannel();
        }

        /// <summary>
        /// One channel tick: damage without knockback, plus an optional pull toward the centre for
        /// victims that survive.
        /// </summary>
        void ApplyAreaTick(SkillDefinition s, Vector3 center, HitCtx ctx)
        {
            float r = s.radius + RadiusBonus(s);
            int n = GatherTargets(center, r);
            seen.Clear(); victimAnims.Clear();
            int hits = 0;
            for (int i = 0; i < n && hits < s.maxTargets; i++)
            {
                Health h = overlap[i] != null ? overlap[i].GetComponentInParent<Health>() : null;
                if (h == null || h.IsDead || seen.Contains(h) || h == health) continue;
                Vector3 to = h.transform.position - center; to.y = 0f;
                if (to.magnitude > r + 0.4f) continue;
                seen.Add(h);
                ctx.knockback = 0f;
                HitResult res = DealDamageInternal(h, s, h.transform.position + Vector3.up, to.sqrMagnitude > 0.01f ? to.normalized : transform.forward, ctx);
                // Victims beyond 1.4 m are pulled in, stopping 1.2 m from the centre. For example,
                // strength 2 at 3 m pulls 1.8 m.
                if (res.enemy != null && !res.killed && s.pullStrength > 0f && to.magnitude > 1.4f)
                    res.enemy.Knockback(-to.normalized, Mathf.Min(s.pullStrength, to.magnitude - 1.2f));
                if (res.enemy != null && res.enemy.animator != null && victimAnims.Count < 6) victimAnims.Add(res.enemy.animator);
                hits++;
            }
            if (hits > 0)
            {
                // The refund is per tick, not per target.
                if (s.resourceOnHit > 0f) mana = Mathf.Min(stats.MaxMana, mana + s.resourceOnHit);
                for (int i = 0; i < victimAnims.Count; i++)
                    HitStop.Freeze(victimAnims[i], 0.035f, 0f);
            }
        }

        /// <summary>
        /// Releases any lock and root still running at once, and puts the animator speed back to 1.
        /// </summary>
        void EndChannel()
        {
            channelSkill = null;
            if (lockUntil > Time.time) lockUntil = Time.time;
            if (rootUntil > Time.time) rootUntil = Time.time;
            comboTransitionTime = Time.time;
            if (animator != null && animParams.Contains(AttackSpeedHash)) animator.SetFloat(AttackSpeedHash, 1f);
        }

        // ------------------------------------------------------------------
        // Movement state flags
        // ------------------------------------------------------------------
        public float MovementFactor
        {
            // Fraction of movement allowed. Evades and dashes move the body themselves, so they
            // report 0.
            get
            {
                if (evading || dashing) return 0f;
                if (channelSkill != null) return Mathf.Clamp01(channelSkill.channelMoveFactor);
                if (Time.time >= lockUntil) return 1f;
                return current != null ? Mathf.Clamp01(current.castMoveFactor) : 0f;
            }
        }

        /// <summary>
        /// Evades and dashes are excluded, so movement code doesn't treat them as a root.
        /// </summary>
        public bool IsRooted => !evading && !dashing && MovementFactor <= 0.001f;
        public bool CastInPlace => current != null && !current.weaponSkill;
        /// <summary>
        /// True only before the strike, inside the lock, and only for targetless steerable casts.
        /// </summary>
        public bool SteeringWindup => windupSteerable && Time.time < actionHitAt && Time.time < lockUntil && !evading && !dashing;

        public bool CanMoveCancel
        {
            // Refused during evades and dashes and before rootUntil. Channels allow it only when
            // they don't already allow movement. A live queued skill blocks it.
            get
            {
                if (evading || dashing) return false;
                float now = Time.time;
                if (now < rootUntil) return false;
                if (channelSkill != null) return channelSkill.channelMoveFactor <= 0.001f;
                if (now >= lockUntil) return true;
                if (current == null) return false;
                if (queuedSkill != null && now <= queuedSkillExpires) return false; // A queued skill wins over the move cancel.
                return true;
            }
        }

        /// <summary>
        /// False when nothing is running to cancel.
        /// </summary>
        public bool TryMoveCancel()
        {
            if (!IsLocked && channelSkill == null) return false;
            if (!CanMoveCancel) return false;
            CancelRecovery();
            return true;
        }

        // Moving ends recovery.
        public void CancelRecovery()
        {
            // hadLock is read before EndChannel clears the channel. Without a lock or channel, no
            // animation is forced back to locomotion.
            if (!CanMoveCancel) return;
            float now = Time.time;
            bool hadLock = now < lockUntil || channelSkill != null;
            if (channelSkill != null) EndChannel();            // Clears channelSkill + the rate parameter.
            if (lockUntil > now) lockUntil = now;
            if (rootUntil > now) rootUntil = now;
            comboTransitionTime = now;
            comboStep = -1;
            queuedSkill = null;
            windupSteerable = false;
            // The lunge stops so the cancel starts movement from where the character stands.
            if (lungeRoutine != null) { StopCoroutine(lungeRoutine); lungeRoutine = null; }
            if (!hadLock) return;
            // Return the animator from the action pose to locomotion.
            LeaveActionPose();
            OnMoveCancel?.Invoke();
        }

        // Releases a finished action pose into locomotion when movement starts.
        public void OnLocomotionStart()
        {
            // Leaves only after the action has ended, and at most 1.5 s later. After that the pose
            // has already blended out.
            if (current == null || IsLocked || channelSkill != null) return;
            if (Time.time - lockUntil > EvadeRecharge) return;   // Long after the action ended: nothing to release.
            LeaveActionPose();
        }

        /// <summary>
        /// Clears pending action triggers, fades layer 1 to Empty over 0.12 s and layer 0 to
        /// Locomotion over 0.15 s. Each fade happens only when that state exists and the layer is
        /// elsewhere or moving elsewhere.
        /// </summary>
        void LeaveActionPose()
        {
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) return;
            if (animParams.Count == 0) CacheAnimator();
            for (int i = 0; i < ActionTriggerHashes.Length; i++)
                if (animParams.Contains(ActionTriggerHashes[i])) animator.ResetTrigger(ActionTriggerHashes[i]);
            if (animator.layerCount > 1 && animator.HasState(1, EmptyStateHash)
                && (animator.GetCurrentAnimatorStateInfo(1).shortNameHash != EmptyStateHash
                    || (animator.IsInTransition(1) && animator.GetNextAnimatorStateInfo(1).shortNameHash != EmptyStateHash)))
                animator.CrossFadeInFixedTime(EmptyStateHash, 0.12f, 1);
            if (animator.HasState(0, LocomotionStateHash)
                && (animator.GetCurrentAnimatorStateInfo(0).tagHash != LocoTagHash
                    || (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).tagHash != LocoTagHash)))
                animator.CrossFadeInFixedTime(LocomotionStateHash, 0.15f, 0);
        }

        // Steers toward the target chosen when the attack began.
        public bool TryGetApproach(out Vector3 dir)
        {
            // Direction on the ground plane. It reports false when the target is gone, dead or
            // overlapping.
            dir = Vector3.zero;
            if (approachTarget == null || approachTarget.IsDead) return false;
            Vector3 to = approachTarget.transform.position - transform.position; to.y = 0f;
            if (to.sqrMagnitude < 0.01f) return false;
            dir = to.normalized;
            return true;
        }

        public void CancelApproach() { approachTarget = null; }

        /// <summary>
        /// Cancels the action at once, except during evades and dashes. The lock runs 0.35 s or to
        /// the end of a stun, whichever is later.
        /// </summary>
        public void Interrupt()
        {
            if (evading || dashing) return;
            if (castRoutine != null) { StopCoroutine(castRoutine); castRoutine = null; }
            if (lungeRoutine != null) { StopCoroutine(lungeRoutine); lungeRoutine = null; }
            if (channelSkill != null) EndChannel();
            HideNockedArrow();
            queuedSkill = null;
            approachTarget = null;
            comboStep = -1;
            current = null;
            windupSteerable = false;
            lockUntil = Mathf.Max(Time.time + QueueWindow, stunnedUntil);
            rootUntil = lockUntil;
            comboTransitionTime = lockUntil;
        }

        /// <summary>
        /// Extends but never shortens the window. Setting the flag now closes the gap before the
        /// next Update.
        /// </summary>
        public void GrantInvulnerability(float seconds)
        {
            invulnUntil = Mathf.Max(invulnUntil, Time.time + seconds);
            if (health != null) health.invulnerable = true;
        }

        /// <summary>
        /// The value -1 marks the mask as not yet computed. It is filled once for all executors.
        /// </summary>
        static int terrainMask = -1;
        static int TerrainMask
        {
            get
            {
                if (terrainMask == -1)
                {
                    int layer = GameLayers.GroundLayer;
                    terrainMask = layer >= 0 ? 1 << layer : GameLayers.GroundMask;
                }
                return terrainMask;
            }
        }
        /// <summary>
        /// Number of executors that currently want pass-through on. Shared, because the layer
        /// setting is global.
        /// </summary>
        static int passThroughUsers;
        /// <summary>
        /// Changes a global setting for every player and enemy pair. The passThrough field makes
        /// repeat calls do nothing, and it is left unchanged when the layers are missing.
        /// </summary>
        void SetPassThrough(bool on)
        {
            if (passThrough == on) return;
            int a = GameLayers.PlayerLayer;
            int b = GameLayers.EnemyLayer;
            if (a < 0 || b < 0) return;
            passThrough = on;
            passThroughUsers = Mathf.Max(0, passThroughUsers + (on ? 1 : -1));
            Physics.IgnoreLayerCollision(a, b, passThroughUsers > 0);
        }

        /// <summary>
        /// Ends any movement state: collisions return, flags clear and the lifted model settles
        /// back.
        /// </summary>
        void FinishMove()
        {
            SetPassThrough(false);
            dashing = false;
            evading = false;
            if (modelRoot != null) modelRoot.localPosition = modelRootLocal;
        }

        /// <summary>
        /// Ends stun and every lock at once, and drops queued, approach and combo state.
        /// </summary>
        public void ClearControlEffects()
        {
            stunnedUntil = 0f;

            if (lockUntil > Time.time) lockUntil = Time.time;
            if (rootUntil > Time.time) rootUntil = Time.time;
            comboTransitionTime = Time.time;
            queuedSkill = null;

            approachTarget = null;
            current = null;
            comboStep = -1;
            windupSteerable = false;
        }

        /// <summary>
        /// Ignores stuns of 0.05 s or less, immune or dead targets, and caps the length at 3 s. It
        /// interrupts, then keeps the character locked and rooted until the stun ends.
        /// </summary>
        public void Stun(float seconds)
        {
            if (seconds <= 0.05f || KnockbackImmune || (health != null && health.IsDead)) return;
            seconds = Mathf.Min(seconds, 3f);

            Interrupt();
            stunnedUntil = Mathf.Max(stunnedUntil, Time.time + seconds);

            lockUntil = Mathf.Max(lockUntil, stunnedUntil);
            rootUntil = Mathf.Max(rootUntil, lockUntil);
            comboTransitionTime = lockUntil;
        }

        // Locks the rotation while the body or skill is committed; windup is the only steering window.
        public bool RotationLocked
        {
            // Free outside the lock. Inside it, rotation is locked until 0.05 s past the strike,
            // unless the wind-up is steerable.
            get
            {
                if (evading || dashing) return true;
                float now = Time.time;
                if (now >= lockUntil) return false;
                if (current == null) return true;
                if (channelSkill != null) return now < actionHitAt + 0.05f;
                return now < actionHitAt + 0.05f && !windupSteerable;
            }
        }

        // ------------------------------------------------------------------
        // Dash / Leap / Evade
        // ------------------------------------------------------------------
        SkillDefinition ResolveEvadeSkill()
        {
            // Looks the evade up by id, then scans the list, then builds a runtime definition
            // flagged DontSave so it is never written to assets.
            GameDatabase db = GameDatabase.Instance;
            SkillDefinition fromDb = db != null ? db.GetSkill("evade") : null;
            if (fromDb == null && db != null && db.skills != null)
                fromDb = db.skills.Find(x => x != null && x.id == "evade");
            if (fromDb == null)
            {
                fromDb = ScriptableObject.CreateInstance<SkillDefinition>();
                fromDb.id = "evade";
                fromDb.displayName = "Atılma";
                fromDb.kind = SkillKind.Dash;
                fromDb.dashStyle = DashStyle.Evade;
                fromDb.description = "Joystick yönüne atılırsın: atılma sırasında hasar almaz ve düşmanların arasından geçersin.";
                fromDb.cooldown = EvadeRecharge;
                fromDb.charges = 2;
                fromDb.manaCost = 0f;
                fromDb.animTrigger = "Dodge";
                fromDb.dashDistance = EvadeDistance;
                fromDb.dashDuration = EvadeDuration;
                fromDb.iframes = EvadeIframes;
                fromDb.faceTarget = false;
                fromDb.iconColor = new Color(0.6f, 0.85f, 1f);
                fromDb.vfxColor = new Color(0.75f, 0.9f, 1f);
                fromDb.iconGlyph = ">>";
                fromDb.hideFlags = HideFlags.DontSave;
            }
            return fromDb;
        }

        /// <summary>
        /// Empty without a tree or class, which selects the default variant.
        /// </summary>
        string ClassId => tree != null && tree.classDef != null ? tree.classDef.id : "";

        // Sınıfa göre manevra varyantı.
        public EvadeVariant CurrentEvade
        {
            // A variant from the database wins. Otherwise a default is built and adjusted for the
            // mage and ranger class ids.
            get
            {
                SkillDefinition s = EvadeSkill;
                string cls = ClassId;
                if (s != null && s.TryGetEvadeVariant(cls, out EvadeVariant dbv)) return dbv;

                EvadeVariant v = new EvadeVariant
                {
                    classId = cls,
                    displayName = s != null ? s.displayName : "Atılma",
                    description = s != null ? s.description : "",
                    style = DashStyle.Evade,
                    animTrigger = "Dodge",
                    distance = EvadeDistance,
                    duration = EvadeDuration,
                    iconKey = "chevrons",
                    sound = "dodge",
                    vfxColor = s != null ? s.vfxColor : new Color(0.75f, 0.9f, 1f)
                };
                if (cls == "mage")
                {
                    v.displayName = "Işınlanma";
                    v.style = DashStyle.Blink;
                    v.animTrigger = "Cast";
                    v.distance = 5.5f;
                    v.duration = 0f;
                    v.backwardWhenIdle = true;
                    v.iconKey = "blink";
                    v.sound = "arcane";
                    v.vfxColor = new Color(0.75f, 0.5f, 1f);
                }
                else if (cls == "ranger")
                {
                    v.displayName = "Takla";
                    v.style = DashStyle.Roll;
                    v.animTrigger = "Roll";
                    v.distance = 4.8f;
                    v.duration = 0.30f;
                    v.backwardWhenIdle = true;
                    v.iconKey = "roll";
                    v.vfxColor = new Color(0.6f, 0.95f, 0.6f);
                }
                return v;
            }
        }
        /// <summary>
        /// Empty strings fall back to defaults.
        /// </summary>
        public string EvadeDisplayName => CurrentEvade.displayName is { Length: > 0 } n ? n : "Atılma";
        public string EvadeDescription => CurrentEvade.description is { Length: > 0 } d ? d : EvadeSkill != null ? EvadeSkill.description : "";
        public string EvadeIconKey => CurrentEvade.iconKey is { Length: > 0 } k ? k : "roll";

        // Tek tuş atılma: sınıfın manevrası. Joystick yönü neyse oraya; hareket yoksa önüne
        // (varyant isterse arkaya). Her kullanım bir şarj harcar.
        public bool TryDodge()
        {
            // The checks run in order: death, stun, then charges. The last two report a reason.
            if (health != null && health.IsDead) { return false; }
            if (Time.time < stunnedUntil) { OnCastFailed?.Invoke(EvadeSkill, "Sersemledin"); return false; }
            if (evadeCharges < 1f) { OnCastFailed?.Invoke(EvadeSkill, EvadeDisplayName + " dolmadı"); return false; }
            // A skill dash can't be evaded out of. An evade can only be re-evaded after 0.2 s.
            if (dashing && !evading) return false;
            if (evading && Time.time < evadeStartTime + 0.2f) return false; // Block double-click

            SkillDefinition s = EvadeSkill;
            EvadeVariant v = CurrentEvade;

            // Cancels every routine and ongoing action, so the evade always starts from a clean
            // state.
            if (castRoutine != null) { StopCoroutine(castRoutine); castRoutine = null; }
            if (lungeRoutine != null) { StopCoroutine(lungeRoutine); lungeRoutine = null; }
            if (moveRoutine != null) { StopCoroutine(moveRoutine); moveRoutine = null; FinishMove(); }
            if (channelSkill != null) EndChannel();
            queuedSkill = null;
            approachTarget = null;
            HideNockedArrow();
            comboStep = -1;
            // The charge is spent before movement starts.
            evadeCharges -= 1f;

            Vector3 dir = player != null ? player.MoveWish : Vector3.zero; dir.y = 0f;
            // Move input below 0.2 magnitude counts as idle.
            bool hasMove = dir.sqrMagnitude >= 0.04f;
            if (!hasMove)
            {
                dir = transform.forward; dir.y = 0f;
                if (v.backwardWhenIdle) dir = -dir;
            }
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();

            // Each value comes from the variant, then the skill, then the constants, taking the
            // first one above its threshold.
            float dist = v.distance > 0.5f ? v.distance : (s.dashDistance > 0.5f ? s.dashDistance : EvadeDistance);
            float dur = v.duration > 0.1f ? v.duration : (s.dashDuration > 0.1f ? s.dashDuration : EvadeDuration);
            float iframes = s.iframes > 0.05f ? s.iframes : EvadeIframes;
            Color tint = v.vfxColor.a > 0.01f ? v.vfxColor : s.vfxColor;
            string sound = string.IsNullOrEmpty(v.sound) ? "dodge" : v.sound;

            // Ready at once, so nothing is left waiting on a strike.
            current = s;
            actionHitAt = Time.time;
            rootUntil = Time.time;
            windupSteerable = false;
            evading = true;
            evadeStartTime = Time.time;

            switch (v.style)
            {
                case DashStyle.Blink:
                    // Blink locks for only 0.16 s, covering its 0.06 s teleport delay.
                    lockUntil = Time.time + 0.06f + 0.1f;
                    PlayAction(string.IsNullOrEmpty(v.animTrigger) ? "Cast" : v.animTrigger, 2.4f);
                    SoundManager.Play(sound, 0.85f, 0.1f);
                    moveRoutine = StartCoroutine(BlinkEvade(dir, dist, iframes, tint));
                    break;

                case DashStyle.Roll:
                {
                    // Takla: hedeften uzaklaşırken Roll, aksi halde Dodge oynatılır.
                    Vector3 face = transform.forward; face.y = 0f;
                    EnemyController cur = Targeting.Current;
                    if (cur != null && !cur.IsDead && cur.isActiveAndEnabled)
                    {
                        Vector3 to = cur.transform.position - transform.position; to.y = 0f;
                        if (to.sqrMagnitude > 0.04f && to.sqrMagnitude < 14f * 14f) face = to;
                    }
                    // Rolls away when idle, with no facing, or moving opposite the target
                    // direction (dot below -0.3). Otherwise it dodges toward the movement.
                    bool away = !hasMove || face.sqrMagnitude < 0.0001f || Vector3.Dot(dir, face.normalized) < -0.3f;
                    string trig = away ? (string.IsNullOrEmpty(v.animTrigger) ? "Roll" : v.animTrigger) : "Dodge";
                    // A backward roll faces against the travel direction.
                    Face(away ? -dir : dir);
                    AnimTiming rollT = TimingFor(trig);
                    // Fits the clip to the move. For example, length 1 with a 0.3 s backward roll
                    // plays at 1 / 0.5 = 2.
                    PlayAction(trig, Mathf.Clamp(rollT.length / Mathf.Max(0.2f, dur + (away ? 0.2f : 0.14f)), 0.7f, 3f));
                    lockUntil = Time.time + dur;
                    SoundManager.Play(sound, 0.85f, 0.12f);
                    VfxFactory.DustPuff(transform.position, dir, 8);
                    VfxFactory.GhostAfterimage(transform, tint, 0.35f);
                    // The callback runs after FinishMove, when the move ends.
                    moveRoutine = StartCoroutine(DashMove(dir, dist, dur, iframes, true, 2.5f,
                        () => { evading = false; }));
                    break;
                }

                default:
                {
                    // Atılma: hareket yönüne sürgü.
                    Face(dir);
                    string trig = string.IsNullOrEmpty(v.animTrigger) ? "Dodge" : v.animTrigger;
                    AnimTiming trigTiming = TimingFor(trig);
                    PlayAction(trig, Mathf.Clamp(trigTiming.length / Mathf.Max(0.2f, dur + 0.14f), 0.7f, 3f));
                    lockUntil = Time.time + dur;
                    SoundManager.Play(sound, 0.8f, 0.1f);
                    VfxFactory.DustPuff(transform.position, dir, 6);
                    VfxFactory.GhostAfterimage(transform, tint, 0.30f);
                    moveRoutine = StartCoroutine(DashMove(dir, dist, dur, iframes, true, 3f,
                        () => { evading = false; }));
                    break;
                }
            }

            OnSkillCast?.Invoke(s);
            return true;
        }

        /// <summary>
        /// Teleports after a 0.06 s departure, with at least 0.11 s of invulnerability. A dead
        /// character isn't moved.
        /// </summary>
        IEnumerator BlinkEvade(Vector3 dir, float dist, float iframes, Color tint)
        {
            dashing = true;
            GrantInvulnerability(Mathf.Max(0.11f, iframes));

            Vector3 start = this.transform.position;
            Vector3 end = BlinkLanding(start, dir, dist);
            VfxFactory.BlinkDeparture(start);
            VfxFactory.GhostAfterimage(this.transform, tint, 0.4f);

            float until = Time.time + 0.06f;
            while (Time.time < until) yield return null;

            if (health == null || !health.IsDead)
            {
                if (player != null) player.Teleport(end);
                else this.transform.position = end;
                VfxFactory.BlinkArrival(end);
            }

            FinishMove();
            moveRoutine = null;
        }

        /// <summary>
        /// Clips the blink against solid geometry, then against the NavMesh, then snaps to the
        /// ground. Without ground and with more than a 1.5 m height change, it stays at the start.
        /// </summary>
        private Vector3 BlinkLanding(Vector3 start, Vector3 dir, float dist)
        {
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            float reach = dist;
            // Stop behind whatever is solid in the way.
            if (Physics.Raycast(start + Vector3.up, dir, out RaycastHit blocker, dist, Targeting.LosMask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, blocker.distance - 0.5f);

            Vector3 end = start + dir * reach;
            if (NavMesh.SamplePosition(start, out NavMeshHit fromHit, EvadeRecharge, NavMesh.AllAreas))
            {
                // A NavMesh raycast keeps the landing on this side of walls.
                Vector3 ideal = BlinkGround(fromHit.position + dir * reach, reach);
                // When the NavMesh ray hits an edge, the landing is pulled 0.25 m back from it.
                Vector3 ideal2 = NavMesh.Raycast(fromHit.position, ideal, out NavMeshHit wall, NavMesh.AllAreas)
                    ? wall.position - dir * 0.25f : ideal;

                end = fromHit.position;
                for (int i = 0; i < 3; i++)
                {
                    // Tries the clipped point, then points 2/3 and 1/3 of the way. If none is on
                    // the NavMesh, it stays at the start's NavMesh position.
                    if (NavMesh.SamplePosition(i == 0 ? ideal2 : BlinkGround(Vector3.Lerp(fromHit.position, ideal2, 1f - i / 3f), reach), out NavMeshHit nav, EvadeRecharge, NavMesh.AllAreas))
                    {
                        end = nav.position;
                        break;
                    }
                }
            }

            if (Physics.Raycast(end + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 5f, TerrainMask, QueryTriggerInteraction.Ignore))
                end.y = ground.point.y;            // Snap to the ground.
            else if (Mathf.Abs(end.y - start.y) > EvadeRecharge)
                end = start;                       // No ground and a large height difference: stay in place.
            return end;
        }

        /// <summary>
        /// Drops the point onto the terrain, searching from 2 m above down to reach + 4 m.
        /// </summary>
        static Vector3 BlinkGround(Vector3 p, float reach)
        {
            if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, reach + 4f, TerrainMask, QueryTriggerInteraction.Ignore))
                p.y = hit.point.y;
            return p;
        }

        /// <summary>
        /// Moves along dir with ease-out power easePower, with an optional pass-through and
        /// invulnerability. Without an enabled controller it moves the transform directly.
        /// FinishMove runs before onDone.
        /// </summary>
        IEnumerator DashMove(Vector3 dir, float distance, float duration, float iframes, bool through, float easePower, System.Action onDone)
        {
            dashing = true;
            if (iframes > 0f) GrantInvulnerability(iframes);
            if (through) SetPassThrough(true);

            float t = 0f, prev = 0f;
            while (t < duration)
            {
                float dt = Time.deltaTime; t += dt;
                float p = Mathf.Clamp01(t / duration);
                float eased = 1f - Mathf.Pow(1f - p, easePower);
                float frame = distance * (eased - prev); prev = eased;
                if (cc != null && cc.enabled)
                    cc.Move(dir * frame + Vector3.down * 2f * dt);
                else
                    this.transform.position += dir * frame;
                yield return null;
            }
            FinishMove();
            moveRoutine = null;
            onDone?.Invoke();
        }

        /// <summary>
        /// Handles four dash styles and then caps the lock at 0.2 s more: blink teleport, backward
        /// roll with slow, shadow step behind the target, and charge.
        /// </summary>
        IEnumerator DashSkill(SkillDefinition s, Vector3 dir, EnemyController target, HitCtx ctx)
        {
            float dist = s.dashDistance;
            float dur = Mathf.Max(0.12f, s.dashDuration);

            switch (s.dashStyle)
            {
                case DashStyle.Blink:
                {
                    Vector3 blinkDir = dir;
                    if (player != null && player.MoveWish.sqrMagnitude > 0.04f)
                        blinkDir = player.MoveWish;
                    blinkDir.y = 0f; blinkDir.Normalize();
                    Face(blinkDir);
                    PlayAction(s.animTrigger, 1.6f);

                    Vector3 start = this.transform.position;
                    VfxFactory.BlinkDeparture(start);
                    VfxFactory.GhostAfterimage(this.transform, s.vfxColor, 0.45f);
                    SoundManager.Play("arcane", 0.9f, 0.08f);
                    GrantInvulnerability(Mathf.Max(0.25f, s.iframes));
                    // A blink with damage hits at the departure point.
                    if (s.weaponDamagePercent > 0f || s.spellScaling > 0f)
                        ApplyArea(s, start, ctx, false);
                    Vector3 end = BlinkLanding(start, blinkDir, dist);

                    dashing = true;
                    yield return new WaitForSeconds(CommitRangedBasic);
                    if (player != null) player.Teleport(end);
                    else this.transform.position = end;
                    dashing = false;
                    VfxFactory.BlinkArrival(end);
                    break;
                }

                case DashStyle.Roll:
                {
                    // The roll goes along move input if there is any, otherwise backward from the
                    // aim.
                    Vector3 backward = player != null && player.MoveWish.sqrMagnitude > 0.04f ? player.MoveWish : -dir;
                    backward.y = 0f; backward.Normalize();
                    Vector3 start = this.transform.position;
                    Face(-backward);
                    PlayAction(s.animTrigger, Mathf.Clamp(TimingFor(s.animTrigger).length / (dur + 0.2f), 0.8f, 3f));
                    SoundManager.Play("dodge", 0.9f, 0.08f);
                    VfxFactory.DustPuff(start, backward, 8);

                    // Slows enemies within 3.5 m plus the radius bonus as the roll begins.
                    float slamR = 3.5f + RadiusBonus(s);
                    VfxFactory.Nova(start, s.vfxColor, slamR * 0.85f, "nova");
                    int n = GatherTargets(start, slamR);
                    for (int i = 0; i < n; i++)
                    {
                        EnemyController e = overlap[i] != null ? overlap[i].GetComponentInParent<EnemyController>() : null;
                        if (e != null && !e.IsDead && s.slowPercent > 0f)
                            e.ApplySlow(s.slowPercent, s.slowDuration);
                    }

                    moveRoutine = StartCoroutine(DashMove(backward, dist, dur, Mathf.Max(dur, s.iframes), true, 2.5f, null));
                    while (moveRoutine != null) yield return null;
                    break;
                }

                case DashStyle.ShadowStep:
                {
                    if (target == null || target.IsDead)
                        target = Targeting.Pick(this.transform.position, dir, dist + 2f, true);
                    Vector3 start = this.transform.position;
                    VfxFactory.BlinkDeparture(start);
                    VfxFactory.GhostAfterimage(this.transform, s.vfxColor, 0.4f);
                    GrantInvulnerability(Mathf.Max(0.3f, s.iframes));
                    SoundManager.Play("dodge", 0.9f, 0.08f);

                    Vector3 end;
                    if (target != null)
                    {
                        Vector3 away = target.transform.position - start; away.y = 0f;
                        away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
                        // Lands 1.3 m beyond the target, on the far side from the start.
                        end = target.transform.position + away * LungeMinGap;
                    }
                    else
                        end = start + dir * Mathf.Min(dist, 5f);
                    if (Physics.Raycast(end + Vector3.up * 2f, Vector3.down, out RaycastHit g, 5f, TerrainMask, QueryTriggerInteraction.Ignore))
                        end.y = g.point.y;
                    dashing = true;
                    yield return new WaitForSeconds(CommitRangedBasic);
                    if (player != null) player.Teleport(end);
                    else this.transform.position = end;
                    dashing = false;
                    VfxFactory.BlinkArrival(end);

                    if (target != null)
                    {
                        Vector3 to = target.transform.position - this.transform.position; to.y = 0f;
                        if (to.sqrMagnitude > 0.01f) Face(to.normalized);
                        PlayAction(s.animTrigger, 1.8f);
                        // Holds the lock through the 0.12 s strike delay.
                        HoldForImpact(0.22f);
                        yield return new WaitForSeconds(0.12f);
                        if (health == null || !health.IsDead)
                            ApplyMelee(s, this.transform.position, this.transform.forward, ctx);
                    }
                    break;
                }

                default: // Dash — the charge
                {
                    float d = dist;
                    if (target != null)
                    {
                        float hd = HorizontalDistance(target.transform.position);
                        // Stops 1.3 m short of the target. For example, 6 m away with an 8 m dash
                        // travels 4.7 m, at least 0.5 m.
                        d = Mathf.Clamp(hd - LungeMinGap, 0.5f, dist);
                    }
                    Vector3 start = this.transform.position;
                    PlayAction("Charge", Mathf.Clamp(TimingFor("Charge").length / (dur + 0.25f), 0.8f, 3f));
                    SoundManager.Play("dodge", 1f, 0.05f);
                    VfxFactory.DustPuff(start, dir, 8);
                    VfxFactory.DashTrail(this.transform, s.vfxColor, dur);
                    VfxFactory.GhostAfterimage(this.transform, s.vfxColor, 0.3f);

                    moveRoutine = StartCoroutine(DashMove(dir, d, dur, Mathf.Max(dur, s.iframes), true, 2f, null));
                    while (moveRoutine != null) yield return null;

                    if (health == null || !health.IsDead)
                    {
                        if (visuals != null) visuals.WeaponSwing(0.25f, 0f, s.vfxColor);
                        SoundManager.Play("swing_heavy", 1f, 0.08f);
                        HoldForImpact(CommitImpact);
                        // Strikes along the facing at the end of the charge.
                        ApplyMelee(s, this.transform.position, this.transform.forward, ctx);
                        VfxFactory.DustPuff(this.transform.position, -dir, 6);
                    }
                    break;
                }
            }

            // Short recovery after the dash.
            if (lockUntil > Time.time + 0.2f) lockUntil = Time.time + 0.2f;
            if (rootUntil > lockUntil) rootUntil = lockUntil;
        }

        /// <summary>
        /// Raises root, lock and chain time to at least now plus seconds. It never shortens them.
        /// </summary>
        void HoldForImpact(float seconds)
        {
            float until = Time.time + seconds;
            if (rootUntil < until) rootUntil = until;
            if (lockUntil < until) lockUntil = until;
            if (comboTransitionTime < lockUntil) comboTransitionTime = lockUntil;
        }

        /// <summary>
        /// Jumps to a cluster point, or 4 m forward without a target. It travels in 0.48 s, stops
        /// 0.6 m before walls, and lifts the model in a 1.5 m arc before landing in an area hit.
        /// </summary>
        IEnumerator LeapSkill(SkillDefinition s, Vector3 dir, EnemyController target, HitCtx ctx)
        {
            float dist = s.dashDistance > 0.5f ? s.dashDistance : 7f;
            Vector3 start = this.transform.position;
            Vector3 tp;
            if (target != null)
            {
                Vector3 cp = Targeting.ClusterPoint(start, target, dir, s.radius, dist);
                Vector3 off = cp - start; off.y = 0f;
                tp = start + Vector3.ClampMagnitude(off, dist);
            }
            else
                tp = start + dir * Mathf.Min(4f, dist);

            Vector3 to = tp - start;
            to.y = 0f;
            float travel = to.magnitude;
            Vector3 fdir = travel > 0.05f ? to / travel : dir;
            if (travel > 0.05f && Physics.Raycast(start + Vector3.up * 0.8f, fdir, out RaycastHit blocker, travel, Targeting.LosMask, QueryTriggerInteraction.Ignore))
                travel = Mathf.Max(0f, blocker.distance - 0.6f);

            Face(fdir);

            float dur = 0.48f;
            AnimTiming leapTiming = TimingFor(s.animTrigger);
            // Plays the clip so its strike lines up with the landing.
            PlayAction(s.animTrigger, Mathf.Clamp(leapTiming.strike * leapTiming.length / dur, 0.6f, 3f));
            GrantInvulnerability(dur + 0.1f);

            lockUntil = Time.time + dur + 0.25f;
            SoundManager.Play("swing_heavy", 1f, 0.05f);
            VfxFactory.DustPuff(start, fdir, 6);

            dashing = true;
            SetPassThrough(true);
            float el = 0f, prev = 0f;
            while (el < dur)
            {
                float dt = Time.deltaTime; el += dt;
                float p = Mathf.Clamp01(el / dur);
                // Smoothstep easing: slow take-off, fast middle, soft landing.
                float eased = p * p * (3f - 2f * p);
                float frame = travel * (eased - prev); prev = eased;
                if (cc != null && cc.enabled)
                    cc.Move(fdir * frame + Vector3.down * 2f * dt);
                if (modelRoot != null)
                    modelRoot.localPosition = modelRootLocal + Vector3.up * (4f * p * (1f - p) * EvadeRecharge);
                yield return null;
            }
            FinishMove();

            if (health != null && health.IsDead) yield break;
            HoldForImpact(CommitImpact);
            ApplyArea(s, this.transform.position, ctx, true);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.45f, 0.4f);
        }

        // ------------------------------------------------------------------
        // Buff
        // ------------------------------------------------------------------
        void ApplyBuff(SkillDefinition s, HitCtx ctx)
        {
            // The buff scales by the skill's damage multiplier, so tree bonuses strengthen heals,
            // shields and stats too.
            float mult = DamageMultiplier(s);
            // Buffs with damage or stun also hit the area around the caster.
            bool attack = s.weaponDamagePercent > 0f || s.spellScaling > 0f || s.stunDuration > 0f;
            VfxFactory.Nova(transform.position + Vector3.up * CommitImpact, s.vfxColor, attack ? Mathf.Max(2.4f, (s.radius + RadiusBonus(s)) * 0.8f) : 2.4f, s.vfxStyle == "slash" ? "nova" : s.vfxStyle);
            if (attack && IsoCamera.Instance != null)
                IsoCamera.Instance.Shake(0.25f, 0.25f);
            SoundManager.Play(s.healPercent > 0f ? "heal" : "shrine", 0.85f, CommitMeleeBasic);
            if (s.healPercent > 0f && health != null)
            {
                // The heal is a percentage of max health. For example, 500 × 10% × 1.2 = 60.
                health.Heal(stats.MaxHealth * s.healPercent * mult / 100f);
                VfxFactory.HealBurst(transform.position, new Color(0.5f, 1f, 0.55f));
            }
            if (s.shieldPercent > 0f && health != null)
                health.AddShield(stats.MaxHealth * s.shieldPercent * mult / 100f, Mathf.Max(1f, s.buffDuration));
            if (s.knockbackImmune) knockbackImmuneUntil = Time.time + s.buffDuration;
            if (s.buffValue != 0f || s.buffValue2 != 0f)
            {
                if (s.buffDuration > 0f)
                {
                    string src = "buff_" + s.id;
                    // Removes earlier modifiers from the same source, so a recast refreshes rather
                    // than stacks.
                    stats.RemoveModifiersFromSource(src);
                    if (s.buffValue != 0f) stats.SetTimedModifier(new StatModifier(s.buffStat, s.buffType, s.buffValue * mult, src), s.buffDuration);
                    if (s.buffValue2 != 0f) stats.SetTimedModifier(new StatModifier(s.buffStat2, s.buffType2, s.buffValue2 * mult, src), s.buffDuration);
                }
            }
            if (s.buffDuration > 0f && (s.buffValue != 0f || s.buffValue2 != 0f || s.shieldPercent > 0f || s.knockbackImmune))
                BuffTracker.Add("buff_" + s.id, s.displayName, s.iconGlyph, s.iconColor, s.buffDuration, false);
            if (attack)
            {
                HitCtx area = ctx;
                // The area hit uses 1× here. ComputeRaw applies DamageMultiplier on its own.
                area.mult = 1f;
                ApplyArea(s, transform.position, area, false);
            }
        }

        /// <summary>
        /// Tick flags give no poise, and channel ticks only their capped stagger. Other hits get a
        /// floor by type, plus 0.35 on a crit. For example, a normal hit with stagger 0.2 gives
        /// 0.35, or 0.7 on a crit.
        /// </summary>
        static float PoiseDamage(HitCtx ctx, bool crit, bool isTick)
        {
            if (isTick) return 0f;
            if (ctx.tick) return Mathf.Clamp01(ctx.stagger);

            float poise = ctx.stagger;
            if (ctx.finisher) poise = Mathf.Max(poise, 1.4f);
            else if (ctx.heavy) poise = Mathf.Max(poise, 0.9f);
            else poise = Mathf.Max(poise, 0.35f);
            if (crit) poise += 0.35f;
            return Mathf.Max(0.05f, poise);
        }

        /// <summary>
        /// Rounds and floors at 1, so every hit deals a whole number. For example, 37.4 becomes 37.
        /// </summary>
        private float ComputeRaw(SkillDefinition s, float mult, out bool crit)
        {
            float raw = stats.RollDamage(s.weaponDamagePercent, s.spellScaling, out crit);
            raw *= DamageMultiplier(s) * mult;
            return Mathf.Max(1f, Mathf.Round(raw));   // Round like the factual damage presentation, so client number == actual HP lost.
        }

        /// <summary>
        /// Public entry for outside damage. It builds a default context and skips dead casters.
        /// </summary>
        public void DealDamage(Health target, SkillDefinition s, Vector3 point, Vector3 dir, float mult = 1f)
        {
            if (target == null || s == null || (health != null && health.IsDead)) return;
            HitCtx ctx = new HitCtx { s = s, mult = mult, knockback = s.knockback, stagger = s.stagger, stun = s.stunDuration, heavy = s.heavy, isSkill = !s.isBasicAttack };
            DealDamageInternal(target, s, point, dir, ctx);
        }

        /// <summary>
        /// Applies one hit and records crit, kill and actual HP lost, measured as the drop in
        /// target.current. Then it handles targeting, slow, knockback, DoT, life-on-hit and
        /// feedback, the last three skipped for ticks.
        /// </summary>
        HitResult DealDamageInternal(Health target, SkillDefinition s, Vector3 point, Vector3 dir, HitCtx ctx, bool isTick = false)
        {
            HitResult r = default;
            if (target == null || target.IsDead) return r;
            float raw = ComputeRaw(s, ctx.mult, out bool crit);
            dir.y = 0f;

            EnemyController enemy = target.GetComponent<EnemyController>();
            r.enemy = enemy;
            float before = target.current;
            target.TakeDamage(new DamageInfo
            {
                amount = raw,
                isCrit = crit,
                source = this.gameObject,
                hitPoint = point,
                element = s.element,
                knockback = ctx.knockback,
                sourceLevel = stats.level,
                stagger = PoiseDamage(ctx, crit, isTick),
                stunDuration = isTick ? 0f : ctx.stun,
                heavy = !isTick && (ctx.heavy || ctx.finisher),
                isSkill = ctx.isSkill,
                isFinisher = ctx.finisher,
                direction = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.zero
            });
            r.crit = crit;
            r.dealt = Mathf.Max(0f, before - target.current);
            r.killed = target.IsDead;
            OnDamageDealt?.Invoke(target, r.dealt, s);

            if (enemy != null)
            {
                // Confirms the primary victim, or any victim when no target is live. Otherwise it
                // only refreshes the current target.
                if (ctx.primary == enemy || !Targeting.HasLiveTarget) Targeting.Confirm(enemy);
                else if (enemy == Targeting.Current) Targeting.LastConfirmTime = Time.time;

                // Slow, knockback and stun stars only apply to survivors.
                if (!r.killed)
                {
                    if (s.slowPercent > 0f && s.slowDuration > 0f) enemy.ApplySlow(s.slowPercent, s.slowDuration);
                    if (ctx.knockback > 0f && dir.sqrMagnitude > 0.001f) enemy.Knockback(dir.normalized, ctx.knockback);
                    if (ctx.stun >= 0.5f) VfxFactory.StunStars(enemy.HeadPosition, ctx.stun);
                }
            }

            if (!r.killed && s.dot != DotType.None && s.dotPercent > 0f && s.dotDuration > 0f && !isTick)
                StatusEffects.Apply(target, s.dot, raw * s.dotPercent / 100f, s.dotDuration, s.dotMaxStacks, gameObject, stats.level);
            // Life-on-hit applies per target, so area hits heal once for each victim.
            if (stats.LifeOnHit > 0f && health != null && !isTick) health.Heal(stats.LifeOnHit);

            if (!isTick)
            {
                if (ctx.finisher || ctx.heavy)
                {
                    VfxFactory.HeavyImpact(point, s.vfxColor);
                    if (enemy != null && dir.sqrMagnitude > 0.01f)
                        VfxFactory.CrescentSlash(point, dir, s.vfxColor, 1.6f, 2);
                }
                else
                    VfxFactory.HitSpark(point, s.vfxColor, crit);
                if (enemy != null && enemy.IsStaggered)
                    VfxFactory.HitSpark(point, new Color(1f, 0.85f, 0.2f), true);

                // Crits, heavy hits and finishers briefly freeze surviving victims and shake the
                // camera.
                if (crit || ctx.finisher || ctx.heavy)
                {
                    if (enemy != null && enemy.animator != null && !r.killed)
                        HitStop.Freeze(enemy.animator, ctx.finisher || ctx.heavy ? 0.08f : 0.055f, 0f);
                    IsoCamera.ShakeCam(ctx.finisher ? 0.26f : ctx.heavy ? 0.20f : 0.11f, 0.22f);
                }
            }

            return r;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        public EnemyController FindNearestEnemy(float range)
        {
            // Starts from the range squared, so only enemies strictly within range count. On a tie
            // the earlier one is kept.
            EnemyController best = null;
            float bestSq = range * range;
            Vector3 p = transform.position;
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || e.IsDead) continue;
                float d = (e.transform.position - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = e; }
            }
            return best;
        }
    }
}
