/*
 * Runs a merchant NPC. It builds a priced list of offers from the game database for the hero's
 * level and class, sells from that list, buys any inventory item, and keeps a buyback list of
 * recent sales that every merchant shares. Offers are cached in a static dictionary keyed by role
 * and name. A cached list is kept until the hero's level or class changes or the ten-minute timer
 * runs out. RefreshStock runs on Start and on every Interact before the shop opens. Each trade
 * ends with a sound, a save request and OnStockChanged, so an open shop view can redraw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public class VendorInteractable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Holds every enabled merchant: OnEnable adds it and OnDisable removes it, so disabled
        /// merchants drop out.
        /// </summary>
        public static readonly List<VendorInteractable> All = new List<VendorInteractable>();

        /// <summary>
        /// Shared by all merchants, newest sale at index 0 and capped at MaxBuyback by Sell. Only
        /// ResetAllStock clears it.
        /// </summary>
        public static readonly List<BuybackEntry> Buyback = new List<BuybackEntry>();

        public string npcName = "Tüccar";
        public string title = "Gezgin Satıcı";

        [Tooltip("What this merchant sells (VendorRole contract). Every vendor buys anything.")]
        public VendorRole role = VendorRole.General;

        /// <summary>
        /// SyncStock rebuilds this after every change to offers, so direct edits are overwritten on
        /// the next refresh or purchase.
        /// </summary>
        [Tooltip("Distinct definitions of the current offers (kept in sync with Offers; older code reads it).")]
        public List<ItemDefinition> stock = new List<ItemDefinition>();

        public float buyMultiplier = 2f;    // actual price is explicit now; kept for legacy refs
        public float sellMultiplier = 0.4f; // unused — sells for the item's own sell value (SellPrice)
        public float interactRadius = 3f;

        [Tooltip("Build the stock from the database for the hero's level and class (see the class summary).")]
        public bool dynamicStock = true;

        public Animator animator;

        /// <summary>
        /// Keyed by StockKey, so two merchants with the same role and npcName share one offer list
        /// and one restock timer. Being static, it lives until ResetAllStock clears it.
        /// </summary>
        private static readonly Dictionary<string, StockState> stockByMerchant = new Dictionary<string, StockState>();

        /// <summary>
        /// Applied only to TravellerGoods in BuildGeneral, before the price is rounded to a
        /// multiple of 5.
        /// </summary>
        private const float MaterialMarkup = 2.5f;

        /// <summary>
        /// Each entry is a material id and the lowest hero level at which the general merchant
        /// stocks it.
        /// </summary>
        private static readonly (string id, int lvl)[] TravellerGoods =
        {
            ("mat_wolf_pelt", 1), ("mat_bone_shard", 3), ("mat_spider_silk", 8), ("mat_golem_core", 14),
            ("mat_frost_crystal", 22), ("mat_magma_ember", 28), ("mat_frog_gland", 34),
        };

        // Order in which the weapon classes outside the hero's preference are stocked.
        private static readonly WeaponClass[] WeaponOrder =
        {
            WeaponClass.OneHanded, WeaponClass.TwoHanded, WeaponClass.Spear, WeaponClass.Staff, WeaponClass.Bow, WeaponClass.Dagger,
        };

        /// <summary>
        /// BuildArmour stocks two pieces per slot in this order, with shields after them.
        /// </summary>
        private static readonly EquipSlot[] ArmourSlots =
        {
            EquipSlot.Head, EquipSlot.Shoulders, EquipSlot.Chest, EquipSlot.Hands, EquipSlot.Legs, EquipSlot.Feet,
        };

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Buy checks offers.Contains, so an offer held by a shop view from an older list is
        /// refused after a restock.
        /// </summary>
        public IReadOnlyList<VendorOffer> Offers => offers;

        private List<VendorOffer> offers = new List<VendorOffer>();

        public event System.Action OnStockChanged;

        public string Prompt => "Ticaret: " + npcName;
        public string Greeting => NpcLines.VendorGreeting(role);
        public string RoleLabel => NpcLines.RoleLabel(role);
        public string ShopHint => NpcLines.RoleShopHint(role);

        /// <summary>
        /// Falls back to level 1 when there is no player or no stats, and never goes below 1.
        /// </summary>
        private static int PlayerLevel =>
            PlayerController.Instance != null && PlayerController.Instance.Stats != null
                ? Mathf.Max(1, PlayerController.Instance.Stats.level) : 1;

        private static ClassDefinition PlayerClass => ClassLoot.PlayerClass();

        // ── pricing ─────────────────────────────────────────────────
        public int BuyPrice(VendorOffer o) => o?.price ?? 0;

        /// <summary>The asking price for one definition as this merchant would stock it.</summary>
        public int BuyPrice(ItemDefinition d)
        {
            if (d == null) return 1;
            // Priced at the higher of the hero's level and the item's requirement. For example, a
            // level 5 hero looking at a levelReq 9 sword sees the level 9 price, at the item's
            // minimum rarity.
            return PriceFor(d, Mathf.Max(PlayerLevel, d.levelReq), d.minRarity);
        }

        /// <summary>
        /// Picks the pricing rule by kind, and the first match wins: consumable, gem, iron by id,
        /// then equippable. Anything else costs twice its value, rounded, with a minimum of 1; a
        /// value of 3 gives 6.
        /// </summary>
        private static int PriceFor(ItemDefinition d, int level, Rarity r)
        {
            if (d == null) return 1;
            if (d.type == ItemType.Consumable) return Balance.VendorPotionPrice(d, level);
            if (d.IsGem) return GemSystem.BuyPrice(d.id, level);
            if (d.id == "mat_iron") return Balance.VendorIronPrice(level);
            if (d.IsEquippable) return Balance.VendorGearPrice(d, level, r);
            return Mathf.Max(1, Mathf.RoundToInt(d.value * 2f));
        }

        /// <summary>What it pays: the item's base sell value × quantity.</summary>
        public int SellPrice(ItemInstance it)
        {
            if (it == null || it.Def == null) return 1;
            // Multiplied by stack size, with quantity floored at 1. For example, a BaseSellValue
            // of 4 on a stack of 5 pays 20.
            return Mathf.Max(1, it.BaseSellValue * Mathf.Max(1, it.quantity));
        }

        // ── trading ─────────────────────────────────────────────────
        public int Sell(PlayerController pc, ItemInstance it)
        {
            // Only an item still in the hero's inventory can be sold. Otherwise it returns 0 and
            // nothing changes.
            if (pc == null || pc.Inventory == null || it == null || !pc.Inventory.items.Contains(it)) return 0;
            int price = SellPrice(it);
            // socketed gems go back to the player; buying the item back also charges their removal cost
            List<string> keptGems = it.socketedGems != null && it.socketedGems.Count > 0 ? new List<string>(it.socketedGems) : null;
            // Removal cost per gem times the gem count. It is read before the sockets are cleared,
            // and it is added only to the buyback price, not to what the hero is paid now.
            int gemWorth = keptGems != null ? BlacksmithInteractable.RemoveGemCost(it) * keptGems.Count : 0;
            // The whole stack leaves the bag, but the same object is kept and later stored in the
            // buyback entry.
            pc.Inventory.Remove(it, it.quantity);
            pc.Inventory.AddGold(price);
            var db = GameDatabase.Instance;
            if (keptGems != null)
            {
                // The sockets are emptied so the bought-back item returns without gems. Each gem
                // is recreated as a fresh item at its minimum rarity, and it is dropped at the
                // hero's position if the bag has no room.
                it.socketedGems.Clear();
                if (db != null)
                {
                    foreach (string gid in keptGems)
                    {
                        var def = db.GetItem(gid);
                        if (def == null) continue;
                        var gem = ItemGenerator.Create(def, 1, def.minRarity, 1f);
                        if (!pc.Inventory.TryAdd(gem)) LootManager.SpawnPlayerDrop(gem, pc.transform.position);
                    }
                }
            }
            // The buyback price is the sale price plus gem removal costs; an item sold for 30 with
            // two gems that cost 10 each to remove returns for 50. Oldest entries are trimmed from
            // the end.
            Buyback.Insert(0, new BuybackEntry { item = it, price = price + gemWorth });
            while (Buyback.Count > MaxBuyback) Buyback.RemoveAt(Buyback.Count - 1);
            SoundManager.Play("gold", 1f, 0.08f);
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
            OnStockChanged?.Invoke();
            return price;
        }

        public bool BuyBack(PlayerController pc, BuybackEntry e, out string message)
        {
            message = "";
            // The entry must still be in Buyback. An entry already trimmed or fully bought back is
            // refused.
            if (pc == null || pc.Inventory == null || e == null || e.item == null || !Buyback.Contains(e))
            {
                message = "Bu eşya artık yok"; return false;
            }
            if (pc.Inventory.gold < e.price) { message = "Yeterli altın yok (" + e.price.ToString("N0") + ")"; return false; }
            // A full bag blocks only non-stackable items. A stackable item may still merge into
            // existing stacks, which the partial branch below handles.
            if (pc.Inventory.IsFull && !(e.item.Def != null && e.item.Def.stackable))
            {
                message = "Çanta dolu!"; return false;
            }
            // The partial branch works out how much arrived from how far TryAdd lowered
            // item.quantity, so the count is taken before the call.
            int stackBefore = e.item.quantity;
            if (!pc.Inventory.TryAdd(e.item))
            {
                // no room: part of a stack (or none) came back — charge by what arrived
                int got = stackBefore - e.item.quantity;
                if (got <= 0) { message = "Çanta dolu!"; return false; }
                // The charge is proportional to what arrived. A stack of 10 priced 100 with 4
                // arriving charges 40, and the entry stays with price 60 for the remaining 6.
                int part = Mathf.Max(1, Mathf.RoundToInt(e.price * (got / (float)stackBefore)));
                pc.Inventory.AddGold(-part);
                e.price = Mathf.Max(1, e.price - part);
                message = "Kısmen geri alındı: " + e.item.Name + " ×" + got;
                AfterTrade();
                return true;
            }
            pc.Inventory.AddGold(-e.price);
            Buyback.Remove(e);
            message = "Geri alındı: " + e.item.Name;
            AfterTrade();
            return true;
        }

        public bool Buy(PlayerController pc, VendorOffer offer, out string message)
            => Buy(pc, offer, 1, out message);

        /// <summary>
        /// A limited offer is one item that moves into the bag and leaves the list. An unlimited
        /// offer is never consumed and hands out a freshly generated copy per purchase.
        /// </summary>
        public bool Buy(PlayerController pc, VendorOffer offer, int quantity, out string message)
        {
            message = "";
            if (pc == null || pc.Inventory == null || offer == null || offer.item == null || offer.Def == null || !offers.Contains(offer))
            {
                message = "Bu mal artık satışta değil"; return false;
            }
            var def = offer.Def;
            var inv = pc.Inventory;
            if (!offer.unlimited)
            {
                if (inv.gold < offer.price) { message = "Yeterli altın yok (" + offer.price.ToString("N0") + ")"; return false; }
                if (inv.IsFull) { message = "Çanta dolu!"; return false; }
                // The offer's own item instance goes into the bag, which is why the offer is
                // removed from the list afterwards.
                if (!inv.TryAdd(offer.item)) { message = "Çanta dolu!"; return false; }
                inv.AddGold(-offer.price);
                offers.Remove(offer);
                SyncStock();
                message = "Satın alındı: " + offer.item.Name;
                AfterTrade();
                return true;
            }
            // Clamped to 1..maxStack for stackables and to exactly 1 otherwise. A request for 50
            // potions with maxStack 20 becomes 20.
            int req = Mathf.Clamp(quantity, 1, def.stackable ? Mathf.Max(1, def.maxStack) : 1);
            // Counts how many units the hero can pay for; 95 gold at 20 each gives 4. A price of 0
            // lets the whole request through.
            int affordable = offer.price > 0 ? inv.gold / offer.price : req;
            if (affordable <= 0) { message = "Yeterli altın yok (" + offer.price.ToString("N0") + ")"; return false; }
            req = Mathf.Min(req, affordable);
            // The copy uses the offer item's level and rarity, so the bought item matches the one
            // displayed.
            var copy = ItemGenerator.Create(def, offer.item.itemLevel, offer.item.rarity);
            if (copy == null) { message = "Satın alınamadı"; return false; }
            copy.quantity = req;
            bool fitted = inv.TryAdd(copy);
            // When only part fits, the leftover stays on copy, so 4 requested with 1 left over
            // bills 3.
            int bought = fitted ? req : req - copy.quantity;
            if (bought <= 0) { message = "Çanta dolu!"; return false; }
            // Charged per unit that actually entered the bag.
            inv.AddGold(-offer.price * bought);
            message = "Satın alındı: " + def.displayName + (bought > 1 ? " ×" + bought : "")
                      + (fitted ? "" : " (çanta doldu)");
            AfterTrade();
            return true;
        }

        private void AfterTrade()
        {
            SoundManager.Play("gold", 1f, 0.08f);
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
            OnStockChanged?.Invoke();
        }

        private void Start()
        {
            // Falls back to the first Animator found on this object or its children.
            if (animator == null) animator = GetComponentInChildren<Animator>();
            // keep an old saved prefab's auto-title in step with a retuned role
            if (role == VendorRole.General && title == "Gezgin Satıcı") title = NpcLines.RoleTitle(role);
            if (dynamicStock) RefreshStock();
        }

        private void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            var d = pc.transform.position - transform.position;
            // Flattened to the ground plane, so height differences neither change the range test
            // nor tilt the merchant.
            d.y = 0;
            bool inRange = d.sqrMagnitude <= interactRadius * interactRadius;
            // Skips turning when the hero is almost on the merchant (squared distance at most
            // 0.01), so LookRotation never gets a near-zero vector.
            if (inRange && d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 4f);
            // The HUD hears only about changes in range, not every frame.
            if (inRange != this.inRange)
            {
                this.inRange = inRange;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }
        private bool inRange;

        /// <summary>
        /// The restock window is measured in Time.unscaledTime, so pausing or slowing the game does
        /// not stretch it.
        /// </summary>
        public const float RestockSeconds = 600f;
        public const int MaxBuyback = 12; // last sales that can be bought back, newest first

        public void Interact()
        {
            // Refreshing before the shop opens shows new stock after a level-up or an expired
            // timer. Within the same window the cached list comes back unchanged.
            if (dynamicStock) RefreshStock();

            var quests = QuestManager.Instance;
            if (quests != null)
            {
                quests.ReportTalk("vendor");                         // generic: talk to any merchant
                if (role != VendorRole.General) quests.ReportTalk(TalkRole(role)); // specialists: "weapons"/"armor"/"jeweler"
            }
            if (HUD.Instance != null) HUD.Instance.OpenShop(this);
        }

        /// <summary>The quest Talk target for a specialist.</summary>
        public static string TalkRole(VendorRole r)
        {
            switch (r)
            {
                case VendorRole.Weapons: return "weapons";
                case VendorRole.Armor: return "armor";
                case VendorRole.Jeweler: return "jeweler";
                default: return "vendor";
            }
        }

        /// <summary>
        /// Merchants with the same role and npcName produce the same key and therefore share stock.
        /// </summary>
        private string StockKey => ((int)role) + "|" + npcName;

        /// <summary>Seconds until the shop re-rolls (0 = fresh opening).</summary>
        public float RestockSecondsLeft
        {
            get
            {
                // Reads 0 when this key was never stocked, when the timer has run out, and for
                // stock built with no playing hero (expires is 0).
                if (!stockByMerchant.TryGetValue(StockKey, out var st)) return 0f;
                return Mathf.Max(0f, st.expires - Time.unscaledTime);
            }
        }

        /// <summary>
        /// After this, each merchant's next RefreshStock builds a fresh list.
        /// </summary>
        public static void ResetAllStock() { stockByMerchant.Clear(); Buyback.Clear(); }

        public void RefreshStock() => RefreshStock(false);

        /// <summary>
        /// With force set, the cache check is skipped and the list is always re-rolled.
        /// </summary>
        public void RefreshStock(bool force)
        {
            var db = GameDatabase.Instance;
            if (db == null) return;
            int L = PlayerLevel;
            var cls = PlayerClass;
            // An empty id stands for no class, so classless stock is cached apart from any class's
            // stock.
            string clsId = cls != null ? cls.id : "";
            string key = StockKey;

            // re-roll is part of the game only while a hero is playing — never in a menu
            bool editor = PlayerController.Instance == null || PlayerController.Instance.Stats == null;

            // one re-stock per level / class / time window; open shops keep their list
            if (!force && stockByMerchant.TryGetValue(key, out var prev) && prev.offers.Count > 0)
            {
                // With no playing hero, the cached list is reused whatever its level, class or
                // time. During play, level, class and the unexpired timer must all match.
                if (editor || (prev.level == L && prev.cls == clsId && Time.unscaledTime < prev.expires))
                {
                    // Reassigns and resyncs only when this merchant holds a different list, such
                    // as when another merchant with the same key restocked.
                    if (!ReferenceEquals(offers, prev.offers))
                    {
                        offers = prev.offers;
                        SyncStock();
                    }
                    return;
                }
            }

            var list = new List<VendorOffer>();
            // Any role other than Weapons, Armor or Jeweler, General included, gets potions and
            // materials.
            switch (role)
            {
                case VendorRole.Weapons: BuildWeapons(db, L, cls, list); break;
                case VendorRole.Armor: BuildArmour(db, L, list); break;
                case VendorRole.Jeweler: BuildGems(db, L, list); break;
                default: BuildGeneral(db, L, list); break;
            }

            // the showpiece: a chance at one crafted rare for the hero (from level 3)
            if (role == VendorRole.Weapons || role == VendorRole.Armor) MaybeAddRare(list, L);
            // Returning here leaves the previous offers and cache entry untouched.
            if (list.Count == 0) return; // definitions broken — never sell an empty board

            // An expires of 0 for a menu build means the first refresh during play sees the timer
            // as passed and re-rolls.
            stockByMerchant[key] = new StockState
            {
                offers = list,
                level = L,
                cls = clsId,
                expires = editor ? 0f : Time.unscaledTime + RestockSeconds,
            };
            offers = list;
            SyncStock();

            if (!editor)
                Debug.Log($"[Vendor] {npcName} ({role}) restocked for level {L} {(clsId.Length > 0 ? clsId : "-")}: {list.Count} offers, first '{(list[0].Def != null ? list[0].Def.id : "?")}' {list[0].price} gold, {CountRarity(list, Rarity.Magic)} Magic, {CountRarity(list, Rarity.Rare)} Rare");
            OnStockChanged?.Invoke();
        }

        /// <summary>
        /// Counts only limited offers, so unlimited potions and gems never add to the Magic or Rare
        /// totals.
        /// </summary>
        private static int CountRarity(List<VendorOffer> list, Rarity r)
        {
            int n = 0;
            foreach (var o in list) if (o != null && !o.unlimited && o.Rarity == r) n++;
            return n;
        }

        /// <summary>Legacy read-only view: each distinct ItemDefinition among the offers.</summary>
        private void SyncStock()
        {
            // Cleared and refilled in offer order, with each definition added once.
            stock.Clear();
            foreach (var o in offers)
                if (o != null && o.Def != null && !stock.Contains(o.Def)) stock.Add(o.Def);
        }

        // ── generators ──────────────────────────────────────────────
        private static VendorOffer Unlimited(GameDatabase db, string id, int L, string group)
        {
            // Returns null for an unknown id or a failed generation, and AddIf then drops the
            // offer.
            var def = db.GetItem(id);
            if (def == null) return null;
            var pic = ItemGenerator.Create(def, L, def.minRarity);
            if (pic == null) return null;
            pic.quantity = 1;
            // The single-quantity item works as the displayed sample; Buy generates new copies
            // from its definition, level and rarity.
            return new VendorOffer { item = pic, price = PriceFor(def, L, def.minRarity), unlimited = true, group = group };
        }

        private static VendorOffer Gear(ItemDefinition d, int L, Rarity r, string group)
        {
            if (d == null) return null;
            // The requested rarity is raised to the definition's minimum, never lowered.
            if (r < d.minRarity) r = d.minRarity;
            var pic = ItemGenerator.Create(d, L, r);
            if (pic == null) return null;
            // Priced from the generated item's level and rarity rather than the requested ones.
            return new VendorOffer { item = pic, price = Balance.VendorGearPrice(d, pic.itemLevel, pic.rarity), unlimited = false, group = group };
        }

        private static void AddIf(List<VendorOffer> list, VendorOffer o) { if (o != null) list.Add(o); }

        private static void BuildGeneral(GameDatabase db, int L, List<VendorOffer> list)
        {
            AddIf(list, Unlimited(db, "potion_health", L, "İksirler"));
            // Greater potions appear only from level 6.
            if (L >= 6) AddIf(list, Unlimited(db, "potion_greater", L, "İksirler"));
            AddIf(list, Unlimited(db, "potion_mana", L, "İksirler"));
            if (L >= 6) AddIf(list, Unlimited(db, "potion_mana_greater", L, "İksirler"));
            AddIf(list, Unlimited(db, "mat_iron", L, "Malzemeler"));
            foreach (var (id, minLvl) in TravellerGoods)
            {
                if (L < minLvl) continue;
                var o = Unlimited(db, id, L, "Seyyah Malları");
                // Marked up 2.5 times and rounded to a multiple of 5 with a floor of 5. A base
                // price of 14 gives 35 / 5 = 7, so 35 gold.
                if (o != null) { o.price = Mathf.Max(5, Mathf.RoundToInt(o.price * MaterialMarkup / 5f) * 5); list.Add(o); }
            }
        }

        private static void BuildGems(GameDatabase db, int L, List<VendorOffer> list)
        {
            // Every tier from 0 to maxTier adds all five gem kinds as unlimited offers. The tier
            // index also picks the group name.
            int maxTier = (int)GemSystem.MaxTierForLevel(L);
            string[] groups = { "Kırık Mücevherler", "Parlak Mücevherler", "Kusursuz Mücevherler" };
            for (int t = 0; t <= maxTier; t++)
                for (int k = 0; k < 5; k++)
                {
                    string id = GemSystem.IdOf((GemKind)k, (GemTier)t);
                    var def = db.GetItem(id);
                    if (def == null) continue;
                    // Created at level 1, but the price still follows the hero's level through
                    // GemSystem.BuyPrice.
                    var pic = ItemGenerator.Create(def, 1, def.minRarity);
                    if (pic == null) continue;
                    list.Add(new VendorOffer { item = pic, price = GemSystem.BuyPrice(id, L), unlimited = true, group = groups[t] });
                }
        }

        // how many pieces of a preferred weapon class to stock
        private static int ClassWeaponCount(WeaponClass wc, int preferredCount)
        {
            // A hero with one preferred class gets 5 pieces of it. Otherwise one- and two-handed
            // weapons get 3, spears 2 and the rest 1.
            if (preferredCount <= 1) return 5; // a single preferred class: stock the lot
            return wc == WeaponClass.OneHanded || wc == WeaponClass.TwoHanded ? 3
                : wc == WeaponClass.Spear ? 2 : 1;
        }

        private static void BuildWeapons(GameDatabase db, int L, ClassDefinition cls, List<VendorOffer> list)
        {
            // Preferred classes come first. Every class in WeaponOrder that is not preferred
            // follows with 2 pieces, or 1 for daggers.
            var pref = ClassLoot.PreferredWeapons(cls);
            foreach (var wc in pref)
                AddGroup(list, Bases(db, L, d => d.type == ItemType.Weapon && d.weaponClass == wc),
                         ClassWeaponCount(wc, pref.Length), L, "Sınıfının Silahları");
            foreach (var wc in WeaponOrder)
                if (System.Array.IndexOf(pref, wc) < 0)
                    AddGroup(list, Bases(db, L, d => d.type == ItemType.Weapon && d.weaponClass == wc),
                             wc == WeaponClass.Dagger ? 1 : 2, L, "Diğer Silahlar");
        }

        private static void BuildArmour(GameDatabase db, int L, List<VendorOffer> list)
        {
            foreach (var s in ArmourSlots)
                AddGroup(list, Bases(db, L, d => d.type == ItemType.Armor && d.slot == s),
                         2, L, RarityColors.SlotTR(s));
            // Shield group: anything typed Shield, plus any off-hand item that is not a weapon.
            AddGroup(list, Bases(db, L, d => d.type == ItemType.Shield || (d.slot == EquipSlot.OffHand && d.type != ItemType.Weapon)),
                     2, L, "Kalkan");
        }

        /// <summary>Common or magic equippables the hero can use, highest level first; narrowed to the recent level band when any fall in it.</summary>
        private static List<ItemDefinition> Bases(GameDatabase db, int L, System.Predicate<ItemDefinition> ok)
        {
            var all = new List<ItemDefinition>();
            foreach (var d in db.items)
                if (d != null && d.IsEquippable && d.levelReq <= L && d.minRarity <= Rarity.Magic && ok(d)) all.Add(d);
            // Sorted by levelReq descending, then minRarity ascending, then id ordinal, so the
            // order is the same every run.
            all.Sort((a, b) => { int c = b.levelReq.CompareTo(a.levelReq); return c != 0 ? c : a.minRarity.CompareTo(b.minRarity) is var c2 && c2 != 0 ? c2 : string.CompareOrdinal(a.id, b.id); });
            // The band keeps bases within 12 levels below the hero: at level 20 only levelReq 8
            // and up. If none qualify, the full list is returned.
            var band = all.FindAll(d => d.levelReq >= L - MaxBuyback);
            return band.Count > 0 ? band : all;
        }

        /// <summary>count pieces from bases: the first common, the second magic, the rest magic four times in ten.</summary>
        private static void AddGroup(List<VendorOffer> list, List<ItemDefinition> bases, int count, int L, string group)
        {
            if (bases == null || bases.Count == 0 || count <= 0) return;
            for (int i = 0; i < count; i++)
            {
                // Cycles through the bases when count exceeds them. Two bases A and B with count 5
                // give A, B, A, B, A, highest level first.
                var d = bases[i % bases.Count];
                // Piece 0 is always Common and piece 1 always Magic. Later pieces are Magic with
                // 40% chance.
                Rarity r = i == 0 ? Rarity.Common : (i == 1 || Random.value < 0.4f ? Rarity.Magic : Rarity.Common);
                AddIf(list, Gear(d, L, r, group));
            }
        }

        /// <summary>Turns one gear offer (two from level 15) into a crafted rare — sometimes a unique from level 20 — and moves it to the front.</summary>
        private static void MaybeAddRare(List<VendorOffer> list, int L)
        {
            // Needs hero level 3 and at least three offers.
            if (L < 3 || list.Count < 3) return;
            int picks = L >= 15 ? 2 : 1;
            var taken = new HashSet<int>(); // offers already upgraded
            for (int p = 0; p < picks; p++)
            {
                int idx = -1;
                for (int tries = 0; tries < MaxBuyback && idx < 0; tries++)
                {
                    // Index 0 is never chosen. Each pick gets up to 12 random tries at a limited
                    // offer not already taken; if every try fails, picking stops and the move to
                    // the front still runs.
                    int i = Random.Range(1, list.Count);
                    var o = list[i];
                    if (taken.Contains(i) || o == null || o.unlimited || o.Def == null) continue;
                    idx = i;
                }
                if (idx < 0) break;
                taken.Add(idx);
                // Only the first pick can become a unique (Legendary), from level 20 and with a 15% chance.
                var r = p == 0 && L >= 20 && Random.value < 0.15f ? Rarity.Legendary : Rarity.Rare;
                // Keeps the chosen offer's base definition, rebuilt at the hero's level; the group
                // name is what later marks it as a showpiece.
                var rare = Gear(list[idx].Def, L, r, "Usta İşi");
                if (rare != null) list[idx] = rare;
            }
            // surface the showpieces
            var rares = list.FindAll(o => o != null && o.group == "Usta İşi");
            list.RemoveAll(o => o != null && o.group == "Usta İşi");
            list.InsertRange(0, rares);
        }

        /// <summary>
        /// One cache entry: the offer list with the hero level, class id and unscaled expiry time
        /// it was built for.
        /// </summary>
        private class StockState
        {
            public List<VendorOffer> offers;
            public int level;
            public string cls;
            public float expires;
        }
    }
}
