/*
 * The scenes Unity would load, built in code without art: the village "Demo" and one scene per zone
 * of ZoneDirectory. Each holds ground, a main camera with IsoCamera, ZoneInfo, spawn points, the
 * GameManager, enemy camps from ProgressionConfig, portals along ZoneDirectory's links, and what
 * the game's jobs start from. Objects are made inactive and activated together at the end, so every
 * field is set before Awake, as in a loaded scene. Prefabs are blank placeholders kept under an
 * inactive holder that survives scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace MMO.Host
{
    /// <summary>Prefabs and scene builders; Register hands every scene to the engine loop.</summary>
    public static class Scenes
    {
        static GameObject male, female;
        static readonly List<GameObject> made = new List<GameObject>();

        /// <summary>Builds the placeholder prefabs, registers them with Resources and every scene with the loop.</summary>
        public static void Register()
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            male = Player(holder, "PlayerMale");
            female = Player(holder, "PlayerFemale");
            var body = Child(holder, "EnemyBody", GameLayers.EnemyLayer);
            body.AddComponent<NavMeshAgent>();
            body.AddComponent<Health>();
            body.AddComponent<EnemyController>();
            var cap = body.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0, 1, 0);
            Resources.Register("Prefabs/EnemyBody", body);
            foreach (var s in ZoneDirectory.Scenes) { var name = s; EngineLoop.RegisterScene(name, () => Build(name)); }
        }

        static GameObject Child(GameObject parent, string name, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static GameObject Player(GameObject holder, string name)
        {
            var go = Child(holder, name, GameLayers.PlayerLayer);
            var cc = go.AddComponent<CharacterController>();
            cc.center = new Vector3(0, 1, 0); cc.height = 2f; cc.radius = 0.4f;
            go.AddComponent<CharacterStats>();
            go.AddComponent<Health>();
            go.AddComponent<Inventory>();
            go.AddComponent<Equipment>();
            go.AddComponent<SkillExecutor>();
            go.AddComponent<PlayerController>();
            return go;
        }

        /// <summary>An inactive scene object, activated with the rest when the scene is complete.</summary>
        static GameObject Obj(string name, Vector3 pos, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.SetActive(false);
            go.transform.position = pos;
            made.Add(go);
            return go;
        }

        /// <summary>An object carrying T, with T's fields set by init before Awake.</summary>
        static T Put<T>(string name, Vector3 pos, Action<T> init = null) where T : Component
        {
            var c = Obj(name, pos).AddComponent<T>();
            init?.Invoke(c);
            return c;
        }

        static Vector3 Around(int i, int n, float r)
        {
            float a = (45f + 360f * i / n) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a) * r, 0, Mathf.Cos(a) * r);
        }

        /// <summary>One scene: what every zone holds, then the village's or the zone's own objects.</summary>
        static void Build(string scene)
        {
            made.Clear();
            bool village = scene == ZoneDirectory.Village;
            var db = Resources.Load<GameDatabase>("GameDatabase");
            var roster = Resources.Load<ProgressionConfig>("ProgressionConfig")?.Get(scene);
            var band = ZoneDirectory.LevelBand(scene);

            var ground = Obj("Ground", new Vector3(0, -0.5f, 0), GameLayers.GroundLayer);
            ground.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
            var cam = Obj("Main Camera", new Vector3(0, 12, -12));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<IsoCamera>();

            var camps = roster?.camps ?? new List<ProgressionConfig.Camp>();
            var boss = camps.Select(c => db?.GetEnemy(c.enemyId)).FirstOrDefault(d => d != null && d.isBoss);
            var zone = Obj("ZoneInfo", Vector3.zero).AddComponent<ZoneInfo>();
            zone.displayName = ZoneDirectory.DisplayName(scene);
            zone.recommendedLevel = zone.levelMin = band.x;
            zone.levelMax = band.y;
            zone.safeZone = village;
            if (village) zone.safeRadius = 18f;
            zone.roster = camps.Select(c => c.enemyId).Where(id => id != boss?.id).Distinct().ToArray();
            zone.bossId = boss?.id ?? "";
            zone.bossPosition = camps.FirstOrDefault(c => c.enemyId == boss?.id)?.position ?? Vector3.zero;
            zone.layoutHash = 1;

            var spawn = Obj("Spawn_default", new Vector3(0, 0, village ? -6 : 0)).AddComponent<SpawnPoint>();
            var gm = Obj("GameManager", Vector3.zero).AddComponent<GameManager>();
            gm.database = db;
            gm.playerPrefabMale = male;
            gm.playerPrefabFemale = female;
            gm.playerSpawn = spawn.transform;

            // Outside the village the first camp that is not the boss's lies in ambush.
            var ambushCamp = village ? null : camps.FirstOrDefault(c => db?.GetEnemy(c.enemyId) is EnemyDefinition d && !d.isBoss);
            foreach (var c in camps)
            {
                var def = db?.GetEnemy(c.enemyId);
                if (def == null) continue;
                Put<EnemySpawner>("Camp_" + c.enemyId, c.position, s => { s.definition = def; s.count = Mathf.Max(1, c.count); s.ambush = c == ambushCamp; });
            }

            // Portals on a ring, each with its arrival point a few steps inside.
            var links = ZoneDirectory.Scenes.Where(s => s != scene && ZoneDirectory.NextHop(scene, s) == s).ToArray();
            for (int i = 0; i < links.Length; i++)
            {
                string to = links[i];
                Put<ZonePortal>("Portal_" + to, Around(i, links.Length, 60f), p =>
                {
                    p.targetScene = to;
                    p.targetDisplayName = ZoneDirectory.DisplayName(to);
                    p.recommendedLevel = ZoneDirectory.LevelBand(to).x;
                });
                string from = to == ZoneDirectory.Village ? "village" : to.ToLowerInvariant();
                Obj("Spawn_from_" + from, Around(i, links.Length, 54f)).AddComponent<SpawnPoint>().id = "from_" + from;
            }

            if (village) Village(db); else Zone(scene, band.x);
            foreach (var go in made) go.SetActive(true);
            made.Clear();
        }

        /// <summary>The village square: traders, smith, healer, board, stash, quest folk, trainer, stew, altar, dummy, well
        /// (the game adds its waypoint at the origin and its alchemist at (11.5, 11.5)).</summary>
        static void Village(GameDatabase db)
        {
            var roles = new[] { VendorRole.General, VendorRole.Weapons, VendorRole.Armor, VendorRole.Jeweler };
            var names = new[] { "Tüccar Bora", "Silahçı Doran", "Zırhçı Selim", "Kuyumcu Lale" };
            for (int i = 0; i < roles.Length; i++)
            {
                var r = roles[i]; var n = names[i];
                Put<VendorInteractable>("Vendor_" + r, new Vector3(i < 2 ? 10 : -10, 0, i % 2 == 0 ? -4 : 4), v => { v.role = r; v.npcName = n; });
            }
            Put<BlacksmithInteractable>("Blacksmith", new Vector3(0, 0, 10));
            Put<HealerInteractable>("Healer", new Vector3(-6, 0, -13));
            Put<BountyBoard>("BountyBoard", new Vector3(6, 0, -13));
            Put<StashInteractable>("Stash", new Vector3(-10, 0, 12));
            Put<PetTrainerInteractable>("PetTrainer", new Vector3(4, 0, 18));
            Npc("Aldric", new Vector3(3, 0, -3), "Yaşlı Bilge Aldric", "villager", db?.GetQuest("q_village_wolves"));
            Npc("Guard", new Vector3(-4, 0, 18), "Muhafız Tolga", "guard");
            Npc("Hunter", new Vector3(17, 0, 0), "Avcı Rurik", "hunter");
            Npc("Priest", new Vector3(-17, 0, 0), "Rahip Kaelen", "priest");
            Npc("Sage", new Vector3(14, 0, -10), "Bilge Gorian", "sage");
            Npc("Innkeeper", new Vector3(-14, 0, -10), "Hancı Varek", "innkeeper");
            Npc("Dog", new Vector3(5, 0, -8), "Karabaş", "dog");
            Put<TavernStew>("TavernStew", new Vector3(-15, 0, -16));
            Put<TrialObelisk>("TrialAltar", new Vector3(0, 0, -20));
            Put<TrainingDummy>("TrainingDummy", new Vector3(18, 0, 8));
            Obj("Fountain", new Vector3(-6, 0, -6));
            Obj("TownAmbience", Vector3.zero).AddComponent<TownAmbience>();
        }

        static void Npc(string obj, Vector3 pos, string name, string role, QuestDefinition quest = null)
        {
            var n = Put<NpcInteractable>(obj, pos, x => { x.npcName = name; x.role = role; x.quest = quest; });
            n.gameObject.AddComponent<NpcAmbientBarks>();
        }

        /// <summary>A zone's shrine and chests, at the zone's level; lava pools on the mountain.</summary>
        static void Zone(string scene, int level)
        {
            if (scene == ZoneDirectory.Ash)
                Obj("Lava", new Vector3(-20, 0, -35)).AddComponent<LavaHazard>().pools.Add(new LavaHazard.Pool { x = -20, z = -35, radius = 5 });
            Put<WorldShrine>("Shrine", new Vector3(-12, 0, -30), s => s.shrineType = (ShrineType)(level % 4));
            Put<WorldChest>("Chest_Iron", new Vector3(-45, 0, 45), c => { c.tier = ChestTier.Iron; c.level = level; });
            Put<WorldChest>("Chest_Cursed", new Vector3(45, 0, -45), c => { c.tier = ChestTier.Cursed; c.level = level; });
        }
    }
}
