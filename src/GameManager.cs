/*
 * Boots the game world and owns the player's lifetime. Start ensures a HUD and runs the Boot
 * coroutine, which either spawns the saved character (hopping first to the saved zone if needed)
 * or opens character creation. Both paths end in FinishBoot, whose argument sets the loaded flag
 * that gates every save. While playing, kill rewards, level-ups and respawns feed XP, loot,
 * checkpoints and the death penalty, and they ask for saves through a dirty flag. Update drains
 * that flag on a timer and scans for checkpoints once a second; pause, focus loss and quit save at
 * once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// Boots the game: loads DB/save, spawns player, wires systems, handles respawn/quit.
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Last GameManager to run Awake; cleared in OnDestroy only when it still points at this
        /// object.
        /// </summary>
        public static GameManager Instance { get; private set; }

        /// <summary>
        /// When assigned, Awake copies it and its VFX library and fonts into static holders that
        /// other systems read.
        /// </summary>
        public GameDatabase database;
        public Transform playerSpawn;
        public GameObject playerPrefabMale;
        public GameObject playerPrefabFemale;
        /// <summary>
        /// When false, Boot skips reading the save and always opens character creation.
        /// </summary>
        public bool loadSaveOnStart = true;
        /// <summary>
        /// Scene used as the village for respawns, zone-entry logic and the fallback when reloading
        /// or resetting.
        /// </summary>
        public string homeScene = "Demo";

        /// <summary>
        /// Appearance and class of the current character; replaced by SpawnPlayer and by creation
        /// callbacks with clones, so the creation panel's copy is never shared.
        /// </summary>
        public CharacterProfile Profile { get; private set; } = new CharacterProfile();
        public PlayerController player;

        /// <summary>
        /// Minimum seconds since the last save before Update writes a pending dirty save.
        /// </summary>
        const float SaveInterval = 20f;
        /// <summary>
        /// Set by RequestSave and by throttled RequestSaveNow calls; cleared only by SaveNow.
        /// </summary>
        bool saveDirty;
        /// <summary>
        /// True only after FinishBoot(true); while false, RequestSave, RequestSaveNow, Update and
        /// the leave handlers never write the save.
        /// </summary>
        bool loaded;
        /// <summary>
        /// XP earned while the player is dead, held back until FlushPendingXp adds it once the
        /// player is alive.
        /// </summary>
        int pendingXp;
        float nextCheckpointScan;
        /// <summary>
        /// Starts far in the past so the first RequestSaveNow is not caught by the one-second
        /// throttle.
        /// </summary>
        float lastSaveTime = -999f;

        public const int StarterHealthPotions = 8;
        public const int StarterManaPotions = 3;
        public const int StarterManaPotionsMage = 5;
        public const int StarterGold = 50;
        public const int DeathPenaltyFromLevel = 5;

        /// <summary>
        /// Checkpoint is tied to a scene name; respawns use the position only when that scene is
        /// the active one.
        /// </summary>
        public bool HasCheckpoint { get; private set; }
        public string CheckpointScene { get; private set; }
        public Vector3 CheckpointPosition { get; private set; }

        /// <summary>
        /// Runs before Start on every object, so the static database, VFX and font holders are
        /// filled before any Boot step reads them.
        /// </summary>
        void Awake()
        {
            Instance = this;
            if (database != null)
            {
                GameDatabase.Instance = database;
                VfxFactory.Library = database.vfx;
                UIFactory.Font = database.uiFont;
                UIFactory.TitleFont = database.titleFont;
            }
            // Unity applies targetFrameRate only when vSyncCount is 0, hence both settings.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;

            // Added here rather than in Boot so QuestManager.Instance exists before StartCreation
            // calls ResetForNewCharacter.
            if (GetComponent<QuestManager>() == null) gameObject.AddComponent<QuestManager>();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The HUD is created before Boot starts so Boot's load and recovery notices have somewhere
        /// to appear.
        /// </summary>
        void Start()
        {
            // Make sure a HUD exists before booting
            if (HUD.Instance == null)
            {
                var hudGo = new GameObject("HUD");
                hudGo.AddComponent<HUD>();
            }
            StartCoroutine(Boot());
        }

        /// True once a character is alive in the world (not the menu, not creation).
        public bool Playing => loaded && player != null && !InCreation;
        /// <summary>
        /// True from StartCreation until creation is confirmed; blocks slot switching from saving
        /// the preview character.
        /// </summary>
        public bool InCreation { get; private set; }

        /// <summary>
        /// The first yield waits one frame so every scene object has run Awake. After that the
        /// online service boots if needed, world helpers are created, and the save decides the
        /// path. If the save belongs to another loadable scene and no zone transfer is pending,
        /// that scene is loaded and this coroutine stops; the GameManager in the new scene runs
        /// Boot again and lands in the same-scene branch.
        /// </summary>
        IEnumerator Boot()
        {
            yield return null; // let scene object Awaken
            if (!OnlineService.BootDone) yield return OnlineService.Boot();
            ZoneManager.Ensure();
            SoundManager.Ensure();
            GraphicsOptions.Apply();
            TownWaypoint.EnsureVillageWaypoint();
            TownAlchemist.EnsureVillageAlchemist();
            TownFountain.EnsureVillageFountain();
            if (GetComponent<WorldEventManager>() == null) gameObject.AddComponent<WorldEventManager>();
            if (GetComponent<ZoneAtmosphere>() == null) gameObject.AddComponent<ZoneAtmosphere>();
            var profile = loadSaveOnStart ? SaveSystem.LoadProfile() : null;
            string sceneNow = SceneManager.GetActiveScene().name;
            // A profile without a name is treated like no save, so creation opens.
            if (profile != null && !string.IsNullOrEmpty(profile.name))
            {
                // Saved in another zone? hop there first, the (new) GameManager finishes loading
                string zoneToLoad = SaveSystem.LoadZone();
                if (ZoneManager.PendingSpawnId == null && !string.IsNullOrEmpty(zoneToLoad) && zoneToLoad != sceneNow && Application.CanStreamedLevelBeLoaded(zoneToLoad))
                {
                    SceneManager.LoadScene(zoneToLoad);
                    yield break;
                }
                // Consumes the pending spawn id so a later boot does not reuse it.
                string pendingSpawn = ZoneManager.ConsumePendingSpawn();
                SpawnPlayer(profile, pendingSpawn);
                // A fallback checkpoint at the spawn position is set before loading;
                // SaveSystem.Load can replace it through RestoreCheckpoint.
                SetCheckpoint(player.transform.position, false);
                // The second argument is true only when no zone transfer is pending and the player
                // is already in the saved zone. A failed load still finishes booting but with
                // saving off, so the damaged save on disk is not overwritten this session.
                if (!SaveSystem.Load(player, pendingSpawn == null && zoneToLoad == sceneNow))
                {
                    if (HUD.Instance != null) HUD.Instance.Notify("Kayıt yüklenemedi. Güvenlik için bu oturumda kayıt yapılmayacak.", new Color(1f, 0.45f, 0.35f));
                    FinishBoot(false);
                    yield break;
                }
                FinishBoot(true);
                if (HUD.Instance != null)
                {
                    if (SaveSystem.RecoveredFromBackup) HUD.Instance.Notify("Kayıt yedekten kurtarıldı.", new Color(1f, 0.85f, 0.45f));
                    if (SaveSystem.ReadOnly) HUD.Instance.Notify("Bu kayıt daha yeni bir sürümden: salt okunur açıldı.", new Color(1f, 0.6f, 0.4f));
                }
            }
            else
            {
                // The pending spawn is consumed here too, so a stale id cannot redirect the next
                // spawn.
                ZoneManager.ConsumePendingSpawn();
                StartCreation();
                if (HUD.Instance != null && !string.IsNullOrEmpty(SaveSystem.QuarantinedFile))
                    HUD.Instance.Notify("Kayıt dosyası okunamadı; yedeklendi (" + SaveSystem.QuarantinedFile + ").", new Color(1f, 0.6f, 0.4f));
            }
        }

        /// <summary>
        /// Destroys any existing player first, so only one exists. The default position is
        /// playerSpawn (or the origin) plus 0.1 units up; a SpawnPoint found by spawnId overrides
        /// both position and rotation. The female prefab is used only when the profile is female
        /// and that prefab is assigned.
        /// </summary>
        public PlayerController SpawnPlayer(CharacterProfile profile, string spawnId = null)
        {
            if (player != null) Destroy(player.gameObject);
            Profile = profile;

            var prefab = profile.IsFemale && playerPrefabFemale != null ? playerPrefabFemale : playerPrefabMale;
            Vector3 pos = playerSpawn != null ? playerSpawn.position + Vector3.up * 0.1f : Vector3.up * 0.1f;
            Quaternion rot = playerSpawn != null ? playerSpawn.rotation : Quaternion.Euler(0, 45f, 0);
            var spawnPoint = SpawnPoint.Find(spawnId);
            if (spawnPoint != null) { pos = spawnPoint.transform.position + Vector3.up * 0.1f; rot = spawnPoint.transform.rotation; }

            var go = Object.Instantiate(prefab, pos, rot);
            go.name = "Player";
            player = go.GetComponent<PlayerController>();
            PlayerController.Instance = player;
            // Stats, skills and components are set up before visuals are refreshed, so equipment
            // visuals are built on the configured player.
            ApplyClass(player, profile);

            var visuals = go.GetComponentInChildren<CharacterVisuals>();
            player.Equipment.RefreshVisuals();
            if (visuals) visuals.ApplyProfile(profile);

            if (IsoCamera.Instance != null)
            {
                IsoCamera.Instance.target = go.transform;
                IsoCamera.Instance.SnapToTarget();
            }
            if (HUD.Instance != null) HUD.Instance.Rebind();
            // The handler is removed before being added, so it is never attached twice to the same
            // stats object.
            player.Stats.OnLevelUp -= OnPlayerLevelUp;
            player.Stats.OnLevelUp += OnPlayerLevelUp;
            return player;
        }

        /// <summary>
        /// Class lookup yields null when there is no database or the class id is unknown, and stats
        /// then get a null class. Health is synced to the new stats before Revive, so the revive
        /// uses the class maximum. Mana is filled to MaxMana. The stance flag is true for any class
        /// other than "warrior", and false when the class is null.
        /// </summary>
        void ApplyClass(PlayerController p, CharacterProfile profile)
        {
            var cls = database != null ? database.GetClass(profile.classId) : null;
            p.Stats.ApplyClass(cls);
            var tree = p.GetComponent<SkillTree>();
            if (tree == null) tree = p.gameObject.AddComponent<SkillTree>();
            if (p.GetComponent<ItemEffects>() == null) p.gameObject.AddComponent<ItemEffects>();
            if (p.GetComponent<KillStreakSystem>() == null) p.gameObject.AddComponent<KillStreakSystem>();
            tree.SetClass(cls);
            // Regen comfort depends on level, so it is applied after class stats are set.
            ApplyLevelComfort(p);
            p.Health.SyncFromStats();
            p.Health.Revive();
            if (p.Skills != null) p.Skills.mana = p.Stats.MaxMana;
            p.SetStance(cls != null && cls.id != "warrior");
        }

        /// --- Character selection ---------------------------------------

        public void OpenCharacterSelect()
        {
            var panel = CharacterSelectPanel.Instance;
            if (panel == null)
            {
                var go = new GameObject("CharacterSelectPanel");
                panel = go.AddComponent<CharacterSelectPanel>();
            }
            if (panel != null)
                panel.Open();
        }

        /// <summary>
        /// The current character is saved before switching only when it is a real, named,
        /// non-preview character and the save is writable. Per-character session state (vendor
        /// stock, pending XP, paid-penalty flag) is cleared so it does not carry into the new slot.
        /// The new slot then follows the same paths as Boot: zone hop, spawn and load, or creation.
        /// Unlike Boot, it does not check for a pending zone spawn and calls Load with one
        /// argument.
        /// </summary>
        public void SwitchCharacterSlot(int slotIndex)
        {
            if (player != null && !SaveSystem.ReadOnly && !InCreation
                && Profile != null && !string.IsNullOrWhiteSpace(Profile.name))
                SaveSystem.Save(player);

            // Must be set before LoadProfile and LoadZone, which read the active slot.
            SaveSystem.ActiveSlot = slotIndex;
            VendorInteractable.ResetAllStock();
            pendingXp = 0;
            deathPenaltyPaid = false;

            var profile = SaveSystem.LoadProfile();
            if (profile != null && !string.IsNullOrEmpty(profile.name))
            {
                string zoneToLoad = SaveSystem.LoadZone();
                string sceneNow = SceneManager.GetActiveScene().name;
                if (!string.IsNullOrEmpty(zoneToLoad) && zoneToLoad != sceneNow && Application.CanStreamedLevelBeLoaded(zoneToLoad))
                {
                    SceneManager.LoadScene(zoneToLoad);
                    return;
                }

                SpawnPlayer(profile);
                SetCheckpoint(player.transform.position, false);
                if (InCreation)
                {
                    InCreation = false;
                    CreationStage.End();
                    if (CharacterCreationPanel.Instance != null) Destroy(CharacterCreationPanel.Instance.gameObject);
                }
                // A failed load leaves saving off for the session, as in Boot.
                if (!SaveSystem.Load(player))
                {
                    if (HUD.Instance != null) HUD.Instance.Notify("Kayıt yüklenemedi. Güvenlik için bu oturumda kayıt yapılmayacak.", new Color(1f, 0.45f, 0.35f));
                    FinishBoot(false);
                    return;
                }
                FinishBoot(true);
                if (HUD.Instance != null)
                    HUD.Instance.Notify(string.Format(Localization.Tr("{0} aktif edildi.", "{0} loaded."), profile.name), UITheme.GoldBright);
            }
            else
            {
                StartCreation();
            }
        }

        /// <summary>
        /// Saves the outgoing character under the same conditions as SwitchCharacterSlot, then sets
        /// the slot before StartCreation resets state.
        /// </summary>
        public void StartCreationForSlot(int slotIndex)
        {
            if (player != null && !SaveSystem.ReadOnly && !InCreation
                && Profile != null && !string.IsNullOrWhiteSpace(Profile.name))
                SaveSystem.Save(player);

            SaveSystem.ActiveSlot = slotIndex;
            StartCreation();
        }

        /// --- Character creation -------------------------------------

        void StartCreation()
        {
            InCreation = true;
            SaveSystem.ResetCharacterState();
            if (QuestManager.Instance != null) QuestManager.Instance.ResetForNewCharacter();
            WorldChest.LoadOpened(null);
            pendingXp = 0;
            deathPenaltyPaid = false;
            LootLedger.Reset();
            Bestiary.Load(null, null);
            StashSystem.Load(null);
            VendorInteractable.ResetAllStock();
            if (HUD.Instance != null) HUD.Instance.SetVisible(false);
            var p = CharacterProfile.Random();
            // Captured before SpawnPlayer; the preview stands exactly on playerSpawn without the
            // 0.1 lift that SpawnPlayer adds.
            Vector3 spawnPos = playerSpawn != null ? playerSpawn.position : Vector3.zero;
            SpawnPlayer(p);
            player.inputEnabled = false;
            var cc = player.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            player.transform.position = spawnPos;
            if (IsoCamera.Instance != null) IsoCamera.Instance.SetPreview(true, true, spawnPos);
            var panel = CharacterCreationPanel.Instance;
            if (panel == null) { var go = new GameObject("CharacterCreation"); panel = go.AddComponent<CharacterCreationPanel>(); }
            panel.Open(p, OnCreationChanged, OnCreationConfirmed);
            CreationStage.Begin(player, p.classId);
        }

        /// <summary>
        /// A gender change, or a missing player, needs a different prefab, so the player is
        /// respawned and put back in preview state with its old rotation. Any other change only
        /// reapplies cosmetics to the existing model. In both cases the creation stage is
        /// retargeted to the chosen class.
        /// </summary>
        void OnCreationChanged(CharacterProfile p)
        {
            var spawnPos = playerSpawn != null ? playerSpawn.position : Vector3.zero;
            // Profile still holds the previous choice here, so this compares the new gender with
            // the old one.
            if (player == null || p.gender != Profile.gender)
            {
                var rot = player != null ? player.transform.rotation : Quaternion.Euler(0, 45f, 0);
                SpawnPlayer(p.Clone());
                if (player != null)
                {
                    var pcc = player.GetComponent<CharacterController>();
                    if (pcc != null) pcc.enabled = false;
                    player.transform.position = spawnPos;
                    player.transform.rotation = rot;
                    player.inputEnabled = false;
                }
                if (IsoCamera.Instance != null) IsoCamera.Instance.SetPreview(true, true, spawnPos);
            }
            else
            {
                Profile = p.Clone();
                var visuals = player.GetComponentInChildren<CharacterVisuals>();
                if (visuals) visuals.ApplyProfile(Profile);
            }
            if (CreationStage.Instance != null) CreationStage.Instance.Retarget(player, p.classId);
        }

        /// <summary>
        /// The class may have changed during creation, so ApplyClass runs again with the confirmed
        /// profile before the starter kit is given. The player is moved to playerSpawn with the
        /// controller briefly disabled. FinishBoot(true) turns saving on, and the new character is
        /// saved at once, with lastSaveTime stamped so the throttle and timer count from this save.
        /// </summary>
        void OnCreationConfirmed(CharacterProfile p)
        {
            Profile = p.Clone();
            InCreation = false;
            CreationStage.End();
            // Re-apply with the confirmed appearance (cosmetics don't affect stats)
            ApplyClass(player, Profile);
            if (HUD.Instance != null) HUD.Instance.Rebind();
            var visuals = player.GetComponentInChildren<CharacterVisuals>();
            if (visuals) visuals.ApplyProfile(Profile);
            // Send them from the village square
            var spawnPos = playerSpawn != null ? playerSpawn.position : Vector3.zero;
            if (player != null)
            {
                var pcc = player.GetComponent<CharacterController>();
                if (pcc != null) pcc.enabled = false;
                player.transform.position = spawnPos;
                player.transform.rotation = playerSpawn != null ? playerSpawn.rotation : Quaternion.Euler(0, 45f, 0);
                if (pcc != null) pcc.enabled = true;
            }
            GiveStarterKit();
            player.Equipment.RefreshVisuals();
            SetCheckpoint(spawnPos, false);
            FinishBoot(true);
            SaveSystem.Save(player);
            lastSaveTime = Time.unscaledTime;
            if (HUD.Instance != null) HUD.Instance.Notify("Köy meydanındaki Yaşlı Bilge Aldric seninle konuşmak istiyor (!).", new Color(1f, 0.9f, 0.5f));
        }
        /// <summary>
        /// Ends any preview state: re-enables the controller and input, returns the camera to
        /// follow mode, shows the HUD and zone title, and rebuilds zone atmosphere. Setting loaded
        /// last means saving becomes possible only after the player is fully set up. With
        /// allowSaving false the game is playable but never saves.
        /// </summary>
        void FinishBoot(bool allowSaving)
        {
            if (player != null)
            {
                var cc = player.GetComponent<CharacterController>();
                if (cc != null) cc.enabled = true;
                player.inputEnabled = true;
                ApplyLevelComfort(player);
                player.Equipment.RefreshVisuals();
                var visuals = player.GetComponentInChildren<CharacterVisuals>();
                if (visuals != null) visuals.ApplyProfile(Profile);
            }
            if (IsoCamera.Instance != null)
            {
                IsoCamera.Instance.SetPreview(false);
                if (player != null) IsoCamera.Instance.target = player.transform;
                IsoCamera.Instance.SnapToTarget();
            }
            // A pet chosen at the trainer comes along into every scene; its Start restores the kind.
            if (player != null && PetCompanion.Instance == null && PlayerPrefs.HasKey("ActivePetKind")) new GameObject("PetCompanion").AddComponent<PetCompanion>();
            if (HUD.Instance != null) HUD.Instance.SetVisible(true);
            if (HUD.Instance != null && ZoneInfo.Instance != null) HUD.Instance.ShowZoneTitle(ZoneInfo.Instance.displayName, "");
            if (ZoneAtmosphere.Instance != null) ZoneAtmosphere.Instance.BuildAtmosphereForCurrentScene();
            loaded = allowSaving;
        }

        /// <summary>
        /// Does nothing without a database or player. Generic starter weapons are skipped when the
        /// class has its own, so the class weapon is not replaced by a generic one.
        /// </summary>
        void GiveStarterKit()
        {
            if (database == null || player == null) return;
            var cls = database.GetClass(Profile.classId);
            foreach (var def in database.starterEquipment)
            {
                if (def == null) continue;
                if (cls != null && cls.starterWeapon != null && def.type == ItemType.Weapon) continue; // class gets its own
                var inst = ItemGenerator.Create(def, 1, Rarity.Common);
                player.Equipment.ForceEquip(inst);
            }
            if (cls != null && cls.starterWeapon != null)
                player.Equipment.ForceEquip(ItemGenerator.Create(cls.starterWeapon, 1, Rarity.Common));
            if (cls != null && cls.starterOffhand != null)
                player.Equipment.ForceEquip(ItemGenerator.Create(cls.starterOffhand, 1, Rarity.Common));
            // Mages start with 5 mana potions; every other class, including a null class, starts
            // with 3.
            int manaPots = (cls != null && cls.id == "mage") ? StarterManaPotionsMage : StarterManaPotions;
            bool pickedManaPot = false;
            foreach (var def in database.starterInventory)
            {
                if (def == null) continue;
                var inst = ItemGenerator.Create(def, 1, Rarity.Common);
                // Stack sizes are capped at maxStack. An item counts as a mana potion only when it
                // restores mana and no health; a healing item gets 8; other stackables get 5. For
                // example, a health potion with maxStack 4 ends up with quantity 4. Non-stackable
                // items keep the quantity from ItemGenerator.
                if (def.stackable)
                {
                    bool isMana = def.type == ItemType.Consumable && def.manaAmount > 0f && def.healAmount <= 0f;
                    inst.quantity = Mathf.Min(def.maxStack, isMana ? manaPots : (def.healAmount > 0f ? StarterHealthPotions : 5));
                    if (isMana) pickedManaPot = true;
                }
                player.Inventory.TryAdd(inst);
            }
            // Safety net: ensure at least one mana item exists for skill casters
            if (!pickedManaPot)
            {
                var mana = database.GetItem("potion_mana");
                if (mana != null)
                {
                    var inst = ItemGenerator.Create(mana, 1, Rarity.Common);
                    inst.quantity = Mathf.Min(mana.maxStack, manaPots);
                    player.Inventory.TryAdd(inst);
                }
            }
            player.Inventory.AddGold(StarterGold);
        }


        /// --- Progression --------------------------------------------

        /// Level-scaled out-of-combat regen share and delay.
        public static void ApplyLevelComfort(PlayerController p)
        {
            if (p == null || p.Stats == null) return;
            int lvl = Mathf.Max(1, p.Stats.level);
            p.Stats.outOfCombatRegen = Balance.OutOfCombatRegenShare(lvl);
            p.Stats.outOfCombatDelay = Balance.OutOfCombatDelay(lvl);
        }

        /// <summary>
        /// Non-positive amounts are ignored. XP earned while dead goes into pendingXp instead of
        /// Stats.
        /// </summary>
        public void AwardXp(int amount)
        {
            if (player == null || amount <= 0) return;
            if (player.IsDead) { pendingXp += amount; return; }
            player.Stats.AddXp(amount);
        }

        /// <summary>
        /// pendingXp is cleared before AddXp, so the held amount is granted exactly once. Nothing
        /// happens while the player is dead.
        /// </summary>
        void FlushPendingXp()
        {
            if (pendingXp <= 0 || player == null || player.IsDead) return;
            int amt = pendingXp; pendingXp = 0;
            player.Stats.AddXp(amt);
        }

        /// <summary>
        /// Also runs when loaded XP or rewards cross a level. The HUD message appears only on
        /// levels divisible by 5 (5, 10, 15, …). Every level-up asks for an immediate save.
        /// </summary>
        void OnPlayerLevelUp(int lvl)
        {
            ApplyLevelComfort(player);
            if (HUD.Instance != null && player != null)
            {
                int step = 5;
                if (lvl % step == 0)
                    HUD.Instance.Notify(string.Format("Seviye {0}! Yeni bölgeler ve daha güçlü eşyalar seni bekliyor.", lvl), new Color(1f, 0.85f, 0.4f));
            }
            RequestSaveNow();   // level-ups happen on long grind nights; don't lose them to a quit
        }

        /// <summary>
        /// Reports the kill to the streak system and item effects first, then grants rewards. A
        /// kill counts as an event spawn when it is flagged as one, known to the world event
        /// manager, or is a boss-type minion. Commander elites are rewarded as champions. Only
        /// minions that are not event spawns take the reduced minion path. The event registration
        /// is forgotten only after rewards.
        /// </summary>
        public void OnEnemyKilled(EnemyController e)
        {
            if (e == null || e.def == null || player == null) return;
            if (KillStreakSystem.Instance != null) KillStreakSystem.Instance.ReportKill(e);
            bool eventSpawn = e.isEventSpawn || WorldEventManager.IsEventSpawn(e) || (e.isMinion && e.def.isBoss);
            var fx = player.GetComponent<ItemEffects>();
            if (fx != null) fx.OnKill(e);
            // A runtime level of 0 or less falls back to the definition's level.
            int lvl = e.Level > 0 ? e.Level : e.def.level;
            GrantKillRewards(e.def, e.transform.position, e.elite != EnemyController.EliteKind.None, e.RewardMultiplier, e.LuckMultiplier, e.IsChampion || e.elite == EnemyController.EliteKind.Commander, eventSpawn, e.IsTreasure, lvl, e.isMinion && !eventSpawn);
            WorldEventManager.ForgetEventSpawn(e);
        }

        /// Apply XP/gold/loot/boss/elite-special for killing one enemy.
        public void GrantKillRewards(EnemyDefinition def, Vector3 position, bool elite = false, float xpMult = 0f, float luckMult = 0f, bool champion = false)
        {
            GrantKillRewards(def, position, elite, xpMult, luckMult, champion, false, false);
        }

        /// <summary>
        /// Uses the definition's level (1 when def is null) and treats the kill as a non-minion.
        /// </summary>
        public void GrantKillRewards(EnemyDefinition def, Vector3 position, bool elite, float xpMult, float luckMult, bool champion, bool eventSpawn, bool treasure)
        {
            GrantKillRewards(def, position, elite, xpMult, luckMult, champion, eventSpawn, treasure,
                def != null ? def.level : 1, false);
        }

        /// minion=true: XP and occasional gold only; no boss handling, loot or materials.
        public void GrantKillRewards(EnemyDefinition def, Vector3 position, bool elite,
            float xpMult, float luckMult, bool champion, bool eventSpawn, bool treasure,
            int level, bool minion)
        {
            if (def == null || player == null) return;
            if (xpMult <= 0f) xpMult = elite ? 2.5f : 1f;
            if (luckMult <= 0f) luckMult = elite ? 2f : 1f;
            int playerLvl = player.Stats.level;
            // The effective level is clamped to 1–45 and used for XP, gold, loot and gem rolls.
            int lvl = Mathf.Clamp(level > 0 ? level : def.level, 1, 45);
            float streakBonus = KillStreakSystem.Instance != null ? KillStreakSystem.Instance.BonusXpMultiplier : 1f;
            if (WorldEventManager.Instance != null && WorldEventManager.Instance.IsBloodMoonActive) streakBonus *= 2f;
            float streakGoldBonus = KillStreakSystem.Instance != null ? KillStreakSystem.Instance.BonusGoldMultiplier : 1f;
            int xp = Mathf.Max(1, Mathf.RoundToInt(def.xpReward * xpMult * streakBonus * Balance.XpLevelFactor(lvl, playerLvl)));
            AwardXp(xp);
            if (elite && !champion && !treasure && !minion && HUD.Instance != null)
                HUD.Instance.Notify("Elit düşman yenildi!", new Color(1f, 0.8f, 0.3f));
            // Boss handling (first-kill flag, chest, banner) is skipped for event spawns and
            // minions. Quest tracking below still receives the definition's isBoss flag.
            bool bossKill = def.isBoss && !eventSpawn && !minion;
            if (bossKill) BossKilled(def, position, lvl);
            if (QuestManager.Instance != null) QuestManager.Instance.ReportKill(def.id, position, eventSpawn, def.isBoss);
            float goldStreak = streakGoldBonus * (def.isBoss ? 10f : treasure ? 8f : champion ? 4f : elite ? 2f : 1f);
            // Minions roll gold at half the loot table's gold chance, for 30–60% of the per-kill
            // gold times the streak gold bonus, with a minimum of 1.
            if (minion)
            {
                if (def.lootTable != null && Random.value <= def.lootTable.goldChance * 0.5f)
                    LootManager.SpawnGold(Mathf.Max(1, Mathf.RoundToInt(Balance.GoldPerKill(lvl) * Random.Range(0.3f, 0.6f) * streakGoldBonus)), position);
                if (HUD.Instance != null) HUD.Instance.ShowXpGain(xp, position + Vector3.up * 1.5f);
                RequestSave();
                return;
            }
            // Boss luck is fixed at 1 and ignores multipliers; other enemies use their loot luck
            // (at least 1) times luckMult. Extra drops are 2 for bosses, 4 for treasure, 2 for
            // champions, 1 for elites. The rarity floor is Epic only for a real boss kill, Rare
            // for champions or treasure, otherwise Common.
            float luck = def.isBoss ? 1f : Mathf.Max(1f, def.lootLuck) * luckMult;
            int extra = def.isBoss ? 2 : treasure ? 4 : (champion ? 2 : (elite ? 1 : 0));
            var rarFloor = bossKill ? Rarity.Epic : ((champion || treasure) ? Rarity.Rare : Rarity.Common);
            LootManager.Spawn(def.lootTable, position, lvl, luck, extra, goldStreak, rarFloor);
            // Only the first matching tier gets bonus drops. Random.Range with ints excludes the
            // upper bound, so bosses drop 1 or 2 gems and 1 or 2 dust. A boss at level 20 or above
            // always drops essence; below that it has a 50% chance. An event-spawned boss skips
            // this branch and can fall into a lower tier.
            if (bossKill)
            {
                int gemDrops = Random.Range(1, 3);
                for (int g = 0; g < gemDrops; g++) LootManager.SpawnGem(lvl, 1.5f, position);
                LootManager.SpawnMaterial("mat_dust", Random.Range(1, 3), position);
                if (lvl >= 20 || Random.value < 0.5f) LootManager.SpawnMaterial("mat_essence", 1, position);
            }
            else if (treasure)
            {
                LootManager.SpawnGem(lvl, 2f, position);
                LootManager.SpawnMaterial("mat_dust", 1, position);
            }
            else if (champion)
            {
                if (Random.value < 0.35f) LootManager.SpawnGem(lvl, 1.2f, position);
                LootManager.SpawnMaterial(Random.value < 0.5f ? "mat_dust" : "mat_iron", 1, position);
            }
            else if (elite)
            {
                if (Random.value < 0.08f) LootManager.SpawnGem(lvl, 1f, position);
                if (Random.value < 0.25f) LootManager.SpawnMaterial("mat_iron", 1, position);
            }
            MaybeSpawnMonsterTrophy(def, position);
            if (HUD.Instance != null) HUD.Instance.ShowXpGain(xp, position + Vector3.up * 1.5f);
            RequestSave();
        }

        /// <summary>
        /// The lowercased id is matched against keyword lists, and the first matching rule wins.
        /// For example, a Beast-family enemy with id "frost_wolf" rolls a wolf pelt at 40% and
        /// never the frost crystal. A null id becomes an empty string, so only the family checks
        /// can match. Enemies matching no rule drop no trophy.
        /// </summary>
        void MaybeSpawnMonsterTrophy(EnemyDefinition def, Vector3 pos)
        {
            if (def == null) return;
            string id = def.id != null ? def.id.ToLowerInvariant() : "";
            string mat = null;
            float chance = 0.35f;
            if (def.family == EnemyFamily.Beast || id.Contains("wolf") || id.Contains("kurt") || id.Contains("bear"))
            {
                mat = "mat_wolf_pelt";
                chance = 0.4f;
            }
            else if (id.Contains("frog") || id.Contains("kurbaga") || id.Contains("swamp"))
            {
                mat = "mat_frog_gland";
                chance = 0.45f;
            }
            else if (def.family == EnemyFamily.Skeleton || id.Contains("skeleton") || id.Contains("iskelet"))
            {
                mat = "mat_bone_shard";
                chance = 0.4f;
            }
            else if (def.family == EnemyFamily.Golem || id.Contains("golem") || id.Contains("rock"))
            {
                mat = "mat_golem_core";
                chance = 0.38f;
            }
            else if (def.family == EnemyFamily.Insect || id.Contains("spider") || id.Contains("orumcek"))
            {
                mat = "mat_spider_silk";
                chance = 0.42f;
            }
            else if (id.Contains("frost") || id.Contains("ice") || id.Contains("buzul"))
            {
                mat = "mat_frost_crystal";
                chance = 0.35f;
            }
            else if (id.Contains("magma") || id.Contains("lava") || id.Contains("fire") || id.Contains("kor"))
            {
                mat = "mat_magma_ember";
                chance = 0.35f;
            }

            if (!string.IsNullOrEmpty(mat) && Random.value <= chance)
                LootManager.SpawnMaterial(mat, 1, pos);
        }

        /// <summary>
        /// The first-kill flag is read before being set, so firstKill is true only on the first
        /// kill of each boss id. The royal chest spawns only when ConsumeDailyBossChest returns
        /// true. On its first kill, "boss_imp_lord" also drops a class item at the higher of the
        /// boss and player levels, with Epic rarity capped for that level. The kill is saved right
        /// away.
        /// </summary>
        void BossKilled(EnemyDefinition def, Vector3 position, int level)
        {
            string flag = "first_kill_" + def.id;
            bool firstKill = !LootLedger.HasFlag(flag);
            LootLedger.SetFlag(flag);
            bool comeback = LootLedger.ConsumeDailyBossChest(def.id);
            if (comeback) SpawnBossTreasureChest(position, level);
            if (firstKill && def.id == "boss_imp_lord")
            {
                int clsLvl = Mathf.Max(level, player.Stats.level);
                LootManager.SpawnClassItem(position + Vector3.forward * 1.2f, clsLvl, ItemGenerator.CapRarity(Rarity.Epic, clsLvl), true);
            }
            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBossVictoryBanner(def.displayName, "BÖLGE TEMİZLENDİ!");
                HUD.Instance.Notify(comeback ? def.displayName + " düştü! Kraliyet Hazine Sandığı belirdi."
                    : def.displayName + " düştü! (Kraliyet sandığı günde bir kez çıkar.)", new Color(1f, 0.85f, 0.2f));
            }
            SoundManager.Play("boss_death", 1f, 0.08f);
            RequestSaveNow();
        }

        /// <summary>
        /// The chest is placed 1.6 units along both x and z from the kill point, so it does not sit
        /// under the corpse, and is marked royal when spawning succeeds.
        /// </summary>
        void SpawnBossTreasureChest(Vector3 pos, int level)
        {
            var chest = WorldChest.SpawnRuntimeChest(pos + new Vector3(1.6f, 0f, 1.6f), ChestTier.Gold, level, "RoyalBossChest");
            if (chest != null) chest.royal = true;
            VfxFactory.Nova(pos + Vector3.up * 0.1f, new Color(1f, 0.85f, 0.25f), 5f, "nova");
        }

        /// <summary>
        /// A checkpoint counts as changed when none exists, the scene differs, or it moved more
        /// than 3 units (squared distance over 9). The notice shows only when it changed and
        /// announce is true. The values are stored either way.
        /// </summary>
        public void SetCheckpoint(Vector3 pos, bool announce)
        {
            string scene = SceneManager.GetActiveScene().name;
            bool changed = !HasCheckpoint || CheckpointScene != scene || (CheckpointPosition - pos).sqrMagnitude > 9f;
            HasCheckpoint = true;
            CheckpointScene = scene;
            CheckpointPosition = pos;
            if (changed && announce && HUD.Instance != null)
                HUD.Instance.Notify("Kontrol noktası kaydedildi", new Color(0.6f, 0.9f, 1f));
        }

        /// Restores a saved checkpoint silently (called on load, no notification).
        public void RestoreCheckpoint(string scene, Vector3 pos)
        {
            if (string.IsNullOrEmpty(scene) || scene != SceneManager.GetActiveScene().name) return;
            HasCheckpoint = true;
            CheckpointScene = scene;
            CheckpointPosition = pos;
        }

        /// <summary>
        /// Called once a second from Update while the player is alive. A spawn point within 5 units
        /// (squared 25) sets a silent checkpoint at that point. Otherwise a shrine within 4 units
        /// (squared 16) sets an announced checkpoint 2 units from the shrine toward the player.
        /// Only the first match in each list is used, and spawn points take priority.
        /// </summary>
        void ScanCheckpoints()
        {
            if (player == null || player.IsDead) return;
            Vector3 p = player.transform.position;
            foreach (var sp in SpawnPoint.All)
            {
                if (sp == null) continue;
                if ((sp.transform.position - p).sqrMagnitude < 25f) { SetCheckpoint(sp.transform.position, false); return; }
            }
            foreach (var sh in WorldShrine.All)
            {
                if (sh == null) continue;
                if ((sh.transform.position - p).sqrMagnitude < 16f) { SetCheckpoint(sh.transform.position + (p - sh.transform.position).normalized * 2f, true); return; }
            }
        }

        public string RespawnLabel => "Kontrol Noktasında Doğ";

        /// <summary>
        /// Zero below level 5. Otherwise 5% of carried gold, rounded, capped at ten times the
        /// per-kill gold for the player's level. For example, 1000 gold gives 50 unless 10 ×
        /// GoldPerKill(level) is smaller.
        /// </summary>
        public int DeathPenalty => player == null || player.Stats.level < 5 ? 0
            : Mathf.Min(Mathf.RoundToInt(player.Inventory.gold * 0.05f), 10 * Balance.GoldPerKill(player.Stats.level));

        /// <summary>
        /// Runs only while the player is dead or at zero health. The target is the checkpoint when
        /// it belongs to this scene, else playerSpawn, else the origin, corrected by
        /// TryValidatePosition when it succeeds. The penalty flag is reset after the respawn so the
        /// next death charges again. Held XP is granted, and the result is saved immediately.
        /// </summary>
        public void RespawnPlayer()
        {
            if (player == null || !(player.IsDead || player.Health.current <= 0f)) return;
            ChargeDeathPenalty();
            Vector3 spawn = HasCheckpoint && CheckpointScene == SceneManager.GetActiveScene().name
                ? CheckpointPosition : (playerSpawn != null ? playerSpawn.position : Vector3.zero);
            if (SaveSystem.TryValidatePosition(spawn, out Vector3 safeSpawn)) spawn = safeSpawn;
            player.Respawn(spawn + Vector3.up * 0.1f);
            deathPenaltyPaid = false;
            if (IsoCamera.Instance != null) IsoCamera.Instance.SnapToTarget();
            if (WorldEventManager.Instance != null) WorldEventManager.Instance.OnPlayerRespawned();
            FlushPendingXp();
            RequestSaveNow();
        }

        /// Always respawn in the home (village) scene.
        public void RespawnInVillage()
        {
            if (player == null) return;
            if (SceneManager.GetActiveScene().name == homeScene || !Application.CanStreamedLevelBeLoaded(homeScene) || ZoneManager.Instance == null)
            {
                RespawnPlayer();
                return;
            }
            if (player.IsDead) ChargeDeathPenalty();
            player.Health.Revive(1f);
            deathPenaltyPaid = false;
            FlushPendingXp();
            ZoneManager.Instance.TravelTo(homeScene, null, ZoneDirectory.DisplayName(homeScene));
        }

        /// Respawns at the entry of the current zone.
        public bool RespawnAtZoneEntry()
        {
            if (player == null) return false;
            if (!(player.IsDead || player.Health.current <= 0f)) return false;
            ChargeDeathPenalty();
            Vector3 spawn = ZoneEntryPosition();
            if (SaveSystem.TryValidatePosition(spawn, out Vector3 safeSpawn)) spawn = safeSpawn;
            player.Respawn(spawn + Vector3.up * 0.1f);
            deathPenaltyPaid = false;
            SetCheckpoint(spawn, false);
            if (IsoCamera.Instance != null) IsoCamera.Instance.SnapToTarget();
            if (WorldEventManager.Instance != null) WorldEventManager.Instance.OnPlayerRespawned();
            FlushPendingXp();
            RequestSaveNow();
            return true;
        }

        /// Where the player should stand to be inside the current zone near its portals.
        public Vector3 ZoneEntryPosition()
        {
            Vector3 fallback = playerSpawn != null ? playerSpawn.position : Vector3.zero;
            string sceneNow = SceneManager.GetActiveScene().name;
            if (sceneNow == homeScene) return fallback;

            // 1) Prefer a matching "from_village"-style spawn point if a zone defines one.
            var spawnPoint = SpawnPoint.Find("from_village");
            if (spawnPoint != null) return spawnPoint.transform.position;

            // 2) Otherwise use the portal in the zone that leads home, then nearest SpawnPoint.
            string nextHop = ZoneDirectory.NextHop(sceneNow, homeScene);
            if (!string.IsNullOrEmpty(nextHop))
            {
                ZonePortal targetPortal = null;
                foreach (var p in ZonePortal.All)
                {
                    if (p != null && p.targetScene == nextHop) { targetPortal = p; break; }
                }
                if (targetPortal != null)
                {
                    SpawnPoint best = null;
                    float bestSqr = float.MaxValue;
                    foreach (var sp in SpawnPoint.All)
                    {
                        if (sp == null) continue;
                        float sqr = (sp.transform.position - targetPortal.transform.position).sqrMagnitude;
                        if (sqr < bestSqr) { bestSqr = sqr; best = sp; }
                    }
                    if (best != null) return best.transform.position;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Set on the first charge after a death, so quitting while dead and then respawning cannot
        /// charge twice. Every respawn path clears it.
        /// </summary>
        bool deathPenaltyPaid;

        /// <summary>
        /// Adds negative gold, so the penalty is taken through the normal gold path.
        /// </summary>
        void ChargeDeathPenalty()
        {
            if (deathPenaltyPaid) return;
            deathPenaltyPaid = true;
            int penalty = DeathPenalty;
            if (penalty > 0)
            {
                player.Inventory.AddGold(-penalty);
                if (HUD.Instance != null) HUD.Instance.Notify(string.Format("-{0} altın kaybettin", penalty), new Color(1f, 0.6f, 0.5f));
            }
        }

        /// --- Quit / save ------------------------------------------------
        public void RequestSave() { if (loaded) saveDirty = true; }

        /// <summary>
        /// Saves at once unless the last save was under one second ago. In that case it only marks
        /// dirty, so Update writes it later. For example, after a save at t=100, a request at
        /// t=100.5 is written once more than 20 seconds have passed since t=100.
        /// </summary>
        public void RequestSaveNow()
        {
            if (!loaded || player == null) return;
            if (Time.unscaledTime - lastSaveTime < 1f) { saveDirty = true; return; }
            SaveNow();
        }

        void SaveNow()
        {
            saveDirty = false;
            lastSaveTime = Time.unscaledTime;
            if (player != null) SaveSystem.Save(player);
        }

        /// <summary>
        /// Dirty saves wait while the player is dead or a zone is loading, and until SaveInterval
        /// has passed. The one-second tick also runs the checkpoint scan and grants held XP once
        /// the player is alive.
        /// </summary>
        void Update()
        {
            if (loaded && saveDirty && player != null && !player.IsDead && !ZoneManager.IsLoading && Time.unscaledTime - lastSaveTime > SaveInterval) SaveNow();
            if (Time.unscaledTime >= nextCheckpointScan) { nextCheckpointScan = Time.unscaledTime + 1f; ScanCheckpoints(); if (pendingXp > 0) FlushPendingXp(); }
        }

        void OnApplicationPause(bool pause)
        {
            if (pause && loaded && player != null) SaveLeaving();
        }

        /// <summary>
        /// On focus loss, writes only when something is pending or the player is dead, so a death
        /// penalty is stored.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            if (!focus && loaded && player != null && (saveDirty || player.IsDead)) SaveLeaving();
        }

        void OnApplicationQuit()
        {
            if (loaded && player != null) SaveLeaving();
        }

        /// <summary>
        /// A player who leaves while dead pays the penalty before the save, so leaving cannot avoid
        /// it; the paid flag stops a second charge on respawn.
        /// </summary>
        void SaveLeaving()
        {
            if (player.IsDead) ChargeDeathPenalty();
            SaveNow();
        }

        /// Dev: discard unsaved session state and reload the current zone from the last save.
        public void ReloadFromDisk()
        {
            loaded = false;
            saveDirty = false;
            string target = SaveSystem.LoadZone();
            ZoneManager.ConsumePendingSpawn();
            if (ZoneManager.Instance != null) ZoneManager.Instance.FlashLoading("");
            SceneManager.LoadScene(!string.IsNullOrEmpty(target) && Application.CanStreamedLevelBeLoaded(target) ? target : (Application.CanStreamedLevelBeLoaded(homeScene) ? homeScene : SceneManager.GetActiveScene().name));
        }

        /// Dev/settings: wipe the save and start over cleanly.
        public void ResetProgress()
        {
            // Saving is turned off before the save is deleted, so nothing writes it back before
            // the scene reloads into the creation path.
            loaded = false;
            SaveSystem.Delete();
            ZoneManager.ConsumePendingSpawn();
            if (ZoneManager.Instance != null) ZoneManager.Instance.FlashLoading("");
            SceneManager.LoadScene(Application.CanStreamedLevelBeLoaded(homeScene) ? homeScene : SceneManager.GetActiveScene().name);
        }
    }
}
