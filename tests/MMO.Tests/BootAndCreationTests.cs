/*
 * Drives the game from its boot: with no save, the character-creation panel opens. A one-letter
 * name leaves the player in creation, while a four-letter name enters play with starter gold,
 * health potions, a main-hand item and a save file on disk. A character saved and quit in one
 * launch is found playing on the next. Most tests call Fresh.Redirect first so their body runs in
 * a launch with fresh static state. The reload test instead runs two static helpers through
 * Fresh.Call, handing both the same data path from Play.NewData.
 */
using System.IO;
using System.Linq;
using MMO;
using MMO.Host;
using Xunit;

namespace MMO.Tests
{
    public class BootAndCreationTests
    {
        [Fact]
        public void NoSaveOpensCreation()
        {
            if (Fresh.Redirect()) return;
            Play.Start();
            Assert.True(GameManager.Instance.InCreation);
            Assert.True(CharacterCreationPanel.Instance.IsOpen);
            Assert.Contains("Enter Realm", Play.Screen());
        }

        [Fact]
        public void CreationRefusesShortNamesAndGivesTheStarterKit()
        {
            if (Fresh.Redirect()) return;
            Play.Start();
            // Before any name is typed, the screen lists the Enter Realm button as off.
            Assert.Contains("[button, off] Enter Realm", Play.Screen());
            Play.Do("type A", "click Enter Realm");
            Assert.True(GameManager.Instance.InCreation);
            Play.Do("type Aras", "click Enter Realm", "wait 1");
            var pc = PlayerController.Instance;
            Assert.False(GameManager.Instance.InCreation);
            Assert.Equal(GameManager.StarterGold, pc.Inventory.gold);
            Assert.True(pc.Inventory.Count("potion_health") > 0);
            Assert.NotNull(pc.Equipment.Get(EquipSlot.MainHand));
            Assert.True(File.Exists(SaveSystem.GetPathForSlot(SaveSystem.ActiveSlot)));
        }

        [Fact]
        public void SavedCharacterIsReloadedOnTheNextStart()
        {
            string data = Play.NewData();
            // The two launches share nothing in memory, so only what the first wrote under the
            // data path reaches the second.
            Fresh.Call<BootAndCreationTests>(nameof(CreateMageAndQuit), data);
            Fresh.Call<BootAndCreationTests>(nameof(MageIsBack), data);
        }

        static void CreateMageAndQuit(string data)
        {
            Play.Start(data);
            Play.Do("click Mage", "type Lira", "click Enter Realm", "wait 1", "key w 1", "quit");
        }

        static void MageIsBack(string data)
        {
            Play.Start(data);
            Assert.True(GameManager.Instance.Playing);
            Assert.Equal("Lira", GameManager.Instance.Profile.name);
            Assert.Equal(1, GameManager.Instance.Profile.classId);
            Assert.Contains("LİRA", Play.Screen());
        }
    }
}
