/*
 * Builds the list of map markers (position, kind, label) that the minimap and guide panel show for
 * the active scene, drawn from QuestManager state: the tracked main quest, tracked side quests,
 * side-quest offers not yet given, and the hunter bounty. Camp positions always come from
 * EnemySpawner objects found in the live scene. That search is repeated at most every 5 seconds or
 * on a scene change, and the marker list is rebuilt at most every half second into one shared
 * cache. When a target lies in another scene, the marker goes on a ZonePortal that leads there
 * directly, or else on one toward the zone that ZoneDirectory.NextHop returns. The same file holds
 * the stash keeper NPC and the vendor offer and buy-back records.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Geçici görev/ilan hedefleri — minimap'in içinden VE bölge dışından okunur
    /// (singleton sahneye bağlı olduğu için sahne geçişinde de canlı kalır).
    /// Global listelere DEĞİL, mevcut sahneye bölünür: aksi halde yol haritası
    /// başka bölgedeki bir Dimora kampını hedefler.
    /// </summary>
    public static class QuestTargets
    {
        /// <summary>
        /// ColorOf and Glyph read this value: TurnIn alone gets "?" and green, and Offer shares
        /// QuestCamp's colour through the default branch.
        /// </summary>
        public enum Kind { QuestCamp, BountyCamp, TurnIn, Offer }
        public struct Target
        {
            public Vector3 pos;
            public Kind kind;
            public string label;
        }
        /// <summary>
        /// Current always returns this one instance and clears it on each rebuild, so callers
        /// should read it right away and never change or keep it.
        /// </summary>
        static readonly List<Target> cache = new List<Target>();

        /// <summary>
        /// Sahnenin canlı EnemySpawn kaynağı — kamp konumu Bounty'de de Görevde de
        /// sahneden türetilir (sabit konum listesi yok: yanlış dünyada kalıyordu).
        /// Bölge içinde yalnız hedef tipi, dışarıda bölgedeki tüm kamplar.
        /// </summary>
        static EnemySpawner[] spawners = new EnemySpawner[0];
        /// <summary>
        /// Starting at -10 makes the first Rescan fire at once, since unscaledTime minus -10 is
        /// already over 5.
        /// </summary>
        static float lastScan = -10f;
        static string lastScene = "";
        /// <summary>
        /// Also -10 so the first Current call builds. Rescan sets it back to -10 so that new
        /// spawner data forces the next Current to rebuild.
        /// </summary>
        static float lastBuild = -10f;

        static void Rescan(string scene)
        {
            // Either condition refreshes the spawners: 5 seconds passed (for example lastScan 2.0
            // and now 7.5) or the scene name differs from the last scan.
            if (Time.unscaledTime - lastScan > 5f || scene != lastScene)
            {
                spawners = Object.FindObjectsByType<EnemySpawner>(FindObjectsSortMode.None);
                lastScan = Time.unscaledTime;
                lastScene = scene;
                lastBuild = -10f;   // kamp listesi tazelendi → ok listesi de güncellensin
            }
        }
        /// <summary>
        /// CampsOf clears and returns this list on every call, so an earlier result is emptied by
        /// the next call.
        /// </summary>
        static readonly List<Vector3> campScratch = new List<Vector3>();

        /// <summary>Verilen moba sahip bölgenin kamp noktaları (sahne canlı kaynağından).</summary>
        public static List<Vector3> CampsOf(string enemyId, string[] alt = null)
        {
            campScratch.Clear();
            Rescan(SceneManager.GetActiveScene().name);
            foreach (var sp in spawners)
            {
                if (sp == null || sp.definition == null) continue;
                string id = sp.definition.id;
                // A spawner counts if its definition id equals enemyId or any entry of the
                // optional alt array.
                bool match = id == enemyId;
                if (!match && alt != null)
                    for (int i = 0; i < alt.Length; i++)
                        if (alt[i] == id) { match = true; break; }
                if (match) campScratch.Add(sp.transform.position);
            }
            return campScratch;
        }

        /// <summary>
        /// Gidilmek istenen sahne için rehber panelinde bir bağlam cümlesi:
        /// hedefe doğrudan açılan bir geçit varsa ona, yoksa yoldaki ara bölgenin
        /// geçidine yönlendirir.
        /// </summary>
        public static string TravelHint(string here, string targetScene)
        {
            // Picks the hint text. A live portal in the current scene that opens straight into
            // targetScene wins. Only if there is none does NextHop supply an in-between zone. With
            // no route at all, the text names only the target.
            string targetName = ZoneDirectory.DisplayName(targetScene);

            // DOĞRUDAN GEÇİT ÖNCE: sahnede hedefe açılan canlı bir geçit varsa ona git;
            // NextHop yalnız öyle bir geçit YOKKEN ara bölgeyi verir.
            string detour = null;
            foreach (var zp in ZonePortal.All)
            {
                if (zp == null) continue;
                if (zp.targetScene == targetScene) { detour = targetScene; break; }
            }
            if (detour == null) detour = ZoneDirectory.NextHop(here, targetScene);
            // NextHop found no route, so no portal direction can be given.
            if (detour == null) return "Hedef: " + targetName;
            // A result equal to the target means a direct portal exists, or that NextHop's next
            // step is the target itself.
            if (detour == targetScene) return "Hedef bölge: " + targetName + " (geçide git)";
            return "Hedef bölge: " + targetName + " (önce " +
                   ZoneDirectory.DisplayName(detour) + " geçidine)";
        }

        /// <summary>Hedef sahneye giden köprü geçidi: ya doğruca o sahne ya da yolda
        /// önce uğranacak bölge.</summary>
        static ZonePortal PortalTowards(string here, string targetScene)
        {
            // The hop is resolved before the loop. A direct portal returns at once, while a portal
            // toward the hop only becomes the fallback, the last such portal in ZonePortal.All.
            string hop = ZoneDirectory.NextHop(here, targetScene);
            ZonePortal fallback = null;
            foreach (var zp in ZonePortal.All)
            {
                if (zp == null) continue;
                if (zp.targetScene == targetScene) return zp;           // doğrudan
                if (zp.targetScene == hop) fallback = zp;               // doğru yöne giden
            }
            return fallback;
        }

        /// <summary>Minimap her seferinde çağırabilir; liste kısa aralıkla yenilenir.</summary>
        public static List<Target> Current()
        {
            // Without a QuestManager the cache is emptied, so the minimap shows no stale markers.
            var q = QuestManager.Instance;
            if (q == null) { cache.Clear(); return cache; }

            var scene = SceneManager.GetActiveScene().name;
            // Rescan runs before the half-second throttle because a scene change resets lastBuild,
            // and the list must rebuild at once for the new scene.
            Rescan(scene);
            if (Time.unscaledTime - lastBuild < 0.5f) return cache;
            lastBuild = Time.unscaledTime;
            cache.Clear();

            // ── aktif (takip edilen) ana görev ──
            var active = q.active;
            // An active main quest that is not tracked adds nothing here. Because of the else-if,
            // new-quest offers also stay hidden while any main quest is active.
            if (active != null && q.IsTracked(active.id))
            {
                // Once the quest can be handed in, markers go on the NPCs that QuestGivers returns
                // instead of on objective targets.
                if (q.CanTurnIn)
                    foreach (var n in QuestGivers(active))
                        cache.Add(new Target { pos = n.transform.position, kind = Kind.TurnIn, label = "Teslim et: " + active.title });
                else
                    AddObjectiveTargets(active, scene, active.title);
            }
            else if (active == null)
            {
                // Only NPCs whose current quest the player has not finished are offered. Otherwise
                // a completed quest would keep its "!" marker.
                foreach (var n in NpcInteractable.All)
                    if (n != null && n.CurrentQuest != null && !q.IsFinished(n.CurrentQuest))
                        cache.Add(new Target { pos = n.transform.position, kind = Kind.Offer, label = "Yeni görev: " + n.CurrentQuest.title });
            }

            // ── yan görevler ──
            foreach (var sid in q.sides)
            {
                // Side quests without a definition or not tracked are skipped. A finished one is
                // handed in at every NPC whose role matches the quest's giverRole.
                var sq = QuestManager.Def(sid);
                if (sq == null || !q.IsTracked(sq.id)) continue;
                if (QuestManager.SideDone(sid))
                {
                    foreach (var n in NpcInteractable.All)
                        if (n != null && n.role == sq.giverRole)
                            cache.Add(new Target { pos = n.transform.position, kind = Kind.TurnIn, label = "Teslim et: " + sq.title });
                }
                else AddObjectiveTargets(sq, scene, sq.title);
            }

            // ── verilmemiş yan görev ilanları ──
            foreach (var n in NpcInteractable.All)
            {
                // Side-quest offers are shown whether or not anything is tracked.
                var o = n != null ? n.SideOffer : null;
                if (o != null)
                    cache.Add(new Target { pos = n.transform.position, kind = Kind.Offer, label = "Yan görev: " + o.title });
            }

            // ── Avcı Bounty'si ──
            var b = q.bounty;
            // The bounty uses the fixed tracking key "__bounty". Setting b to null makes both
            // bounty branches below fall through.
            if (!q.IsTracked("__bounty")) b = null;   // takip listesinden çıkarılan ilanın hedefi de takip edilmez
            if (b != null && b.active && !q.CanTurnInBounty)
            {
                // An empty zoneScene means the bounty camps are in whichever scene is loaded, so
                // the spawners are matched here directly.
                if (string.IsNullOrEmpty(b.zoneScene) || b.zoneScene == scene)
                {
                    foreach (var sp in spawners)
                        if (sp != null && sp.definition != null && sp.definition.id == b.enemyId)
                            cache.Add(new Target { pos = sp.transform.position, kind = Kind.BountyCamp, label = "İlan: " + b.enemyName });
                }
                else
                {
                    // Bölge dışı: hedef kamp dışarıdan görünmez → köprü geçidi göster.
                    var zp = PortalTowards(scene, b.zoneScene);
                    // With no portal leading toward the bounty zone, that bounty gets no marker.
                    if (zp != null)
                        cache.Add(new Target { pos = zp.transform.position, kind = Kind.BountyCamp, label = "İlan: " + b.zoneName });
                }
            }
            else if (b != null && b.active && q.CanTurnInBounty)
            {
                // A finished bounty can be handed in at any board, so every live board in the
                // scene gets a marker.
                foreach (var board in BountyBoard.All)
                    if (board != null)
                        cache.Add(new Target { pos = board.transform.position, kind = Kind.TurnIn, label = "İlanı teslim et" });
            }
            return cache;
        }

        /// <summary>
        /// Adds objective markers for one quest, but only for the current scene. A quest tied to
        /// another zone gets a single portal marker labelled "title: zone name" and returns early.
        /// </summary>
        static void AddObjectiveTargets(QuestDefinition q, string scene, string label)
        {
            if (!string.IsNullOrEmpty(q.zoneScene) && q.zoneScene != scene)
            {
                var zp = PortalTowards(scene, q.zoneScene);   // dışarıdan hedef bölge kampı görünmez
                if (zp != null)
                    cache.Add(new Target { pos = zp.transform.position, kind = Kind.QuestCamp, label = label + ": " + ZoneDirectory.DisplayName(q.zoneScene) });
                return;
            }
            switch (q.objective)
            {
                case QuestObjective.Talk:
                    // For talk quests, targetEnemyId holds an NPC role string, which TalkTargets
                    // maps to NPC positions.
                    foreach (var p in TalkTargets(q.targetEnemyId))
                        cache.Add(new Target { pos = p, kind = Kind.QuestCamp, label = label });
                    break;
                case QuestObjective.KillAny:
                    // "Herhangi bir moba": işaretçi en yakın kamplara düşsün.
                    AddNearestCamps(label, 3);
                    break;
                // Travel quests show nothing inside their target zone. The marker only exists as a
                // portal while the player is elsewhere.
                case QuestObjective.Travel:
                    break;
                default:
                    // Kill-type objectives mark every spawner whose enemy id the quest's Counts
                    // accepts.
                    foreach (var sp in spawners)
                        if (sp != null && sp.definition != null && q.Counts(sp.definition.id))
                            cache.Add(new Target { pos = sp.transform.position, kind = Kind.QuestCamp, label = label });
                    break;
            }
        }

        /// <summary>Oyuncuya en yakın <paramref name="max"/> kamp (boss kampları hariç).</summary>
        static void AddNearestCamps(string label, int max)
        {
            // Without a player there is no distance to sort by, so no markers are added.
            var player = PlayerController.Instance;
            if (player == null) return;
            Vector3 p = player.transform.position;
            var camps = new List<EnemySpawner>();
            foreach (var sp in spawners)
                if (sp != null && sp.definition != null && !sp.definition.isBoss)
                    camps.Add(sp);
            // Sorting by squared distance keeps the order without a square root. Camps 3 m and 4 m
            // away compare as 9 and 16.
            camps.Sort((x, y) => (x.transform.position - p).sqrMagnitude
                .CompareTo((y.transform.position - p).sqrMagnitude));
            // Adds at most max markers, fewer if the scene has fewer non-boss camps. With max 3
            // and 2 camps, both are added.
            for (int i = 0; i < camps.Count && i < max; i++)
                cache.Add(new Target { pos = camps[i].transform.position, kind = Kind.QuestCamp, label = label });
        }

        /// <summary>Rol→sahnedeki ilgili NPC konumları (konuşma görevleri için).</summary>
        static IEnumerable<Vector3> TalkTargets(string role)
        {
            // Maps a role string to positions of live NPCs that fill it. Vendors share one
            // registry and are told apart by VendorRole. The iterator runs lazily on each
            // enumeration.
            switch (role)
            {
                case "smith":       foreach (var x in BlacksmithInteractable.All) if (x != null) yield return x.transform.position; break;
                case "healer":      foreach (var x in HealerInteractable.All) if (x != null) yield return x.transform.position; break;
                case "vendor":      foreach (var x in VendorInteractable.All) if (x != null && x.role == VendorRole.General) yield return x.transform.position; break;
                case "weapons":     foreach (var x in VendorInteractable.All) if (x != null && x.role == VendorRole.Weapons) yield return x.transform.position; break;
                case "armor":       foreach (var x in VendorInteractable.All) if (x != null && x.role == VendorRole.Armor) yield return x.transform.position; break;
                case "jeweler":     foreach (var x in VendorInteractable.All) if (x != null && x.role == VendorRole.Jeweler) yield return x.transform.position; break;
                case "stash":       foreach (var x in StashInteractable.All) if (x != null) yield return x.transform.position; break;
                case "board":       foreach (var x in BountyBoard.All) if (x != null) yield return x.transform.position; break;
                case "pet_trainer": foreach (var x in PetTrainerInteractable.All) if (x != null) yield return x.transform.position; break;
                case "sage":        foreach (var x in NpcInteractable.All) if (x != null && x.role == "sage") yield return x.transform.position; break;
                case "innkeeper":   foreach (var x in NpcInteractable.All) if (x != null && x.role == "innkeeper") yield return x.transform.position; break;
                case "hunter":      foreach (var x in NpcInteractable.All) if (x != null && x.role == "hunter") yield return x.transform.position; break;
                case "priest":      foreach (var x in NpcInteractable.All) if (x != null && x.role == "priest") yield return x.transform.position; break;
                case "bard":        foreach (var x in NpcInteractable.All) if (x != null && x.role == "bard") yield return x.transform.position; break;
                // An unknown role matches named NPCs with that role, but also any NPC that carries
                // a quest.
                default:
                    foreach (var x in NpcInteractable.All)
                        if (x != null && (x.quest != null || x.role == role))
                            yield return x.transform.position;
                    break;
            }
        }

        /// <summary>
        /// Görevi şu an veren NPC'ler önceliklidir; hiçbiri yoksa görev taşıyan
        /// herhangi bir NPC döner.
        /// </summary>
        static IEnumerable<NpcInteractable> QuestGivers(QuestDefinition q)
        {
            // Yields NPCs currently offering this exact quest. Only when there are none does it
            // fall back to every NPC that holds any quest.
            bool any = false;
            foreach (var n in NpcInteractable.All)
            {
                if (n != null && n.CurrentQuest == q) { any = true; yield return n; }
            }
            if (!any)   // verilmemiş ana görev → teklif eden olan
            {
                foreach (var n in NpcInteractable.All)
                    if (n != null && n.quest != null) yield return n;
            }
        }

        /// <summary>
        /// Marker colour for each kind. Offer and QuestCamp both get the same gold colour.
        /// </summary>
        public static Color ColorOf(Kind k)
        {
            switch (k)
            {
                case Kind.QuestCamp:  return new Color(1f, 0.85f, 0.25f);
                case Kind.BountyCamp: return new Color(1f, 0.95f, 0.55f);   // solgun sarı
                case Kind.TurnIn:     return new Color(0.55f, 1f, 0.55f);   // teslim: yeşil
                default:              return new Color(1f, 0.85f, 0.25f);
            }
        }

        /// <summary>! hedef/teklif, ? teslim.</summary>
        public static string Glyph(Kind k)
        {
            return k == Kind.TurnIn ? "?" : "!";
        }
    }

    /// <summary>
    /// Köy deposu NPC'si: oyuncu yaklaşınca ona döner, etkileşimde depo panelini açar.
    /// </summary>
    public class StashInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of enabled stash keepers, kept by OnEnable/OnDisable and read by TalkTargets
        /// for the "stash" role.
        /// </summary>
        public static readonly List<StashInteractable> All = new List<StashInteractable>();
        void OnEnable(){ All.Add(this); }
        void OnDisable(){ All.Remove(this); }

        public string npcName = "Depocu";
        public string title = "Köy Deposu";
        public float interactRadius = 3f;
        public string Prompt => "Depo: " + npcName;
        public string Greeting => NpcLines.StashGreeting();   // görev/ilan varsa yolu söyler

        bool inRange;
        void Update()
        {
            var p = PlayerController.Instance;
            if (p == null) return;
            // The vertical difference is zeroed, so range and facing use ground distance only.
            Vector3 offset = p.transform.position - transform.position; offset.y = 0;
            // Compares squared lengths. With radius 3, an offset of (2,0,2) gives 8, which is
            // within 9, so the player is in range.
            bool now = offset.sqrMagnitude <= interactRadius * interactRadius;
            // Offsets of 0.1 m or less are skipped because LookRotation has no direction to face
            // at zero length.
            if (now && offset.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(offset), Time.deltaTime * 4f);
            // The HUD is told only when the range state changes, not every frame.
            if (now != inRange)
            {
                inRange = now;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }
        public void Interact()
        {
            // Reports the talk before opening the panel, so talk objectives whose role is "stash"
            // are credited through this keeper.
            if (QuestManager.Instance != null) QuestManager.Instance.ReportTalk("stash");
            if (HUD.Instance != null) HUD.Instance.OpenStash(this);
        }
    }

    /// <summary>Satıcının elindeki tek eşya.</summary>
    [System.Serializable]
    public class VendorOffer
    {
        /// <summary>
        /// The offered item instance. Def and Rarity below fall back to null and Common when it is
        /// missing.
        /// </summary>
        public ItemInstance item;
        public int price;
        public bool unlimited;
        public string group;
        public ItemDefinition Def => item != null ? item.Def : null;
        public Rarity Rarity => item != null ? item.rarity : Rarity.Common;
    }

    /// <summary>Oyuncunun son sattıkları — geri alma için (WoW benzeri).</summary>
    public class BuybackEntry
    {
        public ItemInstance item;
        /// <summary>
        /// The amount the vendor paid the player for the item.
        /// </summary>
        public int price;      // oyuncunun ödediği (satıcının aldığı) fiyat
    }
}
