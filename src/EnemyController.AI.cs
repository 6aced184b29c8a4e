/*
 * Runs each enemy's AI as a per-frame state machine. Update first handles dummies, death and the
 * timed effects (flash, knockback, slow, buff, poise decay), then thins out thinking for idle or
 * returning enemies that are far from the player, and hands off to one tick method per state. Idle
 * watches for the player and wanders near home. Chase paths toward the player or a surround slot,
 * Engage attacks once it holds an attack token from EnemyDirector and otherwise strafes or holds,
 * and Return walks home healing and then resets. Abilities and attacks run as coroutines started
 * through StartAction, which owns the telegraph and token until the action is replaced or ends.
 * Fields such as distToPlayer, losOk and the various next-time stamps are written in Update and
 * the ticks, and are read across all of them.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using System.Collections.Generic;

namespace MMO
{

/// World enemy AI. Attach to the enemy prefab with a NavMeshAgent.
public partial class EnemyController : MonoBehaviour
{
    /// <summary>
    /// Runs once per frame. distToPlayer is computed before any tick, so every Tick method and
    /// TryAbility read this frame's value. Each early return also skips the boss, affix, trail,
    /// facing and animator steps at the end.
    /// </summary>
    void Update()
    {
        // Dummies are refilled to full whenever they drop below 95% of max health, so they never
        // die. They skip all AI and only update their model.
        if (isDummy)
        {
            if (health != null && health.current < health.maxHealth * 0.95f)
            {
                health.current = health.maxHealth;
            }
            UpdateModel(Time.time);
            return;
        }
        // Nearly every step below reads def, so an enemy without one does nothing at all.
        if (def == null) return;

        // Dead enemies only advance the death sequence, and only once deathStarted is set.
        if (state == State.Dead)
        {
            if (deathStarted) TickDeath(Time.time);
            return;
        }

        float now = Time.time;
        float dt = Time.deltaTime;
        PlayerController player = PlayerController.Instance;
        // The player counts only when present, alive and enabled. Otherwise ppos falls back to the
        // enemy's own position and distToPlayer to 9999, which is beyond every range test below:
        // idle enemies won't notice anyone, and chasing or engaged ones head home.
        bool pOk = player != null && !player.IsDead && player.isActiveAndEnabled;
        Vector3 epos = transform.position;
        Vector3 ppos = pOk ? player.transform.position : epos;
        distToPlayer = pOk ? EnemyGround.Flat(epos, ppos) : 9999f;
        // The tint is cleared once flashUntil passes even if a colour flash is still pending. In
        // that case flashOn stays set and flashUntil moves to flashColorUntil.
        if (flashOn && now >= flashUntil)
        {
            ApplyTint(false);
            // A pending colour flash keeps the flash running until it ends.
            if (flashColorUntil > now) flashUntil = flashColorUntil;
            else flashOn = false;
        }
        // Knockback advances every frame whatever the state, including during actions and crowd
        // control.
        if (knockActive) UpdateKnock(now);
        // Slow and buff: a finished timer restores normal speed.
        if (slowPercent > 0f && now > slowUntil) { slowPercent = 0f; RefreshSpeed(); }
        // A buffUntil of zero means no buff, so the multipliers are reset once, when the buff
        // expires, not every frame.
        if (buffUntil > 0f && now > buffUntil)
        {
            buffUntil = 0f; buffDamage = 1f; buffSpeed = 1f;
            RefreshSpeed();
        }

        // Poise decays after a pause without hits.
        float poiseDecayDelay = IsBoss ? 4.2f : (EliteRank >= 1 ? 2.5f : 1.5f);
        float poiseDecayRate = IsBoss ? PunchSquashMax : 0.4f;
        // Decay starts after 4.2 s without a poise hit for bosses, 2.5 s for elites of rank 1 or
        // more, and 1.5 s otherwise. Non-bosses then lose 40% of poiseMax per second, clamped at
        // zero. For example, with poiseMax 10 an ordinary enemy loses 4 poise per second, so 6
        // poise is gone 1.5 s after the delay.
        if (poiseCur > 0f && now - lastPoiseHit > poiseDecayDelay)
        {
            poiseCur = Mathf.Max(0f, poiseCur - poiseMax * poiseDecayRate * dt);
        }
        // UpdateModel runs before the think throttle below, so the model keeps updating on frames
        // where the AI is skipped.
        UpdateModel(now);

        // cullingMode is only reassigned when the far-idle flag flips. Any enemy that is not Idle,
        // or is Idle within FarIdleDistance, always animates.
        bool farCull = state == State.Idle && distToPlayer > FarIdleDistance;
        if (animator != null && farCull != animCulled)
        {
            animCulled = farCull;
            animator.cullingMode = farCull
                ? AnimatorCullingMode.CullCompletely
                : AnimatorCullingMode.AlwaysAnimate;
        }
        // Idle/return enemies think less often when the player is far.
        if (state == State.Idle || state == State.Return)
        {
            // Beyond 45 any idle or returning enemy thinks every 0.5 s. Between 25 and 45 only
            // idle ones are thinned, to every 0.1 s. Closer than that, the interval is 0 and they
            // tick every frame. For example, an idle enemy at 30 gets 0.1, while a returning one
            // at 30 gets 0.
            float thinkInterval = distToPlayer > 45f ? 0.5f : (distToPlayer > 25f && state == State.Idle ? 0.1f : 0f);
            if (thinkInterval > 0f)
            {
                // On skipped frames only the animator parameters update. Facing, boss, affix and
                // trail ticks all wait for the next think.
                if (now < nextThink) { AnimParams(now); return; }
                nextThink = now + thinkInterval;
            }
        }

        // Treasure enemies run their own logic.
        if (elite == EliteKind.Treasure)
        {
            // Treasure elites bypass the state switch and every later step except the animator
            // parameters.
            UpdateTreasure(player, pOk, now);
            AnimParams(now);
            return;
        }

        // State.Action has no case here, so while an action coroutine runs the switch leaves the
        // enemy to it.
        switch (state)
        {
            case State.Idle:
                TickIdle(player, pOk, now);
                break;

            case State.Chase:
                TickChase(player, pOk, ppos, now);
                break;

            case State.Engage:
                TickEngage(player, pOk, ppos, now, dt);
                break;

            case State.Return:
                TickReturn(pOk, now, dt);
                break;

            case State.Stagger:
            case State.Stunned:
            case State.Knockdown:
                // Crowd-control states only wait out ccUntil; EndCC decides what follows.
                if (now >= ccUntil) EndCC();
                break;

            case State.Spawning:
                // When ccUntil passes, a spawning enemy goes straight to Chase if the player is
                // within 1.3 times aggroRange, without the line-of-sight check Idle makes. For
                // example, with aggroRange 10 it chases a player at 12, and otherwise it idles.
                if (now >= ccUntil)
                {
                    SetInvuln(8, false);
                    SetState(pOk && distToPlayer < def.aggroRange * 1.3f ? State.Chase : State.Idle);
                }
                break;
        }

        // Arena checks run only while the boss is chasing, engaged or acting, and only with a
        // valid player.
        if (def.isBoss && pOk)
        {
            if (state == State.Chase || state == State.Engage || state == State.Action)
            {
                CheckArena(ppos, now);
            }
        }

        // Affix behaviour.
        if (affixComp != null && pOk) affixComp.Tick(now, distToPlayer);

        // Boss framework tick, then trail hazards.
        if (boss != null) boss.Tick(now);
        // Trail hazards update on every thinking frame regardless of state, except for treasure
        // enemies.
        UpdateTrailHazard(now);

        // Facing and animator parameters run last, so they reflect the state chosen by this
        // frame's tick.
        UpdateFacing(ppos, pOk, dt);
        AnimParams(now);
    }

    // ===================================================================== CHASE/IDLE
    void TickIdle(PlayerController player, bool pOk, float now)
    {
        // The sight line is re-cast at most every 0.25 s, and losOk holds the last result in
        // between. Chase and Engage write the same field. A player inside 40% of aggroRange is
        // noticed even without sight: with aggroRange 15, that is closer than 6.
        if (pOk && distToPlayer < def.aggroRange)
        {
            if (now >= nextLosTime)
            {
                nextLosTime = now + 0.25f;
                losOk = EnemyDirector.HasLineOfSight(EyePos, ChestOf(player));
            }
            if (losOk || distToPlayer < def.aggroRange * 0.4f)
            {
                // Wandering is cleared so the next Wander call doesn't treat the old leg as still
                // running. Alert wakes the spawner group and nearby idle enemies before Aggro
                // moves this one to Chase.
                wandering = false;
                Alert();
                Aggro();
                return;
            }
        }
        // Wander runs whenever the player is absent, out of aggroRange, or not yet seen.
        Wander(now);
    }

    void TickChase(PlayerController player, bool pOk, Vector3 ppos, float now)
    {
        // A lost player or a broken leash sends the enemy home before any attack logic runs.
        if (!pOk) { SetState(State.Return); return; }

        if (ShouldLeash(now))
        {
            SetState(State.Return);
            return;
        }

        // Boss moves come first, then abilities. Either returning true means an action started
        // this frame, so no movement is issued.
        if (boss != null && boss.TryAct(player, distToPlayer)) return;
        if (TryAbility(player, now)) return;

        // Ranged enemies return from this branch on every path, so the melee slot logic below
        // never applies to them.
        if (def.ranged)
        {
            // Ranged enemies close in and fire when a clear line exists.
            if (now >= nextLosTime)
            {
                nextLosTime = now + 0.25f;
                losOk = EnemyDirector.HasLineOfSight(CastOrigin, ChestOf(player));
            }

            // Engage needs both reach and the cached sight line; being in range behind cover is
            // not enough.
            if (distToPlayer <= AttackReach && losOk)
            {
                SetState(State.Engage);
                return;
            }
            // A firing spot is only searched for within one unit beyond reach with a blocked line.
            // While an earlier reposition is still running (repositionUntil not passed and the
            // agent has a path), the enemy keeps walking that path.
            if (distToPlayer <= AttackReach + 1f && !losOk)
            {
                // In attack range but line blocked: keep a firing-spot search on cooldown
                // (never a per-frame sampling loop).
                if (now < repositionUntil && agent.hasPath) return;
                if (TryFiringSpot(player, ppos, now)) return;
            }

            // With no spot found, or while the search is on cooldown, the enemy paths straight at
            // the player.
            PathTo(ppos, now, 0.3f, 1f);
            return;
        }

        // Melee/hybrid approach.
        float reach = AttackReach;
        Vector3 dest = ppos;
        bool usingSlot = false;

        // Surround positions are used only within reach + 6; farther away the destination stays
        // the player.
        if (distToPlayer < reach + 6f)
        {
            // Swarms spread over a ring around the player and re-shuffle it.
            float slotR = Mathf.Max(0.9f, reach * 0.85f);
            // The ring radius is 85% of reach but at least 0.9. For example, reach 2 gives 1.7,
            // and reach 0.8 gives 0.9.
            if (def.swarm)
            {
                // Every 1.5–3 s the swarm angle shifts by up to 60 degrees either way, so members
                // drift around the ring instead of holding one spot.
                if (now > nextSlotTime)
                {
                    nextSlotTime = now + UnityEngine.Random.Range(1.5f, 3f);
                    swarmAngle += UnityEngine.Random.Range(-60f, 60f);
                }
                dest = ppos + Quaternion.Euler(0f, swarmAngle, 0f) * Vector3.forward * slotR;
            }
            else
            {
                // Non-swarm melee claims a surround slot so a pack distributes around the
                // player. Flanking enemies get a directional bias toward the player's rear.
                if (now > nextSlotTime || slot < 0)
                {
                    // The slot is re-claimed at most once per second, or at once when none is held
                    // (slot < 0). The current slot is passed in, and only non-boss pack hunters
                    // send a flank direction with weight 0.8.
                    nextSlotTime = now + 1f;
                    bool wantsFlank = def.behaviour == Behaviour.PackHunter && !def.isBoss;
                    slot = EnemyDirector.ClaimSlot(this, transform.position, ppos, slot,
                        wantsFlank ? FlankDir(player) : Vector3.zero, wantsFlank ? 0.8f : 0f);
                }
                // A negative result means no slot was granted, and the enemy keeps heading for the
                // player itself.
                if (slot >= 0)
                {
                    dest = ppos + EnemyDirector.SlotDirection(slot) * slotR;
                    usingSlot = true;
                }
            }
        }

        // Commit to the attack after holding inside the reach band long enough that a brief
        // wiggle across the boundary does not bounce the enemy between Chase and Engage.
        if (distToPlayer <= reach + 0.25f)
        {
            // inReachSince is -1 while outside the band and records when the enemy entered it.
            if (inReachSince < 0f) inReachSince = now;
            // Engage is immediate without a slot, for bosses, or when within about 0.9 of the slot
            // point (0.8 squared). Otherwise it waits until 0.9 s inside the band. For example,
            // with reach 2, an enemy 2.2 from the player but 1.5 from its slot keeps walking to
            // the slot and engages after at most 0.9 s.
            if (!usingSlot || def.isBoss || EnemyGround.FlatSqr(transform.position, dest) < 0.8f
                || now - inReachSince > 0.9f)
            {
                inReachSince = -1f;
                SetState(State.Engage);
                return;
            }
        }
        else
        {
            inReachSince = -1f;
        }

        // Still approaching: move toward the slot point, the swarm point or the player.
        PathTo(dest, now, PunchDur, 1f);
    }

    /// Sticky flank direction: 60 degrees off the player's rear, the side chosen from
    /// swarmAngle; a zero vector when there is no player.
    Vector3 FlankDir(PlayerController player)
    {
        // The rear direction is flattened to the ground. If it has near-zero length, a zero vector
        // is returned instead of normalising it.
        if (player == null) return Vector3.zero;
        Vector3 rear = -player.transform.forward;
        rear.y = 0f;
        if (rear.sqrMagnitude < 0.0001f) return Vector3.zero;
        // The side depends on whether swarmAngle, wrapped into 0–360, is below 180. For example,
        // -30 wraps to 330 and picks the -60 degree rotation. The side stays fixed for as long as
        // swarmAngle does.
        bool left = Mathf.Repeat(swarmAngle, 360f) < 180f;
        return Quaternion.Euler(0f, left ? 60f : -60f, 0f) * rear.normalized;
    }

    /// Walk laterally while staying near preferredRange to regain line of fire (ranged chase).
    /// Never samples NavMesh or checks LOS per frame; re-armed search-cooldown gated.
    bool TryFiringSpot(PlayerController player, Vector3 ppos, float now)
    {
        // The 0.9 s cooldown is armed before sampling, so a failed search also waits. Each search
        // makes at most two NavMesh samples and two sight casts.
        if (now < nextLosSeek || player == null) return false;
        nextLosSeek = now + 0.9f;
        // preferred falls back to 80% of attackRange, and ring clamps it between 3 and AttackReach
        // - 0.5. For example, attackRange 12 with no preferredRange and AttackReach 12 gives 9.6;
        // preferredRange 14 would be clamped to 11.5.
        float preferred = def.preferredRange > 0f ? def.preferredRange : def.attackRange * 0.8f;
        float ring = Mathf.Clamp(preferred, 3f, Mathf.Max(3f, AttackReach - 0.5f));
        // outward points from the player to the enemy. Candidates rotate it 40–70 degrees, so the
        // enemy sidesteps around the player at ring distance rather than backing off.
        Vector3 outward = EnemyGround.FlatDir(ppos, transform.position);
        // The sight test starts at the candidate point raised by the enemy's own cast height (at
        // least 0.5), so it matches a shot fired from that spot.
        float castH = Mathf.Max(0.5f, CastOrigin.y - transform.position.y);
        Vector3 targetChest = ChestOf(player);
        float dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
        for (int i = 0; i < 2; i++)
        {
            Vector3 cand = ppos + Quaternion.Euler(0f, dir * UnityEngine.Random.Range(40f, 70f), 0f)
                               * outward * ring;
            if (NavMesh.SamplePosition(cand, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                if (EnemyDirector.HasLineOfSight(hit.position + Vector3.up * castH, targetChest))
                {
                    // repositionUntil lets this move run 2.2 s before TickChase will search again
                    // while the agent still has a path.
                    MoveAgentTo(hit.position, 1f);
                    repositionUntil = now + 2.2f;
                    return true;
                }
            }
            // The second try uses the mirrored side.
            dir = -dir;
        }
        return false;
    }

    /// Commit to a short lateral leg of a deliberate ring (ranged attack throttle):
    /// the ranged loop strafes every few fired shots before firing again, so the fire
    /// cadence becomes a rhythm the player can read and act on.
    bool TryStrafeRing(Vector3 ppos, float r, float now)
    {
        // The counter is reset and a new threshold of 2 or 3 drawn before any sampling (the int
        // Range excludes 4). Even a failed strafe therefore needs the count to climb back before
        // the next try.
        shotsSinceMove = 0;
        shotsBeforeMove = UnityEngine.Random.Range(2, 4);
        Vector3 outward = EnemyGround.FlatDir(ppos, transform.position);
        float dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
        for (int i = 0; i < 2; i++)
        {
            float degLow = 25f;
            float degHigh = 40f;
            Vector3 cand = ppos + Quaternion.Euler(0f, dir * UnityEngine.Random.Range(degLow, degHigh), 0f)
                               * outward * Mathf.Max(3f, r);
            if (NavMesh.SamplePosition(cand, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
            {
                // A point that snaps to within 1 of the enemy would barely move it, so the other
                // side is tried. The continue skips the flip below, so each iteration changes side
                // exactly once.
                if (EnemyGround.FlatSqr(hit.position, transform.position) < 1f) { dir = -dir; continue; }
                // kiting makes TickEngage wait: it does nothing else until 1.4 s pass or the agent
                // is within 0.5 of the point.
                kiting = true;
                kiteUntil = now + 1.4f;
                MoveAgentTo(hit.position, 0.85f);
                return true;
            }
            dir = -dir;
        }
        return false;
    }

    // ===================================================================== ENGAGE
    void TickEngage(PlayerController player, bool pOk, Vector3 ppos, float now, float dt)
    {
        // The same exits as Chase, and the same priority of boss moves, then abilities, over plain
        // attacks.
        if (!pOk) { SetState(State.Return); return; }
        if (ShouldLeash(now)) { SetState(State.Return); return; }
        if (boss != null && boss.TryAct(player, distToPlayer)) return;

        if (TryAbility(player, now)) return;

        float reach = AttackReach;

        if (def.ranged)
        {
            if (now >= nextLosTime)
            {
                nextLosTime = now + 0.25f;
                losOk = EnemyDirector.HasLineOfSight(CastOrigin, ChestOf(player));
            }

            // Engage allows 15% beyond reach before falling back, while Chase only enters at
            // reach. For example, with reach 10 the enemy enters at 10 and leaves past 11.5, so it
            // doesn't flip every frame at the edge.
            if (!losOk || distToPlayer > reach * 1.15f)
            {
                SetState(State.Chase);
                return;
            }

            float preferred = def.preferredRange > 0f ? def.preferredRange : def.attackRange * 0.8f;

            // Staying beyond preferred range for more than 4 s resets kites, which restores both
            // kites. farSince is -1 while the player is within preferred range.
            if (distToPlayer > preferred)
            {
                if (farSince < 0f) farSince = now;
                if (now - farSince > 4f) kites = 0;
            }
            else
            {
                farSince = -1f;
            }

            if (kiting)
            {
                // While a kite or strafe leg runs, nothing else happens, including firing. The leg
                // ends when its timer expires or the agent arrives.
                if (now > kiteUntil || (!agent.pathPending && agent.remainingDistance < 0.5f))
                {
                    kiting = false;
                    StopAgent();
                }
                else return;
            }
            // Kiting needs the player inside half the preferred range, fewer than two kites used,
            // and nextKiteTime passed. Ring strafing after that is skipped for bosses and needs at
            // least 0.5 s left before the next shot.
            if (distToPlayer < preferred * 0.5f && kites < 2 && now > nextKiteTime
                && TryKite(ppos, now))
                return;

            // Ring strafing: every few shots, move on a deliberate arc before the
            // next cast, so the ranged cadence is a readable rhythm.
            if (!def.isBoss && shotsSinceMove >= shotsBeforeMove && now < nextAttackTime - 0.5f
                && TryStrafeRing(ppos, Mathf.Min(distToPlayer, preferred), now))
                return;

            // Stand and fire.
            if (agent.enabled && agent.isOnNavMesh && (agent.hasPath || !agent.isStopped))
                StopAgent();

            // Enemies that don't fire free must take token kind 1 from EnemyDirector. ownsToken
            // records whether this action has a token to release if it is replaced.
            bool free = def.isBoss || EliteRank >= 2; // elites always ignore the cap
            // Firing also needs the attack timer ready and the enemy facing within 30 degrees of
            // the player.
            if (now >= nextAttackTime && FacingError(ppos) < 30f)
            {
                if (free || EnemyDirector.TryTakeToken(this, 1))
                {
                    ownsToken = !free;
                    StartAction(RangedAttack(player), true);
                }
            }
            return;
        }

        // Melee: fall back to chase once the player is well beyond reach.
        if (distToPlayer > reach + 1.8f)
        {
            // Melee leaves Engage only past reach + 1.8, while Chase enters at reach + 0.25, which
            // leaves a wide dead band.
            SetState(State.Chase);
            return;
        }

        bool noToken = def.isBoss || EliteRank >= 2;
        // A melee strike needs reach + 0.3 and facing within 40 degrees. Swarm enemies draw token
        // kind 2; others draw kind 0.
        if (now >= nextAttackTime
            && distToPlayer <= reach + 0.3f && FacingError(ppos) < 40f)
        {
            if (noToken || EnemyDirector.TryTakeToken(this, def.swarm ? 2 : 0))
            {
                ownsToken = !noToken;
                StartAction(MeleeAttack(player), true);
                return;
            }
        }

        // When out of tokens: advance if a token is free, otherwise strafe around the player.
        if (!noToken && now >= nextAttackTime)
        {
            bool swarm = def.swarm;
            int tokenKind = swarm ? 2 : 0;
            // The attack is ready but no strike happened. If the enemy is out of reach and a token
            // of its kind is free, it advances to 80% of reach in front of the player, at least
            // 0.8. For example, reach 2 stops 1.6 from the player on the enemy's side.
            if (distToPlayer > reach + 0.3f && EnemyDirector.TokenFree(this, tokenKind))
            {
                strafeUntil = 0f;
                Vector3 adirAdvance = EnemyGround.FlatDir(ppos, transform.position);
                PathTo(ppos + adirAdvance * Mathf.Max(0.8f, reach * 0.8f), now, PunchDur, 1f);
                return;
            }
            else if (distToPlayer <= reach + 1.6f)
            {
                // Otherwise, near the player, it picks a new strafe point every 0.9–1.6 s. The
                // point turns the player-to-enemy direction 35 degrees and lies at reach plus
                // 0.9–1.3; it snaps to the NavMesh within 1.5, or is used unsnapped.
                if (now > strafeUntil)
                {
                    strafeUntil = now + UnityEngine.Random.Range(0.9f, 1.6f);
                    Vector3 adir = EnemyGround.FlatDir(ppos, transform.position);
                    Vector3 tangent = Quaternion.Euler(0f, UnityEngine.Random.value < 0.5f ? 35f : -35f, 0f) * adir;
                    float offset = reach + UnityEngine.Random.Range(0.9f, 1.3f);
                    strafeTarget = ppos + tangent * offset;
                    if (NavMesh.SamplePosition(strafeTarget, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
                    {
                        strafeTarget = hit.position;
                    }
                    MoveAgentTo(strafeTarget, 0.45f);
                }
                // Returning here keeps a tokenless enemy circling instead of reaching the hold
                // logic below.
                return;
            }
        }
        // Skirmishers and pack hunters keep circling between attacks.
        if (def.behaviour == Behaviour.Skirmisher || def.behaviour == Behaviour.PackHunter)
        {
            // Between attacks, skirmishers and pack hunters circle at reach + 2.2, turned 50–80
            // degrees, with a new point every 0.7–1.2 s. A point with no NavMesh nearby is skipped
            // until the next interval.
            if (now < nextAttackTime && now > strafeUntil)
            {
                strafeUntil = now + UnityEngine.Random.Range(0.7f, 1.2f);
                Vector3 adir = EnemyGround.FlatDir(ppos, transform.position);
                Vector3 ring = Quaternion.Euler(0f, UnityEngine.Random.Range(50f, 80f) * (UnityEngine.Random.value < 0.5f ? 1f : -1f), 0f) * adir;
                if (NavMesh.SamplePosition(ppos + ring * (reach + 2.2f), out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
                {
                    MoveAgentTo(hit.position, 0.8f);
                }
            }
            return;
        }
        // Other melee enemies hold their ground. A stopped agent stays put until the player is
        // past reach + 0.45, and a moving one stops once within reach. The 0.45 gap avoids
        // start-stop jitter, and the advance target sits at 82% of reach, at least 0.8.
        float hold = reach;
        float holdFar = reach + 0.45f;
        if (agent.enabled && agent.isStopped)
        {
            if (distToPlayer > holdFar)
            {
                Vector3 adir = EnemyGround.FlatDir(ppos, transform.position);
                PathTo(ppos + adir * Mathf.Max(0.8f, reach * 0.82f), now, PunchDur, 1f);
            }
        }
        else
        {
            if (distToPlayer <= hold) { StopAgent(); return; }
            Vector3 adir = EnemyGround.FlatDir(ppos, transform.position);
            PathTo(ppos + adir * Mathf.Max(0.8f, reach * 0.82f), now, PunchDur, 1f);
        }
    }

    void TickReturn(bool pOk, float now, float dt)
    {
        float distHome = EnemyGround.Flat(transform.position, home);

        // Heal a quarter of max health per second, independent of how often this runs.
        float frameDt = lastReturnTick > 0f ? Mathf.Clamp(now - lastReturnTick, 0f, 1f) : dt;
        // frameDt is the real time since the last Return tick, clamped to 0–1 s, because the think
        // throttle can skip frames. For example, ticking every 0.5 s heals 12.5% of max per tick.
        // A lastReturnTick of 0 falls back to the frame delta.
        lastReturnTick = now;
        health.Heal(health.maxHealth * 0.25f * frameDt);

        // Within 1.5 of home the encounter is fully reset, and the enemy idles.
        if (distHome < 1.5f)
        {
            FullReset();
            SetState(State.Idle);
            return;
        }

        // If the walk home has taken more than 12 s since returnStart (0 meaning unset), the enemy
        // warps home with a burst. It lands on the nearest NavMesh point within 3, or home itself,
        // and then resets as on arrival.
        if (returnStart > 0f && now - returnStart > 12f)
        {
            Vector3 safe = home;
            if (NavMesh.SamplePosition(home, out NavMeshHit escHit, 3f, NavMesh.AllAreas))
                safe = escHit.position;
            EnemyFx.SpawnBurst(transform.position, def.family, transform.localScale.y);
            Warp(safe);
            FullReset();
            SetState(State.Idle);
            return;
        }

        // The path is refreshed every 0.4 s at 1.5 times base move speed. Off the NavMesh the
        // enemy still heals but doesn't move until the 12 s warp.
        if (now > repathTime && agent.isOnNavMesh)
        {
            repathTime = now + 0.4f;
            agent.isStopped = false;
            agent.speed = def.moveSpeed * speedMult * 1.5f;
            agent.SetDestination(home);
        }
    }

    // ===================================================================== LEASH/ARENA/RESET
    /// Both Chase and Engage gate on this.
    bool ShouldLeash(float now)
    {
        // Distance is measured flat from home. Bosses use arenaRadius + 6, and all others use
        // leashRange.
        float distHome = EnemyGround.Flat(transform.position, home);
        float leashR = def.isBoss ? def.arenaRadius + 6f : def.leashRange;
        // Minions only leash while their spawner is still alive.
        if (isMinion && spawner == null) return false;
        // Past the leash the enemy gives up only after 3 s without damage. Past 1.5 times the
        // leash it gives up regardless. For example, with leashRange 20, a hit enemy at 25 keeps
        // fighting, while at 31 it always returns.
        return (distHome > leashR && now - lastDamageTime > 3f) ||
               distHome > leashR * 1.5f;
    }

    void CheckArena(Vector3 ppos, float now)
    {
        // This measures the player's distance from the boss's home, not the boss's own. The player
        // must stay beyond arenaRadius + 4 for more than 5 s in a row.
        float distHome = EnemyGround.Flat(ppos, home);
        if (distHome > def.arenaRadius + 4f)
        {
            if (playerOutsideArenaSince < 0f)
            {
                playerOutsideArenaSince = now;
            }
            else if (now - playerOutsideArenaSince > 5f)
            {
                playerOutsideArenaSince = -1f;
                // The current action is stopped first, so it doesn't keep running after the state
                // changes to Return.
                InterruptAction();
                SetState(State.Return);
            }
        }
        else
        {
            // Stepping back inside the arena clears the timer, so the 5 s count restarts on the
            // next exit.
            playerOutsideArenaSince = -1f;
        }
    }

    /// Full encounter reset: back to max HP and the first phase.
    void FullReset()
    {
        // Health, boss phase, poise, slow and buff multipliers all go back to their starting
        // values.
        health.SetMax(health.maxHealth, true);
        bossPhase = 0;
        poiseCur = 0f;
        slowPercent = 0f;
        buffUntil = 0f;
        buffDamage = 1f;
        buffSpeed = 1f;

        // Clear status effects so the enemy doesn't carry them over after going home.
        StatusEffects status = GetComponent<StatusEffects>();
        if (status != null) status.ClearAll();

        knockActive = false;
        // Live minions are despawned before the list is cleared, so none survive the reset; null
        // or dead entries are simply dropped.
        for (int i = 0; i < minions.Count; i++)
        {
            if (minions[i] != null && !minions[i].IsDead) minions[i].Despawn();
        }
        minions.Clear();
        kites = 0;
        if (boss != null) boss.ResetEncounter();
        // Stats and tint are re-applied last, after every modifier above is back to its neutral
        // value.
        ApplyStats(true);
        ApplyTint(false);
    }

    // ===================================================================== IDLE WANDER
    /// Ambient movement: wander within the spawner ring.
    void Wander(float now)
    {
        // Wandering needs wander enabled and an agent standing on the NavMesh.
        if (!def.wander || !agent.enabled || !agent.isOnNavMesh) return;

        if (wandering)
        {
            // A leg ends when the agent is within MinWindupElite of its target. The enemy then
            // pauses for 2.5–7 s.
            if (!agent.pathPending && agent.remainingDistance < MinWindupElite)
            {
                wandering = false;
                agent.isStopped = true;
                nextWanderTime = now + UnityEngine.Random.Range(2.5f, 7f);
            }
            return;
        }

        // Enemies more than 60 from the player never start a new leg.
        if (now < nextWanderTime || distToPlayer > 60f) return;

        // The radius is 1.4 times the spawner radius, at least 3, or 4 without a spawner; spawner
        // radius 5 gives 7. The random target is snapped within 2, and if that fails a retry comes
        // 2 s later.
        float r = spawner != null ? Mathf.Max(3f, spawner.radius * 1.4f) : 4f;
        Vector2 c = UnityEngine.Random.insideUnitCircle * r;
        Vector3 target = home + new Vector3(c.x, 0f, c.y);
        if (NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas))
        {
            agent.isStopped = false;
            agent.speed = def.moveSpeed * speedMult * 0.4f;
            agent.SetDestination(hit.position);
            wandering = true;
        }
        else
        {
            nextWanderTime = now + 2f;
        }
    }

    // ===================================================================== AGGRO + ALERT
    public void Aggro() { Aggro(false); }

    public void Aggro(bool alertPack)
    {
        if (def == null || state == State.Dead) return;

        // Only Idle or Return enemies change state; enemies already fighting can only pass on the
        // alert.
        if (state == State.Idle || state == State.Return)
        {
            bool fromIdle = state == State.Idle;
            SetInvuln(1, false);
            SetState(State.Chase);
            // Engage reactions fire only from Idle, so an enemy re-aggroed on its way home doesn't
            // replay the sound, glint or opening delays.
            if (fromIdle)
            {
                if (boss != null) boss.OnEngage();
                else EnemyDirector.Sound(EnemyDirector.AggroKey(def.family), transform.position, 0.8f, 1.5f);
                if (affixComp != null) affixComp.OnEngage();
                if (def.behaviour == Behaviour.PackHunter && EliteOrLeader)
                {
                    nextAbilityTime = Time.time + 0.4f; // lead pounce soon after engage
                }

                // Snap-face the target so the reaction reads correctly instead of after
                // a slow turn; leaps and charges then launch facing them.
                PlayerController pc = PlayerController.Instance;
                if (pc != null && !pc.IsDead) FaceTowards(pc.transform.position, 720f);

                // Non-swarm enemies glint and lean on engage; elites also flash.
                if (!def.swarm)
                {
                    EnemyFx.GlintSmall(HeadPosition, IsChampion
                        ? new Color(1f, 0.85f, PunchDur)
                        : EliteRank >= 1 ? new Color(1f, 0.45f, PunchDur) : new Color(1f, 0.25f, PunchDur));
                    SetLean(-5f, 50f);
                }
                if (IsChampion || EliteRank >= 1) SetFlashColor(EliteColorOr(new Color(1f, 0.8f, PunchDur)), 0.25f);
                if (!def.isBoss)
                {
                    // A non-boss's first attack waits 1.1–1.7 s at level 3 or below, or 0.35–0.8 s
                    // otherwise. Max keeps any later time already set. Low-level enemies also hold
                    // abilities for 3–4.5 s.
                    float engageT = Time.time;
                    // Low-level enemies wait longer before their first bite and ability.
                    bool shielded = level <= 3;
                    engagedOnce = false;
                    nextAttackTime = Mathf.Max(nextAttackTime, engageT +
                        (shielded ? UnityEngine.Random.Range(1.1f, 1.7f)
                                  : UnityEngine.Random.Range(0.35f, 0.8f)));
                    if (shielded)
                        nextAbilityTime = Mathf.Max(nextAbilityTime, engageT + UnityEngine.Random.Range(3f, 4.5f));
                    // Only non-leader pack hunters make the pack call; leaders get their early
                    // pounce instead.
                    if (def.behaviour == Behaviour.PackHunter && !EliteOrLeader)
                        TryPackCall(engageT);
                }
            }
        }

        // The pack alert is sent after the state change, whether or not this enemy was idle.
        if (alertPack) Alert();
    }

    /// Pack leaders: pack hunters with minions and a high enough HP tier.
    bool EliteOrLeader => def.minionCount > 0 && def.behaviour == Behaviour.PackHunter && def.hpTier >= 2f;

    /// Pack call: an aggroed hunter delays the attacks of nearby members of its family,
    /// then plays a short call.
    void TryPackCall(float now)
    {
        // Calls are limited to one per 4 s, and only while the player is within PunchLean.
        if (now - lastPackCall < 4f || distToPlayer > PunchLean) return;
        lastPackCall = now;
        Vector3 center = transform.position;
        for (int i = 0; i < All.Count; i++)
        {
            EnemyController e = All[i];
            if (e == null || e == this || e.IsDead || e.def == null || e.def.family != def.family)
                continue;
            // 196 is 14 squared. Same-family allies within 14 have their next attack pushed to at
            // least 0.8 s from now.
            if (EnemyGround.FlatSqr(e.transform.position, center) >= 196f) continue;
            e.nextAttackTime = Mathf.Max(e.nextAttackTime, now + 0.8f);
        }
        // The call runs as an interruptible action, so the usual token and telegraph cleanup
        // applies if it is replaced.
        StartAction(PackCallRoutine(), true);
    }

    System.Collections.IEnumerator PackCallRoutine()
    {
        EnemyDirector.Sound("enemy_aggro_beast", transform.position, 1f, 0.3f);
        // Lean as the call goes out while tracking the player, then settle.
        SetLean(-14f, 70f);
        float t = 0f;
        PlayerController pc = PlayerController.Instance;
        // For 0.7 s the enemy tracks the player at up to 360 degrees per second.
        while (t < 0.7f)
        {
            t += Time.deltaTime;
            if (pc != null) FaceTowards(pc.transform.position, 360f);
            yield return null;
        }
        // The lean is undone and EndAction hands control back. If the routine is stopped early,
        // CleanupReplacedAction resets the lean instead.
        SetLean(0f, 60f);
        EndAction();
    }

    void Alert()
    {
        // The spawner's group is woken first, then a radius shout reaches enemies of any family.
        if (spawner != null) spawner.AggroGroup(this);

        // Radius alert among all enemies (a shout carries).
        List<EnemyController> all = All;
        Vector3 p = transform.position;
        for (int i = 0; i < all.Count; i++)
        {
            EnemyController e = all[i];
            if (e == null || e == this || e.IsDead) continue;
            if (e.elite == EliteKind.Treasure) continue;
            if (e.state != State.Idle) continue;
            // 64 is 8 squared. Only idle, non-treasure enemies within 8 are aggroed. Aggro()
            // passes no pack alert, so the shout doesn't spread further from them.
            if (EnemyGround.FlatSqr(e.transform.position, p) < 64f)
            {
                e.Aggro();
            }
        }
    }

    // ===================================================================== ABILITIES
    bool TryAbility(PlayerController player, float now)
    {
        // Abilities are blocked while an action runs or before nextAbilityTime. The random rolls
        // below repeat on every call until one passes, so their chance applies per think, not per
        // engagement.
        if (now < nextAbilityTime || state == State.Action) return false;

        switch (def.behaviour)
        {
            case Behaviour.Normal:
                if (distToPlayer > 2.4f && distToPlayer < 5.8f && HasLosTo(player)
                    && UnityEngine.Random.value < MinCastElite)
                {
                    StartAction(LungeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Charger:
                if (distToPlayer > 4.5f && distToPlayer < 13f && HasLosTo(player))
                {
                    StartAction(ChargeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Lunger:
                if (distToPlayer > 2.4f && distToPlayer < 6.5f && HasLosTo(player))
                {
                    StartAction(LungeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Flyer:
                // Beasts swoop; other flyers lunge.
                if (distToPlayer > 2.5f && distToPlayer < 8f && HasLosTo(player))
                {
                    // Beast flyers swoop; all other flyers lunge.
                    StartAction(def.family == EnemyFamily.Beast
                        ? SwoopRoutine(player)
                        : LungeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Exploder:
                if (distToPlayer < 2.6f)
                {
                    // The fuse starts with the second argument false, as do the howl, ground slam
                    // and breath below.
                    StartAction(FuseRoutine(player), false);
                    return true;
                }
                break;

            case Behaviour.Summoner:
                // Gone minions are pruned before counting. Summoners allow up to twice
                // minionCount, while spitters allow only minionCount.
                PruneMinions();
                if (def.minion != null && minions.Count < def.minionCount * 2 && distToPlayer < PunchLean)
                {
                    StartAction(SummonRoutine(def.minion, def.minionCount, 1.4f), true);
                    return true;
                }
                break;

            case Behaviour.Healer:
                EnemyController hurt = MostHurtAlly(12f, 0.75f);
                if (hurt != null)
                {
                    StartAction(HealRoutine(hurt), true);
                    return true;
                }
                break;

            case Behaviour.Blinker:
                if (distToPlayer > 3f && distToPlayer < 14f)
                {
                    StartAction(BlinkRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Wailer:
                if (distToPlayer < 5.5f)
                {
                    StartAction(WailRoutine(), true);
                    return true;
                }
                break;

            case Behaviour.PackHunter:
                // Pack leaders howl whenever the ability timer allows, with no range or sight
                // condition.
                if (EliteOrLeader)
                {
                    StartAction(HowlRoutine(), false);
                    return true;
                }
                if (distToPlayer > 2.2f && distToPlayer < 6.5f && HasLosTo(player)
                    && UnityEngine.Random.value < MinWindupElite)
                {
                    StartAction(LungeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Shielder:
                if (distToPlayer < 2.6f && HasLosTo(player) && UnityEngine.Random.value < 0.45f)
                {
                    StartAction(ShieldBashRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Skirmisher:
                if (distToPlayer < 3f && UnityEngine.Random.value < 0.45f)
                {
                    StartAction(SmokeEvadeRoutine(player), true);
                    return true;
                }
                if (distToPlayer > 2.2f && distToPlayer < 6.8f && HasLosTo(player)
                    && UnityEngine.Random.value < MinCastElite)
                {
                    StartAction(FlankStrikeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Brute:
                if (distToPlayer < 3.8f && HasLosTo(player) && UnityEngine.Random.value < 0.45f)
                {
                    StartAction(GroundSlamRoutine(player), false);
                    return true;
                }
                if (distToPlayer > 4.2f && distToPlayer < 8.5f && HasLosTo(player)
                    && UnityEngine.Random.value < 0.4f)
                {
                    StartAction(LungeRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Caster:
                if (distToPlayer > 3.5f && distToPlayer < 14f && HasLosTo(player)
                    && UnityEngine.Random.value < 0.7f)
                {
                    StartAction(CasterSpellRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Thrower:
                if (distToPlayer > 3.8f && distToPlayer < 14f && HasLosTo(player)
                    && UnityEngine.Random.value < 0.7f)
                {
                    StartAction(ThrowerVolleyRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Swarm:
                if (distToPlayer > 1.8f && distToPlayer < 5.2f && HasLosTo(player)
                    && UnityEngine.Random.value < 0.65f)
                {
                    StartAction(SwarmPounceRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Splitter:
                if (distToPlayer > 2f && distToPlayer < 7f && HasLosTo(player)
                    && UnityEngine.Random.value < MinCastElite)
                {
                    StartAction(SlimeBounceRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Spitter:
                PruneMinions();
                if (def.minion != null && minions.Count < def.minionCount && distToPlayer < 14f
                    && UnityEngine.Random.value < 0.45f)
                {
                    StartAction(SummonRoutine(def.minion, def.minionCount, 1.2f), true);
                    return true;
                }
                if (distToPlayer > 3.5f && distToPlayer < 13f && HasLosTo(player))
                {
                    StartAction(SpitRoutine(player), true);
                    return true;
                }
                break;

            case Behaviour.Breather:
                if (distToPlayer < 7.5f && HasLosTo(player))
                {
                    StartAction(BreathRoutine(player), false);
                    return true;
                }
                break;
        }
        return false;
    }

    // ===================================================================== ACTION HELPERS
    public void StartAction(IEnumerator routine, bool interruptible = false)
    {
        if (state == State.Dead || routine == null) return;
        // Any running action is cleaned up first, so its telegraph, token and visual state don't
        // carry over.
        if (actionRoutine != null)
        {
            CleanupReplacedAction();
        }

        wandering = false;
        kiting = false;
        // Movement from wandering, kiting or pathing stops, so actions start from a standstill.
        StopAgent();
        actionId++;

        actionInterruptible = interruptible;
        // Commit and cast times start unset; the routine fills them in if it uses them.
        actionCommitTime = float.MaxValue;
        castStart = castEnd = 0f;

        SetAttackSpeed(1f);
        // The state is set before the coroutine starts, because StartCoroutine runs the routine up
        // to its first yield at once, and that step already sees Action.
        SetState(State.Action);
        actionRoutine = StartCoroutine(routine);
    }

    /// Replace the in-flight action: stops its coroutine and cleans up its telegraph,
    /// attack token and visual state.
    private void CleanupReplacedAction()
    {
        // The coroutine stops first, so it can't touch the telegraph or token after they are
        // cleared.
        StopCoroutine(actionRoutine);
        actionRoutine = null;
        if (actionTelegraph != null)
        {
            actionTelegraph.Cancel();
            actionTelegraph = null;
        }
        // The token is released only if this action took one; free attackers never hold one.
        if (ownsToken)
        {
            EnemyDirector.ReleaseToken(this);
            ownsToken = false;
        }
        manualSpeedUntil = 0f;
        swoopDip = 0f;
        // A stopped routine never reaches its own ending code, so visibility, lean, swoop dip and
        // manual speed are restored here instead.
        SetInvuln(InvulnHidden, false);
        SetModelVisible(true);
        SetLean(0f, 80f);
        if (boss != null) boss.OnInterrupted();
    }
}
}
