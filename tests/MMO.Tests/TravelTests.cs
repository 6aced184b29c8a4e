/*
 * Exercises moving between scenes and what survives a restart: town buffs, portals and waypoints,
 * the map, zone music, autosave with backup recovery, unreadable and newer saves, pause with a
 * stored setting, and character slots. Single-session tests start with Fresh.Redirect. Restart
 * tests run two or three static methods by name through Fresh.Call on one save folder, editing the
 * save files on disk between sessions. ArrivedIn is the shared check after any travel. AssertMusic
 * rebuilds a zone's loop with ProceduralMusic.Job and compares it with the clip that is playing.
 */
using System.IO;
using System.Linq;
using MMO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MMO.Tests
{
    /// <summary>Moving about and coming back: town services, zones, map, sound, pause, saves, slots.</summary>
    public class TravelTests
    {
        /// <summary>
        /// Path of the slot 0 save file, read after arrivals and autosaves.
        /// </summary>
        static string SavePath => SaveSystem.GetPathForSlot(0);

        /// <summary>Arrival checks: the scene, the spawn point, the zone title and the saved zone.</summary>
        static void ArrivedIn(string scene, string spawn)
        {
            // Two seconds let the load settle before checking the active scene, that no load is
            // running, and that the hero is within 2 units of the Spawn_ object named by spawn.
            Play.Seconds(2);
            Assert.Equal(scene, SceneManager.GetActiveScene().name);
            Assert.False(ZoneManager.IsLoading);
            var at = GameObject.Find("Spawn_" + spawn).transform.position;
            Assert.True(Vector3.Distance(at, PlayerController.Instance.transform.position) < 2f, "arrives at " + spawn);
            var band = ZoneDirectory.LevelBand(scene);
            string screen = Play.Screen();
            // The zone title is matched in upper case, along with its level band and the zone
            // recorded in the save file's raw JSON text.
            Assert.Contains(UIText.Upper(ZoneDirectory.DisplayName(scene)), screen);
            Assert.Contains("Seviye " + band.x + "-" + band.y, screen);
            Assert.Contains("\"zone\":\"" + scene + "\"", File.ReadAllText(SavePath));
        }

        [Fact]
        public void TownServicesHealAndBuff()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero();
            float hp = pc.Stats.MaxHealth, speed = pc.Stats.MoveSpeed;

            pc.Health.current = 20; pc.Skills.mana = 0;
            // The first stop restores health and mana and raises move speed; the second sets
            // GoldFind to 10; the third leaves health between 70 and 80 and raises max health by
            // 15%, e.g. 200 becomes 230.
            Play.Teleport(new Vector3(11.5f, 0, 9.5f));
            Play.Do("key f", "wait 0.2");
            Assert.Equal(hp, pc.Health.current);
            Assert.Equal(pc.Stats.MaxMana, pc.Skills.mana);
            Assert.True(pc.Stats.MoveSpeed > speed);

            Play.Teleport(new Vector3(-6, 0, -8.5f));
            Play.Do("key f", "wait 0.2");
            Assert.Equal(10f, pc.Stats.GoldFind);

            pc.Health.current = 20;
            Play.Teleport(new Vector3(-15, 0, -14));
            Play.Do("key f", "wait 0.2");
            Assert.InRange(pc.Health.current, 70f, 80f);
            Assert.Equal(Mathf.Round(hp * 1.15f), pc.Stats.MaxHealth);
            // All three buffs must be active together in BuffTracker.
            var buffs = BuffTracker.Active.Select(b => b.id).ToArray();
            Assert.Contains("alchemist_vigor", buffs);
            Assert.Contains("fountain_blessing", buffs);
            Assert.Contains("tavern_stew", buffs);
        }

        [Fact]
        public void PortalAndWaypointTakeThePlayerToAZone()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            var portal = ZonePortal.All.First();
            string to = portal.targetScene;
            // Scaling by 0.95 moves the hero 5% toward the origin from the portal, e.g. (20,0,40)
            // becomes (19,0,38).
            Play.Teleport(portal.transform.position * 0.95f);
            Play.Do("key f");
            ArrivedIn(to, "from_village");

            var back = ZonePortal.All.First(p => p.targetScene == ZoneDirectory.Village);
            Play.Teleport(back.transform.position * 0.95f);
            Play.Do("key f");
            // The return trip lands at from_ plus the zone's scene name in lower case.
            ArrivedIn(ZoneDirectory.Village, "from_" + to.ToLowerInvariant());

            string far = ZoneDirectory.Scenes.Last();
            Play.Teleport(new Vector3(0, 0, -4.5f));
            // The waypoint near (0,0,-4.5) travels to the last listed scene, arriving at its
            // default spawn.
            Play.Do("key f", "wait 0.3", "click Travel_" + far);
            ArrivedIn(far, "default");
        }

        [Fact]
        public void MapOpensWithMarkers()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            Play.Do("key m", "wait 0.3");
            string screen = Play.Screen();
            Assert.Contains("HARİTA", screen);
            // The map's portal count and every portal's display name must show, and a second m
            // must close it.
            Assert.Contains("Geçitler: " + ZonePortal.All.Count(), screen);
            foreach (var p in ZonePortal.All) Assert.Contains(p.targetDisplayName, screen);
            Play.Do("key m", "wait 0.3");
            Assert.DoesNotContain("HARİTA", Play.Screen());
        }

        [Fact]
        public void ZoneMusicIsBuiltAndPlayedForTheScene()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero();
            // the fourth mood, frost, is built while three are cached and must still play
            foreach (var (scene, mood) in new[] { (ZoneDirectory.Forest, "wilds"), (ZoneDirectory.Desert, "desert"), (ZoneDirectory.Frost, "frost") })
            {
                // Each pass starts at the village waypoint with village music and comes back
                // through the zone's portal to the village.
                Play.Teleport(new Vector3(0, 0, -4.5f));
                AssertMusic("village");
                Play.Do("key f", "wait 0.3", "click Travel_" + scene);
                AssertMusic(mood);
                Play.Teleport(ZonePortal.All.First(p => p.targetScene == ZoneDirectory.Village).transform.position * 0.95f);
                Play.Do("key f", "wait 2");
            }
        }

        static void AssertMusic(string mood)
        {
            // Waits 8 seconds, then exactly one playing AudioSource must have the clip music_ plus
            // the mood.
            Play.Seconds(8);
            Assert.Equal(mood, SoundManager.Instance.MusicMood);
            var bed = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.isPlaying && s.clip != null && s.clip.name == "music_" + mood);
            var job = new ProceduralMusic.Job(mood);
            // Step(4000) is called until it returns true; the finished job must hold Length
            // samples and not be near-silent.
            while (!job.Step(4000)) { }
            Assert.Equal(job.Length, job.Data.Length);
            Assert.True(job.Data.Max(Mathf.Abs) > 0.05f, "the loop is not silent");
            // Length divided by 22050 gives the loop's seconds, e.g. 441000 samples give 20 s,
            // which must match the clip to 3 decimals.
            Assert.Equal(job.Length / 22050f, bed.clip.length, 3);
        }

        [Fact]
        public void SaveIsWrittenOnItsOwnAndRecoveredFromTheBackup()
        {
            string data = Play.NewData();
            Fresh.Call<TravelTests>(nameof(PlayUntilAutosaved), data);
            string main = Path.Combine(data, SaveSystem.GetFileNameForSlot(0));
            // Cuts the main save to its first 200 characters, so the next start has to fall back
            // to the backup and keep the broken file as *.corrupt-*.json; Substring throws if the
            // save is shorter.
            File.WriteAllText(main, File.ReadAllText(main).Substring(0, 200));
            Fresh.Call<TravelTests>(nameof(RecoveredFromBackup), data);
        }

        static void PlayUntilAutosaved(string data)
        {
            Play.Start(data);
            Play.Do("click Warrior", "type Aras", "click Enter Realm", "wait 1");
            var inv = PlayerController.Instance.Inventory;
            int pots = inv.Count("potion_health");
            Play.Seconds(21); // the first autosave window after creation's own save
            // A potion dropped at the hero's feet must be picked up within 2 seconds, and the save
            // on disk must already count it, along with a .bak beside it.
            LootManager.SpawnItem(ItemGenerator.Create(GameDatabase.Instance.GetItem("potion_health"), 1), PlayerController.Instance.transform.position);
            Play.Seconds(2);
            Assert.Equal(pots + 1, inv.Count("potion_health"));
            var saved = JsonUtility.FromJson<SaveSystem.SaveData>(File.ReadAllText(SavePath));
            Assert.Equal(pots + 1, saved.inventory.Where(i => i.defId == "potion_health").Sum(i => i.quantity));
            Assert.True(File.Exists(SavePath + ".bak"));
        }

        static void RecoveredFromBackup(string data)
        {
            Play.Start(data);
            Assert.True(GameManager.Instance.Playing);
            // The flag shows the backup was used, while the profile name proves the character was
            // restored.
            Assert.True(SaveSystem.RecoveredFromBackup);
            Assert.Equal("Aras", GameManager.Instance.Profile.name);
            Assert.Single(Directory.GetFiles(data, "*.corrupt-*.json"));
        }

        [Fact]
        public void UnreadableSaveIsQuarantinedAndNewerSaveIsReadOnly()
        {
            string data = Play.NewData();
            // The first session leaves a valid save, then both the main file and its backup are
            // overwritten with non-JSON text.
            Fresh.Call<TravelTests>(nameof(CreateAndQuit), data);
            string main = Path.Combine(data, SaveSystem.GetFileNameForSlot(0));
            string good = File.ReadAllText(main);
            File.WriteAllText(main, "not a save");
            File.WriteAllText(main + ".bak", "not a save");
            Fresh.Call<TravelTests>(nameof(QuarantinedToCreation), data);

            // Inserts version 99 ahead of the old value, which is renamed to was, so the file
            // claims a newer version; the backup is deleted so only this file is read.
            File.WriteAllText(main, good.Replace("\"version\":", "\"version\":99,\"was\":"));
            File.Delete(main + ".bak");
            string newer = File.ReadAllText(main);
            Fresh.Call<TravelTests>(nameof(ReadOnlyPlay), data);
            // Even after gold was added and 25 seconds played, the newer save must be
            // byte-for-byte unchanged.
            Assert.Equal(newer, File.ReadAllText(main));
        }

        static void CreateAndQuit(string data)
        {
            Play.Start(data);
            Play.Do("click Warrior", "type Aras", "click Enter Realm", "wait 1", "quit");
        }

        static void QuarantinedToCreation(string data)
        {
            Play.Start(data);
            Assert.True(GameManager.Instance.InCreation);
            Assert.Single(Directory.GetFiles(data, "*.corrupt-*.json"));
            // After quarantine, the main slot file is gone and the game is back in character
            // creation.
            Assert.False(File.Exists(Path.Combine(data, SaveSystem.GetFileNameForSlot(0))));
        }

        static void ReadOnlyPlay(string data)
        {
            Play.Start(data);
            Assert.True(GameManager.Instance.Playing);
            Assert.True(SaveSystem.ReadOnly);
            PlayerController.Instance.Inventory.AddGold(100);
            // 25 seconds runs past the 21 seconds used for the first autosave in
            // PlayUntilAutosaved, and quit follows; neither may write the save.
            Play.Do("wait 25", "quit");
        }

        [Fact]
        public void PauseStopsTheWorldAndASettingIsKeptAcrossARestart()
        {
            string data = Play.NewData();
            Fresh.Call<TravelTests>(nameof(PauseAndTurnShakeOff), data);
            Fresh.Call<TravelTests>(nameof(ShakeStillOff), data);
        }

        static void PauseAndTurnShakeOff(string data)
        {
            Play.Start(data);
            Play.Do("click Warrior", "type Aras", "click Enter Realm", "wait 1", "key escape", "wait 0.2");
            Assert.Equal(0f, Time.timeScale);
            // With timeScale at 0, a second of frames must leave Time.time unchanged.
            float t = Time.time;
            Play.Do("click Kamera Sarsıntısı", "wait 1");
            Assert.Equal(t, Time.time);
            Assert.False(UISettings.CameraShake);
            Play.Do("click Devam Et", "wait 0.2");
            // Devam Et resumes the game at normal speed.
            Assert.Equal(1f, Time.timeScale);
            Play.Do("quit");
        }

        static void ShakeStillOff(string data)
        {
            Play.Start(data);
            // The setting must be off in the new session, and the pause menu must show it as
            // Kapalı.
            Assert.False(UISettings.CameraShake);
            Play.Do("key escape", "wait 0.2");
            Assert.Contains("Kamera Sarsıntısı: Kapalı", Play.Screen());
        }

        [Fact]
        public void CharacterSelectPlaysCreatesAndDeletesSlots()
        {
            if (Fresh.Redirect()) return;
            Play.NewHero("Warrior", "Aras");
            // SlotCard_1/CreateBtn is a path to the create button on the second slot card.
            Play.Do("key escape", "wait 0.2", "click Karakter Seçimi", "wait 0.3", "click SlotCard_1/CreateBtn", "wait 1");
            Assert.True(GameManager.Instance.InCreation);
            Play.Do("click Mage", "type Lira", "click Enter Realm", "wait 1");
            Assert.Equal(1, SaveSystem.ActiveSlot);
            Assert.Equal("Lira", GameManager.Instance.Profile.name);
            Assert.True(SaveSystem.SlotExists(1));
            // The companion Lira calls stays with the next character and gives it its buff.
            Play.Teleport(new Vector3(4, 0, 16.5f));
            // One Sonraki Yoldaş click is the Fox choice seen in PetComesAlongIntoAZone; back on
            // slot 0, Aras must read MagicFind 20.
            Play.Do("key f", "wait 0.3", "click Sonraki Yoldaş", "click Yoldaşı Çağır", "wait 0.5");

            Play.Do("key escape", "wait 0.2", "click Karakter Seçimi", "wait 0.3", "click SlotCard_0/PlayBtn", "wait 1");
            Assert.Equal(0, SaveSystem.ActiveSlot);
            Assert.Equal("Aras", GameManager.Instance.Profile.name);
            Assert.True(GameManager.Instance.Playing);
            Assert.Equal(20f, PlayerController.Instance.Stats.MagicFind);

            // Deleting slot 1 after YesBtn removes both its save and its backup, while Aras stays
            // the active character.
            Play.Do("key escape", "wait 0.2", "click Karakter Seçimi", "wait 0.3", "click SlotCard_1/DeleteBtn", "click YesBtn", "wait 0.3");
            Assert.False(SaveSystem.SlotExists(1));
            Assert.False(File.Exists(SaveSystem.GetPathForSlot(1) + ".bak"));
            Assert.Equal("Aras", GameManager.Instance.Profile.name);
        }
    }
}
