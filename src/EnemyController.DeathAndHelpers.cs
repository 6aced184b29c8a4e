/*
 * Runs an enemy's death from the killing blow to removal. BeginDeathMotion works out the whole
 * plan once: push distance, hop, tumble or topple, landing time, linger and sink. TickDeath then
 * replays that plan every frame from the deathStart timestamp. It calls OnDeathLanded once, which
 * pays out rewards and spawns a splitter's children, and BeginSink once before the final Destroy.
 * The same partial class also steers a fleeing treasure enemy. It holds the shared helpers for
 * facing and banking, NavMeshAgent movement, player damage, projectiles, summoned minions and
 * guarded animator parameters.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    public partial class EnemyController : MonoBehaviour
    {
        // ------------------------------------------------------------------ DEATH
        /// <summary>
        /// Plans the whole death for this kill, once: where the body ends up, how it tumbles,
        /// hops or topples, when it lands, how long it lingers and how deep it sinks.
        /// Everything after this point only reads the plan.
        /// </summary>
        private void BeginDeathMotion(bool small, float now)
        {
            // --- where the body should END UP ---
            // Ground for the target, else whatever floor we already stand on.
            Vector3 o = transform.position;
            // Flying bodies ask EnemyGround for the floor below their hover height. Walkers snap
            // to the nearest NavMesh point within 4 units. If neither finds anything, the body
            // stays at its current height.
            float groundY = o.y;
            if (def.flying)
                groundY = EnemyGround.HeightAt(o.x, o.z, o.y - def.hoverHeight);
            else if (NavMesh.SamplePosition(o, out NavMeshHit gh, 4f, NavMesh.AllAreas))
                groundY = gh.position.y;

            // --- the tumble: how far the killing hit pushes the body ---
            float tumble = 0f;
            // Bosses and detonations get no push: tumble stays 0, so the slide target equals the
            // start point.
            if (!IsBoss && !detonated)
            {
                if (lastHitDot)
                {
                    // A fatal damage-over-time tick still gives a small flinch.
                    tumble = 0.15f;
                }
                else
                {
                    // Worked trace: heavy (1.15) + crit (0.35) + knock 2 × 0.5 (1.0) = 2.5. With
                    // no overkill and no resistance, a small body gives ×1.3 = 3.25, which the
                    // clamp below cuts to 2.8.
                    tumble = lastHitHeavy ? 1.15f : 0.5f;
                    if (lastHitCrit) tumble += 0.35f;
                    tumble += Mathf.Min(lastHitKnock, 2.4f) * 0.5f;
                    tumble += Mathf.Min(lastOverkill, 1.5f) * 0.4f;
                    // A knockbackResist of 1 leaves only a quarter of the push. Values outside
                    // 0..1 are clamped first.
                    tumble *= 1f - Mathf.Clamp01(def.knockbackResist) * 0.75f;     // armoured → shrugs it off
                    if (small) tumble *= 1.3f;                                      // small bodies go flying
                    else if (HeavyBody) tumble *= MinWindupElite;                     // armour soaks it; but not to nothing
                    if (EliteRank >= 1) tumble *= 0.8f;                               // hard to move
                    // Every push that reaches this line travels at least PunchDur units and at
                    // most 2.8.
                    tumble = Mathf.Clamp(tumble, PunchDur, 2.8f);
                }
            }

            // lastHitDir scales the push. NavMesh.Raycast runs at ground height and stops the body
            // at the first NavMesh edge instead of sliding it through a wall.
            Vector3 to = o + lastHitDir * tumble;
            if (tumble > 0f && !def.flying && NavMesh.Raycast(new Vector3(o.x, groundY, o.z), new Vector3(to.x, groundY, to.z), out NavMeshHit wall, NavMesh.AllAreas))
                to = wall.position;
            to.y = groundY;
            deathFrom = o;
            deathTo = to;
            // A detonation has no corpse to slide.
            deathSliding = !detonated;
            // Grounded slides last 0.24 + tumble × 0.1, kept within 0.26 to 0.52 seconds. For
            // example, a tumble of 0.5 gives 0.29 s and a tumble of 2.8 gives 0.52 s.
            deathSlideDur = def.flying ? MinCastElite : Mathf.Clamp(0.24f + tumble * 0.1f, 0.26f, 0.52f);

            // --- the hop and the tumble rotation, for grounded bodies only ---
            if (!def.flying && !detonated)
            {
                // Small bodies always hop: a tumble of 2.8 gives 0.22 + 0.616 = 0.836, clamped to
                // 0.65. Heavy bodies never hop, and other bodies hop only after a heavy hit, a
                // crit or a strong push.
                if (small)
                    deathHop = Mathf.Clamp(0.22f + tumble * 0.22f, 0.22f, 0.65f);
                else if (!HeavyBody && (lastHitHeavy || lastHitCrit || tumble > MinWindupElite))
                    deathHop = Mathf.Clamp(PunchSquashMax + tumble * PunchSquashMax, 0.08f, 0.38f);
                else
                    deathHop = 0f;
                // Rotate around the axis the hit came in on.
                Vector3 armAxis = Vector3.Cross(Vector3.up, -lastHitDir);
                // The cross product shrinks as the hit direction loses its horizontal part. Below
                // this threshold the axis is too short to normalise reliably, so the model gets no
                // tumble.
                if (armAxis.sqrMagnitude > 0.01f)
                {
                    // A tumble of 0.5 gives 4.5, lifted to 6 degrees. A tumble of 2.8 gives 25.2,
                    // cut to 22 degrees, then 27.5 after a heavy or critical hit.
                    float arm = Mathf.Clamp(tumble * 9f, 6f, 22f);
                    if (lastHitHeavy || lastHitCrit) arm *= 1.25f;
                    // A random yaw of up to ±12 degrees keeps repeated kills from tumbling
                    // identically.
                    deathTumbleRot = Quaternion.AngleAxis(Random.Range(-12f, 12f), Vector3.up)
                                   * Quaternion.AngleAxis(arm, armAxis.normalized);
                }
                else
                    deathTumbleRot = Quaternion.identity;
            }
            else
            {
                // Flying bodies and detonations neither hop nor tumble.
                deathHop = 0f;
                deathTumbleRot = Quaternion.identity;
            }

            // --- the fall: bodies with a looping death clip TOPPLE over ---
            // Only when the anim set has a looping death and there is a model to rotate.
            deathTopple = !def.flying && !detonated && def.animSet != null && def.animSet.deathLoops
                && model != null;
            // The current pose is captured here, so the topple and tumble blend from wherever the
            // animation left the model.
            deathRot0 = model != null ? model.localRotation : Quaternion.identity;
            // Flat on the floor, to one side or the other.
            deathRot1 = deathTopple
                ? Quaternion.AngleAxis(Random.value < 0.5f ? 86f : -86f, Vector3.forward) * deathRot0
                : deathRot0;
            // A topple needs at least 0.45 s so that the fall to the side reads.
            if (deathTopple) deathSlideDur = Mathf.Max(deathSlideDur, 0.45f);

            // --- when it lands, and how long it lingers ---
            float deathDur = def.animSet != null ? Mathf.Max(0.3f, def.animSet.deathLength) : 1.2f;
            // The first matching case below wins. For example, a humanoid with a 1.0 s clip lands
            // 0.4 s after death, and a plain creature uses 35% of its clip within the given
            // bounds.
            bool humanDeath = def.animSet != null && def.animSet.humanoid;
            if (detonated) deathLandAt = now + 0.05f;
            else if (bossDying) deathLandAt = now + BossDyingTime + Mathf.Clamp(deathDur * 0.45f, MinWindupElite, 1.2f);
            else if (def.flying || deathTopple) deathLandAt = now + deathSlideDur;   // down when the tween lands
            else if (deathKind == DeathFxKind.Spectral) deathLandAt = now + 0.3f;
            else if (small) deathLandAt = now + Mathf.Clamp(deathDur * 0.3f, 0.15f, 0.35f);
            else if (humanDeath) deathLandAt = now + Mathf.Clamp(deathDur * 0.4f, 0.35f, 0.7f);
            else deathLandAt = now + Mathf.Clamp(deathDur * 0.35f, 0.25f, MinWindupElite);
            // This is set on every death, but TickDeath reads it only while bossDying is true.
            bossDieAt = now + BossDyingTime;

            // --- how long it STAYS on the ground before it sinks ---
            float linger;
            // The linger counts from the landing time. A detonation starts sinking as soon as it
            // lands.
            if (detonated) linger = 0f;
            else if (IsBoss) linger = 10f;
            else if (deathKind == DeathFxKind.Spectral) linger = 0.5f;
            else if (small) linger = Random.Range(2.2f, 3f);
            else if (EliteRank >= 1) linger = 6f;                           // a ranked kill is a moment, not a detail
            else linger = Random.Range(4f, 5.5f);
            // A crowd of corpses starts burying sooner than its standard lifetime.
            if (!IsBoss && liveCorpses > CorpseBudget) linger = Mathf.Min(linger, 1.2f);
            // Once the global live-corpse count exceeds CorpseBudget, non-boss corpses linger at
            // most 1.2 s, which keeps the number of bodies on the floor bounded.
            deathLingerFor = linger;

            // --- the sink ---
            deathSinkDur = detonated ? 0.14f : IsBoss ? 3f : deathKind == DeathFxKind.Spectral ? 0.9f : 1.5f;
            // Bodies always sink at least 0.9 units. A body 2 units tall sinks 1.5.
            deathDepth = Mathf.Max(0.9f, BodyHeight * 0.75f);
        }

        /// <summary>
        /// This exposes the shared static corpse counter that BeginDeathMotion checks against
        /// CorpseBudget.
        /// </summary>
        public static int LiveCorpses => liveCorpses;

        /// <summary>Runs every frame from the death to the Destroy: the boss collapse, the slide and
        /// fall, the landing, the linger and the sink.</summary>
        private void TickDeath(float now)
        {
            // Every phase below is timed from deathStart. The frame rate therefore changes only
            // sampling, not total duration.
            float elapsed = now - deathStart;
            // End the hit flash here, or the tint outlives the body.
            if (flashOn && now >= flashUntil)
            {
                // The flash ends here too, because the normal update that would clear it no longer
                // runs on a dead body.
                ApplyTint(false);
                // A pending kind colour takes over the flash.
                if (flashColorUntil > now) flashUntil = flashColorUntil;
                else flashOn = false;
            }
            // The boss's staged collapse: pulses, then the single big bang.
            if (bossDying)
            {
                // At most one pulse fires per frame, each at its scheduled offset in
                // BossPulseTimes. Screen shake grows with each pulse: 0.16, then 0.22, and so on.
                if (bossPulses < BossPulseTimes.Length && elapsed >= BossPulseTimes[bossPulses])
                {
                    // bossPulses doubles as the next index and as the shake multiplier, so it must
                    // be incremented before the shake call.
                    bossPulses++;
                    Color c = EnemyBoss.ThemeColor(def.bossKind);
                    EnemyDeathFx.BossPulse(transform.position + Vector3.up * (BodyHeight * MinCastElite), c, FxScale);
                    SetFlashColor(c, 0.18f);
                    if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.1f + 0.06f * bossPulses);
                    EnemyDirector.Sound("hit_heavy", transform.position, 0.75f, 0.05f);
                }
                // The final bang clears the stun pose and picks death index 0 where the controller
                // has that parameter. It then fires the Die trigger, and from here the landing and
                // sink are allowed to proceed.
                if (now >= bossDieAt)
                {
                    bossDying = false;
                    SetBool(StunnedHash, false);
                    if (animator != null && animParams.Contains(DeathIndexHash)) animator.SetInteger(DeathIndexHash, 0);
                    Trigger(DieHash);
                    Color c = EnemyBoss.ThemeColor(def.bossKind);
                    VfxFactory.Nova(transform.position + Vector3.up * 0.15f, c, Mathf.Min(8f, 4f + 1.5f * FxScale), "nova");
                    EnemyDirector.Sound("explosion", transform.position, 0.8f, 0.1f);
                    if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.4f);
                }
            }
            // 1) Motion: the push + fall, clamped to t=1.
            if (deathSliding)
            {
                // The slide runs on a 0..1 progress clamped at 1, so a late frame lands exactly on
                // the target.
                float slideT = Mathf.Clamp01(elapsed / deathSlideDur);
                // This is a quartic ease-out: at slideT 0.5, u⁴ = 0.0625, so the body has already
                // covered 93.75% of the push.
                float u = 1f - slideT, tt = 1f - u * u * u * u;
                Vector3 sp = Vector3.LerpUnclamped(deathFrom, deathTo, tt);
                if (def.flying)
                    sp.y = Mathf.Lerp(deathFrom.y, deathTo.y, slideT * slideT);     // held up, then falls
                else
                {
                    // Follow the floor when it is close, else the interpolated height.
                    float gy = Mathf.Lerp(deathFrom.y, deathTo.y, tt);
                    // EnemyGround is asked for the floor under the current point, using the eased
                    // height as a hint.
                    float gr = EnemyGround.HeightAt(sp.x, sp.z, gy);
                    // Real ground is followed only within 0.8 units of the eased height. Larger
                    // jumps such as ledges or gaps fall back to the smooth interpolation.
                    sp.y = Mathf.Abs(gr - gy) < 0.8f ? gr : gy;
                    // 4·t·(1−t) is a parabola that is 0 at both ends and peaks at t = 0.5 with
                    // exactly deathHop of extra height.
                    if (deathHop > 0f) sp.y += deathHop * 4f * slideT * (1f - slideT);
                }
                transform.position = sp;
                if (model != null)
                {
                    // The topple uses slideT², so the fall speeds up like gravity. The tumble uses
                    // a sine of 1.3·t, so it finishes at about 77% of the slide and holds there.
                    if (deathTopple)
                        model.localRotation = Quaternion.Slerp(deathRot0, deathRot1, slideT * slideT);
                    else if (deathTumbleRot != Quaternion.identity)
                        model.localRotation = Quaternion.Slerp(deathRot0, deathTumbleRot * deathRot0,
                                                                Mathf.Sin(Mathf.Clamp01(slideT * 1.3f) * Mathf.PI * 0.5f));
                }
                if (slideT >= 1f)
                {
                    // Clearing the flag also unblocks the linger and sink check below.
                    deathSliding = false;
                    if (deathTopple && model != null)
                    {
                        // Snap flat and let the clip finish very slowly.
                        model.localRotation = deathRot1;
                        // The death clip keeps playing at a crawl instead of stopping or snapping
                        // back while the body lies flat.
                        if (animator != null) animator.speed = 0.02f;
                    }
                }
            }

            // 2) The landing.
            if (!deathLanded && now >= deathLandAt) { deathLanded = true; OnDeathLanded(); }

            // 3) Down into the ground - always follows landing and the linger.
            if (deathLanded && !deathSinking && !deathSliding && !bossDying && now >= deathLandAt + deathLingerFor)
                BeginSink(now);
            if (deathSinking)
            {
                // Sink progress runs from 0 to 1 over deathSinkDur. Each branch maps it to its own
                // motion.
                float u = Mathf.Clamp01((now - deathSinkStart) / deathSinkDur);
                if (detonated)
                {
                    // A detonation swells to 1.35× just before u = 0.35, then shrinks along
                    // (1−u)·2 (1.3× at u = 0.35, 0 at u = 1). The floor of 0.001 avoids a zero
                    // scale.
                    if (model != null) model.localScale = modelBaseScale * Mathf.Max(0.001f, u < 0.35f ? 1f + u : (1f - u) * 2f);
                }
                else if (deathKind == DeathFxKind.Spectral)
                {
                    // A spectral body rises instead of sinking and shrinks by 1−u², so it vanishes
                    // at the end.
                    transform.position = deathSinkFrom + Vector3.up * (MinWindupElite * u);
                    if (model != null) model.localScale = modelBaseScale * Mathf.Max(0.001f, 1f - u * u);
                }
                else
                    transform.position = deathSinkFrom + Vector3.down * (deathDepth * u * u);
                if (u >= 1f)
                {
                    deathSinking = false;
                    deathStarted = false;
                    // Removal happens only here, once the sink completes. deathStarted is cleared
                    // first.
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>The moment of impact: the landing fx and sound, the rewards, and a splitter's
        /// children.</summary>
        private void OnDeathLanded()
        {
            Vector3 p = transform.position;
            float g = EnemyGround.HeightAt(p.x, p.z, p.y);
            // This uses the same 0.8-unit rule as the slide: the floor if it is close, otherwise
            // the body's own height.
            Vector3 feet = new Vector3(p.x, Mathf.Abs(g - p.y) < 0.8f ? g : p.y, p.z);

            if (!detonated)
            {
                bool small = SmallBody, heavy = HeavyBody;
                if (IsBoss) EnemyDeathFx.BossCollapse(feet, EnemyBoss.ThemeColor(def.bossKind), FxScale);
                EnemyDeathFx.Land(deathKind, def.family, feet, lastHitDir, FxScale, small, heavy, bodyColor);
                EnemyDeathFx.LandSound(deathKind, small, heavy, p);
                // Only heavy bodies within 18 units of the player shake the camera. A boss shakes
                // it harder.
                if (heavy && IsoCamera.Instance != null && distToPlayer < 18f)   // a hard landing is felt
                    IsoCamera.Instance.Shake(IsBoss ? 0.35f : 0.1f);
            }

            // Rewards are paid even for detonations, which skip the landing effects. GrantRewards
            // keeps this to one payout.
            GrantRewards();

            // Splitter: spawn its children around the body.
            if (def.behaviour == Behaviour.Splitter && def.minion != null && !isMinion)
                for (int i = 0; i < Mathf.Max(1, def.minionCount); i++)
                {
                    EnemyController a = SpawnAdd(def.minion, p + Quaternion.Euler(0f, i * 180f + 60f, 0f) * Vector3.forward * 1.2f, false);
                    if (a != null) a.Aggro(false);
                }
        }

        /// <summary>Kill credit and treasure loot, ONCE.</summary>
        private void GrantRewards()
        {
            // The flag guarantees a single payout however many times this is called.
            if (rewardsGiven) return;
            rewardsGiven = true;
            if (GameManager.Instance != null) GameManager.Instance.OnEnemyKilled(this);

            if (IsTreasure)
            {
                // Random.Range with integers excludes its top value, so the multiplier is 6 to 10.
                // For example, 10 gold per kill × 8 = 80, which spills as three piles of 26 each
                // (integer division, at least 1 each).
                int gold = Balance.GoldPerKill(level) * Random.Range(6, 11);
                for (int i = 0; i < 3; i++)
                    LootManager.SpawnGold(Mathf.Max(1, gold / 3), transform.position + Random.insideUnitSphere * 1.2f);
                VfxFactory.Nova(transform.position + Vector3.up * 0.4f, new Color(1f, 0.85f, PunchDur), 4.5f, "gold");
                if (HUD.Instance != null) HUD.Instance.ShowBanner("HAZİNE CİNİ YAKALANDI", "Bol ganimet saçıldı!", new Color(1f, 0.88f, PunchDur));
                SoundManager.Play("gold", 1f, 0.08f);
            }
        }

        /// <summary>Starts the corpse sinking into the ground.</summary>
        private void BeginSink(float now)
        {
            deathSinking = true;
            deathSinkStart = now;
            // The sink offsets are measured from this frozen start point, not from the moving
            // transform.
            deathSinkFrom = transform.position;
            // A sinking body must not leave shadow behind it.
            if (renderers != null)
                foreach (Renderer r in renderers)
                    if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Only spectral deaths dissolve, with a pale flash held for the whole sink.
            if (deathKind == DeathFxKind.Spectral && !detonated)
            {
                // A ghost dissolves where the body stood.
                EnemyDeathFx.Dissolve(transform.position + Vector3.up * (BodyHeight * 0.5f), FxScale, bodyColor);
                SetFlashColor(Color.Lerp(bodyColor, Color.white, 0.5f), deathSinkDur);
            }
        }

        // ------------------------------------------------------------------ DESPAWN (culled / returned to pool)
        public void Despawn()
        {
            // Dead bodies are skipped, so despawning twice or despawning a corpse does nothing.
            if (state == State.Dead) return;
            // The burst is sized by the body's current vertical scale.
            if (def != null) EnemyFx.SpawnBurst(transform.position, def.family, transform.localScale.y);
            state = State.Dead;
            if (spawner != null) spawner.NotifyGone(this);
            Destroy(gameObject);
        }

        // ------------------------------------------------------------------ HELPERS

        private Color BodyColor()
        {
            // The family colour stays the answer unless some material scores above the starting
            // best of 0.05.
            Color c = EnemyFx.FamilyColor(def != null ? def.family : 0);
            float best = 0.05f;
            if (renderers != null)
                for (int r = 0; r < renderers.Length; r++)
                {
                    // Per-sub-renderer colors when available.
                    Color[] subs = subBaseColors != null && r < subBaseColors.Length ? subBaseColors[r] : null;
                    // A renderer without sub-colours contributes exactly one candidate, its entry
                    // in baseColors.
                    int n = subs != null ? subs.Length : 1;
                    for (int i = 0; i < n; i++)
                    {
                        Color mc = subs != null ? subs[i] : baseColors[r];
                        Color.RGBToHSV(mc, out float _, out float s, out float v);
                        if (v < 0.15f) continue;                    // too dark to be the body colour
                        if (s < 0.08f && v > 0.85f) continue;       // near-white: teeth, bone, eyes
                        // Bright, saturated colours win. For example, v 0.8 and s 0.5 score 0.8 ×
                        // 0.85 = 0.68, while a grey with the same v scores 0.28.
                        float score = v * (0.35f + s);
                        if (score > best) { best = score; c = mc; }
                    }
                }
            Color tint = def != null ? def.tint : Color.white;
            // The chosen colour is multiplied by the definition's tint, each channel is clamped,
            // and alpha is forced to opaque.
            return new Color(Mathf.Clamp01(c.r * tint.r), Mathf.Clamp01(c.g * tint.g), Mathf.Clamp01(c.b * tint.b), 1f);
        }

        private void PruneMinions()
        {
            // Iterating backward keeps RemoveAt from shifting unvisited entries, so destroyed and
            // dead minions are all dropped.
            for (int i = minions.Count - 1; i >= 0; i--)
                if (minions[i] == null || minions[i].IsDead) minions.RemoveAt(i);
        }
        /// <summary>
        /// Reading the count prunes the list first, so it never counts dead minions.
        /// </summary>
        public int LiveMinions { get { PruneMinions(); return minions.Count; } }

        /// <summary>Treasure goblins never fight: they idle, then flee - and vanish if the player can't stop them.</summary>
        private void UpdateTreasure(PlayerController player, bool pOk, float now)
        {
            // While crowd control lasts, the enemy does nothing. Its state ends once ccUntil
            // passes.
            if (state == State.Stunned || state == State.Stagger || state == State.Knockdown)
            { if (now >= ccUntil) EndCC(); return; }
            if (!pOk) return;

            // Engaged: flee and drop coins; after ~26s of it, escape.
            bool engaged = distToPlayer < 14f || (now - lastDamageTime) < 10f;
            // The enemy counts as engaged within 14 units of the player, or for 10 s after its
            // last damage.
            if (engaged)
            {
                // The 26 s escape timer starts on the first engaged frame.
                if (treasureEngagedTime <= 0f) treasureEngagedTime = now;
                if (now - treasureEngagedTime > 26f)
                {
                    VfxFactory.BlinkDeparture(transform.position + Vector3.up * MinWindupElite);
                    if (HUD.Instance != null) HUD.Instance.Notify("Hazine Cini kaçmayı başardı!", new Color(1f, 0.85f, 0.4f));
                    // An escape removes the enemy without a death sequence or rewards.
                    if (spawner != null) spawner.NotifyGone(this);
                    state = State.Dead;
                    Destroy(gameObject);
                    return;
                }
                // Fleeing repaths every 0.4 s. It tries to reach a point 7 units directly away
                // from the player, then points rotated FarIdleDistance and −55 degrees. The first
                // one that samples onto the NavMesh within 4 units is used.
                if (now >= nextFleeRepath && agent.isOnNavMesh)
                {
                    nextFleeRepath = now + 0.4f;
                    Vector3 away = EnemyGround.FlatDir(player.transform.position, transform.position);
                    foreach (float a in new[] { 0f, FarIdleDistance, -55f })
                        if (NavMesh.SamplePosition(transform.position + (Quaternion.Euler(0f, a, 0f)) * away * 7f, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                        { agent.isStopped = false; agent.speed = def.moveSpeed * speedMult; agent.SetDestination(hit.position); break; }
                }
                // A coin drops every 1.8 s while engaged, worth half a kill's gold and at least 1.
                if (now >= nextTreasureCoinTime)
                {
                    nextTreasureCoinTime = now + 1.8f;
                    LootManager.SpawnGold(Mathf.Max(1, Balance.GoldPerKill(level) / 2), transform.position);
                    EnemyFx.Puff(transform.position + Vector3.up * MinWindupElite, new Color(1f, 0.85f, 0.3f), EnemyFx.PuffKind.Spark, 8, 1.5f, 3f, 0.05f, 0.1f, 0.5f, PunchDur, 1f, true, 35f);
                }
            }
            else Wander(now);
            // Passing pOk as false makes the body face along its flight, not toward the player.
            UpdateFacing(player.transform.position, false, Time.deltaTime);
        }

        /// <summary>Eye/beam origin: a height that follows the model's scale.</summary>
        public Vector3 EyePos => transform.position + Vector3.up * (1.5f * Mathf.Max(MinWindupElite, transform.localScale.y));

        /// <summary>Muzzle / cast point: the cast point if the prefab has one, otherwise a point in front of the chest.</summary>
        public Vector3 CastOrigin
        {
            get
            {
                // The fallback point sits 0.5 units forward and at the head height scaled by
                // MinWindupElite. Both are multiplied by the body's vertical scale, and the head
                // height defaults to 2 when no definition exists.
                if (castPoint != null) return castPoint.position;
                float s = transform.localScale.y;
                return transform.position + transform.forward * 0.5f * s + Vector3.up * ((def != null ? def.headHeight : 2f) * MinWindupElite * s);
            }
        }

        /// <summary>The player's chest.</summary>
        private static Vector3 ChestOf(PlayerController p) => p.transform.position + Vector3.up * 1.2f;
        /// <summary>
        /// This returns the fallback point whenever no PlayerController instance exists.
        /// </summary>
        private Vector3 PlayerPosOr(Vector3 fallback)
        {
            PlayerController p = PlayerController.Instance;
            return p != null ? p.transform.position : fallback;
        }

        /// <summary>Flat direction toward the player, or along our own forward when there is none.</summary>
        public Vector3 PlayerDir()
        {
            // Without a player, the fallback point one unit ahead gives our own forward as the
            // direction.
            return EnemyGround.FlatDir(transform.position, PlayerPosOr(transform.position + transform.forward));
        }

        /// <summary>Eye-to-chest line of sight at the player.</summary>
        private bool HasLosTo(PlayerController p)
        {
            return p != null && EnemyDirector.HasLineOfSight(EyePos, ChestOf(p));
        }

        public bool HasAffix(EnemyAffix a) => affixes.Contains(a);

        /// <summary>
        /// Only the first affix sets the colour. With no affixes, the given default is returned.
        /// </summary>
        Color EliteColorOr(Color d) => affixes.Count > 0 ? EliteAffixes.ColorOf(affixes[0]) : d;

        /// <summary>
        /// Affix priority is Molten, then Frozen, then Toxic, and Physical is returned when none is
        /// present.
        /// </summary>
        Element HitElement()
        {
            if (affixes.Contains(EnemyAffix.Molten)) return Element.Fire;
            if (affixes.Contains(EnemyAffix.Frozen)) return Element.Ice;
            if (affixes.Contains(EnemyAffix.Toxic)) return Element.Poison;
            return Element.Physical;
        }

        static string ElementSound(Element e)
        {
            switch (e)
            {
                case Element.Fire: return "fire";
                case Element.Ice: return "frost";
                case Element.Lightning: return "lightning";
                case Element.Poison: return "poison";
                // Physical and any other unlisted element use the "arcane" sound.
                default: return "arcane";
            }
        }

        /// <summary>Degrees between facing and the flat direction to a world point.</summary>
        float FacingError(Vector3 target)
        {
            Vector3 flat = target - transform.position;
            flat.y = 0f;
            // A target within 0.1 flat units counts as an error of 0 degrees, which avoids an
            // undefined angle.
            return flat.sqrMagnitude < 0.01f ? 0f : Vector3.Angle(transform.forward, flat);
        }

        /// <summary>Turn the body toward a world point at a finite rate.</summary>
        public void FaceTowards(Vector3 target, float degPerSec)
        {
            Vector3 flat = target - transform.position; flat.y = 0f;
            // Targets within 0.02 units give no stable heading, so the rotation is left unchanged.
            if (flat.sqrMagnitude < 0.0004f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), degPerSec * Time.deltaTime);
        }

        /// <summary>Snap onto a world point, only if it yields a usable heading.</summary>
        public void FaceInstant(Vector3 target)
        {
            Vector3 flat = target - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 0.0004f) transform.rotation = Quaternion.LookRotation(flat);
        }

        /// <summary>Drive the body's facing - toward the player when engaged, along the movement
        /// otherwise - and bank it into turns.</summary>
        void UpdateFacing(Vector3 ppos, bool pOk, float dt)
        {
            // In these states the body's facing is owned elsewhere, and bankTarget keeps its last
            // value.
            if (state == State.Action || state == State.Dead || state == State.Stunned || state == State.Knockdown) return;

            // Bosses turn slowest at 240 degrees per second and swarms fastest at 560. The checks
            // run in this order, so a swarming boss still turns at 240.
            float turn = def.isBoss ? 240f : def.swarm ? 560f
                       : def.family == EnemyFamily.Beast ? 440f : 360f;

            float headBefore = transform.eulerAngles.y;

            if ((state == State.Engage || state == State.Stagger) && pOk)
                FaceTowards(ppos, turn);
            else if (agent != null && agent.enabled)
            {
                // `desiredVelocity` keeps the intended heading while the agent is slowing to a stop.
                Vector3 vel = agent.velocity;
                // Near zero velocity on an active path, the intended velocity is used so the
                // heading doesn't snap while the agent brakes.
                if (vel.sqrMagnitude <= 0.01f && agent.hasPath) vel = agent.desiredVelocity;
                vel.y = 0f;

                // A kiting enemy keeps facing its target while it backs off.
                if (kiting && pOk)
                    FaceTowards(ppos, turn);
                else if (vel.sqrMagnitude > 0.01f)
                    FaceTowards(transform.position + vel, turn);
                else if (state == State.Chase && pOk)
                    FaceTowards(ppos, turn * 0.85f);
                else if (agent.hasPath
                         && (state == State.Return || state == State.Idle || wandering))
                {
                    // Turn toward the goal, not the route's first corner.
                    Vector3 to = agent.destination - transform.position; to.y = 0f;
                    if (to.sqrMagnitude > 0.01f) FaceTowards(transform.position + to, turn);
                }
            }

            float headAfter = transform.eulerAngles.y;
            float headDelta = Mathf.DeltaAngle(headBefore, headAfter);
            // The yaw rate is the change in heading this frame divided by dt. A dt near zero gives
            // 0 instead of a huge spike.
            float yawRate = dt > 0.0001f ? headDelta / dt : 0f;

            // Bank per family: beasts lean the most, golems barely at all.
            float factor = def.family == EnemyFamily.Beast ? 0.038f
                         : def.family == EnemyFamily.Golem ? 0.016f : 0.028f;
            float clamp = def.family == EnemyFamily.Beast ? 13f
                        : def.family == EnemyFamily.Golem ? 5f : 9f;
            // A right turn of 180 degrees per second banks a beast by −180 × 0.038 = −6.84
            // degrees, within its ±13 limit.
            bankTarget = Mathf.Clamp(-yawRate * factor, -clamp, clamp);
        }

        public void StopAgent()
        {
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                // ResetPath too, so hasPath does not keep reporting somewhere to go.
                if (agent.hasPath) agent.ResetPath();
            }
            // A far-off sentinel makes the next PathTo differ from lastDest, so PathTo won't skip
            // the request after a stop.
            lastDest = new Vector3(9999f, 0f, 9999f); // force a path after a stop (e.g. stagger ends)
        }

        /// <summary>One canonical "move the agent there": sets the speed and resumes before SetDestination.</summary>
        public void MoveAgentTo(Vector3 p, float speedFactor)
        {
            // This does nothing unless the agent exists, is enabled and is on the NavMesh, so
            // SetDestination is never called when those checks fail.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.speed = ChaseSpeed(speedFactor);
            agent.isStopped = false;
            agent.SetDestination(p);
            lastDest = p;
        }

        private void PathTo(Vector3 p, float now, float interval, float speedFactor)
        {
            // Repath requests are throttled to one per interval.
            if (now < repathTime) return;
            repathTime = now + interval;
            // When the goal moved less than MinWindupSwarm (compared as a squared flat distance)
            // and a path exists, the current route is kept.
            if (EnemyGround.FlatSqr(p, lastDest) < MinWindupSwarm && agent.hasPath) return;
            MoveAgentTo(p, speedFactor);
        }

        public void Warp(Vector3 p)
        {
            // A live agent must be warped, because setting the transform alone would desync it
            // from the NavMesh.
            if (agent != null && agent.enabled) agent.Warp(p);
            else transform.position = p;
        }

        /// <summary>A damage roll between the definition's min and max, scaled by the multipliers.</summary>
        public float RollDamage(float mult)
        {
            // The float overload of Random.Range includes both bounds. The roll is then scaled by
            // the enemy's damageMult, its buffDamage and the caller's multiplier.
            return Random.Range(def.minDamage, def.maxDamage) * damageMult * buffDamage * mult;
        }

        /// <summary>Hits the player and returns the health actually lost.</summary>
        public float DamagePlayer(float mult, Element el, float knockback, bool heavy = false, float stagger = 0.5f, float stun = 0f)
        {
            PlayerController p = PlayerController.Instance;
            if (p == null || p.IsDead || def == null) return 0f;
            float before = p.Health.current;
            float amount = RollDamage(mult);
            p.Health.TakeDamage(new DamageInfo
            {
                amount = amount,
                source = gameObject,
                sourceLevel = level,
                hitPoint = p.transform.position + Vector3.up * 1.2f,
                element = el,
                knockback = knockback,
                heavy = heavy,
                stagger = stagger,
                stunDuration = stun
            });
            // Comparing health before and after gives what TakeDamage really removed, never
            // negative. The affix callback and hit sound only react when something was lost.
            float dealt = Mathf.Max(0f, before - p.Health.current);
            if (dealt > 0f && affixComp != null) affixComp.OnDealtDamage(dealt);
            if (dealt > 0f)
                EnemyDirector.Sound(heavy ? "hit_heavy" : "enemy_hit", p.transform.position, heavy ? 0.9f : MinWindupElite, 0.06f);
            return dealt;
        }

        public bool PlayerWithin(Vector3 center, float radius)
        {
            PlayerController p = PlayerController.Instance;
            // The distance is measured flat, so height differences don't matter.
            return p != null && !p.IsDead && EnemyGround.Flat(center, p.transform.position) <= radius;
        }

        /// <summary>Spawns a minion near a point and tracks it as ours.</summary>
        public EnemyController SpawnAdd(EnemyDefinition d, Vector3 near, bool rise)
        {
            if (d == null) return null;
            EnemyController a = EnemySpawner.SpawnMinion(d, near);
            if (a == null) return null;
            // The minion's level is set to one below ours (at least 1) only when the definition's
            // level is more than 2 from ours.
            if (a.level != level && Mathf.Abs(d.level - level) > 2) a.SetLevel(Mathf.Max(1, level - 1));
            // A boss's adds share its home point.
            if (def.isBoss) a.home = home;
            minions.Add(a);
            a.PlaySpawn(rise);
            return a;
        }

        /// <summary>Fires a straight projectile, or lobs one onto a telegraphed circle.</summary>
        public void FireProjectile(Vector3 from, Vector3 target, float speed, float dmgMult, Element el, Color color,
                                   bool lob, float aoe, HazardKind hazard, float size = 1f, float homing = 0f)
        {
            float dmg = RollDamage(dmgMult);
            if (lob)
            {
                Vector3 landAt = EnemyGround.Snap(target);
                // Flight time is the flat distance divided by the speed, floored at 3. For
                // example, 12 units at speed 8 takes 1.5 s. The result is clamped between
                // MinCastElite and 1.5 s, and the telegraph circle lasts exactly that long.
                float flight = Mathf.Clamp(EnemyGround.Flat(from, landAt) / Mathf.Max(3f, speed), MinCastElite, 1.5f);
                EnemyTelegraph.Circle(landAt, Mathf.Max(1f, aoe), flight,
                                      hazard == HazardKind.Web ? new Color(0.9f, 0.9f, 1f) : EnemyTelegraph.Danger, null);
                EnemyProjectile.Lob(from, landAt, flight, dmg, level, el, color, aoe, hazard, gameObject, size);
                return;
            }
            // A straight shot uses the unnormalised from-to offset as its direction.
            EnemyProjectile.Fire(from, target - from, speed, dmg, level, el, color, aoe, hazard, gameObject, size, homing, 2.6f);
        }

        public void SetAttackSpeed(float s)
        {
            // Attack speed is kept between 0.05× and 2.5×.
            SetFloat(AttackSpeedHash, Mathf.Clamp(s, 0.05f, 2.5f));
        }

        /// <summary>Sets an animator trigger, falling back to the plain attack / hit trigger when the
        /// controller lacks the specific one.</summary>
        public void Trigger(int hash)
        {
            if (animator == null || !animator.isActiveAndEnabled) return;
            // An empty parameter set means the parameters are unknown, and the trigger is set
            // directly.
            if (animParams.Count > 0 && !animParams.Contains(hash))
            {
                // Missing attack and cast variants fall back to the plain Attack trigger if it
                // exists. A missing heavy-hit trigger falls back to Hit, and anything else is
                // dropped.
                if ((hash == Attack2Hash || hash == Attack3Hash || hash == SpecialHash || hash == CastHash || hash == CastRaiseHash)
                    && animParams.Contains(AttackHash))
                {
                    animator.SetTrigger(AttackHash);
                    return;
                }
                if (hash == HitHeavyHash && animParams.Contains(HitHash)) animator.SetTrigger(HitHash);
                return;
            }
            animator.SetTrigger(hash);
        }

        public bool HasAnimParam(int hash) => animParams.Contains(hash);

        private void SetFloat(int hash, float v)
        {
            // This uses the same guard as Trigger: the parameter is written when it is known to
            // exist or when the parameter list is empty.
            if (animator != null && animator.isActiveAndEnabled && (animParams.Count == 0 || animParams.Contains(hash)))
                animator.SetFloat(hash, v);
        }

        private void SetBool(int hash, bool v)
        {
            if (animator != null && animator.isActiveAndEnabled && (animParams.Count == 0 || animParams.Contains(hash)))
                animator.SetBool(hash, v);
        }
    }
}
