/*
 * Gives elite enemies random affixes: Roll picks them for a creature kind, StatMods scales base
 * stats per affix, and Setup binds the list to an owning controller and resets timers and visuals.
 * The owner then drives Tick every frame for auras, frost traps, fire trails, shields, teleports
 * and orbiting orbs, and calls OnDealtDamage, OnStruck and OnDeath for life-steal, poison, sparks
 * and death blasts. The next* fields are absolute Time.time deadlines shared between Setup,
 * OnEngage and Tick, so Setup must run before the first Tick.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    /// <summary>
    /// Second-tier specials on top of a nameplate. The lists and stat mods are pure data;
    /// the combat reactions run through EnemyController hooks.
    /// </summary>
    public class EliteAffixes : MonoBehaviour
    {
        /// <summary>
        /// Key passed to SetInvuln both when raising and when dropping the shield, so both calls
        /// must use the same value.
        /// </summary>
        const int InvulnShield = 4;

        EnemyController ec;
        readonly List<EnemyAffix> list = new List<EnemyAffix>(4);
        GameObject aura;
        /// <summary>
        /// Absolute Time.time deadlines: each effect fires once now reaches its value, and firing
        /// moves it forward by that effect's cooldown.
        /// </summary>
        float nextFrozen, nextShield, shieldEnd, nextTeleport, nextTrail, nextSpark;
        float nextOrbHit, nextAmbientTell;
        bool shieldUp;
        GameObject bubble;
        Transform orbRoot;
        readonly List<Transform> orbs = new List<Transform>(3);

        public IReadOnlyList<EnemyAffix> List => list;
        public bool Has(EnemyAffix a) { return list.Contains(a); }

        // ---------------- pure data ----------------

        static readonly EnemyAffix[] Pool =
        {
            EnemyAffix.Vampiric, EnemyAffix.Frozen, EnemyAffix.Molten, EnemyAffix.Arcane, EnemyAffix.Shielding,
            EnemyAffix.Teleporter, EnemyAffix.Fast, EnemyAffix.Juggernaut, EnemyAffix.Electrified, EnemyAffix.Toxic
        };

        public static string Name(EnemyAffix a)
        {
            switch (a)
            {
                case EnemyAffix.Vampiric: return "Kan Emici";
                case EnemyAffix.Frozen: return "Dondurucu";
                case EnemyAffix.Molten: return "Erimiş";
                case EnemyAffix.Arcane: return "Arkan Küreler";
                case EnemyAffix.Shielding: return "Kalkanlı";
                case EnemyAffix.Teleporter: return "Işınlanan";
                case EnemyAffix.Fast: return "Hızlı";
                case EnemyAffix.Juggernaut: return "Devasa";
                case EnemyAffix.Electrified: return "Yıldırımlı";
                case EnemyAffix.Toxic: return "Zehirli";
            }
            return a.ToString();
        }

        public static Color ColorOf(EnemyAffix a)
        {
            switch (a)
            {
                case EnemyAffix.Vampiric: return new Color(0.95f, 0.15f, 0.25f);
                case EnemyAffix.Frozen: return new Color(0.35f, 0.85f, 1f);
                case EnemyAffix.Molten: return new Color(1f, 0.45f, 0.1f);
                case EnemyAffix.Arcane: return new Color(0.8f, 0.35f, 1f);
                case EnemyAffix.Shielding: return new Color(1f, 0.9f, 0.5f);
                case EnemyAffix.Teleporter: return new Color(0.5f, 0.6f, 1f);
                case EnemyAffix.Fast: return new Color(0.5f, 1f, 0.9f);
                case EnemyAffix.Juggernaut: return new Color(0.85f, 0.75f, 0.55f);
                case EnemyAffix.Electrified: return new Color(1f, 0.95f, 0.35f);
                case EnemyAffix.Toxic: return new Color(0.4f, 1f, 0.35f);
            }
            return Color.white;
        }

        /// <summary>
        /// Multiplies in place, so a caller applies each rolled affix in turn and the factors
        /// compound: Fast plus Juggernaut gives speed 1.4 × 0.85 = 1.19 of base. Affixes without a
        /// case leave every stat unchanged.
        /// </summary>
        public static void StatMods(EnemyAffix a, ref float hp, ref float dmg, ref float speed,
            ref float scale, ref float armor, ref float atkSpeed)
        {
            switch (a)
            {
                case EnemyAffix.Fast: speed *= 1.4f; atkSpeed *= 1.3f; break;
                case EnemyAffix.Juggernaut: hp *= 1.5f; scale *= 1.2f; speed *= 0.85f; armor *= 1.5f; break;
                case EnemyAffix.Vampiric: hp *= 1.1f; break;
                case EnemyAffix.Molten: dmg *= 1.1f; break;
                case EnemyAffix.Shielding: hp *= 0.9f; break;
            }
        }

        /// <summary>Pick N distinct affixes, refusing combos that don't make sense for
        /// the kind (flyers can't be heavies; swarms neither heavies nor teleporters;
        /// ranged kinds mostly don't teleport in).</summary>
        public static List<EnemyAffix> Roll(int count, EnemyDefinition def)
        {
            var result = new List<EnemyAffix>(count);
            // Caps total draws at 50, so duplicates and rejected combos can't loop forever; the
            // result may hold fewer than count affixes, and count 0 returns an empty list.
            int guard = 0;
            while (result.Count < count && guard++ < 50)
            {
                var a = Pool[Random.Range(0, Pool.Length)];
                if (result.Contains(a)) continue;
                if (def != null && def.flying && a == EnemyAffix.Juggernaut) continue;
                if (def != null && def.swarm && (a == EnemyAffix.Juggernaut || a == EnemyAffix.Teleporter)) continue;
                if (def != null && def.ranged && a == EnemyAffix.Teleporter && Random.value < 0.6f) continue;
                // Only rejects Shielding when Juggernaut is already in the list; the order of
                // draws decides which one survives.
                if (a == EnemyAffix.Shielding && result.Contains(EnemyAffix.Juggernaut)) continue;
                result.Add(a);
            }
            return result;
        }

        // ---------------- lifecycle ----------------

        public void Setup(EnemyController owner, IList<EnemyAffix> affixes, bool treasure, bool leader)
        {
            if (shieldUp) DropShield();
            ec = owner;
            // Clearing the list and destroying the old aura, orbs and bubble lets Setup run again
            // on the same component without stacking visuals or leaving a stale shield.
            list.Clear();
            if (affixes != null)
                for (int i = 0; i < affixes.Count; i++) list.Add(affixes[i]);
            if (aura != null) { Destroy(aura); aura = null; }
            ClearOrbs();
            if (bubble != null) { Destroy(bubble); bubble = null; }
            shieldUp = false;
            // Outside play mode only the list is kept; no scene objects are spawned and no timers
            // are set.
            if (!Application.isPlaying) return;
            if (list.Count > 0 || treasure)
            {
                // Treasure wins the tint; otherwise the first affix picks the aura color. list[0]
                // is read only when the list is non-empty, because treasure is false there.
                Color c = treasure ? new Color(1f, 0.85f, 0.25f) : ColorOf(list[0]);
                aura = EnemyFx.Aura(transform, c, leader ? 1.25f : 0.95f, leader ? 16f : 10f);
            }
            float now = Time.time;
            nextFrozen = now + Random.Range(3f, 6f);
            nextShield = now + Random.Range(4f, 7f);
            nextTeleport = now + Random.Range(4f, 7f);
            nextTrail = now + 1f;
            // Sparks may fire on the very first qualifying hit, while the other effects wait their
            // random initial delays.
            nextSpark = now;
            if (Has(EnemyAffix.Arcane)) BuildOrbs();
        }

        /// <summary>
        /// Pushes the frost and shield timers at least 2.5 s and 3 s past engagement so they don't
        /// fire the instant combat starts; Max keeps any timer that is already later.
        /// </summary>
        public void OnEngage()
        {
            float now = Time.time;
            nextFrozen = Mathf.Max(nextFrozen, now + 2.5f);
            nextShield = Mathf.Max(nextShield, now + 3f);
        }

        // ---------------- tick ----------------

        public void Tick(float now, float distToPlayer)
        {
            if (ec == null || ec.IsDead || list.Count == 0) return;
            // Every offensive effect needs both engagement and the player within 22 m; out of that
            // range only orbs keep spinning and an active shield can still expire.
            bool fighting = ec.Engaged && distToPlayer < 22f;
            if (orbRoot != null) UpdateOrbs(now, fighting);
            if (!fighting)
            {
                if (shieldUp && now > shieldEnd) DropShield();
                return;
            }
            TickAmbientTells(now);
            if (Has(EnemyAffix.Frozen) && now >= nextFrozen && distToPlayer < 14f)
            {
                // The cooldown starts when the cast begins, so the 1.2 s warning lies inside the
                // 7–9 s gap.
                nextFrozen = now + Random.Range(7f, 9f);
                StartCoroutine(FrostOrbs());
            }
            if (Has(EnemyAffix.Molten) && now >= nextTrail && ec.Engaged)
            {
                nextTrail = now + 1f;
                float dmg = ec.RollDamage(0.15f);
                EnemyHazard.Spawn(HazardKind.Fire, transform.position, 1.2f * Mathf.Max(0.8f, ec.Scale),
                    4f, dmg, ec.Level, gameObject, 0f);
            }
            if (Has(EnemyAffix.Shielding))
            {
                if (!shieldUp && now >= nextShield) RaiseShield(now);
                else if (shieldUp && now > shieldEnd) DropShield();
            }
            if (Has(EnemyAffix.Teleporter) && now >= nextTeleport && !ec.Busy)
            {
                // The cooldown is consumed even when the player is outside 5–20 m, so a failed
                // range check waits a full 6–8 s before the next try.
                nextTeleport = now + Random.Range(6f, 8f);
                if (distToPlayer > 5f && distToPlayer < 20f) TeleportNearPlayer();
            }
        }

        /// <summary>
        /// Emits one small visual cue per affix every 1.8–2.7 s, scaled by the creature's size with
        /// a floor of 0.5.
        /// </summary>
        void TickAmbientTells(float now)
        {
            if (now < nextAmbientTell) return;
            nextAmbientTell = now + Random.Range(1.8f, 2.7f);
            Vector3 p = transform.position;
            float s = Mathf.Max(0.5f, ec != null ? ec.Scale : 1f);
            if (Has(EnemyAffix.Toxic))
                EnemyFx.Puff(p + Vector3.up * 0.35f * s, new Color(0.35f, 0.95f, 0.25f, 0.7f), EnemyFx.PuffKind.Smoke,
                    2, 0.4f, 1.2f, 0.18f * s, 0.4f * s, 0.8f, 0.2f, -0.05f, false);
            if (Has(EnemyAffix.Molten))
                EnemyFx.Puff(p + Vector3.up * 0.45f * s, new Color(1f, 0.55f, 0.1f), EnemyFx.PuffKind.Spark,
                    3, 1f, 2.5f, 0.04f * s, 0.08f * s, 0.6f, 0.2f, -0.1f, false);
            if (Has(EnemyAffix.Frozen))
                EnemyFx.GlintSmall(p + Vector3.up * (1.0f * s), new Color(0.35f, 0.85f, 1f));
            if (Has(EnemyAffix.Electrified))
                EnemyFx.Puff(p + Vector3.up * (0.8f * s), new Color(1f, 0.95f, 0.35f), EnemyFx.PuffKind.Spark,
                    2, 1.5f, 3.5f, 0.03f * s, 0.07f * s, 0.4f, 0.15f, 0.5f, false);
        }

        /// <summary>
        /// Marks three circles, one half a second ahead of the player's movement and two at random
        /// bearings 1.8–3.2 m from the player, then detonates them 1.2 s later. Positions are fixed
        /// at warning time, so the player can step out.
        /// </summary>
        IEnumerator FrostOrbs()
        {
            var player = PlayerController.Instance;
            if (player == null) yield break;
            Vector3 mid = player.transform.position;
            var spots = new Vector3[3];
            spots[0] = mid + EnemyDirector.PlayerVelocity * 0.5f;
            for (int i = 1; i < 3; i++)
                spots[i] = mid + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(1.8f, 3.2f);
            for (int i = 0; i < 3; i++)
                EnemyTelegraph.Circle(spots[i], 1.8f, 1.2f, EnemyTelegraph.Control);
            EnemyDirector.Sound("frost", mid, 0.5f, 0.3f);
            yield return new WaitForSeconds(1.2f);
            // The enemy may have died during the delay; it then yields without detonating or
            // dealing damage.
            if (ec == null || ec.IsDead) yield break;
            bool anyHit = false;
            for (int i = 0; i < 3; i++)
            {
                VfxFactory.Nova(spots[i] + Vector3.up * 0.1f, new Color(0.45f, 0.85f, 1f), 1.8f, "frost");
                // Every circle plays its nova, but damage and slow are applied once, however many
                // circles contain the player.
                if (!anyHit && ec.PlayerWithin(spots[i], 1.8f)) anyHit = true;
            }
            if (anyHit)
            {
                ec.DamagePlayer(1.1f, Element.Ice, 0f, false, 0.3f, 0f);
                EnemyDirector.SlowPlayer(45f, 1.6f, "Donuyor");
            }
        }

        void RaiseShield(float now)
        {
            shieldUp = true;
            shieldEnd = now + 3f;
            // Measured from raising, so with a 3 s shield the unshielded gap is 7–9 s.
            nextShield = now + Random.Range(10f, 12f);
            ec.SetInvuln(InvulnShield, true);
            // The bubble is built once and then only toggled active, so repeated shields reuse the
            // same objects.
            if (bubble == null)
            {
                bubble = new GameObject("ShieldBubble");
                bubble.transform.SetParent(transform, false);
                bubble.transform.localPosition = Vector3.up * 1.1f;
                EnemyFx.MakeQuad("Glow", bubble.transform, EnemyFx.GlowMat, new Color(1f, 0.9f, 0.5f, 0.55f), 3.2f, true, false);
                EnemyFx.MakeQuad("Ring", bubble.transform, EnemyFx.RingMat, new Color(1f, 0.95f, 0.7f, 0.8f), 3f, true, false);
            }
            bubble.SetActive(true);
            EnemyDirector.Sound("block", transform.position, 0.6f, 0.2f);
            if (HUD.Instance != null)
                HUD.Instance.ShowFloatingText(ec.HeadPosition, "KALKAN", new Color(1f, 0.9f, 0.5f), 26f);
        }

        void DropShield()
        {
            shieldUp = false;
            if (ec != null) ec.SetInvuln(InvulnShield, false);
            if (bubble != null) bubble.SetActive(false);
        }

        void TeleportNearPlayer()
        {
            var player = PlayerController.Instance;
            if (player == null) return;
            // Aims 2.4 m from the player at a random bearing; SamplePosition snaps it to the
            // nearest NavMesh point within 2 m, and if none exists the teleport is abandoned with
            // no effects.
            Vector3 want = player.transform.position +
                           Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 2.4f;
            if (!NavMesh.SamplePosition(want, out var hit, 2f, NavMesh.AllAreas)) return;
            VfxFactory.BlinkDeparture(transform.position + Vector3.up);
            ec.Warp(hit.position);
            ec.FaceInstant(player.transform.position);
            VfxFactory.BlinkArrival(hit.position + Vector3.up);
            EnemyDirector.Sound("arcane", hit.position, 0.5f, 0.2f);
        }

        // ---------------- arcane orbs ----------------

        void BuildOrbs()
        {
            orbRoot = new GameObject("ArcaneOrbs").transform;
            orbRoot.SetParent(transform, false);
            orbRoot.localPosition = Vector3.up * 1f;
            for (int i = 0; i < 3; i++)
            {
                var orb = new GameObject("Orb" + i).transform;
                orb.SetParent(orbRoot, false);
                EnemyFx.MakeQuad("Glow", orb, EnemyFx.GlowMat, new Color(0.8f, 0.35f, 1f, 0.9f), 1.1f, true, false);
                EnemyFx.MakeQuad("Core", orb, EnemyFx.GlowMat, new Color(1f, 0.85f, 1f, 1f), 0.45f, true, false);
                orbs.Add(orb);
            }
        }

        void ClearOrbs()
        {
            if (orbRoot != null) Destroy(orbRoot.gameObject);
            orbRoot = null;
            orbs.Clear();
        }

        /// <summary>
        /// Places three orbs 120° apart on a circle that widens and spins faster in combat: at
        /// 75°/s a full turn takes 4.8 s. Each orb also bobs 0.15 m vertically with its own phase
        /// offset i.
        /// </summary>
        void UpdateOrbs(float now, bool fighting)
        {
            float sc = Mathf.Max(0.6f, transform.localScale.y); // cancel parent scale
            // Example: localScale.y 2 gives a local radius of 1.3 while fighting, which the parent
            // scale turns back into 2.6 m; scales below 0.6 are treated as 0.6.
            float radius = (fighting ? 2.6f : 1.4f) / sc;
            float spin = now * (fighting ? 75f : 40f);
            for (int i = 0; i < orbs.Count; i++)
            {
                float a = (spin + i * 120f) * Mathf.Deg2Rad;
                orbs[i].localPosition = new Vector3(Mathf.Sin(a) * radius, Mathf.Sin(now * 2f + i) * 0.15f, Mathf.Cos(a) * radius);
            }
            if (!fighting || now < nextOrbHit)  return;
            var player = PlayerController.Instance;
            if (player == null || player.IsDead) return;
            for (int i = 0; i < orbs.Count; i++)
            {
                // Horizontal distance only; the first orb within 0.9 m deals damage and the break
                // plus 0.6 s cooldown limits hits to one per 0.6 s.
                if (EnemyGround.Flat(orbs[i].position, player.transform.position) < 0.9f)
                {
                    nextOrbHit = now + 0.6f;
                    ec.DamagePlayer(0.5f, Element.Lightning, 0.4f, false, 0.2f, 0f);
                    EnemyFx.Puff(orbs[i].position, new Color(0.85f, 0.4f, 1f), EnemyFx.PuffKind.Spark,
                        8, 2f, 4f, 0.05f, 0.1f, 0.3f, 0.3f, 0f, false);
                    break;
                }
            }
        }

        // ---------------- combat reactions (called by EnemyController) ----------------

        public void OnDealtDamage(float dealt)
        {
            if (Has(EnemyAffix.Vampiric) && ec != null && ec.Health != null)
            {
                // Heals half the damage dealt: 30 dealt heals 15 and shows "+15". Amounts under 1
                // heal silently with no floating text.
                float heal = dealt * 0.5f;
                ec.Health.Heal(heal);
                EnemyFx.Puff(transform.position + Vector3.up * 1.2f, new Color(1f, 0.2f, 0.25f), EnemyFx.PuffKind.Glow,
                    6, 0.3f, 1f, 0.12f, 0.25f, 0.6f, 0.4f, -0.3f, true);
                if (HUD.Instance != null && heal >= 1f)
                    HUD.Instance.ShowFloatingText(ec.HeadPosition, $"+{Mathf.RoundToInt(heal)}", new Color(0.3f, 1f, 0.4f), 22f);
            }
            if (Has(EnemyAffix.Toxic) && ec != null)
                EnemyDirector.PoisonPlayer(dealt * 0.35f, ec.Level);
        }

        public void OnStruck(DamageInfo info)
        {
            if (!Has(EnemyAffix.Electrified) || ec == null || ec.IsDead) return;
            float now = Time.time;
            // Only a successful 30% roll starts the 2 s cooldown; a failed roll leaves the next
            // hit free to try again.
            if (now < nextSpark || Random.value > 0.3f) return;
            nextSpark = now + 2f;
            StartCoroutine(Sparks());
        }

        /// <summary>
        /// A 0.4 s flash warns first, then five spark bursts go out at 72° steps with ±15° jitter,
        /// 1.4 m from the enemy. Damage checks the enemy's position after the delay, within 3 m.
        /// </summary>
        IEnumerator Sparks()
        {
            ec.SetFlashColor(new Color(1f, 0.95f, 0.4f), 0.4f);
            EnemyFx.Glint(transform.position + Vector3.up * 1.2f * ec.Scale, new Color(1f, 0.95f, 0.4f));
            yield return new WaitForSeconds(0.4f);
            if (ec == null || ec.IsDead) yield break;
            for (int i = 0; i < 5; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 72f + Random.Range(-15f, 15f), 0f) * Vector3.forward;
                EnemyFx.Puff(transform.position + Vector3.up * 0.8f + d * 1.4f, new Color(1f, 0.95f, 0.35f),
                    EnemyFx.PuffKind.Spark, 6, 2f, 5f, 0.05f, 0.1f, 0.3f, 0.3f, 0f, false);
            }
            EnemyDirector.Sound("lightning", transform.position, 0.5f, 0.2f);
            if (ec.PlayerWithin(transform.position, 3f))
                ec.DamagePlayer(0.45f, Element.Lightning, 0f, false, 0.2f, 0f);
        }

        public void OnDeath(Vector3 pos)
        {
            // Dropping the shield first clears the invulnerability key before the enemy's visuals
            // are torn down.
            DropShield();
            ClearOrbs();
            if (aura != null) { Destroy(aura); aura = null; }
            if (ec == null) return;
            if (Has(EnemyAffix.Toxic))
                EnemyHazard.Spawn(HazardKind.Poison, pos, 3f, 5f, ec.RollDamage(0.2f), ec.Level, null, 20f);
            if (Has(EnemyAffix.Molten)) MoltenBlast(pos);
        }

        /// <summary>
        /// Reads damage and level now, while the owner is still available, and hands them to a
        /// static coroutine that needs no reference to this enemy.
        /// </summary>
        void MoltenBlast(Vector3 pos)
        {
            float dmg = ec.RollDamage(1.5f);
            int lvl = ec.Level;
            EnemyTelegraph.Circle(pos, 3f, 1.4f, EnemyTelegraph.Fire);
            EnemyHazard.Spawn(HazardKind.Fire, pos, 3f, 1.4f, 0f, lvl);
            MonoBehaviour runner = GameManager.Instance != null ? GameManager.Instance : null;
            // The coroutine runs on GameManager.Instance instead of this component, so it keeps
            // going if this enemy object is disabled or destroyed. Without a GameManager the
            // telegraph and the zero-damage fire still appear, but no blast follows.
            if (runner != null) runner.StartCoroutine(DelayedBlast(pos, dmg, lvl));
        }

        static IEnumerator DelayedBlast(Vector3 pos, float dmg, int lvl)
        {
            yield return new WaitForSeconds(1.4f);
            VfxFactory.Explosion(pos + Vector3.up * 0.5f, new Color(1f, 0.45f, 0.1f), 3f, "fire");
            EnemyDirector.Sound("explosion", pos, 0.9f, 0.1f);
            var player = PlayerController.Instance;
            if (player != null && !player.IsDead && EnemyGround.Flat(player.transform.position, pos) < 3f)
                player.Health.TakeDamage(new DamageInfo
                {
                    amount = dmg, sourceLevel = lvl, hitPoint = player.transform.position + Vector3.up,
                    element = Element.Fire, knockback = 2f, heavy = true, stagger = 0.8f
                });
        }

        /// <summary>
        /// Disabling the component mid-shield would otherwise leave the owner holding the shield
        /// invulnerability key.
        /// </summary>
        void OnDisable()
        {
            if (shieldUp && ec != null) ec.SetInvuln(InvulnShield, false);
            shieldUp = false;
        }
    }
}
