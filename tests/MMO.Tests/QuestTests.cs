/*
 * Plays quest, bounty, bestiary and HUD flows on a new Warrior, reaching NPCs through teleports
 * and key presses and reading progress from QuestManager.Instance and the screen text. FightAt
 * seeds Unity's random generator, finds the spawner for an enemy id and stands the hero five units
 * short of it. It then repeats the mouse command until a given condition holds or 20 tries pass.
 * Where a full hunt would be slow, tests make one real kill and then set the kill counters
 * straight to the required amount, so the turn-in path still runs.
 */
using System;
using System.Linq;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>Quests, bounties, the bestiary and the HUD that reports them.</summary>
    public class QuestTests
    {
        /// <summary>Goes to the camp of an enemy kind and fights (left mouse) until done() or time runs out.</summary>
        static void FightAt(string enemyId, Func<bool> done)
        {
            // Seeding to 1 makes Unity's random rolls during the fight repeat from run to run.
            UnityEngine.Random.InitState(1);
            var camp = UnityEngine.Object.FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None).First(s => s.definition.id == enemyId);
            var p = camp.transform.position;
            // Subtracting five units along the camp's direction from the origin moves the hero
            // toward the origin, e.g. a camp at (20,0,0) puts the hero at (15,0,0).
            Play.Teleport(p - p.normalized * 5f);
            // done() is checked before each mouse command, so the loop stops at the first success;
            // the assert after it reports a fight that never reached the condition.
            for (int i = 0; i < 20 && !done(); i++) Play.Do("key mouse 2");
            Assert.True(done(), "the fight at the " + enemyId + " camp should get there");
        }

        /// <summary>From the spawn point, walks up to Aldric and talks (the example's route).</summary>
        static void TalkToAldric()
        {
            Play.Teleport(new Vector3(0, 0, -6));
            // Holds w for 0.4 seconds from (0,0,-6), then e talks to whoever is in reach.
            Play.Do("key w 0.4", "key e", "wait 0.5");
        }

        [Fact]
        public void QuestIsAcceptedTrackedProgressedAndTurnedIn()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var qm = QuestManager.Instance;
            TalkToAldric();
            Play.Do("click Görevi Kabul Et", "wait 0.3");
            var q = qm.active;
            Assert.Equal("q_village_wolves", q.id);
            // Accepting makes the wolf quest QuestManager.active and puts its 0/5 tracker on the
            // HUD.
            Assert.Contains("Kurt: 0/5", Play.Screen());

            FightAt(q.targetEnemyId, () => qm.kills >= 1);
            // The 1.5 second wait lets the HUD catch up; it is compared with the live kill count,
            // which may already be above 1.
            Play.Seconds(1.5f);
            Assert.Contains("Kurt: " + qm.kills + "/5", Play.Screen());

            // Track_Main toggles tracking in the quest log: the first click turns it off, the
            // second turns it back on.
            Play.Do("key l", "wait 0.3", "click Track_Main");
            Assert.False(qm.IsTracked(q.id));
            Play.Do("click Track_Main", "key escape");
            Assert.True(qm.IsTracked(q.id));

            qm.kills = q.requiredKills; // the rest of the hunt
            // Snapshots taken before the turn-in: gold must rise by exactly rewardGold, and xp
            // must either rise or a level-up must have happened, hence the level check.
            int gold = pc.Inventory.gold, xp = pc.Stats.xp;
            TalkToAldric();
            Play.Do("click Ödülü Al", "wait 0.3");
            Assert.True(qm.IsFinished(q));
            Assert.Equal(gold + q.rewardGold, pc.Inventory.gold);
            Assert.True(pc.Stats.xp > xp || pc.Stats.level > 1);
            Assert.Equal(1, pc.Inventory.Count("chest_leather"));
            // The turn-in also hands over one leather chest and chains to q_meet_smith as the next
            // main quest.
            Assert.Equal("q_meet_smith", qm.active?.id);
        }

        [Fact]
        public void QuestLogAsksBeforeAbandoning()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            var qm = QuestManager.Instance;
            TalkToAldric();
            // The first abandon click only asks; ConfirmNo keeps the quest, and only the second
            // try with ConfirmYes clears it.
            Play.Do("click Görevi Kabul Et", "wait 0.3", "key l", "wait 0.3", "click Abandon_Main");
            Assert.NotNull(qm.active);
            Play.Do("click ConfirmNo");
            Assert.NotNull(qm.active);
            Play.Do("click Abandon_Main", "click ConfirmYes");
            Assert.Null(qm.active);
            Assert.Contains("Ana görev yok", Play.Screen());
        }

        [Fact]
        public void BountyIsAcceptedProgressedByKillsAndTurnedIn()
        {
            if (Fresh.Redirect()) return;
            // Seeding before the hero is made fixes Unity's random sequence for everything that
            // follows, including the bounty taken below.
            UnityEngine.Random.InitState(5);
            var pc = Play.NewHero();
            var qm = QuestManager.Instance;
            Play.Teleport(new Vector3(6, 0, -11.5f));
            Play.Do("key f", "wait 0.3", "click İlanı Al", "wait 0.2");
            var b = qm.bounty;
            Assert.True(b.active);

            FightAt(b.enemyId, () => b.kills >= 1);
            b.kills = b.required; // the rest of the hunt
            int gold = pc.Inventory.gold, items = pc.Inventory.items.Count, xp = pc.Stats.xp;
            Play.Teleport(new Vector3(6, 0, -11.5f));
            Play.Do("wait 0.2", "key f", "wait 0.3", "click Ödülü Al", "wait 0.3");
            Assert.False(qm.bounty.active);
            // Gold is checked only as a lower bound, while the bag must grow by exactly one item.
            Assert.True(pc.Inventory.gold >= gold + b.rewardGold);
            Assert.True(pc.Stats.xp > xp || pc.Stats.level > 1);
            Assert.Equal(items + 1, pc.Inventory.items.Count);
            Assert.False(qm.BountyAvailable, "the board rests after a turn-in");
        }

        [Fact]
        public void BountyBoardOffersAtMostTwoOthersAVisit()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            Play.Teleport(new Vector3(6, 0, -11.5f));
            // Two Başka İlan clicks use up the other offers for this visit; the button then
            // disappears, the empty-board notice shows, and the current offer can still be taken.
            Play.Do("key f", "wait 0.3", "click Başka İlan", "click Başka İlan");
            string screen = Play.Screen();
            Assert.DoesNotContain("Başka İlan", screen);
            Assert.Contains("Panoda başka ilan kalmadı.", screen);
            Assert.Contains("İlanı Al", screen);
        }

        [Fact]
        public void BestiaryCountsAKill()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            FightAt("wolf", () => Bestiary.Kills("wolf") >= 1);
            // Escape opens the menu, where Canavar Kitabı leads to the bestiary page.
            Play.Do("wait 1", "key escape", "wait 0.2", "click Canavar Kitabı", "wait 0.3");
            string screen = Play.Screen();
            Assert.Contains("Gölgeköy: 1/", screen);
            // Read with the game paused: a blow still in flight may have felled a second wolf.
            Assert.Contains("Öldürülen: " + Bestiary.Kills("wolf"), screen);
        }

        [Fact]
        public void HudShowsVitalsAndNotifications()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            float max = pc.Stats.MaxHealth;
            // max + "/" + max uses float's default text, so a max of 150 prints as 150/150.
            Assert.Contains(max + "/" + max, Play.Screen());
            // 40 damage plus 25 gold dropped one unit to the right; a second of play lets the
            // pickup and its notification happen.
            pc.Health.TakeDamage(new DamageInfo { amount = 40 });
            LootManager.SpawnGold(25, pc.transform.position + Vector3.right);
            Play.Seconds(1);
            string screen = Play.Screen();
            Assert.Contains(Mathf.RoundToInt(pc.Health.current) + "/" + max, screen);
            Assert.True(pc.Health.current < max);
            Assert.Contains("+25 Altın", screen);
            // The gold total sits on its own line with a two-space indent: starter gold plus 25.
            Assert.Contains("\n  " + (GameManager.StarterGold + 25) + "\n", screen);
        }
    }
}
