/*
 * Three village services share one pattern: each registers in a static All list while enabled,
 * checks every frame whether the player is within interactRadius on the ground plane, and tells
 * the HUD only when that state flips. The smith opens an upgrade window, steps through crafting
 * recipes and sells socket, gem and upgrade operations for gold, requesting a save after each
 * successful change. The bounty board shows the running bounty, a cooldown or a cached offer that
 * can be accepted or rerolled a limited number of times. The healer restores health and mana for a
 * level-based fee.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace MMO
{
    /// <summary>
    /// Demirci NPC'si. Tıklandığında oyuncu yakınsa zanaat/yuva/upgrade penceresini açar.
    /// </summary>
    public class BlacksmithInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of enabled smiths; OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly List<BlacksmithInteractable> All = new List<BlacksmithInteractable>();
        public string npcName = "Demirci";
        public string title = "Köy Demircisi";
        public float interactRadius = 3f;
        public Animator animator;
        public const int MaxUpgrades = 9;
        /// <summary>
        /// Socket cap for double-tier items; MaxSocketsFor returns it or 1, and AddSocket compares
        /// against it to pick its error text.
        /// </summary>
        public const int MaxSockets = 2;

        private bool inRange;
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        public string Prompt => "Demirci: " + npcName;
        // Demircinin tıklandığında söylediği selam (NpcLines.SmithGreeting).
        public string Greeting => NpcLines.SmithGreeting();

        /// <summary>
        /// Pricing is delegated entirely to UpgradeSystem.GetGoldCost.
        /// </summary>
        public static int UpgradeCost(ItemInstance it) => UpgradeSystem.GetGoldCost(it);

        private void Start()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>();
        }

        private void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            Vector3 d = pc.transform.position - transform.position; d.y = 0f;
            // The squared comparison avoids a square root; with radius 3 the flattened offset must
            // have a squared length of at most 9.
            bool near = d.sqrMagnitude <= interactRadius * interactRadius;
            // The 0.01 threshold keeps LookRotation from receiving a near-zero vector when the
            // player stands on the smith.
            if (near && d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 4f);
            if (near != inRange)
            {
                inRange = near;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            // The talk is reported to quest tracking before the upgrade window opens.
            if (QuestManager.Instance != null) QuestManager.Instance.ReportTalk("smith");
            if (HUD.Instance != null) HUD.Instance.OpenUpgrade(this);
        }

        /// <summary>Zanaat akışı: materyalleri topla → ocağa gel → eşyayı döv.
        /// Tarifler sırayla gezilir ("Sonraki Tarif").</summary>
        private int recipeIndex;  // o an gösterilen tarif
        /// <summary>
        /// recipeIndex only grows while browsing, and the modulo below wraps it. For example, with
        /// 4 recipes an index of 6 shows the third recipe and the header reads 3/4.
        /// </summary>
        public void OpenCraftingMenu(PlayerController pc)
        {
            if (pc == null || HUD.Instance == null) return;
            var list = CraftingSystem.AllRecipes;
            if (list == null || list.Count == 0) return;
            int n = list.Count;
            if (recipeIndex < 0) recipeIndex = 0;
            var r = list[recipeIndex % n];

            // When materials or gold are short, CanCraft fills missing with the text shown at the
            // bottom; the material lines are built separately from the bag counts.
            bool ok = CraftingSystem.CanCraft(pc, r, out string missing);
            string mats = "";
            foreach (var req in r.materials)
            {
                var md = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(req.defId) : null;
                string mname = md != null ? md.displayName : req.defId;
                int have = pc.Inventory != null ? pc.Inventory.Count(req.defId) : 0;
                // Green when the bag holds enough of that material, red otherwise; for example, 2
                // of 5 shows red 2/5.
                string color = have >= req.count ? "#9BFF9B" : "#FF7070";
                mats += $"\n • <color={color}>{mname}: {have}/{req.count}</color>";
            }
            var target = GameDatabase.Instance != null ? GameDatabase.Instance.GetItem(r.targetItemId) : null;
            // The shown level comes from the target item's levelReq, raised to at least 1; if the
            // target definition is not found, the recipe's itemLevel is used instead.
            int gateLevel = target != null ? Mathf.Max(1, target.levelReq) : r.itemLevel;

            string body =
            $"<b>{r.name}</b> (<color={RarityColors.Hex(r.rarity)}>{RarityColors.TR(r.rarity)}</color> · gerekli seviye {gateLevel})\n" +
            $"<i>{r.desc}</i>\n\n" +
            $"<b>Gereken Materyaller:</b>{mats}\n\n" +
            $"<b>Altın Maliyeti:</b> {r.goldCost:N0} Altın\n\n" +
            (ok ? "<color=#9BFF9B>Tüm materyaller hazır! Eşyayı dövebilirsin.</color>" : $"<color=#FFA070>{missing}</color>");

            if (ok)
            {
                // The forge button crafts and then reopens this menu, so counts and readiness
                // reflect the new bag contents; the crafted item and message are discarded here.
                HUD.Instance.OpenDialogue(npcName, $"Demirci Zanaat Ocağı ({recipeIndex % n + 1}/{n})", body,
                    "Eşyayı Döv",
                    () => { Craft(pc, r, out _, out _); OpenCraftingMenu(pc); },
                    "Sonraki Tarif >>",
                    () => { recipeIndex++; OpenCraftingMenu(pc); });
            }
            else
            {
                // Without all materials the first button returns to the upgrade window instead of
                // crafting.
                HUD.Instance.OpenDialogue(npcName, $"Demirci Zanaat Ocağı ({recipeIndex % n + 1}/{n})", body,
                    "Ocağa Dön", () => HUD.Instance.OpenUpgrade(this),
                    "Sonraki Tarif >>", () => { recipeIndex++; OpenCraftingMenu(pc); });
            }
        }

        /// <summary>
        /// Every successful smith operation calls this to request an immediate save.
        /// </summary>
        private static void Save()
        {
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
        }

        public UpgradeSystem.UpgradeResult Upgrade(PlayerController pc, ItemInstance it, out string message)
        {
            // Success and FailedKept both get a sound and a save; any other result plays nothing
            // and saves nothing.
            var r = UpgradeSystem.TryUpgrade(pc, it, out message);
            if (r == UpgradeSystem.UpgradeResult.Success) { SoundManager.Play("upgrade"); Save(); }
            else if (r == UpgradeSystem.UpgradeResult.FailedKept) { SoundManager.Play("ui_error", 0.85f); Save(); }
            return r;
        }

        public bool Craft(PlayerController pc, CraftingSystem.CraftingRecipe recipe, out ItemInstance created, out string message)
        {
            // Only a successful craft plays the sound and saves.
            bool ok = CraftingSystem.Craft(pc, recipe, out created, out message);
            if (ok) { SoundManager.Play("upgrade"); Save(); }
            return ok;
        }

        // ============================================================
        //  Mücevher yuvaları — eşyanın türüne göre 1 veya 2 yuva
        // ============================================================

        /// <summary>Her eşya için en fazla yuva sayısı (bkz. ItemInstance.sockets). Silah, kalkan,
        /// göğüs, baş, bacak ve yan el parçaları 2 yuva alır; diğer kuşanılabilir eşyalar 1 yuva.</summary>
        public static int MaxSocketsFor(ItemInstance it)
        {
            // Null or non-equippable items get 0 sockets; equippable weapons, shields, and chest,
            // head, legs or off-hand pieces get MaxSockets (2); every other equippable item gets
            // 1.
            var d = it != null ? it.Def : null;
            if (d == null || !d.IsEquippable) return 0;
            bool isDoubleTier =
                d.type == ItemType.Weapon || d.type == ItemType.Shield ||
                d.slot == EquipSlot.Chest || d.slot == EquipSlot.Head ||
                d.slot == EquipSlot.Legs || d.slot == EquipSlot.OffHand;
            return isDoubleTier ? MaxSockets : 1;
        }

        public static bool CanAddSocket(ItemInstance it)
        {
            // Uses the same cap as MaxSocketsFor; a weapon holding 1 socket can still gain one, a
            // ring holding 1 cannot.
            return it != null && it.Def != null && it.Def.IsEquippable && it.sockets < MaxSocketsFor(it);
        }

        /// <summary>Açılacak ek yuvanın bedeli — eşyanın temel seviyesine ve mevcut yuva sayısına göre artar.</summary>
        public static int AddSocketCost(ItemInstance it)
        {
            if (it == null || it.Def == null) return 0;
            // Cost grows with the number of the socket being opened. For example, if GoldPerKill
            // returns 12 and the item has 1 socket, raw = 10 × 12 × 2 + 50 = 290.
            float raw = 10f * Balance.GoldPerKill(it.BaseLevel) * (it.sockets + 1) + 50f;
            // Rounds to the nearest multiple of 5: 290 stays 290, and 293 becomes 295.
            return Mathf.RoundToInt(raw / 5f) * 5;
        }

        /// <summary>Sabit mücevher çıkarma bedeli.</summary>
        public static int UnsocketCost => 50;

        /// <summary>Tek bir mücevheri çıkarmanın bedeli — eşyanın temel seviyesine göre.</summary>
        public static int RemoveGemCost(ItemInstance it)
        {
            // A null item is priced at level 1. For example, GoldPerKill 12 gives (36 + 20) / 5 =
            // 11.2, which rounds to 11, so the price is 55 gold.
            int level = it != null ? it.BaseLevel : 1;
            return Mathf.RoundToInt((3f * Balance.GoldPerKill(level) + 20f) / 5f) * 5;
        }

        /// <summary>İçindeki tüm mücevherleri çıkarmanın bedeli — mücevher başına çıkarma bedeli
        /// × mücevher sayısı.</summary>
        public static int UnsocketCostFor(ItemInstance it)
        {
            // A null item or gem list counts as 1, and an empty list is raised to 1, so the price
            // is never below one removal; 2 gems at 55 each cost 110.
            int count = it != null && it.socketedGems != null ? it.socketedGems.Count : 1;
            return RemoveGemCost(it) * Mathf.Max(1, count);
        }

        public bool AddSocket(PlayerController pc, ItemInstance it, out string error)
        {
            error = "";
            // All checks run before any gold moves, so a refusal leaves the bag and the item
            // untouched.
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { error = "Bu eşyaya yuva açılamaz"; return false; }
            int maxSockets = MaxSocketsFor(it);
            if (it.sockets >= maxSockets) { error = maxSockets >= MaxSockets ? $"En fazla {MaxSockets} yuva açılabilir" : "Bu parçaya en fazla 1 yuva açılabilir"; return false; }
            int cost = AddSocketCost(it);
            if (pc.Inventory.gold < cost) { error = "Yeterli altın yok (" + cost.ToString("N0") + ")"; return false; }
            // Gold is taken, the socket count is raised, and then Equipment.Reapply receives the
            // item; every socket or gem change in this class ends with that call.
            pc.Inventory.AddGold(-cost);
            it.sockets++;
            pc.Equipment.Reapply(it);
            SoundManager.Play("upgrade", 0.8f);
            Save();
            return true;
        }

        /// <summary>
        /// Lists the gem items in the bag through GemSystem; a null player passes a null inventory.
        /// </summary>
        public static List<ItemInstance> GemChoices(PlayerController pc) => GemSystem.GemsInBag(pc != null ? pc.Inventory : null);

        /// <summary>UI için diğer ad: SocketGem ile aynı davranış.</summary>
        public bool InsertGem(PlayerController pc, ItemInstance it, string gemDefId, out string error) => SocketGem(pc, it, gemDefId, out error);

        public bool SocketGem(PlayerController pc, ItemInstance it, string gemDefId, out string error)
        {
            error = "";
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { error = "Geçersiz eşya"; return false; }
            if (it.socketedGems == null) it.socketedGems = new List<string>();
            // Free slots are sockets minus socketed gems, so with 2 sockets and 2 gems nothing can
            // be inserted. A list created just above for a null gem list starts the count at 0.
            if (it.sockets <= it.socketedGems.Count) { error = it.sockets == 0 ? "Önce bir yuva aç" : "Boş yuva yok"; return false; }
            // The gem stack is found first and GemSystem places the gem; only after that succeeds
            // is one unit removed from the stack, so a failed placement costs nothing.
            var gemInst = FindGem(pc, gemDefId);
            if (gemInst == null) { error = "Çantada bu mücevher yok"; return false; }
            if (!GemSystem.SocketGem(it, gemDefId)) { error = "Mücevher takılamadı"; return false; }
            pc.Inventory.Remove(gemInst, 1);
            pc.Equipment.Reapply(it);
            SoundManager.Play("gem_socket");
            Save();
            return true;
        }

        /// <summary>Yuvadaki mücevheri çıkar → çantaya döner (yer şart; bedeli ödenir).</summary>
        public bool RemoveGem(PlayerController pc, ItemInstance it, int socketIndex, out string error)
        {
            error = "";
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { error = "Geçersiz eşya"; return false; }
            // socketIndex must point at an existing entry in socketedGems, not merely at an opened
            // socket.
            if (it.socketedGems == null || socketIndex < 0 || socketIndex >= it.socketedGems.Count) { error = "Bu yuvada mücevher yok"; return false; }
            int cost = RemoveGemCost(it);
            if (pc.Inventory.gold < cost) { error = "Yeterli altın yok (" + cost.ToString("N0") + ")"; return false; }
            // The returned gem is built before anything changes, so the space check can refuse the
            // whole operation; if the gem definition cannot be found, the gem is removed from the
            // socket and no item is returned.
            var gem = MakeGem(it.socketedGems[socketIndex]);
            if (gem != null && !CanTake(pc, gem)) { error = "Çantada yeterli yer yok"; return false; }
            pc.Inventory.AddGold(-cost);
            it.socketedGems.RemoveAt(socketIndex);
            if (gem != null) pc.Inventory.TryAdd(gem);
            pc.Equipment.Reapply(it);
            SoundManager.Play("gem_socket", 0.7f);
            Save();
            return true;
        }

        /// <summary>Yuvadaki mücevheri çantadaki başka bir mücevherle değiştirir; eskisi çantaya
        /// döner, yer yoksa yere düşer.</summary>
        public bool ReplaceGem(PlayerController pc, ItemInstance it, int socketIndex, string newGemDefId, out string error)
        {
            error = "";
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { error = "Geçersiz eşya"; return false; }
            if (it.socketedGems == null || socketIndex < 0 || socketIndex >= it.socketedGems.Count) { error = "Bu yuvada mücevher yok"; return false; }
            // The new gem must have a known gem definition and must differ from the gem already in
            // that socket.
            if (GemSystem.Get(newGemDefId) == null) { error = "Geçersiz mücevher"; return false; }
            if (it.socketedGems[socketIndex] == newGemDefId) { error = "Bu mücevher zaten takılı"; return false; }
            var newGemInst = FindGem(pc, newGemDefId);
            if (newGemInst == null) { error = "Çantada bu mücevher yok"; return false; }
            int cost = RemoveGemCost(it);
            if (pc.Inventory.gold < cost) { error = "Yeterli altın yok (" + cost.ToString("N0") + ")"; return false; }
            var oldGem = MakeGem(it.socketedGems[socketIndex]);
            // Yığının son tanesi kullanılırsa çantada bir yer boşalır
            bool slotFrees = newGemInst.quantity <= 1;
            if (oldGem != null && !slotFrees && !CanTake(pc, oldGem)) { error = "Çantada yeterli yer yok"; return false; }
            pc.Inventory.AddGold(-cost);
            // The new gem leaves the bag before the old one is added, which is what makes the
            // freed slot usable; if TryAdd still fails, the old gem drops at the player's
            // position.
            pc.Inventory.Remove(newGemInst, 1);
            it.socketedGems[socketIndex] = newGemDefId;
            if (oldGem != null && !pc.Inventory.TryAdd(oldGem)) LootManager.SpawnPlayerDrop(oldGem, pc.transform.position);
            pc.Equipment.Reapply(it);
            SoundManager.Play("gem_socket", 1f);
            Save();
            return true;
        }

        /// <summary>Eşyanın içindeki tüm mücevherleri çıkarır → çanta (yer şart; bedeli = mücevher
        /// başına çıkarma bedeli × mücevher sayısı).</summary>
        public bool Unsocket(PlayerController pc, ItemInstance it, out string error)
        {
            error = "";
            if (pc == null || it == null || it.Def == null || !it.Def.IsEquippable) { error = "Geçersiz eşya"; return false; }
            if (it.socketedGems == null || it.socketedGems.Count == 0) { error = "Çıkarılacak mücevher yok"; return false; }
            int cost = UnsocketCostFor(it);
            if (pc.Inventory.gold < cost) { error = "Yeterli altın yok (" + cost.ToString("N0") + ")"; return false; }
            // The space check counts one bag slot per removed gem and ignores stacking onto
            // existing gem stacks; with capacity 20, 19 items and 2 gems, the request is refused.
            if (pc.Inventory.items.Count + it.socketedGems.Count > pc.Inventory.capacity)
            { error = "Çantada yeterli yer yok"; return false; }
            pc.Inventory.AddGold(-cost);
            var removed = new List<string>();
            // UnsocketAll fills removed with the ids taken out; each is rebuilt as an item, and
            // any that does not fit drops at the player's position.
            GemSystem.UnsocketAll(it, removed);
            foreach (var gid in removed)
            {
                var gem = MakeGem(gid);
                if (gem != null && !pc.Inventory.TryAdd(gem)) LootManager.SpawnPlayerDrop(gem, pc.transform.position);
            }
            pc.Equipment.Reapply(it);
            SoundManager.Play("gem_socket", 0.7f);
            Save();
            return true;
        }

        /// <summary>
        /// Returns the first bag stack whose defId matches; returns null for a missing player, a
        /// missing inventory or an empty id.
        /// </summary>
        private static ItemInstance FindGem(PlayerController pc, string gemDefId)
        {
            if (pc == null || pc.Inventory == null || string.IsNullOrEmpty(gemDefId)) return null;
            foreach (var s in pc.Inventory.items)
                if (s != null && s.defId == gemDefId) return s;
            return null;
        }

        /// <summary>
        /// Builds a quantity-1 item of the gem definition at its minRarity; returns null when the
        /// database or the definition is missing.
        /// </summary>
        private static ItemInstance MakeGem(string gemId)
        {
            var gdb = GameDatabase.Instance;
            var gem = gdb != null ? gdb.GetItem(gemId) : null;
            if (gem == null) return null;
            return ItemGenerator.Create(gem, 1, gem.minRarity);
        }

        /// <summary>
        /// A bag that is not full always takes the gem; a full bag takes it only if a stack of the
        /// same def is below its maxStack.
        /// </summary>
        private static bool CanTake(PlayerController pc, ItemInstance gem)
        {
            var inv = pc.Inventory;
            if (!inv.IsFull) return true;
            foreach (var s in inv.items)
                if (s != null && s.defId == gem.defId && s.Def != null && s.quantity < s.Def.maxStack) return true;
            return false;
        }

        /// <summary>Birleştir: çantadaki aynı mücevherleri bir üst dereceye birleştirir (bkz. GemSystem.Combine).</summary>
        public bool CombineGems(PlayerController pc, string gemDefId, out string message) => GemSystem.Combine(pc, gemDefId, out message);

        /// <summary>Döküm: eşyayı parçalar (bkz. SalvageSystem.Salvage).</summary>
        public bool Salvage(PlayerController pc, ItemInstance it, out string message) => SalvageSystem.Salvage(pc, it, out message);
    }

    /// <summary>
    /// Ödül panosu: rastgele bir av ilanı gösterir; oyuncu üstlenip o cinsten öldürür —
    /// bittiğinde panoya dönüp ödülü (altın + TP + eşya) alır.
    /// </summary>
    public class BountyBoard : MonoBehaviour, IInteractable
    {
        public static readonly List<BountyBoard> All = new List<BountyBoard>();
        public float interactRadius = 3f;
        private bool inRange;
        /// <summary>
        /// offer caches the generated bounty between interactions, so reopening the board shows the
        /// same one; browsed counts rerolls during the current visit.
        /// </summary>
        private QuestManager.Bounty offer;
        private int browsed;


        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        public string Prompt => "Ödül Panosu";

        private void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            Vector3 d = pc.transform.position - transform.position; d.y = 0f;
            bool near = d.sqrMagnitude <= interactRadius * interactRadius;
            if (near != inRange)
            {
                inRange = near;
                // Leaving range resets browsed, so each new approach allows fresh rerolls; unlike
                // the NPCs, the board never rotates.
                if (!near) browsed = 0;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            var qm = QuestManager.Instance;
            var pc = PlayerController.Instance;
            if (qm == null || pc == null || HUD.Instance == null) return;
            qm.ReportTalk("board");
            // An active bounty blocks new offers: the board shows either the turn-in dialogue or
            // the progress, then returns.
            if (qm.bounty.active)
            {
                if (qm.CanTurnInBounty)
                {
                    HUD.Instance.OpenDialogue("Ödül Panosu", "İlan", $"{qm.bounty.enemyName} avı tamamlandı. Ödül: {qm.bounty.rewardGold} altın, {qm.bounty.rewardXp} TP ve bir teçhizat.", null, null, "Ödülü Al", () => qm.TurnInBounty(pc));
                }
                else
                {
                    string where = string.IsNullOrEmpty(qm.bounty.zoneName) ? "" : " (" + qm.bounty.zoneName + ")";
                    HUD.Instance.OpenDialogue("Ödül Panosu", "İlan", $"Devam eden av: {qm.bounty.enemyName} {qm.bounty.kills}/{qm.bounty.required}{where}. Bitince ödülünü buradan al.", null, null, null, null);
                }
                return;
            }
            // Between bounties, QuestManager reports availability and the minutes left for the
            // cooldown message.
            if (!qm.BountyAvailable)
            {
                HUD.Instance.OpenDialogue("Ödül Panosu", "İlan", $"Yeni ilan {qm.BountyMinutesLeft} dakika sonra asılacak.", null, null, null, null);
                return;
            }
            // A new offer is generated from the player's level only when none is cached; a null
            // result shows an empty board.
            if (offer == null) offer = qm.GenerateBounty(pc.Stats.level);
            if (offer == null) { HUD.Instance.OpenDialogue("Ödül Panosu", "İlan", "Pano boş.", null, null, null, null); return; }
            var show = offer;
            string loc = string.IsNullOrEmpty(show.zoneName) ? "" : " Yer: " + show.zoneName + ".";
            // browsed < 2 allows two rerolls per visit, so at most three offers are seen; after
            // that the second button is hidden and a note says no listings remain.
            bool more = browsed < 2;
            // Accepting clears the cached offer and the reroll count. The other button increments
            // browsed, generates a new offer and calls Interact again to redraw the dialogue.
            HUD.Instance.OpenDialogue("Ödül Panosu", "İlan",
                $"ARANIYOR: {show.required} adet {show.enemyName}.{loc}\nÖdül: {show.rewardGold} altın, {show.rewardXp} TP ve bir teçhizat. Av bitince panoya dön." + (more ? "" : "\n<color=#A09080>Panoda başka ilan kalmadı.</color>"),
                "İlanı Al", () => { qm.AcceptBounty(show); offer = null; browsed = 0; },
                more ? "Başka İlan" : null, more ? (System.Action)(() => { browsed++; offer = qm.GenerateBounty(pc.Stats.level); Interact(); }) : null);
        }
    }

    /// <summary>Şifacı NPC'si: oyuncu yaralıysa bedelli iyileştirme (bkz. Balance.HealerPrice).</summary>
    public class HealerInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of enabled healers, maintained the same way as the other services.
        /// </summary>
        public static readonly List<HealerInteractable> All = new List<HealerInteractable>();
        public string npcName = "Şifacı";
        public string title = "Köy Şifacısı";
        public float interactRadius = 3f;
        public Animator animator;
        private bool inRange;

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        public string Prompt => "Şifa: " + npcName;

        // Şifa bedeli oyuncu seviyesine göre (bkz. Balance.HealerPrice).
        public static int Cost(int level)
        {
            // The price comes entirely from Balance.HealerPrice; a result of 0 makes the heal
            // free.
            return Balance.HealerPrice(level);
        }

        private void Start()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>();
        }

        private void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            Vector3 d = pc.transform.position - transform.position; d.y = 0f;
            // Uses the true distance instead of a squared one; the comparison gives the same
            // result.
            bool near = d.magnitude <= interactRadius;
            if (near && d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 4f);
            if (near != inRange)
            {
                inRange = near;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            var pc = PlayerController.Instance;
            if (pc == null || HUD.Instance == null) return;
            if (QuestManager.Instance != null) QuestManager.Instance.ReportTalk("healer");
            int cost = Cost(pc.Stats.level);
            // The player counts as healthy when health and mana are each within 0.5 of their
            // maximum, and a missing Skills component counts mana as full; a healthy player gets
            // no heal button.
            bool healthyAll = pc.Health.current >= pc.Health.maxHealth - 0.5f &&
                              (pc.Skills == null || pc.Skills.mana >= pc.Stats.MaxMana - 0.5f);
            string text = healthyAll ? "Sapasağlamsın, yolcu. Yaraların olursa gel."
                : (cost > 0 ? $"Yaralarını sarabilirim. Ücreti {cost} altın." : "Yaralarını saralım, bu seferlik ücret yok.");
            // The cost is captured when the dialogue opens and passed to Heal, so that price is
            // charged even if the player's level changes before the click.
            HUD.Instance.OpenDialogue(npcName, title, text,
                healthyAll ? null : (cost > 0 ? $"İyileş ({cost} altın)" : "İyileş"),
                healthyAll ? null : (System.Action)(() => Heal(pc, cost)),
                null, null);
        }

        private void Heal(PlayerController pc, int cost)
        {
            // Gold is checked again at click time, because it can change after the dialogue
            // opened.
            if (cost > 0 && pc.Inventory.gold < cost) { HUD.Instance.Notify("Yeterli altın yok", Color.red); return; }
            if (cost > 0) pc.Inventory.AddGold(-cost);
            // Health.Heal receives the full MaxHealth as its amount, and mana is set directly to
            // MaxMana.
            pc.Health.Heal(pc.Stats.MaxHealth);
            if (pc.Skills != null) pc.Skills.mana = pc.Stats.MaxMana;
            VfxFactory.Nova(pc.transform.position + Vector3.up * 0.1f, new Color(0.5f, 1f, 0.6f), 2f);
            SoundManager.Play("heal");
            HUD.Instance.Notify("Can ve mana yenilendi", new Color(0.5f, 1f, 0.6f));
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
        }
    }
}
