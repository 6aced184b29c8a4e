/*
 * Supplies the village's flavour text, the companion trainer's dialogue, each zone's monster camps
 * and quest definitions. NpcLines keeps one fixed pool of lines per townsperson and draws a random
 * line with Pick; vendor roles map to a greeting pool, a label, a title and a shop hint.
 * PetTrainerInteractable watches the player's distance to update the HUD prompt, then runs a
 * dialogue that cycles through the companions and summons or pets the chosen one.
 * ProgressionConfig loads from Resources and filters each zone's camps down to regular monsters.
 * QuestDefinition holds a quest's data and builds its chapter name and tracker line from that
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Flavour lines the townsfolk say: each NPC has its own pool and gives
    /// one random line out of it (Pick). Also the Turkish vendor role texts.
    /// </summary>
    public static class NpcLines
    {
        /// <summary>One random line out of a pool. Empty string for an empty pool.</summary>
        public static string Pick(string[] lines)
        {
            // Random.Range with int arguments excludes the upper bound, so a pool of 4 gives an
            // index from 0 to 3. A null pool and an empty pool both return the empty string
            // without calling Random.
            return (lines == null || lines.Length == 0) ? "" : lines[Random.Range(0, lines.Length)];
        }

        /// <summary>
        /// Only Weapons, Armor and Jeweler have their own pools; any other VendorRole value,
        /// including one added later, falls to default and greets from the Mira pool.
        /// </summary>
        public static string VendorGreeting(VendorRole role)
        {
            switch (role)
            {
                case VendorRole.Weapons: return Pick(Weaponsmith);
                case VendorRole.Armor: return Pick(Armorer);
                case VendorRole.Jeweler: return Pick(Jeweler);
                default: return Pick(Mira);
            }
        }

        /// <summary>
        /// These three wrappers take no arguments, so each always draws from the same fixed pool.
        /// </summary>
        public static string SmithGreeting()
        {
            return Pick(Smith);
        }

        public static string StashGreeting()
        {
            return Pick(StashKeeper);
        }

        public static string GuardBark()
        {
            return Pick(Guard);
        }

        // TR name per vendor role.
        public static string RoleLabel(VendorRole role)
        {
            // Uses the same role split as VendorGreeting, RoleTitle and RoleShopHint, with every
            // unmatched role falling to default. A new role needs a case in all four switches or
            // it shows the general merchant's texts.
            switch (role)
            {
                case VendorRole.Weapons: return "Silahçı";
                case VendorRole.Armor: return "Zırhçı";
                case VendorRole.Jeweler: return "Kuyumcu";
                default: return "Tüccar";
            }
        }

        // TR role title per vendor role.
        public static string RoleTitle(VendorRole role)
        {
            switch (role)
            {
                case VendorRole.Weapons: return "Silah Ustası";
                case VendorRole.Armor: return "Zırh Ustası";
                case VendorRole.Jeweler: return "Mücevherci";
                default: return "Köy Tüccarı";
            }
        }

        // What the dealer stocks.
        public static string RoleShopHint(VendorRole role)
        {
            // Every hint ends with the same sentence, so the role-specific part comes first. The
            // Jeweler hint states the 3-stone-plus-gold fuse that the Jeweler pool also mentions.
            switch (role)
            {
                case VendorRole.Weapons: return "Bütün sınıfların silahları; senin silahların en üstte. Her eşyayı satın alır.";
                case VendorRole.Armor: return "Her yuva için zırh ve kalkanlar. Her eşyayı satın alır.";
                case VendorRole.Jeweler: return "Mücevherler ve birleştirme: 3 aynı taş + altın = bir üst kalite. Her eşyayı satın alır.";
                default: return "İksirler ve Demir Parçası. Her eşyayı satın alır.";
            }
        }

        // General merchant (default vendor role).
        public static readonly string[] Mira =
        {
            "Hoş geldin! İksirlerim taze, demir parçalarım sağlam. Silah ya da zırh arıyorsan Baran'la Selin'e uğra.",
            "Can iksirini eksik etme, yolcu. Kuzeyde yolu yarılamadan biter onlar.",
            "Yolda ne bulduysan getir, hepsini alırım. Değerli olanları satmadan önce iki kez düşün ama.",
            "Büyük iksirler pahalıdır, bilirim. Ama bir Goblin Reisi'nin karşısında paha biçilmezler.",
        };

        // Weapons dealer.
        public static readonly string[] Weaponsmith =
        {
            "Kılıç, balta, mızrak, asa, yay... Ne arıyorsan burada. Senin eline göre olanları en üste dizdim.",
            "Bir silahın keskinliği ustasının sabrındadır. Şuna bak, dengesi kusursuz.",
            "Ben silahı döverim; üstüne '+' basmak istersen Borin'in ocağına git.",
            "Mavi parıltılı olanlar büyülüdür, altın rengi olanı ise nadir bulursun. Kaçırma derim.",
        };

        // Armor dealer.
        public static readonly string[] Armorer =
        {
            "Başından ayağına her parça burada. Kalkanı da unutma, göğsünü o korur.",
            "İyi bir zırh seni kahraman yapmaz ama hayatta tutar.",
            "Ölçünü almama gerek yok, gözüm terazidir. Dene bakalım.",
            "Eski zırhını da getir, alırım. Yenisini giymeden yola çıkma.",
        };

        // Stash keeper.
        public static readonly string[] StashKeeper =
        {
            "Eşyaların bende emanet, yolcu. Dilediğin zaman gel, olduğu gibi geri alırsın.",
            "Çantan mı doldu? Bırak burada, kimse dokunmaz.",
            "Deponun rafları geniştir. Ne bırakırsan her bölgeden dönünce aynen bulursun.",
            "Mücevherlerini, malzemelerini burada sakla; yolda ağırlık yapmasın.",
        };

        // Jeweler: gemstones and the fuse.
        public static readonly string[] Jeweler =
        {
            "Yakut, safir, topaz, zümrüt, elmas... Hepsi bir yuva bekliyor.",
            "Üç aynı taş getir, birleştirip daha parlak bir taş yapayım.",
            "Taşları eşyana Borin takar; ben seçerim, keserim, parlatırım.",
            "Kusursuz bir elmas gördün mü hiç? Gördüğünde ne demek istediğimi anlarsın.",
        };

        // Smith: upgrades, sockets, gems.
        public static readonly string[] Smith =
        {
            "Eşyanı getir: '+' basarım, yuva açarım, mücevher takarım. Ocağımın işi bu.",
            "+4'ten sonrası için Demir Parçası, +7'den sonrası için Büyü Tozu gerekir.",
            "Tutmazsa bile eşyan kırılmaz, sözüm var. Her denemede elim biraz daha alışır.",
        };

        // Village guards.
        public static readonly string[] Guard =
        {
            "Köyde güvendesin. Kuzey kapısından öteye geçersen gözünü dört aç.",
            "Nöbet bizde, yolcu. Sen işine bak.",
            "Goblinler bir daha çitlere yaklaşamaz, merak etme.",
            "Kuzey yolunda iblis izleri var. Yanına iksir almadan çıkma.",
            "Depocu Hasan'ın ambarı köyün en sağlam yeridir.",
        };

        // Village rumours.
        public static readonly string[] TownRumours =
        {
            "Depocu Hasan'a bıraktığın hiçbir şey kaybolmaz.",
            "Silahçı Baran'ın mızrakları bütün vadide meşhurdur.",
            "Zırhçı Selin kalkanlarını kendi elleriyle döver.",
            "Kuyumcu Leyla üç taşı birleştirip tek bir parlak taş yapabiliyor.",
            "Tüccar Mira'nın iksirleri pahalı ama hayat kurtarır.",
            "Demirci Borin'e eşyanı yükselttir, farkı hemen görürsün.",
            "Bilge Gorian kütüphanesinde kadim rünleri inceler; dünya hakkında bilmediği az şey vardır.",
            "Hancı Varek'in sıcak yahnisi ve Kara Kazan'ın ateşi en yorgun savaşçıyı bile diriltir.",
            "Avcı Rurik bataklıktaki yaratıkların bile huyunu suyunu bilir, yola çıkmadan ona akıl danış.",
            "Rahip Kaelen köyün sunağında her sabah ışık duası eder.",
        };

        // The sage.
        public static readonly string[] Sage =
        {
            "Gölge Diyarı'nın kadim sırları bu parşömenlerde fısıldar. Kuzeydeki iblisler geçmişin karanlık bir yankısıdır sadece...",
            "Elementlerin gücü zihnin berraklığında gizlidir. Ateş yakar, buz yavaşlatır, arkana ise gerçeği büker.",
            "Kızıl Vadi'nin kumları altında unutulmuş krallıklar gömülü. Zarhak bir zamanlar onurlu bir muhafızdı...",
            "Bataklığın derinliklerine adım atacaksan zehrin panzehirini hazır tut. Doğa orada kendi kurallarını yazar.",
            "Kadim taşlardaki rünleri okuyabilenler için dünya açık bir kitaptır, yolcu.",
        };

        // The innkeeper.
        public static readonly string[] Innkeeper =
        {
            "Hoş geldin yolcu! Kara Kazan'ın çorbası her daim kaynar, ocağı hiç sönmez. Geç otur şöyle bir soluklan.",
            "Kuzeyin ayazından gelenler önce buraya uğrar. Sıcak bir tas yahni tüm yorgunluğunu alır.",
            "Gölgeköy halkı birbirine kenetlenmiştir yabancı. Sen bize yardım edersen, biz de sana sırt çevirmeyiz.",
            "Avcı Rurik demin buradaydı, ormanın sınırında yaban kurtları dolaşıyor diyor.",
            "Akşamları Ozan Cemal sazını eline alır, kadim diyarların destanlarını söyleriz.",
        };

        // The hunter.
        public static readonly string[] Hunter =
        {
            "Canavarla dövüşeceksen önce onu gözlemle. Vahşi kurtlar sürü halinde saldırır, teker teker ayırmalısın.",
            "Bataklıktaki kurbağalara dikkat et! Üzerine sıçramadan önce bacaklarını gererler, o an yana kaçmalısın.",
            "Gözünü dört aç, yayını gergin tut. Gölge Diyarı dikkatsiz avcıları affetmez.",
            "Çöl yaratıkları sıcağa alışıktır ama buz büyüleri karşısında hemen sendelerler.",
            "Sadık köpeğim Karabaş tehlikeyi kilometrelerce öteden koklar. O havlamıyorsa köy güvendedir.",
        };

        // The priest.
        public static readonly string[] Priest =
        {
            "Işığın bereketi adımlarına eşlik etsin yolcu. Karanlık ne kadar koyu olursa olsun, inancın ateşi onu yarar.",
            "Ruhunu korkuya teslim etme. Bu kadim sunak ve muhafızların cesareti köyümüzün kalkanıdır.",
            "Bedeninin yaralarını Şifacı Elara sarar; yüreğini ise bu topraklara olan umudun diri tutar.",
            "Kötülük ne kadar yayılırsa yayılsın, ışığın tek bir kıvılcımı bile gölgeleri geri püskürtmeye yeter.",
        };

        // The bard.
        public static readonly string[] Bard =
        {
            "Dinle ey yolcu, rüzgarın fısıldadığı kadim şarkıyı... Vorthas'ın düşüşünü, Gölge Diyarı'nın kaderini...",
            "Bir kahraman gelir der kadim ezgiler; kılıcı şimşek, yüreği çelik, gözlerinde şafağın ışığıyla...",
            "Yolu uzun olanın hikayesi bol olur. Otur hele, sana Kara Bataklık'ın kayıp kraliçesini anlatayım...",
        };
    }

    /// <summary>Companion trainer: lets the player browse, summon and pet a companion.</summary>
    public class PetTrainerInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// npcName is the speaker name passed to OpenDialogue and title is the subtitle under it.
        /// interactRadius is measured on the ground plane, because Update drops the height
        /// difference.
        /// </summary>
        [SerializeField] public string npcName = "Eren";
        public string title = "Yoldaş Eğitmeni";
        public float interactRadius = 3f;

        /// <summary>
        /// Registry of enabled trainers. OnEnable adds each instance and OnDisable removes it, so a
        /// disabled trainer never stays in the list.
        /// </summary>
        public static readonly List<PetTrainerInteractable> All = new List<PetTrainerInteractable>();
        /// <summary>
        /// The order here is the browsing order of the 'next companion' button: Wolf, Fox, Drake,
        /// and then Wolf again.
        /// </summary>
        private static readonly PetKind[] AvailablePets = { PetKind.Wolf, PetKind.Fox, PetKind.Drake };
        /// <summary>
        /// The last range state sent to the HUD. It lets Update call SetInteractInRange only when
        /// the player crosses the radius, not on every frame.
        /// </summary>
        private bool inRange;
        /// <summary>
        /// Counts up by one per 'next' press and is never reset. ShowPetMenu reduces it modulo
        /// AvailablePets.Length, so the browsing position carries over between conversations with
        /// the same trainer.
        /// </summary>
        private int selectedPetIndex;

        public string Prompt
        {
            get
            {
                // Returns a fixed text that reads neither npcName nor title, so changing those
                // fields leaves the prompt unchanged.
                return "Yoldaş Eğitmeni Eren ile Konuş";
            }
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void Update()
        {
            PlayerController pc = PlayerController.Instance;
            if (pc == null)
            {
                return;
            }

            Vector3 delta = pc.transform.position - transform.position;
            // Drops the height difference so a player on a slope or a step is judged by horizontal
            // distance only.
            delta.y = 0f;
            // Comparing squared lengths avoids a square root. With radius 3 the limit is 9: an
            // offset of (2, 5, 2) gives 4 + 4 = 8 once y is cleared, so the player is in range.
            bool near = delta.sqrMagnitude <= interactRadius * interactRadius;
            if (near != inRange)
            {
                // inRange is updated even when no HUD exists. If a HUD appears later, it is only
                // told at the next crossing of the radius.
                inRange = near;
                if (HUD.Instance != null)
                {
                    HUD.Instance.SetInteractInRange(this, inRange);
                }
            }
        }

        public void Interact()
        {
            // The talk is reported before the player and HUD checks, so quest progress for
            // "pet_trainer" counts even when the menu cannot open.
            if (QuestManager.Instance != null)
            {
                QuestManager.Instance.ReportTalk("pet_trainer");
            }

            PlayerController pc = PlayerController.Instance;
            if (pc == null || HUD.Instance == null)
            {
                return;
            }
            // A PetCompanion component has to exist before the menu reads PetCompanion.Instance.
            EnsurePetManager(pc);
            ShowPetMenu(pc);
        }

        private void ShowPetMenu(PlayerController pc)
        {
            if (pc == null || HUD.Instance == null)
            {
                return;
            }

            PetCompanion pet = PetCompanion.Instance;
            // The modulo turns the growing counter into a valid index. For example, after four
            // presses 4 % 3 = 1 selects Fox.
            PetKind currentKind = AvailablePets[selectedPetIndex % AvailablePets.Length];
            string currentPetName = PetName(currentKind);
            // Only Wolf and Fox are tested, so any other kind gets the Drake bonus text.
            string bonusDesc = (currentKind == PetKind.Wolf) ? "<color=#80C0FF>+%10 Hareket Hızı</color> ve hızlı ganimet toplama." : (currentKind == PetKind.Fox) ? "<color=#FFD700>+%20 Büyü & Altın Bulma Şansı</color> ve akıllı toplama." : "<color=#FF6040>+%8 Maksimum Can, +%6 Hasar</color> ve alev kükremesi.";

            // The shown companion counts as active only when the current pet's Kind equals the
            // browsed kind. That choice decides both the status tag and which action the main
            // button runs.
            bool isActive = pet != null && pet.Kind == currentKind;
            string status = isActive ? " <color=#60FF60>(Şu An Aktif Yoldaşın)</color>" : "";

            string msg = $"Selam yabancı! Yaban ellerde sadık bir yoldaş can kurtarır. Yere düşen altınları ve materyalleri senin için koşup toplar, sana kadim güçler aşılar.\n\n<b>Yoldaş:</b> {currentPetName}{status}\n<b>Özellik:</b> {bonusDesc}\n\n<size=80%><color=#888888>Diğer yoldaşları incelemek için 'Sonraki Yoldaş' seçin.</color></size>";

            string actionButton = isActive ? "Yoldaşı Sev / Besle" : "Yoldaşı Çağır";
            // Both lambdas capture pet and currentKind as they are when the menu is built. Petting
            // therefore acts on that pet object, and summoning picks the kind that was on screen.
            System.Action actionCallback = isActive ? new System.Action(() => { pet.Pet(); }) : new System.Action(() => { SelectPet(currentKind); });

            // The second button moves to the next companion and rebuilds the whole dialogue
            // through ShowPetMenu, so the name, bonus text, status and main action all refresh
            // together.
            HUD.Instance.OpenDialogue(npcName, title, msg, actionButton, actionCallback, "Sonraki Yoldaş", new System.Action(() =>
            {
                selectedPetIndex++;
                ShowPetMenu(pc);
            }));
        }

        private void SelectPet(PetKind kind)
        {
            // Reads the player again because this runs from a button callback, possibly some time
            // after the menu opened.
            PlayerController pc = PlayerController.Instance;
            if (pc == null)
            {
                return;
            }

            // Called again so that a missing companion object is recreated before SetPet. The
            // banner and sound only play when PetCompanion.Instance is present afterwards.
            EnsurePetManager(pc);
            if (PetCompanion.Instance != null)
            {
                PetCompanion.Instance.SetPet(kind);
                string petName = PetName(kind);
                if (HUD.Instance != null)
                {
                    HUD.Instance.ShowBanner("YENİ YOLDAŞ", $"{petName} artık seninle seyahat ediyor!", UITheme.Gold);
                }
                SoundManager.Play("upgrade", 1f, 0.08f);
            }
        }

        private static void EnsurePetManager(PlayerController pc)
        {
            // Builds a new PetCompanion only when none is registered, so repeated calls do not
            // stack companions.
            if (PetCompanion.Instance == null)
            {
                GameObject go = new GameObject("PetCompanion");
                // Subtracting forward places the companion 2 units behind the player. A player at
                // the origin facing +z gets it at (0, 0, -2).
                go.transform.position = pc.transform.position - pc.transform.forward * 2f;
                go.AddComponent<PetCompanion>();
            }
        }

        private static string PetName(PetKind kind)
        {
            switch (kind)
            {
                case PetKind.Wolf: return "Gölge Kurdu";
                case PetKind.Fox: return "Kutup Tilkisi";
                case PetKind.Drake: return "Alev Ejderciği";
                // Reached by any kind outside the three available companions.
                default: return "Yok";
            }
        }
    }

    /// <summary>
    /// Per-zone enemy camp lists + chest art. Loaded as a ScriptableObject asset
    /// from Resources/ProgressionConfig.
    /// </summary>
    public class ProgressionConfig : ScriptableObject
    {
        /// <summary>A camp: enemy id, position and how many.</summary>
        [System.Serializable]
        public class Camp
        {
            /// <summary>
            /// enemyId is looked up through GameDatabase.GetEnemy in ZoneEnemies. position and
            /// count describe where the camp is and how many enemies it has.
            /// </summary>
            public string enemyId;
            public Vector3 position;
            public int count;
        }

        /// <summary>The camps of one zone scene, with its recommended level.</summary>
        [System.Serializable]
        public class ZoneRoster
        {
            /// <summary>
            /// Get compares this field to the requested scene by exact, case-sensitive string
            /// equality.
            /// </summary>
            public string scene;
            public string displayName;
            public int recommendedLevel;
            public List<Camp> camps = new List<Camp>();
        }

        public List<ZoneRoster> zones = new List<ZoneRoster>();

        /// <summary>
        /// The chest fields are only stored here; nothing in this class reads them.
        /// </summary>
        public string chestLidName = "SM_Gen_Prop_Chest_01_Lid_01";
        public GameObject chestPrefab;

        /// <summary>Spawner-only enemy ids, never counted as camp monsters.</summary>
        static readonly HashSet<string> InternalIds = new HashSet<string> { "treasure_goblin", "dark_knight", "slime_small", "goblin_thief", "boar_tusk" };
        static ProgressionConfig cached;
        /// <summary>
        /// Set on the first access to Instance. After that, Instance reloads only while cached is
        /// null, which covers a missing asset and a destroyed one because Unity's == treats
        /// destroyed objects as null.
        /// </summary>
        static bool looked;

        /// <summary>The config asset (Resources), loaded again while it is missing.</summary>
        public static ProgressionConfig Instance
        {
            get
            {
                // While the asset is missing, every access to Instance calls Resources.Load again
                // and still returns null.
                if (!looked || cached == null)
                {
                    looked = true;
                    cached = Resources.Load<ProgressionConfig>("ProgressionConfig");
                }
                return cached;
            }
        }

        public ZoneRoster Get(string scene)
        {
            // A linear scan that skips null entries. If two rosters share a scene, the first one
            // in the list wins.
            foreach (ZoneRoster z in zones)
            {
                if (z != null && z.scene == scene)
                {
                    return z;
                }
            }
            return null;
        }

        /// <summary>The zone's camp monsters as EnemyDefinitions, each once. Empty when the
        /// zone or the database is missing.</summary>
        public List<EnemyDefinition> ZoneEnemies(string scene)
        {
            List<EnemyDefinition> result = new List<EnemyDefinition>();
            GameDatabase db = GameDatabase.Instance;
            ZoneRoster roster = Get(scene);
            // A missing zone or database returns the new empty list, never null, so callers can
            // loop over the result directly.
            if (roster == null || db == null)
            {
                return result;
            }

            foreach (Camp camp in roster.camps)
            {
                // IsCampMonster rejects a null result, which covers an enemy id the database does
                // not return.
                EnemyDefinition enemy = db.GetEnemy(camp.enemyId);
                // List.Contains removes duplicates. A monster that appears in three camps is added
                // once, at the position of its first camp.
                if (IsCampMonster(enemy) && !result.Contains(enemy))
                {
                    result.Add(enemy);
                }
            }
            return result;
        }

        /// <summary>A regular camp monster: not a boss, has a prefab and a loot table, and is
        /// neither a spawner id, a "_spawn" id nor a "rare_" id.</summary>
        public static bool IsCampMonster(EnemyDefinition d)
        {
            // Checks are ordered so the null and empty-id tests run before the id is used. For
            // example, "wolf_spawn" fails on its suffix, "rare_wolf" fails on its prefix, and
            // "treasure_goblin" fails through InternalIds. The comparisons are case-sensitive.
            return d != null && !d.isBoss && d.prefab != null && d.lootTable != null
                && !string.IsNullOrEmpty(d.id)
                && !InternalIds.Contains(d.id)
                && !d.id.EndsWith("_spawn") && !d.id.StartsWith("rare_");
        }
    }

    /// <summary>
    /// The attribute lets quest assets be created from the Unity asset menu.
    /// </summary>
    [CreateAssetMenu(menuName = "MMO/Quest Definition")]
    public class QuestDefinition : ScriptableObject
    {
        public string id;
        public string title;
        [TextArea]
        public string description;
        [TextArea]
        public string offerText;
        [TextArea]
        public string progressText;
        [TextArea]
        public string completeText;
        /// <summary>
        /// targetEnemyId is what Counts matches against. targetEnemyName is only display text, and
        /// ObjectiveLine falls back to the id when the name is empty.
        /// </summary>
        public string targetEnemyId;
        public string targetEnemyName;
        public ItemDefinition rewardItem;
        public QuestDefinition nextQuest;
        [Header("Objective")]
        public QuestObjective objective;
        [Tooltip("Rewards are granted where the objective is finished (no walk back).")]
        public bool autoComplete;
        [Tooltip("The next quest in the chain starts on its own after this one.")]
        public bool autoAcceptNext;
        [Header("Side quest")]
        [Tooltip("Side quests run next to the story chain (GameDatabase.sideQuests, up to QuestManager.MaxSideQuests at once).")]
        public bool side;
        [Tooltip("Side quest: offered only once this quest (story or side) is finished.")]
        public QuestDefinition requires;
        [Tooltip("Side quest: offered only once the story reached this quest (it is finished) - side quests open stage by stage.")]
        public QuestDefinition storyGate;

        static readonly string[] ChapterTitles =
        {
            "",
            "Gölgeköy'ün Sınırı",
            "Ölü Orman",
            "Gölge Mağarası",
            "Kızıl Vadi",
            "Buzul Ova",
            "Kül Dağı",
            "Kara Bataklık",
            "Gölge Diyarı'nın Efsanesi",
        };

        /// <summary>"Bölüm 2: Ölü Orman"; empty for an unknown chapter.</summary>
        public static string ChapterName(int chapter)
        {
            // For example, chapter 2 gives "Bölüm 2: Ölü Orman", while 0, -1 or 9 give the empty
            // string.
            return (chapter > 0 && chapter < ChapterTitles.Length) ? "Bölüm " + chapter + ": " + ChapterTitles[chapter] : "";
        }

        /// <summary>True when a kill of this enemy id counts for the quest.</summary>
        public bool Counts(string enemyId)
        {
            // An empty or null id always fails. Because of this, a quest with an empty
            // targetEnemyId is not matched by an empty kill id.
            if (string.IsNullOrEmpty(enemyId))
            {
                return false;
            }
            if (enemyId == targetEnemyId)
            {
                return true;
            }
            // Checked for null because a serialized asset can hold a null array despite the
            // field's default. For example, targetEnemyId "wolf" with altEnemyIds {"wolf_alpha"}
            // counts kills of both.
            if (altEnemyIds != null)
            {
                foreach (string alt in altEnemyIds)
                {
                    if (alt == enemyId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The tracker line for the given progress.</summary>
        public string ObjectiveLine(int progress)
        {
            // Progress is capped for display: progress 11 with requiredKills 8 shows 8. done is
            // then true exactly when progress has reached the requirement.
            int shown = Mathf.Min(progress, requiredKills);
            if (!string.IsNullOrEmpty(objectiveText))
            {
                // objectiveText is a format string with {0} as the shown progress and {1} as the
                // requirement; "Kurt: {0}/{1}" at 3 of 8 gives "Kurt: 3/8". A placeholder above
                // {1} or an unmatched brace makes string.Format throw a FormatException.
                return string.Format(objectiveText, shown, requiredKills);
            }

            string target = string.IsNullOrEmpty(targetEnemyName) ? targetEnemyId : targetEnemyName;
            bool done = shown >= requiredKills;
            // The objective chooses how the line looks. Counted objectives print shown/required,
            // while Travel, ReachCamp, Talk and KillBoss only switch between a 'to do' text and a
            // 'done' text.
            switch (objective)
            {
                case QuestObjective.KillAny:
                    return string.Format("{0} canavarları: {1}/{2}", zoneName, shown, requiredKills);
                case QuestObjective.Collect:
                    return string.Format("{0}: {1}/{2}", collectItemName, shown, requiredKills);
                case QuestObjective.Travel:
                    return done ? zoneName + " bölgesine ulaşıldı" : zoneName + " bölgesine git";
                case QuestObjective.ReachCamp:
                    return done ? "Bulundu: " + target : "Bul: " + target + " (" + zoneName + ")";
                case QuestObjective.Talk:
                    return done ? target + " ile konuşuldu" : target + " ile konuş";
                case QuestObjective.KillBoss:
                    return done ? "Yenildi: " + target : "Yen: " + target;
                default:
                    // Kill objectives and any other unlisted value print the target with its
                    // count.
                    return string.Format("{0}: {1}/{2}", target, shown, requiredKills);
            }
        }

        /// <summary>
        /// requiredKills is the goal for every objective type, not only kills. A Travel, Talk or
        /// KillBoss quest reads as done once progress reaches this value, for example 1.
        /// </summary>
        public int requiredKills = 8;
        public int rewardXp = 120;
        public int rewardGold = 60;
        public Rarity rewardRarity = Rarity.Rare;

        [Tooltip("Other enemy ids that also count (e.g. a pack leader).")]
        public string[] altEnemyIds = new string[0];

        [Tooltip("Scene the objective happens in (empty = anywhere).")]
        public string zoneScene = "";

        [Tooltip("Zone display name for the tracker / hints.")]
        public string zoneName = "";
        public string collectItemName = "";
        [Range(0.05f, 1f)]
        public float collectChance = 0.5f;

        /// <summary>
        /// Stored for other code; nothing in this class reads the radius.
        /// </summary>
        public float targetRadius = 14f;
        [Tooltip("Tracker line; {0}/{1} = progress/required. Empty = generated.")]
        public string objectiveText = "";

        [Header("Flow")]
        [Tooltip("Suggested level, shown in the offer and the tracker.")]
        public int recommendedLevel = 1;
        [Tooltip("Who hands it in when autoComplete is off (tracker text).")]
        public string giverName = "Yaşlı Bilge Aldric";
        [Tooltip("Side quest: NpcInteractable.role of the villager who offers it and takes it back.")]
        public string giverRole = "";
        [Tooltip("Side quest: offered from this character level on.")]
        public int minLevel = 1;

        [Header("Story")]
        [Tooltip("Story chapter (1 = Gölgeköy ... 8 = the epilogue); side quests carry the chapter they open in.")]
        public int chapter = 1;
    }
}
