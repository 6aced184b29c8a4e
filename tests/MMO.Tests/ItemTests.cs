/*
 * Drives a fresh hero through the host's key and click commands and checks the skill tree, bag
 * actions, a gear swap with a full bag, and the pet companion against the live game objects. Each
 * test first asks Fresh.Redirect and returns at once when it answers true; otherwise Play.NewHero
 * starts a new game with a Warrior named Aras. Give puts level 1 items straight into the bag so a
 * test can set up stock without loot drops. Assertions then read state from singletons such as
 * PlayerController.Instance, HUD.Instance and PetCompanion.Instance after each command batch.
 */
using System.Linq;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The hero's own things: skill tree, bag and gear, companion.</summary>
    public class ItemTests
    {
        /// <summary>
        /// Builds a level 1 instance of the definition id, overwrites its quantity with n and
        /// asserts the bag accepted it, so a full bag fails the test here rather than later; the
        /// same instance is returned for identity checks.
        /// </summary>
        static ItemInstance Give(string id, int n = 1)
        {
            var it = ItemGenerator.Create(GameDatabase.Instance.GetItem(id), 1);
            it.quantity = n;
            Assert.True(PlayerController.Instance.Inventory.TryAdd(it));
            return it;
        }

        [Fact]
        public void SkillTreeSpendsAPointAssignsTheBarAndResets()
        {
            if (Fresh.Redirect()) return;
            var tree = Play.NewHero().GetComponent<SkillTree>();
            var charge = tree.FindNode("w_charge");
            Assert.Equal(1, tree.points);
            // The new hero starts with exactly one point, so this upgrade spends it and the repeat
            // click below has nothing left to spend.
            Play.Do("key k", "wait 0.3", "click Node_w_charge", "click Yükselt (1 puan)");
            Assert.Equal(1, tree.GetRank(charge));
            Assert.Equal(0, tree.points);
            Play.Do("click Yükselt (1 puan)");
            Assert.Equal(1, tree.GetRank(charge)); // no point left

            var locked = tree.FindNode("w_war_cry").TargetSkill; // opens at level 7
            // BarSlot labels are one-based while BarSkill takes a zero-based index, so BarSlot_4
            // is BarSkill(3) and BarSlot_3 is BarSkill(2).
            Play.Do("click Node_w_war_cry", "click BarSlot_4");
            Assert.NotSame(locked, tree.BarSkill(3));
            Assert.Contains("Seviye 7'de açılır", Play.Screen());
            // Selects charge again so the next slot click has an unlocked skill to assign.
            Play.Do("click Node_w_charge");

            Play.Do("click BarSlot_3");
            Assert.Same(charge.TargetSkill, tree.BarSkill(2));
            Play.Do("click ClearSlot_3");
            Assert.Null(tree.BarSkill(2));

            // Reset goes through a confirm step; afterwards the rank is back to 0 and the spent
            // point is refunded to 1.
            Play.Do("click Sıfırla", "click ConfirmYes");
            Assert.Equal(0, tree.GetRank(charge));
            Assert.Equal(1, tree.points);
        }

        [Fact]
        public void BagEquipsDrinksSalvagesJunkAndClearsTheNewMark()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            Play.Seconds(2);
            var junk = Give("sword_rusty");
            // A freshly given item carries the new mark until the bag is opened with b.
            Assert.True(HUD.Instance.IsNewItem(junk));
            Play.Do("key b", "wait 0.3");
            Assert.False(HUD.Instance.IsNewItem(junk));

            var chest = pc.Equipment.Get(EquipSlot.Chest);
            float armor = pc.Stats.Armor;
            // Unequipping moves the same chest instance into the bag and lowers armor; equipping
            // it again from its bag index must restore the exact earlier armor value.
            Play.Do("click Slot_Chest", "click Çıkar");
            Assert.Contains(chest, inv.items);
            Assert.True(pc.Stats.Armor < armor);
            Play.Do("click Item_" + inv.items.IndexOf(chest), "click Kuşan");
            Assert.Same(chest, pc.Equipment.Get(EquipSlot.Chest));
            Assert.Equal(armor, pc.Stats.Armor);

            pc.Health.current = 20;
            int pots = inv.Count("potion_health");
            // Item_0 has to be the starting health potion stack; drinking it uses one and heals
            // above the 20 health set just before.
            Play.Do("click Item_0", "click İç");
            Assert.True(pc.Health.current > 20);
            Assert.Equal(pots - 1, inv.Count("potion_health"));

            Play.Do("click Çöpleri Parçala");
            Assert.DoesNotContain(junk, inv.items);
            Assert.True(inv.Count(SalvageSystem.IronId) + inv.Count(SalvageSystem.DustId) > 0);
        }

        [Fact]
        public void GearSwapsWithAFullBag()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            var old = pc.Equipment.Get(EquipSlot.Chest);
            var better = Give("chest_leather");
            while (!inv.IsFull) Give("sword_rusty");
            Play.Do("key b", "wait 0.3", "click Item_" + inv.items.IndexOf(better), "click Kuşan");
            Assert.Same(better, pc.Equipment.Get(EquipSlot.Chest));
            Assert.Contains(old, inv.items);
        }

        [Fact]
        public void PetTrainerGivesACompanionThatFollowsLootsAndBuffs()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            float hp = pc.Stats.MaxHealth;
            Play.Teleport(new Vector3(4, 0, 16.5f));
            // Two Sonraki Yoldaş clicks step the choice to Drake, whose bonus here is 8% max
            // health rounded with Mathf.Round, e.g. 150 becomes 162.
            Play.Do("key f", "wait 0.3", "click Sonraki Yoldaş", "click Sonraki Yoldaş", "click Yoldaşı Çağır", "wait 0.5");
            var pet = PetCompanion.Instance;
            Assert.Equal(PetKind.Drake, pet.Kind);
            Assert.Equal(Mathf.Round(hp * 1.08f), pc.Stats.MaxHealth);

            // Moving 8 units away and waiting 3 seconds must bring the pet within 4 units; the 3
            // iron spawned 6 units from the standing hero must then be in the bag within 4
            // seconds.
            Play.Teleport(new Vector3(12, 0, 16.5f));
            Play.Seconds(3);
            Assert.True(Vector3.Distance(pet.transform.position, pc.transform.position) < 4f, "the pet follows");
            LootManager.SpawnMaterial("mat_iron", 3, pc.transform.position + new Vector3(-6, 0, 0));
            Play.Seconds(4);
            Assert.Equal(3, pc.Inventory.Count("mat_iron"));
        }

        [Fact]
        public void PetComesAlongIntoAZone()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            Play.Teleport(new Vector3(4, 0, 16.5f));
            // A single Sonraki Yoldaş click lands on Fox.
            Play.Do("key f", "wait 0.3", "click Sonraki Yoldaş", "click Yoldaşı Çağır", "wait 0.5");
            Assert.Equal(PetKind.Fox, PetCompanion.Instance.Kind);
            Play.Teleport(new Vector3(0, 0, -4.5f));
            // Travels to the first scene in ZoneDirectory.Scenes other than the village; after 3
            // seconds a PetCompanion must exist again with the same kind, and MagicFind must read
            // 20.
            Play.Do("key f", "wait 0.3", "click Travel_" + ZoneDirectory.Scenes.First(s => s != ZoneDirectory.Village), "wait 3");
            Assert.True(PetCompanion.Instance != null, "the chosen pet should follow into the zone");
            Assert.Equal(PetKind.Fox, PetCompanion.Instance.Kind);
            Assert.Equal(20f, PlayerController.Instance.Stats.MagicFind);
        }
    }
}
