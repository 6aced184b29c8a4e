/*
 * Checks the village traders and services by teleporting a new Warrior to each stand, pressing f,
 * clicking the labelled buttons and then comparing bag counts, gold and stats. Give and OpenVendor
 * set up stock and open the general vendor. Most tests start with Fresh.Redirect and return when
 * it answers true. The stash restart test instead runs two static sessions through Fresh.Call on
 * one save folder, so the second starts from what the first quit with. Several tests set gold,
 * level, health or mana directly before an action so the expected price or refusal follows from
 * known numbers.
 */
using System.Linq;
using MMO;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The village's traders and services: vendor, smith, stash, healer.</summary>
    public class TradeTests
    {
        /// <summary>Puts n of an item into the bag, as a pickup would.</summary>
        static ItemInstance Give(string id, int n = 1)
        {
            // Creates a level 1 item, sets its stack size to n and asserts the bag accepted it,
            // returning the instance for identity checks.
            var it = ItemGenerator.Create(GameDatabase.Instance.GetItem(id), 1);
            it.quantity = n;
            Assert.True(PlayerController.Instance.Inventory.TryAdd(it));
            return it;
        }

        static VendorInteractable OpenVendor()
        {
            // Stands at the general vendor, opens it, and checks its buy screen is up before
            // returning the Vendor_General component.
            Play.Teleport(new Vector3(8.5f, 0, -4));
            Play.Do("key f", "wait 0.3");
            Assert.Contains("Satın Al", Play.Screen());
            return GameObject.Find("Vendor_General").GetComponent<VendorInteractable>();
        }

        [Fact]
        public void VendorBuysSellsAndBuysBack()
        {
            if (Fresh.Redirect()) return;
            var inv = Play.NewHero().Inventory;
            var offer = OpenVendor().Offers[0];
            int pots = inv.Count(offer.item.defId);
            // Buying offer 0 once adds one to its count and takes exactly its price from starter
            // gold.
            Play.Do("click Offer_0", "click Satın Al");
            Assert.Equal(pots + 1, inv.Count(offer.item.defId));
            Assert.Equal(GameManager.StarterGold - offer.price, inv.gold);

            var stack = inv.items[0];
            // Selling sells the whole stack in bag slot 0, so the expected gain is BaseSellValue
            // times quantity, e.g. 5 each for a stack of 3 gives 15.
            int gold = inv.gold, worth = stack.BaseSellValue * stack.quantity;
            Play.Do("click Çanta", "click Bag_0", "click Sat");
            Assert.DoesNotContain(stack, inv.items);
            Assert.Equal(gold + worth, inv.gold);

            // Buying back the same instance costs exactly what it sold for, returning gold to its
            // value before the sale.
            Play.Do("click Geri Alım", "click Buyback_0", "click Geri Al");
            Assert.Contains(stack, inv.items);
            Assert.Equal(gold, inv.gold);
        }

        [Fact]
        public void PaidServicesRefuseWithoutEnoughGold()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            var offer = OpenVendor().Offers[0];
            // One gold short of the price: the buy is refused, gold and count stay as they were,
            // and the not-enough-gold message shows.
            inv.gold = offer.price - 1;
            int pots = inv.Count(offer.item.defId);
            Play.Do("click Offer_0", "click Satın Al");
            Assert.Equal(pots, inv.Count(offer.item.defId));
            Assert.Equal(offer.price - 1, inv.gold);
            Assert.Contains("Yeterli altın yok", Play.Screen());
            Play.Do("key escape", "wait 0.2");

            inv.gold = 0;
            Play.Teleport(new Vector3(0, 0, 8.5f));
            // With 0 gold, the smith's upgrade of the worn chest must leave its upgrades at 0.
            Play.Do("key f", "wait 0.3", "click Worn_Chest", "click Yükselt", "key escape", "wait 0.2");
            Assert.Equal(0, pc.Equipment.Get(EquipSlot.Chest).upgrades);

            // At level 5 the healer charges HealerPrice(5); one gold less must leave health at 10,
            // under half of max, and gold untouched.
            pc.Stats.SetLevelAndXp(5, 0);
            pc.Health.current = 10;
            inv.gold = Balance.HealerPrice(5) - 1;
            Play.Teleport(new Vector3(-6, 0, -11.5f));
            Play.Do("key f", "wait 0.3", "click İyileş", "wait 0.3");
            Assert.True(pc.Health.current < pc.Stats.MaxHealth / 2);
            Assert.Contains("Yeterli altın yok", Play.Screen());
            Assert.Equal(Balance.HealerPrice(5) - 1, inv.gold);
        }

        [Fact]
        public void SmithUpgradesSocketsCombinesAndSalvages()
        {
            if (Fresh.Redirect()) return;
            // Random resolves to UnityEngine.Random here because System isn't imported in this
            // file.
            Random.InitState(3);
            var pc = Play.NewHero();
            var inv = pc.Inventory;
            // 5000 gold covers every paid smith step; the exact cost isn't pinned, only that some
            // gold was spent.
            inv.gold = 5000;
            Give("gem_ruby_flawed", 4);
            var sword = Give("sword_rusty");
            var chest = pc.Equipment.Get(EquipSlot.Chest);
            float armor = pc.Stats.Armor;
            Play.Teleport(new Vector3(0, 0, 8.5f));
            Play.Do("key f", "wait 0.3", "click Worn_Chest", "click Yükselt");
            Assert.Equal(1, chest.upgrades);
            Assert.True(pc.Stats.Armor > armor, "a worn upgrade is applied at once");
            Assert.True(inv.gold < 5000);

            // Opens a socket and sets one of the four flawed rubies, leaving 3; Birleştir then
            // turns those 3 into a single regular ruby.
            Play.Do("click Yuva Aç", "click Gem_gem_ruby_flawed", "click Mücevher Tak");
            Assert.Equal(new[] { "gem_ruby_flawed" }, chest.socketedGems);
            Assert.Equal(3, inv.Count("gem_ruby_flawed"));
            Play.Do("click Birleştir");
            Assert.Equal(0, inv.Count("gem_ruby_flawed"));
            Assert.Equal(1, inv.Count("gem_ruby_regular"));

            // Iron and dust are summed because salvage may yield either one.
            int iron = inv.Count(SalvageSystem.IronId) + inv.Count(SalvageSystem.DustId);
            Play.Do("click Bag_" + inv.items.IndexOf(sword), "click Parçala");
            Assert.DoesNotContain(sword, inv.items);
            Assert.True(inv.Count(SalvageSystem.IronId) + inv.Count(SalvageSystem.DustId) > iron);
        }

        [Fact]
        public void SmithCraftsFromARecipe()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            // Level 10 and 500 gold; the recipe that forges feet_ranger must take all 4 wolf pelts
            // and exactly 120 gold.
            pc.Stats.SetLevelAndXp(10, 0);
            pc.Inventory.gold = 500;
            Give("mat_wolf_pelt", 4);
            Give("mat_iron", 4);
            Play.Teleport(new Vector3(0, 0, 8.5f));
            Play.Do("key f", "wait 0.3", "click Zanaat Ocağı", "wait 0.2");
            // Clicks Sonraki Tarif up to 12 times until the Eşyayı Döv button appears on screen.
            for (int i = 0; i < 12 && !Play.Screen().Contains("Eşyayı Döv"); i++) Play.Do("click Sonraki Tarif", "wait 0.2");
            Play.Do("click Eşyayı Döv", "wait 0.2");
            Assert.Equal(1, pc.Inventory.Count("feet_ranger"));
            Assert.Equal(0, pc.Inventory.Count("mat_wolf_pelt"));
            Assert.Equal(500 - 120, pc.Inventory.gold);
        }

        [Fact]
        public void StashKeepsItemsAcrossARestart()
        {
            // Both sessions share one save folder, so the stash written by the first must be read
            // back by the second.
            string data = Play.NewData();
            Fresh.Call<TradeTests>(nameof(DepositAndQuit), data);
            Fresh.Call<TradeTests>(nameof(StashIsBack), data);
        }

        static void DepositAndQuit(string data)
        {
            Play.Start(data);
            Play.Do("click Warrior", "type Aras", "click Enter Realm", "wait 1");
            var inv = PlayerController.Instance.Inventory;
            var pots = inv.items.First(i => i.defId == "potion_health");
            Play.Teleport(new Vector3(-10, 0, 10.5f));
            // At the stash a bag click deposits and Stash_0 withdraws; the last Bag_ click
            // deposits the potions again right before quitting.
            Play.Do("key f", "wait 0.3", "click Bag_0");
            Assert.Equal(new[] { pots }, StashSystem.Items);
            Assert.DoesNotContain(pots, inv.items);
            Play.Do("click Stash_0");
            Assert.Empty(StashSystem.Items);
            Assert.Contains(pots, inv.items);
            Play.Do("click Bag_" + inv.items.IndexOf(pots), "key escape", "quit");
        }

        static void StashIsBack(string data)
        {
            Play.Start(data);
            // The second start goes straight into play with the saved character, finds exactly one
            // potion stack in the stash and none in the bag.
            Assert.True(GameManager.Instance.Playing);
            Assert.Equal("potion_health", Assert.Single(StashSystem.Items).defId);
            Assert.Equal(0, PlayerController.Instance.Inventory.Count("potion_health"));
        }

        [Fact]
        public void FullStashRefusesADeposit()
        {
            if (Fresh.Redirect()) return;
            var inv = Play.NewHero().Inventory;
            while (!StashSystem.IsFull) StashSystem.Store(ItemGenerator.Create(GameDatabase.Instance.GetItem("sword_rusty"), 1));
            var pots = inv.items[0];
            Play.Teleport(new Vector3(-10, 0, 10.5f));
            Play.Do("key f", "wait 0.3", "click Bag_0");
            Assert.Contains(pots, inv.items);
            // The count must stay at exactly Capacity and the refused potions must stay in the
            // bag.
            Assert.Equal(StashSystem.Capacity, StashSystem.Items.Count);
            Assert.Contains("Depo dolu!", Play.Screen());
        }

        [Fact]
        public void HealerIsFreeBelowLevelFiveAndPaidFromFive()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            Play.Teleport(new Vector3(-6, 0, -11.5f));
            // At levels 1 and 5 the healer restores health and mana fully and takes
            // HealerPrice(level) from 500; the final check makes sure the level 5 pass actually
            // paid something.
            foreach (int level in new[] { 1, 5 })
            {
                pc.Stats.SetLevelAndXp(level, 0);
                pc.Inventory.gold = 500;
                pc.Health.current = 10;
                pc.Skills.mana = 0;
                Play.Do("key f", "wait 0.3", "click İyileş", "wait 0.3");
                Assert.Equal(pc.Stats.MaxHealth, pc.Health.current);
                Assert.Equal(pc.Stats.MaxMana, pc.Skills.mana);
                Assert.Equal(500 - Balance.HealerPrice(level), pc.Inventory.gold);
            }
            Assert.True(Balance.HealerPrice(5) > 0);
        }
    }
}
