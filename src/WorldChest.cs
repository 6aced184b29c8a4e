/*
 * A world chest that the player opens by interaction and that spawns gold, items, gems, materials
 * and sometimes a potion, all scaled to a loot level clamped to the zone's band. A non-royal
 * cursed chest first spawns three elite guardians. A coroutine polls them and opens the chest once
 * all are dead, or despawns them if the player dies or time runs out. Opening records UTC ticks
 * under a scene-and-position key in a static dictionary that the save writes and restores. On
 * load, matching chests show as opened until their re-arm time passes. A static factory builds
 * reward chests at runtime, and those are never persisted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Dünyada bulunan sandık — fiziksel tıklanabilir parça.
    /// - Basit sandık (Wood/Iron/Gold): direkt item + altın + nadir gem/materyal düşürür.
    /// - Lanetli sandık (Cursed): önce 3 elit muhafız çıkarır; onlar ölünce sandık açılır.
    /// Runtime sandıklarda ProgressionConfig'te model yoksa placeholder küpler çizilir.
    /// </summary>
    public class WorldChest : MonoBehaviour, IInteractable
    {
        public ChestTier tier;
        public int level = 1;
        public Transform lidTransform;
        public float interactionRadius = 2.8f;

        [Tooltip("Runtime chests (boss / event rewards) are not remembered in the save.")]
        public bool transientChest;
        [Tooltip("Boss reward chest: more items, never an ambush.")]
        public bool royal;

        bool opened;
        bool ambushActive;
        /// <summary>
        /// Guardians from the current ambush. WatchAmbush prunes this list, and the chest opens
        /// when it becomes empty.
        /// </summary>
        readonly List<EnemyController> ambushGuardians = new List<EnemyController>();

        /// <summary>
        /// Empty once opened, so the HUD shows no prompt for a spent chest.
        /// </summary>
        public string Prompt => !opened ? (!ambushActive ? $"{DisplayName} Aç" : "Lanetli Muhafızlar!") : "";
        public bool IsOpened => opened;
        public bool IsAmbushActive => ambushActive;

        // ---------------- WORLD PERSISTENCE ----------------
        // Opened chests stay opened for a while, also after leaving the zone.
        // They re-arm after RearmMinutes (CursedRearmMinutes for cursed chests).
        public string PersistId
        {
            // Built from the active scene name and the x and z position rounded to whole units.
            // For example, (12.4, 0, -7.6) in scene "Town" gives "Town|12|-8". Two chests whose
            // positions round to the same cell share one entry.
            get
            {
                var p = transform.position;
                return $"{SceneManager.GetActiveScene().name}|{Mathf.RoundToInt(p.x)}|{Mathf.RoundToInt(p.z)}";
            }
        }
        /// <summary>
        /// Each entry is "key|ticks". It keeps only entries younger than the longer cursed window,
        /// so a normal chest opened 45 minutes ago is still saved, and ApplyPersistedState later
        /// drops it by tier.
        /// </summary>
        public static List<string> SaveOpened()
        {
            var now = DateTime.UtcNow.Ticks;
            var list = new List<string>();
            foreach (var kv in openedAt)
                if (now - kv.Value < System.TimeSpan.FromMinutes(CursedRearmMinutes).Ticks)
                    list.Add(kv.Key + "|" + kv.Value);
            return list;
        }
        /// <summary>
        /// Replaces all remembered state. A null list simply clears it.
        /// </summary>
        public static void LoadOpened(List<string> list)
        {
            openedAt.Clear();
            if (list == null) return;
            foreach (var e in list)
            {
                if (string.IsNullOrEmpty(e)) continue;
                // The key itself contains '|', so only the last bar separates the ticks. Entries
                // that don't parse are skipped.
                int bar = e.LastIndexOf('|');
                if (bar > 0 && long.TryParse(e.Substring(bar + 1), out long t))
                    openedAt[e.Substring(0, bar)] = t;
            }
            // Apply to chests that were already enabled before this restore ran.
            foreach (var c in All)
                if (c != null) c.ApplyPersistedState();
        }
        /// <summary>
        /// Re-arm windows in minutes, counted from the opening time.
        /// </summary>
        const double RearmMinutes = 30;
        const double CursedRearmMinutes = 60;

        public Color ChestColor => tier switch
        {
            ChestTier.Wood => new Color(0.6f, 0.4f, 0.2f),
            ChestTier.Iron => new Color(0.4f, 0.7f, 1f),
            ChestTier.Gold => new Color(1f, 0.85f, 0.2f),
            ChestTier.Cursed => new Color(0.85f, 0.2f, 1f),
            _ => Color.white
        };

        public string DisplayName => royal ? "Kraliyet Hazine Sandığı" : tier switch
        {
            ChestTier.Wood => "Ahşap Sandık",
            ChestTier.Iron => "Demir Hazine Sandığı",
            ChestTier.Gold => "Altın Hazine Sandığı",
            ChestTier.Cursed => "Kadim Lanetli Sandık",
            _ => "Sandık"
        };

        /// <summary>
        /// All is the registry LoadOpened walks to update chests that are already live.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable()
        {
            All.Remove(this);
            // Withdraws the in-range prompt so the HUD is not left holding a disabled chest.
            if (inRange && HUD.Instance != null) HUD.Instance.SetInteractInRange(this, false);
            inRange = false;
        }

        /// <summary>
        /// Covers chests enabled after LoadOpened ran. Chests enabled earlier are handled by the
        /// loop in LoadOpened.
        /// </summary>
        void Start() => ApplyPersistedState();

        void ApplyPersistedState()
        {
            // Transient chests are never restored, and an already opened chest needs nothing more.
            if (transientChest || opened) return;
            if (!openedAt.TryGetValue(PersistId, out long t)) return;
            // The elapsed time is clamped at 0, so a saved time ahead of the current clock counts
            // as just opened rather than negative.
            double mins = new System.TimeSpan(System.Math.Max(0,
                System.DateTime.UtcNow.Ticks - t)).TotalMinutes;
            // An expired entry is deleted here, so the chest re-arms and SaveOpened stops carrying
            // it.
            if (mins >= (tier == ChestTier.Cursed ? CursedRearmMinutes : RearmMinutes))
            { openedAt.Remove(PersistId); return; }

            opened = true;
            // Jumps straight to the angle AnimateLid ends at, so a restored chest looks the same
            // as one just opened.
            if (lidTransform != null) lidTransform.localRotation = lidTransform.localRotation * Quaternion.Euler(-75, 0, 0);
            foreach (var l in GetComponentsInChildren<Light>()) l.enabled = false;
        }
        bool inRange;
        /// <summary>
        /// Sends the HUD only changes of range, not a call every frame, and also withdraws the
        /// prompt once the chest opens or the player is gone.
        /// </summary>
        void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null || opened)
            {
                if (inRange) { inRange = false; if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, false); }
                return;
            }
            Vector3 d = pc.transform.position - transform.position; d.y = 0f;
            // Horizontal distance only, because y was zeroed above. Comparing squares avoids a
            // square root.
            bool within = d.sqrMagnitude <= interactionRadius * interactionRadius;
            if (within != inRange)
            {
                inRange = within;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            // Blocks reopening, and blocks a second ambush while guardians are alive.
            if (opened || ambushActive) return;
            var pc = PlayerController.Instance;
            if (pc == null || pc.IsDead) return;

            // A royal chest opens directly even if its tier is Cursed.
            if (tier == ChestTier.Cursed && !royal) StartAmbush(pc);
            else OpenChest(pc);
        }

        // Loot level: the player's level, held within the zone's band.
        int LootLevel(PlayerController pc)
        {
            // Example: chest level 5, zone recommended 8, player 3 gives a zone of 8 and a loot
            // level of 8. A level 20 player gets 14. The result always stays within 1–40.
            int pl = pc != null && pc.Stats != null ? pc.Stats.level : level;
            int zone = Mathf.Max(level, ZoneInfo.Instance != null ? ZoneInfo.Instance.recommendedLevel : level);
            // Runtime reward chests use their own level as the band floor and ignore the zone's
            // recommendation.
            if (transientChest) zone = level;
            return Mathf.Clamp(Mathf.Clamp(pl, zone, zone + 6), 1, 40);
        }

        void StartAmbush(PlayerController pc)
        {
            // Set before any spawning, so Interact is refused for the whole ambush.
            ambushActive = true;
            SoundManager.Play("boss_enrage", 0.9f, 0.08f);
            SoundManager.Play("telegraph", 0.8f, 0.08f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.5f, new Color(0.7f, 0.1f, 0.9f), 4.5f, "nova");
            if (HUD.Instance != null) HUD.Instance.ShowBanner("LANETLİ SANDIK", "Muhafızları yen, hazine senin olsun!", new Color(0.9f, 0.3f, 1f));

            ambushGuardians.Clear();
            int pl = pc.Stats.level;
            // Guardians stay near the player's level so the ambush is a threat at any level.
            int eliteLevel = Mathf.Clamp(Mathf.Max(level, WorldEventManager.EventLevel(pl)),
                Mathf.Max(1, pl - 2), pl + 2);
            for (int i = 0; i < 3; i++)
            {
                // Three guardians spaced 120° apart on a circle of radius 3.5 around the chest.
                float a = i * 120f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.5f;
                Vector3 spawnPos = transform.position + offset;
                // Every guardian is an elite of a random kind.
                var def = WorldEventManager.PickZoneEnemy(eliteLevel, false);
                if (def == null) continue;
                // The integer Random.Range excludes its upper bound, so this picks enum values 1
                // through 7.
                EnemyController.EliteKind kind = (EnemyController.EliteKind)UnityEngine.Random.Range(1, 8);
                var e = WorldEventManager.SpawnLeveled(def, spawnPos, kind, eliteLevel);
                if (e == null) continue;
                ambushGuardians.Add(e);
                VfxFactory.HitSpark(spawnPos + Vector3.up * 1f, new Color(0.8f, 0.2f, 1f), true);
            }
            StartCoroutine(WatchAmbush(pc));
        }

        IEnumerator WatchAmbush(PlayerController pc)
        {
            // Safety valve: if nobody kills the cursed guardians, give up after a while
            float giveUp = Time.time + 180f;
            // Checks every half second. ambushActive is the only exit besides the failure branch.
            while (ambushActive)
            {
                yield return new WaitForSeconds(0.5f);

                // Drop destroyed or dead guardians.
                ambushGuardians.RemoveAll(e => e == null || e.IsDead);

                var player = PlayerController.Instance;
                bool playerAlive = player != null && !player.IsDead;
                // If no guardian could be spawned at all, the chest opens on the first check.
                if (ambushGuardians.Count == 0) { ambushActive = false; break; }
                // In this branch the chest stays closed and not opened, so the player can interact
                // again and start a fresh ambush.
                if (!playerAlive || Time.time > giveUp)
                {
                    // Player gone or timed out: despawn the remaining guardians,
                    // letting the event manager forget them first.
                    foreach (var g in ambushGuardians)
                        if (g != null && !g.IsDead)
                        { WorldEventManager.ForgetEventSpawn(g); Destroy(g.gameObject); }
                    ambushGuardians.Clear();
                    ambushActive = false;
                    yield break;
                }
            }
            if (HUD.Instance != null)
                HUD.Instance.Notify("Lanet kırıldı! Hazine açıldı!", new Color(1f, 0.85f, 0.2f));
            // Prefers the current player instance and falls back to the one that started the
            // ambush.
            OpenChest(PlayerController.Instance ?? pc);
        }

        public void OpenChest(PlayerController pc)
        {
            // Public, so other code can open a chest directly and skip any ambush. The flag is set
            // before the effects, so a second call does nothing.
            if (opened) return;
            opened = true;
            if (!transientChest)
                // UTC ticks: culture-free and comparable across sessions.
                openedAt[PersistId] = DateTime.UtcNow.Ticks;

            SoundManager.Play("chest_open", 1f, 0.08f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.5f, ChestColor, 3f, "nova");
            VfxFactory.Pickup(transform.position + Vector3.up * 0.8f, ChestColor);

            foreach (var l in GetComponentsInChildren<Light>()) l.enabled = false;
            // The lid animates only when a lid exists. Lights are switched off either way.
            if (lidTransform != null) StartCoroutine(AnimateLid());

            // Loot is rolled against the player passed in, which can affect gold find, loot level
            // and the class pool.
            SpawnLoot(pc);

            // Save right away so the opened state is kept.
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
        }

        IEnumerator AnimateLid()
        {
            if (lidTransform == null) yield break;
            Quaternion start = lidTransform.localRotation;
            Quaternion end = start * Quaternion.Euler(-75, 0, 0);
            float tt = 0f;
            // Turns the lid by -75° over 0.45 s, then sets the exact end rotation to remove frame
            // overshoot.
            while (tt < 0.45f) { tt += Time.deltaTime; lidTransform.localRotation = Quaternion.Slerp(start, end, tt / 0.45f); yield return null; }
            lidTransform.localRotation = end;
        }

        // ----- ŞANS SİSTEMİ: sandık tiplerine göre neredeyse garanti çıktı -----
        Vector3 DropPos() => transform.position + new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f), 0f, UnityEngine.Random.Range(-1.4f, 1.4f));

        void SpawnLoot(PlayerController pc)
        {
            // Every roll below uses this clamped level, not the raw player level.
            int L = LootLevel(pc);
            int goldBase = Balance.GoldPerKill(L);
            int gold; int itemCount; Rarity rolled; float statMul; int gemCount;
            bool firstCursed = false;

            // The integer ranges exclude their upper bounds, so Iron gives gold ×8–14 with 2–3
            // Magic items, and Wood gives ×4–7 with 1–2 Common items.
            switch (tier)
            {
                case ChestTier.Iron:
                    gold = goldBase * UnityEngine.Random.Range(8, 15); itemCount = UnityEngine.Random.Range(2, 4);
                    // Iron has a 40% chance of a single gem. Gold and Cursed always give 1–2.
                    rolled = Rarity.Magic; statMul = 1.5f; gemCount = UnityEngine.Random.value < 0.4f ? 1 : 0;
                    break;
                case ChestTier.Gold:
                    gold = goldBase * UnityEngine.Random.Range(15, 26); itemCount = UnityEngine.Random.Range(3, 5);
                    rolled = Rarity.Rare; statMul = 1.5f; gemCount = UnityEngine.Random.Range(1, 3);
                    break;
                case ChestTier.Cursed:
                    gold = goldBase * UnityEngine.Random.Range(25, 40); itemCount = UnityEngine.Random.Range(3, 5);
                    rolled = Rarity.Rare; statMul = 2.5f; gemCount = UnityEngine.Random.Range(1, 3);
                    // Forces the first item of a cursed chest to Epic. The rest use the rolled
                    // rarity.
                    firstCursed = true;
                    break;
                default: // wood
                    gold = goldBase * UnityEngine.Random.Range(4, 8); itemCount = UnityEngine.Random.Range(1, 3);
                    rolled = Rarity.Common; statMul = 1.3f; gemCount = 0;
                    break;
            }

            // Royal (boss) chests: one more item, better quality, no ambush.
            if (royal) { itemCount += 1; statMul = Mathf.Max(statMul, 2f); }

            // GoldFind is a percentage: 1000 gold with GoldFind 25 becomes 1250.
            if (pc != null && pc.Stats != null) gold = Mathf.RoundToInt(gold * (1f + pc.Stats.GoldFind / 100f));
            if (gold > 0) LootManager.SpawnGold(gold, transform.position + UnityEngine.Random.insideUnitSphere * 0.8f);

            var gameplayPool = BuildPool(L, pc);

            // The loop stops early if the pool is empty, so no items drop at all in that case.
            for (int i = 0; i < itemCount && gameplayPool.Count > 0; i++)
            {
                var ci = gameplayPool[UnityEngine.Random.Range(0, gameplayPool.Count)];
                // Each item picks from the pool independently, so the same definition can drop
                // more than once.
                Rarity r = firstCursed && i == 0 ? Rarity.Epic : rolled;
                var inst = ItemGenerator.CreateDrop(ci, L, statMul, r);
                if (inst != null)
                    LootManager.SpawnItem(inst, DropPos());
            }

            // Cursed gems use a 2× factor. Then tiers from Iron up add one material, which is
            // mat_dust for Gold and above and mat_iron for Iron, with a doubled amount for Cursed.
            for (int i = 0; i < gemCount; i++)
                LootManager.SpawnGem(L, tier == ChestTier.Cursed ? 2f : 1f, DropPos());

            // Crafting materials from the Iron tier up
            if ((int)tier >= (int)ChestTier.Iron)
                LootManager.SpawnMaterial(tier >= ChestTier.Gold ? "mat_dust" : "mat_iron",
                    tier == ChestTier.Cursed ? 2 : 1, DropPos());

            // Wood chests sometimes drop a potion suited to the loot level.
            if (tier == ChestTier.Wood && UnityEngine.Random.value < 0.5f)
            {
                var db = GameDatabase.Instance;
                // Potion choice switches at loot level 12. A missing database or item simply skips
                // the potion.
                ItemDefinition pot = db != null ? db.GetItem(L >= 12 ? "potion_greater" : "potion_health") : null;
                if (pot != null)
                    LootManager.SpawnItem(ItemGenerator.Create(pot, L, Rarity.Common, 1f), DropPos());
            }
        }

        /// <summary>
        /// Each item is passed through ClassLoot.Adapt for the player's class, and a null result
        /// excludes it.
        /// </summary>
        static List<ItemDefinition> BuildPool(int L, PlayerController pc)
        {
            var pool = new List<ItemDefinition>();
            var db = GameDatabase.Instance;
            if (db == null) return pool;
            var cls = pc != null && pc.Stats != null ? pc.Stats.classDef : null;
            // Class-adapted items in a strict level band first; if that band is empty,
            // widen down to every item up to the loot level.
            foreach (var it in db.items)
            {
                if (it == null || !it.IsEquippable) continue;
                var ci = ClassLoot.Adapt(it, cls);
                if (ci == null) continue;
                // The band spans 9 levels. For example, loot level 20 accepts levelReq 12 through
                // 20.
                if (ci.levelReq <= L && ci.levelReq >= L - 8) pool.Add(ci);
            }
            // Fallback when the band is empty: anything adapted with levelReq up to L. It can
            // still be empty, for example when no database is loaded.
            if (pool.Count == 0)
                foreach (var it in db.items)
                {
                    if (it == null || !it.IsEquippable) continue;
                    var ci = ClassLoot.Adapt(it, cls);
                    if (ci != null && ci.levelReq <= L) pool.Add(ci);
                }
            return pool;
        }

        // ----- Runtime spawn (boss / event sandıkları) -----
        public static WorldChest SpawnRuntimeChest(Vector3 pos, ChestTier tier, int level, string name)
        {
            // Builds a reward chest from code. It snaps to the NavMesh within 3 units when
            // possible and lifts 0.05 units to avoid clipping the ground.
            var go = new GameObject(name);
            Vector3 snapped;
            // If sampling fails, NavMeshHelper returns the original point, so the chest is still
            // placed.
            if (NavMeshHelper(pos, out snapped)) pos = snapped;
            go.transform.position = pos + Vector3.up * 0.05f;
            go.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);

            var c = go.AddComponent<WorldChest>();
            // Cursed requests become Gold, so runtime chests never start an ambush. The marker
            // makes them skip persistence.
            c.tier = tier == ChestTier.Cursed ? ChestTier.Gold : tier; // runtime sandıklar lanetli olmaz
            c.level = level;
            c.transientChest = true;

            // low-poly model varsa onu yerleştir, yoksa placeholder görsel:
            var pc = ProgressionConfig.Instance;
            if (pc != null && pc.chestPrefab != null)
            {
                var m = Instantiate(pc.chestPrefab, go.transform);
                m.transform.localPosition = Vector3.zero;
                m.transform.localRotation = Quaternion.identity;
                // Scaled with the requested tier, so a Cursed request still gets the larger model.
                m.transform.localScale = Vector3.one * (tier >= ChestTier.Gold ? 1.3f : 1.1f);
                // The model's colliders are switched off, leaving the trigger box below as the
                // chest's only collider.
                foreach (var col in m.GetComponentsInChildren<Collider>()) col.enabled = false;
                // The lid is found by the configured name. Without a match, lidTransform stays
                // null and opening skips the lid animation.
                foreach (var t in m.GetComponentsInChildren<Transform>(true))
                    if (t.name == pc.chestLidName) { c.lidTransform = t; break; }
            }
            else
            {
                // PLACEHOLDER chest visual — play mode only, so edit-time objects
                // never keep these generated children.
                if (Application.isPlaying)
                {
                    // Two primitive cubes make the body and lid. Their colliders are removed for
                    // the same reason as the model's.
                    var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    body.name = "ChestBody"; body.transform.SetParent(go.transform, false);
                    body.transform.localScale = new Vector3(1.3f, 0.7f, 0.9f);
                    body.transform.localPosition = new Vector3(0, 0.35f, 0);
                    UnityEngine.Object.Destroy(body.GetComponent<Collider>());

                    var lid = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    lid.name = "ChestLid"; lid.transform.SetParent(go.transform, false);
                    lid.transform.localScale = new Vector3(1.35f, 0.3f, 0.95f);
                    lid.transform.localPosition = new Vector3(0, 0.8f, 0);
                    UnityEngine.Object.Destroy(lid.GetComponent<Collider>());

                    // Sets both common color property names, so the tint shows whichever one the
                    // shader reads, without creating new material instances.
                    var mbP = new MaterialPropertyBlock();
                    mbP.SetColor("_BaseColor", c.ChestColor);
                    mbP.SetColor("_Color", c.ChestColor);
                    body.GetComponent<Renderer>().SetPropertyBlock(mbP);
                    lid.GetComponent<Renderer>().SetPropertyBlock(mbP);
                    c.lidTransform = lid.transform;
                }
            }

            // Trigger collider around the chest; proximity itself is tested with interactionRadius.
            var col2 = go.AddComponent<BoxCollider>();
            // A 2×1.5×2 box resting on the ground plane, centered at half its height.
            col2.size = new Vector3(2f, 1.5f, 2f); col2.center = new Vector3(0, 0.75f, 0);
            col2.isTrigger = true;

            // Gold-tier and higher requests get a taller loot beam.
            VfxFactory.LootBeam(go.transform, c.ChestColor, tier >= ChestTier.Gold ? 1.7f : 1f);
            return c;
        }

        /// <summary>
        /// Returns false and leaves result equal to p when no NavMesh point lies within 3 units.
        /// </summary>
        static bool NavMeshHelper(Vector3 p, out Vector3 result)
        {
            result = p;
            if (NavMesh.SamplePosition(p, out var hit, 3f, NavMesh.AllAreas)) { result = hit.position; return true; }
            return false;
        }

        /// <summary>
        /// Every enabled chest across loaded scenes, kept up to date by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<WorldChest> All = new List<WorldChest>();
        /// <summary>
        /// Key is PersistId and value is the opening time in UTC ticks. It is static, so it
        /// survives scene changes, which is why the key includes the scene name.
        /// </summary>
        static readonly Dictionary<string, long> openedAt = new Dictionary<string, long>();
    }
}
