/*
 * Play-mode tests that drive the world systems through a newly created hero: ground loot pickup,
 * refusal and expiry, timed world events and their rewards, trial altar waves and their
 * cancellation on death, and zone chests and shrines. Each test returns early when
 * Fresh.Redirect() is true, then advances game time with Play.Seconds or Fight.Watch. It checks
 * notice text gathered from Fight.Watch and the static registries such as LootDrop.All,
 * EnemyController.All and WorldChest.All. Unity's overloaded == is used throughout, so a destroyed
 * object compares equal to null.
 */
using System.Collections.Generic;
using System.Linq;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Builds a level-1 instance of the database item with the given id, at Common rarity
        /// unless another is passed.
        /// </summary>
        static ItemInstance Make(string id, Rarity r = Rarity.Common) => ItemGenerator.Create(GameDatabase.Instance.GetItem(id), 1, r);

        /// <summary>
        /// Keeps adding leather head items until IsFull reports true, and returns them so the test
        /// can take them out again to free space.
        /// </summary>
        static List<ItemInstance> FillBag(Inventory inv)
        {
            var added = new List<ItemInstance>();
            while (!inv.IsFull) { var it = Make("head_leather"); inv.TryAdd(it); added.Add(it); }
            return added;
        }

        /// <summary>
        /// Matches drops that exist, carry an item, and whose item is not a consumable.
        /// </summary>
        static bool Gear(LootDrop d) => d != null && d.item != null && d.item.Def.type != ItemType.Consumable;

        [Fact]
        public void LootDropsArePickedUpRefusedInAFullBagAndExpire()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            // Kills until gold and two pieces of gear lie on the ground, apart.
            foreach (var e in EnemyController.All.Where(e => !e.IsDead && !e.IsBoss && !e.isDummy).ToList())
            {
                var g = LootDrop.All.Where(Gear).ToList();
                // Stops killing once a gold pile exists and some two gear drops are more than 6
                // units apart on the flat plane.
                if (LootDrop.All.Any(d => d.IsGold) && g.Any(a => g.Any(b => Fight.Flat(a.transform.position, b.transform.position) > 6f))) break;
                Fight.Slay(e);
                Play.Seconds(1.5f);
            }
            Play.Seconds(8f); // level-up banners from the kills pass, so notices show at once
            // Gold piles are walked over.
            foreach (var d in LootDrop.All.Where(d => d.IsGold).ToList()) { Play.Teleport(d.transform.position); Play.Seconds(0.3f); }
            Assert.True(inv.gold > GameManager.StarterGold);
            Assert.DoesNotContain(LootDrop.All, d => d.IsGold);
            var gear = LootDrop.All.First(Gear);
            // Ordering by negative distance puts the gear drop farthest from the first one at the
            // front.
            var keep = LootDrop.All.Where(Gear).OrderBy(d => -Fight.Flat(d.transform.position, gear.transform.position)).First();
            // Gear waits for F; with the bag full it stays on the ground with a notice.
            var fill = FillBag(inv);
            // The 0.5, 0.5 offset puts the hero about 0.71 units from the drop.
            Play.Teleport(gear.transform.position + new Vector3(0.5f, 0, 0.5f));
            Play.Do("wait 0.5", "key f");
            Assert.Contains("Çanta dolu!", Fight.Watch(10f, null, "Çanta dolu!"));
            // The refused drop has not been destroyed.
            Assert.False(gear == null);
            // Removing straight from the item list frees space without dropping anything.
            foreach (var it in fill) inv.items.Remove(it);
            Play.Do("key f", "wait 0.2");
            Assert.True(gear == null);
            // The drop is destroyed, but its C# item field can still be read for the check.
            Assert.Contains(gear.item, inv.items);
            // What is left lies 120 s (common and magic; rare 180 s, epic and up 300 s).
            Assert.False(keep == null);
            // A Rare drop gives 180 s, so the drop must still exist after 140 s and be gone 40 s
            // later.
            float life = keep.item.rarity >= Rarity.Epic ? 300f : keep.item.rarity == Rarity.Rare ? 180f : 120f;
            Play.Teleport(new Vector3(0, 0, -6));
            Play.Seconds(life - 40f);
            Assert.False(keep == null);
            Play.Seconds(40f);
            Assert.True(keep == null);
        }

        [Fact]
        public void WorldEventStartsOnItsTimerAndPaysOnVictory()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            Fight.LevelTo(8);
            Play.Teleport(new Vector3(0, 0, -30));
            var wem = WorldEventManager.Instance;
            // Polls in one-second steps, for at most 1200 steps or 20 minutes of game time, until
            // an event leaves Idle.
            for (int i = 0; i < 1200 && wem.State == WorldEventState.Idle; i++) Play.Seconds(1f);
            var kind = wem.State;
            var gains = Fight.XpGains();
            int gold = pc.Inventory.gold;
            string seen = Fight.Watch(1f);
            // Slays every live event spawn once a second, for up to 60 rounds, while the event is
            // active.
            for (int i = 0; i < 60 && wem.HasActiveEvent; i++)
            {
                foreach (var e in EnemyController.All.Where(e => e.isEventSpawn && !e.IsDead).ToList()) Fight.Slay(e);
                seen += Fight.Watch(1f);
            }
            // Expected start and end banners for each event kind; the default arm covers every
            // other non-Idle state.
            var (start, end) = kind switch
            {
                WorldEventState.BloodMoon => ("KANLI AY TUTULMASI", "KANLI AY ÇEKİLDİ"),
                WorldEventState.GoblinHorde => ("HAZİNE BASKINI", "HAZİNE CİNİ YAKALANDI"),
                WorldEventState.DragonIncursion => ("EJDERHA AKINI", "EJDERHA AKINI PÜSKÜRTÜLDÜ"),
                _ => ("GÖLGE İSTİLASI", "İSTİLA PÜSKÜRTÜLDÜ"),
            };
            Assert.True(kind != WorldEventState.Idle, "no event started");
            // Waits up to 8 s more for the end banner.
            seen += Fight.Watch(8f, null, end);
            Assert.Contains(start, seen);
            Assert.Contains(end, seen);
            int lvl = WorldEventManager.EventLevel(pc.Stats.level);
            // Blood Moon kill XP is the per-kill XP at the event level times 6, rounded; for
            // example, 25 per kill would show a gain of 150.
            if (kind == WorldEventState.BloodMoon) Assert.Contains(Mathf.RoundToInt(Balance.XpPerKill(lvl) * 6f), gains);
            else if (kind == WorldEventState.GoblinHorde) Assert.Contains(LootDrop.All, d => d.IsGold);
            else Assert.Contains(WorldChest.All, c => c.transientChest && c.DisplayName == "Altın Hazine Sandığı");
        }

        /// <summary>
        /// Opens the only obelisk with F from 2.5 units along z, then clicks the next-tier button
        /// tier − 1 times, so tier 3 takes two clicks. Single() throws unless exactly one obelisk
        /// exists.
        /// </summary>
        static void StartTrial(int tier = 1)
        {
            var altar = TrialObelisk.All.Single();
            Play.Teleport(altar.transform.position + new Vector3(0, 0, 2.5f));
            Play.Do("key f", "wait 0.3");
            for (int t = 1; t < tier; t++) Play.Do("click Sonraki Kademe", "wait 0.3");
            Play.Do("click Sınavı Başlat");
            Assert.Same(altar, TrialObelisk.ActiveTrial);
        }

        [Fact]
        public void TrialAltarRunsItsWavesThenGivesAChestAndGold()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            Fight.LevelTo(18);
            int gold = pc.Inventory.gold;
            StartTrial(2);
            string seen = "";
            // Up to 90 one-second rounds of clearing event spawns until the trial ends.
            for (int i = 0; i < 90 && TrialObelisk.ActiveTrial != null; i++)
            {
                foreach (var e in EnemyController.All.Where(e => e.isEventSpawn && !e.IsDead).ToList()) Fight.Slay(e);
                seen += Fight.Watch(1f);
            }
            seen += Fight.Watch(20f, null, "KADİM ZAFER!"); // after the level-up banners of the kills
            Assert.Null(TrialObelisk.ActiveTrial);
            // Tier 2 runs four waves, while the tier-1 trial below shows three.
            Assert.Contains("DALGA 1 / 4", seen);
            Assert.Contains("SON DALGA 4 / 4", seen);
            Assert.Contains("KADİM ZAFER!", seen);
            // Tier 2 must pay at least 1400 gold over the starting amount.
            Assert.True(pc.Inventory.gold >= gold + 1400);
            // The tier-2 chest is an iron chest, not a wood one.
            Assert.Contains(WorldChest.All, c => c.transientChest && !c.IsOpened && c.DisplayName == "Demir Hazine Sandığı");
        }

        [Fact]
        public void TrialIsCancelledWhenTheHeroDies()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            int gold = pc.Inventory.gold;
            StartTrial();
            Fight.Watch(6f, null, "DALGA 1 / 3");
            var wave = EnemyController.All.Where(e => e.isEventSpawn && !e.IsDead).ToList();
            Assert.NotEmpty(wave);
            // At 5 health the first wave kills the hero; the watch ends early once IsDead is true,
            // within at most 30 s.
            pc.Health.current = 5f;
            Fight.Watch(30f, () => pc.IsDead);
            Play.Seconds(1f);
            Assert.True(pc.IsDead);
            Assert.Null(TrialObelisk.ActiveTrial);
            // Every enemy of the cancelled wave has been destroyed.
            Assert.All(wave, e => Assert.True(e == null));
            Assert.DoesNotContain(WorldChest.All, c => c.transientChest);
            // A failed trial pays no gold.
            Assert.Equal(gold, pc.Inventory.gold);
        }

        [Fact]
        public void ZoneChestsAndShrinesGiveLootBuffAndCheckpoint()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            Fight.Travel(ZoneDirectory.Forest);
            // An iron chest spills its loot.
            var chest = WorldChest.All.First(c => c.tier == ChestTier.Iron);
            int drops = LootDrop.All.Count;
            // The 1.5, 1.5 offset puts the hero about 2.12 units from the chest.
            Play.Teleport(chest.transform.position + new Vector3(1.5f, 0, 1.5f));
            Play.Do("wait 0.3", "key f", "wait 1");
            Assert.True(chest.IsOpened);
            Assert.True(LootDrop.All.Count > drops);
            // A cursed chest first calls its guardians.
            var cursed = WorldChest.All.First(c => c.tier == ChestTier.Cursed);
            Play.Teleport(cursed.transform.position + new Vector3(1.5f, 0, 1.5f));
            Play.Do("wait 0.3", "key f");
            Assert.Contains("LANETLİ SANDIK", Fight.Watch(3f, null, "LANETLİ SANDIK"));
            Assert.False(cursed.IsOpened);
            var guards = EnemyController.All.Where(e => e.isEventSpawn && !e.IsDead).ToList();
            // The cursed chest summons exactly three guardians, and it opens only after they are
            // slain.
            Assert.Equal(3, guards.Count);
            guards.ForEach(Fight.Slay);
            Assert.Contains("Lanet kırıldı!", Fight.Watch(8f, null, "Lanet kırıldı!"));
            Assert.True(cursed.IsOpened);
            // The shrine blesses and sets a checkpoint beside it.
            var shrine = WorldShrine.All.Single();
            Play.Teleport(shrine.transform.position + new Vector3(2f, 0, 0));
            Play.Do("wait 0.3", "key f");
            Assert.Contains(BuffTracker.Active, b => b.id.StartsWith("shrine_"));
            Assert.Contains("KUTSAMASI", Fight.Watch(8f, null, "KUTSAMASI"));
            Assert.True(GameManager.Instance.HasCheckpoint);
            // The 1.9–2.1 range brackets the hero's 2-unit offset from the shrine.
            Assert.InRange(Fight.Flat(GameManager.Instance.CheckpointPosition, shrine.transform.position), 1.9f, 2.1f);
        }
    }
}
