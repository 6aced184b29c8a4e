/*
 * Exercises the hero's combat through scripted input and the screen text: camera-relative
 * movement, basic attacks, each class's four bar skills, mana and cooldown refusals, evade
 * charges, potions, death and respawn with its gold cost, XP and level-ups, kill streaks and hit
 * combos. The Fight helpers advance the clock in 0.2 s steps through Play and collect every screen
 * line seen. Where a real fight would take too long, as in Slay and LevelTo, they act on game
 * objects directly. Most tests call Fresh.Redirect first to run in a new launch, and the evade
 * test runs each class through Fresh.Call in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>Helpers for fights, shared by the combat, enemy and world tests.</summary>
    static class Fight
    {
        /// <summary>Runs up to s seconds (until stop holds or the text shows) and returns every screen line seen meanwhile.</summary>
        public static string Watch(float s, Func<bool> stop = null, string until = null)
        {
            // A set, so a line shown over many steps is kept once; the joined result need not keep
            // the screen's line order.
            var seen = new HashSet<string>();
            // The stop check runs before every step, so callers can use it to press a key once per
            // step; 0.4 s gives two steps, at t = 0 and 0.2.
            for (float t = 0; t < s && !(stop?.Invoke() ?? false); t += 0.2f)
            {
                Play.Seconds(0.2f);
                string screen = Play.Screen();
                seen.UnionWith(screen.Split('\n'));
                // The step whose screen shows the text has already been added to the result before
                // the loop ends.
                if (until != null && screen.Contains(until)) break;
            }
            return string.Join("\n", seen);
        }

        /// <summary>
        /// A snapshot: enemies spawned later are not in it, while members that die stay in it and
        /// report IsDead.
        /// </summary>
        public static List<EnemyController> Alive(string id) => EnemyController.All.Where(e => e.def.id == id && !e.IsDead).ToList();

        /// <summary>A killing blow from the player, for fights that would take minutes at the hero's level.</summary>
        public static void Slay(EnemyController e)
        {
            var pc = PlayerController.Instance;
            // The player's object and level go in as the source so the blow counts as the hero's;
            // the boss test repeats it until the target is dead.
            e.Health.TakeDamage(new DamageInfo { amount = 1e7f, source = pc.gameObject, sourceLevel = pc.Stats.level, hitPoint = e.transform.position, direction = Vector3.forward });
        }

        /// <summary>Holds the attack button until every enemy in the list is dead (at most s seconds).</summary>
        public static void AttackUntilDead(List<EnemyController> pack, float s = 30f)
        {
            // Each pass presses the attack for one second of game time, so s is in seconds; the
            // dead check runs before each press.
            for (float t = 0; t < s && pack.Any(e => !e.IsDead); t += 1f) Play.Do("key mouse 1");
        }

        /// <summary>Levels the hero through the game's own XP path.</summary>
        public static void LevelTo(int level)
        {
            var st = PlayerController.Instance.Stats;
            while (st.level < level) GameManager.Instance.AwardXp(st.XpToNext - st.xp);
            // Half a second passes after the last award so that whatever the game does on later
            // frames has run before the caller reads state.
            Play.Seconds(0.5f);
        }

        /// <summary>Walks through the portal to a zone (teleporting next to it) and waits for the load.</summary>
        public static void Travel(string scene)
        {
            var portal = ZonePortal.All.First(p => p.targetScene == scene);
            // One metre off on both x and z puts the hero beside the portal rather than on its
            // centre.
            Play.Teleport(portal.transform.position + new Vector3(1, 0, 1));
            // F is pressed beside the portal, then three seconds pass for the scene load that the
            // next line checks.
            Play.Do("key f", "wait 3");
            Assert.Equal(scene, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        /// <summary>XP the hero gains from each award from now on (one level-up per award at most).</summary>
        public static List<int> XpGains()
        {
            var st = PlayerController.Instance.Stats;
            var gains = new List<int>();
            // The last level and XP seen, captured by the handler and moved forward after each
            // recorded change.
            int lvl = st.level, xp = st.xp;
            st.OnStatsChanged += () =>
            {
                // Stat changes that move neither level nor XP add no entry.
                if (st.level == lvl && st.xp == xp) return;
                // Across a level-up, the gain is what finished the old level plus the XP into the
                // new one: lvl 1, xp 90, XpForLevel(1) 100 and a new xp of 15 give 100 − 90 + 15 =
                // 25.
                gains.Add(st.level > lvl ? CharacterStats.XpForLevel(lvl) - xp + st.xp : st.xp - xp);
                lvl = st.level; xp = st.xp;
            };
            // The list fills as the handler runs; the handler is never removed here, so it keeps
            // counting for the rest of the launch.
            return gains;
        }

        /// <summary>
        /// Distance on the ground plane: both heights are set to zero so vertical offsets don't
        /// count.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
    }

    public class CombatTests
    {
        /// <summary>
        /// Height is dropped before normalising, so camera pitch does not tilt the expected
        /// direction.
        /// </summary>
        static Vector3 FlatDir(Vector3 v) { v.y = 0; return v.normalized; }

        [Fact]
        public void MoveIsCameraRelative()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var cam = Camera.main.transform;
            foreach (var (key, want) in new[] { ("s", -FlatDir(cam.forward)), ("d", FlatDir(cam.right)) })
            {
                var from = pc.transform.position;
                Play.Do("key " + key + " 1");
                var moved = pc.transform.position - from;
                // Holding the key one second should cover about MoveSpeed metres, within 20%
                // either way.
                Assert.InRange(Fight.Flat(moved, Vector3.zero), 0.8f * pc.Stats.MoveSpeed, 1.2f * pc.Stats.MoveSpeed);
                // A dot product above 0.97 allows about 14 degrees off the camera-relative
                // direction.
                Assert.True(Vector3.Dot(FlatDir(moved), want) > 0.97f, key + " moved along " + moved);
            }
        }

        [Fact]
        public void BasicAttackHurtsAndKills()
        {
            if (Fresh.Redirect()) return;
            // A fixed seed so the random parts of the fight repeat from run to run.
            UnityEngine.Random.InitState(1);
            var pc = Play.NewHero();
            Play.Teleport(new Vector3(-25, 0, -19));
            var pack = Fight.Alive("puglin_charger");
            // Up to ten one-second attacks, stopping as soon as any pack member has lost health.
            for (int i = 0; i < 10 && !pack.Any(e => e.Health.current < e.Health.maxHealth); i++) Play.Do("key mouse 1");
            // First throws if no one was hurt, failing the test at this point.
            var hurt = pack.First(e => e.Health.current < e.Health.maxHealth);
            // Its nameplate shows the lower health.
            Assert.Contains(Mathf.CeilToInt(hurt.Health.current) + "/" + Mathf.CeilToInt(hurt.Health.maxHealth), Play.Screen());
            // Up to fifteen more attacks, stopping at the first death in the pack.
            for (int i = 0; i < 15 && !pack.Any(e => e.IsDead); i++) Play.Do("key mouse 1");
            Assert.Contains(pack, e => e.IsDead);
        }

        /// <summary>
        /// Each class runs its bar-skill check in its own launch.
        /// </summary>
        [Fact] public void WarriorBarSkills() { if (Fresh.Redirect()) return; BarSkills("Warrior"); }
        [Fact] public void MageBarSkills() { if (Fresh.Redirect()) return; BarSkills("Mage"); }
        [Fact] public void RangerBarSkills() { if (Fresh.Redirect()) return; BarSkills("Ranger"); }

        /// <summary>At level 7 each of the four bar skills, cast with its key beside the dummy and a pack, spends its mana,
        /// starts its cooldown and hits (the buff shields instead); a second press is refused with the reason shown.</summary>
        static void BarSkills(string cls)
        {
            var pc = Play.NewHero(cls);
            // The NotNull check below expects all four bar slots filled at this level.
            Fight.LevelTo(7);
            var tree = pc.GetComponent<SkillTree>();
            var sx = pc.Skills;
            var hit = new HashSet<SkillDefinition>();
            // Records every skill that dealt damage; buff skills are judged by the shield instead.
            sx.OnDamageDealt += (h, d, s) => hit.Add(s);
            Play.Teleport(new Vector3(16.5f, 0, 6.5f));
            for (int i = 0; i < 4; i++)
            {
                var s = tree.BarSkill(i);
                Assert.NotNull(s);
                // Mana is refilled before each cast, so the amount spent is MaxMana minus what is
                // left.
                sx.mana = pc.Stats.MaxMana;
                Play.Do("key " + (i + 1));
                // The spent mana may read up to one point under the cost and half a point over it.
                Assert.InRange(pc.Stats.MaxMana - sx.mana, s.manaCost - 1f, s.manaCost + 0.5f);
                Assert.True(sx.CooldownRemaining(s) > 0f, s.id + " cooldown");
                if (i == 0)
                {
                    float mana = sx.mana;
                    // The stop callback presses 1 before each 0.2 s step, so two presses land
                    // while the cooldown runs, and their screen lines are searched for the refusal
                    // text.
                    Assert.Contains("Bekleme", Fight.Watch(0.4f, () => { Play.Do("key 1"); return false; }));
                    // At least rather than equal, so mana gained during the watch does not fail
                    // the check.
                    Assert.True(sx.mana >= mana, "a refused cast costs nothing");
                }
                // Time for the cast's effect to land before its hit or shield is checked.
                Play.Seconds(2.5f);
                if (s.kind == SkillKind.Buff) Assert.True(pc.Health.Shield > 0f, s.id + " shield");
                else Assert.Contains(s, hit);
            }
        }

        [Fact]
        public void CastingWithoutManaIsRefused()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero("Mage");
            // Two mana is meant to sit below the fireball's cost, which the last assertion
            // confirms.
            pc.Skills.mana = 2f;
            var fireball = pc.GetComponent<SkillTree>().BarSkill(0);
            Assert.Contains("Yetersiz mana", Fight.Watch(0.4f, () => { Play.Do("key 1"); return false; }));
            // A refused cast must leave the cooldown unstarted.
            Assert.Equal(0f, pc.Skills.CooldownRemaining(fireball));
            Assert.True(pc.Skills.mana < fireball.manaCost);
        }

        [Fact]
        public void EvadeIsTheClassManoeuvreAndRecharges()
        {
            // Each class runs in its own launch, with the evade's name as the screen shows it and
            // the ground distance that one evade must cover, ±0.3 m.
            Fresh.Call<CombatTests>(nameof(Evade), "Warrior", "ATILMA", 4.6f);
            Fresh.Call<CombatTests>(nameof(Evade), "Mage", "IŞINLANMA", 5.5f);
            Fresh.Call<CombatTests>(nameof(Evade), "Ranger", "TAKLA", 4.8f);
        }

        static void Evade(string cls, string name, float distance)
        {
            var pc = Play.NewHero(cls);
            var sx = pc.Skills;
            Assert.Contains(name, Play.Screen());
            var from = pc.transform.position;
            // Half a second lets the move finish before the distance is measured.
            Play.Do("key space", "wait 0.5");
            Assert.InRange(Fight.Flat(pc.transform.position, from), distance - 0.3f, distance + 0.3f);
            Play.Do("key space", "wait 0.5");
            // After two uses no charge is left.
            Assert.Equal(0, sx.EvadeCharges);
            from = pc.transform.position;
            // Presses on empty charges must show the refusal and move the hero less than 0.1 m.
            Assert.Contains("dolmadı", Fight.Watch(0.4f, () => { Play.Do("key space"); return false; }));
            Assert.True(Fight.Flat(pc.transform.position, from) < 0.1f);
            // After one more second a charge is back, and the next evade covers nearly the full
            // distance again.
            Play.Seconds(1f);
            Play.Do("key space", "wait 0.5");
            Assert.True(Fight.Flat(pc.transform.position, from) > distance - 0.3f);
        }

        [Fact]
        public void PotionsRestoreAndCoolDown()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            // 150 damage with no source set.
            pc.Health.TakeDamage(new DamageInfo { amount = 150f });
            float hp = pc.Health.current;
            int potions = inv.Count("potion_health");
            Play.Do("key q");
            // A health potion restores 50 plus a quarter of max health, within one point; e.g.
            // with 200 max health it heals 100.
            Assert.InRange(pc.Health.current - hp, 50f + pc.Stats.MaxHealth * 0.25f - 1f, 50f + pc.Stats.MaxHealth * 0.25f + 1f);
            Assert.Equal(potions - 1, inv.Count("potion_health"));
            // A second drink within the 4 s cooldown is refused.
            Play.Do("key q");
            // The three seconds watched fall inside the cooldown, so the refusal must show and the
            // count must stay the same.
            Assert.Contains("İksir henüz hazır değil", Fight.Watch(3f));
            Assert.Equal(potions - 1, inv.Count("potion_health"));
            // The three watched seconds plus this one make roughly the four-second cooldown, so
            // the next drink goes through.
            Play.Seconds(1f);
            Play.Do("key q");
            Assert.Equal(potions - 2, inv.Count("potion_health"));
            // The mana potion is drunk from the bag.
            pc.Skills.mana = 5f;
            // The mana potion is used through the bag UI, not a hotkey.
            int manaPotions = inv.Count("potion_mana");
            // B opens the bag, then the potion's entry and its action button are clicked, and
            // escape closes the bag.
            Play.Do("key b", "wait 0.3", "click Mana İksiri", "click İç", "key escape");
            // From 5 mana, the potion should leave 45 to 49, i.e. 40 to 44 restored.
            Assert.InRange(pc.Skills.mana, 45f, 49f);
            Assert.Equal(manaPotions - 1, inv.Count("potion_mana"));
        }

        /// <summary>Lets the pack at the spot finish the hero off.</summary>
        static string DieBeside(Vector3 spot)
        {
            var pc = PlayerController.Instance;
            Play.Teleport(spot);
            // At 5 health, the pack's first hits finish the hero; the extra second after death
            // catches the death-screen lines.
            pc.Health.current = 5f;
            return Fight.Watch(30f, () => pc.IsDead) + Fight.Watch(1f);
        }

        [Fact]
        public void DeathShowsTheKillerAndRespawnsAtTheCheckpoint()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var screen = DieBeside(new Vector3(24, 0, -18));
            Assert.True(pc.IsDead);
            Assert.Contains("ÖLDÜN", screen);
            Assert.Contains("Seni öldüren: ", screen);
            // The killer's name is searched only in the text after the killer label.
            Assert.Contains("Kurt", screen.Substring(screen.IndexOf("Seni öldüren: ")));
            // At level one, the death screen shows no gold-cost line.
            Assert.DoesNotContain("Bedel", screen);
            Play.Do("click RespawnCheckpoint", "wait 0.5");
            Assert.False(pc.IsDead);
            // Respawn restores full health, within one point.
            Assert.Equal(pc.Stats.MaxHealth, pc.Health.current, 1f);
            Assert.True(Fight.Flat(pc.transform.position, GameManager.Instance.CheckpointPosition) < 1f);
            Assert.Equal(GameManager.StarterGold, pc.Inventory.gold);
            Assert.DoesNotContain("ÖLDÜN", Play.Screen());
        }

        [Fact]
        public void DeathCostsGoldOnlyFromLevelFive()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            // At level 4, death costs nothing and the 1000 gold stays.
            Fight.LevelTo(4);
            pc.Inventory.gold = 1000;
            Assert.DoesNotContain("Bedel", DieBeside(new Vector3(24, 0, -18)));
            Play.Do("click RespawnCheckpoint", "wait 0.5");
            Assert.Equal(1000, pc.Inventory.gold);
            Fight.LevelTo(5);
            // At level 5, the screen names 50 gold and 950 remains after the respawn.
            Assert.Contains("Bedel: 50 altın", DieBeside(new Vector3(24, 0, -18)));
            Play.Do("click RespawnCheckpoint", "wait 0.5");
            Assert.Equal(950, pc.Inventory.gold);
        }

        [Fact]
        public void DeathInAZoneRespawnsAtItsEntryOrInTheVillage()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            Fight.Travel(ZoneDirectory.Forest);
            // The instance is read again after the zone load instead of keeping the earlier
            // reference.
            pc = PlayerController.Instance;
            var entry = SpawnPoint.Find("from_village").transform.position;
            DieBeside(new Vector3(25, 0, 9));
            // One respawn choice puts the hero within 1.5 m of the forest's from_village spawn
            // point.
            Play.Do("click Bölge Girişinde Doğ", "wait 0.5");
            Assert.False(pc.IsDead);
            Assert.True(Fight.Flat(pc.transform.position, entry) < 1.5f);
            DieBeside(new Vector3(25, 0, 9));
            // The other respawn choice loads the village scene, so three seconds are given and the
            // instance is read again.
            Play.Do("click Köyde Doğ", "wait 3");
            pc = PlayerController.Instance;
            Assert.Equal(ZoneDirectory.Village, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.False(pc.IsDead);
        }

        [Fact]
        public void KillsGiveXpAndLevelUpGrantsPointAndSkill()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var tree = pc.GetComponent<SkillTree>();
            // Starts just short of level 2 so the wolf kills in the loop bring the level-up.
            pc.Stats.SetLevelAndXp(1, 90);
            float hp = pc.Stats.MaxHealth;
            Play.Teleport(new Vector3(24, 0, 12));
            var wolves = Fight.Alive("wolf");
            string seen = "";
            // Each stop check attacks once and ends the watch as soon as level 2 arrives, up to
            // twenty watches, keeping every line seen.
            for (int i = 0; i < 20 && pc.Stats.level == 1; i++) seen += Fight.Watch(1f, () => { Play.Do("key mouse 1"); return pc.Stats.level > 1; });
            // Six more seconds gather the level-up lines shown after the kill.
            seen += Fight.Watch(6f);
            Assert.Equal(2, pc.Stats.level);
            Assert.Contains("SEVİYE 2", seen);
            Assert.Contains("Kasırga", seen);
            Assert.Contains("Yetenek çubuğuna eklendi (2. yuva)", seen);
            Assert.True(pc.Stats.MaxHealth > hp);
            Assert.Equal(2, tree.points);
            // The new skill fills bar index 1, the second slot the callout names.
            Assert.Equal("whirlwind", tree.BarSkill(1)?.id);
            Assert.Contains(pc.Stats.xp + " / " + pc.Stats.XpToNext + " TP", Play.Screen());
        }

        [Fact]
        public void KillStreaksAndHitCombosCallOutAndPayMore()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            // Three kills a second apart: the third pays 10% more XP (wolves match the hero's level).
            var wolves = Fight.Alive("wolf");
            // The first and third kills are wolves with equal base XP, so the third's extra 10%
            // shows against the first; the middle one is the lowest-XP ordinary enemy that is not
            // a wolf.
            var other = EnemyController.All.Where(e => !e.IsDead && !e.IsBoss && !e.isDummy && e.def.id != "wolf" && e.elite == EnemyController.EliteKind.None).OrderBy(e => e.def.xpReward).First();
            var gains = Fight.XpGains();
            string seen = "";
            // 1.2 s of watching after each kill keeps the three kills about a second apart.
            foreach (var e in new[] { wolves[0], other, wolves[1] }) { Fight.Slay(e); seen += Fight.Watch(1.2f); }
            seen += Fight.Watch(3f, null, "ÜÇLÜ KATLİAM! (3x)");
            Assert.Contains("ÜÇLÜ KATLİAM! (3x)", seen);
            Assert.Equal(3, gains.Count);
            // E.g. a first gain of 50 means the third must be 55.
            Assert.Equal(Mathf.RoundToInt(gains[0] * 1.1f), gains[2]);
            // Hits landing within 3.5 s of each other build a combo.
            Play.Teleport(new Vector3(16.5f, 0, 6.5f));
            // Attacks before each step beside the dummy until the ten-hit callout shows, up to 20
            // s of watching.
            Assert.Contains("10 VURUŞ KOMBO!", Fight.Watch(20f, () => { Play.Do("key mouse 1"); return false; }, "10 VURUŞ KOMBO!"));
        }
    }
}
