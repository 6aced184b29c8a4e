/*
 * Runs the enemy's special moves as coroutines, each driving one action from warning to recovery.
 * Nearly every routine follows the same sequence. It stamps nextAbilityTime first, so even an
 * early exit spends the cooldown. It then shows a telegraph and cast bar and waits or tracks the
 * player through a windup. After that it calls Commit, clears actionTelegraph, zeroes castStart
 * and castEnd, and tests the player's position once for damage and effects. It ends with a short
 * recovery wait and EndAction. Aim is usually sampled only early in the windup and then frozen, so
 * the final hit test uses the locked aim and a late move can dodge it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    public partial class EnemyController : MonoBehaviour
    {
        /// <summary>
        /// Places count spawn spots in a ring 2.2 units out from the enemy, warns on each for the
        /// channel, then spawns one add per spot and makes it aggro. With count 3 the base angles
        /// are 0°, 120° and 240° from the current forward, each jittered by up to 20°.
        /// </summary>
        IEnumerator SummonRoutine(EnemyDefinition minionDef, int count, float channel)
        {
            nextAbilityTime = Time.time + def.abilityCooldown;
            SetAttackSpeed(1f);
            Trigger(animParams.Contains(CastRaiseHash) ? CastRaiseHash : CastHash);
            BeginCast(channel, "Çağırıyor");
            Vector3[] spots = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Mathf.Max keeps the divisor at least 1.
                float angle = (float)i / Mathf.Max(1, count) * 360f + Random.Range(-20f, 20f);
                spots[i] = transform.position + Quaternion.Euler(0f, angle, 0f) * transform.forward * 2.2f;
                EnemyTelegraph tell = EnemyTelegraph.Circle(spots[i], 0.9f, channel, EnemyTelegraph.Shadow, null);
                // Only the first telegraph is kept in actionTelegraph; the others are created and
                // not tracked here.
                if (i == 0) actionTelegraph = tell;
            }
            SetFlashColor(new Color(0.6f, 0.3f, 1f), channel);
            EnemyDirector.Sound("cast", transform.position, 0.6f, 0.2f);
            yield return new WaitForSeconds(channel);
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            // The spots were computed before the wait, so adds appear under the warnings even if
            // the enemy turned while channeling.
            for (int i = 0; i < count; i++)
            {
                EnemyController add = SpawnAdd(minionDef, spots[i], true);
                // SpawnAdd can return null, so each result is checked before Aggro.
                if (add != null) add.Aggro(false);
            }
            yield return new WaitForSeconds(0.5f);
            EndAction();
        }

        /// <summary>
        /// Channels for 1.3 seconds while turning toward the ally, then restores a quarter of the
        /// ally's maximum health, for example 100 on a 400-health ally. The ally must be non-null
        /// when the routine starts, because the glow effect reads its position before any null
        /// check.
        /// </summary>
        IEnumerator HealRoutine(EnemyController ally)
        {
            nextAbilityTime = Time.time + def.abilityCooldown;
            SetAttackSpeed(1f);
            Trigger(animParams.Contains(CastRaiseHash) ? CastRaiseHash : CastHash);
            BeginCast(1.3f, "İyileştiriyor");
            SetFlashColor(new Color(0.4f, 1f, 0.5f), 1.3f);
            EnemyFx.Puff(ally.transform.position + Vector3.up * 0.2f, new Color(0.45f, 1f, 0.5f),
                EnemyFx.PuffKind.Glow, 14, 0.5f, 1.4f, 0.12f, 0.3f, 1.3f, 0.8f, -0.2f, true, 35f);
            float t = 0f;
            while (t < 1.3f)
            {
                t += Time.deltaTime;
                // The ally is rechecked each frame because it may be destroyed during the channel.
                if (ally != null) FaceTowards(ally.transform.position, 360f);
                yield return null;
            }
            Commit();
            castStart = castEnd = 0f;
            // A dead or destroyed ally at the end skips the heal, but the cooldown is already
            // spent.
            if (ally != null && !ally.IsDead)
            {
                ally.health.Heal(ally.health.maxHealth * 0.25f);
                VfxFactory.Nova(ally.transform.position + Vector3.up * 0.1f, new Color(0.4f, 1f, 0.5f), 1.6f, "nova");
                EnemyDirector.Sound("heal", ally.transform.position, 0.6f, 0.2f);
            }
            yield return new WaitForSeconds(0.4f);
            EndAction();
        }

        /// <summary>
        /// Teleports to a NavMesh point about 2.2 units behind the player, then strikes after a
        /// short delay.
        /// </summary>
        IEnumerator BlinkRoutine(PlayerController player)
        {
            // The cooldown is stamped before the early exits, so a failed teleport still costs at
            // least 6 seconds.
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            if (player == null)
            {
                EndAction();
                yield break;
            }
            NavMeshHit hit;
            // The probe spot is offset against the player's forward. SamplePosition looks for
            // NavMesh within 2 units of it, and with none found the move is cancelled.
            if (!NavMesh.SamplePosition(player.transform.position - player.transform.forward * 2.2f,
                out hit, 2f, NavMesh.AllAreas))
            {
                EndAction();
                yield break;
            }
            actionTelegraph = EnemyTelegraph.Circle(hit.position, 1.2f, 0.45f, EnemyTelegraph.Shadow, null);
            SetFlashColor(new Color(0.45f, 0.2f, 0.75f), 0.45f);
            yield return new WaitForSeconds(0.45f);
            Commit();
            actionTelegraph = null;
            VfxFactory.BlinkDeparture(transform.position + Vector3.up);
            // The departure effect is placed before Warp so it marks the old spot; the arrival
            // effect after it marks the new one.
            Warp(hit.position);
            VfxFactory.BlinkArrival(hit.position + Vector3.up);
            EnemyDirector.Sound("arcane", hit.position, 0.6f, 0.2f);
            FaceInstant(player.transform.position);
            if (HUD.Instance != null && distToPlayer < 14f)
                HUD.Instance.ShowFloatingText(HeadPosition, "GÖLGE PUSU!", new Color(0.78f, 0.45f, 1f), 20f);
            // Falls back from the special animation to the second attack, then to the basic
            // attack, depending on which parameters the animator has.
            Trigger(animParams.Contains(SpecialHash) ? SpecialHash
                : (animParams.Contains(Attack2Hash) ? Attack2Hash : AttackHash));
            yield return new WaitForSeconds(0.25f);
            // The hit is tested 0.25 seconds after arrival against the player's current position.
            // A player who gets 2.5 or more flat units away avoids both the damage and the slow.
            if (player != null && !player.IsDead
                && EnemyGround.Flat(player.transform.position, transform.position) < 2.5f)
            {
                DamagePlayer(1.35f, Element.Physical, 0f, true, 0.35f, 0f);
                EnemyDirector.SlowPlayer(30f, 1.5f, "Gölge Felci");
                VfxFactory.HitSpark(player.transform.position + Vector3.up, new Color(0.6f, 0.2f, 0.9f), true);
                EnemyDirector.Sound("hit_flesh", player.transform.position, 0.8f, 0.2f);
            }
            yield return new WaitForSeconds(0.35f);
            // Pushes back the next basic attack so it does not follow the ambush at once.
            nextAttackTime = Time.time + 0.5f;
            EndAction();
        }

        /// <summary>
        /// Screams in a 5-unit circle around the enemy after a 1-second warning, dealing ice damage
        /// and a slow to a player still inside.
        /// </summary>
        IEnumerator WailRoutine()
        {
            nextAbilityTime = Time.time + Mathf.Max(8f, def.abilityCooldown);
            float r = 5f;
            // This circle gets the enemy's transform as its last argument, while the other circles
            // here get null.
            actionTelegraph = EnemyTelegraph.Circle(transform.position, r, 1f, EnemyTelegraph.Control, transform);
            Trigger(animParams.Contains(RoarHash) ? RoarHash : CastHash);
            BeginCast(1f, "Çığlık");
            SetFlashColor(new Color(0.5f, 0.9f, 1f), 1f);
            yield return new WaitForSeconds(1f);
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            VfxFactory.Nova(transform.position + Vector3.up * 0.2f, new Color(0.55f, 0.85f, 1f), r, "frost");
            EnemyDirector.Sound("enemy_aggro_ghost", transform.position, 0.9f, 0.3f);
            PlayerController p = PlayerController.Instance;
            // The flat distance must be strictly below r, so a player exactly on the edge is
            // missed.
            if (p != null && !p.IsDead && EnemyGround.Flat(p.transform.position, transform.position) < r)
            {
                DamagePlayer(0.9f, Element.Ice, 0f, false, 0.2f, 0f);
                EnemyDirector.SlowPlayer(40f, 2f, "Dehşete Düştün");
            }
            yield return new WaitForSeconds(0.4f);
            EndAction();
        }

        /// <summary>
        /// Roars, then after 0.6 seconds buffs every living enemy of the same family within 12 flat
        /// units. The cooldown is a fixed 14 seconds and ignores def.abilityCooldown.
        /// </summary>
        IEnumerator HowlRoutine()
        {
            nextAbilityTime = Time.time + 14f;
            Trigger(animParams.Contains(RoarHash) ? RoarHash : AttackHash);
            EnemyDirector.Sound("enemy_aggro_beast", transform.position, 1f, 0.5f);
            yield return new WaitForSeconds(0.6f);
            int rallied = 0;
            for (int i = 0; i < All.Count; i++)
            {
                EnemyController e = All[i];
                // The howler itself passes these checks at distance zero, so it is buffed and
                // counted too.
                if (e == null || e.IsDead || e.def == null || e.def.family != def.family) continue;
                // 144 is 12 squared; comparing squared distances avoids a square root.
                if (EnemyGround.FlatSqr(e.transform.position, transform.position) > 144f) continue;
                e.Buff(1.2f, 1.25f, 7f);
                EnemyFx.Puff(e.transform.position + Vector3.up * 0.5f, new Color(1f, 0.3f, 0.2f),
                    EnemyFx.PuffKind.Glow, 8, 0.5f, 1.5f, 0.12f, 0.25f, 0.8f, 0.4f, -0.3f, true, 35f);
                rallied++;
            }
            // Because the howler counts itself, rallied above 1 means at least one other pack
            // member was buffed, so a lone howl shows no text.
            if (rallied > 1 && HUD.Instance != null && distToPlayer < 20f)
                HUD.Instance.ShowFloatingText(HeadPosition, "ULUMA!", new Color(1f, 0.45f, 0.3f), 30f);
            yield return new WaitForSeconds(0.3f);
            EndAction();
        }

        /// <summary>
        /// Bashes in a 2.4-unit cone in front of the enemy after a 0.5-second windup.
        /// </summary>
        IEnumerator ShieldBashRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 600f);
            float range = 2.4f;
            float arc = 65f;
            actionTelegraph = EnemyTelegraph.Cone(transform.position, dir, range, arc, 0.5f, EnemyTelegraph.Danger);
            SetAttackSpeed(1.2f);
            // Uses animation slot 1 when the anim set has it, otherwise slot 0.
            Trigger(SlotHashes[def.animSet != null && def.animSet.Has(1) ? 1 : 0]);
            EnemyDirector.Sound("telegraph", transform.position, 0.45f, 0.25f);
            float wt = 0f;
            while (wt < 0.5f)
            {
                wt += Time.deltaTime;
                // Aim follows the player only for the first 0.2 seconds. After that dir is frozen
                // and the cone test below uses it, so a late sidestep can leave the cone.
                if (wt < 0.2f && player != null)
                {
                    dir = PlayerDir();
                    FaceTowards(transform.position + dir, 360f);
                }
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            // This sound plays on every bash; the impact sound, text and camera shake need a hit.
            EnemyDirector.Sound("block", transform.position, 0.8f, 0.2f);
            if (player != null && !player.IsDead
                && EnemyTelegraph.InCone(transform.position, dir, range, arc, player.transform.position, 0.2f))
            {
                DamagePlayer(1.4f, Element.Physical, 2.5f, true, 0.8f, 0f);
                EnemyDirector.Sound("shield_bash", transform.position, 0.7f, 0.2f);
                if (HUD.Instance != null)
                    HUD.Instance.ShowFloatingText(player.transform.position + Vector3.up * 1.5f,
                        "KALKAN DARBESİ!", new Color(1f, 0.8f, 0.3f), 24f);
                if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.25f);
            }
            yield return new WaitForSeconds(0.35f);
            EndAction();
        }

        /// <summary>
        /// Hops backward from the enemy's facing at 8.5 units per second for up to 0.25 seconds,
        /// about 2.1 units when not interrupted.
        /// </summary>
        IEnumerator SmokeEvadeRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(5f, def.abilityCooldown);
            EnemyDirector.Sound("dodge", transform.position, 0.7f, 0.2f);
            EnemyFx.Puff(transform.position + Vector3.up * 0.5f, new Color(0.7f, 0.7f, 0.7f, 0.6f),
                EnemyFx.PuffKind.Smoke, 12, 0.8f, 2f, 0.15f, 0.4f, 1.2f, 0.8f, -0.2f, true, 35f);
            if (HUD.Instance != null && distToPlayer < 12f)
                HUD.Instance.ShowFloatingText(HeadPosition, "DUMAN KAÇIŞI!", new Color(0.85f, 0.85f, 0.9f), 22f);
            // The retreat direction is taken once, so turning during the hop does not steer it.
            Vector3 backDir = -transform.forward;
            float dur = 0.25f;
            float t = 0f;
            float speed = 8.5f;
            // Leaves early if something moves the enemy out of the action state.
            while (t < dur && state == State.Action)
            {
                t += Time.deltaTime;
                manualSpeed = speed;
                // manualSpeedUntil is pushed only 0.1 seconds ahead each frame, so the override
                // lapses soon after the loop stops refreshing it.
                manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh)
                    agent.Move(backDir * speed * Time.deltaTime);
                yield return null;
            }
            // Clears the override at once rather than letting the last 0.1 seconds run out.
            manualSpeedUntil = 0f;
            yield return new WaitForSeconds(0.2f);
            EndAction();
        }

        /// <summary>
        /// Slams the ground in a 3.6-unit circle centred on the enemy after a 0.85-second windup.
        /// </summary>
        IEnumerator GroundSlamRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(7f, def.abilityCooldown);
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 500f);
            float radius = 3.6f;
            actionTelegraph = EnemyTelegraph.Circle(transform.position, radius, 0.85f, EnemyTelegraph.Heavy, null);
            BeginCast(0.85f, "Zemin Darbesi");
            EnemyDirector.Sound("telegraph", transform.position, 0.55f, 0.3f);
            SetLean(-8f, 15.686273f);
            float wt = 0f;
            while (wt < 0.85f)
            {
                wt += Time.deltaTime;
                // Turning toward the player in the first 0.34 seconds only sets the facing. The
                // hit test is a circle, so facing does not change who is hit.
                if (wt < 0.34f && player != null)
                {
                    dir = PlayerDir();
                    FaceTowards(transform.position + dir, 300f);
                }
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            // Leans forward for the impact; after the recovery wait the lean is set back to 0.
            SetLean(12f, 240f);
            Trigger(SlotHashes[def.animSet != null && def.animSet.Has(2) ? 2 : 0]);
            EnemyDirector.Sound("ground_slam", transform.position, 0.9f, 0.2f);
            VfxFactory.DustPuff(transform.position, Vector3.up, 10);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.38f);
            // Uses squared distances, with 3.6 squared being 12.96. A player exactly on the edge
            // is still hit.
            if (player != null && !player.IsDead
                && EnemyGround.FlatSqr(transform.position, player.transform.position) <= radius * radius)
            {
                DamagePlayer(1.9f, Element.Physical, 3.5f, true, 1.2f, 0f);
                VfxFactory.HitSpark(player.transform.position + Vector3.up * 1f, new Color(1f, 0.4f, 0.2f), true);
            }
            yield return new WaitForSeconds(0.4f);
            SetLean(0f, 40f);
            EndAction();
        }

        /// <summary>
        /// Lobs a projectile at where the player is predicted to be 0.4 seconds ahead. A player
        /// moving at 5 units per second is aimed 2 units ahead. The target is fixed at the start,
        /// so the windup only turns the enemy toward that spot.
        /// </summary>
        IEnumerator SpitRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            SetAttackSpeed(0.9f);
            Trigger(AttackHash);
            float windup = 0.55f;
            // Without a player, the spit lands 5 units straight ahead.
            Vector3 target = player != null
                ? player.transform.position + EnemyDirector.PlayerVelocity * 0.4f
                : transform.position + transform.forward * 5f;
            float t = 0f;
            while (t < windup)
            {
                t += Time.deltaTime;
                FaceTowards(target, 400f);
                yield return null;
            }
            Commit();
            // Each projectile setting falls back when the definition leaves it unset: a poison
            // hazard, a built-in colour and a 2.4-unit splash radius. A colour counts as unset
            // when it equals default(Color) or Color.clear.
            HazardKind hazard = def != null && def.projectileHazard != HazardKind.None
                ? def.projectileHazard : HazardKind.Poison;
            Color color = def != null && def.projectileColor != default(Color) && def.projectileColor != Color.clear
                ? def.projectileColor : new Color(0.85f, 0.95f, 0.8f);
            float aoe = def != null && def.projectileAoe > 0f ? def.projectileAoe : 2.4f;
            // The element is always poison here, whatever the definition's projectile element is.
            FireProjectile(CastOrigin, target, 11f, 0.6f, Element.Poison, color, true, aoe, hazard, 1.2f, 0f);
            if (def != null && def.family == EnemyFamily.Beast)
                EnemyDirector.Sound("frog_croak", transform.position, 0.75f, 0.2f);
            else
                EnemyDirector.Sound("poison", transform.position, 0.5f, 0.2f);
            float recover = 0f;
            SetLean(0f, 35f);
            // Recovery lasts up to 0.6 seconds. After its first 0.25 seconds the enemy turns back
            // toward the player's current position.
            while (recover < 0.6f && state == State.Action)
            {
                recover += Time.deltaTime;
                if (recover > 0.25f && PlayerController.Instance != null)
                    FaceTowards(PlayerController.Instance.transform.position, 150f);
                yield return null;
            }
            EndAction();
        }

        /// <summary>
        /// Breathes fire in a 7.5-unit cone after a 1-second warning, then leaves a burning patch
        /// ahead.
        /// </summary>
        IEnumerator BreathRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 720f);
            float r = 7.5f;
            float half = 30f;
            actionTelegraph = EnemyTelegraph.Cone(transform.position, dir, r, half, 1f, EnemyTelegraph.Fire);
            Trigger(Attack2Hash);
            BeginCast(1f, "Alev Nefesi");
            EnemyDirector.Sound("telegraph", transform.position, 0.6f, 0.3f);
            float bt = 0f;
            while (bt < 1f)
            {
                bt += Time.deltaTime;
                // Aim tracks the player only during the first 0.45 seconds. The frozen dir then
                // decides both the hit cone and where the fire patch lands.
                if (bt < 0.45f && player != null)
                {
                    dir = PlayerDir();
                    FaceTowards(transform.position + dir, 260f);
                }
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            EnemyDirector.Sound("fire", transform.position, 1f, 0.1f);
            Vector3 origin = CastOrigin;
            // Six glow puffs are spaced 1.1 units apart from 1.5 to 7.0, just inside the 7.5
            // range. Each sits 0.3 units lower and is larger than the one before, so the stream
            // drops and widens.
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = transform.position + dir * (1.5f + i * 1.1f);
                EnemyFx.Puff(new Vector3(p.x, origin.y - 0.3f * i, p.z), new Color(1f, 0.55f, 0.15f),
                    EnemyFx.PuffKind.Glow, 6, 0.5f, 2f, 0.4f + i * 0.12f, 0.9f + i * 0.15f, 0.5f,
                    0.3f + i * 0.15f, 0f, false, 35f);
            }
            // The hit test reads the global player instance rather than the parameter.
            PlayerController pc = PlayerController.Instance;
            if (pc != null && !pc.IsDead
                && EnemyTelegraph.InCone(transform.position, dir, r, half, pc.transform.position, 0.2f))
            {
                DamagePlayer(2.2f, Element.Fire, 1.5f, true, 0.6f, 0f);
            }
            // The patch lands at 0.6 of the range, 4.5 units ahead, and spawns whether or not the
            // player was hit.
            EnemyHazard.Spawn(HazardKind.Fire, transform.position + dir * (r * 0.6f), 2.2f, 4f,
                RollDamage(0.18f), level, gameObject, 0f);
            float recover = 0f;
            SetLean(0f, 35f);
            while (recover < 0.7f && state == State.Action)
            {
                recover += Time.deltaTime;
                if (recover > 0.3f && pc != null)
                    FaceTowards(pc.transform.position, 140f);
                yield return null;
            }
            EndAction();
        }

        /// <summary>
        /// Drops an elemental spell on the spot where the player stood at the start of the cast.
        /// </summary>
        IEnumerator CasterSpellRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            if (player == null)
            {
                EndAction();
                yield break;
            }
            // The target is sampled once, so the player escapes by leaving the 2.4-unit circle
            // during the 0.85-second cast.
            Vector3 target = player.transform.position;
            // Physical counts as no element set, so it becomes fire. Ice and lightning share the
            // control colour, poison has its own, and everything else uses the fire colour and
            // name.
            Element elem = def.projectileElement != Element.Physical ? def.projectileElement : Element.Fire;
            Color tColor = elem == Element.Ice ? EnemyTelegraph.Control
                : elem == Element.Poison ? EnemyTelegraph.Poison
                : elem == Element.Lightning ? EnemyTelegraph.Control
                : EnemyTelegraph.Fire;
            string spellName = elem == Element.Ice ? "Buzul Kırağı"
                : elem == Element.Poison ? "Veba Sisi"
                : elem == Element.Lightning ? "Yıldırım Çarpması"
                : "Alev Patlaması";
            float r = 2.4f;
            actionTelegraph = EnemyTelegraph.Circle(target, r, 0.85f, tColor, null);
            Trigger(animParams.Contains(CastRaiseHash) ? CastRaiseHash : CastHash);
            BeginCast(0.85f, spellName);
            SetFlashColor(tColor, 0.85f);
            EnemyDirector.Sound("cast", transform.position, 0.7f, 0.2f);
            float ct = 0f;
            while (ct < 0.85f)
            {
                ct += Time.deltaTime;
                FaceTowards(target, 220f);
                yield return null;
            }
            Commit();
            actionTelegraph = null;
            castStart = castEnd = 0f;
            // If the enemy died during the cast, the routine stops here without EndAction or any
            // effect.
            if (state == State.Dead) yield break;
            if (HUD.Instance != null && distToPlayer < 18f)
                HUD.Instance.ShowFloatingText(target + Vector3.up * 1.5f, spellName.ToUpper() + "!", tColor, 20f);
            EnemyDirector.Sound(elem == Element.Fire ? "explosion" : "arcane", target, 0.8f, 0.2f);
            VfxFactory.Nova(target + Vector3.up * 0.1f, tColor, r, elem == Element.Fire ? "fire" : "nova");
            PlayerController p = PlayerController.Instance;
            if (p != null && !p.IsDead && EnemyGround.Flat(target, p.transform.position) <= r)
            {
                // DamagePlayer returns the damage dealt. Poison applies 40 percent of it, for
                // example 20 from a 50-damage hit, and nothing if no damage landed.
                float dealt = DamagePlayer(1.6f, elem, 1.2f, true, 0.6f, 0f);
                if (elem == Element.Ice)
                    EnemyDirector.SlowPlayer(35f, 2.5f, "Donma Etkisi");
                else if (elem == Element.Poison && dealt > 0f)
                    EnemyDirector.PoisonPlayer(dealt * 0.4f, level);
            }
            // Fire and poison leave a lingering patch of radius 1.92, which is 0.8 of the blast;
            // ice and lightning leave none.
            if (elem == Element.Fire)
                EnemyHazard.Spawn(HazardKind.Fire, target, r * 0.8f, 4f, RollDamage(0.18f), level, gameObject, 0f);
            else if (elem == Element.Poison)
                EnemyHazard.Spawn(HazardKind.Poison, target, r * 0.8f, 4f, RollDamage(0.18f), level, gameObject, 0f);
            yield return new WaitForSeconds(0.4f);
            EndAction();
        }

        /// <summary>
        /// Runs one of two volleys, chosen by def.lobProjectile: three lobbed bombs fanned around
        /// the player, or one fast arrow down a warned lane.
        /// </summary>
        IEnumerator ThrowerVolleyRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(6f, def.abilityCooldown);
            if (player == null)
            {
                EndAction();
                yield break;
            }
            if (def.lobProjectile)
            {
                Trigger(AttackHash);
                BeginCast(0.6f, "Bomba Salvosu");
                EnemyDirector.Sound("telegraph", transform.position, 0.5f, 0.2f);
                float wt = 0f;
                while (wt < 0.6f)
                {
                    wt += Time.deltaTime;
                    FaceTowards(player.transform.position, 300f);
                    yield return null;
                }
                Commit();
                castStart = castEnd = 0f;
                if (state == State.Dead) yield break;
                if (HUD.Instance != null && distToPlayer < 16f)
                    HUD.Instance.ShowFloatingText(HeadPosition, "BOMBA YAĞMURU!", new Color(1f, 0.6f, 0.2f), 20f);
                // The bomb aim is taken after the windup, so it uses the player's latest position.
                Vector3 baseTarget = player.transform.position;
                HazardKind haz = def.projectileHazard != HazardKind.None ? def.projectileHazard : HazardKind.Fire;
                Color pCol = def.projectileColor != default(Color) && def.projectileColor != Color.clear
                    ? def.projectileColor : new Color(1f, 0.5f, 0.15f);
                for (int i = -1; i <= 1; i++)
                {
                    // The enemy-to-player vector is rotated by -22, 0 and +22 degrees. All three
                    // bombs land at the player's distance along an arc, with the middle one on the
                    // player.
                    Vector3 offset = Quaternion.Euler(0f, i * 22f, 0f) * (baseTarget - transform.position);
                    Vector3 aim = transform.position + offset;
                    FireProjectile(CastOrigin, aim, 12f, 0.55f, def.projectileElement, pCol, true, 2f, haz, 1.1f, 0f);
                    // Spacing the throws 0.12 seconds apart stretches the volley over about a
                    // quarter second.
                    yield return new WaitForSeconds(0.12f);
                }
            }
            else
            {
                Vector3 dir = PlayerDir();
                FaceTowards(transform.position + dir, 600f);
                // The lane is the player's distance plus 4, capped at 16. A player 5 units away
                // gets a 9-unit lane; one 14 units away gets 16.
                float length = Mathf.Min(distToPlayer + 4f, 16f);
                actionTelegraph = EnemyTelegraph.Lane(transform.position, dir, length, 1.2f, 0.7f, EnemyTelegraph.Danger);
                Trigger(AttackHash);
                BeginCast(0.7f, "Delici Ok");
                EnemyDirector.Sound("telegraph", transform.position, 0.45f, 0.2f);
                float wt = 0f;
                while (wt < 0.7f)
                {
                    wt += Time.deltaTime;
                    // Aim follows the player only for the first 0.28 seconds. The arrow then flies
                    // along the frozen dir toward the far end of the lane.
                    if (wt < 0.28f && player != null)
                    {
                        dir = PlayerDir();
                        FaceTowards(transform.position + dir, 300f);
                    }
                    yield return null;
                }
                Commit();
                actionTelegraph = null;
                castStart = castEnd = 0f;
                if (state == State.Dead) yield break;
                if (HUD.Instance != null && distToPlayer < 18f)
                    HUD.Instance.ShowFloatingText(HeadPosition, "DELİCİ OK!", new Color(0.95f, 0.85f, 0.7f), 20f);
                EnemyDirector.Sound("enemy_attack_swing", transform.position, 0.8f, 0.2f);
                Color arrowCol = def.projectileColor != default(Color) && def.projectileColor != Color.clear
                    ? def.projectileColor : new Color(0.9f, 0.85f, 0.8f);
                // The arrow is fired at speed 24 with no splash and no hazard.
                FireProjectile(CastOrigin, transform.position + dir * length, 24f, 1.7f, def.projectileElement,
                    arrowCol, false, 0f, HazardKind.None, 1.2f, 0f);
            }
            yield return new WaitForSeconds(0.4f);
            EndAction();
        }

        /// <summary>
        /// Winds up for 0.28 seconds with aim locked at the start, then dashes that way at 11.5
        /// units per second for up to 0.22 seconds, about 2.5 units.
        /// </summary>
        IEnumerator SwarmPounceRoutine(PlayerController player)
        {
            nextAbilityTime = Time.time + Mathf.Max(3.8f, def.abilityCooldown);
            if (player == null)
            {
                EndAction();
                yield break;
            }
            Vector3 dir = PlayerDir();
            FaceTowards(transform.position + dir, 720f);
            SetLean(-12f, 42.857143f);
            Trigger(AttackHash);
            EnemyDirector.Sound("enemy_aggro_beast", transform.position, 0.45f, 0.2f);
            yield return new WaitForSeconds(0.28f);
            Commit();
            SetLean(8f, 180f);
            float dur = 0.22f;
            float t = 0f;
            // hit makes sure the dash damages the player at most once, even though contact is
            // checked every frame.
            bool hit = false;
            float speed = 11.5f;
            while (t < dur && state == State.Action)
            {
                t += Time.deltaTime;
                manualSpeed = speed;
                manualSpeedUntil = Time.time + 0.1f;
                if (agent.enabled && agent.isOnNavMesh)
                    agent.Move(dir * speed * Time.deltaTime);
                // Contact means less than 1.4 flat units between enemy and player.
                if (!hit && player != null && !player.IsDead
                    && EnemyGround.Flat(transform.position, player.transform.position) < 1.4f)
                {
                    hit = true;
                    float dealt = DamagePlayer(1.35f, HitElement(), 0.8f, false, 0.4f, 0f);
                    // The poison amount scales with the damage dealt, while the slow uses
                    // def.onHitSlow directly. Both need a hit that dealt damage and a positive
                    // setting.
                    if (dealt > 0f && def.onHitPoison > 0f)
                        EnemyDirector.PoisonPlayer(dealt * def.onHitPoison, level);
                    if (dealt > 0f && def.onHitSlow > 0f)
                        EnemyDirector.SlowPlayer(def.onHitSlow, 1.5f, "Yavaşlatıldı");
                    VfxFactory.HitSpark(player.transform.position + Vector3.up * 0.8f, Color.red, false);
                }
                yield return null;
            }
            // Clears the speed override at once, so the enemy returns to normal speed before the
            // recovery wait.
            manualSpeedUntil = 0f;
            SetLean(0f, 40f);
            yield return new WaitForSeconds(0.25f);
            EndAction();
        }
    }
}
