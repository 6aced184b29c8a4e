/*
 * Runs an enemy's special attacks and its reactions to being hit. Two coroutines handle attacks:
 * an acid leap onto a marked spot, and a sideways dash followed by a strike. OnDamaged turns each
 * hit into a block, flinch, stagger, knockdown or stun by filling a poise meter. Stun, stagger and
 * knockdown all go through EnterCC, which sets ccUntil and stops the agent; EndCC picks the state
 * that follows. Knockback only records a total push, and UpdateKnock spreads that push over
 * frames. OnDied stops every running action and coroutine before switching to Dead, then plays
 * effects and notifies the spawner, affixes and boss logic once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    public partial class EnemyController : MonoBehaviour
    {
        /// <summary>
        /// The cooldown is set before the null check, so even an aborted leap uses up the ability.
        /// The target is captured once, so a player who walks out of the circle during the windup
        /// avoids the landing damage.
        /// </summary>
        private System.Collections.IEnumerator SlimeBounceRoutine(PlayerController player)
        {
            // The cooldown has a floor of 5 s: a definition cooldown of 3 gives 5 s, and one of 8
            // gives 8 s.
            nextAbilityTime = Time.time + Mathf.Max(5f, def.abilityCooldown);
            // Each normal exit calls EndAction so the Action state is released.
            if (player == null) { EndAction(); yield break; }

            // Oyuncunun durduğu yeri işaretle, kısa bir hazırlıktan sonra oraya sıçra
            Vector3 target = player.transform.position;
            // One radius drives the telegraph circle, the landing damage check and the nova; the
            // hazard left behind uses 80% of it.
            float radius = 2.4f;
            actionTelegraph = EnemyTelegraph.Circle(target, radius, 0.65f, EnemyTelegraph.Poison, null);
            BeginCast(0.65f, "Asit Sıçraması");
            SetLean(-14f, 21.538462f);
            EnemyDirector.Sound("telegraph", transform.position, 0.4f, 0.2f);

            // The windup counts frame time up to the telegraph length while turning toward the
            // fixed marked spot, not toward the moving player.
            float windup = 0f;
            while (windup < 0.65f)
            {
                windup += Time.deltaTime;
                FaceTowards(target, 250f);
                yield return null;
            }
            // After Commit the cast bar and telegraph are cleared. If the enemy died during the
            // windup, the routine returns without EndAction.
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            if (state == State.Dead) yield break;

            // The floating text only shows when the player is within 14 units.
            if (HUD.Instance != null && distToPlayer < 14f)
                HUD.Instance.ShowFloatingText(HeadPosition, "ASİT SIÇRAMASI!", new Color(0.45f, 0.95f, 0.35f), 20f);
            Trigger(AttackHash);

            // Hedefe yay çizerek zıpla; yalnızca NavMesh'e yakın noktalara taşın
            Vector3 startPos = transform.position;
            float jumpDur = 0.35f;
            float jumpTime = 0f;
            // The loop ends early if the state leaves Action. Each frame moves linearly toward the
            // target, plus a sine hop that peaks at 1.8 units when k is 0.5. A frame's position is
            // applied only if a NavMesh point lies within 1.5 units; otherwise the body keeps its
            // last valid spot.
            while (jumpTime < jumpDur && state == State.Action)
            {
                jumpTime += Time.deltaTime;
                float k = Mathf.Clamp01(jumpTime / jumpDur);
                Vector3 pos = Vector3.Lerp(startPos, target, k);
                pos.y += Mathf.Sin(k * Mathf.PI) * 1.8f;
                if (NavMesh.SamplePosition(pos, out _, 1.5f, NavMesh.AllAreas))
                    transform.position = pos;
                yield return null;
            }
            // This also runs after an interrupted jump: the body snaps to the nearest NavMesh
            // point within 2 units of the marked spot, or stays where the arc left it if none is
            // found.
            if (NavMesh.SamplePosition(target, out NavMeshHit landing, 2f, NavMesh.AllAreas))
                transform.position = landing.position;

            EnemyDirector.Sound("poison", transform.position, 0.8f, 0.2f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.1f, new Color(0.4f, 1f, 0.3f), radius);
            // Reads the player singleton again and measures flat distance from the actual landing
            // point, so damage and slow only apply to a player inside the radius at impact.
            PlayerController current = PlayerController.Instance;
            if (current != null && !current.IsDead && EnemyGround.Flat(transform.position, current.transform.position) <= radius)
            {
                DamagePlayer(1.4f, Element.Poison, 1.2f, true);
                EnemyDirector.SlowPlayer(30f, 2.2f, "Yapışkan Asit");
            }
            // İniş noktasında yapışkan asit birikintisi kalır
            EnemyHazard.Spawn(HazardKind.Web, transform.position, radius * 0.8f, 4f, RollDamage(0.15f), level, gameObject, 0f);
            // Resets the lean and holds a short recovery before the action is released.
            SetLean(0f, 40f);
            yield return new WaitForSeconds(0.35f);
            EndAction();
        }

        /// <summary>
        /// Dashes toward a point beside the player, then swings and checks range 0.18 s later.
        /// Damage and slow land only if the player is within 2.3 flat units at that moment.
        /// </summary>
        private System.Collections.IEnumerator FlankStrikeRoutine(PlayerController player)
        {
            // The cooldown has a floor of 4.5 s, set before any exit path.
            nextAbilityTime = Time.time + Mathf.Max(4.5f, def.abilityCooldown);
            if (player == null) { EndAction(); yield break; }

            if (HUD.Instance != null && distToPlayer < 14f)
                HUD.Instance.ShowFloatingText(HeadPosition, "HİLAL HAMLESİ!", new Color(1f, 0.8f, 0.4f), 20f);

            // Oyuncunun yan/arkasına yaklaş (L şeklinde)
            Vector3 dirAway = Quaternion.Euler(0, Random.value < 0.5f ? 65f : -65f, 0) * transform.forward;
            // The offset is the enemy's own forward direction turned 65° left or right at random,
            // so the target sits 1.8 units from the player, off to one side of the approach.
            Vector3 flankTarget = player.transform.position + dirAway * 1.8f;
            // The dash direction is fixed here; during the dash only the facing follows the
            // player.
            Vector3 flankDir = EnemyGround.FlatDir(transform.position, flankTarget);

            float dashDur = 0.26f;
            float dt = 0f;
            float speed = 10.5f;
            VfxFactory.DashTrail(transform, new Color(1f, 0.85f, 0.5f), 0.4f);
            EnemyDirector.Sound("dodge", transform.position, 0.7f, 0.2f);

            // The dash lasts 0.26 s at 10.5 units/s, about 2.7 units in total. manualSpeed is
            // refreshed each frame with a 0.1 s expiry, so it lapses on its own if the loop stops
            // early. Movement goes through agent.Move and is skipped while the agent is off the
            // NavMesh.
            while (dt < dashDur && state == State.Action)
            {
                dt += Time.deltaTime;
                manualSpeed = speed;
                manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh)
                    agent.Move(flankDir * speed * Time.deltaTime);
                FaceTowards(player.transform.position, 480f);
                yield return null;
            }
            // Clears the speed override right away instead of waiting for the 0.1 s expiry.
            manualSpeedUntil = 0f;

            Commit();
            // Uses attack slot 1 when the animation set has it, otherwise slot 0.
            Trigger(SlotHashes[(def.animSet != null && def.animSet.Has(1)) ? 1 : 0]);
            EnemyDirector.Sound("enemy_attack_swing", transform.position, 0.75f, 0.15f);
            yield return new WaitForSeconds(0.18f);
            // The player reference is checked again after the wait. The slow and spark only follow
            // a hit that did more than zero damage.
            if (player != null && !player.IsDead && EnemyGround.Flat(transform.position, player.transform.position) < 2.3f)
                if (DamagePlayer(1.45f, HitElement(), 1.2f) > 0f)
                {
                    EnemyDirector.SlowPlayer(20f, 1.5f, "Hilal Darbesi");
                    VfxFactory.HitSpark(player.transform.position + Vector3.up, new Color(1f, 0.85f, 0.4f));
                }

            yield return new WaitForSeconds(0.3f);
            EndAction();
        }

        /// <summary>
        /// Treats health.current as already reduced by this hit, so it may be negative. Does the
        /// bookkeeping first, then the visual reaction, then the poise and crowd-control result.
        /// </summary>
        void OnDamaged(DamageInfo info)
        {
            // A dummy is refilled to full health and only gets the hit punch: no aggro, stagger or
            // death.
            if (isDummy)
            {
                // Antrenman hedefi ölmez: can her zaman dolu kalır, test etmek için serbest vur.
                if (health != null) health.current = health.maxHealth;
                HitPunch(info.heavy || info.isCrit);
                return;
            }
            // Son hasar zamanını damgala (ölüyken de).
            float now = Time.time;
            lastDamageTime = now;
            if (state == State.Dead) return;

            // Captured before Aggro changes the state, so Alert only fires for an enemy that was
            // Idle.
            bool sleeping = state == State.Idle;

            if (state == State.Idle || state == State.Return)
            {
                // Being hit while returning ends the invulnerability in slot 1 and pulls the enemy
                // back into the fight.
                if (state == State.Return) SetInvuln(1, false);
                Aggro();
                if (sleeping) Alert();
            }

            // Here crit means heavy or finisher; isCrit is tracked separately and only scales
            // stagger.
            bool crit = info.heavy || info.isFinisher;
            Vector3 hitFrom = info.source != null
                ? EnemyGround.FlatDir(info.source.transform.position, transform.position)
                : EnemyGround.FlatDir(info.hitPoint, transform.position);
            // Damage-over-time ticks never overwrite the last hit's direction, weight or
            // knockback, so death effects follow the last direct hit.
            if (!info.isDot)
            {
                Vector3 d = info.direction; d.y = 0f;
                // Yön sıfıra yakınsa vuranın konumundan gelen yönü kullan.
                lastHitDir = d.sqrMagnitude > 0.01f ? d.normalized : hitFrom;
                lastHitHeavy = crit;
                lastHitCrit = info.isCrit;
                lastHitKnock = info.knockback;
            }
            lastHitDot = info.isDot;
            // Overkill is a share of max health: current −50 with max 200 gives 0.25. Max is
            // floored at 1.
            lastOverkill = health.current < 0f ? -health.current / Mathf.Max(1f, health.maxHealth) : 0f;

            // A shielder blocks only outside Action, Stagger and Knockdown, and only direct hits
            // that have a source, come from within 65° of its facing and are not crit. A block
            // heals back 60% of the amount, so a 100 hit nets 40. It also cuts stagger to 40%, and
            // the rest of the reaction still runs.
            if (def.behaviour == Behaviour.Shielder && state != State.Action && state != State.Stagger && state != State.Knockdown && info.source != null && !info.isDot)
            {
                Vector3 toSrc = info.source.transform.position - transform.position;
                toSrc.y = 0f;
                if (Vector3.Angle(transform.forward, toSrc) < 65f && !crit)
                {
                    health.Heal(info.amount * 0.6f); // kalkan hasarın bir kısmını emdi
                    if (HUD.Instance != null) HUD.Instance.ShowFloatingText(HeadPosition, "BLOK", new Color(0.8f, 0.85f, 0.95f), 24f);
                    EnemyDirector.Sound("block", transform.position, 0.6f, 0.1f);
                    VfxFactory.HitSpark(info.hitPoint, new Color(0.9f, 0.9f, 1f));
                    info.stagger *= 0.4f;
                }
            }
            // Phase thresholds are checked only while the boss is still alive.
            if (IsBoss && health.current > 0f) CheckBossPhase();
            if (affixComp != null && !info.isDot) affixComp.OnStruck(info);
            if (!info.isDot)
            {
                // Starts a 0.08 s hit flash.
                flashOn = true; flashUntil = Time.time + 0.08f;
                ApplyTint(true);
            }

            // A killing hit still gets the flash and affix effects but no reaction.
            if (health.current <= 0) return; // tüm efektlerden sonra kontrol et

            // ── Tepki & kırılma ──────────────
            if (!info.isDot) HitPunch(crit || info.isCrit);
            if (info.stunDuration > 0f && !info.isDot) ApplyStun(info.stunDuration);
            // DoT ticks, spawning and dead enemies stop here, after the stun step.
            if (info.isDot || state == State.Spawning || state == State.Dead) return;

            // A non-skill hit with no stagger value gets damage ÷ max health × 1.5, capped at 0.5:
            // 20 damage on 200 max gives 0.15. A skill with zero stagger stays at 0 unless it is
            // heavy or a finisher.
            float stagger = info.stagger;
            if (stagger <= 0f && !info.isSkill)
                stagger = Mathf.Clamp(info.amount / Mathf.Max(1f, health.maxHealth) * 1.5f, 0f, 0.5f);
            // Heavy hits are raised to at least MinWindupElite, and isCrit multiplies by 1.3.
            // Anything under 0.05 is ignored.
            if (crit) stagger = Mathf.Max(stagger, MinWindupElite);
            if (info.isCrit) stagger *= 1.3f;
            if (stagger < 0.05f) return;

            // Poise fills per hit and the time of the hit is stamped.
            poiseCur += stagger;
            lastPoiseHit = now;
            // A break resets poise to 0. A Juggernaut never breaks, but its poise keeps filling. A
            // boss staggers for 3.5 s and an elite for 1.4 s. A normal enemy is knocked down if
            // the hit is heavy or stagger is at least 0.6 (for example 0.5 × 1.3 = 0.65 on an
            // isCrit hit); otherwise it flinches. Knockdown adds no push of its own when the hit
            // carries knockback.
            if (poiseCur >= poiseMax && !HasAffix(EnemyAffix.Juggernaut))
            {
                poiseCur = 0f;
                if (IsBoss || EliteRank >= 1)
                    Stagger(IsBoss ? 3.5f : 1.4f);          // boss/elit: denge kırılması (sersem)
                else if (crit || stagger >= 0.6f)
                    Knockdown(lastHitDir, info.knockback > 0f ? 0f : (crit ? 1.1f : 0.7f)); // normal: ağır vuruşla yere serme
                else
                    Flinch();                                // normal: irkilme
            }
            else if (!IsBoss && EliteRank == 0 && state != State.Action && state != State.Stunned && now - lastFlinchTime > 0.45f && stagger >= 0.15f)
            {
                lastFlinchTime = now;
                Trigger(HitHash); // hafif zıplama
            }
        }

        /// <summary>Normal canavar irkilmesi: kesilebilir saldırıyı bozar; taahhüt anından sonra veya
        /// yakın zamanda kesildiyse yalnızca titrer.</summary>
        void Flinch()
        {
            // The 0.3 s guard stops chained flinches. Breaking an action also pushes the next
            // attack back by at least 0.6 s.
            float now = Time.time;
            if (state == State.Stunned || now - lastFlinchTime < 0.3f) return;
            lastFlinchTime = now;
            if (state == State.Action)
            {
                if (!actionInterruptible || now >= actionCommitTime ||
                    now - lastInterruptTime < 1.4f)
                {
                    Trigger(HitHash); // kesilmez: yerine titrer
                    return;
                }
                lastInterruptTime = now;
                InterruptAction();
                nextAttackTime = Mathf.Max(nextAttackTime, now + 0.6f);
            }
            Trigger(HitHash);
            // The flinch lasts 55% of the hit animation, clamped to 0.2–0.45 s. The default length
            // of 0.5 gives 0.275 s.
            float hitLen = def.animSet != null ? def.animSet.hitLength : 0.5f;
            EnterCC(State.Stagger, Mathf.Clamp(hitLen * 0.55f, 0.2f, 0.45f));
        }

        /// <summary>Denge kırılması: eylemi keser + kısa sersem + görsel patlama. Elit/boss için.</summary>
        void Stagger(float seconds)
        {
            // A stun is never replaced by a stagger. A phase-locked boss action ignores the break
            // entirely, and no poise is spent here.
            if (state == State.Stunned) return;
            if (state == State.Action)
            {
                // Faz kilitli saldırılar kırılamaz
                if (boss != null && boss.PhaseLocked) return;
                InterruptAction();
            }
            // The total is stored for the stagger display; EndCC clears it.
            staggerTotal = seconds;
            Trigger(animParams.Contains(HitHeavyHash) ? HitHeavyHash : HitHash);
            EnterCC(State.Stagger, seconds);
            // Boss: "Denge Kırıldı!" büyük efektle; diğerleri daha küçük sarsılma.
            if (IsBoss)
            {
                if (HUD.Instance != null)
                    HUD.Instance.ShowFloatingText(HeadPosition, "DENGE KIRILDI!", new Color(1f, 0.85f, 0.2f), 38f);
                VfxFactory.Nova(transform.position + Vector3.up * 1f, new Color(1f, 0.85f, 0.25f), 3.8f);
                VfxFactory.Shockwave(transform.position, new Color(1f, 0.85f, 0.25f), 3.2f, true);
                EnemyFx.Puff(HeadPosition, new Color(1f, 0.95f, 0.4f), EnemyFx.PuffKind.Spark,
                    24, 3f, 7f, 0.1f, 0.22f, 0.8f, 0.3f);
                EnemyDirector.Sound("boss_break", transform.position, 1f, 0.1f);
                if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.45f, 0.35f);
            }
            else
            {
                if (HUD.Instance != null)
                    HUD.Instance.ShowFloatingText(HeadPosition,
                        EliteRank >= 1 ? "DENGE BOZULDU!" : "SARSILDI!", new Color(1f, 0.85f, 0.35f), 28f);
                VfxFactory.Nova(transform.position + Vector3.up * 1f, new Color(1f, 0.88f, 0.35f), 1.6f);
                EnemyFx.Puff(HeadPosition, new Color(1f, 0.95f, 0.5f), EnemyFx.PuffKind.Spark,
                    8, 2f, 5f, 0.08f, 0.16f, 0.6f, 0.3f);
                EnemyDirector.Sound("hit_heavy", transform.position, 0.8f, 0.2f);
                if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.18f);
            }
            // The next attack waits at least the stagger length plus 0.3 s.
            nextAttackTime = Mathf.Max(nextAttackTime, Time.time + seconds + 0.3f);
        }

        void Knockdown(Vector3 dir, float push)
        {
            // Always interrupts an action, with no interruptible or phase-lock check.
            if (state == State.Action) InterruptAction();
            Trigger(animParams.Contains(HitHeavyHash) ? HitHeavyHash : HitHash);
            float len = def.animSet != null ? def.animSet.hitHeavyLength : 0.8f;
            // Lasts the heavy hit animation length, clamped to 0.5–1.1 s, or 0.8 s without an
            // animation set.
            EnterCC(State.Knockdown, Mathf.Clamp(len, 0.5f, 1.1f));
            // Uses the internal knockback path, which gives way to an external knockback already
            // applied this frame.
            if (push > 0f) Knockback(dir, push, true);
            nextAttackTime = Mathf.Max(nextAttackTime, Time.time + 0.8f);
        }

        /// <summary>Sersem: hareket ve saldırıyı bloke eder.</summary>
        public void ApplyStun(float seconds)
        {
            // Stun durations of zero or less, dead enemies and Juggernauts are ignored.
            if (state == State.Dead || seconds <= 0f || def == null) return;
            if (HasAffix(EnemyAffix.Juggernaut)) return; // Juggernaut: sersem bağışıklığı
            if (IsBoss)
            {
                // Boss sersemlemez: süre denge sayacına yük olarak eklenir.
                poiseCur += seconds * 1.2f;
                lastPoiseHit = Time.time;
                if (poiseCur >= poiseMax)
                {
                    poiseCur = 0f;
                    Stagger(3.5f);
                }
                return;
            }
            // Elites take half. A second stun within 4 s of the last one ending is halved again: a
            // 2 s stun on an elite then lasts 0.5 s. The result is capped at 4 s, and anything
            // under 0.15 s is dropped.
            if (EliteRank >= 1) seconds *= 0.5f;
            // CC diminishing: üst üste zincirlemeyi kır (yakın zamanda sersemlemediyse tam süre)
            if (Time.time - lastStunEnd < 4f) seconds *= 0.5f;
            seconds = Mathf.Min(seconds, 4f);
            if (seconds < 0.15f) return;
            if (state == State.Action)
            {
                // A phase-locked boss action is neither interrupted nor stunned.
                if (boss != null && boss.PhaseLocked) return; // faz saldırısı kesilmez
                InterruptAction();
            }
            EnterCC(State.Stunned, seconds);
            SetBool(StunnedHash, true);
            if (HUD.Instance != null) HUD.Instance.ShowFloatingText(HeadPosition, "SERSEM", new Color(1f, 0.9f, 0.4f), 24f);
        }

        /// <summary>CC'ye gir: aynı state'te uzun olan süre kazanır; daha uzun süren sersemi başka bir CC kısaltamaz.</summary>
        void EnterCC(State s, float seconds)
        {
            // In the same state the longer end time wins. A different state replaces the end time,
            // which can shorten it, except that nothing else can cut a longer stun. Example:
            // stunned until t=5, then a 0.8 s knockdown at t=4 ends at 4.8, so it is ignored.
            float until = Time.time + seconds;
            if (state == State.Stunned && s != State.Stunned && ccUntil > until) return;
            ccUntil = s == state ? Mathf.Max(ccUntil, until) : until;
            SetState(s);
            StopAgent();
        }

        void EndCC()
        {
            staggerTotal = 0f;
            // Goes back to Chase only while the player is alive and within 60 units; otherwise
            // returns home.
            SetState(distToPlayer < 60f && PlayerController.Instance != null && !PlayerController.Instance.IsDead ? State.Chase : State.Return);
        }

        /// <summary>Yavaşlatma. Elit/boss'ta yarıya iner, bütün kalabalığı tek darbeyle donduran olmasın.</summary>
        public void ApplySlow(float percent, float duration)
        {
            if (def == null || state == State.Dead) return;
            // Slows of 100% or more become stuns of the same length.
            if (percent >= 100f) { ApplyStun(duration); return; }
            // Juggernaut: yavaşlama yarıya iner
            if (HasAffix(EnemyAffix.Juggernaut)) percent *= 0.5f;
            // The halvings stack: a Juggernaut boss hit by a 40% slow gets 10%.
            if (IsBoss) percent *= 0.5f;
            // Strength and expiry are kept separately, so a weak long slow after a strong short
            // one keeps the strong percent until the later expiry.
            slowPercent = Mathf.Max(slowPercent, percent);
            slowUntil = Mathf.Max(slowUntil, Time.time + duration);
            RefreshSpeed();
        }

        /// <summary>Yavaşlatmanın saldırı hızına yansıyan payı: en fazla %40.</summary>
        float AttackSlowFactor => 1f - Mathf.Clamp01(slowPercent / 100f) * 0.4f;

        /// <summary>Kovalama hızı: taban hız × çarpanlar × yavaşlama; boss olmayanlarda en fazla 6.</summary>
        float ChaseSpeed(float factor)
        {
            // A 50% slow halves the speed. Phase 2 and later add 15% for bosses, and definitions
            // that are not bosses are capped at 6.
            float sp = def.moveSpeed * speedMult * buffSpeed * factor * (1f - Mathf.Clamp01(slowPercent / 100f));
            if (IsBoss && BossPhase >= 2) sp *= 1.15f;
            return def.isBoss ? sp : Mathf.Min(sp, 6f);
        }

        void RefreshSpeed()
        {
            if (agent == null || def == null) return;
            // Called after any slow, buff or phase change so the agent speed follows.
            agent.speed = ChaseSpeed(1f);
        }

        public void Buff(float damage, float speed, float duration)
        {
            // Each part keeps the larger value, so a weaker buff never lowers an active one but
            // can extend its end time.
            buffDamage = Mathf.Max(buffDamage, damage);
            buffSpeed = Mathf.Max(buffSpeed, speed);
            buffUntil = Mathf.Max(buffUntil, Time.time + duration);
            RefreshSpeed();
        }

        /// <summary>Geri itme. Manuel NavMesh hareketiyle uygulanır. Elit dirençli, boss ve Juggernaut etkilenmez.</summary>
        public void Knockback(Vector3 dir, float amount)
        {
            Knockback(dir, amount, false);
        }

        void Knockback(Vector3 dir, float amount, bool internalSlide)
        {
            if (def == null || state == State.Dead || amount <= 0f) return;
            if (def.isBoss || HasAffix(EnemyAffix.Juggernaut)) return;
            // One external knockback per frame, and the stronger one wins. The internal slide is
            // skipped if an external push already landed this frame.
            int frame = Time.frameCount;
            if (internalSlide)
            {
                if (knockFrame == frame) return; // bu karede dışarıdan gelen geri itme zaten var
            }
            else
            {
                if (knockFrame == frame && amount <= knockFrameAmount) return; // frame başına tek tepki, güçlü olan kazanır
                knockFrame = frame;
                knockFrameAmount = amount;
            }
            // Elites add 0.3 resistance: a base of 0.2 becomes 0.5, and a push of 2 becomes 1.
            // Pushes that end up under 0.05 are dropped.
            float resist = Mathf.Clamp01(def.knockbackResist + (EliteRank >= 1 ? 0.3f : 0f));
            amount *= (1f - resist);
            if (amount < 0.05f) return;
            // A direction of zero falls back to pushing straight backward.
            dir.y = 0f; if (dir.sqrMagnitude < 0.0001f) dir = -transform.forward;
            // Toplam yol baştan belirlenir, kareler arasında dağıtılır — süre 0.15–0.34s.
            knockTotal = dir.normalized * amount;
            knockStart = Time.time;
            // The duration grows with distance: a push of 1 takes 0.17 s, 5 takes 0.33 s, and 6 or
            // more is capped at 0.34 s.
            knockDur = Mathf.Clamp(0.13f + amount * 0.04f, 0.15f, 0.34f);
            knockApplied = 0f;
            knockActive = true;
        }

        /// <summary>Ease-Out Cubic: başta hızlı, varışta yavaşlar.
        /// E(x) = 1 − (1 − x)³; her karede eğrideki artış kadar yol uygulanır.</summary>
        void UpdateKnock(float now)
        {
            // Applies only the growth of the curve since the last frame. At the halfway point the
            // curve is 0.875, so most of the push lands early.
            float x = Mathf.Clamp01((now - knockStart) / knockDur);
            float inv = 1f - x;
            float curve = 1f - inv * inv * inv;
            Vector3 d = knockTotal * (curve - knockApplied);
            knockApplied = curve;
            // The curve still advances when the agent is off the NavMesh, so that frame's share is
            // not applied.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.Move(d); // manuel taşıma
            if (x >= 1f) knockActive = false;
        }

        public void ApplyBurn(float totalDamage, float duration, GameObject source, int sourceLevel)
        {
            if (state == State.Dead || health == null) return;
            // Burn ticks and stacking are left to StatusEffects; this only blocks dead or
            // health-less enemies.
            StatusEffects.ApplyBurn(health, totalDamage, duration, source, sourceLevel);
        }

        private void CheckBossPhase()
        {
            float frac = health.Normalized;
            // The loop lets one big hit cross several marks, calling OnPhase for each. The stat
            // boost fires only on reaching phase 2, which happens at most once because the phase
            // only grows.
            while (bossPhase < BossMarks.Length && frac < BossMarks[bossPhase])
            {
                bossPhase++;
                if (bossPhase == 2)
                {
                    damageMult *= 1.2f;
                    speedMult *= 1.15f;
                    attackSpeedMult *= 1.15f;
                    RefreshSpeed();
                    transform.localScale *= 1.1f;
                }
                if (boss != null) boss.OnPhase(bossPhase);
            }
        }

        private void OnDied(Health h)
        {
            // Only the first call runs.
            if (state == State.Dead) return; // tek kapı: ikinci çağrı yok sayılır
            // Tanımı olmayan düşman: doğrudan yok et.
            if (def == null)
            {
                state = State.Dead; Destroy(gameObject); return;
            }
            // Stops the running action, its telegraph and all coroutines before setting Dead, so
            // no routine keeps moving the body.
            actionId++;
            if (actionRoutine != null) { StopCoroutine(actionRoutine); actionRoutine = null; }
            if (actionTelegraph != null) { actionTelegraph.Cancel(); actionTelegraph = null; }
            StopAllCoroutines();
            knockActive = false;
            manualSpeedUntil = 0f;
            castStart = castEnd = 0f; // cast çubuğu da kapanır
            spawnRiseStart = -1f;
            ResetModelPose();
            SetModelVisible(true);
            state = State.Dead;
            // Releases whatever this enemy holds in the director and drops its token.
            EnemyDirector.ReleaseAll(this);
            ownsToken = false;
            // The agent is stopped while still valid on the NavMesh, then disabled.
            if (agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.ResetPath(); }
            agent.enabled = false;
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                    if (colliders[i] != null) colliders[i].enabled = false;
            }
            flashOn = false; flashColorUntil = 0f; ApplyTint(false);
            float now = Time.time;
            bool small = SmallBody;
            deathStarted = true;
            deathStart = now;
            deathLanded = false;
            deathSinking = false;
            rewardsGiven = false;
            // A boss that did not detonate stays in the stunned pose instead of playing a death
            // animation.
            bossDying = IsBoss && !detonated;
            bossPulses = 0;
            // Each corpse is counted only once.
            if (!countedCorpse)
            {
                countedCorpse = true;
                liveCorpses++;
            }
            if (animator != null && animator.isActiveAndEnabled)
            {
                SetFloat(SpeedHash, 0f);
                SetAttackSpeed(1f);
                ResetActionTriggers();
                if (bossDying)
                {
                    // Ölen boss sersem pozunda kalır; diğerleri ölüm animasyonunu oynatır.
                    SetBool(StunnedHash, true);
                }
                else
                {
                    SetBool(StunnedHash, false);
                    if (animParams.Contains(DeathIndexHash))
                        animator.SetInteger(DeathIndexHash, Random.Range(0, 2));
                    Trigger(DieHash);
                }
            }
            Vector3 pos = transform.position;
            // A flying enemy takes the ground below its hover height as the floor for death
            // effects.
            float floor = EnemyGround.HeightAt(pos.x, pos.z,
                pos.y - (def.flying ? def.hoverHeight : 0f));
            Vector3 burstPos = pos + Vector3.up * (BodyHeight * 0.55f);
            if (detonated)
            {
                // Patlayan düşman büyük patlama efektiyle ölür.
                EnemyDeathFx.Pop(burstPos, FxScale);
            }
            else
            {
                // Death effects use the last direct hit's direction, and heavy or crit hits give a
                // stronger blow.
                EnemyDeathFx.Blow(deathKind, def.family, burstPos, floor, lastHitDir,
                    FxScale, lastHitHeavy || lastHitCrit, small, bodyColor);
            }
            EnemyDirector.Sound(IsBoss ? "boss_death" : EnemyDirector.DieKey(def.family),
                pos, IsBoss ? 1f : 0.75f, 0.08f);
            BeginDeathMotion(small, now);
            // The spawner is notified on every death that has a definition.
            if (spawner != null) spawner.NotifyDeath(this);
            // A champion gets the full notice; an elite that is not a boss gets a smaller burst
            // and shake.
            if (IsChampion && HUD.Instance != null)
            {
                HUD.Instance.Notify("Şampiyon düştü: " + championName, new Color(1f, 0.85f, 0.3f));
                // Şampiyon ölümü: kısa sarsıntı + ses + büyük patlama
                IsoCamera.ShakeCam(0.24f, 0.25f);
                SoundManager.Play("epic_drop", 0.8f, 0.08f);
                VfxFactory.Nova(pos + Vector3.up * 1f, new Color(1f, 0.85f, 0.25f), 2.4f, "slam");
            }
            else if (EliteRank >= 1 && !IsBoss)
            {
                // Elit ölümü: sarı patlama + sarsıntı
                IsoCamera.ShakeCam(0.18f, 0.2f);
                VfxFactory.Nova(pos + Vector3.up * 0.8f, new Color(1f, 0.75f, 0.2f), 1.8f);
            }
            if (affixComp != null) affixComp.OnDeath(pos);
            if (boss != null) boss.OnDeath();
            if (def.isBoss)
            {
                // Boss ölünce minyonları da ölür
                for (int i = 0; i < minions.Count; i++)
                    if (minions[i] != null && !minions[i].IsDead)
                        minions[i].Health.TakeDamage(new DamageInfo { amount = 1e7f, sourceLevel = level, hitPoint = minions[i].transform.position });
            }
        }

        void ResetActionTriggers()
        {
            // Only triggers the animator actually has are reset.
            if (animator == null || !animator.isActiveAndEnabled) return;
            for (int i = 0; i < ActionTriggerHashes.Length; i++)
                if (animParams.Contains(ActionTriggerHashes[i]))
                    animator.ResetTrigger(ActionTriggerHashes[i]);
        }

        /// <summary>
        /// Model height times scale, with the scale floored at 0.1.
        /// </summary>
        float BodyHeight => bodyHeightUnit * Mathf.Max(0.1f, transform.localScale.y);
        /// <summary>
        /// A height of 1.8 gives an effect scale of 1, clamped to 0.45–3.
        /// </summary>
        float FxScale => Mathf.Clamp(BodyHeight / 1.8f, 0.45f, 3f);
        /// <summary>
        /// Swarm enemies, or bodies under 0.75 tall, count as small.
        /// </summary>
        bool SmallBody => def != null && (def.swarm || BodyHeight < 0.75f);
        bool HeavyBody => def != null && (def.isBoss || def.family == EnemyFamily.Golem ||
            BodyHeight >= 2.4f || def.hpTier >= 2.2f);
    }
}
