/*
 * Drives an enemy's look and state from frame to frame. Agent velocity becomes smoothed Animator
 * speed and clip time-scale, and with hit punches, lean, bank, hover and spawn rise it poses a
 * child model relative to a cached rest pose. SetState owns the state machine, its invulnerability
 * bit and its NavMeshAgent stop/resume rules. A shared MaterialPropertyBlock tints every renderer
 * slot for hit flashes and coloured flashes. A static registry of all controllers lets one enemy
 * find its most hurt nearby ally.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace MMO {
    public partial class EnemyController : MonoBehaviour {
        public enum EliteKind { None, Swift, Armored, Burning, Vampiric, Freezing, Electrified, Toxic,
                                Champion, Treasure, Pack, Commander }
        private static readonly string[] ChampionNames = { "Kemik Kıran", "Gece Avcısı", "Kan İçen",
            "Kül Yürek", "Dişli", "Karabasan", "Tek Göz", "Boğazlayan", "Kıyamet", "Gölge Yürüyen",
            "Kara Pençe", "Sessiz Ölüm" };
        private static readonly float[] BossMarks = { 0.70f, 0.40f, 0.15f };
        private static readonly float[] NoMarks = new float[0];
        /// <summary>
        /// Shared across every enemy. MostHurtAlly scans it and skips null, dead and Idle entries,
        /// so stale entries are tolerated.
        /// </summary>
        public static readonly List<EnemyController> All = new List<EnemyController>();
        // Animator parameter hashes.
        public static readonly int SpeedHash = Animator.StringToHash("Speed");
        public static readonly int LocoScaleHash = Animator.StringToHash("LocoScale");
        public static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
        public static readonly int StunnedHash = Animator.StringToHash("Stunned");
        public static readonly int AttackHash = Animator.StringToHash("Attack");
        public static readonly int Attack2Hash = Animator.StringToHash("Attack2");
        public static readonly int Attack3Hash = Animator.StringToHash("Attack3");
        public static readonly int SpecialHash = Animator.StringToHash("Special");
        public static readonly int CastHash = Animator.StringToHash("Cast");
        public static readonly int CastRaiseHash = Animator.StringToHash("CastRaise");
        public static readonly int RoarHash = Animator.StringToHash("Roar");
        public static readonly int HitHash = Animator.StringToHash("Hit");
        public static readonly int HitHeavyHash = Animator.StringToHash("HitHeavy");
        public static readonly int SpawnHash = Animator.StringToHash("Spawn");
        public static readonly int DieHash = Animator.StringToHash("Die");
        public static readonly int DeathIndexHash = Animator.StringToHash("DeathIndex");
        /// <summary>
        /// The five attack-type trigger hashes in slot order: three attacks, special, cast.
        /// </summary>
        private static readonly int[] SlotHashes = { AttackHash, Attack2Hash, Attack3Hash, SpecialHash, CastHash };
        enum State { Idle, Chase, Engage, Return, Action, Stagger, Stunned, Knockdown, Spawning, Dead }
        private int level = 1;
        private float hpLevelScale = 1f, dmgLevelScale = 1f, xpLevelScale = 1f;
        private readonly List<EnemyAffix> affixes = new List<EnemyAffix>(4);
        private string affixLine = "";
        private readonly HashSet<int> animParams = new HashSet<int>();
        private Color tintNow = Color.white;   // effect tint composed with the family body colour
        private float speedMult = 1f, damageMult = 1f, attackSpeedMult = 1f;
        private float buffDamage = 1f, buffSpeed = 1f;
        /// <summary>
        /// Set to -100 so any "time since last damage" test starts out long expired.
        /// </summary>
        private float lastDamageTime = -100f;
        private float distToPlayer = 9999f;
        private bool losOk = true;
        private int slot = -1;
        /// <summary>
        /// -1 means unset; the same sentinel is used by inReachSince, spawnRiseStart and
        /// punchStart.
        /// </summary>
        private float farSince = -1f;
        /// <summary>
        /// Written by SetState whenever the enemy leaves Stunned.
        /// </summary>
        private float lastStunEnd = -100f;
        private float poiseMax = 0.3f;
        private float lastFlinchTime = -10f, lastInterruptTime = -10f;
        private int knockFrame = -1;
        /// <summary>
        /// HitPunch reads this for the jolt direction; Vector3.back is its flat fallback.
        /// </summary>
        private Vector3 lastHitDir = Vector3.back;
        private float spawnRiseStart = -1f;
        /// <summary>
        /// Default rise length; PlaySpawn overrides it with min(0.9, spawn length).
        /// </summary>
        private float spawnRiseDur = 0.7f;
        /// <summary>
        /// The default squash factors match an unrotated model under CacheModelBase's formula: the
        /// y axis has c = 1, giving 0.5 - 1.5 = -1, and x and z have c = 0, giving 0.5.
        /// </summary>
        private Vector3 modelBaseScale = Vector3.one, squashAxes = new Vector3(0.5f, -1f, 0.5f);
        private Quaternion modelBaseRot = Quaternion.identity;
        /// <summary>
        /// Warm white used for hit flashes whenever no coloured flash from SetFlashColor is active.
        /// </summary>
        private static readonly Color HitFlashColor = new Color(1f, 0.93f, 0.86f);
        private float punchStart = -1f;
        private Vector3 punchAxis = Vector3.right;
        /// <summary>
        /// Degrees per second that leanAngle moves toward leanTarget; SetLean keeps it at least 1.
        /// </summary>
        private float leanRate = 60f;
        private string castLabel = "";
        private float playerOutsideArenaSince = -1f;
        private readonly List<EnemyController> minions = new List<EnemyController>();
        private float inReachSince = -1f;
        private int shotsBeforeMove = 3;
        private DeathFxKind deathKind = DeathFxKind.Flesh;
        private Color bodyColor = new Color(0.55f, 0.47f, 0.38f);
        private float bodyHeightUnit = 1.8f;

        /// <summary>
        /// Invulnerability is a bitmask, so each caller owns a bit and health stays invulnerable
        /// while any bit is set. SetState uses bit 1 for Return; with bits 1 and 2 both on,
        /// clearing bit 1 leaves the enemy invulnerable.
        /// </summary>
        public void SetInvuln(int flag, bool on) {
            if (on) invulnFlags |= flag; else invulnFlags &= ~flag;
            if (health != null) health.invulnerable = invulnFlags != 0;
        }

        // Visibility-only hide. The boss's presence visuals are toggled through EnemyBoss.
        public void SetModelVisible(bool visible) {
            // The boss presence is toggled before the renderer check, so it still changes when no
            // renderers are cached.
            if (boss != null) boss.SetPresenceVisible(visible);
            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].enabled = visible;
        }

        // Most hurt non-idle ally in range below the health threshold; null when none.
        EnemyController MostHurtAlly(float range, float below) {
            EnemyController best = null;
            // bestH starts at the threshold, so only allies strictly below it can win, and squared
            // flat distance avoids a square root. With below 0.5 and allies at 0.45 and 0.3, the
            // 0.3 ally is returned; on ties the first in All is kept.
            float bestH = below, rr = range * range;
            for (int i = 0; i < All.Count; i++) {
                var a = All[i];
                if (a == null || a == this || a.IsDead || a.state == State.Idle) continue;
                if (EnemyGround.FlatSqr(a.transform.position, transform.position) > rr) continue;
                float h = a.health.Normalized;
                if (h < bestH) { bestH = h; best = a; }
            }
            return best;
        }

        static readonly int LocomotionHash = Animator.StringToHash("Locomotion");
        static readonly int[] ActionTriggerHashes = {
            AttackHash, Attack2Hash, Attack3Hash, SpecialHash, CastHash, CastRaiseHash, RoarHash,
            HitHash, HitHeavyHash, SpawnHash
        };

        /// <summary>
        /// Runs every frame: it makes sure an Animator and controller exist, derives a speed
        /// parameter scaled to the model's size, sets the locomotion time-scale and eases the
        /// sprint lean that UpdateModel adds to the pose.
        /// </summary>
        void AnimParams(float now) {
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            if (animator == null) return;
            if (!animator.enabled) animator.enabled = true;

            // The parameter cache is rebuilt only when the controller is assigned here. If def or
            // its animSet has no controller, the cache stays empty and this check repeats each
            // frame.
            if (animParams.Count <= 0 || animator.runtimeAnimatorController == null) {
                if (def != null && def.animSet != null && def.animSet.controller != null) {
                    animator.runtimeAnimatorController = def.animSet.controller;
                    animParams.Clear();
                    foreach (var p in animator.parameters)
                        animParams.Add(p.nameHash);
                }
            }

            // The model's size scales the clip to match the real move speed.
            float size = Mathf.Max(0.2f, transform.localScale.y);

            // Separate walking/running speed (metres per second), seen from this root.
            Vector3 realVel = (agent != null && agent.enabled) ? agent.velocity : Vector3.zero;
            // While the agent has a path but no velocity yet, derive the walk speed from the
            // desired velocity, the direction to the player or the forward.
            if (agent != null && agent.enabled && !agent.isStopped && (agent.hasPath || agent.pathPending) && realVel.sqrMagnitude < 0.04f) {
                Vector3 desired = agent.desiredVelocity;
                realVel = (desired.sqrMagnitude < 0.04f && state == State.Chase && PlayerController.Instance != null)
                    ? (PlayerController.Instance.transform.position - transform.position).normalized * agent.speed
                    : (desired.sqrMagnitude >= 0.04f ? desired : transform.forward * agent.speed);
            }
            // A manual speed set for a while overrides the measured speed; only the horizontal
            // part counts.
            float speed = (now < manualSpeedUntil) ? manualSpeed
                : new Vector3(realVel.x, 0, realVel.z).magnitude;
            if (state == State.Chase && agent != null && agent.enabled && !agent.isStopped)
                speed = Mathf.Max(speed, agent.speed * 0.75f);   // keep the run clip near the chase speed at this model scale
            else if ((state == State.Return || state == State.Idle || wandering) && agent != null
                     && agent.enabled && !agent.isStopped && agent.hasPath)
                speed = Mathf.Max(speed, agent.speed * 0.65f);   // same for the run back to a guard post
            // Dividing by scale keeps feet matched to ground speed: 4 m/s on a model scaled 2
            // gives 2.
            float rawParam = speed / size;

            // Exponential approach toward the target speed, faster when speeding up than when slowing.
            float dt = Time.deltaTime;
            float rate = rawParam > smoothedSpeed ? 22f : 10.5f;
            // 1 - exp(-rate*dt) keeps the easing independent of frame rate. At 60 fps this closes
            // about 31% of the gap per frame when speeding up and about 16% when slowing.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, rawParam, 1f - Mathf.Exp(-rate * dt));
            SetFloat(SpeedHash, smoothedSpeed);

            // Locomotion time-scale: above the run speed the clip plays faster; slow walks below
            // 60% of the walk speed play it slower (never below 0.6).
            var set = def.animSet;
            float run = set != null ? Mathf.Max(0.5f, set.runSpeed) : 3.4f;
            float walk = set != null ? Mathf.Max(0.3f, set.walkSpeed) : 1.3f;
            // With run 3.4, a smoothed speed of 5.1 plays at 1.5x. With walk 1.3 the slow
            // threshold is 0.78, and 0.39 gives 0.5, raised to the 0.6 floor.
            float loco = smoothedSpeed > run ? smoothedSpeed / run
                : (smoothedSpeed > 0.05f && smoothedSpeed < walk * 0.6f)
                    ? Mathf.Max(0.6f, smoothedSpeed / (walk * 0.6f)) : 1f;
            SetFloat(LocoScaleHash, Mathf.Clamp(loco, 0.6f, 3f));

            // Sprint lean: tilt the model root forward in proportion to speed, up to a per-family maximum.
            float maxLean = def.family == EnemyFamily.Beast ? 6.5f
                : def.family == EnemyFamily.Golem ? 2.5f : 4.5f;
            // Lean is the fraction of run speed times the family maximum: a Beast at run speed
            // targets 6.5°, eased in at 32°/s.
            float sprintT = Mathf.Clamp(smoothedSpeed / Mathf.Max(0.5f, run), 0f, 1f) * maxLean;
            sprintLeanAngle = Mathf.MoveTowards(sprintLeanAngle, sprintT, 32f * dt);
        }

        /// <summary>
        /// Builds the model's local pose from its cached base values each frame. It writes rotation
        /// and scale only while some disturbance is active and restores the base once when all have
        /// settled.
        /// </summary>
        void UpdateModel(float now) {
            if (model == null) return;
            float dt = Time.deltaTime;

            float bob = modelBaseY;
            if (def.flying || def.family == EnemyFamily.Ghost)
                bob += Mathf.Sin((now + hoverPhase) * (def.flying ? 2.6f : 1.8f)) * (def.flying ? 0.14f : 0.08f);
            if (spawnRiseStart >= 0f) {
                float rt = Mathf.Clamp01((now - spawnRiseStart) / spawnRiseDur);
                // rt*(2-rt) eases out, so the model starts 1.4 below its base and decelerates
                // upward; at rt 0.5 the offset is -0.35.
                bob -= (1f - rt * (2f - rt)) * 1.4f;
                if (rt >= 1f) spawnRiseStart = -1f;
            }
            bob -= swoopDip;

            // Position write only when pos.y changes, so the transform is not rewritten every frame.
            var mp = model.localPosition;
            if (Mathf.Abs(mp.y - bob) > 0.0005f) { mp.y = bob; model.localPosition = mp; }

            // Bank eases toward its target at up to 55°/s.
            bankAngle = Mathf.MoveTowards(bankAngle, bankTarget, 55f * dt);

            if (leanAngle != leanTarget)
                leanAngle = Mathf.MoveTowards(leanAngle, leanTarget, leanRate * dt);
            float hit = 0f;
            if (punchStart >= 0f) {
                // The punch curve rises as sin over the first quarter, peaking at 1 when pt is
                // 0.25, then falls as a cosine to 0 at pt 1, giving a sharp jolt and a slower
                // recovery.
                float pt = (now - punchStart) / PunchDur;
                if (pt >= 1f || pt < 0f) punchStart = -1f;   // clock jumps never re-punch
                else hit = pt < 0.25f ? Mathf.Sin(pt * 4f * Mathf.PI * 0.5f)
                    : Mathf.Cos((pt - 0.25f) / 0.75f * Mathf.PI * 0.5f);
            }
            float total = leanAngle + sprintLeanAngle;
            // Idle hover only while nearly still (under 0.25) and not dead or stunned, with an
            // amplitude of 0.018.
            float hover = (smoothedSpeed < 0.25f && state != State.Dead && state != State.Stunned)
                ? Mathf.Sin((now + hoverPhase) * 2.2f) * 0.018f : 0f;
            bool live = hit > 0f || Mathf.Abs(total) > 0.01f || Mathf.Abs(bankAngle) > 0.01f || Mathf.Abs(hover) > 0.001f;
            if (live) {   // transform-invariant bases + per-frame write while active
                var rot = modelBaseRot;
                // Each rotation is pre-multiplied onto the base, so its axis is taken in the
                // model's parent space rather than the model's own tilted frame.
                if (Mathf.Abs(total) > 0.01f) rot = Quaternion.AngleAxis(total, Vector3.right) * rot;
                if (Mathf.Abs(bankAngle) > 0.01f) rot = Quaternion.AngleAxis(bankAngle, Vector3.forward) * rot;
                if (hit > 0f) rot = Quaternion.AngleAxis(punchAngle * hit, punchAxis) * rot;
                model.localRotation = rot;
                float sq = punchSquash * hit;
                // Punch squash takes priority over hover breathe; a model is never squashed by
                // both in the same frame.
                if (sq > 0f) {
                    model.localScale = new Vector3(
                        modelBaseScale.x * (1f + sq * squashAxes.x),
                        modelBaseScale.y * (1f + sq * squashAxes.y),
                        modelBaseScale.z * (1f + sq * squashAxes.z));
                } else if (hover != 0f) {
                    // Hover breathe matches the hover bob: anti-phase volume-preserving squash/stretch.
                    model.localScale = new Vector3(
                        modelBaseScale.x * (1f - hover * 0.45f),
                        modelBaseScale.y * (1f + hover),
                        modelBaseScale.z * (1f - hover * 0.45f));
                } else model.localScale = modelBaseScale;
                // Marks that the pose differs from the base, so the next quiet frame restores it
                // exactly once.
                modelPosed = true;
                return;
            }
            if (modelPosed) {   // disturbance cleared: one exact-restoring write
                modelPosed = false;
                model.localRotation = modelBaseRot;
                model.localScale = modelBaseScale;
            }
        }

        // Lean target and ease rate (degrees per second) for the model root.
        void SetLean(float target, float rate) {
            leanTarget = target;
            leanRate = Mathf.Max(1f, rate);
        }

        /// <summary>
        /// This must run while the model is at rest, because UpdateModel and ResetModelPose restore
        /// these values; caching mid-punch would make that squash permanent. For a model rotated so
        /// that its local z points up, z gets -1 and x and y get 0.5.
        /// </summary>
        void CacheModelBase() {
            if (model == null) return;
            modelBaseScale = model.localScale;
            modelBaseRot = model.localRotation;
            // How much each local length axis lies along the model's up:
            // squash shortens the lengthwise axes and bulges the transverse ones, volume held
            // (factor 0.5 - 1.5*c^2, where c = model-up · axis: up -1, side 0.5, fwd/back 0.5).
            for (int i = 0; i < 3; i++) {
                var axis = Vector3.zero; axis[i] = 1f;
                float cy = (modelBaseRot * axis).y;
                squashAxes[i] = 0.5f - 1.5f * cy * cy;
            }
        }

        void HitPunch(bool strong) {
            if (model == null || def == null) return;
            // A weak hit on a boss that is not staggered ends at 0.55 * 0.3 = 0.165 of the full
            // punch.
            float scale = strong ? 1f : 0.55f;
            // Scale punches by tier (heavies barely jolt).
            if (IsBoss) scale *= (state == State.Stagger) ? 0.7f : 0.3f;
            else if (EliteRank >= 1 || def.poise >= 1f) scale *= 0.65f;
            float now = Time.time;
            // Within the first 30% of a punch, a new hit that would not lean further is ignored,
            // so a weak hit never cuts short a stronger jolt; a stronger one restarts it.
            if (punchStart >= 0f && now - punchStart < PunchDur * 0.3f && PunchLean * scale <= punchAngle) return;
            var local = transform.InverseTransformDirection(lastHitDir); local.y = 0f;
            // A vertical or zero hit direction flattens to nothing and falls back to a hit from
            // behind.
            if (local.sqrMagnitude < 0.0001f) local = Vector3.back;
            punchAxis = Vector3.Cross(Vector3.up, local.normalized);   // rotates a world-front hit backward
            punchAngle = PunchLean * scale;
            punchSquash = PunchSquashMax * scale;
            punchStart = now;
        }

        /// <summary>
        /// Zeroes every pose driver and writes the cached base back at once, with no easing, so the
        /// next UpdateModel starts from rest.
        /// </summary>
        void ResetModelPose() {
            punchStart = -1f;
            leanAngle = leanTarget = 0f;
            bankAngle = bankTarget = 0f;
            sprintLeanAngle = 0f;
            smoothedSpeed = 0f;
            modelPosed = false;
            swoopDip = 0f;
            if (model == null) return;
            model.localRotation = modelBaseRot;
            model.localScale = modelBaseScale;
            var p = model.localPosition;
            if (Mathf.Abs(p.y - modelBaseY) > 0.0005f) { p.y = modelBaseY; model.localPosition = p; }
        }

        void UpdateTrailHazard(float now) {
            // Only melee, non-exploder enemies with a hazard kind leave trails.
            if (def.projectileHazard == HazardKind.None || def.ranged || def.behaviour == Behaviour.Exploder) return;
            if (now < nextTrailTime) return;
            if (state != State.Chase && state != State.Engage) return;
            // A squared speed of 0.5 means about 0.71 m/s; slower movers leave no trail.
            if (!agent.enabled || agent.velocity.sqrMagnitude < 0.5f) return;
            // The timer advances before spawning, so at most one trail piece appears every 1.1 s,
            // sized by the model's height scale.
            nextTrailTime = now + 1.1f;
            EnemyHazard.Spawn(def.projectileHazard, transform.position, 1.1f * transform.localScale.y,
                3.5f, RollDamage(0.12f), level, gameObject,
                def.projectileHazard == HazardKind.Poison ? 15f : 0f);
        }

        // Rise + VFX + sfx when this enemy materialises. Locks it
        // in Spawning until the rise animation/movement has played out.
        public void PlaySpawn(bool rise) {
            if (def == null || state == State.Dead) return;
            EnemyFx.SpawnBurst(transform.position, def.family, transform.localScale.y);
            // A Spawn clip, when the set has one, replaces the rise of the model.
            const float SpawnCap = 0.45f;
            // Without a Spawn clip the lock lasts 0.45 s; with one it is stretched to the clip
            // length, clamped to 0.6–2.2 s.
            float len = SpawnCap;
            if (def.animSet != null && def.animSet.hasSpawn && animParams.Contains(SpawnHash)) {
                Trigger(SpawnHash);
                len = Mathf.Clamp(def.animSet.spawnLength, 0.6f, 2.2f);   // full clip: no mid-clip Idle snap
            }
            bool spawnClip = def.animSet != null && def.animSet.hasSpawn && animParams.Contains(SpawnHash);
            // The scripted rise runs only when no Spawn clip plays, and never for more than 0.9 s.
            if (rise && model != null && !spawnClip) {
                spawnRiseStart = Time.time;
                spawnRiseDur = Mathf.Min(0.9f, len);
            }
            // ccUntil holds the enemy in Spawning for the full length; SetState comes before
            // StopAgent so the agent stays halted.
            ccUntil = Time.time + len;
            SetState(State.Spawning);
            StopAgent();
            EnemyDirector.Sound("enemy_spawn", transform.position, 0.6f, PunchDur);
        }

        void SetState(State s) {
            // Dead is terminal: once set, no call can leave it.
            if (state == State.Dead) return;
            State prev = state;
            state = s;
            if (prev == State.Stunned && s != State.Stunned) {
                SetBool(StunnedHash, false);
                lastStunEnd = Time.time;
            }
            if (s != State.Idle) wandering = false;
            // Entering Return turns on invulnerability bit 1, releases director claims and clears
            // the engagement counters; leaving Return clears the bit again.
            if (s == State.Return) {
                SetInvuln(1, true);
                EnemyDirector.ReleaseAll(this);
                slot = -1; kites = 0; lastReturnTick = 0f; returnStart = Time.time;
                inReachSince = -1f;
            } else if (prev == State.Return) SetInvuln(1, false);
            if (s == State.Chase || s == State.Engage) { if (agent.enabled) RefreshSpeed(); }
            // First engage: the first swing of a low-level non-boss waits briefly.
            if (s == State.Engage && !engagedOnce) {
                engagedOnce = true;
                // Uses Max, so the 0.5–0.9 s first-swing delay can push an existing attack time
                // later but never earlier.
                if (def != null && !def.isBoss && level <= 3)
                    nextAttackTime = Mathf.Max(nextAttackTime, Time.time + Random.Range(0.5f, 0.9f));
            }

            // Only manipulate the NavMeshAgent when it is enabled and on the NavMesh.
            if (!agent.enabled || !agent.isOnNavMesh) return;
            switch (s) {
                case State.Idle: agent.isStopped = true; agent.ResetPath(); break;
                case State.Engage:
                    // Ranged enemies keep their path while engaged; melee ones stop in place.
                    if (!def.ranged) { agent.isStopped = true; agent.ResetPath(); }
                    break;
                case State.Chase:
                case State.Return:
                    agent.isStopped = false;
                    repathTime = 0f;
                    lastDest = new Vector3(9999, 0, 9999);
                    break;
            }
        }

        /// <summary>
        /// The colour flash is applied at once, then flashOn and flashUntil are set to the same
        /// duration.
        /// </summary>
        public void SetFlashColor(Color c, float duration) {
            flashColor = c;
            flashColorUntil = Time.time + duration;
            ApplyTint(false);
            flashOn = true;
            flashUntil = Time.time + duration;
        }

        /// <summary>
        /// The third FillTintBlock argument carries the coloured-flash flag and the last one
        /// carries whether a base colour is written, so when nothing is active the block is cleared
        /// and materials keep their own colour.
        /// </summary>
        void ApplyTint(bool flash) {
            if (renderers == null) return;
            bool colored = flashColorUntil > Time.time;
            Color hit = colored ? flashColor : HitFlashColor;
            bool glow = flash || colored || tintNow != Color.white;
            for (int i = 0; i < renderers.Length; i++) {
                var r = renderers[i];
                if (r == null) continue;
                var subs = (subBaseColors != null && i < subBaseColors.Length) ? subBaseColors[i] : null;
                if (subs == null) {
                    // The shared mpb is refilled and assigned for each renderer in turn, so
                    // filling and setting must stay paired.
                    FillTintBlock(baseColors[i], flash, colored, hit, glow);
                    r.SetPropertyBlock(mpb);
                    continue;
                }
                // Multi-material renderer: tint EVERY slot individually (parts keep their own hue).
                for (int si = 0; si < subs.Length; si++) {
                    FillTintBlock(subs[si], flash, colored, hit, glow);
                    // The material index overload sets a block per slot, so each part keeps its
                    // own base colour.
                    r.SetPropertyBlock(mpb, si);
                }
            }
        }

        // tintNow (effect drift) scales the family body colour per material; alpha preserved so
        // translucent materials (Ghost) keep their look.
        void FillTintBlock(Color b, bool flash, bool glow, Color flashCol, bool setBase) {
            Color c = new Color(b.r * tintNow.r, b.g * tintNow.g, b.b * tintNow.b, b.a);
            mpb.Clear();
            if (flash) {
                // A base of (0.5, 0.4, 0.3) under a white tint, flashed with HitFlashColor,
                // becomes (0.75, 0.665, 0.58).
                c = Color.Lerp(c, flashCol, 0.5f);
                mpb.SetColor(EmissionId, flashCol * 0.65f);
            } else if (glow) {
                // A coloured flash without a hit flash adds emission from the flashColor field at
                // half strength.
                mpb.SetColor(EmissionId, flashColor * 0.5f);
            }
            if (setBase) mpb.SetColor(BaseColorId, c);
        }
        /// <summary>
        /// URP Lit shader property names, resolved once to IDs.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Static, so one cooldown value is shared by every enemy.
        /// </summary>
        static float lastPackCall = -100f;   // pack call-for-aid global cooldown
        static readonly float[] BossPulseTimes = { 0.30f, 0.75f, 1.20f };
    }
}
