/*
 * Keeps one character per slot as a JSON file in the persistent data folder. Save gathers state
 * from the player, quests, skills, stash and loot ledgers into a SaveData and writes it through a
 * temp file, keeping the previous file as ".bak". Peek reads the main file, falls back to the
 * backup and moves unreadable files aside, then caches and upgrades the result; Load pushes that
 * data back onto the player and the global systems. The active slot, the cached text and data, the
 * orphan lists, ClaimedMail and the status flags are shared static state. Changing ActiveSlot or
 * FileName drops the cache, Load must go through Peek, and Save is refused while ReadOnly is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MMO
{
    public static class SaveSystem
    {
        /// <summary>
        /// Saves with a lower version are upgraded in memory by Migrate; a higher version makes
        /// Peek set ReadOnly, so Save will not overwrite a file this code cannot fully understand.
        /// </summary>
        public const int CurrentVersion = 3;
        /// <summary>
        /// Slot indices are clamped to 0..MaxSlots-1 everywhere ActiveSlot is set or read, so with
        /// 3 slots a stored value of 7 becomes 2.
        /// </summary>
        public const int MaxSlots = 3;

        /// <summary>
        /// Lightweight data for a slot picker, filled by GetSlotSummary without touching the active
        /// slot or the cache; exists stays false unless a file parsed.
        /// </summary>
        [Serializable]
        public class CharacterSlotSummary
        {
            public int slotIndex;
            public bool exists;
            public int classId;
            public int gold;
            public long savedAtTicks;
            public CharacterProfile profile;
            public string name = "";
            public int level = 1;
            public string zone = "";
        }

        /// <summary>
        /// Clears the static lists that Save copies into the next file, so items and claimed mail
        /// from one character do not carry over to the next.
        /// </summary>
        public static void ResetCharacterState()
        {
            orphanItems.Clear();
            stashOrphans.Clear();
            ClaimedMail.Clear();
        }

        /// <summary>
        /// -1 marks "not read yet"; the getter loads the stored value lazily the first time.
        /// </summary>
        private static int activeSlot = -1;
        public static int ActiveSlot
        {
            get
            {
                // Runs only once per session, because activeSlot is non-negative afterwards; the
                // legacy copy into slot 0 happens here before any slot is read.
                if (activeSlot < 0)
                {
                    activeSlot = Mathf.Clamp(PlayerPrefs.GetInt("ActiveCharSlot", 0), 0, MaxSlots - 1);
                    EnsureLegacyMigration();
                }
                return activeSlot;
            }
            set
            {
                // Assigning the slot that is already active keeps the cache; only a real change
                // persists the choice and clears the cached save and the ReadOnly, recovery and
                // quarantine flags, so the next Peek reads the new slot's file.
                int s = Mathf.Clamp(value, 0, MaxSlots - 1);
                if (s != activeSlot)
                {
                    activeSlot = s;
                    PlayerPrefs.SetInt("ActiveCharSlot", activeSlot);
                    PlayerPrefs.Save();
                    cachedJson = null;
                    cachedData = null;
                    ReadOnly = false;
                    RecoveredFromBackup = false;
                    QuarantinedFile = null;
                }
            }
        }

        /// <summary>
        /// Slot 1 gives "mmo_save_slot_1.json"; the backup and temp names append ".bak" and ".tmp"
        /// to the full path rather than replacing the extension.
        /// </summary>
        public static string GetFileNameForSlot(int slot)
        {
            return $"mmo_save_slot_{slot}.json";
        }

        public static string GetPathForSlot(int slot)
        {
            return System.IO.Path.Combine(Application.persistentDataPath, GetFileNameForSlot(slot));
        }

        /// <summary>
        /// When customFileName is set it replaces slot-based naming (see TestFile). cachedJson is
        /// the last known file text, and cachedData is its parsed form; Load nulls cachedData so
        /// later Peeks reparse cachedJson into fresh objects instead of returning the ones now held
        /// by live systems.
        /// </summary>
        private static string customFileName;
        private static string cachedJson;
        private static SaveData cachedData;

        public static string FileName
        {
            get => string.IsNullOrEmpty(customFileName) ? GetFileNameForSlot(ActiveSlot) : customFileName;
            // Changing the target file drops the cache but leaves ReadOnly and the recovery flags
            // as they were.
            set { customFileName = value; cachedJson = null; cachedData = null; }
        }

        private static string Path => string.IsNullOrEmpty(customFileName)
            ? GetPathForSlot(ActiveSlot)
            : System.IO.Path.Combine(Application.persistentDataPath, customFileName);

        /// <summary>
        /// True when a custom file is in use; such saves and deletes are never reported to
        /// OnlineService.
        /// </summary>
        private static bool TestFile => !string.IsNullOrEmpty(customFileName);
        private static string BakPath => Path + ".bak";
        private static string TmpPath => Path + ".tmp";

        /// <summary>
        /// Copies the old single-file save, and its backup if present, into slot 0 only when slot 0
        /// has no main file, so an existing slot 0 is never overwritten and the legacy file stays
        /// in place. Any IO error is swallowed, leaving slot 0 empty.
        /// </summary>
        private static void EnsureLegacyMigration()
        {
            try
            {
                string legacyPath = System.IO.Path.Combine(Application.persistentDataPath, "mmo_save.json");
                string slot0Path = GetPathForSlot(0);
                if (File.Exists(legacyPath) && !File.Exists(slot0Path))
                {
                    File.Copy(legacyPath, slot0Path, true);
                    string legacyBak = legacyPath + ".bak";
                    if (File.Exists(legacyBak))
                    {
                        File.Copy(legacyBak, slot0Path + ".bak", true);
                    }
                }
            }
            catch { }
        }

        public static CharacterSlotSummary GetSlotSummary(int slot)
        {
            // The migration runs first so a legacy save appears as slot 0 in the picker.
            EnsureLegacyMigration();
            var summary = new CharacterSlotSummary { slotIndex = slot, exists = false };
            string path = GetPathForSlot(slot);
            
            string testPath = path;
            string bak = path + ".bak";
            // The backup is used only when the main file is absent entirely.
            if (!File.Exists(testPath) && File.Exists(bak)) testPath = bak;
            
            if (!File.Exists(testPath)) return summary;
            
            try
            {
                if (TryRead(testPath, out var d, out _))
                {
                    summary.exists = true;
                    summary.profile = d.profile;
                    // A missing profile name shows a fixed default string; the level is shown as
                    // at least 1.
                    summary.name = d.profile != null && !string.IsNullOrEmpty(d.profile.name) ? d.profile.name : "Kahraman";
                    summary.classId = d.profile != null ? d.profile.classId : 0;
                    summary.level = Mathf.Max(1, d.level);
                    summary.gold = d.gold;
                    summary.zone = !string.IsNullOrEmpty(d.zone) ? d.zone : "Gölgeköy";
                    summary.savedAtTicks = d.savedAtTicks;
                }
            }
            catch { }
            return summary;
        }

        public static CharacterSlotSummary[] GetAllSlots()
        {
            var list = new CharacterSlotSummary[MaxSlots];
            // Reads and parses every slot file in turn, so the cost grows with file size times
            // MaxSlots.
            for (int i = 0; i < MaxSlots; i++) list[i] = GetSlotSummary(i);
            return list;
        }

        /// <summary>
        /// Removes the main, backup and temp files and always marks the slot deleted online, even
        /// if a delete threw. If the slot is the active one, the cache and every global system that
        /// a Load fills (stash, vendor stock, loot ledger, bestiary, opened chests) are reset to
        /// empty so the running game keeps no trace of the deleted character.
        /// </summary>
        public static void DeleteSlot(int slot)
        {
            try
            {
                string path = GetPathForSlot(slot);
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
            catch { }
            OnlineService.MarkDeleted(slot);
            
            if (ActiveSlot == slot)
            {
                cachedJson = null;
                cachedData = null;
                orphanItems.Clear();
                stashOrphans.Clear();
                StashSystem.Load(null);
                VendorInteractable.ResetAllStock();
                ReadOnly = false; RecoveredFromBackup = false; QuarantinedFile = null;
                LootLedger.Reset();
                Bestiary.Load(null, null);
                WorldChest.LoadOpened(null);
            }
        }

        /// <summary>
        /// True even when only the backup remains; the content is not checked.
        /// </summary>
        public static bool SlotExists(int slot)
        {
            string path = GetPathForSlot(slot);
            return File.Exists(path) || File.Exists(path + ".bak");
        }

        /// <summary>
        /// Returns the text of the first candidate that parses as a save with a profile, main
        /// before backup, or null if neither does.
        /// </summary>
        public static string ReadSlotRaw(int slot)
        {
            string path = GetPathForSlot(slot);
            var candidates = new string[] { path, path + ".bak" };
            foreach (var f in candidates)
            {
                if (TryRead(f, out _, out string json)) return json;
            }
            return null;
        }

        public static bool WriteSlotRaw(int slot, string json)
        {
            // Text that does not parse with a profile is rejected before any file is touched.
            if (!TryParse(json, out _)) return false;
            string path = GetPathForSlot(slot);
            try
            {
                if (File.Exists(path))
                {
                    // Avoid rewriting identical files
                    string existing = File.ReadAllText(path);
                    if (existing == json) return true;

                    // The current file is kept as a side copy named like
                    // "mmo_save_slot_1.local-<ticks>.json" before being replaced, so the local
                    // version survives the overwrite.
                    string bakPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path) + ".local-" + System.DateTime.UtcNow.Ticks + ".json");
                    File.Copy(path, bakPath, true);
                }
                // Only the active slot's cache is dropped; the ReadOnly and recovery flags are
                // left as they are.
                WriteAtomic(path, json);
                if (slot == ActiveSlot)
                {
                    cachedJson = null;
                    cachedData = null;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Cloud save write failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True if either the main file or its backup exists for the current target.
        /// </summary>
        public static bool Exists => File.Exists(Path) || File.Exists(BakPath);

        /// <summary>
        /// Set by Peek for a save with a newer version and cleared on a slot change or a delete;
        /// while true, Save does nothing.
        /// </summary>
        public static bool ReadOnly { get; private set; }
        /// <summary>
        /// Set when Peek had to fall back to the backup because the main file was unreadable.
        /// </summary>
        public static bool RecoveredFromBackup { get; private set; }
        /// <summary>
        /// Holds the file name the unreadable save was moved to, for display.
        /// </summary>
        public static string QuarantinedFile { get; private set; }

        public static void Save(PlayerController player)
        {
            // Saves the active scene as the zone and records the position.
            Save(player, null, true);
        }

        public static void Save(PlayerController player, string zoneOverride, bool savePosition)
        {
            // A save is skipped in read-only mode, during character creation, or without a named
            // profile, so a blank profile never overwrites a slot.
            if (player == null || ReadOnly) return;
            if (GameManager.Instance != null && GameManager.Instance.InCreation) return;
            CharacterProfile profile = GameManager.Instance != null ? GameManager.Instance.Profile : null;
            if (profile == null || string.IsNullOrWhiteSpace(profile.name)) return;

            try
            {
                // zoneOverride replaces the active scene name, so a caller can record a
                // destination zone instead of the current one.
                var data = new SaveData
                {
                    version = CurrentVersion,
                    zone = zoneOverride ?? UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                    level = player.Stats.level,
                    xp = player.Stats.xp,
                    gold = player.Inventory != null ? player.Inventory.gold : 0,
                    profile = GameManager.Instance != null ? GameManager.Instance.Profile : new CharacterProfile(),
                    savedAtTicks = System.DateTime.UtcNow.Ticks
                };

                // Null entries are dropped, so the saved list can be shorter than the inventory's
                // slot list.
                if (player.Inventory != null)
                    foreach (var it in player.Inventory.items)
                        if (it != null) data.inventory.Add(it);

                if (player.Equipment != null)
                    foreach (var kv in player.Equipment.Items)
                        if (kv.Value != null) data.equipment.Add(kv.Value);

                // Items set aside at load time are written back so they survive round trips; stash
                // orphans go into the stash list itself, and Load separates them again by whether
                // their definition resolves.
                data.orphanItems.AddRange(orphanItems);
                foreach (var it in StashSystem.Items) if (it != null) data.stash.Add(it);
                data.stash.AddRange(stashOrphans);

                var q = QuestManager.Instance;
                if (q != null)
                {
                    data.activeQuest = q.active != null ? q.active.id : null;
                    data.questKills = q.kills;
                    data.finishedQuests.AddRange(q.finished);
                    // Side quests are stored as new objects carrying only id and kill count.
                    foreach (var s in q.sides) if (s != null) data.sideQuests.Add(new QuestManager.SideQuest { id = s.id, kills = s.kills });
                    data.untrackedQuests.AddRange(q.untracked);
                    // The bestiary is saved inside the quest block, so it is only written when a
                    // QuestManager exists; Load restores it under the same condition.
                    Bestiary.Save(data.bestiaryKills, data.bestiaryZones);
                    data.bounty = q.bounty;
                    data.bountyNextTicks = q.bountyNextTicks;
                }

                var skills = player.GetComponent<SkillTree>();
                if (skills != null)
                {
                    data.skillRanks = skills.Serialize();
                    data.skillPoints = skills.points;
                    data.skillBar = skills.SerializeBar();
                }

                // A position off the navmesh or out of range falls back to the player spawn plus
                // 0.2 up, or (0, 0.5, 0) with no spawn. hasPosition is false when savePosition is
                // false or the player is dead, so Load will not teleport onto a death spot.
                if (TryValidatePosition(player.transform.position, out Vector3 savedPos))
                {
                    data.px = savedPos.x; data.py = savedPos.y; data.pz = savedPos.z;
                    data.hasPosition = savePosition && !player.IsDead;
                }
                else
                {
                    Vector3 fb = Vector3.up * 0.5f;
                    if (GameManager.Instance != null && GameManager.Instance.playerSpawn != null)
                        fb = GameManager.Instance.playerSpawn.position + Vector3.up * 0.2f;
                    data.px = fb.x; data.py = fb.y; data.pz = fb.z;
                    data.hasPosition = savePosition && !player.IsDead;
                }

                // The zone's layout hash lets Load ignore the saved position and checkpoint if the
                // zone changed; 0 when no ZoneInfo exists.
                data.layoutHash = ZoneInfo.Instance != null ? ZoneInfo.Instance.layoutHash : 0;
                var health = player.Health;
                // No health component, death or a zero maximum store 0.5; otherwise the ratio is
                // clamped to 0.05..1, so 3/100 is stored as 0.05 and a reload never starts at zero
                // health. Mana defaults to a full ratio.
                data.hpRatio = (health == null || player.IsDead || health.maxHealth <= 0f) ? 0.5f : Mathf.Clamp(health.current / health.maxHealth, 0.05f, 1f);
                data.manaRatio = (player.Skills != null && player.Stats.MaxMana > 0f) ? Mathf.Clamp01(player.Skills.mana / player.Stats.MaxMana) : 1f;
                data.openedChests = WorldChest.SaveOpened();
                data.bossKills = LootLedger.SaveBossKills();
                data.flags = new List<string>(LootLedger.Flags);
                data.legendaryPity = LootLedger.legendaryPity;
                data.earlyDrops = LootLedger.earlyDrops;

                var gmSave = GameManager.Instance;
                // Checkpoint fields are written only when one exists; otherwise hasCheckpoint
                // stays false and cp* stay zero.
                if (gmSave != null && gmSave.HasCheckpoint)
                {
                    data.hasCheckpoint = true;
                    data.checkpointScene = gmSave.CheckpointScene;
                    var cp = gmSave.CheckpointPosition;
                    data.cpx = cp.x; data.cpy = cp.y; data.cpz = cp.z;
                }
                data.claimedMail.AddRange(ClaimedMail);

                // The cache is updated only after the write succeeds; parsed data is dropped so
                // the next Peek reparses the new text. On any exception the warning is logged and
                // the cache and dirty flag keep their old state.
                string json = JsonUtility.ToJson(data, false);
                WriteAtomic(json);
                cachedJson = json;
                cachedData = null;
                LastSaveTime = Time.unscaledTime;
                if (!TestFile)
                    OnlineService.MarkDirty(ActiveSlot);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Save failed: " + e.Message);
            }
        }

        private static void WriteAtomic(string json)
        {
            WriteAtomic(Path, json);
        }

        /// <summary>
        /// Writes the text to ".tmp" and flushes it to disk, then File.Replace swaps it in, keeping
        /// the previous file as ".bak". If Replace throws, the copy, delete and move sequence does
        /// the same in steps. On any failure the temp file is removed and the exception is rethrown
        /// to the caller. The encoder writes UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteAtomic(string path, string json)
        {
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
                {
                    sw.Write(json);
                    sw.Flush();
                    fs.Flush(true);
                }
                // With no existing file there is nothing to back up, so the temp file is simply
                // moved into place.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(tmp, path, bak);
                    }
                    catch (Exception)
                    {
                        File.Copy(path, bak, true);
                        File.Delete(path);
                        File.Move(tmp, path);
                    }
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Empty text and JsonUtility exceptions both give false. A result without a profile is
        /// also rejected, and a blank profile name is filled with the fixed default string.
        /// </summary>
        private static bool TryParse(string json, out SaveData d)
        {
            d = null;
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                d = JsonUtility.FromJson<SaveData>(json);
            }
            catch (Exception)
            {
                d = null;
            }
            if (d == null || d.profile == null) return false;
            if (string.IsNullOrEmpty(d.profile.name)) d.profile.name = "Kahraman";
            return true;
        }

        /// <summary>
        /// A missing file returns false without a log, a read error is logged, and text that does
        /// not parse returns false silently with the raw text still in json.
        /// </summary>
        private static bool TryRead(string file, out SaveData d, out string json)
        {
            d = null; json = null;
            try
            {
                if (!File.Exists(file)) return false;
                json = File.ReadAllText(file);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Save read failed: " + e.Message);
                return false;
            }
            return TryParse(json, out d);
        }

        /// <summary>
        /// Moves an unreadable file to "&lt;name&gt;.corrupt-&lt;ticks&gt;.json" beside it, so it
        /// is kept for inspection but never read again. The name is built from FileName, the
        /// current target, rather than from the file argument. Failures are only logged.
        /// </summary>
        private static void Quarantine(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                string dir = System.IO.Path.GetDirectoryName(file);
                string name = System.IO.Path.GetFileNameWithoutExtension(FileName)
                              + ".corrupt-" + DateTime.UtcNow.Ticks + ".json";
                string dest = System.IO.Path.Combine(dir, name);
                File.Move(file, dest);
                QuarantinedFile = name;
                Debug.LogWarning("Unreadable save moved to " + dest);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Quarantine failed: " + e.Message);
            }
        }

        /// <summary>
        /// Lookup order: parsed cache, cached text, main file, backup, then nothing. Migrate
        /// changes the parsed object in place, while cachedJson keeps the old text, so each reparse
        /// migrates again.
        /// </summary>
        public static SaveData Peek()
        {
            if (cachedData != null) return cachedData;
            if (cachedJson != null && TryParse(cachedJson, out var c))
            {
                cachedData = c;
                Migrate(cachedData);
                return cachedData;
            }
            if (TryRead(Path, out var d, out var json))
            {
                cachedJson = json;
                cachedData = d;
            }
            else if (TryRead(BakPath, out d, out json))
            {
                RecoveredFromBackup = true;
                Quarantine(Path);
                try { File.Copy(BakPath, Path, true); } catch { }
                cachedJson = json;
                cachedData = d;
            }
            else
            {
                // Neither file parses; a present but unreadable main file is moved aside so the
                // slot reads as empty from now on.
                if (File.Exists(Path)) Quarantine(Path);
                return null;
            }
            // A newer save is still returned for reading, but ReadOnly blocks Save from
            // overwriting it.
            if (cachedData.version > CurrentVersion)
            {
                ReadOnly = true;
                Debug.LogWarning($"Save version {cachedData.version} is newer than {CurrentVersion}: loaded read-only.");
            }
            Migrate(cachedData);
            return cachedData;
        }

        /// <summary>
        /// Each of these returns null when no usable save exists for the current target.
        /// </summary>
        public static CharacterProfile LoadProfile()
        {
            var d = Peek();
            return d == null ? null : d.profile;
        }

        public static string LoadZone()
        {
            var d = Peek();
            return d == null ? null : d.zone;
        }

        /// <summary>
        /// For saves older than version 3: item affixes are converted for items whose definition
        /// resolves, the level is clamped to 1..40 (a v2 level 55 becomes 40), health and mana are
        /// set to full, earlyDrops is set to 5, and missing lists are created. The version is then
        /// stamped current.
        /// </summary>
        private static void Migrate(SaveData d)
        {
            if (d == null) return;
            if (d.version >= CurrentVersion) return;
            if (d.version < 3)
            {
                if (d.inventory != null) foreach (var it in d.inventory)
                        if (it != null && it.Def != null) ItemGenerator.MigrateAffixesFromV2(it);
                if (d.equipment != null) foreach (var it in d.equipment)
                        if (it != null && it.Def != null) ItemGenerator.MigrateAffixesFromV2(it);
                d.level = Mathf.Clamp(d.level, 1, 40); 
                d.hpRatio = 1f;
                d.manaRatio = 1f;
                d.earlyDrops = 5;
                if (d.orphanItems == null) d.orphanItems = new List<ItemInstance>();
                if (d.stash == null) d.stash = new List<ItemInstance>();
                if (d.openedChests == null) d.openedChests = new List<string>();
                if (d.bossKills == null) d.bossKills = new List<string>();
                if (d.flags == null) d.flags = new List<string>();
            }
            d.version = CurrentVersion;
        }

        /// <summary>
        /// Maps retired skill ids to the skills that replace them on the bar.
        /// </summary>
        private static readonly Dictionary<string, string> RetiredSkillReplacements = new Dictionary<string, string>
        {
            { "blink", "arcane_orb" },
            { "roll", "explosive_arrow" }
        };

        /// <summary>
        /// Works on a copy, so the saved list is not changed. A retired id becomes its replacement
        /// unless that id is already on the bar, in which case the slot is emptied:
        /// ["blink","arcane_orb"] gives ["","arcane_orb"] and ["blink","blink"] gives
        /// ["arcane_orb",""]. Runs on every load, whatever the version.
        /// </summary>
        private static List<string> MigrateSkillBar(List<string> saved)
        {
            var bar = saved != null ? new List<string>(saved) : new List<string>();
            int changed = 0;
            for (int i = 0; i < bar.Count; i++)
            {
                if (!string.IsNullOrEmpty(bar[i]) && RetiredSkillReplacements.TryGetValue(bar[i], out var repl))
                {
                    bar[i] = bar.Contains(repl) ? "" : repl;
                    changed++;
                }
            }
            if (changed > 0)
                Debug.Log($"Save: {changed} retired skill slot(s) on the skill bar remapped (blink → arcane_orb, roll → explosive_arrow).");
            return bar;
        }

        /// <summary>
        /// Items whose definition no longer resolves, plus inventory overflow, are kept here so
        /// Save writes them back instead of losing them; stashOrphans does the same for the stash.
        /// </summary>
        private static readonly List<ItemInstance> orphanItems = new List<ItemInstance>();
        private static readonly List<ItemInstance> stashOrphans = new List<ItemInstance>();

        /// <summary>
        /// Restored on each Load and written on each Save; cleared by Delete and
        /// ResetCharacterState.
        /// </summary>
        public static readonly List<string> ClaimedMail = new List<string>();
        /// <summary>
        /// Unscaled time of the last successful Save; -999 means nothing has been saved this
        /// session.
        /// </summary>
        public static float LastSaveTime { get; private set; } = -999f;
        /// <summary>
        /// Tracks the uids seen during one Load, so the same uid appearing twice gets a fresh one;
        /// it is cleared at the start of each Load.
        /// </summary>
        private static readonly HashSet<string> seenUids = new HashSet<string>();

        /// <summary>
        /// Always true for a non-null item. A missing or repeated uid is replaced: with two items
        /// sharing a uid, the first keeps it. Null affixes and gems unknown to GemSystem are
        /// dropped, and the counters are clamped. Gems beyond the socket count are trimmed from the
        /// end, so 3 gems with 1 socket keep only the first.
        /// </summary>
        private static bool Sanitize(ItemInstance it)
        {
            if (it == null) return false;
            if (string.IsNullOrEmpty(it.uid) || seenUids.Contains(it.uid)) it.uid = ItemInstance.NewUid();
            seenUids.Add(it.uid);
            if (it.affixes == null) it.affixes = new List<StatModifier>();
            it.affixes.RemoveAll(m => m == null);
            if (it.socketedGems == null) it.socketedGems = new List<string>();
            it.socketedGems.RemoveAll(g => GemSystem.Get(g) == null);
            it.quantity = Mathf.Max(1, it.quantity);
            it.upgrades = Mathf.Clamp(it.upgrades, 0, 9);
            it.upgradeFails = Mathf.Clamp(it.upgradeFails, 0, 99);
            it.itemLevel = Mathf.Clamp(it.itemLevel, 1, 51);
            it.sockets = Mathf.Clamp(it.sockets, 0, 2);
            while (it.socketedGems.Count > it.sockets) it.socketedGems.RemoveAt(it.socketedGems.Count - 1);
            return true;
        }

        public static bool Load(PlayerController player)
        {
            // Loads everything and applies the saved position.
            return Load(player, true);
        }

        public static bool Load(PlayerController player, bool applyPosition)
        {
            if (player == null) return false;
            // cachedData is cleared right after the read, so the objects handed to live systems
            // are not returned by later Peeks.
            var d = Peek();
            if (d == null) return false;
            cachedData = null;
            try
            {
                // Orphans are processed first, so they keep their uids over later duplicates in
                // the inventory or equipment.
                orphanItems.Clear();
                seenUids.Clear();
                var inv = new List<ItemInstance>();
                var eqp = new List<ItemInstance>();
                // Orphans whose definition now resolves go back to the inventory; those still
                // unknown stay aside.
                if (d.orphanItems != null) foreach (var it in d.orphanItems)
                        if (Sanitize(it)) { if (it.Def != null) inv.Add(it); else orphanItems.Add(it); }
                if (d.inventory != null) foreach (var it in d.inventory)
                        if (Sanitize(it)) { if (it.Def == null) orphanItems.Add(it); else inv.Add(it); }
                if (d.equipment != null) foreach (var it in d.equipment)
                        if (Sanitize(it))
                        {
                            // Unknown equipment goes to the orphans, and known but non-equippable
                            // items go to the inventory.
                            if (it.Def == null || !it.Def.IsEquippable) { if (it.Def == null) orphanItems.Add(it); else inv.Add(it); }
                            else eqp.Add(it);
                        }
                if (orphanItems.Count > 0)
                    Debug.LogWarning($"Save: {orphanItems.Count} item(s) with unknown ids kept aside (not deleted).");

                var stash = new List<ItemInstance>();
                stashOrphans.Clear();
                if (d.stash != null) foreach (var it in d.stash)
                        if (Sanitize(it)) { if (it.Def == null) stashOrphans.Add(it); else stash.Add(it); }
                if (stashOrphans.Count > 0)
                    Debug.LogWarning($"Save: {stashOrphans.Count} stash item(s) with unknown ids kept aside (not deleted).");

                player.Stats.SetLevelAndXp(d.level, d.xp);

                if (player.Inventory != null)
                {
                    // Items beyond capacity are kept in orphanItems so the next Save keeps them:
                    // capacity 30 with 32 items leaves 2 aside, and they return to the inventory
                    // first on a later Load. Gold is never negative.
                    player.Inventory.items.Clear();
                    var overflow = new List<ItemInstance>();
                    foreach (var it in inv)
                    {
                        if (player.Inventory.items.Count < player.Inventory.capacity) player.Inventory.items.Add(it);
                        else overflow.Add(it);
                    }
                    orphanItems.AddRange(overflow);
                    player.Inventory.gold = Mathf.Max(0, d.gold);
                    player.Inventory.NotifyChanged();
                }
                if (player.Equipment != null)
                {
                    // Only the first item per equipment slot is equipped; later ones for the same
                    // slot are appended to the inventory list after the capacity pass above.
                    var used = new HashSet<EquipSlot>();
                    foreach (var it in eqp)
                    {
                        if (!used.Add(it.Def.slot))
                        {
                            if (player.Inventory != null) player.Inventory.items.Add(it);
                        }
                        else player.Equipment.ForceEquip(it);
                    }
                }

                var q = QuestManager.Instance;
                // Quests need the database to resolve the active quest id. An active quest that is
                // already finished is dropped, and kills are clamped to its requirement, so 12
                // saved kills with 10 required load as 10.
                if (q != null && GameDatabase.Instance != null)
                {
                    q.finished = d.finishedQuests != null ? new List<string>(d.finishedQuests) : new List<string>();
                    q.active = string.IsNullOrEmpty(d.activeQuest) ? null : GameDatabase.Instance.GetQuest(d.activeQuest);
                    if (q.active != null && q.IsFinished(q.active)) q.active = null;
                    q.kills = q.active != null ? Mathf.Clamp(d.questKills, 0, q.active.requiredKills) : 0;
                    q.sides = d.sideQuests != null ? new List<QuestManager.SideQuest>(d.sideQuests) : new List<QuestManager.SideQuest>();
                    q.PruneSides();
                    q.untracked = d.untrackedQuests != null ? new List<string>(d.untrackedQuests) : new List<string>();
                    Bestiary.Load(d.bestiaryKills, d.bestiaryZones);
                    q.bounty = d.bounty != null ? d.bounty : new QuestManager.Bounty();
                    q.bountyNextTicks = d.bountyNextTicks;
                    q.RepairStoryChain();
                    q.NotifyChanged();
                }

                var skillsSave = player.GetComponent<SkillTree>();
                if (skillsSave != null)
                {
                    skillsSave.Deserialize(d.skillRanks ?? new List<string>(), d.skillPoints);
                    // The skill bar passes through the retired-skill remap before being applied.
                    skillsSave.DeserializeBar(MigrateSkillBar(d.skillBar));
                }

                ClaimedMail.Clear();
                if (d.claimedMail != null) ClaimedMail.AddRange(d.claimedMail);

                // Only stash items with known definitions go to the stash; unknown ones stay in
                // stashOrphans.
                StashSystem.Load(stash);
                Debug.Log($"Save: stash loaded, {stash.Count}/{StashSystem.Capacity} item(s)" + (stashOrphans.Count > 0 ? $" (+{stashOrphans.Count} unknown kept aside)" : ""));

                // Ledger counters are clamped to at least zero.
                LootLedger.legendaryPity = Mathf.Max(0, d.legendaryPity);
                LootLedger.earlyDrops = Mathf.Max(0, d.earlyDrops);
                LootLedger.LoadFlags(d.flags);
                LootLedger.LoadBossKills(d.bossKills);
                WorldChest.LoadOpened(d.openedChests);

                // A changed layout ignores both the checkpoint and the position. A position that
                // fails revalidation leaves the player where they are.
                bool layoutOk = LayoutMatches(d);
                if (!layoutOk && (d.hasPosition || d.hasCheckpoint))
                    Debug.Log("Save: zone layout changed since the last save, saved position ignored.");
                if (layoutOk && GameManager.Instance != null && d.hasCheckpoint)
                    GameManager.Instance.RestoreCheckpoint(d.checkpointScene, new Vector3(d.cpx, d.cpy, d.cpz));
                if (applyPosition && layoutOk && d.hasPosition &&
                    TryValidatePosition(new Vector3(d.px, d.py, d.pz), out var pos))
                    player.Teleport(pos);

                // Health is synced to the loaded stats first, so the ratio applies to the new
                // maximum. A ratio of zero or less loads as 0.5, and any other value is clamped to
                // 0.05..1.
                player.Health.SyncFromStats();
                float hpLoaded = d.hpRatio <= 0f ? 0.5f : Mathf.Clamp(d.hpRatio, 0.05f, 1f);
                player.Health.Revive(hpLoaded);
                if (player.Skills != null)
                    player.Skills.mana = player.Stats.MaxMana * Mathf.Clamp01(d.manaRatio);
                return true;
            }
            catch (Exception e)
            {
                // Changes applied before the exception stay in place; the caller only receives
                // false.
                Debug.LogWarning("Load failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Without a ZoneInfo, or with no data, the layout counts as matching.
        /// </summary>
        private static bool LayoutMatches(SaveData d)
        {
            var zi = ZoneInfo.Instance;
            if (zi == null || d == null) return true;
            return d.layoutHash == zi.layoutHash;
        }

        /// <summary>
        /// Rejects NaN or infinite values and y outside -3..1000. It samples the navmesh within 3
        /// units, then from 2 units higher within 4, and lifts the hit 0.1. A point more than 0.5
        /// below the terrain snaps to terrain + 0.1: a hit at y -1.9 over flat ground at 0 becomes
        /// 0.1. On failure result keeps the input.
        /// </summary>
        public static bool TryValidatePosition(Vector3 p, out Vector3 result)
        {
            result = p;
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) return false;
            if (p.y < -3f || p.y > 1000f) return false;
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                && !NavMesh.SamplePosition(p + Vector3.up * 2f, out hit, 4f, NavMesh.AllAreas)) return false;
            result = hit.position + Vector3.up * 0.1f;
            var terrain = Terrain.activeTerrain;
            if (terrain != null)
            {
                float ground = terrain.SampleHeight(result) + terrain.transform.position.y;
                if (result.y < ground - 0.5f) result.y = ground + 0.1f;
            }
            return true;
        }

        /// <summary>
        /// JsonUtility matches fields by name, so renaming a field stops existing saves from
        /// reading it. px/py/pz count only when hasPosition is set, cp* only with hasCheckpoint,
        /// and savedAtTicks holds UTC ticks.
        /// </summary>
        [Serializable]
        public class SaveData
        {
            public int version;
            public CharacterProfile profile = new CharacterProfile();
            public int level = 1;
            public int xp;
            public int gold;
            public List<ItemInstance> inventory = new List<ItemInstance>();
            public List<ItemInstance> equipment = new List<ItemInstance>();
            public string activeQuest;
            public int questKills;
            public List<string> finishedQuests = new List<string>();
            public List<QuestManager.SideQuest> sideQuests = new List<QuestManager.SideQuest>();
            public List<string> untrackedQuests = new List<string>();
            public List<string> bestiaryKills = new List<string>();
            public List<string> bestiaryZones = new List<string>();
            public List<string> skillRanks = new List<string>();
            public int skillPoints;
            public List<string> skillBar = new List<string>();
            public QuestManager.Bounty bounty = new QuestManager.Bounty();
            public long bountyNextTicks;
            public string zone;
            public float px, py, pz;
            public bool hasPosition;
            public float hpRatio = 1f;
            public float manaRatio = 1f;
            public List<ItemInstance> orphanItems = new List<ItemInstance>();
            public List<ItemInstance> stash = new List<ItemInstance>();
            public List<string> openedChests = new List<string>();
            public List<string> bossKills = new List<string>();
            public List<string> flags = new List<string>();
            public int legendaryPity;
            public int earlyDrops;
            public string checkpointScene;
            public float cpx, cpy, cpz;
            public bool hasCheckpoint;
            public List<string> claimedMail = new List<string>();
            public long savedAtTicks;
            public int layoutHash;
        }

        /// <summary>
        /// Deletes the current target's files and resets the same global systems as DeleteSlot, and
        /// also clears ClaimedMail. The online delete mark is sent only for slot files, not custom
        /// test files.
        /// </summary>
        public static void Delete()
        {
            try { if (File.Exists(Path)) File.Delete(Path); } catch { }
            try { if (File.Exists(BakPath)) File.Delete(BakPath); } catch { }
            try { if (File.Exists(TmpPath)) File.Delete(TmpPath); } catch { }
            if (!TestFile)
                OnlineService.MarkDeleted(ActiveSlot);
            cachedJson = null;
            cachedData = null;
            ClaimedMail.Clear();
            orphanItems.Clear();
            stashOrphans.Clear();
            StashSystem.Load(null);
            VendorInteractable.ResetAllStock();
            ReadOnly = false; RecoveredFromBackup = false; QuarantinedFile = null;
            LootLedger.Reset();
            Bestiary.Load(null, null);
            WorldChest.LoadOpened(null);
        }
    }
}
