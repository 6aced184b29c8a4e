/*
 * Sets up one enemy and reports its status to the rest of the game. EnsureAwake runs from Awake or
 * from any earlier caller: it caches components, hooks the Health events and snapshots renderer
 * colours. Init takes a definition and spawner, picks a level and affixes from the elite kind,
 * tunes the NavMeshAgent, and calls ApplyStats to turn all of that into health, armor, speed,
 * damage multiplier and scale. The getters read that cached state for names, bar colours, cast
 * progress, poise and reward scaling. OnEnable and OnDisable keep the shared All registry and the
 * static corpse count in step, and SetLevel can rescale a live enemy while keeping its health
 * fraction.
 */
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MMO
{
    [RequireComponent(typeof(NavMeshAgent), typeof(Health))]
    public partial class EnemyController : MonoBehaviour
    {
        // ---------- Inspector data ----------
        public EnemyDefinition def;

        /// <summary>
        /// If left empty, EnsureAwake fills this from the children, and model then falls back to
        /// the animator's transform.
        /// </summary>
        public Animator animator;
        [Header("Rig (filled by the builder)")]
        public Transform headBone;     // top of the creature
        public Transform castPoint;     // where hostile projectiles leave from
        public Transform weaponTip;     // melee trail origin
        public Transform model;         // visual root under this GameObject
        public EnemyFxLibrary fxLibrary;

        // ---------- Components ----------
        private NavMeshAgent agent;
        private Health health;
        private EnemySpawner spawner;
        private EnemyBoss boss;
        private EliteAffixes affixComp;
        private Vector3 home;

        // ---------- Identity ----------
        /// <summary>
        /// Set by Init. A definition with id "treasure_goblin" that arrives as None becomes
        /// Treasure. This field drives EliteRank, the name and bar colours, rewards, luck and the
        /// stat multipliers in ApplyStats.
        /// </summary>
        public EliteKind elite = EliteKind.None;
        public bool isMinion;
        public bool isEventSpawn;
        public bool isDummy;

        private string championName;

        // ---------- State machine ----------
        /// <summary>
        /// Read by Engaged, Busy, IsStaggered, IsStunned, CastProgress, PoiseFraction and
        /// HeadPosition. Init always resets it to Idle through SetState.
        /// </summary>
        private State state = State.Idle;

        // ---------- Visuals ----------
        private Renderer[] renderers;
        /// <summary>
        /// Filled by CollectRenderers at the same index as renderers. It falls back to white when
        /// the shared material lacks the base colour property.
        /// </summary>
        private Color[] baseColors;          // shared _BaseColor per renderer body
        /// <summary>
        /// An entry stays null for single-material renderers; only renderers with more than one
        /// material slot get a per-slot array.
        /// </summary>
        private Color[][] subBaseColors;     // per material slot (eyes stay white etc.)
        private MaterialPropertyBlock mpb;
        private float flashUntil;
        private bool flashOn;

        // ---------- Timers ----------
        private float buffUntil;             // rage / haste owned by the boss
        private float slowUntil, slowPercent;
        private float nextAttackTime;
        private float nextAbilityTime;
        private float nextWanderTime;
        private float repathTime;
        private float nextThink;             // micro-AI cadence
        private float nextLosTime;
        private const float FarIdleDistance = 55f;
        private bool animCulled;             // our own LOD: Animator culled for distant sleepers
        private bool wandering;
        private Vector3 lastDest;
        private float nextSlotTime;
        private float swarmAngle;
        private int kites;
        private float nextKiteTime;
        private float kiteUntil;             // >now while the mob deliberately kites the player (Ranger)
        private bool kiting;
        private float strafeUntil;
        private Vector3 strafeTarget;        // dynamic micro-strafe pick (random side each refresh)
        private float ccUntil;
        private float poiseCur;
        private float lastPoiseHit;
        private float staggerTotal;
        private Vector3 knockTotal;          // root-motion impulse of the current flinch (for LOD preview)
        private float knockStart, knockDur, knockApplied;
        private bool knockActive;
        private float knockFrameAmount;      // this frame's sampled impulse (model offsets happen after the snap)

        // zero-poise manual hit reactions (no root motion): leans + knockback baked into the physics step
        private bool lastHitHeavy;
        private float lastHitKnock;
        private float manualSpeed;           // extra horizontal velocity to add in FixedUpdate (manual flinch)
        private float manualSpeedUntil;
        private float smoothedSpeed;
        private float bankAngle;             // ±12° roll when turning fast
        private float bankTarget;
        private float sprintLeanAngle;       // 0..0.22 forward lean when speed high
        private float modelBaseY;
        private float punchAngle;            // hit-react lean (visual only; never touches rotation)
        private float punchSquash;           // hit squash (visual scale only)
        private const float PunchDur = 0.2f;
        private const float PunchLean = 16f;
        private const float PunchSquashMax = 0.12f;

        // cast wind-up (anticipation), applied after Animator each frame as stagger-style visual only
        private float leanAngle;             // current forward lean (degrees), smoothed toward target
        private float leanTarget;            // 0 or ±WindupLean
        private bool modelPosed;             // restore model pose next frame when windup ends
        private const float WindupLean = 9f;

        // boss
        private int bossPhase;
        private float castStart;
        private float castEnd;
        private Coroutine actionRoutine;
        private bool actionInterruptible;
        private float actionCommitTime;      // last moment a stagger-class CC could cancel (wind-up edge)
        private EnemyTelegraph actionTelegraph; // warning decal currently owned by this enemy (one at a time)
        private bool ownsToken;

        // ---------- Flight ----------
        private float hoverPhase;

        // ---------- Invulnerability gates (boss phase scripting) ----------
        public const int InvulnLeash = 1;
        public const int InvulnPhase = 2;
        public const int InvulnShield = 4;
        public const int InvulnSpawn = 8;
        public const int InvulnHidden = 16;

        private int invulnFlags;

        // ---------- Burning ground trail ----------
        private float nextTrailTime;

        /// <summary>
        /// Only the first Init records home and plays locomotion at a random phase; later Init
        /// calls keep the original home.
        /// </summary>
        private bool initialized;
        private bool materialsApplied;          // poor / dungeon materialOverride, once per instance
        private Collider[] colliders;

        // kiting ranged: backpedal when hounded / let cooldown breathe instead of suicide-stepping forward
        private float repositionUntil;          // >now while working a new firing position (strafe + open distance)
        private float nextLosSeek;              // throttle "walk to a clear shot" re-pathing while blocked
        private int shotsSinceMove;             // shots locked-in-range-and-cooldown-ready; resets on reposition
        private float returnStart;

        private float lastReturnTick;
        private bool engagedOnce;
        private int actionId;
        private bool awakeDone;

        // ---------- Death ----------
        private float swoopDip;
        private bool deathStarted;
        private bool deathSliding;
        private bool deathLanded;
        private bool deathSinking;
        private bool deathTopple;
        private bool rewardsGiven;
        private bool countedCorpse;
        private bool detonated;
        private bool bossDying;
        private float deathStart;
        private float deathSlideDur;
        private float deathLandAt;
        private float deathLingerFor;
        private float deathSinkStart;
        private float deathSinkDur;
        private float deathDepth;
        private float deathHop;
        private float bossDieAt;
        private int bossPulses;
        private Vector3 deathFrom;
        private Vector3 deathTo;
        private Vector3 deathSinkFrom;
        private Quaternion deathRot0;
        private Quaternion deathRot1;
        private Quaternion deathTumbleRot;
        private float lastOverkill;
        private bool lastHitCrit;
        private bool lastHitDot;
        private const float BossDyingTime = 1.55f;

        // ---------- Telegraph cadence ----------
        public const float MinWindupSwarm = 0.36f;
        public const float MinWindupTrash = 0.42f;
        public const float MinWindupElite = 0.6f;
        public const float MinWindupHeavy = 0.62f;
        public const float MinCastTrash = 0.42f;
        public const float MinCastElite = 0.55f;

        // ---------- Cap discipline ----------
        public const float MaxChaseSpeed = 6f;
        public const float MaxLocoScale = 3.0f;

        // ---------- Treasure critter ----------
        private float nextTreasureCoinTime;
        private float treasureEngagedTime;

        // ---------- Winding-down flee ----------
        private float nextFleeRepath;

        // ---------- Hit-react flash color ----------
        private Color flashColor;
        private float flashColorUntil;

        // ---------- Runtime getters ----------
        public bool IsDead => health == null || health.IsDead;
        public Health Health => health;
        /// <summary>
        /// Besides the combat and crowd-control states, an enemy counts as engaged for 6 seconds
        /// after lastDamageTime, even while idling or returning.
        /// </summary>
        public bool Engaged => state == State.Chase || state == State.Engage || state == State.Action || state == State.Stagger
            || state == State.Stunned || state == State.Knockdown
            || Time.time - lastDamageTime < 6f;
        /// <summary>
        /// The offsets are multiplied by localScale.y, so enlarged elites get a higher head point.
        /// Once dead, the head bone is ignored and def.headHeight, or 2 without a definition, is
        /// used above the root. For example, headHeight 2 at scale 1.3 places the point 2.6 units
        /// up.
        /// </summary>
        public Vector3 HeadPosition
        {
            get
            {
                float height = transform.localScale.y;
                if (headBone != null && state != State.Dead) return headBone.position + Vector3.up * (0.45f * height);
                return transform.position + Vector3.up * ((def != null ? def.headHeight : 2f) * height);
            }
        }
        public int Level => level;
        public bool IsBoss => def != null && def.isBoss;
        public float HealthFraction => health != null ? health.Normalized : 0f;
        public float[] PhaseMarks => IsBoss ? BossMarks : NoMarks;
        public int BossPhase => bossPhase;
        public System.Collections.Generic.IReadOnlyList<EnemyAffix> Affixes => affixes;
        public string AffixNames => affixLine;
        /// <summary>
        /// Bosses rank 3, Champion and Commander rank 2, Pack rank 1, and None and Treasure rank 0.
        /// Every single-trait kind (Swift through Toxic) falls to the final branch and ranks 1.
        /// </summary>
        public int EliteRank => IsBoss ? 3 : elite == EliteKind.Champion || elite == EliteKind.Commander ? 2
            : elite == EliteKind.Pack ? 1 : elite == EliteKind.None || elite == EliteKind.Treasure ? 0 : 1;
        /// <summary>
        /// The order of the checks matters. Bosses are checked first, then rank 2 gets gold and
        /// rank 1 gets blue. Treasure, being rank 0, only reaches its own gold after those checks;
        /// everything else is off-white.
        /// </summary>
        public Color NameColor => IsBoss ? new Color(1f, 0.45f, 0.25f)
            : EliteRank == 2 ? new Color(1f, 0.85f, 0.3f) : EliteRank == 1 ? new Color(0.45f, 0.7f, 1f)
            : elite == EliteKind.Treasure ? new Color(1f, 0.88f, 0.25f) : new Color(0.92f, 0.88f, 0.82f);
        public bool IsInvulnerable => health != null && health.invulnerable;

        // cast behaviour quick-look (drives the gestures below)
        public float CastProgress => (castEnd > castStart && Time.time < castEnd && state == State.Action) ? Mathf.InverseLerp(castStart, castEnd, Time.time) : -1f;
        public string CastLabel => castLabel;
        /// <summary>
        /// For a staggered boss this reports the stagger time left as a share of staggerTotal, so
        /// the bar drains; otherwise it reports poiseCur over poiseMax. For example, staggerTotal 2
        /// with 0.5 s left gives 0.25.
        /// </summary>
        public float PoiseFraction => state == State.Stagger && IsBoss ? (staggerTotal > 0.01f ? Mathf.Clamp01((ccUntil - Time.time) / staggerTotal) : 0f) : (poiseMax > 0 ? Mathf.Clamp01(poiseCur / poiseMax) : 0f);
        public bool IsStaggered => state == State.Stagger || state == State.Knockdown;
        public bool IsStunned => state == State.Stunned;
        public EnemySpawner Spawner => spawner;
        public Vector3 Home => home;
        public float DistanceToPlayer => distToPlayer;
        public bool Busy => state == State.Action;
        public EnemyAnimSet AnimSet => def != null ? def.animSet : null;
        /// <summary>
        /// damageMult already includes dmgLevelScale from ApplyStats, and buffDamage is multiplied
        /// on top of it.
        /// </summary>
        public float DamageMult => damageMult * buffDamage;
        public float Scale => transform.localScale.y;

        /// <summary>
        /// The elite base is multiplied by xpLevelScale and floored at 0.05. For example, a Pack
        /// elite at xpLevelScale 1.5 gives 2 × 1.5 = 3, and a plain minion at base level gives
        /// 0.25.
        /// </summary>
        public float RewardMultiplier
        {
            get
            {
                float reward = elite switch
                {
                    EliteKind.None => 1f,
                    EliteKind.Champion => 3f,
                    EliteKind.Treasure => 6f,
                    EliteKind.Pack => 2f,
                    EliteKind.Commander => 4f,
                    _ => 1.5f,
                };
                // Only plain minions are cut; minions that carry an elite kind keep the full elite
                // reward.
                if (isMinion && elite == EliteKind.None) reward *= 0.25f;
                return Mathf.Max(0.05f, reward * xpLevelScale);
            }
        }
        /// <summary>
        /// Unlike RewardMultiplier, this has no level scaling, and the minion cut applies only to
        /// non-elites.
        /// </summary>
        public float LuckMultiplier => elite switch
        {
            EliteKind.None => isMinion ? 0.3f : 1f,
            EliteKind.Champion => 4f,
            EliteKind.Treasure => 8f,
            EliteKind.Pack => 2f,
            EliteKind.Commander => 3f,
            _ => 1.6f,
        };
        /// <summary>
        /// Falls back to the GameObject name when no definition is set. Champion uses championName,
        /// which only Init's Champion branch assigns. Pack returns the plain name before reaching
        /// the prefixed default, so its prefix from ElitePrefix is never used here.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (def == null) return name;
                switch (elite)
                {
                    case EliteKind.None: return def.displayName;
                    case EliteKind.Treasure: return "Gezgin Hazine Cini";
                    case EliteKind.Champion: return championName + " (Şampiyon " + def.displayName + ")";
                    case EliteKind.Pack: return def.displayName;
                    case EliteKind.Commander: return "İstila Komutanı " + def.displayName;
                    default: return ElitePrefix(elite) + " " + def.displayName;
                }
            }
        }
        public bool isElite => elite != EliteKind.None;
        public bool IsElite => isElite;
        public bool IsChampion => elite == EliteKind.Champion;
        public bool IsTreasure => elite == EliteKind.Treasure;
        /// <summary>
        /// The boss check comes first, so a boss keeps its red bar whatever elite kind it carries.
        /// The default branch covers None, Swift and Armored.
        /// </summary>
        public Color EliteBarColor
        {
            get
            {
                if (def != null && def.isBoss) return new Color(0.95f, 0.2f, 0.15f);
                switch (elite)
                {
                    case EliteKind.Freezing: return new Color(0.2f, 0.85f, 1f);
                    case EliteKind.Electrified: return new Color(1f, 0.95f, 0.25f);
                    case EliteKind.Toxic: return new Color(0.30f, 0.95f, 0.40f);
                    case EliteKind.Burning: return new Color(1f, 0.45f, 0.15f);
                    case EliteKind.Vampiric: return new Color(0.9f, 0.2f, 0.35f);
                    case EliteKind.Champion: return new Color(1f, 0.8f, 0.25f);
                    case EliteKind.Treasure: return new Color(1f, 0.88f, 0.25f);
                    case EliteKind.Pack: return new Color(0.35f, 0.60f, 1f);
                    case EliteKind.Commander: return new Color(0.75f, 0.35f, 1f);
                    default: return new Color(0.85f, 0.15f, 0.15f);
                }
            }
        }
        /// <summary>
        /// None and any unlisted kind give an empty string. The default branch of DisplayName puts
        /// a space after it.
        /// </summary>
        public static string ElitePrefix(EliteKind k)
        {
            return k switch
            {
                EliteKind.Swift => "Hızlı",
                EliteKind.Armored => "Zırhlı",
                EliteKind.Burning => "Alevli",
                EliteKind.Vampiric => "Kan Emici",
                EliteKind.Freezing => "Buzul",
                EliteKind.Electrified => "Yıldırımlı",
                EliteKind.Toxic => "Zehirli",
                EliteKind.Champion => "Şampiyon",
                EliteKind.Treasure => "Hazine Cini",
                EliteKind.Pack => "Şampiyon",
                EliteKind.Commander => "İstila Komutanı",
                _ => "",
            };
        }

        // ---------- Lifecycle ----------
        public void EnsureAwake()
        {
            if (awakeDone) return;
            awakeDone = true;
            agent = GetComponent<NavMeshAgent>();
            health = GetComponent<Health>();
            if (animator == null) animator = GetComponentInChildren<Animator>();
            if (model == null && animator != null) model = animator.transform;
            CacheModelBase();
            if (health != null)
            {
                // un-double-subscribe
                health.OnDied -= OnDied; health.OnDied += OnDied;
                health.OnDamaged -= OnDamaged; health.OnDamaged += OnDamaged;
            }

            if (mpb == null) mpb = new MaterialPropertyBlock();
            // Renderers are collected only once here. Init collects them again after a material
            // swap so that the base colours match the new materials.
            if (renderers == null) CollectRenderers();
            // Colliders include inactive children. Only a CapsuleCollider on the root transform
            // sets bodyHeightUnit, floored at 0.3; capsules on children are ignored.
            colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] is CapsuleCollider cap && cap.transform == transform)
                {
                    bodyHeightUnit = Mathf.Max(0.3f, cap.height);
                    break;
                }
            }
            if (animator != null)
            {
                animator.enabled = true;                                 // the far-idle culling may toggle per-instance
                // AlwaysAnimate keeps Unity from pausing the Animator offscreen; animCulled tracks
                // this script's own culling instead.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animCulled = false;
                // With root motion off, the Animator never moves the transform itself.
                animator.applyRootMotion = false;
                // The parameter-hash cache is filled only once here; Init clears and refills it
                // whenever it swaps the controller.
                if (animParams.Count == 0 && animator.runtimeAnimatorController != null)
                {
                    foreach (var p in animator.parameters) animParams.Add(p.nameHash);
                }
            }
            if (agent != null)
            {
                agent.updateRotation = false; // we drive facing in FixedUpdate
                agent.autoBraking = true;
            }
            // The first enemy with a library sets the shared static EnemyFx.Lib; later enemies
            // never replace it.
            if (fxLibrary != null && EnemyFx.Lib == null) EnemyFx.Lib = fxLibrary;
            // Random hover phase and swarm angle keep enemies spawned together from bobbing or
            // circling in step.
            hoverPhase = Random.value * 10f;
            swarmAngle = Random.value * 360f;
        }

        private void Awake()
        {
            EnsureAwake();
        }

        /// <summary>
        /// Works in two passes, counting and then filling, so all three arrays are sized exactly.
        /// Only skinned and mesh renderers are kept; any other renderer type is skipped. Skinned
        /// meshes are set to update offscreen.
        /// </summary>
        private void CollectRenderers()
        {
            var all = GetComponentsInChildren<Renderer>(true);
            int count = 0;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] is SkinnedMeshRenderer s) s.updateWhenOffscreen = true;
                if (all[i] is SkinnedMeshRenderer || all[i] is MeshRenderer) count++;
            }
            renderers = new Renderer[count];
            baseColors = new Color[count];
            subBaseColors = new Color[count][];
            count = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                {
                    renderers[count] = r;
                    var mat = r.sharedMaterial;
                    // Reads the shared material, so the captured colour belongs to the material
                    // asset and not to any per-instance property block.
                    baseColors[count] = mat != null && mat.HasProperty(BaseColorId) ? mat.GetColor(BaseColorId) : Color.white;
                    var mats = r.sharedMaterials;
                    if (mats != null && mats.Length > 1)
                    {
                        var sub = new Color[mats.Length];
                        for (int m = 0; m < mats.Length; m++)
                            sub[m] = mats[m] != null && mats[m].HasProperty(BaseColorId) ? mats[m].GetColor(BaseColorId) : Color.white;
                        subBaseColors[count] = sub;
                    }
                    count++;
                }
            }
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
            EnemyDirector.ReleaseAll(this);
            if (actionTelegraph != null) { actionTelegraph.Cancel(); actionTelegraph = null; } // no orphaned decals
            // The Max(0) keeps the shared count from going below zero.
            if (countedCorpse) { countedCorpse = false; liveCorpses = Mathf.Max(0, liveCorpses - 1); } // pooled corpses mustn't strangle the budget
        }

        // ---------- Init ----------
        private static int liveCorpses;
        public const int CorpseBudget = 14;

        /// <summary>
        /// Passes no pack affixes and a level override of 0, so the level comes from the spawner or
        /// the definition.
        /// </summary>
        public void Init(EnemyDefinition d, EnemySpawner sp, EliteKind eliteKind = EliteKind.None)
        {
            Init(d, sp, eliteKind, null, 0);
        }

        /// <summary>
        /// A null definition returns right after EnsureAwake and leaves every field as it was. The
        /// method can run again on the same instance; initialized and materialsApplied keep the
        /// one-time steps from repeating.
        /// </summary>
        public void Init(EnemyDefinition d, EnemySpawner sp, EliteKind eliteKind, System.Collections.Generic.IList<EnemyAffix> packAffixes, int levelOverride = 0)
        {
            EnsureAwake();
            if (d == null) return;
            def = d;
            spawner = sp;
            elite = eliteKind;
            // Unlike EnsureAwake, this search includes inactive children.
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            if (animator != null && def.animSet != null && def.animSet.controller != null)
            {
                // Assign only when missing or changed; reassigning resets the parameters.
                if (animator.runtimeAnimatorController == null ||
                    animator.runtimeAnimatorController != def.animSet.controller)
                {
                    // Parameters differ between controllers, so the hash cache is rebuilt right
                    // after the swap.
                    animator.runtimeAnimatorController = def.animSet.controller;
                    animParams.Clear();
                    foreach (var p in animator.parameters) animParams.Add(p.nameHash);
                }
                animator.enabled = true;                 // the far-idle culling may disable a sleeper's Animator
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animCulled = false;
            }
            if (d.id == "treasure_goblin" && elite == EliteKind.None) elite = EliteKind.Treasure;
            bool wasInitialized = initialized;
            // Home is recorded only on the first Init, so later Init calls keep the original
            // position even if the enemy has moved.
            if (!initialized) home = transform.position;
            initialized = true;

            // Priority order: an explicit override above 0, then the spawner's LevelFor, then the
            // definition's own level.
            level = levelOverride > 0 ? levelOverride : (sp != null ? sp.LevelFor(d) : d.level);
            affixes.Clear();
            switch (elite)
            {
                case EliteKind.Swift: affixes.Add(EnemyAffix.Fast); break;
                case EliteKind.Armored: affixes.Add(EnemyAffix.Juggernaut); break;
                case EliteKind.Burning: affixes.Add(EnemyAffix.Molten); break;
                case EliteKind.Vampiric: affixes.Add(EnemyAffix.Vampiric); break;
                case EliteKind.Freezing: affixes.Add(EnemyAffix.Frozen); break;
                case EliteKind.Electrified: affixes.Add(EnemyAffix.Electrified); break;
                case EliteKind.Toxic: affixes.Add(EnemyAffix.Toxic); break;
                case EliteKind.Champion:
                    // Supplied pack affixes win. Otherwise Champion rolls 4 affixes at level 25
                    // and above and 3 below, Pack rolls 3 or 2, and Commander always rolls 2. The
                    // level is already set at this point, so the thresholds see the final level.
                    affixes.AddRange(packAffixes != null && packAffixes.Count > 0 ? packAffixes : (System.Collections.Generic.IList<EnemyAffix>)EliteAffixes.Roll(level >= 25 ? 4 : 3, d));
                    championName = ChampionNames[Random.Range(0, ChampionNames.Length)];
                    break;
                case EliteKind.Pack: affixes.AddRange(packAffixes != null && packAffixes.Count > 0 ? packAffixes : (System.Collections.Generic.IList<EnemyAffix>)EliteAffixes.Roll(level >= 25 ? 3 : 2, d)); break;
                case EliteKind.Commander: affixes.AddRange(packAffixes != null && packAffixes.Count > 0 ? packAffixes : (System.Collections.Generic.IList<EnemyAffix>)EliteAffixes.Roll(2, d)); break;
            }
            affixLine = affixes.Count > 0 ? BuildAffixLine() : "";
            // Renames the GameObject to the display name, which DisplayName also falls back to
            // when the definition is missing.
            name = DisplayName;
            // Passing true fills health to the new maximum instead of keeping a fraction.
            ApplyStats(true);
            if (agent != null)
            {
                agent.angularSpeed = 0f; // we drive rotation in FixedUpdate
                // per-kind acceleration so wolf = snap, golem = glacial commit
                float acc = 15f;
                // The first matching branch wins: boss 13, swarm 22, beast 18, golem or brute 9.5,
                // else 15. Fast then multiplies it, so a Fast beast reaches 18 × 1.25 = 22.5.
                if (d.isBoss) acc = 13f;
                else if (d.swarm) acc = 22f;
                else if (d.family == EnemyFamily.Beast) acc = 18f;
                else if (d.family == EnemyFamily.Golem || d.behaviour == Behaviour.Brute) acc = 9.5f;
                if (affixes.Contains(EnemyAffix.Fast)) acc *= 1.25f;
                agent.acceleration = acc;
                // Ranged enemies stop at 72% of attackRange, clamped to 3.5–8; a range of 10 gives
                // 7.2, and a range of 20 caps at 8. Melee uses AttackReach, so a reach of 2 gives
                // 1.44.
                if (d.ranged) agent.stoppingDistance = Mathf.Clamp(def.attackRange * 0.72f, 3.5f, 8f);
                else agent.stoppingDistance = Mathf.Clamp(AttackReach * 0.72f, 0.65f, 2.2f);
                // In Unity's avoidance, a lower number is more important. Bosses (15) push others
                // aside, swarms (70) yield, heavy-poise mobs get 35, and the rest get a random
                // 45–64, since the upper bound of the integer Range is excluded.
                agent.avoidancePriority = d.isBoss ? 15 : d.swarm ? 70 : d.poise >= 1f ? 35 : Random.Range(45, 65);
                agent.obstacleAvoidanceType = d.isBoss ? ObstacleAvoidanceType.MedQualityObstacleAvoidance : ObstacleAvoidanceType.LowQualityObstacleAvoidance;
                agent.baseOffset = d.flying ? d.hoverHeight : 0f;
            }
            // Base poise is floored at 0.05, multiplied by 2.5 for every elite except Treasure,
            // and doubled by Juggernaut. For example, poise 0.4 on a Champion with Juggernaut
            // gives 0.4 × 2.5 × 2 = 2.0.
            poiseMax = Mathf.Max(0.05f, d.poise) * ((elite == EliteKind.None || elite == EliteKind.Treasure) ? 1f : 2.5f) * (affixes.Contains(EnemyAffix.Juggernaut) ? 2f : 1f);
            poiseCur = 0f;
            // Randomised first timers keep a freshly spawned group from acting on the same frame.
            nextAbilityTime = Time.time + Random.Range(1.5f, 4f);
            nextWanderTime = Time.time + Random.Range(2f, 6f);
            nextAttackTime = Time.time + Random.Range(0.3f, 1.2f);
            if (model != null) modelBaseY = model.localPosition.y;
            // Runs once per instance. Only skinned renderers whose slot count matches the override
            // array are swapped, and renderers are recollected so that baseColors reflect the new
            // materials.
            if (!materialsApplied && d.materialOverride != null && d.materialOverride.Length > 0)
            {
                materialsApplied = true;
                // one-time swap of the skinned bodies' materials
                bool applied = false;
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] is SkinnedMeshRenderer s && s.sharedMaterials.Length == d.materialOverride.Length)
                    {
                        s.sharedMaterials = d.materialOverride;
                        applied = true;
                    }
                }
                if (applied) CollectRenderers();
            }
            tintNow = d.tint;
            // Treasure always uses a fixed gold tint instead of the definition's tint.
            if (elite == EliteKind.Treasure) tintNow = new Color(1f, 0.85f, 0.35f);
            ApplyTint(false);
            deathKind = EnemyDeathFx.KindFor(d);
            bodyColor = BodyColor();
            // The affix component is added on demand. An enemy without affixes that still has the
            // component from earlier gets Setup with the empty list and both flags false instead
            // of being left as it was.
            if (affixes.Count > 0 || elite == EliteKind.Treasure)
            {
                if (affixComp == null) affixComp = GetComponent<EliteAffixes>();
                if (affixComp == null) affixComp = gameObject.AddComponent<EliteAffixes>();
                // The last flag is true for rank 2 and above, which means Champion, Commander, and
                // any boss that carries affixes.
                affixComp.Setup(this, affixes, elite == EliteKind.Treasure, EliteRank >= 2);
            }
            else if (affixComp != null) affixComp.Setup(this, affixes, false, false);
            // The boss component is added on demand and given this controller through Setup on
            // every Init of a boss definition.
            if (d.isBoss)
            {
                if (boss == null) boss = GetComponent<EnemyBoss>();
                if (boss == null) boss = gameObject.AddComponent<EnemyBoss>();
                boss.Setup(this);
            }
            SetState(State.Idle);
            if (!wasInitialized && animator != null && animator.runtimeAnimatorController != null && animator.HasState(0, LocomotionHash))
            {
                // First init: start locomotion at a random phase so spawned groups don't move in lockstep.
                animator.Play(LocomotionHash, 0, Random.value);
            }
        }

        /// <summary>
        /// Joins the affix display names with " · "; for example, two affixes become "A · B".
        /// </summary>
        private string BuildAffixLine()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < affixes.Count; i++)
            {
                if (i > 0) sb.Append(" · ");
                sb.Append(EliteAffixes.Name(affixes[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each level scale is the ratio of the Balance curve at the current level to the curve at
        /// the definition's level, or exactly 1 when they match. The denominators are floored at 1,
        /// 0.1 and 1 so the ratio never divides by zero. Elite multipliers come first, and each
        /// affix then adjusts them through the ref parameters.
        /// </summary>
        private void ApplyStats(bool fill)
        {
            var d = def;
            hpLevelScale = level == d.level ? 1f : Balance.EnemyHp(level, 1f) / Mathf.Max(1f, Balance.EnemyHp(d.level, 1f));
            dmgLevelScale = level == d.level ? 1f : Balance.EnemyDamage(level, 1f) / Mathf.Max(0.1f, Balance.EnemyDamage(d.level, 1f));
            xpLevelScale = level == d.level ? 1f : (float)Balance.XpPerKill(level, 1f) / Mathf.Max(1, Balance.XpPerKill(d.level, 1f));
            float hpMul = 1f, armorMul = 1f, scaleMul = 1f;
            speedMult = 1f; damageMult = 1f; attackSpeedMult = 1f;
            switch (elite)
            {
                case EliteKind.Champion: hpMul = 3.5f; damageMult = 1.7f; scaleMul = 1.3f; armorMul = 1.5f; break;
                case EliteKind.Pack: hpMul = 2.2f; damageMult = 1.45f; scaleMul = 1.12f; armorMul = 1.2f; break;
                case EliteKind.Commander: hpMul = 4f; damageMult = 1.6f; scaleMul = 1.4f; armorMul = 1.5f; break;
                case EliteKind.Treasure: hpMul = 1.8f; speedMult = 1.65f; scaleMul = 0.85f; armorMul = 0.5f; break;
                case EliteKind.None: break;
                default: hpMul = 1.6f; damageMult = 1.15f; scaleMul = 1.1f; break;
            }
            foreach (var a in affixes) EliteAffixes.StatMods(a, ref hpMul, ref damageMult, ref speedMult, ref scaleMul, ref armorMul, ref attackSpeedMult);
            // The level scale is applied after the affix mods, so it multiplies the combined elite
            // and affix damage.
            damageMult *= dmgLevelScale;
            if (health != null)
            {
                // Armor grows linearly with level relative to the definition level. For example,
                // armor 20 at definition level 10 on a Champion at level 15 gives 20 × 1.5 × 1.5 =
                // 45.
                health.armor = d.armor * armorMul * ((float)level / Mathf.Max(1, d.level));
                // Without fill, the current health fraction is kept across the new maximum. For
                // example, 40% of 500 becomes 320 of 800, floored at 1 so a rescale never kills.
                float frac = fill ? 1f : health.Normalized;
                health.SetMax(Mathf.Max(1f, d.maxHealth * hpMul * hpLevelScale), true);
                if (!fill) health.current = Mathf.Max(1f, health.maxHealth * frac);
            }
            if (agent != null) agent.speed = d.moveSpeed * speedMult;
            // Sets an absolute scale rather than multiplying the current one, so repeated calls
            // don't compound. For example, def.scale 1.2 on a Champion gives 1.56, which
            // HeadPosition then uses.
            transform.localScale = Vector3.one * d.scale * scaleMul;
        }

        /// <summary>
        /// Does nothing before a definition exists or for levels of 0 and below. The level is
        /// clamped to 1–45, and the enemy keeps its current health fraction.
        /// </summary>
        public void SetLevel(int newLevel)
        {
            if (def == null || newLevel <= 0) return;
            level = Mathf.Clamp(newLevel, 1, 45);
            ApplyStats(false);
        }
    }
}
