/*
 * Tracks one main story quest, up to three side quests and one repeatable bounty. It advances them
 * from kill, talk and position reports and pays experience, gold and items on turn-in. Other game
 * systems call ReportKill and ReportTalk, while Update polls the player's position four times a
 * second for travel and camp objectives. Every state change goes through Changed, which dirties
 * the cached tracker text and raises OnChanged, and most changes then ask GameManager for a save.
 * Quest definitions come from GameDatabase and only ids and counters are stored here, so side
 * quests are looked up through Def each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    public class QuestManager : MonoBehaviour
    {
        public static QuestManager Instance { get; private set; }

        /// <summary>
        /// The main-chain quest in progress, or null. kills holds its counter; talk and location
        /// objectives set that counter straight to requiredKills.
        /// </summary>
        public QuestDefinition active;
        public int kills;
        /// <summary>
        /// Ids of completed main and side quests; IsFinished, chain repair and side-quest gates all
        /// read this list.
        /// </summary>
        public List<string> finished = new List<string>();
        /// <summary>
        /// Accepted side quests, each stored as an id plus a counter; AcceptSide caps the list at
        /// MaxSideQuests and PruneSides enforces the cap again.
        /// </summary>
        public List<SideQuest> sides = new List<SideQuest>();
        /// <summary>
        /// Keys switched off through SetTracked, either quest ids or BountyKey; a key absent from
        /// the list counts as tracked, so ending quests remove their key.
        /// </summary>
        public List<string> untracked = new List<string>();
        /// <summary>
        /// Reset to a fresh inactive Bounty rather than null after reset, turn-in and abandon; an
        /// inactive bounty means none is held.
        /// </summary>
        public Bounty bounty = new Bounty();
        public const int MaxSideQuests = 3;
        public const string BountyKey = "__bounty";
        /// <summary>
        /// UTC tick count before which no new bounty is offered; zero makes one available at once.
        /// </summary>
        public long bountyNextTicks;

        [Serializable]
        public class SideQuest
        {
            public string id;
            public int kills;
        }

        [Serializable]
        public class Bounty
        {
            public string enemyId;
            public string enemyName;
            public int required;
            public int kills;
            public int rewardGold;
            public int rewardXp;
            public bool active;
            public string zoneScene;
            public string zoneName;
            public int level;
            public bool rewardItem;
        }
        private const double BountyCooldownMinutes = 3d;
        public bool BountyAvailable
        {
            get
            {
                long now = DateTime.UtcNow.Ticks;
                long cap = TimeSpan.FromMinutes(BountyCooldownMinutes).Ticks;
                // A stored deadline more than three minutes ahead is pulled back to now plus three
                // minutes, so the wait never exceeds one cooldown; the getter writes this back
                // into bountyNextTicks.
                if (bountyNextTicks - now > cap) bountyNextTicks = now + cap;
                return !bounty.active && now >= bountyNextTicks;
            }
        }
        public int BountyMinutesLeft
        {
            get
            {
                // Negative remainders clamp to zero; 90 seconds left is 1.5 minutes, which
                // CeilToInt reports as 2.
                TimeSpan left = new TimeSpan(Math.Max(0L, bountyNextTicks - DateTime.UtcNow.Ticks));
                return Mathf.Max(0, Mathf.CeilToInt((float)left.TotalMinutes));
            }
        }
        public bool CanTurnInBounty => bounty != null && bounty.active && bounty.kills >= bounty.required;

        public event Action OnChanged;

        /// <summary>
        /// OnDestroy clears Instance only when it still points at this component, so a newer
        /// manager's reference survives.
        /// </summary>
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Single funnel for state changes: the tracker text is rebuilt on its next read and
        /// listeners are told.
        /// </summary>
        private void Changed()
        {
            trackerDirty = true;
            OnChanged?.Invoke();
        }

        public void NotifyChanged() { Changed(); }

        /// <summary>
        /// Clears all progress; a bountyNextTicks of zero makes a bounty available immediately.
        /// </summary>
        public void ResetForNewCharacter()
        {
            active = null;
            kills = 0;
            finished.Clear();
            sides.Clear();
            untracked.Clear();
            bounty = new Bounty();
            bountyNextTicks = 0;
            Changed();
        }

        /// <summary>
        /// Marks every story quest before the active one, walking the nextQuest chain from
        /// db.quests[0]. With chain A→B→C and C active, A and B join finished and 2 is returned.
        /// Both walks stop after 256 steps, so a looping chain still ends.
        /// </summary>
        public int RepairStoryChain()
        {
            var db = GameDatabase.Instance;
            if (active == null || db == null || db.quests == null || db.quests.Count == 0) return 0;
            QuestDefinition first = db.quests[0];
            int guard = 0;
            QuestDefinition walk = first;
            while (walk != null && walk != active && guard++ < 256) walk = walk.nextQuest;
            // walk equals active only when the first walk actually reached it; a null end or the
            // step limit returns 0 and changes nothing.
            if (walk != active) return 0;
            int marked = 0;
            walk = first;
            guard = 0;
            while (walk != null && walk != active && guard++ < 256)
            {
                if (!finished.Contains(walk.id))
                {
                    finished.Add(walk.id);
                    marked++;
                }
                walk = walk.nextQuest;
            }
            if (marked > 0)
            {
                Debug.Log($"Quests: {marked} story quest(s) before '{active.id}' marked finished (older save)");
                Changed();
            }
            return marked;
        }

        private static string CurrentScene => SceneManager.GetActiveScene().name;

        private static void RequestSave()
        {
            if (GameManager.Instance != null) GameManager.Instance.RequestSave();
        }

        private static void RequestSaveNow()
        {
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
        }

        /// <summary>
        /// Bounty targets must be camp monsters and never of the Exploder behaviour.
        /// </summary>
        private static bool Huntable(EnemyDefinition d)
        {
            return ProgressionConfig.IsCampMonster(d) && d.behaviour != Behaviour.Exploder;
        }

        /// <summary>
        /// Collects distinct enemy definitions from every spawner found, covering both the
        /// spawner's own definition and those of its members, and skips nulls.
        /// </summary>
        private static List<EnemyDefinition> LiveCampMonsters()
        {
            var list = new List<EnemyDefinition>();
            foreach (var s in UnityEngine.Object.FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None))
            {
                if (s == null) continue;
                if (s.definition != null && !list.Contains(s.definition)) list.Add(s.definition);
                if (s.members != null)
                    foreach (var m in s.members)
                        if (m != null && m.definition != null && !list.Contains(m.definition)) list.Add(m.definition);
            }
            return list;
        }

        /// <summary>
        /// Builds an inactive bounty or returns null when no candidate exists. The level is clamped
        /// to 1..40 and the target zone comes from ZoneDirectory.ZoneForLevel.
        /// </summary>
        public Bounty GenerateBounty(int playerLevel)
        {
            var db = GameDatabase.Instance;
            if (db == null) return null;
            int lvl = Mathf.Clamp(playerLevel, 1, 40);
            string localId = ZoneDirectory.ZoneForLevel(lvl);
            string scene = localId;
            var pool = new List<EnemyDefinition>();
            // Fallback order: if the zone is the current scene, live monsters from five levels
            // below to three above, then any live huntable one; then ProgressionConfig's list for
            // the zone with the same window; then any live monster here; finally database enemies
            // from four below to two above.
            if (scene == CurrentScene)
            {
                var live = LiveCampMonsters();
                foreach (var d in live)
                    if (Huntable(d) && d.level >= lvl - 5 && d.level <= lvl + 3) pool.Add(d);
                if (pool.Count == 0)
                    foreach (var d in live)
                        if (Huntable(d)) pool.Add(d);
            }
            var pc = ProgressionConfig.Instance;
            if (pool.Count == 0 && pc != null)
            {
                var save = pc.ZoneEnemies(scene);
                foreach (var d in save) if (Huntable(d) && d.level >= lvl - 5 && d.level <= lvl + 3) pool.Add(d);
                if (pool.Count == 0) foreach (var d in save) if (Huntable(d)) pool.Add(d);
            }
            if (pool.Count == 0)
            {
                foreach (var d in LiveCampMonsters()) if (Huntable(d)) pool.Add(d);
                // Only this fallback moves the bounty to the current scene, so zoneScene names the
                // scene that actually holds those monsters.
                if (pool.Count > 0) scene = CurrentScene;
            }
            if (pool.Count == 0)
                foreach (var d in db.enemies) if (Huntable(d) && d.level >= lvl - 4 && d.level <= lvl + 2) pool.Add(d);
            if (pool.Count == 0) return null;

            var e = pool[UnityEngine.Random.Range(0, pool.Count)];
            // Unity's integer Random.Range excludes its upper bound, so swarms need 12 to 18 kills
            // and other enemies need 6 to 10.
            int need = e.swarm ? UnityEngine.Random.Range(12, 19) : UnityEngine.Random.Range(6, 11);
            // Swarm rewards are priced as if fewer kills were needed: 15 required gives
            // round(8.25) = 8.
            int killsNeed = e.swarm ? Mathf.RoundToInt(need * 0.55f) : need;
            // rewardGold rounds to a multiple of five and adds 20; with GoldPerKill 4 and 8 kills,
            // 4*8*2.5/5 = 16, so 16*5+20 = 100. rewardXp is a share of XpToNext that grows by
            // 0.012 per kill; with XpToNext 1000 and 8 kills, 1000*0.176 = 176.
            return new Bounty
            {
                enemyId = e.id,
                enemyName = e.displayName,
                required = need,
                kills = 0,
                level = lvl,
                zoneScene = scene,
                zoneName = ZoneDirectory.DisplayName(scene),
                rewardItem = true,
                rewardGold = Mathf.RoundToInt(Balance.GoldPerKill(lvl) * killsNeed * 2.5f / 5f) * 5 + 20,
                rewardXp = Mathf.RoundToInt(Balance.XpToNext(lvl) * (0.08f + 0.012f * killsNeed)),
                active = false,
            };
        }

        /// <summary>
        /// Replaces any held bounty and restarts its count; the bounty key is tracked again so it
        /// shows in the tracker.
        /// </summary>
        public void AcceptBounty(Bounty b)
        {
            if (b == null) return;
            bounty = b;
            bounty.active = true;
            bounty.kills = 0;
            untracked.Remove(BountyKey);
            Changed();
            if (HUD.Instance != null) HUD.Instance.Notify("İlan alındı: " + b.required + " " + b.enemyName + (string.IsNullOrEmpty(b.zoneName) ? "" : " (" + b.zoneName + ")"), new Color(1f, 0.9f, 0.5f));
            SoundManager.Play("quest");
            RequestSave();
        }

        public void TurnInBounty(PlayerController player)
        {
            // Does nothing until the kill count reaches required.
            if (!CanTurnInBounty || player == null) return;
            GrantXp(player, bounty.rewardXp);
            // GoldFind acts as a percentage bonus: 100 base gold with GoldFind 25 pays 125.
            float goldBonus = 1f + (player.Stats != null ? player.Stats.GoldFind / 100f : 0f);
            int gold = Mathf.RoundToInt(bounty.rewardGold * goldBonus);
            player.Inventory.AddGold(gold);
            string itemLine = "";
            if (bounty.rewardItem)
            {
                // The reward item is at least Magic with a 1.6 luck factor; if the inventory is
                // full, it is dropped at the player's feet instead.
                var item = RandomRewardItem(player, Mathf.Max(1, player.Stats.level), Rarity.Magic, 1.6f);
                if (item != null)
                {
                    itemLine = ", " + item.Name;
                    if (!player.Inventory.TryAdd(item)) LootManager.SpawnItem(item, player.transform.position);
                    else if (HUD.Instance != null) HUD.Instance.NotifyLoot(item);
                }
            }
            if (HUD.Instance != null) HUD.Instance.Notify($"İlan tamamlandı: +{bounty.rewardXp} TP, +{gold} altın{itemLine}", new Color(1f, 0.9f, 0.5f));
            SoundManager.Play("quest");
            // The held bounty is cleared and the next offer waits three minutes from now.
            bounty = new Bounty();
            bountyNextTicks = DateTime.UtcNow.AddMinutes(BountyCooldownMinutes).Ticks;
            Changed();
            RequestSaveNow();
        }

        /// <summary>
        /// Draws an equippable item whose level requirement lies from eight below up to the given
        /// level; at level 12 that spans 4 to 12. If that pool is empty, it falls back to any
        /// equippable item at or below the level. The pick is adapted to the player's class, and if
        /// the adapted item needs a higher level, null is returned with no reroll.
        /// </summary>
        public static ItemInstance RandomRewardItem(PlayerController player, int level, Rarity floor, float luck)
        {
            var db = GameDatabase.Instance;
            if (db == null) return null;
            var classDef = player != null && player.Stats != null ? player.Stats.classDef : null;
            var pool = new List<ItemDefinition>();
            foreach (var d in db.items)
            {
                if (d == null || !d.IsEquippable || d.levelReq > level || d.levelReq < level - 8) continue;
                pool.Add(d);
            }
            if (pool.Count == 0)
                foreach (var d in db.items)
                    if (d != null && d.IsEquippable && d.levelReq <= level) pool.Add(d);
            if (pool.Count == 0) return null;
            var pick = ClassLoot.Adapt(pool[UnityEngine.Random.Range(0, pool.Count)], classDef);
            if (pick == null || pick.levelReq > level) return null;
            return ItemGenerator.CreateWithFloor(pick, level, floor, luck);
        }

        public bool IsFinished(QuestDefinition q)
        {
            return q != null && finished.Contains(q.id);
        }

        public bool CanTurnIn => active != null && kills >= active.requiredKills;

        /// <summary>
        /// Returns true for any unfinished quest. The warning is filled only when the recommended
        /// level is more than two above the player's, for example 8 at level 5, and it never blocks
        /// accepting.
        /// </summary>
        public bool CanAccept(QuestDefinition q, out string warning)
        {
            warning = "";
            var p = PlayerController.Instance;
            int lv = p != null && p.Stats != null ? p.Stats.level : 1;
            if (q != null && q.recommendedLevel > lv + 2)
                warning = $"Önerilen seviye {q.recommendedLevel} (sen {lv}). Zorlanabilirsin.";
            return q != null && !IsFinished(q);
        }

        /// <summary>
        /// Three tiers: more than two levels above the player, above the player, or otherwise. At
        /// level 5, recommendations of 8, 6 and 5 get the first, second and third colour. A
        /// recommendation of 1 or lower gets no tag.
        /// </summary>
        public static string LevelTag(QuestDefinition q)
        {
            if (q == null || q.recommendedLevel <= 1) return "";
            var p = PlayerController.Instance;
            int lv = p != null && p.Stats != null ? p.Stats.level : 1;
            string color = q.recommendedLevel > lv + 2 ? "#FF7A60" : (q.recommendedLevel > lv ? "#FFD27A" : "#9BD49B");
            return $"<color={color}>(Sv. {q.recommendedLevel})</color>";
        }

        /// <summary>
        /// Replaces any current main quest without a check and resets the counter. The location
        /// check runs at once, so a travel objective for the scene the player already stands in
        /// completes on accept.
        /// </summary>
        public void Accept(QuestDefinition q)
        {
            if (q == null || IsFinished(q)) return;
            active = q;
            kills = 0;
            string warn;
            CanAccept(q, out warn);
            if (HUD.Instance != null)
            {
                HUD.Instance.Notify("Görev alındı: " + q.title, new Color(1f, 0.9f, 0.5f));
                if (!string.IsNullOrEmpty(warn)) HUD.Instance.Notify(warn, new Color(1f, 0.6f, 0.45f));
            }
            SoundManager.Play("quest");
            CheckLocationObjectives(true);
            Changed();
            RequestSave();
        }

        public void ReportKill(string enemyId)
        {
            ReportKill(enemyId, Vector3.zero, false, false);
        }

        /// <summary>
        /// Feeds one kill to the bestiary, the bounty, the main quest and every side quest, then
        /// saves once if any of them moved. The one-argument overload passes a zero position, which
        /// suppresses the collect floating text.
        /// </summary>
        public void ReportKill(string enemyId, Vector3 position, bool eventSpawn, bool isBoss)
        {
            bool progressed = false;
            if (RecordBestiaryKill(enemyId)) progressed = true;

            if (bounty != null && bounty.active && bounty.enemyId == enemyId && bounty.kills < bounty.required)
            {
                bounty.kills++;
                if (bounty.kills >= bounty.required && HUD.Instance != null)
                    HUD.Instance.Notify("İlan tamamlandı! Ödül panosuna dön (Gölgeköy).", new Color(0.5f, 1f, 0.5f));
                progressed = true;
            }
            var q = active;
            if (q != null && kills < q.requiredKills)
            {
                if (KillCounts(q, enemyId, position, eventSpawn, isBoss))
                {
                    kills++;
                    progressed = true;
                    // OnObjectiveComplete may turn the quest in and accept the next one, so active
                    // can change here; q keeps the quest that received the kill.
                    if (kills >= q.requiredKills) OnObjectiveComplete();
                }
            }
            // Finished sides are completed after the loop because OnSideComplete can turn a side
            // in, which removes it from sides while the loop is still indexing the list.
            List<SideQuest> done = null;
            for (int i = 0; i < sides.Count; i++)
            {
                var s = sides[i];
                var d = Def(s);
                if (d == null || s.kills >= d.requiredKills) continue;
                if (KillCounts(d, enemyId, position, eventSpawn, isBoss))
                {
                    s.kills++;
                    progressed = true;
                    if (s.kills >= d.requiredKills) (done ?? (done = new List<SideQuest>())).Add(s);
                }
            }
            if (done != null) foreach (var s in done) OnSideComplete(s);

            if (progressed)
            {
                Changed();
                RequestSave();
            }
        }

        /// <summary>
        /// Returns true only when Bestiary.Record returns true for a known enemy. Each zone whose
        /// bestiary is complete, not yet rewarded and lists this kind then pays out once. The zone
        /// is marked rewarded before payment, and the reward level is the top of its level band.
        /// </summary>
        private bool RecordBestiaryKill(string enemyId)
        {
            var db = GameDatabase.Instance;
            var def = db != null ? db.GetEnemy(enemyId) : null;
            if (def == null) return false;
            if (!Bestiary.Record(enemyId)) return false;

            if (HUD.Instance != null) HUD.Instance.Notify("Ansiklopediye eklendi: " + def.displayName,
                new Color(0.8f, 0.75f, 0.6f));

            var player = PlayerController.Instance;
            foreach (string zone in ZoneDirectory.Scenes)
            {
                if (Bestiary.ZoneRewarded(zone)) continue;
                if (!Bestiary.ZoneComplete(zone)) continue;
                bool member = false;
                foreach (var d in Bestiary.ZoneKinds(zone)) if (d == def) { member = true; break; }
                if (!member) continue;

                Bestiary.MarkZoneRewarded(zone);
                int lvl = Mathf.Max(1, ZoneDirectory.LevelBand(zone).y);
                int xp = Balance.QuestXp(lvl, 0.6f);
                int gold = Balance.QuestGold(lvl, 30f);
                if (player != null)
                {
                    GrantXp(player, xp);
                    if (player.Inventory != null) player.Inventory.AddGold(gold);
                }
                if (HUD.Instance != null)
                {
                    HUD.Instance.ShowBanner("ANSİKLOPEDİ TAMAMLANDI",
                        ZoneDirectory.DisplayName(zone), new Color(0.95f, 0.8f, 0.45f));
                    HUD.Instance.Notify($"Bölgenin bütün canavarlarını tanıdın: +{xp} TP, +{gold} Altın",
                        new Color(1f, 0.9f, 0.5f));
                }
                SoundManager.Play("quest");
            }
            return true;
        }

        /// <summary>
        /// Decides whether one kill counts for one quest. Camp-clear and boss objectives ignore
        /// event spawns. KillAny takes any non-boss kill in the quest's zone, or anywhere when no
        /// zone is set. Collect counts only on a random roll under collectChance. Every other
        /// objective never counts kills.
        /// </summary>
        private bool KillCounts(QuestDefinition q, string enemyId, Vector3 position, bool eventSpawn, bool isBoss)
        {
            switch (q.objective)
            {
                case QuestObjective.Kill:
                    return q.Counts(enemyId);
                case QuestObjective.ClearCamp:
                    return q.Counts(enemyId) && !eventSpawn;
                case QuestObjective.KillBoss:
                    return q.Counts(enemyId) && !eventSpawn;
                case QuestObjective.KillAny:
                    return !isBoss && (string.IsNullOrEmpty(q.zoneScene) || q.zoneScene == CurrentScene);
                case QuestObjective.Collect:
                    if (!q.Counts(enemyId) || UnityEngine.Random.value >= q.collectChance) return false;
                    if (HUD.Instance != null && position != Vector3.zero)
                        HUD.Instance.ShowFloatingText(position + Vector3.up * 1.8f,
                            "+1 " + q.collectItemName, new Color(1f, 0.9f, 0.5f), 22f);
                    SoundManager.Play("loot_drop", 0.5f);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Completes matching talk objectives, compared ignoring case, for the main quest and all
        /// sides at once. Sides are gathered first because completing one may remove it from sides
        /// during the foreach.
        /// </summary>
        public void ReportTalk(string role)
        {
            var q = active;
            if (q != null && q.objective == QuestObjective.Talk && kills < q.requiredKills
                && string.Equals(q.targetEnemyId, role, StringComparison.OrdinalIgnoreCase))
            {
                kills = q.requiredKills;
                OnObjectiveComplete();
                Changed();
            }
            List<SideQuest> done = null;
            foreach (var s in sides)
            {
                var d = Def(s);
                if (d == null || d.objective != QuestObjective.Talk || s.kills >= d.requiredKills) continue;
                if (!string.Equals(d.targetEnemyId, role, StringComparison.OrdinalIgnoreCase)) continue;
                s.kills = d.requiredKills;
                (done ?? (done = new List<SideQuest>())).Add(s);
            }
            if (done != null)
            {
                foreach (var s in done) OnSideComplete(s);
                Changed();
            }
        }

        public void ReportPickup(string defId, int quantity) { }

        /// <summary>
        /// An auto-complete quest is turned in immediately when a player exists; otherwise the
        /// player is told to return and the game saves at once.
        /// </summary>
        private void OnObjectiveComplete()
        {
            var q = active;
            if (q == null) return;
            var p = PlayerController.Instance;
            if (q.autoComplete && p != null) { TurnIn(p); return; }
            if (HUD.Instance != null)
                HUD.Instance.Notify("Görev tamamlandı! " + (string.IsNullOrEmpty(q.giverName) ? "Görev vericiye" : q.giverName + "'e") + " dön.", new Color(0.5f, 1f, 0.5f));
            SoundManager.Play("quest", 0.8f);
            RequestSaveNow();
        }

        /// <summary>
        /// Order matters here. The side-offer count is taken before the quest joins finished, so
        /// AnnounceNewSides reports only offers this completion unlocked. finished is also updated
        /// before the next quest is checked. A next quest that is already finished is neither
        /// accepted nor announced.
        /// </summary>
        public void TurnIn(PlayerController player)
        {
            if (!CanTurnIn || player == null) return;
            var q = active;
            int sidesBefore = AvailableSideCount();
            if (!finished.Contains(q.id)) finished.Add(q.id);
            active = null;
            kills = 0;
            untracked.Remove(q.id);
            GrantRewards(q, player, "GÖREV TAMAMLANDI");
            QuestDefinition next = q.nextQuest;
            if (HUD.Instance != null)
            {
                if (next != null && next.chapter != q.chapter)
                    HUD.Instance.Notify("Bölüm tamamlandı: " + QuestDefinition.ChapterName(q.chapter) + ". Sıradaki: " + QuestDefinition.ChapterName(next.chapter), new Color(1f, 0.85f, 0.4f));
                AnnounceNewSides(sidesBefore);
            }
            if (next != null && !IsFinished(next))
            {
                if (q.autoAcceptNext) Accept(next);
                else if (HUD.Instance != null) HUD.Instance.Notify("Yeni görev hazır: " + next.title, new Color(1f, 0.9f, 0.5f));
            }
            Changed();
            RequestSaveNow();
        }

        /// <summary>
        /// The quest's reward rarity is capped for the given level; the one-argument form uses the
        /// player's level, with a minimum of 1.
        /// </summary>
        public static Rarity RewardRarity(QuestDefinition q, int level)
        {
            return ItemGenerator.CapRarity(q.rewardRarity, level);
        }

        public static Rarity RewardRarity(QuestDefinition q)
        {
            var p = PlayerController.Instance;
            return RewardRarity(q, p != null && p.Stats != null ? Mathf.Max(1, p.Stats.level) : 1);
        }

        /// <summary>
        /// Pays XP, gold and an optional item, which is first swapped for a class-wearable variant
        /// at the player's level. An item that doesn't fit in the inventory is spawned at the
        /// player's position.
        /// </summary>
        private static void GrantRewards(QuestDefinition q, PlayerController player, string banner)
        {
            GrantXp(player, q.rewardXp);
            if (player.Inventory != null) player.Inventory.AddGold(q.rewardGold);
            if (q.rewardItem != null)
            {
                int lvl = Mathf.Max(1, player.Stats.level);
                var variant = ClassLoot.WearableVariant(q.rewardItem, lvl, player.Stats.classDef);
                var item = ItemGenerator.Create(variant, lvl, RewardRarity(q, lvl), 1f);
                if (item != null)
                {
                    if (player.Inventory == null || !player.Inventory.TryAdd(item)) LootManager.SpawnItem(item, player.transform.position);
                    else if (HUD.Instance != null) HUD.Instance.NotifyLoot(item);
                    if (item.rarity == Rarity.Legendary)
                        LootLedger.RecordDrop(Rarity.Legendary, 40);
                }
            }
            if (HUD.Instance != null)
            {
                HUD.Instance.ShowBanner(banner, q.title, new Color(1f, 0.85f, 0.4f));
                HUD.Instance.Notify($"+{q.rewardXp} TP, +{q.rewardGold} Altın", new Color(1f, 0.9f, 0.5f));
            }
            SoundManager.Play("quest");
        }

        /// <summary>
        /// Resolves a side quest's stored id; returns null when the database is missing or the id
        /// is unknown.
        /// </summary>
        public static QuestDefinition Def(SideQuest s)
        {
            if (s == null || GameDatabase.Instance == null) return null;
            return GameDatabase.Instance.GetQuest(s.id);
        }

        public static bool SideDone(SideQuest s)
        {
            var d = Def(s);
            return d != null && s.kills >= d.requiredKills;
        }

        public bool HasSide(QuestDefinition q)
        {
            if (q == null) return false;
            foreach (var s in sides) if (s.id == q.id) return true;
            return false;
        }

        private static int PlayerLevel
        {
            get
            {
                var p = PlayerController.Instance;
                return p != null && p.Stats != null ? p.Stats.level : 1;
            }
        }

        /// <summary>
        /// Returns the first eligible side quest for the role in database order, or null. A giver
        /// offers nothing while the player holds any side quest from that role. A quest also needs
        /// its requires quest and story gate finished and a minLevel at or below the player's
        /// level.
        /// </summary>
        public QuestDefinition SideOfferFor(string role)
        {
            var db = GameDatabase.Instance;
            if (db == null || string.IsNullOrEmpty(role)) return null;
            int lvl = PlayerLevel;
            foreach (var s in sides)
            {
                var d = Def(s);
                if (d != null && d.giverRole == role) return null;
            }
            foreach (var q in db.sideQuests)
            {
                if (q == null || q.giverRole != role) continue;
                if (IsFinished(q) || HasSide(q)) continue;
                if (q.requires != null && !IsFinished(q.requires)) continue;
                if (q.storyGate != null && !IsFinished(q.storyGate)) continue;
                if (q.minLevel > lvl) continue;
                return q;
            }
            return null;
        }

        /// <summary>
        /// Prefers a finished side quest from the role so that turn-in comes first; otherwise
        /// returns the first one held, or null.
        /// </summary>
        public SideQuest SideFrom(string role)
        {
            SideQuest first = null;
            foreach (var s in sides)
            {
                var d = Def(s);
                if (d == null || d.giverRole != role) continue;
                if (SideDone(s)) return s;
                if (first == null) first = s;
            }
            return first;
        }

        /// <summary>
        /// Counts distinct giver roles that currently have an offer, not eligible quests, since
        /// SideOfferFor yields at most one per role.
        /// </summary>
        public int AvailableSideCount()
        {
            var db = GameDatabase.Instance;
            if (db == null) return 0;
            var roles = new HashSet<string>();
            foreach (var q in db.sideQuests)
                if (q != null && !string.IsNullOrEmpty(q.giverRole)) roles.Add(q.giverRole);
            int n = 0;
            foreach (string r in roles)
                if (SideOfferFor(r) != null) n++;
            return n;
        }

        /// <summary>
        /// Counts side quests that are neither held nor finished and are still waiting on their
        /// story gate.
        /// </summary>
        public int StoryLockedSideCount()
        {
            var db = GameDatabase.Instance;
            if (db == null) return 0;
            int n = 0;
            foreach (var q in db.sideQuests)
            {
                if (q == null || IsFinished(q) || HasSide(q)) continue;
                if (q.storyGate != null && !IsFinished(q.storyGate)) n++;
            }
            return n;
        }

        /// <summary>
        /// The active quest's chapter, otherwise the chapter of the first unfinished quest in
        /// database order; 8 when every main quest is finished or no database exists.
        /// </summary>
        public int CurrentChapter
        {
            get
            {
                if (active != null) return active.chapter;
                var db = GameDatabase.Instance;
                if (db != null)
                    foreach (var q in db.quests)
                        if (q != null && !IsFinished(q)) return q.chapter;
                return 8;
            }
        }

        /// <summary>
        /// before is a count taken ahead of a completion; two or more new offers use the plural
        /// message.
        /// </summary>
        private void AnnounceNewSides(int before)
        {
            int now = AvailableSideCount();
            if (now > before && HUD.Instance != null)
                HUD.Instance.Notify((now - before) == 1
                    ? "Yeni bir yan görev açıldı: köylülerin başındaki sarı ! işaretine bak."
                    : $"{now - before} yeni yan görev açıldı: köylülerin başındaki sarı ! işaretlerine bak.",
                    new Color(0.75f, 0.85f, 1f));
        }

        public void AcceptSide(QuestDefinition q)
        {
            // Finished or already-held quests are ignored; a full list of three only shows a
            // notice.
            if (q == null || IsFinished(q) || HasSide(q)) return;
            if (sides.Count >= MaxSideQuests)
            {
                if (HUD.Instance != null) HUD.Instance.Notify($"En fazla {MaxSideQuests} yan görev taşıyabilirsin. Önce birini bitir.", new Color(1f, 0.6f, 0.45f));
                return;
            }
            sides.Add(new SideQuest { id = q.id, kills = 0 });
            string warn;
            CanAccept(q, out warn);
            if (HUD.Instance != null)
            {
                HUD.Instance.Notify("Yan görev alındı: " + q.title, new Color(0.75f, 0.85f, 1f));
                if (!string.IsNullOrEmpty(warn)) HUD.Instance.Notify(warn, new Color(1f, 0.6f, 0.45f));
            }
            SoundManager.Play("quest");
            CheckLocationObjectives(true);
            Changed();
            RequestSave();
        }

        public void TurnInSide(PlayerController player, SideQuest s)
        {
            var q = Def(s);
            // Only a side whose counter has reached requiredKills is turned in; it leaves sides
            // and untracked before rewards are granted.
            if (q == null || player == null || !SideDone(s)) return;
            int sidesBefore = AvailableSideCount();
            sides.Remove(s);
            untracked.Remove(q.id);
            if (!finished.Contains(q.id)) finished.Add(q.id);
            GrantRewards(q, player, "YAN GÖREV TAMAMLANDI");
            AnnounceNewSides(sidesBefore);
            Changed();
            RequestSaveNow();
        }

        private void OnSideComplete(SideQuest s)
        {
            var q = Def(s);
            if (q == null) return;
            var p = PlayerController.Instance;
            if (q.autoComplete && p != null) { TurnInSide(p, s); return; }
            if (HUD.Instance != null)
                HUD.Instance.Notify("Yan görev tamam: " + q.title + ". " + (string.IsNullOrEmpty(q.giverName) ? "Görev vericiye" : q.giverName + " ile konuş") + ".", new Color(0.5f, 1f, 0.5f));
            SoundManager.Play("quest", 0.8f);
            RequestSaveNow();
        }

        public bool IsTracked(string key)
        {
            // Empty keys always count as tracked, and SetTracked ignores them.
            return string.IsNullOrEmpty(key) || !untracked.Contains(key);
        }

        public void SetTracked(string key, bool on)
        {
            // Returns without a save when the state already matches.
            if (string.IsNullOrEmpty(key) || IsTracked(key) == on) return;
            if (on) untracked.Remove(key);
            else untracked.Add(key);
            Changed();
            RequestSave();
        }

        /// <summary>
        /// The quest is not added to finished, so its giver can hand it out again.
        /// </summary>
        public void AbandonMain()
        {
            var q = active;
            if (q == null) return;
            active = null;
            kills = 0;
            untracked.Remove(q.id);
            if (HUD.Instance != null)
                HUD.Instance.Notify("Görev iptal edildi: " + q.title + ". " + (string.IsNullOrEmpty(q.giverName) ? "Görev veren" : q.giverName) + " onu yeniden verebilir.", new Color(1f, 0.75f, 0.5f));
            SoundManager.Play("ui_close");
            Changed();
            RequestSaveNow();
        }

        public void AbandonSide(string id)
        {
            var s = sides.Find(x => x != null && x.id == id);
            if (s == null) return;
            var q = Def(s);
            sides.Remove(s);
            untracked.Remove(id);
            if (HUD.Instance != null && q != null)
                HUD.Instance.Notify("Yan görev iptal edildi: " + q.title, new Color(1f, 0.75f, 0.5f));
            SoundManager.Play("ui_close");
            Changed();
            RequestSaveNow();
        }

        /// <summary>
        /// Unlike turn-in, abandoning sets the next-offer time to now, so a new bounty is available
        /// immediately.
        /// </summary>
        public void AbandonBounty()
        {
            if (bounty == null || !bounty.active) return;
            bounty = new Bounty();
            bountyNextTicks = DateTime.UtcNow.Ticks;
            untracked.Remove(BountyKey);
            if (HUD.Instance != null)
                HUD.Instance.Notify("İlan iptal edildi. Panoda yeni bir ilan seni bekliyor.", new Color(1f, 0.75f, 0.5f));
            SoundManager.Play("ui_close");
            Changed();
            RequestSaveNow();
        }

        /// <summary>
        /// Empty for no quest or for a done auto-complete quest. A done quest awaiting turn-in
        /// returns the fixed scene name in the code; otherwise the quest's zone, empty when unset.
        /// </summary>
        public static string NextStepZone(QuestDefinition q, bool objectiveDone)
        {
            if (q == null) return "";
            if (objectiveDone)
                return q.autoComplete ? "" : "Demo";
            return q.zoneScene ?? "";
        }

        /// <summary>
        /// Drops null, unknown and finished entries, trims from the end down to three, then clamps
        /// each counter into 0..requiredKills. The clamp dereferences Def(s) and relies on the
        /// first loop having removed entries Def can't resolve.
        /// </summary>
        public void PruneSides()
        {
            for (int i = sides.Count - 1; i >= 0; i--)
                if (sides[i] == null || Def(sides[i]) == null || IsFinished(Def(sides[i]))) sides.RemoveAt(i);
            while (sides.Count > MaxSideQuests) sides.RemoveAt(sides.Count - 1);
            foreach (var s in sides) s.kills = Mathf.Clamp(s.kills, 0, Def(s).requiredKills);
        }

        /// <summary>
        /// Non-positive amounts are ignored; GameManager awards the XP when it exists, otherwise
        /// the player's stats take it directly.
        /// </summary>
        private static void GrantXp(PlayerController player, int xp)
        {
            if (xp <= 0 || player == null) return;
            if (GameManager.Instance != null) GameManager.Instance.AwardXp(xp);
            else player.Stats.AddXp(xp);
        }

        private float nextCheck;

        private void Update()
        {
            // Unscaled time keeps this quarter-second polling running while the time scale is
            // zero.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            CheckLocationObjectives(false);
            // This compares references rather than text, so any new status string instance marks
            // the tracker dirty.
            if (WorldEventManager.Instance != null && (object)WorldEventManager.Instance.EventStatusText != (object)lastEventText)
                trackerDirty = true;
        }

        private void CheckLocationObjectives(bool onAccept)
        {
            var player = PlayerController.Instance;
            // Skipped while the player is missing or dead, or while a zone is loading.
            if (player == null || player.IsDead || ZoneManager.IsLoading) return;
            Vector3 pos = player.transform.position;

            var q = active;
            if (q != null && kills < q.requiredKills && LocationReached(q, pos))
            {
                // Reaching the spot fills the counter to requiredKills, the same completion path
                // talk objectives use.
                kills = q.requiredKills;
                OnObjectiveComplete();
                Changed();
            }
            List<SideQuest> done = null;
            foreach (var s in sides)
            {
                var d = Def(s);
                if (d == null || s.kills >= d.requiredKills) continue;
                if (!LocationReached(d, pos)) continue;
                s.kills = d.requiredKills;
                (done ?? (done = new List<SideQuest>())).Add(s);
            }
            if (done != null)
            {
                foreach (var s in done) OnSideComplete(s);
                Changed();
            }
        }

        /// <summary>
        /// A quest bound to another scene never completes here. Travel completes on entering its
        /// zone, and ReachCamp needs a camp of the target enemies within targetRadius, measured
        /// flat. With radius 10 and an offset of (6, 20, 8), height is dropped and 36+64 = 100 is
        /// not above 100, so it counts. Every other objective returns false.
        /// </summary>
        private bool LocationReached(QuestDefinition q, Vector3 p)
        {
            if (!string.IsNullOrEmpty(q.zoneScene) && q.zoneScene != CurrentScene) return false;
            if (q.objective == QuestObjective.Travel) return true;
            if (q.objective != QuestObjective.ReachCamp) return false;
            foreach (var target in QuestTargets.CampsOf(q.targetEnemyId, q.altEnemyIds))
            {
                var d = target - p;
                d.y = 0f;
                if (d.sqrMagnitude > q.targetRadius * q.targetRadius) continue;
                if (HUD.Instance != null) HUD.Instance.Notify("Buldun: " + q.targetEnemyName, new Color(0.5f, 1f, 0.5f));
                return true;
            }
            return false;
        }

        public string ActiveObjectiveLine => active == null ? "" : active.ObjectiveLine(kills);

        public string ActiveTravelHint
        {
            get
            {
                // Empty when no zone is set, when the objective is done, or when the player is
                // already in the quest's scene.
                if (active == null || string.IsNullOrEmpty(active.zoneScene) || CanTurnIn) return "";
                string local = CurrentScene;
                if (active.zoneScene == local) return "";
                return QuestTargets.TravelHint(local, active.zoneScene);
            }
        }

        /// <summary>
        /// Starts true so the first read builds the text; lastEventText holds the event string used
        /// for the cached build.
        /// </summary>
        private bool trackerDirty = true;
        private string trackerCache = "";
        private string lastEventText;

        /// <summary>
        /// Rebuilt only after Changed or when the event string reference changes. The text lists
        /// the world event status first, then the main quest's title, level tag and objective or
        /// return prompt with any travel hint, then one line per side quest and finally the bounty.
        /// </summary>
        public string TrackerText
        {
            get
            {
                var evMgr = WorldEventManager.Instance;
                string ev = evMgr != null && evMgr.HasActiveEvent ? evMgr.EventStatusText : null;
                // Reference comparison: an event string with the same content but a new instance
                // still triggers a rebuild.
                if (!trackerDirty && (object)ev == (object)lastEventText) return trackerCache;
                lastEventText = ev;
                trackerDirty = false;

                var sb = new StringBuilder(160);
                if (!string.IsNullOrEmpty(ev)) sb.Append(ev);
                if (active != null)
                {
                    // A blank line separates the main quest from the event text; later entries are
                    // separated by single line breaks.
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append("<b>").Append(active.title).Append("</b>");
                    string tag = LevelTag(active);
                    if (tag.Length > 0) sb.Append(' ').Append(tag);
                    sb.Append('\n');
                    if (CanTurnIn) sb.Append("<color=#9BFF9B>Tamamlandı - ")
                        .Append(string.IsNullOrEmpty(active.giverName) ? "görev vericiye" : active.giverName + "'e")
                        .Append(" dön</color>");
                    else
                    {
                        sb.Append(active.ObjectiveLine(kills));
                        string hint = ActiveTravelHint;
                        if (hint.Length > 0) sb.Append("\n<color=#C8B890>").Append(hint).Append("</color>");
                    }
                }
                foreach (var s in sides)
                {
                    var d = Def(s);
                    if (d == null) continue;
                    if (sb.Length > 0) sb.Append('\n');
                    if (SideDone(s))
                        sb.Append("<color=#9BFF9B>").Append(d.title).Append(": ")
                            .Append(string.IsNullOrEmpty(d.giverName) ? "görev vericiye dön" : d.giverName + " ile konuş")
                            .Append("</color>");
                    else sb.Append("<color=#BFD4FF>").Append(d.title).Append(": ").Append(d.ObjectiveLine(s.kills)).Append("</color>");
                }
                if (bounty != null && bounty.active)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    // A completed bounty shows the return-to-board prompt instead of its
                    // kills/required counter.
                    if (bounty.kills >= bounty.required)
                        sb.Append("<color=#9BFF9B>İlan: ").Append(bounty.enemyName).Append(" tamam - panoya dön</color>");
                    else sb.Append("<color=#E0D0A0>İlan: ").Append(bounty.enemyName).Append(' ').Append(bounty.kills).Append('/').Append(bounty.required).Append("</color>");
                }
                trackerCache = sb.ToString();
                return trackerCache;
            }
        }
    }
}
