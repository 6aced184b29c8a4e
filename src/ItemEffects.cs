/*
 * Tracks which powers the worn items carry and turns combat events into extra effects. An
 * equipment change triggers Rescan. Rescan rebuilds the active set and syncs the greed and bulwark
 * stat modifiers. Hit, cast and damage events from SkillExecutor and Health, plus outside OnKill
 * calls, then check that set. Cast handlers record timestamps that the hit handler reads, so each
 * cast allows one follow-up; other effects are deferred to coroutines or to the shatter list that
 * Update drains. EnemiesNear returns one shared buffer, so several coroutines copy it before
 * iterating.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

namespace MMO
{
    /// <summary>Aktif özel özniteliklerin (rozet gücü) çalışma anı tetikçisi. Equipment'ı dinler;
    /// güç oyuncunun kendi kuvveti ile ölçeklenir; gücü kendi VFX/SFX'i var.</summary>
    public class ItemEffects : MonoBehaviour
    {
        /// <summary>
        /// Power ids from equipped items; because this is a set, two items with the same power
        /// count once.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// Enemies hit by poison_arrow while venom_bloom is worn, mapped to the Time.time when the
        /// mark expires; OnKill reads it and Update prunes it once a second.
        /// </summary>
        private readonly Dictionary<EnemyController, float> venomMarks = new Dictionary<EnemyController, float>();
        /// <summary>
        /// Pending frost_shatter detonations, each fired by Update once its time is reached.
        /// </summary>
        private readonly List<Shatter> shatters = new List<Shatter>();
        /// <summary>
        /// Reused buffer that EnemiesNear returns and Update borrows for pruning; every call
        /// overwrites what earlier callers got.
        /// </summary>
        private readonly List<EnemyController> scratch = new List<EnemyController>();

        private Equipment equipment;
        private SkillExecutor skills;
        private Health health;
        private CharacterStats stats;

        /// <summary>
        /// Time.time before which second_wind cannot fire again; starting at zero leaves the first
        /// trigger available.
        /// </summary>
        private float secondWindReady;
        /// <summary>
        /// Counts hits only while stormcaller is worn, because the &amp;&amp; in OnDamageDealt
        /// short-circuits; every fifth hit fires the blast.
        /// </summary>
        private int hitCounter;
        /// <summary>
        /// Whether the bulwark armor modifier is applied, so it is added once and removed once.
        /// </summary>
        private bool bulwarkOn;
        /// <summary>
        /// Next time Update runs its once-per-second venom pruning and bulwark check.
        /// </summary>
        private float nextSlowTick;
        /// <summary>
        /// A follow-up fires only if its done time is earlier than the latest cast time, so each
        /// cast gives at most one split or echo; starting both at -10 keeps the gates shut until
        /// the first cast.
        /// </summary>
        private float lastFireballCast = -10, lastMeteorCast = -10, fireballSplitDone = -10, meteorEchoDone = -10;
        /// <summary>
        /// Mana restored since the last orb cast, capped at 12, which allows six gains of 2 per
        /// cast.
        /// </summary>
        private float lastOrbCast = -10, orbManaGained;
        private float lastExplosiveCast = -10, clusterDone = -10;
        /// <summary>
        /// Time.time after which roll_arrows may fire again.
        /// </summary>
        private float rollArrowsReady;

        /// <summary>
        /// A queued detonation: target enemy, Time.time to detonate, and damage to deal.
        /// </summary>
        private struct Shatter { public EnemyController e; public float at; public float amount; }
        private static readonly Color FireColor = new Color(1f, 0.50f, 0.15f);
        private static readonly Color IceColor = new Color(0.55f, 0.85f, 1f);
        private static readonly Color PoisonColor = new Color(0.45f, 1f, 0.35f);
        private static readonly Color StormColor = new Color(1f, 0.95f, 0.45f);

        public bool Has(string power) => active.Contains(power);
        public int ActiveCount => active.Count;
        public IEnumerable<string> ActivePowers => active;

        /// <summary>
        /// Falls back to level 1 when there are no stats, for the damage source level.
        /// </summary>
        private int Level => stats != null ? stats.level : 1;

        private void Awake()
        {
            // Any of these components may be absent; every use below checks for null.
            equipment = GetComponent<Equipment>();
            skills = GetComponent<SkillExecutor>();
            health = GetComponent<Health>();
            stats = GetComponent<CharacterStats>();
        }

        private void OnEnable()
        {
            // Handlers are attached here and detached in OnDisable, so a disabled object gets no
            // events; Awake has already filled the fields.
            if (equipment != null) equipment.OnSlotChanged += OnSlotChanged;
            if (skills != null) { skills.OnDamageDealt += OnDamageDealt; skills.OnSkillCast += OnSkillCast; }
            if (health != null) health.OnDamaged += OnDamaged;
            // Rescanning on enable catches gear that changed while the component was disabled.
            Rescan();
        }

        private void OnDisable()
        {
            if (equipment != null) equipment.OnSlotChanged -= OnSlotChanged;
            if (skills != null) { skills.OnDamageDealt -= OnDamageDealt; skills.OnSkillCast -= OnSkillCast; }
            if (health != null) health.OnDamaged -= OnDamaged;
        }

        private void OnSlotChanged(EquipSlot slot, ItemInstance it) => Rescan();

        public void Rescan()
        {
            // The set is rebuilt from nothing, so removing an item drops its power at once.
            active.Clear();
            if (equipment != null)
                foreach (var kv in equipment.Items)
                    if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.power)) active.Add(kv.Value.power);
            if (stats != null)
            {
                // Removing before re-adding keeps repeated rescans from stacking the greed bonus
                // of +40 gold find and +30 magic find.
                stats.RemoveModifiersFromSource("power:greed");
                if (Has("greed"))
                    stats.AddModifiers(new StatModifier(StatType.GoldFind, ModifierType.Flat, 40f, "power:greed"),
                        new StatModifier(StatType.MagicFind, ModifierType.Flat, 30f, "power:greed"));
                // The armor bonus is removed here only when bulwark is no longer worn; while it is
                // worn, UpdateBulwark switches it by health.
                if (!Has("bulwark") && bulwarkOn) { stats.RemoveModifiersFromSource("power:bulwark"); bulwarkOn = false; }
            }
        }

        /// <summary>
        /// Damage comes from the character's own roll at the given weapon percent; without stats it
        /// is a flat 5.
        /// </summary>
        private float Roll(float weaponPercent, float spellScaling = 0f)
            => stats != null ? stats.RollDamage(weaponPercent, spellScaling, out _) : 5f;

        /// <summary>Güç kaynaklı doğrudan hasar.</summary>
        private void PowerHit(EnemyController e, float amount, Element el, Vector3 point, float stagger = 0.15f)
        {
            // Dead, missing or non-positive hits are skipped; rounding then clamping means 7.6
            // deals 8 and 0.3 still deals 1.
            if (e == null || e.IsDead || e.Health == null || amount <= 0f) return;
            e.Health.TakeDamage(new DamageInfo
            {
                amount = Mathf.Max(1f, Mathf.Round(amount)), source = gameObject, sourceLevel = Level,
                hitPoint = point, element = el, isSkill = true, stagger = stagger
            });
        }

        /// <summary>Menzil içindeki en yakın düşmanlar (yakından uzağa, en fazla max).</summary>
        private List<EnemyController> EnemiesNear(Vector3 p, float radius, EnemyController exclude = null, int max = 99)
        {
            scratch.Clear();
            // Range is tested on the ground plane with squared distances, so height differences
            // never exclude an enemy.
            float r2 = radius * radius;
            var all = EnemyController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || e.IsDead || e == exclude) continue;
                Vector3 d = e.transform.position - p; d.y = 0f;
                if (d.sqrMagnitude <= r2) scratch.Add(e);
            }
            // Sorting puts the nearest first, so callers asking for max 1 get the closest enemy.
            scratch.Sort((a, b) => (((a.transform.position - p).sqrMagnitude))
                .CompareTo((b.transform.position - p).sqrMagnitude));
            // Trims to max after sorting, keeping only the nearest entries.
            if (scratch.Count > max) scratch.RemoveRange(max, scratch.Count - max);
            return scratch;
        }

        private void Update()
        {
            float now = Time.time;
            // Iterating backwards lets RemoveAt run without skipping the next entry.
            for (int i = shatters.Count - 1; i >= 0; i--)
            {
                var s = shatters[i];
                if (now < s.at) continue;
                // The entry is removed before the null and death check, so shatters on vanished
                // enemies are dropped too.
                shatters.RemoveAt(i);
                if (s.e == null || s.e.IsDead) continue;
                var p = s.e.transform.position + Vector3.up;
                PowerHit(s.e, s.amount, Element.Ice, p, 0.5f);
                VfxFactory.Nova(s.e.transform.position + Vector3.up * 0.1f, IceColor, 1.4f, "frost");
            }
            if (now >= nextSlowTick)
            {
                // The block below runs at most once per second, not every frame.
                nextSlowTick = now + 1f;
                if (venomMarks.Count > 0)
                {
                    scratch.Clear();
                    // Expired or destroyed keys are collected first, because a Dictionary cannot
                    // be changed while it is enumerated.
                    foreach (var kv in venomMarks) if (kv.Key == null || kv.Value < now) scratch.Add(kv.Key);
                    foreach (var e in scratch) venomMarks.Remove(e);
                    scratch.Clear();
                }
                // Checking every second as well as on damage removes the armor within a second
                // after healing above half.
                UpdateBulwark();
            }
        }

        /// <summary>Sarsılmaz: can %50'nin altındayken +%60 Zırh ve buff göstergesi; üstüne çıkınca kaldırılır.</summary>
        private void UpdateBulwark()
        {
            if (stats == null || health == null) return;
            // The armor applies only below half health, e.g. 49 of 100 HP, and turns off at 50 or
            // at death.
            if (Has("bulwark") && !health.IsDead && health.Normalized < 0.5f)
            {
                if (!bulwarkOn)
                {
                    stats.AddModifier(new StatModifier(StatType.Armor, ModifierType.Percent, 60f, "power:bulwark"));
                    bulwarkOn = true;
                }
                // The indicator is re-added on every call while active, so with the one-second
                // tick it stays shown until the power turns off.
                BuffTracker.Add("power_bulwark", "Sarsılmaz", "#", new Color(0.8f, 0.8f, 0.95f), 1.5f, false);
            }
            else if (bulwarkOn)
            {
                stats.RemoveModifiersFromSource("power:bulwark");
                bulwarkOn = false;
            }
        }

        // ---- Olaylar ----

        private void OnDamageDealt(Health target, float amount, SkillDefinition s)
        {
            // Only enemy targets qualify, and nothing runs when no power is worn.
            if (target == null || amount <= 0f || active.Count == 0) return;
            var enemy = target.GetComponent<EnemyController>();
            if (enemy == null) return;
            var p = enemy.transform.position + Vector3.up;

            // Leech heals 6% of the damage dealt: a 50-damage hit heals 3.
            if (Has("leech") && health != null) health.Heal(amount * 0.06f);
            if (Has("frost")) enemy.ApplySlow(30f, 2f);
            // Burn gets 40% of the hit over 3 seconds; 50 damage gives 20.
            if (Has("burn") && !target.IsDead) StatusEffects.ApplyBurn(target, amount * 0.4f, 3f, gameObject, Level);

            // Chain has a 25% chance to jump to the nearest other enemy within 6 units for 70%
            // damage, so 100 becomes 70.
            if (Has("chain") && Random.value < 0.25f)
            {
                var near = EnemiesNear(enemy.transform.position, 6f, enemy, 1);
                if (near.Count > 0)
                {
                    var t = near[0];
                    var tp = t.transform.position + Vector3.up;
                    PowerHit(t, amount * 0.7f, Element.Lightning, tp);
                    VfxFactory.HitSpark(tp, StormColor, true);
                }
            }
            // Normalized health is read after the hit, so the hit that drops a target below 35%
            // already adds the 50% bonus.
            if (Has("executioner") && !target.IsDead && target.Normalized < 0.35f)
            {
                PowerHit(enemy, amount * 0.5f, Element.Physical, p, 0.3f);
                VfxFactory.HitSpark(p, new Color(1f, 0.25f, 0.2f), true);
            }
            // The blast hits every enemy within 2.5 units of the struck one, including it, for a
            // fresh 150% roll.
            if (Has("stormcaller") && ++hitCounter % 5 == 0)
            {
                var center = enemy.transform.position;
                float dmg = Roll(150f);
                foreach (var o in EnemiesNear(center, 2.5f))
                    PowerHit(o, dmg, Element.Lightning, o.transform.position + Vector3.up, 0.4f);
                VfxFactory.Nova(center + Vector3.up * 0.1f, StormColor, 2.5f, "nova");
                VfxFactory.HitSpark(p, StormColor, true);
                SoundManager.Play("lightning", 0.7f, 0.08f);
            }

            // Skill-specific follow-ups need the skill; hits without one stop here.
            if (s == null) return;
            switch (s.id)
            {
                case "frost_nova":
                    if (Has("frost_shatter") && !target.IsDead)
                    {
                        enemy.ApplySlow(100f, 1.5f);
                        bool exists = false;
                        // Only one shatter is pending per enemy; later novas still slow it but do
                        // not queue a second detonation.
                        foreach (var sh in shatters) if (sh.e == enemy) { exists = true; break; }
                        // Detonates 1.5 seconds later for 40% of the hit: 50 damage queues 20.
                        if (!exists) shatters.Add(new Shatter { e = enemy, at = Time.time + 1.5f, amount = amount * 0.4f });
                    }
                    break;
                case "fireball":
                    // Needs a fireball cast within 2.5 seconds and no split since that cast; the
                    // first qualifying hit splits to the two nearest other enemies within 6 units.
                    if (Has("split_fireball") && Time.time - lastFireballCast < 2.5f && fireballSplitDone < lastFireballCast)
                    {
                        fireballSplitDone = Time.time;
                        foreach (var o in EnemiesNear(enemy.transform.position, 6f, enemy, 2))
                        {
                            PowerHit(o, amount * 0.6f, Element.Fire, o.transform.position + Vector3.up, 0.15f);
                            VfxFactory.Explosion(o.transform.position + Vector3.up * 0.5f, FireColor, 1.4f, "fire");
                        }
                    }
                    break;
                case "meteor":
                    // Same once-per-cast gate as fireball, with a three-second window.
                    if (Has("meteor_shower") && Time.time - lastMeteorCast < 3f && meteorEchoDone < lastMeteorCast)
                    {
                        meteorEchoDone = Time.time;
                        StartCoroutine(MeteorEcho(enemy.transform.position, amount * 0.6f));
                    }
                    break;
                case "poison_arrow":
                    // Assigning again refreshes the mark to a full 8 seconds.
                    if (Has("venom_bloom")) venomMarks[enemy] = Time.time + 8f;
                    break;
                case "whirlwind":
                    if (Has("whirl_vortex") && !target.IsDead)
                        PowerHit(enemy, amount * 0.6f, Element.Physical, p, 0.2f);
                    break;
                case "arcane_orb":
                    if (Has("orb_siphon"))
                    {
                        if (!target.IsDead) enemy.ApplySlow(30f, 2f);
                        // Each hit within 3 seconds of the orb cast gives 2 mana until 12 are
                        // gained, and current mana is clamped to MaxMana.
                        if (skills != null && stats != null && Time.time - lastOrbCast < 3f && orbManaGained < 12f)
                        {
                            orbManaGained += 2f;
                            skills.mana = Mathf.Min(stats.MaxMana, skills.mana + 2f);
                        }
                    }
                    break;
                case "explosive_arrow":
                    // Same once-per-cast gate as fireball; the charges deal half the hit.
                    if (Has("cluster_arrow") && Time.time - lastExplosiveCast < 2.5f && clusterDone < lastExplosiveCast)
                    {
                        clusterDone = Time.time;
                        StartCoroutine(ClusterCharges(enemy.transform.position, amount * 0.5f));
                    }
                    break;
            }
        }

        private bool IsRanger()
        {
            // The class comes from stats first, then from a SkillTree on the same object.
            var cd = stats != null ? stats.classDef : null;
            if (cd == null) { var tree = GetComponent<SkillTree>(); if (tree != null) cd = tree.classDef; }
            return cd != null && cd.id == "ranger";
        }

        private void OnSkillCast(SkillDefinition s)
        {
            // Casts only record timestamps or start coroutines; the hit gates above open only if
            // this cast event comes before the hits.
            if (s == null || active.Count == 0) return;
            switch (s.id)
            {
                case "whirlwind":
                    if (Has("whirl_vortex"))
                    {
                        var center = transform.position;
                        foreach (var o in EnemiesNear(center, 8f))
                        {
                            // Enemies farther than 1.6 units are pulled toward the caster with
                            // dist - 1.5 as the second argument, e.g. 3.5 for one standing 5 units
                            // away.
                            Vector3 push = center - o.transform.position; push.y = 0f;
                            float dist = push.magnitude;
                            if (dist > 1.6f) o.Knockback(push / dist, dist - 1.5f);
                        }
                        VfxFactory.Nova(center + Vector3.up * 0.1f, new Color(1f, 0.7f, 0.35f), 8f, "nova");
                    }
                    break;
                case "ground_slam":
                    if (Has("quake_fissure")) StartCoroutine(Fissure(transform.position + transform.forward * 1.2f));
                    break;
                case "charge":
                    if (Has("charge_quake")) StartCoroutine(ChargeQuake());
                    break;
                case "evade":
                    // A four-second cooldown limits this, and it applies only to the ranger class.
                    if (Has("roll_arrows") && Time.time >= rollArrowsReady && IsRanger())
                    {
                        rollArrowsReady = Time.time + 4f;
                        StartCoroutine(RollArrows());
                    }
                    break;
                case "multishot":
                    if (Has("volley_storm")) StartCoroutine(SecondVolley(transform.forward));
                    break;
                case "fireball": lastFireballCast = Time.time; break;
                case "meteor": lastMeteorCast = Time.time; break;
                case "arcane_orb": lastOrbCast = Time.time; orbManaGained = 0f; break;
                case "explosive_arrow": lastExplosiveCast = Time.time; break;
            }
        }

        private void OnDamaged(DamageInfo info)
        {
            // Thorns returns 30% of the hit to any attacker with Health, at least 1 damage, never
            // to itself.
            if (Has("thorns") && info.source != null && info.amount > 0f)
            {
                var src = info.source.GetComponent<Health>();
                if (src != null && !src.IsDead && info.source != gameObject)
                    src.TakeDamage(new DamageInfo
                    {
                        amount = Mathf.Max(1f, info.amount * 0.3f), source = gameObject,
                        sourceLevel = Level, hitPoint = info.source.transform.position + Vector3.up,
                        element = Element.Physical, isSkill = true
                    });
            }
            // Fires when a hit leaves health below 30%, heals 25% of max health, then locks for 20
            // seconds.
            if (Has("second_wind") && health != null && !health.IsDead && health.Normalized < 0.3f && Time.time >= secondWindReady)
            {
                secondWindReady = Time.time + 20f;
                health.Heal(health.maxHealth * 0.25f);
                VfxFactory.Nova(transform.position + Vector3.up * 0.1f, new Color(0.5f, 1f, 0.6f), 2f, "nova");
                BuffTracker.Add("power_second_wind", "İkinci Nefes (bekleme)", "+", new Color(0.5f, 1f, 0.6f), 20f);
                SoundManager.Play("heal", 0.8f, 0.08f);
                if (HUD.Instance != null) HUD.Instance.Notify("İkinci Nefes!", new Color(0.5f, 1f, 0.6f));
            }
            // Checking here applies the armor on the hit that drops health below half, without
            // waiting for the tick.
            if (Has("bulwark")) UpdateBulwark();
        }

        /// <summary>
        /// Without a victim only haste can trigger.
        /// </summary>
        public void OnKill() => OnKill(null);

        public void OnKill(EnemyController victim)
        {
            if (Has("haste") && stats != null)
            {
                // Haste grants +25% attack speed and +10% move speed for 5 seconds.
                stats.SetTimedModifier(new StatModifier(StatType.AttackSpeed, ModifierType.Percent, 25f, "power_haste"), 5f);
                stats.SetTimedModifier(new StatModifier(StatType.MoveSpeed, ModifierType.Percent, 10f, "power_haste"), 5f);
                BuffTracker.Add("power_haste", "Avcının Nefesi", "»", new Color(0.55f, 1f, 0.55f), 5f);
            }
            if (victim != null && Has("venom_bloom") && venomMarks.TryGetValue(victim, out float exp))
            {
                // The mark is removed even when it has expired, so a victim blooms at most once.
                venomMarks.Remove(victim);
                if (exp >= Time.time)
                {
                    var center = victim.transform.position;
                    // The victim is excluded; enemies within 4 units take a fresh 200% poison
                    // roll.
                    float dmg = Roll(200f);
                    foreach (var o in EnemiesNear(center, 4f, victim))
                        PowerHit(o, dmg, Element.Poison, o.transform.position + Vector3.up, 0.3f);
                    VfxFactory.Nova(center + Vector3.up * 0.1f, PoisonColor, 4f, "nova");
                    SoundManager.Play("poison", 0.8f, 0.08f);
                }
            }
        }

        // ---- Güç koroutine'leri ----

        private IEnumerator MeteorEcho(Vector3 center, float amount)
        {
            // Two echoes, each landing 0.8 seconds after the one before, at random points 2 to 3.2
            // units from the original impact.
            for (int i = 0; i < 2; i++)
            {
                yield return new WaitForSeconds(0.45f);
                // Normalizing keeps only the direction; Random.Range sets the distance.
                var off = Random.insideUnitCircle.normalized * Random.Range(2f, 3.2f);
                var p = center + new Vector3(off.x, 0f, off.y);
                VfxFactory.MeteorFall(p, FireColor, 0.35f);
                yield return new WaitForSeconds(0.35f);
                VfxFactory.Explosion(p + Vector3.up * 0.3f, FireColor, 2.6f, "fire");
                foreach (var o in EnemiesNear(p, 2.6f))
                    PowerHit(o, amount, Element.Fire, o.transform.position + Vector3.up, 0.5f);
                SoundManager.Play("explosion", 0.7f, 0.08f);
                if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.08f);
            }
        }

        private IEnumerator Fissure(Vector3 p)
        {
            // Six ticks 0.5 seconds apart cover the three-second area, each rerolling 25% damage.
            VfxFactory.AreaLoop(p, 3.5f, FireColor, 3f, "fire");
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForSeconds(0.5f);
                float dmg = Roll(25f);
                foreach (var o in EnemiesNear(p, 3.5f))
                    PowerHit(o, dmg, Element.Fire, o.transform.position + Vector3.up, 0.05f);
            }
        }

        private IEnumerator ChargeQuake()
        {
            yield return new WaitForSeconds(0.35f);
            // The position is read after the delay, so the quake lands where the character ended
            // the charge.
            var center = transform.position;
            float dmg = Roll(150f);
            foreach (var o in EnemiesNear(center, 3.5f))
            {
                PowerHit(o, dmg, Element.Physical, o.transform.position + Vector3.up, 1f);
                o.ApplySlow(100f, 1f);
            }
            VfxFactory.Nova(center + Vector3.up * 0.1f, new Color(0.9f, 0.75f, 0.45f), 3.5f, "nova");
            SoundManager.Play("hit_heavy", 0.8f, 0.08f);
            if (IsoCamera.Instance != null) IsoCamera.Instance.Shake(0.12f);
        }

        private IEnumerator RollArrows()
        {
            yield return new WaitForSeconds(0.4f);
            float dmg = Roll(80f);
            // Copied so that EnemiesNear calls made during the hits cannot change the list; the
            // three nearest within 12 units are shot.
            var near = new List<EnemyController>(EnemiesNear(transform.position, 12f, null, 3));
            foreach (var e in near)
            {
                // Entries are checked again, because earlier hits in this loop may have killed
                // one.
                if (e == null || e.IsDead) continue;
                var p = e.transform.position + Vector3.up;
                PowerHit(e, dmg, Element.Physical, p, 0.2f);
                VfxFactory.HitSpark(p, new Color(0.9f, 0.95f, 0.8f));
            }
            if (near.Count > 0) SoundManager.Play("bow_release", 0.7f, 0.08f);
        }

        private IEnumerator ClusterCharges(Vector3 center, float dmg)
        {
            yield return new WaitForSeconds(0.3f);
            // Three blasts sit 120 degrees apart around a random starting angle, 0.08 seconds
            // apart.
            float a0 = Random.Range(0f, 360f);
            for (int i = 0; i < 3; i++)
            {
                float a = (a0 + i * 120f) * Mathf.Deg2Rad;
                var p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(1.8f, 2.6f);
                VfxFactory.Explosion(p + Vector3.up * 0.3f, FireColor, 2f, "fire");
                foreach (var o in new List<EnemyController>(EnemiesNear(p, 2f)))
                    PowerHit(o, dmg, Element.Fire, o.transform.position + Vector3.up, 0.3f);
                if (i == 0) SoundManager.Play("explosion", 0.6f, 0.08f);
                yield return new WaitForSeconds(0.08f);
            }
        }

        private IEnumerator SecondVolley(Vector3 forward)
        {
            yield return new WaitForSeconds(0.35f);
            var p0 = transform.position;
            // The cast direction is flattened, and the character's facing is used if it is nearly
            // zero; the origin is read after the delay.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            forward.Normalize();
            float dmg = Roll(45f);
            int shot = 0;
            // The list is sorted, so up to five of the nearest enemies within 15 units and 30
            // degrees of forward are hit.
            foreach (var e in new List<EnemyController>(EnemiesNear(p0, 15f)))
            {
                if (shot >= 5) break;
                Vector3 d = e.transform.position - p0; d.y = 0f;
                // An enemy at the shooter's position has no defined angle and is skipped.
                if (d.sqrMagnitude < 0.01f) continue;
                if (Vector3.Angle(forward, d) > 30f) continue;
                var p = e.transform.position + Vector3.up;
                PowerHit(e, dmg, Element.Physical, p, 0.15f);
                VfxFactory.HitSpark(p, new Color(0.8f, 1f, 0.7f));
                shot++;
            }
            if (shot > 0) SoundManager.Play("bow_release", 0.6f, 0.08f);
        }
    }
}
