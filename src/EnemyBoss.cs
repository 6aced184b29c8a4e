/*
 * Runs a boss fight on top of its EnemyController. Setup binds the controller and the nav agent
 * and builds a themed aura. OnEngage staggers the first move timers and plays a locked,
 * invulnerable intro, and each TryAct call then picks one eligible move by weighted random choice
 * and hands its coroutine to ec.StartAction. Moves are addressed by slot index, so the per-kind
 * tables, AllowedNow and MoveRoutine must agree on slot order. OnPhase runs a locked phase routine
 * that can add an enrage aura and spawn adds, and OnDeath stops this component's coroutines,
 * clears telegraphs and hazards and briefly slows time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    // Boss kit: signature moves, schedules, enrages and arena tricks per boss kind.
    public class EnemyBoss : MonoBehaviour
    {
        /// <summary>
        /// One tuning row per move slot: cd is the cooldown in seconds, minR and maxR bound the
        /// player distance at which the move may be chosen, weight is its share in the random pick,
        /// and minPhase is the lowest ec.BossPhase that allows it (default 0, so available from the
        /// start).
        /// </summary>
        struct Move { public float cd, minR, maxR, weight; public int minPhase; public Move(float cd, float minR, float maxR, float weight, int minPhase = 0) { this.cd = cd; this.minR = minR; this.maxR = maxR; this.weight = weight; this.minPhase = minPhase; } }

        /// <summary>
        /// Owning controller; almost every effect goes through it (actions, invulnerability,
        /// damage, spawning), and Kind falls back to Generic while it or its def is missing.
        /// </summary>
        EnemyController ec;
        /// <summary>
        /// Nav agent on the same object; leap moves switch off its position sync, and PhaseRoutine
        /// and OnInterrupted switch it back on.
        /// </summary>
        NavMeshAgent agent;
        /// <summary>
        /// Both arrays are indexed by move slot. ready holds the Time.time at which each slot's
        /// cooldown ends; weights is scratch space refilled on every TryAct call. Their length of 6
        /// bounds how many slots OnEngage and TryAct's filter loop look at.
        /// </summary>
        readonly float[] ready = new float[6], weights = new float[6];
        /// <summary>
        /// phaseLocked blocks TryAct during the intro and phase routines; introDone survives
        /// ResetEncounter so a re-engage shows the shorter banner; slowMo marks a running death
        /// slow-down that OnDisable may need to undo.
        /// </summary>
        bool engaged, introDone, phaseLocked, slowMo;
        /// <summary>
        /// Earliest Time.time at which any new move may start, a shared gap on top of the per-slot
        /// cooldowns.
        /// </summary>
        float nextMove;

        public bool PhaseLocked => phaseLocked;
        public bool Engaged => engaged;
        GameObject presence;
        GameObject enragePresence;

        /// <summary>
        /// The def's boss kind, or Generic when the controller or definition is absent, which also
        /// selects the Generic move table and theme.
        /// </summary>
        BossKind Kind => ec != null && ec.def != null && ec.def.bossKind != BossKind.Generic ? ec.def.bossKind : BossKind.Generic;

        /// <summary>
        /// Must run before anything else here, since every other method reads ec; it also resets
        /// the timers and builds the base aura once.
        /// </summary>
        public void Setup(EnemyController c) { ec = c; agent = GetComponent<NavMeshAgent>(); ResetEncounter(); BuildPresence(); }

        #region Tuning

        // Phase 1 is readable and generous; phase 2 enrages (shorter cooldowns, a wider repertoire).
        static readonly Move[] Warchief = { new Move(7.0f, 0f, 5.5f, 3f), new Move(11.0f, 5f, 17f, 4f), new Move(25f, 0f, 30f, 2f, 1), new Move(14.0f, 0f, 9f, 4f, 2) };
        /// <summary>
        /// ShadowKing slots: 0 melee cleave, 1 orb volley from 3 to 20 units, 2 shadow step from 6
        /// units out, 3 raise-dead summon from phase 1, 4 echo lanes from phase 2.
        /// </summary>
        static readonly Move[] ShadowKing = { new Move(6.0f, 0f, 5.5f, 3f), new Move(10.0f, 3f, 20f, 3f), new Move(12.0f, 6f, 22f, 3f), new Move(30f, 0f, 30f, 1.5f, 1), new Move(16.0f, 0f, 25f, 3f, 2) };
        /// <summary>
        /// CaveHorror has no phase-gated slots; slot 2 (rubble throw) only fires with the player 6
        /// to 20 units away, so close fights alternate the pound and the rock fall.
        /// </summary>
        static readonly Move[] CaveHorror = { new Move(8.0f, 0f, 7.5f, 4f), new Move(12.0f, 0f, 22f, 3f), new Move(7.0f, 6f, 20f, 2f) };
        /// <summary>
        /// SandKing slots: 0 cleave within 6, 1 tornadoes at any range up to 25, 2 burrow charge
        /// from 5 to 22 units.
        /// </summary>
        static readonly Move[] SandKing = { new Move(6.0f, 0f, 6f, 3f), new Move(16.0f, 0f, 25f, 3f), new Move(11.0f, 5f, 22f, 4f) };
        /// <summary>
        /// IceQueen's blizzard (slot 2) needs phase 2; before that only the nova and the lanes are
        /// in the pool.
        /// </summary>
        static readonly Move[] IceQueen = { new Move(10.0f, 0f, 9f, 3f), new Move(9.0f, 3f, 20f, 4f), new Move(18.0f, 0f, 25f, 3f, 2) };
        /// <summary>
        /// LavaLord slot 2 raises lava pools and joins the pool from phase 1 with the lowest weight
        /// of the three.
        /// </summary>
        static readonly Move[] LavaLord = { new Move(8.0f, 0f, 7.5f, 3f), new Move(11.0f, 0f, 25f, 4f), new Move(24f, 0f, 30f, 1.5f, 1) };
        /// <summary>
        /// MarshWitch slot 2 (summon) is available from phase 0, capped by AllowedNow; slot 3
        /// (blink) carries the highest weight but needs phase 2 and the player within 4.5 units.
        /// </summary>
        static readonly Move[] MarshWitch = { new Move(7.0f, 3f, 20f, 3f), new Move(10.0f, 0f, 22f, 3f), new Move(22f, 0f, 30f, 2f, 0), new Move(8.0f, 0f, 4.5f, 5f, 2) };
        /// <summary>
        /// Generic has only a pound and, from phase 1, a summon that AllowedNow permits only when
        /// the definition names a minion.
        /// </summary>
        static readonly Move[] Generic = { new Move(9.0f, 0f, 7f, 3f), new Move(20f, 0f, 25f, 2f, 1) };
        /// <summary>
        /// ReaperLord uses five slots; three of them (soul harvest, wave barrage, summon) unlock at
        /// phase 1, and slot 4 is the one AllowedNow caps by live minions.
        /// </summary>
        static readonly Move[] ReaperLord = { new Move(6.0f, 0f, 5.5f, 3f), new Move(9.0f, 4f, 18f, 4f), new Move(15f, 0f, 25f, 3f, 1), new Move(22f, 0f, 30f, 2f, 1), new Move(26f, 0f, 30f, 2f, 1) };

        /// <summary>
        /// The move table for the current Kind; its index order is the slot order used by ready,
        /// weights, AllowedNow and MoveRoutine.
        /// </summary>
        EnemyBoss.Move[] Moves
        {
            get
            {
                switch (Kind)
                {
                    case BossKind.GoblinWarchief: return Warchief;
                    case BossKind.ShadowKing: return ShadowKing;
                    case BossKind.CaveHorror: return CaveHorror;
                    case BossKind.SandKing: return SandKing;
                    case BossKind.IceQueen: return IceQueen;
                    case BossKind.LavaLord: return LavaLord;
                    case BossKind.MarshWitch: return MarshWitch;
                    case BossKind.ReaperLord: return ReaperLord;
                    default: return Generic;
                }
            }
        }

        /// <summary>
        /// Per-kind accent colour used for the presence aura; unknown kinds get the default reddish
        /// tone.
        /// </summary>
        public static Color ThemeColor(BossKind k)
        {
            switch (k)
            {
                case BossKind.GoblinWarchief: return new Color(1f, 0.42f, 0.18f);
                case BossKind.ShadowKing: return new Color(0.62f, 0.32f, 1f);
                case BossKind.CaveHorror: return new Color(0.50f, 0.42f, 1f);
                case BossKind.SandKing: return new Color(1f, 0.78f, 0.30f);
                case BossKind.IceQueen: return new Color(0.45f, 0.85f, 1f);
                case BossKind.LavaLord: return new Color(1f, 0.40f, 0.08f);
                case BossKind.MarshWitch: return new Color(0.45f, 1f, 0.35f);
                case BossKind.ReaperLord: return new Color(0.75f, 0.15f, 0.95f);
                default: return new Color(1f, 0.35f, 0.25f);
            }
        }

        /// <summary>
        /// Creates the base aura once per component, only in play mode, and tints its AuraDisc
        /// child with the theme colour at alpha 0.32.
        /// </summary>
        void BuildPresence()
        {
            // The presence != null check makes repeated Setup calls reuse the existing aura
            // instead of stacking another one.
            if (!Application.isPlaying || presence != null) return;
            Color c = ThemeColor(Kind);
            // Parented to this transform, so it follows the boss; a null result leaves presence
            // empty and skips the tint.
            presence = EnemyFx.Aura(transform, c, 0.62f, 12f);
            if (presence == null) return;
            presence.name = "BossPresence";
            Transform disc = presence.transform.Find("AuraDisc");
            // Find returns null when the aura has no child named AuraDisc, in which case the aura
            // keeps its default colour.
            if (disc != null) EnemyFx.Tint(disc.GetComponent<MeshRenderer>(), new Color(c.r, c.g, c.b, 0.32f));
        }

        // Second aura on the same parent — a wider fiery ring scaled with the boss,
        // shown once phase 2's enrage is in.
        void EnableEnragePresence()
        {
            // Same once-only guard as the base aura; ResetEncounter and OnDeath null the field,
            // which allows a later rebuild.
            if (!Application.isPlaying || enragePresence != null) return;
            Color c = new Color(1f, 0.25f, 0.08f);
            // The first size argument grows with the boss scale: with S = 2 it is 1.25 × 2 = 2.5,
            // against the fixed 0.62 of the base aura.
            enragePresence = EnemyFx.Aura(transform, c, 1.25f * S, 24f);
            if (enragePresence == null) return;
            enragePresence.name = "BossEnragePresence";
            Transform disc = enragePresence.transform.Find("AuraDisc");
            if (disc != null) EnemyFx.Tint(disc.GetComponent<MeshRenderer>(), new Color(1f, 0.22f, 0.06f, 0.5f));
        }

        /// <summary>
        /// Compares activeSelf first so SetActive is only called when the state actually changes;
        /// both auras always share the same visibility.
        /// </summary>
        public void SetPresenceVisible(bool visible)
        {
            if (presence != null && presence.activeSelf != visible) presence.SetActive(visible);
            if (enragePresence != null && enragePresence.activeSelf != visible) enragePresence.SetActive(visible);
        }

        // Full reset so a new fight starts clean after a wipe.
        public void ResetEncounter()
        {
            // Clearing engaged lets OnEngage run again, and zeroing the timers means the next
            // OnEngage rebuilds the staggered opening from scratch.
            engaged = false; phaseLocked = false; nextMove = 0f;
            for (int i = 0; i < ready.Length; i++) ready[i] = 0f;
            // Only the enrage aura goes; the base presence and introDone persist, so the boss
            // keeps its aura and the next intro uses the re-engage banner.
            if (enragePresence != null) { Destroy(enragePresence); enragePresence = null; }
        }

        #endregion

        #region Phase / engage / intro

        /// <summary>
        /// Called with the current time; the only per-tick work is restoring the enrage aura when
        /// the fight is in phase 2 or later without one, for example after ResetEncounter destroyed
        /// it while BossPhase stayed high.
        /// </summary>
        public void Tick(float now)
        {
            if (engaged && ec != null && ec.BossPhase >= 2 && enragePresence == null)
                EnableEnragePresence();
        }

        /// <summary>
        /// Starts a fight once; later calls are ignored until ResetEncounter clears engaged.
        /// </summary>
        public void OnEngage()
        {
            if (engaged || ec == null) return;
            engaged = true;
            float now = Time.time;
            // No move may start within 3.5 s, which also covers the 1.6 s intro.
            nextMove = now + 3.5f;
            Move[] moves = Moves;
            // Slot 0 becomes ready 1.5 to 4 s after engage and every other slot 2 s later (3.5 to
            // 6 s), so the opener tends to be the basic attack; only slots that exist in both the
            // table and ready are set.
            for (int i = 0; i < moves.Length && i < ready.Length; i++) ready[i] = now + Random.Range(1.5f, 4f) + (i == 0 ? 0f : 2f);
            // The intro runs as a controller action, so the boss counts as busy until Intro calls
            // EndAction.
            ec.StartAction(Intro());
        }

        /// <summary>
        /// A 1.6 s opening in which the boss cannot act (phaseLocked) and is invulnerable under key
        /// 2, roars, shakes the camera, shows a banner and marks the arena edge.
        /// </summary>
        IEnumerator Intro()
        {
            phaseLocked = true;
            // The same first argument, 2, is used to clear this invulnerability in Intro,
            // PhaseRoutine and OnInterrupted, so those three share one flag.
            ec.SetInvuln(2, true);
            ec.FaceInstant(PlayerPos);
            ec.Trigger(EnemyController.RoarHash);
            EnemyDirector.Sound("boss_roar", transform.position, 1f, 0.5f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.35f);
            Color titleCol = new Color(1f, 0.4f, 0.25f);
            if (HUD.Instance != null)
            {
                // The first engage shows the boss title banner; every later engage, after a reset,
                // shows the phase-style message instead.
                if (!introDone) HUD.Instance.ShowBanner(ec.def.displayName, Title(Kind), titleCol);
                else HUD.Instance.ShowBossPhase(ec.def.displayName, ec.def.displayName + " yeniden saldırıyor!", titleCol);
            }
            // Set only after the banner choice so the first intro still sees it as false.
            introDone = true;
            // A ring between the arena radius minus 0.6 and the radius itself, with the inner edge
            // at least 1: for radius 14 the band is 13.4 to 14, for radius 1.2 it is 1 to 1.2.
            EnemyTelegraph.Donut(ec.Home, Mathf.Max(1, ec.def.arenaRadius - 0.6f), ec.def.arenaRadius, 1.6f, new Color(1f, 0.3f, 0.2f, 0.6f));
            EnemyFx.Puff(transform.position + Vector3.up * 0.3f, new Color(0.35f, 0.3f, 0.28f, 0.8f), EnemyFx.PuffKind.Smoke, 14, 1.5f, 3.5f, 1.2f, 2.4f, 1.3f, 1.2f, -0.05f);
            // Matches the ring telegraph duration, so the lock and invulnerability end as the ring
            // fades.
            yield return new WaitForSeconds(1.6f);
            ec.SetInvuln(2, false);
            phaseLocked = false;
            ec.EndAction();
        }

        /// <summary>
        /// Ignored once the boss is dead; otherwise the phase routine replaces whatever action the
        /// controller is running.
        /// </summary>
        public void OnPhase(int phase) { if (ec == null || ec.IsDead) return; ec.StartAction(PhaseRoutine(phase)); }

        /// <summary>
        /// Same locked, invulnerable pattern as Intro, but phase 2 uses the enrage sound, colours
        /// and shockwave and turns on the enrage aura. Adds spawn 0.5 s in and control returns 1.5
        /// s in.
        /// </summary>
        IEnumerator PhaseRoutine(int phase)
        {
            // If the phase change lands mid-leap, the agent still has position sync off;
            // OnInterrupted turns it back on and snaps the boss to the nav mesh before the roar.
            if (agent != null && !agent.updatePosition) OnInterrupted();
            phaseLocked = true;
            ec.SetInvuln(2, true);
            ec.FaceInstant(PlayerPos);
            ec.Trigger(EnemyController.RoarHash);
            // Only phase 2 is treated as the enrage; phases 1 and 3 get the plain roar look.
            bool enrage = phase == 2;
            EnemyDirector.Sound(enrage ? "boss_enrage" : "boss_roar", transform.position, 1f, 0.3f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(enrage ? 0.5f : 0.3f, 0.35f);
            ec.SetFlashColor(enrage ? new Color(1f, 0.25f, 0.10f) : new Color(1f, 0.8f, 0.4f), 1.6f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.1f,
                enrage ? new Color(1f, 0.3f, 0.15f) : new Color(1f, 0.8f, 0.4f), 5.5f, enrage ? "fire" : "nova");
            if (enrage)
            {
                VfxFactory.Shockwave(transform.position, new Color(1f, 0.35f, 0.10f), 4.8f, true);
                EnableEnragePresence();
            }
            if (HUD.Instance != null)
                HUD.Instance.ShowBossPhase(ec.def.displayName, PhaseText(Kind, phase),
                    enrage ? new Color(1f, 0.45f, 0.3f) : new Color(1f, 0.8f, 0.45f));
            // The short pause lets the roar and nova play before the add telegraphs appear.
            yield return new WaitForSeconds(0.5f);
            // The adds themselves land about 0.9 to 1.4 s later, after their own circles, via
            // DelayedAdd coroutines on this component.
            SpawnPhaseAdds(phase);
            yield return new WaitForSeconds(1.0f);
            ec.SetInvuln(2, false);
            phaseLocked = false;
            // A 1.2 s grace after the phase routine before TryAct can pick a move.
            nextMove = Time.time + 1.2f;
            ec.EndAction();
        }

        /// <summary>
        /// Undoes what an interrupted action may have left behind: the phase lock, key-2
        /// invulnerability and a disabled agent position sync.
        /// </summary>
        public void OnInterrupted()
        {
            phaseLocked = false;
            ec.SetInvuln(2, false);
            // Position sync is only off during a leap; turning it on again makes the agent follow
            // the transform once more.
            if (agent != null && !agent.updatePosition)
            {
                agent.updatePosition = true;
                Vector3 p = transform.position;
                // Prefers the nearest nav mesh point within 6 units; if none, keeps x and z and
                // takes the ground height, passing 3 below the current y as the extra argument.
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 6f, NavMesh.AllAreas)) p = hit.position;
                else p.y = EnemyGround.HeightAt(p.x, p.z, p.y - 3f);
                // Warp moves both the transform and the agent through the controller so the two
                // agree again.
                ec.Warp(p);
            }
        }

        /// <summary>
        /// Tears down everything this component owns when the boss dies, then plays the death burst
        /// and the slow-down.
        /// </summary>
        public void OnDeath()
        {
            // Stops coroutines started on this component: delayed adds, delayed pools, frost hits,
            // parallel frost rings and a running slow-down.
            StopAllCoroutines();
            if (presence != null) { Destroy(presence); presence = null; }
            if (enragePresence != null) { Destroy(enragePresence); enragePresence = null; }
            // Clears every pending telegraph, not only this boss's.
            EnemyTelegraph.CancelAll();
            // Ends hazards spawned with this gameObject as their source (lava, fire, sand,
            // poison).
            EnemyHazard.EndFrom(gameObject);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.6f);
            VfxFactory.Explosion(transform.position + Vector3.up * 1.2f, new Color(1f, 0.7f, 0.35f), 5f, "fire");
            VfxFactory.Shockwave(transform.position, new Color(1f, 0.5f, 0.2f), 5.5f, true);
            // Started after StopAllCoroutines so it is not stopped by it.
            StartCoroutine(SlowMo());
        }

        /// <summary>
        /// Drops time to 35 % for 0.7 real seconds, then restores normal speed.
        /// </summary>
        IEnumerator SlowMo()
        {
            // If time is already slowed or paused (scale below 0.99), the death slow-down is
            // skipped so it does not override that state.
            if (Time.timeScale < 0.99f) yield break;
            slowMo = true;
            Time.timeScale = 0.35f;
            // Real-time wait, so the slow-down lasts 0.7 s of wall time rather than 0.7 s of
            // scaled time (which would be 2 s).
            yield return new WaitForSecondsRealtime(0.7f);
            // Restores 1 only if the scale is still 0.35 within 0.01, so a pause or other change
            // made during the slow-down is left in place.
            if (slowMo && Mathf.Abs(Time.timeScale - 0.35f) < 0.01f) Time.timeScale = 1f;
            slowMo = false;
        }

        /// <summary>
        /// Disabling the component kills its coroutines, so a running slow-down would never restore
        /// time; this repeats the guarded restore.
        /// </summary>
        void OnDisable()
        {
            if (slowMo)
            {
                slowMo = false;
                if (Mathf.Abs(Time.timeScale - 0.35f) < 0.01f) Time.timeScale = 1f;
            }
        }
        #endregion

        #region Brain

        /// <summary>
        /// One decision step from the controller's brain: returns true only when a move coroutine
        /// was started. Fails when not engaged, locked, the controller is busy, the global gap has
        /// not passed, or no slot fits the current range, phase, cooldown and cap.
        /// </summary>
        public bool TryAct(PlayerController p, float dist)
        {
            if (!engaged || p == null || ec == null || phaseLocked || ec.Busy) return false;
            float now = Time.time;
            // nextMove enforces the shared gap between moves on top of each slot's own cooldown.
            if (now < nextMove) return false;
            Move[] moves = Moves;
            float total = 0f; int phase = ec.BossPhase;
            for (int i = 0; i < moves.Length && i < weights.Length; i++)
            {
                Move m = moves[i];
                // A slot is eligible when its cooldown has passed, the phase is high enough, the
                // player distance lies in [minR, maxR] inclusive and AllowedNow agrees; ineligible
                // slots get weight 0.
                bool ok = now >= ready[i] && phase >= m.minPhase && dist >= m.minR && dist <= m.maxR && AllowedNow(i);
                weights[i] = ok ? m.weight : 0f;
                total += weights[i];
            }
            // With nothing eligible, no timer changes, so the boss is asked again on a later call.
            if (total <= 0f) return false;
            // Roulette pick: a value in [0, total] is walked down through the weights.
            float r = Random.value * total;
            int pick = 0;
            // Picks the first eligible slot where the remainder reaches zero. Example: weights 3,
            // 0, 4 (total 7) with r = 5.1 leaves 2.1 after slot 0, skips slot 1, and reaches -1.9
            // at slot 2, so slot 2 is picked. If rounding never brings r to zero, pick holds the
            // last eligible slot seen.
            for (int i = 0; i < moves.Length; i++) { r -= weights[i]; if (r <= 0f && weights[i] > 0f) { pick = i; break; } if (weights[i] > 0f) pick = i; }
            // From phase 2 on, cooldowns and gaps shrink to 80 %.
            float mult = phase >= 2 ? 0.8f : 1f;
            // The cooldown starts when the move is chosen, not when it ends: an 11 s slot picked
            // at t = 100 is ready again at 111, or at 108.8 in phase 2.
            ready[pick] = now + moves[pick].cd * mult;
            // The next gap is 2.2 to 3.4 s, or 1.76 to 2.72 s in phase 2.
            nextMove = now + Random.Range(2.2f, 3.4f) * mult;
            IEnumerator routine = MoveRoutine(pick, p);
            // Timers are already advanced at this point, so a null routine still costs the slot
            // its cooldown.
            if (routine == null) return false;
            ec.StartAction(routine);
            return true;
        }

        /// <summary>
        /// Per-kind caps for summon slots: the slot is refused while the live minion count is at or
        /// above the cap. Slot numbers here must match the order in the move tables.
        /// </summary>
        bool AllowedNow(int move)
        {
            switch (Kind)
            {
                case BossKind.GoblinWarchief: return move != 2 || ec.LiveMinions < 5;           // summon
                case BossKind.ShadowKing: return move != 3 || ec.LiveMinions < 6;               // raise dead
                case BossKind.MarshWitch: return move != 2 || ec.LiveMinions < 6;               // swamp summon
                case BossKind.ReaperLord: return move != 4 || ec.LiveMinions < 5;              // soul harvest
                // The Generic summon needs a configured minion as well as fewer than 5 live
                // minions; without a minion that slot never becomes eligible.
                case BossKind.Generic: return move != 1 || (ec.def.minion != null && ec.LiveMinions < 5);
                default: return true;
            }
        }

        /// <summary>
        /// Maps a kind and slot to its coroutine. Calling an iterator method runs none of its body
        /// yet, so the move starts only when ec.StartAction iterates it; arguments such as the Add
        /// lookups, however, are evaluated here.
        /// </summary>
        IEnumerator MoveRoutine(int move, PlayerController p)
        {
            switch (Kind)
            {
                case BossKind.GoblinWarchief:
                    switch (move)
                    {
                        case 0: return AxeCombo(p);
                        case 1: return LeapSlam(p);
                        // Every Summon move resolves its add definition through Add with the
                        // boss's own minion as fallback; if both are missing, Summon ends the
                        // action at once.
                        case 2: return Summon(Add("imp", ec.def.minion), 3, 1.1f);
                        default: return Whirlwind(p);
                    }
                case BossKind.ShadowKing:
                    switch (move)
                    {
                        case 0: return Cleave(p, 60f, 4.6f, 0.8f, 2.4f, EnemyTelegraph.Shadow);
                        case 1: return OrbVolley(p);
                        case 2: return ShadowStep(p);
                        case 3: return Summon(Add("imp_shadow_spawn", ec.def.minion), 4, 1.2f);
                        default: return EchoLanes(p);
                    }
                case BossKind.CaveHorror:
                    switch (move)
                    {
                        case 0: return GroundPound(p, false);
                        case 1: return FallingRocks(p, 6, new Color(0.55f, 0.5f, 0.45f), false);
                        default: return RubbleThrow(p);
                    }
                case BossKind.SandKing:
                    switch (move)
                    {
                        case 0: return Cleave(p, 90f, 4.8f, 0.8f, 2.3f, EnemyTelegraph.Danger);
                        case 1: return Tornadoes(p);
                        default: return BurrowCharge(p);
                    }
                case BossKind.IceQueen:
                    switch (move)
                    {
                        case 0: return FrostNova(p);
                        case 1: return IceLanes(p);
                        default: return Blizzard(p);
                    }
                case BossKind.LavaLord:
                    switch (move)
                    {
                        case 0: return GroundPound(p, true);
                        case 1: return FallingRocks(p, ec.BossPhase >= 2 ? 8 : 6, new Color(1f, 0.45f, 0.1f), true);
                        default: return LavaPools(3);
                    }
                case BossKind.MarshWitch:
                    switch (move)
                    {
                        case 0: return HexVolley(p);
                        case 1: return PoisonClouds(p);
                        case 2: return SwampSummon();
                        default: return WitchBlink(p);
                    }
                case BossKind.ReaperLord:
                    switch (move)
                    {
                        case 0: return ReapCleave(p);
                        case 1: return ScytheDash(p);
                        case 2: return SoulHarvest(p);
                        case 3: return ShadowWaveBarrage(p);
                        default: return Summon(Add("imp_shadow_spawn", ec.def.minion), 3, 1.1f);
                    }
                default:
                    // The Generic table has two slots, so any slot other than 0 is the summon.
                    if (move == 0) return GroundPound(p, false);
                    return Summon(ec.def.minion, 3, 1.2f);
            }
        }

        /// <summary>
        /// Falls back to a point 3 units in front of the boss when no player instance exists, so
        /// aiming code always gets a position.
        /// </summary>
        Vector3 PlayerPos => PlayerController.Instance != null ? PlayerController.Instance.transform.position : transform.position + transform.forward * 3f;

        /// <summary>
        /// Boss scale from the controller; radii blend toward it with Mathf.Lerp(1, S, k) so they
        /// grow only partly with size. With S = 2 and k = 0.5 a 4.6 radius becomes 4.6 × 1.5 = 6.9.
        /// </summary>
        float S => ec.Scale;

        /// <summary>
        /// Looks up an enemy definition by id in the game database.
        /// </summary>
        static EnemyDefinition Add(string id, EnemyDefinition fallback)
        {
            GameDatabase db = GameDatabase.Instance;
            EnemyDefinition d = db != null ? db.GetEnemy(id) : null;
            // The fallback is used when there is no database, the id is unknown, or the found
            // definition has no prefab to spawn.
            return d != null && d.prefab != null ? d : fallback;
        }

        // A spot inside the owned arena, near the player.
        Vector3 ArenaPoint(float minFromPlayer, float maxFromPlayer)
        {
            Vector3 p = PlayerPos;
            // Up to eight random tries at a spot in a ring around the player between the two
            // distances.
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = p + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(minFromPlayer, maxFromPlayer);
                // Rejects spots whose flat distance from the arena home exceeds the arena radius,
                // keeping spawns and pools inside the fight area.
                if (EnemyGround.Flat(c, ec.Home) > ec.def.arenaRadius) continue;
                // Accepts only spots with a nav mesh point within 2 units and returns that snapped
                // point.
                if (NavMesh.SamplePosition(c, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return hit.position;
            }
            // After eight failures the arena home is used, so callers always get a position,
            // possibly the same one several times.
            return ec.Home;
        }

        /// <summary>
        /// Chooses the add type and count for a phase change. Example: ShadowKing at phase 2 uses
        /// imp_shadow_spawn (or the boss minion) with 5 adds, and at phase 3 only 4.
        /// </summary>
        void SpawnPhaseAdds(int phase)
        {
            EnemyDefinition d = null;
            int count = 0;
            switch (Kind)
            {
                case BossKind.GoblinWarchief: d = Add("imp", ec.def.minion); count = phase == 3 ? 2 : 3; break;
                case BossKind.ShadowKing: d = Add("imp_shadow_spawn", ec.def.minion); count = phase == 3 ? 4 : 5; break;
                case BossKind.CaveHorror: d = phase == 1 ? Add("spider", ec.def.minion) : Add("bat", ec.def.minion); count = phase == 1 ? 3 : 4; break;
                case BossKind.SandKing: d = Add("imp_sand", ec.def.minion); count = phase == 3 ? 2 : 3; break;
                case BossKind.IceQueen: d = phase == 1 ? Add("wolf_frost", ec.def.minion) : Add("imp_frost", ec.def.minion); count = 2; break;
                // LavaLord also queues two lava pools a second later for every phase of 1 or
                // higher.
                case BossKind.LavaLord: d = Add("slime_lava", ec.def.minion); count = 3; if (phase >= 1) StartCoroutine(PoolsLater()); break;
                case BossKind.MarshWitch: d = phase == 2 ? Add("bat", ec.def.minion) : Add("slime", ec.def.minion); count = phase == 2 ? 4 : 2; break;
                case BossKind.ReaperLord: d = Add("imp_shadow_spawn", ec.def.minion); count = phase == 3 ? 3 : 4; break;
                default: d = ec.def.minion; count = 3; break;
            }
            // The minion cap of 8 is checked once before the loop, so a full batch can still push
            // the total past 8: 7 live plus 5 new gives 12.
            if (d == null || ec.LiveMinions >= 8) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = ArenaPoint(4f, 9f);
                EnemyTelegraph.Circle(pos, 1.1f, 0.9f, EnemyTelegraph.Shadow);
                // Each add appears when its 0.9 s circle ends, plus 0.1 s per index, so three adds
                // land at 0.9, 1.0 and 1.1 s.
                StartCoroutine(DelayedAdd(d, pos, 0.9f + i * 0.1f));
            }
        }

        /// <summary>
        /// Delayed pool burst for the LavaLord phase change; skipped when the boss died during the
        /// wait.
        /// </summary>
        IEnumerator PoolsLater()
        {
            yield return new WaitForSeconds(1.0f);
            if (ec == null || ec.IsDead) yield break;
            SpawnLavaPools(2);
        }

        /// <summary>
        /// Spawns one add after its telegraph delay, unless the boss died in the meantime.
        /// </summary>
        IEnumerator DelayedAdd(EnemyDefinition d, Vector3 pos, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ec == null || ec.IsDead) yield break;
            EnemyController sp = ec.SpawnAdd(d, pos, true);
            // The add is aggroed right away, with false passed as Aggro's argument.
            if (sp != null) sp.Aggro(false);
        }

        // Damage multiplier of the heavy boss slams.
        float SlamDamage => 2.8f;

        #endregion

        #region Moves

        /// <summary>
        /// Frontal cone attack shared by several kinds. It aims once at the start, waits the
        /// windup, then damages the player if inside the cone. With nested set, it leaves EndAction
        /// to the caller.
        /// </summary>
        IEnumerator Cleave(PlayerController p, float halfAngle, float radius, float windup, float mult, Color c, bool nested = false)
        {
            // Remembers the current action id; if another action replaces this one during the
            // windup, the id changes and the strike is dropped.
            int id = ec.ActionId;
            Vector3 dir = ec.PlayerDir();
            ec.FaceInstant(transform.position + dir);
            // Radius scales halfway toward the boss scale: 4.6 at S = 1, 6.9 at S = 2.
            float r = radius * Mathf.Lerp(1f, S, 0.5f);
            EnemyTelegraph tg = EnemyTelegraph.Cone(transform.position, dir, r, halfAngle, windup, c);
            ec.TrackTelegraph(tg);
            // Playback speed is the AnimSet strike value for index 1 divided by the windup,
            // clamped to [0.4, 1.4]. A value of 1.2 with a 0.8 s windup gives 1.5, clamped to 1.4;
            // without an AnimSet the speed is 0.8.
            ec.SetAttackSpeed(Mathf.Clamp(ec.AnimSet != null ? ec.AnimSet.Strike(1) / windup : 0.8f, 0.4f, 1.4f)); ec.Trigger(EnemyController.Attack2Hash);
            EnemyDirector.Sound("telegraph", transform.position, 0.5f, 0.2f);
            yield return new WaitForSeconds(windup);
            // Bails out without ending the action when it was replaced or the boss died, since the
            // new owner or death handling takes over.
            if (id != ec.ActionId || ec.IsDead) yield break;
            ec.Commit(); ec.TrackTelegraph(null);
            EnemyDirector.Sound("swing_heavy", transform.position, 0.9f, 0.1f);
            VfxFactory.CrescentSlash(transform.position + Vector3.up * 1.2f * S, dir, c, r, 1);
            if (p != null && !p.IsDead && EnemyTelegraph.InCone(transform.position, dir, r, halfAngle, p.transform.position, 0.1f))
                ec.DamagePlayer(mult, Element.Physical, 2f, true, 0.8f, 0f);
            yield return new WaitForSeconds(0.55f);
            // Only a non-nested cleave that still owns the action ends it.
            if (!nested && id == ec.ActionId) ec.EndAction();
        }

        // count adds spawned at arena spots near the player after a channel.
        IEnumerator Summon(EnemyDefinition d, int count, float channel)
        {
            // Without a definition to spawn, the action is released at once so the boss is not
            // stuck busy.
            if (d == null) { ec.EndAction(); yield break; }
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.RoarHash);
            ec.BeginCast(channel, "Çağırıyor");
            EnemyDirector.Sound("boss_roar", transform.position, 0.7f, 0.5f);
            // Spots are chosen and telegraphed at cast start for the whole channel, so the circles
            // show exactly where the adds will appear.
            Vector3[] spots = new Vector3[count];
            for (int i = 0; i < count; i++) { spots[i] = ArenaPoint(3.5f, 8f); EnemyTelegraph.Circle(spots[i], 1.1f, channel, EnemyTelegraph.Shadow); }
            yield return new WaitForSeconds(channel);
            // Adds spawn only after the full channel; ArenaPoint may return the arena home for
            // several spots, in which case they share a position.
            ec.Commit();
            for (int i = 0; i < count; i++)
            {
                EnemyController sp = ec.SpawnAdd(d, spots[i], true);
                if (sp != null) sp.Aggro(false);
            }
            yield return new WaitForSeconds(0.5f);
            ec.EndAction();
        }

        // ── Ground slam: wide circle that hits his feet; optional lava hazard + rings.
        IEnumerator GroundPound(PlayerController p, bool lava)
        {
            // The radius grows 35 % of the way toward the boss scale: 5.5 at S = 1, 7.425 at S =
            // 2.
            float r = 5.5f * Mathf.Lerp(1f, S, 0.35f);
            Color col = lava ? EnemyTelegraph.Fire : EnemyTelegraph.Heavy;
            ec.TrackTelegraph(EnemyTelegraph.Circle(transform.position, r, 1.2f, col));
            ec.SetAttackSpeed(Mathf.Clamp(ec.AnimSet != null ? ec.AnimSet.Strike(2) / 1.2f : 0.8f, 0.4f, 1.2f)); ec.Trigger(EnemyController.Attack3Hash);
            EnemyDirector.Sound("telegraph", transform.position, 0.7f, 0.2f);
            yield return new WaitForSeconds(1.2f);
            ec.Commit(); ec.TrackTelegraph(null);
            // The impact centre is fixed where the boss stands at commit, for the hit, the hazard
            // and the follow-up waves.
            Vector3 c0 = transform.position;
            VfxFactory.Nova(c0 + Vector3.up * 0.1f, lava ? new Color(1f, 0.45f, 0.1f) : new Color(0.75f, 0.65f, 0.5f), r, lava ? "fire" : "nova");
            VfxFactory.Shockwave(c0, lava ? new Color(1f, 0.45f, 0.1f) : new Color(0.85f, 0.75f, 0.6f), r * 0.8f, true);
            EnemyFx.Puff(c0 + Vector3.up * 0.3f, new Color(0.4f, 0.35f, 0.3f, 0.8f), EnemyFx.PuffKind.Smoke, 16, 2f, 5f, 1.2f, 2.5f, 1.2f, r * 0.5f, -0.05f);
            EnemyDirector.Sound("explosion", c0, 1f, 0.1f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.5f);
            if (p != null && ec.PlayerWithin(c0, r)) ec.DamagePlayer(SlamDamage, lava ? Element.Fire : Element.Physical, 3.5f, true, 1f, 0f);
            if (lava) EnemyHazard.Spawn(HazardKind.Lava, c0, 2.6f, 8f, ec.RollDamage(0.30f), ec.Level, gameObject);
            // From phase 1, two rolling shockwaves follow (three from phase 2), each run to
            // completion before the next.
            if (ec.BossPhase >= 1)
            {
                int waves = ec.BossPhase >= 2 ? 3 : 2;
                for (int i = 0; i < waves; i++)
                {
                    // Yielding the nested IEnumerator makes Unity finish the wave before
                    // continuing; each wave starts at half the slam radius and grows to 15 over
                    // 1.5 s.
                    yield return Shockwave(c0, r * 0.5f, 15f, 1.6f, 1.5f, lava ? EnemyTelegraph.Fire : EnemyTelegraph.Danger, 1.1f);
                    yield return new WaitForSeconds(0.25f);
                }
            }
            else yield return new WaitForSeconds(0.7f);
            ec.EndAction();
        }

        // ── Expanding shockwave you can step over. ────────────────────────────────
        IEnumerator Shockwave(Vector3 center, float from, float to, float band, float duration, Color c, float mult)
        {
            // A ring whose radius grows linearly from "from" to "to" over duration; the player is
            // hit at most once, when within half a band of the current radius.
            EnemyTelegraph tg = EnemyTelegraph.Wave(center, from, to, band, duration, c);
            bool hit = false; float t = 0f;
            // Runs per frame on Time.deltaTime, so the ring's edge is sampled once per frame.
            while (t < duration)
            {
                if (ec == null || ec.IsDead) { if (tg != null) tg.Cancel(); yield break; }
                t += Time.deltaTime;
                // Example with from 2.75, to 15, duration 1.5: at t = 0.75 the radius is 8.875,
                // and a player 9.5 away is 0.625 off, inside the 0.8 half-band of a 1.6 band, so
                // they are hit.
                float r = Mathf.Lerp(from, to, t / duration);
                PlayerController p = PlayerController.Instance;
                // Damage uses the fixed multiplier given by the caller, so each wave of a barrage
                // can hit once.
                if (!hit && p != null && !p.IsDead && Mathf.Abs(EnemyGround.Flat(center, p.transform.position) - r) < band * 0.5f)
                { hit = true; ec.DamagePlayer(mult, Element.Physical, 2.5f, true, 0.7f, 0f); }
                yield return null;
            }
            // The telegraph is cancelled whether the wave runs out or the boss dies.
            if (tg != null) tg.Cancel();
        }

        // ── Boulders/meteors around the player, the first one leading them ────────
        IEnumerator FallingRocks(PlayerController p, int count, Color col, bool meteors)
        {
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.RoarHash);
            EnemyDirector.Sound(meteors ? "fire" : "boss_roar", transform.position, 0.8f, 0.3f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.25f);
            float r = 2.3f;
            Vector3[] spots = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Rock 0 lands where the player will be in 0.8 s at current velocity; the rest
                // scatter 2.5 to 7.5 units around them.
                spots[i] = i == 0
                    ? PlayerPos + EnemyDirector.PlayerVelocity * 0.8f
                    : PlayerPos + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(2.5f, 7.5f);
                spots[i] = EnemyGround.Snap(spots[i]);
                EnemyTelegraph.Circle(spots[i], r, 1.4f + i * 0.18f, meteors ? EnemyTelegraph.Fire : EnemyTelegraph.Danger);
                VfxFactory.MeteorFall(spots[i], col, 1.4f + i * 0.18f);
            }
            // After 0.6 s the cast commits and the action is released, while this loop keeps
            // waiting for each impact time.
            yield return new WaitForSeconds(0.6f);
            ec.Commit(); ec.EndAction();
            // Backdates to cast start so each impact lines up with its telegraph: rock i lands 1.4
            // + 0.18 × i s after the cast began, the sixth at 2.3 s.
            float t0 = Time.time - 0.6f;
            bool hit = false;
            // The player takes damage from at most one rock per cast.
            for (int i = 0; i < count; i++)
            {
                float at = t0 + 1.4f + i * 0.18f;
                while (Time.time < at) yield return null;
                if (ec == null || ec.IsDead) yield break;
                VfxFactory.Explosion(spots[i] + Vector3.up * 0.3f, col, r, meteors ? "fire" : "nova");
                EnemyDirector.Sound("explosion", spots[i], 0.7f, 0.08f);
                // Meteors deal 2.2 fire and rocks 2.4 physical, in the flat distance range
                // PlayerWithin checks.
                if (!hit && ec.PlayerWithin(spots[i], r)) { hit = true; ec.DamagePlayer(meteors ? 2.2f : 2.4f, meteors ? Element.Fire : Element.Physical, 1.5f, true, 0.7f, 0f); }
                // Every meteor leaves a small fire hazard at 0.8 of the blast radius, whether it
                // hit or not.
                if (meteors) EnemyHazard.Spawn(HazardKind.Fire, spots[i], r * 0.8f, 4f, ec.RollDamage(0.2f), ec.Level, gameObject);
            }
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.3f);
        }

        // ── Warchief 3-stroke axe combo (last hit hardest) ────────────────────────
        IEnumerator AxeCombo(PlayerController p)
        {
            // Three strokes alternating two attack triggers, the last with the longest windup.
            int[] triggers = { EnemyController.AttackHash, EnemyController.Attack2Hash, EnemyController.AttackHash };
            float[] windups = { 0.65f, 0.6f, 0.75f };
            for (int i = 0; i < 3; i++)
            {
                // The combo stops early when the player is gone or dead; the final 0.6 s recovery
                // still runs.
                if (p == null || p.IsDead) break;
                Vector3 dir = ec.PlayerDir();
                ec.FaceInstant(transform.position + dir);
                // Each stroke re-aims at the player and uses a 50-degree cone with a radius
                // blended halfway toward the boss scale.
                float r = 3.6f * Mathf.Lerp(1f, S, 0.5f);
                ec.TrackTelegraph(EnemyTelegraph.Cone(transform.position, dir, r, 50f, windups[i], EnemyTelegraph.Heavy));
                ec.SetAttackSpeed(Mathf.Clamp(ec.AnimSet != null ? ec.AnimSet.Strike(i == 1 ? 1 : 0) / windups[i] : 1f, 0.5f, 1.6f)); ec.Trigger(triggers[i]);
                yield return new WaitForSeconds(windups[i]);
                ec.Commit(); ec.TrackTelegraph(null);
                EnemyDirector.Sound("swing_heavy", transform.position, 0.9f, 0.05f);
                if (EnemyTelegraph.InCone(transform.position, dir, r, 50f, p.transform.position, 0.1f))
                    ec.DamagePlayer(i == 2 ? 1.7f : 1.4f, Element.Physical, 1.5f, i == 2, 0.6f, 0f);
                // Each stroke steps the boss 0.7 units forward along its aim, only when the agent
                // is active and on the nav mesh.
                if (agent != null && agent.enabled && agent.isOnNavMesh) agent.Move(dir * 0.7f);
                yield return new WaitForSeconds(0.2f);
            }
            yield return new WaitForSeconds(0.6f);
            ec.EndAction();
        }

        // ── Warchief leap: telegraphed target, arc, slam ──────────────────────────
        IEnumerator LeapSlam(PlayerController p)
        {
            // Aims where the player will be in 0.6 s, snapped to the nav mesh within 3 units when
            // possible.
            Vector3 target = PlayerPos + EnemyDirector.PlayerVelocity * 0.6f;
            if (NavMesh.SamplePosition(target, out NavMeshHit hit, 3f, NavMesh.AllAreas)) target = hit.position;
            float r = 3.8f * Mathf.Lerp(1f, S, 0.3f);
            ec.FaceInstant(target);
            ec.TrackTelegraph(EnemyTelegraph.Circle(target, r, 1.15f, EnemyTelegraph.Heavy));
            ec.SetAttackSpeed(1f); ec.Trigger(EnemyController.SpecialHash);
            EnemyDirector.Sound("telegraph", target, 0.7f, 0.2f);
            yield return new WaitForSeconds(0.35f);
            Vector3 start = transform.position;
            // The telegraph lasts 1.15 s: 0.35 s crouch plus 0.8 s flight, so the landing lines up
            // with the circle closing.
            const float flight = 1.15f - 0.35f;
            float t = 0f;
            // Position sync is turned off so moving the transform by hand during the arc is not
            // overridden by the agent; PhaseRoutine and OnInterrupted restore it when the leap is
            // cut short.
            if (agent != null) agent.updatePosition = false;
            while (t < flight)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / flight);
                Vector3 pos = Vector3.Lerp(start, target, k);
                // Height follows a half sine: zero at take-off and landing and 3.2 units at
                // mid-flight (k = 0.5).
                pos.y += Mathf.Sin(k * Mathf.PI) * 3.2f;
                transform.position = pos;
                yield return null;
            }
            // Sync goes back on before Warp so the agent lands on the target point too.
            if (agent != null) agent.updatePosition = true;
            // The slam resolves at the target, not at the boss's last frame position.
            ec.Warp(target);
            ec.Commit(); ec.TrackTelegraph(null);
            VfxFactory.Nova(target + Vector3.up * 0.1f, new Color(0.85f, 0.60f, 0.35f), r, "nova");
            VfxFactory.Shockwave(target, new Color(0.9f, 0.7f, 0.35f), r * 0.75f, true);
            EnemyFx.Puff(target + Vector3.up * 0.2f, new Color(0.45f, 0.38f, 0.3f, 0.85f), EnemyFx.PuffKind.Smoke, 16, 2f, 5f, 1.2f, 2.4f, 1.2f, r * 0.5f, -0.05f);
            EnemyDirector.Sound("hit_heavy", target, 1f, 0.1f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.55f);
            if (ec.PlayerWithin(target, r)) ec.DamagePlayer(SlamDamage, Element.Physical, 4f, true, 1f, 0f);
            yield return new WaitForSeconds(0.9f);
            ec.EndAction();
        }

        // ── Warchief whirlwind: long spin that follows and chews ──────────────────
        IEnumerator Whirlwind(PlayerController p)
        {
            float r = 3.1f * Mathf.Lerp(1f, S, 0.35f);
            ec.TrackTelegraph(EnemyTelegraph.Circle(transform.position, r, 0.8f, EnemyTelegraph.Heavy, transform));
            ec.SetFlashColor(new Color(1f, 0.3f, 0.15f), 0.8f);
            EnemyDirector.Sound("telegraph", transform.position, 0.7f, 0.2f);
            yield return new WaitForSeconds(0.8f);
            ec.Commit(); ec.TrackTelegraph(null);
            // The spin lasts 3.2 s; the zeroed timers make the first animation and damage tick
            // fire on the first frame.
            float dur = 3.2f, t = 0f, nextTick = 0f, nextAnim = 0f;
            // This circle is given the boss transform as its last argument, as is the windup
            // circle above.
            EnemyTelegraph follow = EnemyTelegraph.Circle(transform.position, r, dur, new Color(1f, 0.2f, 0.1f, 0.5f), transform);
            ec.TrackTelegraph(follow);
            while (t < dur)
            {
                t += Time.deltaTime;
                // The spin animation restarts every 2.2 s, so twice in a 3.2 s spin.
                if (t >= nextAnim) { nextAnim = t + 2.2f; ec.SetAttackSpeed(1.1f); ec.Trigger(EnemyController.Attack3Hash); EnemyDirector.Sound("swing_heavy", transform.position, 0.7f, 0.05f); }
                ec.MoveAgentTo(PlayerPos, 0.55f);
                // Damage ticks every 0.45 s while the player is within the radius, about 8 ticks
                // (up to 5.6 total multiplier) if they stay inside.
                if (t >= nextTick)
                {
                    nextTick = t + 0.45f;
                    if (ec.PlayerWithin(transform.position, r)) ec.DamagePlayer(0.7f, Element.Physical, 1f, false, 0.3f, 0f);
                }
                yield return null;
            }
            // Cancels the follow circle early in case it outlasts the loop, then stops the chase.
            if (follow != null) follow.Cancel();
            ec.TrackTelegraph(null);
            ec.StopAgent();
            yield return new WaitForSeconds(0.8f);
            ec.EndAction();
        }

        // ── Shadow King: shadow orb volley (P2 turns it into a full ring) ─────────
        IEnumerator OrbVolley(PlayerController p)
        {
            ec.Trigger(EnemyController.CastHash);
            ec.BeginCast(0.7f, "Gölge Küreleri");
            ec.SetFlashColor(new Color(0.6f, 0.3f, 1f), 0.7f);
            EnemyDirector.Sound("arcane", transform.position, 0.7f, 0.2f);
            float t = 0f;
            // Keeps turning toward the player during the 0.7 s cast so the volley aims at their
            // current spot.
            while (t < 0.7f) { t += Time.deltaTime; ec.FaceTowards(PlayerPos, 300f); yield return null; }
            ec.Commit();
            bool enrage = ec.BossPhase >= 2;
            // Phase 2 and later fire a 12-shot ring; earlier phases fire a 7-shot fan.
            int shots = enrage ? 12 : 7;
            Vector3 dir = ec.PlayerDir();
            Vector3 origin = ec.CastOrigin;
            for (int i = 0; i < shots; i++)
            {
                // Ring shots are 360 / 12 = 30 degrees apart; fan shots span -45 to 45 in
                // 15-degree steps around the aim direction.
                float a = enrage ? (i * 360f / shots) : Mathf.Lerp(-45f, 45f, (float)i / (shots - 1));
                Vector3 d = Quaternion.Euler(0f, a, 0f) * dir;
                EnemyProjectile.Fire(origin, d, 7.5f, ec.RollDamage(0.9f), ec.Level, Element.Lightning,
                    new Color(0.65f, 0.35f, 1f), 0f, HazardKind.None, gameObject, 1.3f, enrage ? 0f : 18f, 3.5f);
            }
            EnemyDirector.Sound("lightning", transform.position, 0.6f, 0.1f);
            yield return new WaitForSeconds(0.6f);
            ec.EndAction();
        }

        // ── Shadow King: blink behind the player → shadow cleave ──────────────────
        IEnumerator ShadowStep(PlayerController p)
        {
            // The blink target is 2.6 units behind the player's facing, or behind world forward
            // when no player is given.
            Vector3 behind = PlayerPos - (p != null ? p.transform.forward : Vector3.forward) * 2.6f;
            // Without a nav mesh point within 2.5 units the move is dropped and the action
            // released.
            if (!NavMesh.SamplePosition(behind, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) { ec.EndAction(); yield break; }
            VfxFactory.BlinkDeparture(transform.position + Vector3.up * 1.2f);
            EnemyFx.Puff(transform.position + Vector3.up, new Color(0.45f, 0.25f, 0.8f), EnemyFx.PuffKind.Glow, 18, 1f, 3f, 0.2f, 0.5f, 0.8f, 0.8f, -0.3f);
            // Hidden and invulnerable under key 16 for the 0.8 s telegraph; the same key clears it
            // on arrival.
            ec.SetModelVisible(false); ec.SetInvuln(16, true);
            ec.TrackTelegraph(EnemyTelegraph.Circle(hit.position, 2.6f, 0.8f, EnemyTelegraph.Shadow));
            EnemyDirector.Sound("arcane", hit.position, 0.7f, 0.2f);
            yield return new WaitForSeconds(0.8f);
            ec.TrackTelegraph(null);
            ec.Warp(hit.position);
            ec.SetModelVisible(true); ec.SetInvuln(16, false);
            VfxFactory.BlinkArrival(hit.position + Vector3.up * 1.2f);
            if (ec.PlayerWithin(hit.position, 2.6f)) ec.DamagePlayer(1.2f, Element.Lightning, 1.5f, false, 0.5f, 0f);
            // Captured before the nested cleave so this routine only ends the action if no other
            // action took over during it.
            int id = ec.ActionId;
            // Runs the cleave to completion inside this action; nested keeps the cleave from
            // ending the action itself.
            yield return Cleave(p, 50f, 4f, 0.6f, 2.2f, EnemyTelegraph.Shadow, true);
            if (id == ec.ActionId) ec.EndAction();
        }

        // ── Shadow King: three crossing shadow lanes over the player ──────────────
        IEnumerator EchoLanes(PlayerController p)
        {
            ec.Trigger(EnemyController.CastHash);
            ec.BeginCast(1.1f, "Gölge Yankıları");
            EnemyDirector.Sound("arcane", transform.position, 0.8f, 0.2f);
            Vector3 anchor = PlayerPos;
            int n = 3;
            Vector3[] starts = new Vector3[n], dirs = new Vector3[n];
            float len = 18f;
            for (int i = 0; i < n; i++)
            {
                // Each lane gets its own 60-degree sector (0-60, 60-120, 120-180) with a random
                // offset; as every lane is a line through the anchor, three sectors cover every
                // direction.
                Vector3 d = Quaternion.Euler(0f, i * 60f + Random.Range(0f, 60f), 0f) * Vector3.forward;
                // Lanes start half their length before the anchor, so the player's cast-start
                // position sits at each lane's midpoint.
                starts[i] = anchor - d * (len * 0.5f);
                dirs[i] = d;
                // Telegraph times of 1.1, 1.25 and 1.4 s match the resolve loop: the first lane at
                // 1.1 s, then one every 0.15 s.
                EnemyTelegraph.Lane(starts[i], d, len, 2.2f, 1.1f + i * 0.15f, EnemyTelegraph.Shadow);
            }
            yield return new WaitForSeconds(1.1f);
            ec.Commit();
            bool hit = false;
            for (int i = 0; i < n; i++)
            {
                // Six puffs at 0, 3.6, 7.2 … 18 units along each 18-unit lane.
                for (int s = 0; s < 6; s++)
                    EnemyFx.Puff(starts[i] + dirs[i] * (s * len / 5f) + Vector3.up, new Color(0.55f, 0.3f, 1f), EnemyFx.PuffKind.Glow, 5, 1f, 3f, 0.3f, 0.7f, 0.5f, 0.6f, 0f, false);
                PlayerController pl = PlayerController.Instance;
                // Checked against where the player is when each lane fires, and at most one lane
                // can damage them.
                if (!hit && pl != null && EnemyTelegraph.InLane(starts[i], dirs[i], len, 2.2f, pl.transform.position))
                { hit = true; ec.DamagePlayer(1.9f, Element.Lightning, 2f, true, 0.6f, 0f); }
                EnemyDirector.Sound("lightning", starts[i] + dirs[i] * len * 0.5f, 0.6f, 0.05f);
                yield return new WaitForSeconds(0.15f);
            }
            yield return new WaitForSeconds(0.4f);
            ec.EndAction();
        }

        // ── Cave Horror: hurls a boulder where the player is heading ──────────────
        IEnumerator RubbleThrow(PlayerController p)
        {
            ec.Trigger(EnemyController.Attack2Hash);
            float t = 0f;
            while (t < 0.55f) { t += Time.deltaTime; ec.FaceTowards(PlayerPos, 300f); yield return null; }
            ec.Commit();
            // Aims at where the player will be 0.7 s from now.
            Vector3 target = PlayerPos + EnemyDirector.PlayerVelocity * 0.7f;
            ec.FireProjectile(ec.CastOrigin, target, 12f, 1.7f, Element.Physical, new Color(0.55f, 0.5f, 0.45f), true, 2.4f, HazardKind.None, 2f);
            EnemyDirector.Sound("swing_heavy", transform.position, 0.8f, 0.1f);
            yield return new WaitForSeconds(0.8f);
            ec.EndAction();
        }

        // ── Sand King: slow-marching sand whirls (P2 adds a third) ────────────────
        IEnumerator Tornadoes(PlayerController p)
        {
            ec.Trigger(EnemyController.CastHash);
            ec.BeginCast(0.8f, "Kum Fırtınası");
            EnemyDirector.Sound("boss_roar", transform.position, 0.6f, 0.3f);
            yield return new WaitForSeconds(0.8f);
            ec.Commit();
            bool enrage = ec.BossPhase >= 2;
            int count = enrage ? 3 : 2;
            for (int i = 0; i < count; i++)
            {
                // Whirls start 3 units from the boss, evenly spaced starting 30 degrees off its
                // facing: at 30 and 210 degrees for two, 30, 150 and 270 for three.
                Vector3 pos = transform.position + Quaternion.Euler(0f, i * (360f / count) + 30f, 0f) * transform.forward * 3f;
                EnemyHazard hz = EnemyHazard.Spawn(HazardKind.Sand, pos, 1.8f, 8f, ec.RollDamage(0.35f), ec.Level, gameObject, 30f);
                // Each later whirl wanders 0.3 faster: 2.2, 2.5, 2.8.
                if (hz != null) hz.Wander(2.2f + i * 0.3f);
            }
            yield return new WaitForSeconds(0.5f);
            ec.EndAction();
        }

        // ── Sand King: dust burrow then a long charge that bursts up ──────────────
        IEnumerator BurrowCharge(PlayerController p)
        {
            ec.Trigger(EnemyController.RoarHash);
            EnemyFx.Puff(transform.position + Vector3.up * 0.2f, new Color(0.8f, 0.65f, 0.4f, 0.85f), EnemyFx.PuffKind.Smoke, 18, 1.5f, 3.5f, 1.2f, 2.4f, 1.2f, 1.2f, -0.05f);
            yield return new WaitForSeconds(0.45f);
            ec.SetModelVisible(false); ec.SetInvuln(16, true);
            Vector3 start = transform.position;
            Vector3 dir = ec.PlayerDir();
            // The charge runs 4 units past the player, clamped to 6..20: a player 10 away gives a
            // 14-unit lane, one 1 away gives 6.
            float len = Mathf.Clamp(ec.DistanceToPlayer + 4f, 6f, 20f);
            float width = 3.2f;
            ec.TrackTelegraph(EnemyTelegraph.Lane(start, dir, len, width, 1.1f, EnemyTelegraph.Danger));
            EnemyDirector.Sound("telegraph", start, 0.7f, 0.2f);
            yield return new WaitForSeconds(1.1f);
            ec.Commit(); ec.TrackTelegraph(null);
            float dur = 0.4f, t = 0f; bool hit = false;
            Vector3 end = start + dir * len;
            // The end is snapped to the nav mesh within 3 units when possible; the lane used for
            // the hit test still uses the unsnapped length.
            if (NavMesh.SamplePosition(end, out NavMeshHit hit2, 3f, NavMesh.AllAreas)) end = hit2.position;
            while (t < dur)
            {
                t += Time.deltaTime;
                // Vector3.Lerp clamps t, so a last frame past 0.4 s still stops at the end point.
                Vector3 pos = Vector3.Lerp(start, end, t / dur);
                ec.Warp(pos);
                EnemyFx.Puff(pos + Vector3.up * 0.2f, new Color(0.8f, 0.65f, 0.4f, 0.7f), EnemyFx.PuffKind.Smoke, 2, 0.5f, 1.5f, 0.8f, 1.4f, 0.8f, 0.6f, -0.05f);
                PlayerController pl = PlayerController.Instance;
                // A hit needs the player inside the telegraphed lane and within 2.4 units of the
                // boss's current position, once per charge.
                if (!hit && pl != null && !pl.IsDead
                    && EnemyTelegraph.InLane(start, dir, len, width, pl.transform.position)
                    && EnemyGround.Flat(pos, pl.transform.position) < 2.4f)
                { hit = true; ec.DamagePlayer(SlamDamage * 0.9f, Element.Physical, 3.5f, true, 1f, 0f); }
                yield return null;
            }
            ec.SetModelVisible(true); ec.SetInvuln(16, false);
            ec.Trigger(ec.HasAnimParam(EnemyController.SpawnHash) ? EnemyController.SpawnHash : EnemyController.RoarHash);
            VfxFactory.Explosion(transform.position + Vector3.up * 0.3f, new Color(0.85f, 0.7f, 0.45f), 3f, "nova");
            EnemyDirector.Sound("explosion", transform.position, 0.8f, 0.1f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.4f);
            // The surfacing burst only damages if the charge itself missed, so a player cannot
            // take both.
            if (!hit && ec.PlayerWithin(transform.position, 3f)) ec.DamagePlayer(1.9f, Element.Physical, 3f, true, 0.8f, 0f);
            yield return new WaitForSeconds(0.9f);
            ec.EndAction();
        }

        // ── Ice Queen: frost nova followed by rings (P2: one more ring) ───────────
        IEnumerator FrostNova(PlayerController p)
        {
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.CastHash);
            ec.BeginCast(1f, "Buz Novası");
            float r = 4.5f;
            ec.TrackTelegraph(EnemyTelegraph.Circle(transform.position, r, 1f, EnemyTelegraph.Control));
            EnemyDirector.Sound("frost", transform.position, 0.8f, 0.2f);
            yield return new WaitForSeconds(1f);
            ec.Commit(); ec.TrackTelegraph(null);
            Vector3 c0 = transform.position;
            VfxFactory.Nova(c0 + Vector3.up * 0.1f, new Color(0.5f, 0.85f, 1f), r, "frost");
            // Inside the 4.5 radius the player takes ice damage and is slowed, with 50 and 2
            // passed to SlowPlayer.
            if (ec.PlayerWithin(c0, r)) { ec.DamagePlayer(1.9f, Element.Ice, 2f, true, 0.6f, 0f); EnemyDirector.SlowPlayer(50f, 2f, "Donuyor"); }
            int rings = ec.BossPhase >= 2 ? 3 : 2;
            // Rings run on this component in parallel, started 0.7 s apart from the nova radius
            // out to 16; each can hit once.
            for (int i = 0; i < rings; i++) { StartCoroutine(Shockwave(c0, r, 16f, 1.6f, 1.6f, EnemyTelegraph.Control, 1.1f)); yield return new WaitForSeconds(0.7f); }
            yield return new WaitForSeconds(0.5f);
            ec.EndAction();
        }

        // ── Ice Queen: icicle lanes fanned toward the player (P2 = 5) ─────────────
        IEnumerator IceLanes(PlayerController p)
        {
            ec.Trigger(EnemyController.CastHash);
            ec.BeginCast(1f, "Buz Mızrakları");
            Vector3 toward = ec.PlayerDir();
            // Three lanes in phases 0 and 1, five from phase 2.
            int n = ec.BossPhase >= 2 ? 5 : 3;
            float len = 15f, width = 1.7f;
            Vector3[] dirs = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Angles spread evenly across -28..28: three lanes at -28, 0, 28; five at
                // 14-degree steps. The n == 1 case avoids a division by zero.
                float ang = n == 1 ? 0f : Mathf.Lerp(-28f, 28f, (float)i / (n - 1));
                dirs[i] = Quaternion.Euler(0f, ang, 0f) * toward;
                EnemyTelegraph.Lane(transform.position, dirs[i], len, width, 1f, EnemyTelegraph.Control);
            }
            EnemyDirector.Sound("frost", transform.position, 0.8f, 0.2f);
            yield return new WaitForSeconds(1f);
            ec.Commit();
            // Lanes resolve from where the boss stands at commit, while the telegraphs were drawn
            // from its cast-start position.
            Vector3 origin = transform.position;
            bool hit = false;
            for (int i = 0; i < n; i++)
            {
                for (int s = 1; s <= 6; s++)
                    EnemyFx.Puff(origin + dirs[i] * (s * len / 6f) + Vector3.up * 0.3f, new Color(0.7f, 0.92f, 1f), EnemyFx.PuffKind.Spark, 6, 2f, 5f, 0.08f, 0.18f, 0.5f, 0.4f, 0.5f);
                PlayerController pl = PlayerController.Instance;
                if (!hit && pl != null && !pl.IsDead && EnemyTelegraph.InLane(origin, dirs[i], len, width, pl.transform.position))
                { hit = true; ec.DamagePlayer(1.9f, Element.Ice, 1.5f, true, 0.6f, 0f); EnemyDirector.SlowPlayer(45f, 2f, "Donuyor"); }
            }
            EnemyDirector.Sound("frost", origin, 1f, 0.1f);
            yield return new WaitForSeconds(0.6f);
            ec.EndAction();
        }

        // ── Ice Queen: blizzard — frost strikes that follow the player ────────────
        IEnumerator Blizzard(PlayerController p)
        {
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.CastHash);
            ec.BeginCast(5f, "Kar Fırtınası");
            VfxFactory.AreaLoop(PlayerPos, 8f, new Color(0.8f, 0.92f, 1f), 5f, "blizzard");
            // Drops a strike every 0.7 s for 5 s, about 8 strikes, each aimed 0.9 s ahead of the
            // player's motion.
            float t = 0f, next = 0f;
            while (t < 5f)
            {
                t += Time.deltaTime;
                if (t >= next)
                {
                    next = t + 0.7f;
                    // The blizzard visual stays where the player stood at cast start, while strike
                    // spots follow the player.
                    Vector3 spot = PlayerPos + EnemyDirector.PlayerVelocity * 0.9f;
                    EnemyTelegraph.Circle(spot, 2.2f, 1f, EnemyTelegraph.Control);
                    // The strike resolves 1 s later on this component, so strikes queued near the
                    // end land after EndAction.
                    StartCoroutine(DelayedFrostHit(spot, 2.2f, 1f));
                }
                ec.FaceTowards(PlayerPos, 200f);
                yield return null;
            }
            ec.EndAction();
        }

        /// <summary>
        /// Resolves one blizzard strike after its telegraph; skipped if the boss died meanwhile.
        /// </summary>
        IEnumerator DelayedFrostHit(Vector3 spot, float r, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ec == null || ec.IsDead) yield break;
            VfxFactory.Nova(spot + Vector3.up * 0.1f, new Color(0.6f, 0.9f, 1f), r, "frost");
            if (ec.PlayerWithin(spot, r)) { ec.DamagePlayer(1.0f, Element.Ice, 0.5f, false, 0.3f, 0f); EnemyDirector.SlowPlayer(40f, 1.5f, "Donuyor"); }
        }

        // ── Lava Lord: erupts lava gouts at spots around the arena ────────────────
        IEnumerator LavaPools(int n) { ec.Trigger(EnemyController.RoarHash); EnemyDirector.Sound("boss_roar", transform.position, 0.8f, 0.3f); yield return new WaitForSeconds(0.6f); ec.Commit(); SpawnLavaPools(n); yield return new WaitForSeconds(0.6f); ec.EndAction(); }

        /// <summary>
        /// Picks arena spots 5 to 11 units from the player and schedules a lava pool at each once
        /// its 1.2 s circle ends.
        /// </summary>
        void SpawnLavaPools(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // ArenaPoint keeps the pool inside the arena and on the nav mesh, falling back to
                // the arena home.
                Vector3 pos = ArenaPoint(5f, 11f);
                EnemyTelegraph.Circle(pos, 3f, 1.2f, EnemyTelegraph.Fire);
                StartCoroutine(DelayedPool(pos));
            }
        }

        IEnumerator DelayedPool(Vector3 pos)
        {
            // The 1.2 s wait matches the telegraph circle's duration.
            yield return new WaitForSeconds(1.2f);
            if (ec == null || ec.IsDead) yield break;
            EnemyHazard.Spawn(HazardKind.Lava, pos, 3f, 25f, ec.RollDamage(0.30f), ec.Level, gameObject);
        }


        // ── Swamp Witch: flies 3 green bolts toward the player (phase 2 = 5) ──────
        IEnumerator HexVolley(PlayerController p)
        {
            ec.Trigger(EnemyController.CastHash);
            ec.BeginCast(0.6f, "Lanet Okları");
            float t = 0f;
            while (t < 0.6f) { t += Time.deltaTime; ec.FaceTowards(PlayerPos, 300f); yield return null; }
            ec.Commit();
            // Three bolts, five from phase 2.
            int shots = ec.BossPhase >= 2 ? 5 : 3;
            Vector3 dir = ec.PlayerDir();
            Vector3 origin = ec.CastOrigin;
            for (int i = 0; i < shots; i++)
            {
                // Fanned across ±16 degrees: three bolts at -16, 0, 16; five at 8-degree steps.
                float a = Mathf.Lerp(-16f, 16f, shots == 1 ? 0.5f : (float)i / (shots - 1));
                Vector3 d = Quaternion.Euler(0f, a, 0f) * dir;
                EnemyProjectile.Fire(origin, d, 10f, ec.RollDamage(1f), ec.Level, Element.Poison,
                    new Color(0.5f, 1f, 0.35f), 0f, HazardKind.None, gameObject, 1.2f, 25f, 3.0f);
            }
            EnemyDirector.Sound("poison", transform.position, 0.8f, 0.1f);
            yield return new WaitForSeconds(0.6f);
            ec.EndAction();
        }

        // ── Swamp Witch: 3 lingering poison clouds near the player ────────────────
        IEnumerator PoisonClouds(PlayerController p)
        {
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.CastHash);
            ec.BeginCast(0.6f, "Zehir Bulutu");
            float r = 2.6f;
            Vector3[] spots = new Vector3[3];
            // Cloud 0 is placed 0.7 s ahead of the player's motion; the other two land 3 to 5.5
            // units away in random directions.
            spots[0] = PlayerPos + EnemyDirector.PlayerVelocity * 0.7f;
            // These spots do not go through ArenaPoint, so they are neither kept inside the arena
            // nor snapped to the ground.
            for (int i = 1; i < 3; i++) spots[i] = PlayerPos + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(3f, 5.5f);
            for (int i = 0; i < 3; i++) EnemyTelegraph.Circle(spots[i], r, 1f, EnemyTelegraph.Poison);
            EnemyDirector.Sound("poison", transform.position, 0.7f, 0.2f);
            yield return new WaitForSeconds(1f);
            ec.Commit();
            for (int i = 0; i < 3; i++)
            {
                if (ec.PlayerWithin(spots[i], r)) ec.DamagePlayer(0.9f, Element.Poison, 0f, false, 0.3f, 0f);
                // Each cloud deals an instant hit only if the player stands in it, then leaves a
                // lingering poison hazard of the same radius.
                EnemyHazard.Spawn(HazardKind.Poison, spots[i], r, 6f, ec.RollDamage(0.3f), ec.Level, gameObject, 20f);
            }
            yield return new WaitForSeconds(0.4f);
            ec.EndAction();
        }

        // ── Swamp Witch: a swarm of bog minions around the arena ──────────────────
        IEnumerator SwampSummon()
        {
            // Definitions are looked up when the routine starts running; both fall back to the
            // boss minion.
            EnemyDefinition slime = Add("slime", ec.def.minion);
            EnemyDefinition bat = Add("bat", ec.def.minion);
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.CastHash);
            ec.BeginCast(1.2f, "Bataklığı Çağırıyor");
            Vector3[] spots = new Vector3[5];
            for (int i = 0; i < 5; i++) { spots[i] = ArenaPoint(3.5f, 8f); EnemyTelegraph.Circle(spots[i], 1.1f, 1.2f, EnemyTelegraph.Poison); }
            EnemyDirector.Sound("boss_roar", transform.position, 0.6f, 0.3f);
            yield return new WaitForSeconds(1.2f);
            ec.Commit();
            for (int i = 0; i < 5; i++)
            {
                // The first two spots get slimes and the remaining three bats.
                EnemyDefinition d = i < 2 ? slime : bat;
                // The third argument is true only for the slimes.
                EnemyController sp = ec.SpawnAdd(d, spots[i], i < 2);
                if (sp != null) sp.Aggro(false);
            }
            yield return new WaitForSeconds(0.4f);
            ec.EndAction();
        }

        // ── Swamp Witch: blink to a far arena spot, low poison where she left ─────
        IEnumerator WitchBlink(PlayerController p)
        {
            // The destination is 8 to 12 units from the player inside the arena, or the arena home
            // if no spot is found.
            Vector3 dest = ArenaPoint(8f, 12f);
            ec.TrackTelegraph(EnemyTelegraph.Circle(dest, 1.2f, 0.4f, EnemyTelegraph.Poison));
            ec.SetFlashColor(new Color(0.5f, 1f, 0.4f), 0.4f);
            yield return new WaitForSeconds(0.4f);
            ec.Commit();
            ec.TrackTelegraph(null);
            VfxFactory.BlinkDeparture(transform.position + Vector3.up);
            // The poison patch is left at the spot she departs from, before the warp.
            EnemyHazard.Spawn(HazardKind.Poison, transform.position, 2.4f, 5f, ec.RollDamage(0.25f), ec.Level, gameObject, 20f);
            ec.Warp(dest);
            VfxFactory.BlinkArrival(dest + Vector3.up);
            EnemyDirector.Sound("arcane", dest, 0.6f, 0.2f);
            ec.FaceInstant(PlayerPos);
            yield return new WaitForSeconds(0.3f);
            ec.EndAction();
        }

        // ── Reaper Lord: a big 75-degree crescent scythe sweep ────────────────────
        IEnumerator ReapCleave(PlayerController p)
        {
            int id = ec.ActionId;
            Vector3 dir = ec.PlayerDir();
            ec.FaceInstant(transform.position + dir);
            // Radius 5.2 blended 40 % toward the boss scale: 6.24 at S = 1.5.
            float r = 5.2f * Mathf.Lerp(1f, S, 0.4f);
            Color col = new Color(0.7f, 0.15f, 0.95f);
            EnemyTelegraph tg = EnemyTelegraph.Cone(transform.position, dir, r, 75f, 0.75f, col);
            ec.TrackTelegraph(tg);
            ec.SetAttackSpeed(Mathf.Clamp(ec.AnimSet != null ? ec.AnimSet.Strike(1) / 0.75f : 0.8f, 0.4f, 1.4f)); ec.Trigger(EnemyController.Attack2Hash);
            EnemyDirector.Sound("telegraph", transform.position, 0.6f, 0.2f);
            yield return new WaitForSeconds(0.75f);
            // Same hand-over check as Cleave: a replaced or dead boss skips the strike and does
            // not end the action.
            if (id != ec.ActionId || ec.IsDead) yield break;
            ec.Commit(); ec.TrackTelegraph(null);
            EnemyDirector.Sound("swing_heavy", transform.position, 1f, 0.1f);
            VfxFactory.CrescentSlash(transform.position + Vector3.up * 1.2f * S, dir, col, r, 1);
            if (p != null && !p.IsDead && EnemyTelegraph.InCone(transform.position, dir, r, 75f, p.transform.position, 0.1f))
                ec.DamagePlayer(SlamDamage * 0.9f, Element.Lightning, 2.5f, true, 0.8f, 0f);
            yield return new WaitForSeconds(0.5f);
            if (id == ec.ActionId) ec.EndAction();
        }

        // ── Reaper Lord: telegraphed dash through the player along a lane ─────────
        IEnumerator ScytheDash(PlayerController p)
        {
            Vector3 start = transform.position;
            Vector3 dir = ec.PlayerDir();
            // The dash overshoots the player by 5 units, clamped to 6..22.
            float len = Mathf.Clamp(ec.DistanceToPlayer + 5f, 6f, 22f);
            float width = 2.8f;
            Color col = new Color(0.75f, 0.2f, 1f);
            ec.FaceInstant(start + dir);
            ec.TrackTelegraph(EnemyTelegraph.Lane(start, dir, len, width, 0.95f, col));
            ec.SetFlashColor(col, 0.95f);
            EnemyDirector.Sound("telegraph", start, 0.7f, 0.2f);
            yield return new WaitForSeconds(0.95f);
            ec.Commit(); ec.TrackTelegraph(null);
            float dur = 0.35f, t = 0f; bool hit = false;
            Vector3 end = start + dir * len;
            // The end point is snapped to the nav mesh within 3 units when possible; the hit lane
            // keeps the original length.
            if (NavMesh.SamplePosition(end, out NavMeshHit nh, 3f, NavMesh.AllAreas)) end = nh.position;
            VfxFactory.BlinkDeparture(start + Vector3.up);
            EnemyDirector.Sound("arcane", start, 0.8f, 0.1f);
            while (t < dur)
            {
                t += Time.deltaTime;
                Vector3 pos = Vector3.Lerp(start, end, t / dur);
                ec.Warp(pos);
                EnemyFx.Puff(pos + Vector3.up * 0.4f, col, EnemyFx.PuffKind.Glow, 3, 0.6f, 1.8f, 0.3f, 0.8f, 0.6f, 0.5f, 0f, false);
                PlayerController pl = PlayerController.Instance;
                // A hit needs the player inside the lane and within 2.2 units of the boss's
                // current dash position, once per dash.
                if (!hit && pl != null && !pl.IsDead && EnemyTelegraph.InLane(start, dir, len, width, pl.transform.position)
                    && EnemyGround.Flat(pos, pl.transform.position) < 2.2f)
                { hit = true; ec.DamagePlayer(1.8f, Element.Lightning, 3f, true, 0.8f, 0f); }
                yield return null;
            }
            VfxFactory.BlinkArrival(end + Vector3.up);
            EnemyDirector.Sound("hit_heavy", end, 0.8f, 0.1f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.35f);
            yield return new WaitForSeconds(0.4f);
            ec.EndAction();
        }

        // ── Reaper Lord: soul bursts, staggered, near the player ──────────────────
        IEnumerator SoulHarvest(PlayerController p)
        {
            ec.Trigger(ec.HasAnimParam(EnemyController.CastRaiseHash) ? EnemyController.CastRaiseHash : EnemyController.CastHash);
            ec.BeginCast(1f, "Ruh Hasadı");
            Color col = new Color(0.6f, 0.15f, 0.9f);
            ec.SetFlashColor(col, 1f);
            EnemyDirector.Sound("arcane", transform.position, 0.8f, 0.2f);
            // Four bursts, five from phase 2.
            int count = ec.BossPhase >= 2 ? 5 : 4;
            Vector3[] spots = new Vector3[count];
            float r = 2.4f;
            for (int i = 0; i < count; i++)
            {
                // Burst 0 is aimed 0.7 s ahead of the player's motion; the rest use arena spots 3
                // to 10 units from the player.
                spots[i] = i == 0
                    ? PlayerPos + EnemyDirector.PlayerVelocity * 0.7f
                    : ArenaPoint(3f, 10f);
                spots[i] = EnemyGround.Snap(spots[i]);
                EnemyTelegraph.Circle(spots[i], r, 1.2f + i * 0.15f, col);
            }
            yield return new WaitForSeconds(1f);
            // The boss is released after the 1 s cast while this loop keeps waiting for each burst
            // time.
            ec.Commit(); ec.EndAction();
            // Backdated to cast start, so burst i lands 1.2 + 0.15 × i s after the cast began,
            // matching its circle.
            float t0 = Time.time - 1f;
            bool hit = false;
            for (int i = 0; i < count; i++)
            {
                // The wait is on Time.time, so the bursts land in order even if frames are uneven.
                float at = t0 + 1.2f + i * 0.15f;
                while (Time.time < at) yield return null;
                if (ec == null || ec.IsDead) yield break;
                VfxFactory.Nova(spots[i] + Vector3.up * 0.15f, col, r, "nova");
                EnemyFx.Puff(spots[i] + Vector3.up * 0.3f, col, EnemyFx.PuffKind.Glow, 10, 1.2f, 3f, 0.4f, 0.9f, 0.6f, r * 0.4f, 0f, false);
                EnemyDirector.Sound("explosion", spots[i], 0.7f, 0.08f);
                PlayerController pl = PlayerController.Instance;
                // Uses a flat distance test rather than PlayerWithin, and at most one burst can
                // damage the player.
                if (!hit && pl != null && !pl.IsDead && EnemyGround.Flat(spots[i], pl.transform.position) < r)
                { hit = true; ec.DamagePlayer(2.2f, Element.Lightning, 2f, true, 0.7f, 0f); }
            }
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.3f);
        }

        // ── Reaper Lord: shadow shockwaves rolling out from the boss ──────────────
        IEnumerator ShadowWaveBarrage(PlayerController p)
        {
            ec.Trigger(EnemyController.RoarHash);
            ec.BeginCast(0.8f, "Gölge Yarığı");
            Color col = new Color(0.7f, 0.2f, 1f);
            EnemyDirector.Sound("boss_roar", transform.position, 0.8f, 0.3f);
            yield return new WaitForSeconds(0.8f);
            ec.Commit();
            // All waves expand from where the boss stood at commit.
            Vector3 center = transform.position;
            int waves = ec.BossPhase >= 2 ? 3 : 2;
            // The dead check between waves ends the barrage early if the boss dies between them.
            for (int i = 0; i < waves; i++)
            {
                if (ec == null || ec.IsDead) yield break;
                // Each wave runs to completion before the 0.2 s gap, and each can hit once for
                // 1.4, so up to three hits in phase 2.
                yield return Shockwave(center, 2f, 18f, 2f, 1.5f, col, 1.4f);
                yield return new WaitForSeconds(0.2f);
            }
            yield return new WaitForSeconds(0.4f);
            ec.EndAction();
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Subtitle for the first intro banner; unknown kinds get the default.
        /// </summary>
        static string Title(BossKind k)
        {
            switch (k)
            {
                case BossKind.GoblinWarchief: return "Yağmacı Ordusunun Reisi";
                case BossKind.ShadowKing: return "Ölü Ormanın Hükümdarı";
                case BossKind.CaveHorror: return "Derinliklerin Dehşeti";
                case BossKind.SandKing: return "Kızıl Kumların Efendisi";
                case BossKind.IceQueen: return "Donmuş Tahtın Kraliçesi";
                case BossKind.LavaLord: return "Kül Dağının Kalbi";
                case BossKind.MarshWitch: return "Kara Bataklığın Cadısı";
                case BossKind.ReaperLord: return "Kadim Ruh Biçici";
                default: return "Bölge Efendisi";
            }
        }

        /// <summary>
        /// Banner text for a phase change: phases 2 and 3 use shared texts for every kind, any
        /// other phase a kind-specific line.
        /// </summary>
        string PhaseText(BossKind k, int phase)
        {
            string name = ec.def.displayName;
            // These two checks come before the per-kind switch, so phase 2 or 3 never reaches the
            // per-kind lines.
            if (phase == 2) return name + " öfkeden deliye döndü! Daha hızlı ve daha sert vuruyor.";
            if (phase == 3) return name + " son gücünü topluyor!";
            switch (k)
            {
                case BossKind.GoblinWarchief: return name + " savaş borusunu çaldı: yağmacılar geliyor!";
                case BossKind.ShadowKing: return name + " ölüleri uyandırıyor!";
                case BossKind.CaveHorror: return "Mağaranın derinliklerinden yaratıklar dökülüyor!";
                case BossKind.SandKing: return name + " kum yağmacılarını çağırdı!";
                case BossKind.IceQueen: return name + " buz kurtlarını çağırdı!";
                case BossKind.LavaLord: return "Zemin eriyor: lav gölleri yükseliyor!";
                case BossKind.MarshWitch: return name + " bataklığın yaratıklarını uyandırdı!";
                case BossKind.ReaperLord: return name + " gölgelerin derinliklerinden ruhları çağırıyor!";
                default: return name + " güçleniyor!";
            }
        }
        #endregion
    }
}
