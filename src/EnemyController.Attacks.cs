/*
 * Runs an enemy's attack actions as coroutines: melee swings, ranged casts or lobs, lane charges,
 * short lunges, flyer swoops and a self-destruct fuse. Each routine has the same shape: a windup
 * that shows a telegraph or cast bar and leans the body back, a Commit when the strike is locked
 * in, the strike with its damage checks and effects, and a recovery loop that ends in EndAction.
 * The routines share per-enemy fields (actionRoutine, actionTelegraph, castStart/castEnd,
 * manualSpeedUntil, swoopDip and the lean), which EndAction clears on normal completion and
 * InterruptAction clears on cancellation. SwingPlan, StrikeTime and ClipLength turn the
 * definition's animation timings into seconds at the adapted playback speed, and MinWindupFor sets
 * the shortest windup for each enemy tier.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using MMO;

namespace MMO
{
    public partial class EnemyController : MonoBehaviour
    {
        /// <summary>Finish the current Action: drop the lean, cast bar, telegraph reference and token, then fall back
        /// to Attack or Chase.</summary>
        public void EndAction()
        {
            // Only the reference is cleared. The caller is normally the running coroutine itself,
            // so it is not stopped here and runs on to its own end.
            actionRoutine = null;
            if (leanTarget != 0f) SetLean(0, 45);
            castStart = castEnd = 0;
            // The reference is dropped without calling Cancel, unlike InterruptAction.
            if (actionTelegraph != null) actionTelegraph = null;
            // ownsToken makes sure the director token is released at most once, whether EndAction
            // or InterruptAction gets here first.
            if (ownsToken) { EnemyDirector.ReleaseToken(this); ownsToken = false; }
            manualSpeedUntil = 0f;
            swoopDip = 0f;
            // The state changes only if it is still Action, so a state set elsewhere during the
            // routine is kept. With AttackReach 2 the enemy goes back to attacking up to 2.3 m
            // from the player and chases beyond that.
            if (state == State.Action) SetState(distToPlayer <= AttackReach + 0.3f ? State.Engage : State.Chase);
        }
        /// <summary>Cancel the in-flight Action and its strike ordnance (stun, root, death). The TELL channel is swept
        /// deliberately — a cancelled action must never fire its strike.</summary>
        void InterruptAction()
        {
            // The counter is bumped before anything is torn down, so any coroutine that compares a
            // saved ActionId sees the mismatch.
            actionId++;
            if (actionRoutine != null) { StopCoroutine(actionRoutine); actionRoutine = null; }
            // Unlike EndAction, the telegraph is cancelled as well as forgotten, so a cancelled
            // action leaves no live warning behind.
            if (actionTelegraph != null) { actionTelegraph.Cancel(); actionTelegraph = null; }
            if (ownsToken) { EnemyDirector.ReleaseToken(this); ownsToken = false; }
            castStart = castEnd = 0;
            manualSpeedUntil = 0f;
            swoopDip = 0f;
            // A stopped coroutine never reaches its own speed restore, so playback speed left
            // changed by a hold stage or an adapted swing is reset here.
            SetAttackSpeed(1f);
            SetInvuln(InvulnHidden, false);   // clear a clip-suppressed invulnerable model
            // A stopped routine may have hidden the model, so it is shown again.
            SetModelVisible(true);
            SetLean(0, 80);
            // Bosses are notified last, after all shared action state has been reset.
            if (boss != null) boss.OnInterrupted();
        }
        /// <summary>Cancel sentinel: bumped on every interrupt so a stale coroutine can tell its action was cancelled.</summary>
        public int ActionId => actionId;
        /// <summary>Mark that the action is about to deliver damage.</summary>
        public void Commit()
        {
            // Melee records this 0.22 s before impact. The other routines record it when their
            // windup ends.
            actionCommitTime = Time.time;
        }
        /// <summary>Start the bottom-of-HP cast bar for the windup the player is reading.</summary>
        public void BeginCast(float duration, string label)
        {
            castStart = Time.time;
            // The duration is floored at 0.05 s so the bar never has zero or negative length. A
            // null label becomes empty.
            castEnd = Time.time + Mathf.Max(0.05f, duration);
            castLabel = label ?? "";
        }
        /// <summary>Register the current readable-but-harmless channel (cone/lane/circle) so it is cleared on interrupt/death/reset.</summary>
        public void TrackTelegraph(EnemyTelegraph t)
        {
            // Only one telegraph is tracked. A new one replaces the reference to the old one
            // without cancelling it.
            actionTelegraph = t;
        }

        /// <summary>
        /// Ranged foes use attackRange as it is. Melee reach grows with 60% of the model's height
        /// scale and never drops below 1.2: attackRange 2 at scale y 2 gives Lerp(1,2,0.6)=1.6, so
        /// the reach is 3.2.
        /// </summary>
        public float AttackReach => def.ranged ? def.attackRange : Mathf.Max(1.2f, def.attackRange * Mathf.Lerp(1f, transform.localScale.y, 0.6f));  // lankier taller models carry their reach

        /// <summary>Per-foe lock floor from roster tags (boss/elite/heavy/swarm) so boss callers need not thread their own tell constant.</summary>
        public static float MinWindupFor(EnemyDefinition d, int eliteRank, bool heavy)
        {
            // A missing definition gets the default 0.42 s floor. The checks run in priority
            // order: heavy beats boss/elite/brute/high HP tier, which beats swarm, so a heavy
            // swing from a swarm unit still uses the heavy floor.
            if (d == null) return 0.42f;
            if (heavy) return MinWindupHeavy;
            if (d.isBoss || eliteRank >= 1 || d.behaviour == Behaviour.Brute || d.hpTier >= 2f) return MinWindupElite;
            if (d.swarm) return MinWindupSwarm;
            return 0.42f;
        }
        /// <summary>Roster-tier lock floor for the current foe (see <see cref="MinWindupFor"/>).</summary>
        public float MinWindup(bool heavy) => MinWindupFor(def, EliteRank, heavy);
        /// <summary>The clip's Strike event drives the damage — never a timer that lands while the body is still mid-recoil.</summary>
        public EnemyAnimSet.WindupPlan SwingPlan(int slotIndex, float requestedSpeed, float minImpact)
        {
            // Without an animation set, the strike time falls back to hitDelay and the windup to
            // 45% of it, so hitDelay 0.6 gives a 0.27 s windup. PlanWindup then derives the
            // playback speed, impact time and any hold from these.
            var set = def.animSet;
            float strike = set != null ? set.Strike(slotIndex) : def.hitDelay;
            float windup = set != null ? set.Windup(slotIndex) : strike * 0.45f;
            return EnemyAnimSet.PlanWindup(strike, windup, requestedSpeed, minImpact);
        }

        #region Actions

        /// <summary>Weighted pick: a swing without a wind-up is a punch, and the readable half of fights lives in the heavy slots.</summary>
        int PickSlot(bool heavy)
        {
            var a = def.animSet;
            // Enemies without an animation set always use slot 0.
            if (a == null) return 0;
            // an explicit heavy swing usually takes the heavy slot (the readable-windup clip)
            if (heavy && a.Has(2) && Random.value < 0.6f) return 2;
            int filled = 0;
            for (int i = 0; i < 3; i++) if (a.Has(i)) filled++;
            // With at most one of slots 0–2 filled, the pick is always slot 0.
            if (filled <= 1) return 0;
            // With all three slots filled the split is 50% slot 0, 35% slot 1 and 15% slot 2, so r
            // = 0.6 picks slot 1. If slot 1 is missing every roll returns 0. If only slot 2 is
            // missing, rolls of 0.5 and up return 1.
            float r = Random.value;
            if (r < 0.5f || !a.Has(1)) return 0;              // quick jab (Attack) — most common
            if (r < 0.85f || !a.Has(2)) return 1;             // lunge lead-in (Attack2) — dodge tell
            return 2;                                         // heavy (Special/Attack3)
        }
        /// <summary>Strike / clip-end times in seconds at the adapted playback speed (slot 3 is the ranged/cast slot).</summary>
        public float StrikeTime(int slotIndex, float animSpeed) =>
            (def.animSet != null ? def.animSet.Strike(slotIndex) : def.hitDelay) / Mathf.Max(0.1f, animSpeed);
        /// <summary>
        /// Both timings divide by the speed floored at 0.1, so a 0.5 s strike at speed 0.78 lands
        /// at about 0.64 s. Without a set, the clip length is hitDelay plus recovery plus 0.3 s.
        /// </summary>
        public float ClipLength(int slotIndex, float animSpeed) =>
            (def.animSet != null ? def.animSet.Length(slotIndex) : def.hitDelay + def.recovery + 0.3f) / Mathf.Max(0.1f, animSpeed);

        /// <summary>
        /// Picks a slot, plans the windup, runs the tell/hold/impact timeline frame by frame, tests
        /// a cone at impact, then waits out a recovery tail and sets the next attack time. Heavy
        /// swings show a cone telegraph and re-aim at the player. Normal swings key off the current
        /// facing.
        /// </summary>
        IEnumerator MeleeAttack(PlayerController player)
        {
            // Enemies flagged heavyAttacks always swing heavy. Others roll heavyChance on every
            // swing.
            bool heavy = def.heavyAttacks || (def.heavyChance > 0 && Random.value < def.heavyChance);
            int slotIdx = PickSlot(heavy);
            // The requested speed stacks the attack-speed multiplier, slows, 0.78 for heavy swings
            // and 0.9 for bosses. A heavy boss swing at multiplier 1 requests 0.702 before
            // PlanWindup adapts it.
            float spd = attackSpeedMult * AttackSlowFactor * (heavy ? 0.78f : 1f) * (def.isBoss ? 0.9f : 1f);
            var plan = SwingPlan(slotIdx, spd, MinWindup(heavy));           // impact reaches the window; held between tell and strike when long
            float animSpeed = plan.speed;
            SetAttackSpeed(animSpeed);
            Trigger(SlotHashes[slotIdx]);
            // Impact is floored at 0.22 s, which equals the glint lead, so on the shortest swings
            // the glint and Commit fall on the first frame.
            float strike = Mathf.Max(0.22f, plan.impact);
            bool eliteTell = !heavy && (def.isBoss || EliteRank >= 1);       // named raider = boss-style cue
            // The hit test reaches 0.45 m past AttackReach, and heavy swings get another 0.4 m,
            // the same length as their telegraph.
            float range = AttackReach + 0.45f;
            Vector3 dir = transform.forward;                                 // straight swings key off facing (avoids snapping to a target already side-stepping)
            float arc = def.attackArc;
            if (heavy)
            {
                dir = PlayerDir();                                           // heavy swings commit to a real cone
                FaceTowards(transform.position + dir, 680);
                arc = Mathf.Max(arc, FarIdleDistance);
                // The cone lasts exactly the strike time, so it runs out as the cone test happens.
                actionTelegraph = EnemyTelegraph.Cone(transform.position, dir, range + 0.4f, arc, strike, EnemyTelegraph.Heavy);
                EnemyDirector.Sound("telegraph", transform.position, 0.45f, 0.3f);
            }
            float t = 0f;
            bool glint = false;
            // Stage 0 waits for holdAt, stage 1 holds at holdSpeed, and stage 2 means no hold
            // remains. A plan without a hold starts at stage 2.
            int holdStage = plan.holdFor > 0f ? 0 : 2;                       // tell → hold → impact
            float lungeDist = heavy ? 0.38f : (def.family == EnemyFamily.Beast ? 0.32f : PunchDur);
            while (t < strike)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Entering the hold slows the clip to holdSpeed and leans the body back to -9. The
                // rate term divides 9 by 60% of the hold clamped to 0.06–0.18, so a 0.2 s hold
                // uses 0.12.
                if (holdStage == 0 && t >= plan.holdAt) { holdStage = 1; SetAttackSpeed(plan.holdSpeed); SetLean(-9f, 9f / Mathf.Clamp(plan.holdFor * 0.6f, 0.06f, 0.18f)); }
                // When the hold ends, the adapted speed returns and the body snaps forward to 5.4.
                if (holdStage == 1 && t >= plan.holdAt + plan.holdFor) { holdStage = 2; SetAttackSpeed(animSpeed); SetLean(5.4f, 2.4f / 0.01f); }
                // Normal swings track the player only during the first 72% of the windup, so a
                // late sidestep is not followed. Heavy swings track only early and also update the
                // cone direction.
                if (!heavy && t < strike * 0.72f && player != null) FaceTowards(player.transform.position, 480);
                else if (heavy && t < strike * MinCastElite && player != null) { dir = PlayerDir(); FaceTowards(player.transform.position, 220); }
                // Near the end of the windup the enemy is pushed along dir each frame, but only
                // while its agent is enabled and on the NavMesh.
                if (t >= strike - PunchSquashMax && agent.enabled && agent.isOnNavMesh) agent.Move(dir * (lungeDist / PunchSquashMax * dt));   // short committing hop into the swing
                // Runs once, 0.22 s before impact. It records Commit and plays a glint: large for
                // heavy and elite swings, small for other non-swarm foes, and green when the
                // attack poisons. Heavy attackers also flash orange, and the swing sound plays.
                if (!glint && t >= strike - 0.22f)
                {
                    glint = true;
                    Commit();
                    if (weaponTip != null)
                    {
                        if (heavy || eliteTell) EnemyFx.Glint(weaponTip.position,
                            heavy ? new Color(1f, 0.85f, 0.6f) : new Color(1f, 0.95f, 0.8f));
                        else if (!def.swarm)
                            EnemyFx.GlintSmall(weaponTip.position, def.onHitPoison > 0 ? new Color(0.55f, 1f, 0.4f) : new Color(1f, 0.93f, 0.78f));
                    }
                    if (heavy) SetFlashColor(new Color(1f, 0.58f, 0.28f), 0.24f);
                    EnemyDirector.Sound(heavy ? "swing_heavy" : "enemy_attack_swing", transform.position, 0.6f, 0.08f);
                }
                yield return null;
            }
            // If the windup ended before the hold did, the adapted speed is restored here.
            if (holdStage != 2) SetAttackSpeed(animSpeed);
            if (plan.holdFor > 0f) SetLean(0, 45);
            actionTelegraph = null;
            if (!heavy) dir = transform.forward;             // homing punches strike where it is committed to be
            if (player != null && !player.IsDead)
            {
                // The cone test allows a small tolerance, 0.1 for heavy swings and 0.25 for normal
                // ones. Poison-element foes with on-hit poison strike as Poison, and others use
                // HitElement. The first argument is 2.1 for heavy swings (2.5 for bosses) and 1
                // otherwise.
                if (EnemyTelegraph.InCone(transform.position, dir, range + (heavy ? 0.4f : 0f), arc, player.transform.position, heavy ? 0.1f : 0.25f))
                {
                    float mag = DamagePlayer(heavy ? (def.isBoss ? 2.5f : 2.1f) : 1f,
                        def.projectileElement == Element.Poison && def.onHitPoison > 0 ? Element.Poison : HitElement(), heavy ? 3f : 0.5f, heavy, heavy ? 0.9f : 0.35f);
                    // Slow, poison, sparks and shake apply only when DamagePlayer returns a
                    // positive amount. Poison scales with that amount, so onHitPoison 0.5 on a 40
                    // hit passes 20.
                    if (mag > 0f)
                    {
                        if (def.onHitSlow > 0f) EnemyDirector.SlowPlayer(def.onHitSlow);
                        if (def.onHitPoison > 0f) EnemyDirector.PoisonPlayer(mag * def.onHitPoison, level);
                        VfxFactory.HitSpark(player.transform.position + Vector3.up * 1.1f, heavy ? new Color(1f, 0.55f, 0.3f) : new Color(1f, 0.3f, 0.2f), heavy);
                        if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(heavy ? 0.22f : 0.07f);
                    }
                }
            }
            // The heavy nova plays at 60% of the range ahead, even on a miss.
            if (heavy) VfxFactory.Nova(transform.position + dir * range * 0.6f + Vector3.up * 0.1f, new Color(0.8f, 0.6f, 0.4f), 1.2f, "nova");
            // recovery tail: the clip after the Strike event runs out with a brief overlap so the pose does not snap off
            float rec = Mathf.Max(PunchDur, (ClipLength(slotIdx, animSpeed) - StrikeTime(slotIdx, animSpeed)) * 0.75f);
            float rt = 0f;
            SetLean(0, 40);
            // The tail ends early once anything moves the state out of Action.
            while (rt < rec && state == State.Action)
            {
                rt += Time.deltaTime;
                if (player != null && rt > rec * 0.35f) FaceTowards(player.transform.position, 160);
                yield return null;
            }
            // The cooldown is jittered by ±15% and shortened by attack speed, with the divisor
            // floored at 0.3. A cooldown of 2 at speed 1 gives 1.7–2.3 s, and very slow speeds cap
            // the base at about 6.7 s.
            nextAttackTime = Time.time + def.attackCooldown * Random.Range(0.85f, 1.15f) / Mathf.Max(0.3f, attackSpeedMult * AttackSlowFactor);
            // skirmishers step off the line instead of idling under the player
            if (def.behaviour == Behaviour.Skirmisher)
            {
                // away points flat from the player (or from the enemy's own position when there is
                // no player) toward the enemy.
                var away = EnemyGround.FlatDir(PlayerPosOr(transform.position), transform.position);
                // The retreat point is 3.5 m back, snapped to the NavMesh within 2 m. If no point
                // is found, the skirmisher just ends the action normally below.
                if (NavMesh.SamplePosition(transform.position + away * 3.5f, out NavMeshHit ls, 2f, NavMesh.AllAreas))
                {
                    // The action is closed before the move is issued, and yield break skips the
                    // EndAction below so it runs only once.
                    EndAction();
                    MoveAgentTo(ls.position, 1.2f);
                    strafeUntil = Time.time + 0.9f;                   // keep the sidestep through the chase tick
                    yield break;
                }
            }
            EndAction();
        }

        /// <summary>
        /// Plays the cast or throw clip with a cast bar and fires one projectile at impact if the
        /// target is in sight (lobbers always fire). It then recovers and sets the next attack
        /// time.
        /// </summary>
        IEnumerator RangedAttack(PlayerController player)
        {
            var set = def.animSet;
            bool hasCast = set != null && set.hasCast && !def.lobProjectile;      // lobbers use their bomb-carry slot
            // Slot 4 is used only when the set has a cast clip and the enemy does not lob.
            // Everything else uses slot 0.
            int slotIdx = hasCast ? 4 : 0;
            var plan = SwingPlan(slotIdx, attackSpeedMult * AttackSlowFactor, def.isBoss || EliteRank >= 1 ? MinCastElite : 0.42f);  // bosses + elites channel a readable beat; the 0.55s cast average doubles as the tell
            float animSpeed = plan.speed;
            SetAttackSpeed(animSpeed);
            Trigger(SlotHashes[slotIdx]);
            float strike = Mathf.Max(0.3f, plan.impact);
            // The cast bar spans the whole windup, and its label depends on whether the enemy
            // throws.
            BeginCast(strike, def.lobProjectile ? "Fırlatıyor" : "Büyü");
            if (!def.lobProjectile) EnemyFx.GlintSmall(CastOrigin, def.projectileColor);   // tell at the muzzle
            float t = 0f;
            int holdStage = plan.holdFor > 0f ? 0 : 2;                       // tell → hold → impact
            while (t < strike)
            {
                t += Time.deltaTime;
                // Same hold timeline as melee, with a shallower lean: -6.3 back and 3.6 forward.
                if (holdStage == 0 && t >= plan.holdAt) { holdStage = 1; SetAttackSpeed(plan.holdSpeed); SetLean(-6.3f, 9f / Mathf.Clamp(plan.holdFor * 0.6f, 0.06f, 0.18f)); }
                if (holdStage == 1 && t >= plan.holdAt + plan.holdFor) { holdStage = 2; SetAttackSpeed(animSpeed); SetLean(3.6f, 2.4f / 0.01f); }
                // Ranged attackers face the player for the whole windup.
                if (player != null) FaceTowards(player.transform.position, 400);
                yield return null;
            }
            if (holdStage != 2) SetAttackSpeed(animSpeed);
            if (plan.holdFor > 0f) SetLean(0, 45);
            Commit();
            if (player != null && !player.IsDead)
            {
                Vector3 aim = player.transform.position;
                bool leading = EliteRank >= 1 || def.isBoss;   // elites/bosses lead the player's movement
                Vector3 src = CastOrigin;
                // Flight time is the flat distance divided by projectile speed (floored at 4), and
                // is itself floored at PunchDur. 12 m at speed 10 is 1.2 s.
                float travel = Mathf.Max(PunchDur, EnemyGround.Flat(src, aim) / Mathf.Max(4f, def.projectileSpeed));
                // Leading shooters shift the aim by 60% of the player's travel over that time. A
                // player moving at 5 m/s for 1.2 s shifts the aim 3.6 m.
                if (leading) aim += EnemyDirector.PlayerVelocity * travel * 0.6f;
                // Line of sight is tested to 1.1 m above the aim point, and lobbed shots skip the
                // test. Without sight nothing is fired and losOk is cleared.
                if (EnemyDirector.HasLineOfSight(src, aim + Vector3.up * 1.1f) || def.lobProjectile)
                {
                    // Lobs fly at 60% speed with an AoE of at least 1.4. Direct shots aim 1.1 m up
                    // and use the definition's own AoE.
                    if (def.lobProjectile)
                        FireProjectile(src, aim, def.projectileSpeed * 0.6f, 1f, def.projectileElement, def.projectileColor, true,
                            Mathf.Max(1.4f, def.projectileAoe), def.projectileHazard);
                    else
                        FireProjectile(src, aim + Vector3.up * 1.1f, def.projectileSpeed, 1f, def.projectileElement, def.projectileColor, false,
                            def.projectileAoe, def.projectileHazard);
                    EnemyDirector.Sound(def.lobProjectile ? "enemy_attack_swing" : ElementSound(def.projectileElement), transform.position, 0.5f, 0.1f);
                }
                else losOk = false;
            }
            // The cast bar is cleared whether or not a shot went out.
            castStart = castEnd = 0;
            // The counter goes up even when the shot was blocked.
            shotsSinceMove++;
            // Ranged recovery is 60% of the clip time left after the strike, and at least 0.25 s.
            float rrec = Mathf.Max(0.25f, (ClipLength(slotIdx, animSpeed) - StrikeTime(slotIdx, animSpeed)) * 0.6f);
            float rrt = 0f;
            SetLean(0, 40);
            while (rrt < rrec && state == State.Action)
            {
                rrt += Time.deltaTime;
                if (player != null && rrt > rrec * 0.35f) FaceTowards(player.transform.position, 140);
                yield return null;
            }
            // Same cooldown formula as melee, but jittered between 0.85 and 1.2.
            nextAttackTime = Time.time + def.attackCooldown * Random.Range(0.85f, 1.2f) / Mathf.Max(0.3f, attackSpeedMult * AttackSlowFactor);
            EndAction();
        }

        /// <summary>
        /// Tries three retreat points 4.5 m out: straight back first, then 40° to each side, each
        /// snapped to the NavMesh within 2 m. The first success counts the kite, marks kiting for
        /// 1.4 s, blocks another kite for 2.5 s and moves there. If all three fail, it returns
        /// false and waits 1.5 s before trying again.
        /// </summary>
        bool TryKite(Vector3 ppos, float now)
        {
            var away = EnemyGround.FlatDir(ppos, transform.position);
            for (int i = 0; i < 3; i++)                                    // straight back first, then one sideways sample each way
            {
                float yaw = i == 1 ? 40f : i == 2 ? -40f : 0f;
                var dir = Quaternion.Euler(0, yaw, 0) * away;
                if (NavMesh.SamplePosition(transform.position + dir * 4.5f, out NavMeshHit h, 2f, NavMesh.AllAreas))
                {
                    kites++;
                    kiting = true;
                    kiteUntil = now + 1.4f;
                    nextKiteTime = now + 2.5f;
                    MoveAgentTo(h.position, 1.1f);
                    return true;
                }
            }
            nextKiteTime = now + 1.5f;                                     // corner, no shuffle
            return false;
        }

        /// <summary>
        /// Shows a lane telegraph and cast bar during a 0.75 s windup, then drives the agent down
        /// the lane for 0.45 s, hitting the player at most once.
        /// </summary>
        IEnumerator ChargeRoutine(PlayerController player)
        {
            // The cooldown is set first, so an interrupted charge still spends it.
            nextAbilityTime = Time.time + def.abilityCooldown;
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 720);
            // The lane runs 3 m past the player, capped at 13 m. At 6 m from the player it is 9 m
            // long, which the 0.45 s dash covers at 20 m/s.
            float len = Mathf.Min(distToPlayer + 3f, 13f);
            // Width grows with height scale: 1.8 at scale 1, and never under 1.6.
            float width = Mathf.Max(1.6f, 1.2f * transform.localScale.y + 0.6f);
            actionTelegraph = EnemyTelegraph.Lane(transform.position, dir, len, width, 0.75f, EnemyTelegraph.Danger);
            SetAttackSpeed(1f);
            if (def.animSet != null && def.animSet.hasRoar) Trigger(RoarHash);   // the species roar is the windup tell
            BeginCast(0.75f, "Hücum");
            EnemyDirector.Sound("telegraph", transform.position, 0.5f, 0.3f);
            SetFlashColor(new Color(1f, 0.5f, 0.2f), 0.75f);
            SetLean(-7, 7f / (0.75f * 0.6f));
            float wt = 0f;
            while (wt < 0.75f)                          // windup: track a little, then commit
            {
                float dt = Time.deltaTime;
                wt += dt;
                // The charge re-aims only during the first 0.375 s. After that the direction is
                // locked for the dash.
                if (wt < 0.75f * 0.5f && player != null) { dir = PlayerDir(); FaceTowards(transform.position + dir, 360); }
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0;
            SetLean(10, 2.2f / 0.01f);
            Trigger(SpecialHash);
            EnemyDirector.Sound("swing_heavy", transform.position, 0.7f, PunchDur);
            VfxFactory.DashTrail(transform, EliteColorOr(new Color(1f, 0.6f, 0.3f)), 0.5f);
            float dur = 0.45f, t = 0f;
            bool hit = false;
            // The speed is chosen so the whole lane is covered in dur.
            float speed = len / dur;
            Vector3 start = transform.position;
            while (t < dur && state == State.Action)
            {
                t += Time.deltaTime;
                // The speed override is renewed each frame with a 0.1 s expiry, so it lapses soon
                // after the routine stops, even without a reset.
                manualSpeed = speed; manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh) agent.Move(dir * speed * Time.deltaTime);
                // A hit needs the player inside the lane as laid out from start, and within 1.6 m
                // plus 0.4 × height scale of the moving enemy. The hit flag stops repeat damage.
                if (!hit && player != null && !player.IsDead && EnemyTelegraph.InLane(start, dir, len, width, player.transform.position)
                    && EnemyGround.Flat(transform.position, player.transform.position) < 1.6f + transform.localScale.y * 0.4f)
                {
                    hit = true;
                    DamagePlayer(1.8f, Element.Physical, 3.2f, true);
                    VfxFactory.HitSpark(player.transform.position + Vector3.up * 1.1f, new Color(1f, 0.6f, 0.3f), true);
                    if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.28f);
                }
                yield return null;
            }
            manualSpeedUntil = 0f;
            SetLean(0, 35);
            // recovery tail
            float crt = 0f;
            // A fixed 0.65 s tail, which starts re-facing the player after 0.35 s.
            while (crt < 0.65f && state == State.Action)
            {
                crt += Time.deltaTime;
                if (crt > 0.35f && player != null) FaceTowards(player.transform.position, 120);
                yield return null;
            }
            EndAction();
        }

        /// <summary>
        /// Like the charge, but with a shorter lane and a 0.6 s windup, followed by a 0.22 s dash
        /// that stops 0.8 m short of the lane end.
        /// </summary>
        IEnumerator LungeRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + def.abilityCooldown;
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 720);
            // At 3.5 m from the player the lane is 5 m, so the dash covers 4.2 m at about 19.1
            // m/s.
            float len = Mathf.Clamp(distToPlayer + 1.5f, 3f, 6.5f);
            float width = def.behaviour == Behaviour.Flyer ? 1.4f : 1.2f;
            actionTelegraph = EnemyTelegraph.Lane(transform.position, dir, len, width, 0.6f, EnemyTelegraph.Danger);
            // Prefers slot 3, then slot 2, then slot 0.
            int slotIdx = def.animSet != null && def.animSet.Has(3) ? 3 : def.animSet != null && def.animSet.Has(2) ? 2 : 0;
            if (def.onHitPoison > 0 && weaponTip != null) EnemyFx.Glint(weaponTip.position, new Color(0.5f, 1f, 0.35f));
            // Dividing the strike time by 0.71 makes the strike event land about 0.71 s in for any
            // clip: a 0.5 s strike plays at speed 0.70. A 1.5 s strike is clamped to speed 1.6 and
            // lands at about 0.94 s.
            SetAttackSpeed(def.animSet != null ? Mathf.Clamp(def.animSet.Strike(slotIdx) / 0.71f, 0.45f, 1.6f) : 1f);  // ~0.71s at speed 1
            Trigger(SlotHashes[slotIdx]);
            SetLean(-6f, 6f / (0.6f * 0.6f));
            float lt = 0f;
            while (lt < 0.6f)                                    // windup
            {
                float dt = Time.deltaTime;
                lt += dt;
                // The lunge tracks the player only during the first 0.27 s of the 0.6 s windup.
                if (lt < 0.27f && player != null) { dir = PlayerDir(); FaceTowards(transform.position + dir, 400); }
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            SetLean(8, 2.2f / 0.01f);
            EnemyDirector.Sound("enemy_attack_swing", transform.position, 0.6f, 0.1f);
            float dur = 0.22f, t = 0f;
            bool hit = false;
            Vector3 start = transform.position;
            float speed = (len - 0.8f) / dur;
            while (t < dur && state == State.Action)
            {
                t += Time.deltaTime;
                manualSpeed = speed; manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh) agent.Move(dir * speed * Time.deltaTime);
                // Lane test with 0.1 tolerance plus a 1.8 m flat distance; one hit at most.
                if (!hit && player != null && !player.IsDead && EnemyTelegraph.InLane(start, dir, len, width, player.transform.position, 0.1f) && EnemyGround.Flat(transform.position, player.transform.position) < 1.8f)
                {
                    hit = true;
                    float mag = DamagePlayer(1.5f, HitElement(), 1.2f, false, 0.6f);
                    if (mag > 0f && def.onHitPoison > 0) EnemyDirector.PoisonPlayer(mag * def.onHitPoison, level);
                    if (mag > 0f && def.onHitSlow > 0f) EnemyDirector.SlowPlayer(def.onHitSlow);
                }
                yield return null;
            }
            manualSpeedUntil = 0f;
            SetLean(0, 40);
            float lrt = 0f;
            while (lrt < 0.55f && state == State.Action)
            {
                lrt += Time.deltaTime;
                if (lrt > 0.25f && player != null) FaceTowards(player.transform.position, 140);
                yield return null;
            }
            // The follow-up cooldown is 80% of the base, with no jitter.
            nextAttackTime = Time.time + def.attackCooldown * 0.8f;
            EndAction();
        }

        /// <summary>
        /// A flyer tucks for 0.55 s, dives along a lane for 0.5 s, hits at most once, then breaks
        /// off to one side.
        /// </summary>
        IEnumerator SwoopRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + def.abilityCooldown;
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 720);
            float len = Mathf.Clamp(distToPlayer + 3f, 5f, 10f);
            actionTelegraph = EnemyTelegraph.Lane(transform.position, dir, len, 1.4f, 0.55f, EnemyTelegraph.Danger);
            SetAttackSpeed(1f);                              // ~0.55s tuck → 0.5s swoop
            SetLean(-10, 10f / (0.55f * 0.6f));
            // The height scale is floored at 0.3, and dips are divided by it, so larger models
            // move the same world distance.
            float s = Mathf.Max(0.3f, transform.localScale.y);
            float t = 0f;
            while (t < 0.55f)                                    // tuck down while planning
            {
                t += Time.deltaTime;
                // The dip ramps linearly from 0 to -0.35/s, reaching -0.35 at scale 1 when the
                // tuck ends.
                swoopDip = -0.35f / s * Mathf.Clamp01(t / 0.55f);
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            Trigger(def.animSet != null && def.animSet.Has(1) ? Attack2Hash : AttackHash);   // the swoop spends the lunge
            SetLean(14, 2.6f / 0.01f);
            EnemyDirector.Sound("enemy_attack_swing", transform.position, 0.6f, 0.1f);
            // An 8 m lane covered in 0.5 s means 16 m/s.
            float speed = len / 0.5f;
            float dive = def.hoverHeight * 0.6f / s;                   // engine meters → local Y
            Vector3 start = transform.position;
            bool hit = false;
            t = 0f;
            while (t < 0.5f && state == State.Action)                  // dive → level strike → recover
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / 0.5f);
                // sin(p·π) rises from 0 to 1 at 0.25 s and back to 0, so the dip moves from the
                // tuck value to dive at mid-swoop and returns by the end. hoverHeight 2 at scale 1
                // gives a dive of 1.2.
                swoopDip = Mathf.Lerp(-0.35f / s, dive, Mathf.Sin(p * Mathf.PI));
                manualSpeed = speed; manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh) agent.Move(dir * speed * Time.deltaTime);
                if (!hit && player != null && !player.IsDead && EnemyTelegraph.InLane(start, dir, len, 1.4f, player.transform.position, 0.1f)
                    && EnemyGround.Flat(transform.position, player.transform.position) < 1.5f)
                {
                    hit = true;
                    float mag = DamagePlayer(1.3f, HitElement(), 0.8f, false, 0.5f);
                    if (mag > 0f && def.onHitPoison > 0) EnemyDirector.PoisonPlayer(mag * def.onHitPoison, level);   // poisoned burst
                    if (mag > 0f && def.onHitSlow > 0f) EnemyDirector.SlowPlayer(def.onHitSlow);
                    if (mag > 0f) VfxFactory.HitSpark(player.transform.position + Vector3.up * 1.1f, new Color(1f, 0.3f, 0.2f));
                }
                yield return null;
            }
            manualSpeedUntil = 0f;
            swoopDip = 0f;
            SetLean(0, 40);
            nextAttackTime = Time.time + def.attackCooldown * 0.9f;
            // The break-off direction is the dive direction turned 55° left or right at random.
            var away = Quaternion.Euler(0, Random.value < 0.5f ? 55f : -55f, 0) * dir;   // break off to the side
            // The action ends before the break-off move. If no NavMesh point lies within 2 m of
            // the spot 3 m out, the enemy simply resumes.
            EndAction();
            if (NavMesh.SamplePosition(transform.position + away * 3f, out NavMeshHit bs, 2f, NavMesh.AllAreas))
            {
                MoveAgentTo(bs.position, 1f);
                strafeUntil = Time.time + 1.0f;                       // keep the descent-off through the chase tick
            }
        }

        /// <summary>
        /// Runs a 0.95 s countdown under a circle telegraph, then explodes, leaves a hazard if the
        /// definition has one, and kills the enemy.
        /// </summary>
        IEnumerator FuseRoutine(PlayerController player)
        {
            // The 99 s cooldown keeps the fuse from being picked again before the enemy dies.
            nextAbilityTime = Time.time + 99f;                   // one-shot
            float radius = 3.2f;
            var c = def.projectileHazard == HazardKind.Poison ? EnemyTelegraph.Poison : EnemyTelegraph.Fire;
            actionTelegraph = EnemyTelegraph.Circle(transform.position, radius, 0.95f, c, transform);
            BeginCast(0.95f, "Fitil");
            // Five beeps at 0.19 s make 0.95 s, matching the telegraph and cast bar. The sound's
            // third argument climbs from 0.35 to 0.67.
            for (int i = 0; i < 5; i++)                          // fiery countdown beeps
            {
                SetFlashColor(new Color(1f, 0.35f, 0.1f), 0.09f);
                EnemyDirector.Sound("telegraph", transform.position, 0.35f + i * 0.08f, 0.05f);
                yield return new WaitForSeconds(0.19f);
            }
            Commit();
            actionTelegraph = null;
            // The countdown loop never checks state, so this is its only death guard.
            if (state == State.Dead) yield break;            // died mid-fuse
            Vector3 pos = transform.position;
            VfxFactory.Explosion(pos + Vector3.up * 0.6f, def.projectileHazard == HazardKind.Poison ? new Color(0.45f, 1f, 0.3f) : new Color(1f, 0.45f, 0.15f), radius, "fire");
            EnemyDirector.Sound("explosion", pos, 1f, 0.05f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.3f);
            // The blast hits within 3.2 m flat of the spot where the enemy stood at detonation.
            if (player != null && !player.IsDead && EnemyGround.Flat(pos, player.transform.position) < radius)
                DamagePlayer(3f, def.projectileHazard == HazardKind.Poison ? Element.Poison : Element.Fire, 2.5f, true);
            // The hazard covers 80% of the blast radius, 2.56 m. Poison hazards pass 20 as the
            // last argument and others pass 0.
            if (def.projectileHazard != HazardKind.None)
                EnemyHazard.Spawn(def.projectileHazard, pos, radius * 0.8f, 5f, RollDamage(0.15f), level, gameObject,
                    def.projectileHazard == HazardKind.Poison ? 20f : 0f);
            // Both are set before the lethal hit, so they are already in place when TakeDamage
            // runs.
            actionRoutine = null;                            // the detonation is presented as a death
            detonated = true;
            // Self-inflicted damage of ten times max health with no source, so the hit is always
            // lethal.
            health.TakeDamage(new DamageInfo { amount = health.maxHealth * 10f, source = null, sourceLevel = level, hitPoint = pos + Vector3.up, element = Element.Fire });
        }

        #endregion
    }
}
