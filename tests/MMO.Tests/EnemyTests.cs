/*
 * Checks enemy behaviour over whole fights. A wolf camp aggroes, bites, gives up past its leash
 * and walks home healed, then respawns after a wipe. Forest ambushers stay absent until the hero
 * comes near. A boss shows an intro, phase banners and adds, then drops loot and sets a first-kill
 * flag. Also checked: a training dummy's damage and DPS readout, enemy projectiles and fire
 * hazards. Each test calls Fresh.Redirect first to run in its own launch, reaches positions by
 * teleport and uses the Fight helpers to pass time and read the screen.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class EnemyTests
    {
        [Fact]
        public void CampsAggroAttackLeashHomeAndRespawnAfterAWipe()
        {
            if (Fresh.Redirect()) return;
            Random.InitState(1);
            var pc = Play.NewHero();
            Fight.LevelTo(3);
            // The wolf_wild spawner's position serves as the camp's home; every pack member must
            // start within 8 m of it.
            var home = Object.FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None).First(s => s.definition.id == "wolf_wild").transform.position;
            var pack = Fight.Alive("wolf_wild");
            Assert.NotEmpty(pack);
            Assert.All(pack, e => Assert.True(Fight.Flat(e.transform.position, home) < 8f));
            // Standing beside the camp draws the pack, which bites.
            float hp = pc.Health.current;
            Play.Teleport(home + new Vector3(-5, 0, 4));
            // Watches up to 10 s, stopping once more than 10 health is gone.
            Fight.Watch(10f, () => pc.Health.current < hp - 10f);
            Assert.True(pc.Health.current < hp - 10f);
            // Past the leash (35 m from home) the pack gives up and walks home healed.
            Play.Teleport(home + new Vector3(-40, 0, 0));
            float farthest = 0f;
            // Tracks the farthest any member got from home at every step, proving a chase before
            // the return.
            Fight.Watch(25f, () => { farthest = Mathf.Max(farthest, pack.Max(e => Fight.Flat(e.transform.position, home))); return false; });
            Assert.True(farthest > 20f, "the pack chased, farthest " + farthest);
            // After the 25 s watch, each member must be within 8 m of home, not engaged and at
            // full health.
            Assert.All(pack, e => Assert.True(Fight.Flat(e.transform.position, home) < 8f && !e.Engaged && e.Health.current == e.Health.maxHealth));
            // Wiped, the camp returns once the hero is away and not looking.
            Play.Teleport(home + new Vector3(-3, 0, 3));
            Fight.AttackUntilDead(pack);
            Assert.All(pack, e => Assert.True(e.IsDead));
            // 30 m off on both axes is about 42 m from home, held for 50 s.
            Play.Teleport(home + new Vector3(30, 0, 30));
            Play.Seconds(50f);
            // A new enemy object, not one of the dead pack, must stand near home.
            Assert.Contains(Fight.Alive("wolf_wild"), e => !pack.Contains(e) && Fight.Flat(e.transform.position, home) < 8f);
            // In the forest the bone mages lie in ambush: unseen while far, risen and aggroed once near.
            Fight.Travel(ZoneDirectory.Forest);
            var ambush = Object.FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None).First(s => s.definition.id == "bone_mage");
            Play.Seconds(5f);
            // After 5 s in the forest with the hero far off, no bone mage is alive.
            Assert.Empty(Fight.Alive("bone_mage"));
            Play.Teleport(ambush.transform.position + new Vector3(-7, 0, 0));
            Fight.Watch(5f, () => Fight.Alive("bone_mage").Any(e => e.Engaged));
            Assert.Contains(Fight.Alive("bone_mage"), e => e.Engaged);
        }

        [Fact]
        public void BossIntroPhasesAndReward()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            Fight.LevelTo(12);
            var boss = EnemyController.All.First(e => e.IsBoss);
            // The boss's home must lie within 5 m of (0, 0, −50).
            Assert.True(Fight.Flat(new Vector3(0, 0, -50), boss.Home) < 5f);
            Play.Teleport(boss.Home + new Vector3(0, 0, 9));
            Assert.Contains("Yağmacı Ordusunun Reisi", Fight.Watch(4f, null, "Yağmacı Ordusunun Reisi"));
            // Only three seconds of attacks, enough to prove the boss takes damage.
            Fight.AttackUntilDead(new System.Collections.Generic.List<EnemyController> { boss }, 3f);
            Assert.True(boss.Health.current < boss.Health.maxHealth);
            // Blows past 70% and 40% bring the phase banners and adds.
            foreach (var (at, line) in new[] { (0.65f, "yağmacılar geliyor"), (0.35f, "deliye döndü") })
            {
                // Blows of 40, each followed by 0.1 s, push the fraction past each threshold in
                // small steps, so the 0.65 banner is checked before the 0.35 one.
                while (boss.HealthFraction > at) { boss.Health.TakeDamage(new DamageInfo { amount = 40f, source = pc.gameObject, sourceLevel = 8 }); Play.Seconds(0.1f); }
                Assert.Contains(line, Fight.Watch(3f, null, line));
            }
            // Snapshot of XP, level and ground loot before the kill, for the reward checks.
            int xp = pc.Stats.xp, level = pc.Stats.level, drops = LootDrop.All.Count;
            while (!boss.IsDead) { Fight.Slay(boss); Play.Seconds(0.2f); }
            string seen = Fight.Watch(10f, null, "İblis Lordu düştü!");
            Assert.Contains("ZAFER", seen);
            Assert.Contains("İblis Lordu düştü!", seen);
            // Either a level gained or more XP counts as the reward.
            Assert.True(pc.Stats.level > level || pc.Stats.xp > xp);
            Assert.True(LootDrop.All.Count >= drops + 3, "boss loot on the ground");
            Assert.True(LootLedger.HasFlag("first_kill_boss_imp_lord"));
        }

        [Fact]
        public void TrainingDummyReadsOutDamageAndDps()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            var dummy = TrainingDummy.All.Single().GetComponent<Health>();
            // Each readout: the hit, and the damage since the first hit over the time since then (at least 0.5 s).
            var readouts = new System.Collections.Generic.List<string>();
            // The test's own reckoning: DPS is the total since the first hit over the seconds
            // since then, floored at 0.5 s, e.g. a first hit of 20 reads 20 / 0.5 = 40.
            float first = -1f, sum = 0f;
            dummy.OnDamaged += d =>
            {
                if (first < 0f) first = Time.time;
                sum += d.amount;
                readouts.Add(Mathf.RoundToInt(d.amount) + " Hasar | DPS: " + Mathf.RoundToInt(sum / Mathf.Max(0.5f, Time.time - first)));
            };
            Play.Teleport(dummy.transform.position + new Vector3(-1.5f, 0, -1.5f));
            Play.Seconds(3f);
            // Splits each dummy readout seen into its hit part and DPS part; each pair must equal
            // one the test computed.
            var shown = Regex.Matches(Fight.Watch(10f, () => { Play.Do("key mouse 1"); return false; }), @"Talim Kuklası: (\d+ Hasar).*(\| DPS: \d+)");
            Assert.NotEmpty(shown);
            Assert.All(shown, m => Assert.Contains(m.Groups[1].Value + " " + m.Groups[2].Value, readouts));
            // The dummy ends alive and at full health.
            Assert.Equal(dummy.maxHealth, dummy.current);
            Assert.False(dummy.IsDead);
        }

        [Fact]
        public void ProjectileThatReachesThePlayerHurts()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            float dealt = 0f;
            pc.Health.OnDamaged += d => dealt += d.amount;
            var from = pc.transform.position + new Vector3(8, 1.1f, 0);
            // Two fire projectiles start 8 m along +x at height 1.1; only this one flies toward
            // the hero.
            EnemyProjectile.Fire(from, Vector3.left, 12f, 30f, 3, Element.Fire, Color.red, 0f, HazardKind.None, null, 0.3f, 0f, 3f);
            EnemyProjectile.Fire(from, Vector3.right, 12f, 30f, 3, Element.Fire, Color.red, 0f, HazardKind.None, null, 0.3f, 0f, 1f);
            Play.Seconds(1.5f);
            // After 1.5 s, between 1 and 30 damage has landed and no projectile is left.
            Assert.InRange(dealt, 1f, 30f);
            Assert.Empty(Object.FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None));
        }

        [Fact]
        public void HazardTicksWhileStoodInAndStopsWhenItEnds()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            int ticks = 0;
            // Counts only damage-over-time hits above zero.
            pc.Health.OnDamaged += d => { if (d.isDot && d.amount > 0f) ticks++; };
            EnemyHazard.Spawn(HazardKind.Fire, pc.transform.position, 3f, 2.2f, 10f, 3);
            Play.Seconds(2.1f);
            // Four or five ticks in 2.1 s; two more seconds add none and the hazard is gone.
            Assert.InRange(ticks, 4, 5);
            Play.Seconds(2f);
            Assert.InRange(ticks, 4, 5);
            Assert.Empty(Object.FindObjectsByType<EnemyHazard>(FindObjectsSortMode.None));
        }
    }
}
