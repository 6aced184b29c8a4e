/*
 * Runs one random world event at a time around the player and cleans it up afterwards. While idle,
 * Update polls a timer and checks that the player is outside safe areas, not near a portal or
 * spawn point and not mid-load. It then starts one of four coroutines. While an event runs, Update
 * prunes dead enemies from eventEnemies, and that pruning is what lets each coroutine's wait loops
 * finish. Each routine sets State before its first yield, spawns level-scaled enemies through
 * SpawnEventEnemy, waits, grants chests, materials or experience, and returns to Idle directly or
 * through ClearEvent.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Periodic world event scheduler. While a player is active, periodically triggers weighted world events.
    /// Ensures events avoid safe zones, loading screens, and travel points.
    /// </summary>
    public class WorldEventManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here. The static helpers
        /// below read the current manager through it and fall back when it is null.
        /// </summary>
        public static WorldEventManager Instance { get; private set; }
        
        /// <summary>
        /// Idle means the scheduler may roll a new event; any other value makes Update prune and
        /// refresh status instead. Completed is held during the 4 s victory pause, which blocks new
        /// rolls without counting as active.
        /// </summary>
        public WorldEventState State { get; private set; } = WorldEventState.Idle;
        /// <summary>
        /// Unity rich-text string rebuilt by RefreshStatus; empty whenever no event is running or
        /// an event has just been won.
        /// </summary>
        public string EventStatusText { get; private set; } = "";
        
        /// <summary>
        /// Completed is excluded, so respawn handling and zone loss both leave a finished event's
        /// victory pause alone.
        /// </summary>
        public bool HasActiveEvent => State != WorldEventState.Idle && State != WorldEventState.Completed;
        public bool IsBloodMoonActive => State == WorldEventState.BloodMoon;

        /// <summary>
        /// Enemy id looked up in GameDatabase for the shadow invasion's second-wave leader. If it
        /// is missing, has no prefab or fails to spawn, a strong zone enemy is spawned as a
        /// Champion instead.
        /// </summary>
        public const string CommanderId = "dark_knight";
        /// <summary>
        /// Enemy id for the treasure raid; when it cannot be resolved, the raid spawns an ordinary
        /// zone enemy that still gets the Treasure elite kind.
        /// </summary>
        public const string TreasureId = "treasure_goblin";

        // Runtime marker for event spawns
        public static bool IsEventSpawn(EnemyController e) => e != null && (e.isEventSpawn || eventSpawns.Contains(e));
        /// <summary>
        /// Sets both the per-enemy flag and the static set, so IsEventSpawn stays true if either
        /// one still records the enemy; null is ignored.
        /// </summary>
        public static void MarkEventSpawn(EnemyController e)
        {
            if (e != null)
            {
                e.isEventSpawn = true;
                eventSpawns.Add(e);
            }
        }

        public static void ForgetEventSpawn(EnemyController e)
        {
            // Uses ReferenceEquals rather than == so that an enemy whose Unity object is already
            // destroyed, which compares equal to null, is still removed from the set.
            if (!ReferenceEquals(e, null)) eventSpawns.Remove(e);
        }

        /// <summary>
        /// Scaled-time deadline for the next roll; Start seeds it 90–150 s ahead, and Update or a
        /// failed site search pushes it forward.
        /// </summary>
        private float nextEventCheckTime;
        /// <summary>
        /// Static, so it outlives scene loads and manager instances; entries for destroyed enemies
        /// are purged in Awake and OnDestroy.
        /// </summary>
        private static readonly HashSet<EnemyController> eventSpawns = new HashSet<EnemyController>();
        /// <summary>
        /// Enemies owned by the running event. Its Count is the "remaining" figure and the end
        /// condition of every wait loop, and it only shrinks through Update's pruning or
        /// ClearEvent.
        /// </summary>
        private readonly List<EnemyController> eventEnemies = new List<EnemyController>();
        /// <summary>
        /// Written by FindEventCenter through its out parameter, then reused by the routine for
        /// spawns, effects and the reward chest.
        /// </summary>
        private Vector3 eventCenter;
        /// <summary>
        /// -1 can never equal a real count, so resetting to it forces the next Update to rebuild
        /// the status text.
        /// </summary>
        private int lastShownCount = -1;
        /// <summary>
        /// Static unscaled time of the last event end, kept across manager instances; the -999
        /// start makes the first gap test pass. Example: an event ending at 100 s blocks new starts
        /// until 280 s.
        /// </summary>
        private static float lastEventEnd = -999f;
        private WorldEventState lastShownState = WorldEventState.Idle;
        /// <summary>
        /// Lazily built by ZoneDefs and cached for this instance's lifetime; null means it has not
        /// been built yet.
        /// </summary>
        private List<EnemyDefinition> zoneDefs;
        /// <summary>
        /// Reused NavMeshPath, so the fallback site search does not allocate one per attempt.
        /// </summary>
        private NavMeshPath pathScratch;

        // Balance constraints
        private const float MinGapBetweenEvents = 180f; // at least 3 minutes between event starts
        /// <summary>
        /// In a zone flagged safe, events are only allowed once the player reaches this level;
        /// below it, the check is retried in 30 s.
        /// </summary>
        private const int MinVillageEventLevel = 5;

        private void Awake()
        {
            Instance = this;
            // Drops entries whose enemies were destroyed, since nothing else empties the static
            // set.
            eventSpawns.RemoveWhere(x => x == null);
        }

        private void Start()
        {
            // Gives the player 90–150 s after the manager starts before the first roll.
            nextEventCheckTime = Time.time + UnityEngine.Random.Range(90f, 150f);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            eventSpawns.RemoveWhere(x => x == null);
        }

        private void Update()
        {
            ZoneInfo zone = ZoneInfo.Instance;
            // Without zone data no event can be placed, so a running event is torn down and
            // nothing is scheduled.
            if (zone == null) 
            {
                if (HasActiveEvent)
                {
                    StopAllCoroutines();
                    ClearEvent();
                }
                return;
            }

            PlayerController player = PlayerController.Instance;
            // A missing or dead player freezes both scheduling and pruning; the routines check for
            // a dead player on their own.
            if (player == null || player.IsDead) return;

            // Scheduled event checking block
            if (State == WorldEventState.Idle)
            {
                if (Time.time >= nextEventCheckTime)
                {
                    // Sets the normal 180–270 s delay first. The safe-zone and canRun branches
                    // overwrite it with a 30 s retry, while a failed chance roll keeps it.
                    nextEventCheckTime = Time.time + UnityEngine.Random.Range(MinGapBetweenEvents, 270f);
                    
                    bool isSafe = zone.safeZone;
                    // Blocks when the player stands in a safe spot, or when the whole zone is
                    // flagged safe and the player is below level 5. Example: a level 4 player in a
                    // safe zone retries in 30 s, while level 5 passes this test.
                    if (ZoneInfo.IsSafeAt(player.transform.position) || (isSafe && player.Stats.level < MinVillageEventLevel))
                    {
                        nextEventCheckTime = Time.time + 30f;
                        return;
                    }

                    // Also requires MinGapBetweenEvents of unscaled time since lastEventEnd, and
                    // no portal or spawn point within 20 units of the player.
                    bool canRun = !ZoneManager.IsLoading && 
                                 (Time.unscaledTime - lastEventEnd) >= MinGapBetweenEvents &&
                                 !NearTravelPoint(player.transform.position);

                    if (canRun)
                    {
                        float roll = UnityEngine.Random.value;
                        // 75 % of passing checks start an event; the rest wait the full 180–270 s
                        // delay set above.
                        float chance = 0.75f; // Spaced out events (180s min gap)
                        if (roll < chance)
                        {
                            // Cumulative thresholds give treasure raid 22 %, shadow invasion 26 %,
                            // dragon incursion 26 % and blood moon 26 %. Combined with the 75 %
                            // chance, a treasure raid follows about 16.5 % of passing checks.
                            // StartCoroutine runs each routine up to its first yield in this
                            // frame, where State leaves Idle, so the next frame cannot start a
                            // second event.
                            float typeRoll = UnityEngine.Random.value;
                            if (typeRoll < 0.22f)
                            {
                                StartCoroutine(TreasureHordeRoutine());
                            }
                            else if (typeRoll < 0.48f)
                            {
                                StartCoroutine(ShadowIncursionRoutine());
                            }
                            else if (typeRoll < 0.74f)
                            {
                                StartCoroutine(DragonIncursionRoutine());
                            }
                            else
                            {
                                StartCoroutine(BloodMoonRoutine());
                            }
                        }
                    }
                    else
                    {
                        nextEventCheckTime = Time.time + 30f;
                    }
                }
            }
            else
            {
                // Remove any destroyed/dead enemies
                if (eventEnemies.Count > 0)
                {
                    // Unity's == null also catches destroyed enemies. Without this pruning, the
                    // routines' wait loops would never see the count reach zero.
                    eventEnemies.RemoveAll(e => e == null || e.IsDead);
                }

                // Rebuilds the text only when the state or count changes, not every frame.
                if (State != lastShownState || eventEnemies.Count != lastShownCount)
                {
                    RefreshStatus();
                }
            }
        }

        private void RefreshStatus()
        {
            // Caching both values here keeps Update from calling back until one of them changes
            // again.
            lastShownState = State;
            lastShownCount = eventEnemies.Count;

            // Each active state gets its own coloured message with the remaining count; Idle and
            // Completed fall to the default and show nothing.
            switch (State)
            {
                case WorldEventState.IncursionWave1:
                    EventStatusText = $"<color=#FF7060>İSTİLA: 1. dalga (kalan {eventEnemies.Count})</color>";
                    break;
                case WorldEventState.IncursionWave2:
                    EventStatusText = $"<color=#FF5040>İSTİLA: Komutanı yok et! (kalan {eventEnemies.Count})</color>";
                    break;
                case WorldEventState.GoblinHorde:
                    EventStatusText = $"<color=#FFD700>HAZİNE BASKINI: hazine cinlerini yakala! (kalan {eventEnemies.Count})</color>";
                    break;
                case WorldEventState.DragonIncursion:
                    EventStatusText = $"<color=#FF6620>EJDERHA AKINI: Lav yaratıklarını temizle! (kalan {eventEnemies.Count})</color>";
                    break;
                case WorldEventState.DragonIncursionBoss:
                    EventStatusText = $"<color=#FF2200>MAGMA EJDERHASI: Alevlerin efendisini alt et! (kalan {eventEnemies.Count})</color>";
                    break;
                case WorldEventState.BloodMoon:
                    EventStatusText = $"<color=#DC143C>KANLI AY GECESİ: Çift XP Aktif! (kalan {eventEnemies.Count})</color>";
                    break;
                default:
                    EventStatusText = "";
                    break;
            }
        }

        /// <summary>
        /// 400 is a squared distance, so any portal or spawn point within 20 units counts; null
        /// entries are skipped.
        /// </summary>
        private static bool NearTravelPoint(Vector3 p)
        {
            foreach (var portal in ZonePortal.All)
            {
                if (portal != null && (portal.transform.position - p).sqrMagnitude < 400f) return true;
            }
            foreach (var sp in SpawnPoint.All)
            {
                if (sp != null && (sp.transform.position - p).sqrMagnitude < 400f) return true;
            }
            return false;
        }

        /// <summary>
        /// StopAllCoroutines halts the running routine before ClearEvent destroys its enemies, so
        /// the routine cannot go on spawning or awarding after the respawn. Nothing happens while
        /// idle or during the Completed pause.
        /// </summary>
        public void OnPlayerRespawned()
        {
            if (HasActiveEvent)
            {
                StopAllCoroutines();
                ClearEvent();
            }
        }

        // Enemy definitions available in the current zone
        private List<EnemyDefinition> ZoneDefs()
        {
            // Cached on the first call, so spawners added afterwards are not picked up by this
            // instance.
            if (zoneDefs != null) return zoneDefs;
            zoneDefs = new List<EnemyDefinition>();

            // First source: every spawner in the scene, covering both its main definition and its
            // group members, filtered and deduplicated by AddUsable.
            foreach (EnemySpawner s in FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None))
            {
                if (s == null) continue;
                AddUsable(s.definition);
                if (s.members != null)
                {
                    foreach (EnemySpawner.Member m in s.members)
                    {
                        if (m != null) AddUsable(m.definition);
                    }
                }
            }

            GameDatabase db = GameDatabase.Instance;
            ZoneInfo zone = ZoneInfo.Instance;
            // Zone roster ids are only consulted when no spawner supplied a usable definition.
            if (zoneDefs.Count == 0 && zone != null && zone.roster != null && db != null)
            {
                foreach (string id in zone.roster) AddUsable(db.GetEnemy(id));
            }

            // Final fallback to ProgressionConfig catalog
            if (zoneDefs.Count == 0)
            {
                // Last resort, keyed by the active scene's name; the list may still end up empty,
                // which PickZoneEnemy handles.
                string scene = SceneManager.GetActiveScene().name;
                ProgressionConfig pc = ProgressionConfig.Instance;
                if (pc != null)
                {
                    foreach (EnemyDefinition d in pc.ZoneEnemies(scene))
                    {
                        AddUsable(d);
                    }
                }
            }

            return zoneDefs;
        }

        private void AddUsable(EnemyDefinition d)
        {
            // Keeps the list free of duplicates and of definitions that fail Usable.
            if (Usable(d) && !zoneDefs.Contains(d)) zoneDefs.Add(d);
        }

        private static bool Usable(EnemyDefinition d)
        {
            // Only camp monsters qualify, and Exploder behaviour is excluded.
            return ProgressionConfig.IsCampMonster(d) && d.behaviour != Behaviour.Exploder;
        }

        /// <summary>
        /// Pulls the zone's recommended level toward the player, never more than 2 levels away.
        /// Example: recommended 12 with player level 8 gives Clamp(12, 6, 10) = 10; without zone
        /// info, the player's own level is used.
        /// </summary>
        public static int EventLevel(int playerLevel)
        {
            return Mathf.Clamp(ZoneInfo.Instance != null ? ZoneInfo.Instance.recommendedLevel : playerLevel,
                               playerLevel - 2, playerLevel + 2);
        }

        /// <summary>
        /// The default overload excludes swarm definitions.
        /// </summary>
        public static EnemyDefinition PickZoneEnemy(int lvl, bool strongest = false)
        {
            return PickZoneEnemy(lvl, strongest, false);
        }

        /// <summary>
        /// Narrows the pool to non-swarm entries, then to those within 3 levels, falling back at
        /// each step instead of failing. Example at lvl 10 with levels 6, 9 and 14: only 9 is near
        /// and is returned. With only 5 and 15, none is near, so the closest is chosen and a tie
        /// keeps the earlier entry.
        /// </summary>
        public static EnemyDefinition PickZoneEnemy(int lvl, bool strongest, bool allowSwarm)
        {
            List<EnemyDefinition> pool = Instance != null
                ? Instance.ZoneDefs()
                : new List<EnemyDefinition>();
            // With no manager or an empty zone list, every usable database enemy becomes the pool.
            if (pool.Count == 0)
            {
                GameDatabase db = GameDatabase.Instance;
                if (db != null)
                {
                    foreach (EnemyDefinition d in db.enemies)
                    {
                        if (Usable(d)) pool.Add(d);
                    }
                }
            }
            var eligible = pool;
            if (!allowSwarm)
            {
                List<EnemyDefinition> noSwarm = new List<EnemyDefinition>();
                foreach (EnemyDefinition d in pool)
                {
                    if (!d.swarm) noSwarm.Add(d);
                }
                // If every candidate is a swarm type, the filter is dropped rather than returning
                // nothing.
                if (noSwarm.Count > 0) eligible = noSwarm;
            }
            // Returns null only when neither the zone nor the database supplied a usable
            // definition; callers chain ?? onto their own fallbacks.
            if (eligible.Count == 0) return null;

            List<EnemyDefinition> near = new List<EnemyDefinition>();
            foreach (EnemyDefinition d in eligible)
            {
                if (Mathf.Abs(d.level - lvl) <= 3) near.Add(d);
            }
            if (near.Count == 0)
            {
                EnemyDefinition best = null;
                foreach (EnemyDefinition d in eligible)
                {
                    if (best == null || Mathf.Abs(d.level - lvl) < Mathf.Abs(best.level - lvl)) best = d;
                }
                return best;
            }

            // strongest picks the highest level within range and breaks ties by larger maxHealth;
            // otherwise a uniformly random near entry is returned.
            if (strongest)
            {
                EnemyDefinition best = near[0];
                foreach (EnemyDefinition d in near)
                {
                    if (d.level > best.level || (d.level == best.level && d.maxHealth > best.maxHealth)) best = d;
                }
                return best;
            }
            return near[Random.Range(0, near.Count)];
        }

        /// <summary>
        /// Spawns through the minion path, then clears isMinion and reinitialises the enemy with
        /// the given elite kind at the level clamped to 1–45. It then marks the enemy as an event
        /// spawn and aggroes it. Returns null when the minion spawn fails.
        /// </summary>
        public static EnemyController SpawnLeveled(EnemyDefinition def, Vector3 near,
            EnemyController.EliteKind kind, int level)
        {
            EnemyController e = EnemySpawner.SpawnMinion(def, near);
            if (e == null) return null;
            e.isMinion = false;
            e.isEventSpawn = true;
            e.Init(def, null, kind, null, Mathf.Clamp(level, 1, 45));
            MarkEventSpawn(e);
            e.Aggro(false);
            return e;
        }

        /// <summary>
        /// Adds the spawned enemy to eventEnemies, so it counts toward the event's remaining total
        /// and is removed by ClearEvent; failed spawns are not tracked.
        /// </summary>
        private EnemyController SpawnEventEnemy(EnemyDefinition def, Vector3 near, int level,
            EnemyController.EliteKind kind = EnemyController.EliteKind.None)
        {
            EnemyController e = SpawnLeveled(def, near, kind, level);
            if (e != null) eventEnemies.Add(e);
            return e;
        }

        /// <summary>
        /// First tries authored zone event sites 18–45 units away that are not safe, not near
        /// travel points and within 4 units of the NavMesh, scored toward the player's facing.
        /// Failing that, it tries 10 random points 18–25 units away, the first four biased forward.
        /// Returns false with the player's position when nothing fits.
        /// </summary>
        private bool FindEventCenter(PlayerController player, out Vector3 center)
        {
            Vector3 o = player.transform.position;
            ZoneInfo zone = ZoneInfo.Instance;
            if (zone != null && zone.eventSites != null && zone.eventSites.Length > 0)
            {
                Vector3 fwd = player.transform.forward;
                fwd.y = 0f;
                float bestScore = float.MinValue;
                bool found = false;
                Vector3 bestCenter = o;

                foreach (Vector3 raw in zone.eventSites)
                {
                    Vector3 off = raw - o;
                    off.y = 0f;
                    float dist = off.magnitude;
                    if (dist < 18f || dist > 45f) continue;
                    if (ZoneInfo.IsSafeAt(raw)) continue;
                    if (NearTravelPoint(raw)) continue;
                    if (!NavMesh.SamplePosition(raw, out NavMeshHit h, 4f, NavMesh.AllAreas)) continue;

                    // Score is facing alignment ×10, minus the distance from 26 ×0.3, plus up to 4
                    // random. Example: a site straight ahead at 26 units scores 10–14, one
                    // straight ahead at 40 scores 5.8–9.8, and one behind at 26 scores −10 to −6.
                    float score = Vector3.Dot(fwd.normalized, off / Mathf.Max(0.01f, dist)) * 10f
                                  - Mathf.Abs(dist - 26f) * 0.3f
                                  + Random.Range(0f, 4f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestCenter = h.position;
                        found = true;
                    }
                }
                if (found)
                {
                    center = bestCenter;
                    return true;
                }
            }

            for (int i = 0; i < 10; i++)
            {
                // Random unit direction; for i < 4 it is blended with the player's flat forward,
                // with the random part weighted by 0.6, before normalising.
                Vector2 off = Random.insideUnitCircle.normalized;
                if (i < 4)
                {
                    Vector3 f = player.transform.forward;
                    off = (new Vector2(f.x, f.z) + off * 0.6f).normalized;
                }
                if (NavMesh.SamplePosition(o + new Vector3(off.x, 0f, off.y) * Random.Range(18f, 25f),
                                           out NavMeshHit hit, 6f, NavMesh.AllAreas)
                    && !NearTravelPoint(hit.position) && !ZoneInfo.IsSafeAt(hit.position))
                {
                    // Reachability is only checked when the player's own position snaps to the
                    // NavMesh within 3 units; otherwise the sampled point is accepted without a
                    // path test.
                    if (NavMesh.SamplePosition(o, out NavMeshHit originHit, 3f, NavMesh.AllAreas))
                    {
                        if (pathScratch == null) pathScratch = new NavMeshPath();
                        if (!NavMesh.CalculatePath(originHit.position, hit.position, NavMesh.AllAreas, pathScratch) || 
                            pathScratch.status != NavMeshPathStatus.PathComplete)
                        {
                            // A partial or failed path discards this candidate, so the center is
                            // never set on a point the NavMesh cannot connect to the player.
                            continue;
                        }
                    }

                    center = hit.position;
                    return true;
                }
            }
            center = o;
            return false;
        }

        // ----- Shadow Invasion Event ------------------------------------------
        private IEnumerator ShadowIncursionRoutine()
        {
            PlayerController player = PlayerController.Instance;
            if (player == null) yield break;
            // A failed site search ends the routine before State changes and retries scheduling in
            // 30 s.
            if (!FindEventCenter(player, out eventCenter))
            {
                nextEventCheckTime = Time.time + 30f;
                yield break;
            }

            int lvl = EventLevel(player.Stats.level);
            EnemyDefinition def = PickZoneEnemy(lvl);
            // With no usable definition, the routine ends while still Idle, and the 180–270 s
            // delay set by Update stands.
            if (def == null) yield break;

            // Set before the first yield, so Update stops rolling new events from this frame on.
            State = WorldEventState.IncursionWave1;
            SoundManager.PlayAt("portal", eventCenter, 1f);
            SoundManager.Play("telegraph", 0.9f, 0.08f);
            VfxFactory.Nova(eventCenter + Vector3.up * 0.2f, new Color(0.85f, 0.2f, 0.95f), 5f, "nova");

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("GÖLGE İSTİLASI",
                    "Yakında bir gölge geçidi açıldı: dalgaları temizle, komutanı yok et!",
                    new Color(0.95f, 0.4f, 1f));
            }

            // Wave 1: 3–4 minions, up to 1 level below the event level
            int wave1Count = Random.Range(3, 5);
            for (int i = 0; i < wave1Count; i++)
            {
                // The first minion always uses def; the rest re-roll a zone enemy each time and
                // fall back to def.
                EnemyDefinition minDef = (i == 0) ? def : (PickZoneEnemy(lvl) ?? def);
                Vector3 sp = eventCenter + Random.insideUnitSphere * 3f;
                // Range(0, 2) yields 0 or 1, so minions spawn at the event level or one below.
                SpawnEventEnemy(minDef, sp, lvl - Random.Range(0, 2));
                yield return new WaitForSeconds(0.2f);
            }

            // Forces the status to show the full wave straight away.
            RefreshStatus();

            // Wait for Wave 1 to die
            while (eventEnemies.Count > 0)
            {
                // Polls every 0.5 s; the count only drops because Update prunes dead enemies. A
                // dead or missing player tears the event down with no reward.
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    ClearEvent();
                    yield break;
                }
            }

            // Wave 2: Commander summon
            State = WorldEventState.IncursionWave2;
            SoundManager.Play("boss_roar", 0.8f, 0.08f);
            VfxFactory.Nova(eventCenter + Vector3.up * 0.2f, new Color(1f, 0.3f, 0.2f), 6f, "fire");

            // Two or three escorts; unlike wave 1, they spawn in the same frame with no stagger.
            int wave2Count = Random.Range(2, 4);
            for (int i = 0; i < wave2Count; i++)
            {
                EnemyDefinition minDef = PickZoneEnemy(lvl) ?? def;
                Vector3 sp = eventCenter + Random.insideUnitSphere * 3.5f;
                SpawnEventEnemy(minDef, sp, lvl - Random.Range(0, 2));
            }

            // The commander is one level above the event, capped at 40, and its level also sets
            // the XP reward below.
            int commanderLevel = Mathf.Min(lvl + 1, 40);
            GameDatabase db = GameDatabase.Instance;
            EnemyDefinition commanderDef = db != null ? db.GetEnemy(CommanderId) : null;
            
            EnemyController commander = null;
            if (commanderDef != null && commanderDef.prefab != null)
            {
                commander = SpawnEventEnemy(commanderDef, eventCenter, commanderLevel, EnemyController.EliteKind.Commander);
            }

            if (commander == null)
            {
                // Fallback to custom commander spawn if database prefab is missing
                EnemyDefinition strongDef = PickZoneEnemy(Mathf.Min(lvl + 2, 40), true) ?? def;
                commander = SpawnEventEnemy(strongDef, eventCenter, commanderLevel, EnemyController.EliteKind.Champion);
            }

            // The banner shows the spawned enemy's own name and level.
            if (commander != null && HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("İSTİLA KOMUTANI GELDİ",
                    $"{commander.DisplayName}  ·  Sv. {commander.Level}",
                    new Color(1f, 0.35f, 0.25f));
            }

            RefreshStatus();

            // Wait for Wave 2 to finish
            while (eventEnemies.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    ClearEvent();
                    yield break;
                }
            }

            // Victory
            State = WorldEventState.Completed;
            // Completed keeps HasActiveEvent false and blocks new rolls during the 4 s pause; the
            // status text is cleared here directly.
            EventStatusText = "";
            // The 180 s gap to the next event is measured from this point.
            lastEventEnd = Time.unscaledTime;
            SoundManager.Play("quest", 1f, 0.08f);

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("İSTİLA PÜSKÜRTÜLDÜ",
                    "Zafer sandığı belirdi!",
                    new Color(1f, 0.85f, 0.25f));
            }

            // Spawn incursion epic chest
            SpawnIncursionRewardChest(eventCenter, lvl);

            // 8x Xp bonus
            if (GameManager.Instance != null)
            {
                // The reward is XpPerKill at the commander level times 8, rounded; the chest tier
                // above depends on lvl, not on the commander level.
                GameManager.Instance.AwardXp(Mathf.RoundToInt(Balance.XpPerKill(commanderLevel, 1f) * 8f));
            }

            // After the pause, the state returns to Idle without ClearEvent, since every event
            // enemy is already dead.
            yield return new WaitForSeconds(4f);
            State = WorldEventState.Idle;
            RefreshStatus();
        }

        // ----- Goblin Horde Event ---------------------------------------------
        private IEnumerator TreasureHordeRoutine()
        {
            PlayerController player = PlayerController.Instance;
            if (player == null) yield break;

            int lvl = EventLevel(player.Stats.level);
            GameDatabase db = GameDatabase.Instance;
            EnemyDefinition def = db != null ? db.GetEnemy(TreasureId) : null;
            
            // A definition without a prefab cannot spawn, so a zone enemy takes its place but
            // still gets the Treasure elite kind below.
            if (def == null || def.prefab == null)
            {
                def = PickZoneEnemy(lvl);
            }
            if (def == null) yield break;

            State = WorldEventState.GoblinHorde;
            SoundManager.Play("gold", 1f, 0.08f);

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("HAZİNE BASKINI",
                    "Gezgin hazine cinleri görüldü: kaçmadan yakala!",
                    new Color(1f, 0.85f, 0.2f));
            }

            // Spawn 2 treasure goblins near player
            for (int i = 0; i < 2; i++)
            {
                // Random point in a 9-unit sphere, flattened to the player's height, then snapped
                // to the NavMesh within 5 units; if snapping fails, the raw point is passed on.
                Vector3 sp = player.transform.position + Random.insideUnitSphere * 9f;
                sp.y = player.transform.position.y;
                if (NavMesh.SamplePosition(sp, out NavMeshHit h, 5f, NavMesh.AllAreas))
                {
                    sp = h.position;
                }
                
                SpawnEventEnemy(def, sp, lvl, EnemyController.EliteKind.Treasure);
            }

            RefreshStatus();

            // Goblins flee for max 32s, then despawn
            float timeout = Time.time + 32f;
            // Ends when both targets are killed, after 32 s, or when the player dies. A dead
            // player leaves the loop via break rather than returning, so the cleanup below always
            // runs.
            while (Time.time < timeout && eventEnemies.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    break;
                }
            }

            // Set before ClearEvent, so ClearEvent's own gap check sees a fresh time and leaves it
            // alone; ClearEvent then destroys any target still alive. The raid grants no chest or
            // XP here.
            lastEventEnd = Time.unscaledTime;
            ClearEvent();
        }

        // ----- Dragon Incursion Event -----------------------------------------
        private IEnumerator DragonIncursionRoutine()
        {
            PlayerController player = PlayerController.Instance;
            if (player == null) yield break;

            if (!FindEventCenter(player, out eventCenter))
            {
                nextEventCheckTime = Time.time + 30f;
                yield break;
            }

            int lvl = EventLevel(player.Stats.level);
            GameDatabase db = GameDatabase.Instance;
            EnemyDefinition def = PickZoneEnemy(lvl);
            if (def == null && db != null)
            {
                // Named fallbacks, used only when the zone pool gives nothing.
                def = db.GetEnemy("slime_lava") ?? db.GetEnemy("imp");
            }
            if (def == null) yield break;

            State = WorldEventState.DragonIncursion;
            SoundManager.Play("boss_roar", 0.9f, 0.08f);
            SoundManager.Play("telegraph", 0.9f, 0.08f);
            VfxFactory.Nova(eventCenter + Vector3.up * 0.2f, new Color(1f, 0.4f, 0.1f), 6f, "fire");

            // Two lava hazards placed within 3.5 units of the center on the flat plane, each
            // snapped to the NavMesh within 3 units when possible.
            for (int i = 0; i < 2; i++)
            {
                Vector2 r = Random.insideUnitCircle;
                Vector3 off = new Vector3(r.x, 0f, r.y) * 3.5f;
                Vector3 spot = eventCenter + off;
                if (NavMesh.SamplePosition(spot, out NavMeshHit hOff, 3f, NavMesh.AllAreas))
                {
                    spot = hOff.position;
                }
                EnemyHazard.Spawn(HazardKind.Lava, spot, 2.4f, 35f, 10f, lvl, null, 0f);
            }

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("EJDERHA AKINI",
                    "Kızgın lav yarıkları açıldı! Alev yaratıkları hücum ediyor!",
                    new Color(1f, 0.45f, 0.15f));
            }

            // Even-indexed wave-1 minions use this fire definition when it is found; odd ones, and
            // all of them when it is null, use zone picks.
            EnemyDefinition fireDef = db != null ? (db.GetEnemy("slime_lava") ?? db.GetEnemy("infernal_berserker")) : null;
            int wave1Count = Random.Range(3, 5);
            for (int i = 0; i < wave1Count; i++)
            {
                EnemyDefinition minDef;
                // Example with 4 minions and fireDef present: indices 0 and 2 are fire enemies, 1
                // and 3 are zone enemies.
                if (i % 2 == 0 && fireDef != null)
                {
                    minDef = fireDef;
                }
                else
                {
                    minDef = PickZoneEnemy(lvl) ?? def;
                }
                Vector2 r = Random.insideUnitCircle;
                Vector3 off = new Vector3(r.x, 0f, r.y) * 3.5f;
                Vector3 sp = eventCenter + off;
                SpawnEventEnemy(minDef, sp, lvl - Random.Range(0, 2));
                yield return new WaitForSeconds(0.2f);
            }

            RefreshStatus();

            // Wait for Wave 1 to die
            while (eventEnemies.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    ClearEvent();
                    yield break;
                }
            }

            // Wave 2: Dragon Summon
            State = WorldEventState.DragonIncursionBoss;
            SoundManager.Play("boss_roar", 1.1f, 0.08f);
            VfxFactory.Nova(eventCenter + Vector3.up * 0.2f, new Color(1f, 0.2f, 0.05f), 7f, "fire");

            EnemyDefinition bossDef = db != null ? db.GetEnemy("magma_drake") : null;
            // The boss sits two levels above the event, capped at 40.
            int bossLvl = Mathf.Min(lvl + 2, 40);
            // Fallback chain: the named magma drake, then the strongest zone enemy near bossLvl,
            // then def; always spawned with the Commander kind.
            EnemyController boss = SpawnEventEnemy(bossDef ?? PickZoneEnemy(bossLvl, true) ?? def,
                eventCenter, bossLvl, EnemyController.EliteKind.Commander);

            int wave2Count = Random.Range(2, 4);
            for (int i = 0; i < wave2Count; i++)
            {
                Vector2 r = Random.insideUnitCircle;
                Vector3 off = new Vector3(r.x, 0f, r.y) * 4f;
                Vector3 sp = eventCenter + off;
                // Escorts are exactly one level below the event and spawn without a stagger.
                SpawnEventEnemy(fireDef ?? PickZoneEnemy(lvl) ?? def, sp, lvl - 1);
            }

            if (HUD.Instance != null)
            {
                // bossLvl is shown even if the spawn failed, with a fixed name in that case.
                HUD.Instance.ShowBanner("MAGMA EJDERHASI İNDİ!",
                    $"{(boss != null ? boss.DisplayName : "Magma Ejderhası")}  ·  Sv. {bossLvl}",
                    new Color(1f, 0.25f, 0.1f));
            }

            RefreshStatus();

            // Wait for Wave 2 to finish
            while (eventEnemies.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    ClearEvent();
                    yield break;
                }
            }

            // Victory
            State = WorldEventState.Completed;
            EventStatusText = "";
            lastEventEnd = Time.unscaledTime;
            SoundManager.Play("quest", 1f, 0.08f);

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("EJDERHA AKINI PÜSKÜRTÜLDÜ",
                    "Alev Zafer Sandığı belirdi ve Ejderha Pulu düştü!",
                    new Color(1f, 0.85f, 0.2f));
            }

            // Spawn custom dragon reward chest
            ChestTier dragonTier = lvl >= 25 ? ChestTier.Epic : ChestTier.Rare;
            // The chest is Epic from event level 25 and Rare below; the incursion chest switches
            // at 15 instead.
            WorldChest.SpawnRuntimeChest(eventCenter, dragonTier, lvl, "DragonIncursionChest");
            VfxFactory.Nova(eventCenter + Vector3.up * 0.2f, new Color(1f, 0.8f, 0.2f), 5f, "gold");

            // Drop dragon materials
            LootManager.SpawnMaterial("mat_dragon_scale", Random.Range(2, 4), eventCenter + Vector3.up * 0.5f);

            // 10x Xp award
            if (GameManager.Instance != null)
            {
                // Ten times the per-kill XP at the boss level, rounded.
                GameManager.Instance.AwardXp(Mathf.RoundToInt(Balance.XpPerKill(bossLvl, 1f) * 10f));
            }

            yield return new WaitForSeconds(4f);
            State = WorldEventState.Idle;
            RefreshStatus();
        }

        // ----- Blood Moon Event -----------------------------------------------
        private IEnumerator BloodMoonRoutine()
        {
            PlayerController player = PlayerController.Instance;
            if (player == null) yield break;

            int lvl = EventLevel(player.Stats.level);
            GameDatabase db = GameDatabase.Instance;
            // Named stalker first, with a zone enemy as the fallback.
            EnemyDefinition stalkerDef = db != null ? db.GetEnemy("crypt_stalker") : null;
            
            if (stalkerDef == null)
            {
                stalkerDef = PickZoneEnemy(lvl);
            }
            if (stalkerDef == null) yield break;

            State = WorldEventState.BloodMoon;
            SoundManager.Play("boss_roar", 0.75f, 0.08f);
            SoundManager.Play("curse", 1.0f, 0.08f);
            // The effect is centred on the player; the blood moon never calls FindEventCenter.
            VfxFactory.Nova(player.transform.position + Vector3.up * 0.2f, new Color(0.9f, 0.1f, 0.15f), 8f, "nova");

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner("KANLI AY TUTULMASI",
                    "Gökyüzü kızıla büründü! Karanlık takipçiler pusudan çıktı, Çift Deneyim Aktif!",
                    new Color(0.95f, 0.2f, 0.25f));
            }

            // Spawn 4-5 stalkers (one elite) around the player
            int spawnCount = Random.Range(4, 6);
            for (int i = 0; i < spawnCount; i++)
            {
                // A normalised direction times 10–16 places the stalkers on a ring around the
                // player rather than inside it; each point is snapped to the NavMesh within 5
                // units if possible.
                Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(10f, 16f);
                Vector3 spawnPos = player.transform.position + new Vector3(offset.x, 0f, offset.y);
                spawnPos.y = player.transform.position.y;
                if (NavMesh.SamplePosition(spawnPos, out NavMeshHit h, 5f, NavMesh.AllAreas))
                {
                    spawnPos = h.position;
                }

                // Only the first stalker is Elite.
                EnemyController.EliteKind kind = (i == 0) ? EnemyController.EliteKind.Pack : EnemyController.EliteKind.None;
                SpawnEventEnemy(stalkerDef, spawnPos, lvl, kind);
                yield return new WaitForSeconds(0.15f);
            }

            RefreshStatus();

            // Wait up to 40s for event to finish
            float timeout = Time.time + 40f;
            // Ends when all stalkers are dead or after 40 s. Like the raid, it uses break rather
            // than return, so the end handling runs.
            while (Time.time < timeout && eventEnemies.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
                if (player == null || player.IsDead)
                {
                    break;
                }
            }

            lastEventEnd = Time.unscaledTime;
            // The XP reward is granted whenever the player is alive at the end, whether the
            // stalkers were killed or the timer ran out. Example: XpPerKill(lvl, 1) × 6, rounded.
            if (player != null && !player.IsDead)
            {
                if (HUD.Instance != null)
                {
                    HUD.Instance.ShowBanner("KANLI AY ÇEKİLDİ",
                        "Gölge sisleri dağıldı.",
                        new Color(0.85f, 0.75f, 1.0f));
                }
                SoundManager.Play("quest", 0.8f, 0.08f);

                // Reward bonus 6x Xp
                if (GameManager.Instance != null)
                {
                    GameManager.Instance.AwardXp(Mathf.RoundToInt(Balance.XpPerKill(lvl, 1f) * 6f));
                }
            }

            ClearEvent();
        }

        /// <summary>
        /// Destroys live event enemies and removes them from the static set, then resets to Idle
        /// with the status cleared; enemies already dead are not destroyed here.
        /// </summary>
        private void ClearEvent()
        {
            foreach (EnemyController e in eventEnemies)
            {
                if (e != null && !e.IsDead)
                {
                    ForgetEventSpawn(e);
                    Destroy(e.gameObject);
                }
            }
            eventEnemies.Clear();
            State = WorldEventState.Idle;
            EventStatusText = "";
            // Forces the next status refresh.
            lastShownCount = -1;
            // Moves lastEventEnd forward only when it was unset or older than 180 s, so a time a
            // routine already stamped is kept. Example: stamped at 500 s and cleared at 500 s, the
            // difference is 0 and the stamp stays; cleared at 400 s with the last end at 100 s, it
            // records 400.
            if (lastEventEnd < 0f || Time.unscaledTime - lastEventEnd > MinGapBetweenEvents)
            {
                lastEventEnd = Time.unscaledTime;
            }
        }

        private void SpawnIncursionRewardChest(Vector3 pos, int level)
        {
            // Epic from level 15 and Rare below; a gold nova marks the spot.
            ChestTier tier = level >= 15 ? ChestTier.Epic : ChestTier.Rare;
            WorldChest.SpawnRuntimeChest(pos, tier, level, "IncursionRewardChest");
            VfxFactory.Nova(pos + Vector3.up * 0.2f, new Color(1f, 0.85f, 0.2f), 5f, "gold");
        }
    }
}
