/*
 * Holds every piece of game content in one asset and answers lookups by id or class index.
 * GetItem, GetEnemy and GetSkill each build a private dictionary on the first call and rebuild it
 * whenever its entry count differs from its list's count. GetClass and GetQuest scan their lists
 * directly. Instance is a static shared handle that the code here reads but never sets, so
 * something must assign it before the lookups through it return anything.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Central registry of all game content. Create one asset via
    /// Assets > Create > MMO > Game Database.
    /// </summary>
    [CreateAssetMenu(menuName = "MMO/Game Database")]
    public class GameDatabase : ScriptableObject
    {
        /// <summary>
        /// Stays null until assigned; readers such as the creation stage stop early when it is
        /// null.
        /// </summary>
        public static GameDatabase Instance { get; set; }

        public List<ItemDefinition> items = new();
        public List<SkillDefinition> skills = new();
        public List<SkillDefinition> playerSkills = new();
        public List<EnemyDefinition> enemies = new();
        public List<QuestDefinition> quests = new();
        public List<QuestDefinition> sideQuests = new();
        public List<ClassDefinition> classes = new();

        [Header("Starter kit")]
        public List<ItemDefinition> starterEquipment = new();
        public List<ItemDefinition> starterInventory = new();

        public VfxLibrary vfx;

        public TMP_FontAsset uiFont;
        public TMP_FontAsset titleFont;

        [Header("Loot visuals")]
        public GameObject lootBagPrefab;
        public GameObject goldPrefab;
        public GameObject potionPrefab;
        public GameObject arrowPrefab;

        /// <summary>
        /// Lazy id caches rebuilt from the lists. They are never serialized, so each loaded asset
        /// starts with them null.
        /// </summary>
        private Dictionary<string, ItemDefinition> itemMap;
        private Dictionary<string, EnemyDefinition> enemyMap;
        private Dictionary<string, SkillDefinition> skillMap;

        /// <summary>
        /// Entries that are null or have an empty id are skipped. When two items share an id, the
        /// later one in the list wins. A null id returns null rather than throwing.
        /// </summary>
        public ItemDefinition GetItem(string id)
        {
            if (itemMap == null || itemMap.Count != items.Count)
            {
                itemMap = new Dictionary<string, ItemDefinition>();
                foreach (var it in items)
                    if (it != null && !string.IsNullOrEmpty(it.id)) itemMap[it.id] = it;
            }
            return id != null && itemMap.TryGetValue(id, out var v) ? v : null;
        }

        public EnemyDefinition GetEnemy(string id)
        {
            if (enemyMap == null || enemyMap.Count != enemies.Count)
            {
                enemyMap = new Dictionary<string, EnemyDefinition>();
                foreach (var e in enemies)
                    if (e != null && !string.IsNullOrEmpty(e.id)) enemyMap[e.id] = e;
            }
            return id != null && enemyMap.TryGetValue(id, out var v) ? v : null;
        }

        /// <summary>
        /// Looks only in the skills list, never in playerSkills.
        /// </summary>
        public SkillDefinition GetSkill(string id)
        {
            if (skillMap == null || skillMap.Count != skills.Count)
            {
                skillMap = new Dictionary<string, SkillDefinition>();
                foreach (var s in skills)
                    if (s != null && !string.IsNullOrEmpty(s.id)) skillMap[s.id] = s;
            }
            return id != null && skillMap.TryGetValue(id, out var v) ? v : null;
        }

        /// <summary>
        /// Matches the class's own index field, not its list position. An unmatched index falls
        /// back to the first entry, and an empty list gives null.
        /// </summary>
        public ClassDefinition GetClass(int index)
        {
            foreach (var c in classes)
                if (c != null && c.index == index) return c;
            return classes.Count > 0 ? classes[0] : null;
        }

        /// <summary>
        /// Main quests are searched before side quests, so a main quest wins when both share an id.
        /// </summary>
        public QuestDefinition GetQuest(string id)
        {
            foreach (var q in quests)
                if (q != null && q.id == id) return q;
            foreach (var q in sideQuests)
                if (q != null && q.id == id) return q;
            return null;
        }
    }
}
