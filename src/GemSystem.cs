/*
 * Builds a fixed table of fifteen gem definitions (five kinds times three tiers) once, in the
 * static constructor, and runs lookups, random rolls, socketing and three-into-one combining on
 * top of it. Gem ids follow the lowercase pattern gem_<kind>_<tier>. Register and IdOf build them
 * the same way, so NextTierId can step up a tier just by rebuilding the id. Combining works in two
 * layers: the PlayerController overload checks and charges gold, then the Inventory overload
 * consumes three gems and creates the next-tier item from GameDatabase, and gold is refunded if
 * that step fails. CombineMax repeats the player-level combine until it fails.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    public static class GemSystem
    {
        /// <summary>
        /// One gem kind at one tier. It holds the modifier applied when the gem is socketed in a
        /// weapon and the one applied in armour, plus the tooltip text made from each.
        /// </summary>
        public class GemDef
        {
            public string id, name;
            public GemKind kind;
            public GemTier tier;
            public Color color;
            public StatModifier weaponMod;
            public StatModifier armorMod;
            public string weaponDesc;
            public string armorDesc;
        }

        /// <summary>
        /// Get looks up gems here by id. allGems keeps registration order, which is tier-major: all
        /// five kinds at tier 0, then tier 1, then tier 2. So allGems[0] is the tier-0 ruby.
        /// </summary>
        static readonly Dictionary<string, GemDef> registry = new Dictionary<string, GemDef>();
        static readonly List<GemDef> allGems = new List<GemDef>();
        public static IReadOnlyList<GemDef> All => allGems;

        /// <summary>
        /// Both arrays are indexed by the integer value of GemKind and GemTier, so their order must
        /// match the enum order. A sixth kind or a fourth tier would throw in Register.
        /// </summary>
        static readonly string[] KindNames = { "Yakut", "Safir", "Topaz", "Zümrüt", "Elmas" };
        static readonly string[] TierNames = { "Kırık", "Parlak", "Kusursuz" };

        /// <summary>
        /// Runs before the first use of any GemSystem member, so All and Get are filled by then.
        /// Flat HP and life-on-hit values are fractions of the estimated level-1 player max HP,
        /// multiplied by 1, 1.75 or 2.75 per tier. For example, if the estimate were 200, a tier-1
        /// ruby gives MaxHealth Round1(200 × 0.03 × 1.75) = 10.5 and damage 4 × 1.75 = 7.
        /// </summary>
        static GemSystem()
        {
            float est = Balance.PlayerMaxHpEstimate(1);
            for (int t = 0; t < 3; t++)
            {
                GemTier tier = (GemTier)t;
                float[] tierMult = { 1f, 1.75f, 2.75f };

                // Crimson ruby: +damage, +max HP (survivability)
                Register(GemKind.Ruby, tier, new Color(1f, 0.25f - t * 0.08f, 0.25f - t * 0.08f),
                    new StatModifier(StatType.DamagePercent, ModifierType.Flat, 4f * tierMult[t]),
                    new StatModifier(StatType.MaxHealth, ModifierType.Flat, Round1(est * 0.030f * tierMult[t])));
                // Sapphire: +cooldown reduction, +mana regen
                Register(GemKind.Sapphire, tier, new Color(0.25f - t * 0.06f, 0.65f - t * 0.08f, 1f),
                    new StatModifier(StatType.CooldownReduction, ModifierType.Flat, 2f * tierMult[t]),
                    new StatModifier(StatType.ManaRegen, ModifierType.Flat, Round1(1.0f * tierMult[t])));
                // Topaz: +crit, +attack speed
                Register(GemKind.Topaz, tier, new Color(1f, 0.9f - t * 0.05f, 0.25f - t * 0.1f),
                    new StatModifier(StatType.CritChance, ModifierType.Flat, 2f * tierMult[t]),
                    new StatModifier(StatType.AttackSpeed, ModifierType.Percent, 2f * tierMult[t]));
                // Emerald: +life on hit, +armor
                Register(GemKind.Emerald, tier, new Color(0.25f - t * 0.08f, 1f - t * 0.04f, 0.45f - t * 0.08f),
                    new StatModifier(StatType.LifeOnHit, ModifierType.Flat, Round1(est * 0.004f * tierMult[t])),
                    new StatModifier(StatType.Armor, ModifierType.Percent, 5f * tierMult[t]));
                // Diamond: +crit damage, +magic find
                Register(GemKind.Diamond, tier, new Color(0.9f + t * 0.05f, 0.95f + t * 0.025f, 1f),
                    new StatModifier(StatType.CritDamage, ModifierType.Flat, 8f * tierMult[t]),
                    new StatModifier(StatType.MagicFind, ModifierType.Flat, 4f * tierMult[t]));
            }
        }

        /// <summary>
        /// Rounds to one decimal place, e.g. 3.14 → 31.4 → 31 → 3.1.
        /// </summary>
        static float Round1(float v) { return Mathf.Round(v * 10f) / 10f; }

        /// <summary>
        /// Builds the id and the display name (tier word, then kind word) and precomputes both
        /// tooltip lines against the reference level. It then adds the def to both the id map and
        /// the ordered list.
        /// </summary>
        static void Register(GemKind k, GemTier t, Color c, StatModifier wMod, StatModifier aMod)
        {
            // Must stay identical to IdOf. Get, NextTierId and the gem_ prefix checks in GemsInBag
            // and ItemDefinition.IsGem all rely on this format.
            string id = "gem_" + k.ToString().ToLowerInvariant() + "_" + t.ToString().ToLowerInvariant();
            var def = new GemDef
            {
                id = id,
                name = TierNames[(int)t] + " " + KindNames[(int)k],
                kind = k, tier = t, color = c,
                weaponMod = wMod, armorMod = aMod,
                weaponDesc = DescribeScaled(wMod),
                armorDesc = DescribeScaled(aMod),
            };
            registry[id] = def;
            allGems.Add(def);
        }

        // Gem values scale with the host item's power (see Balance.FlatStatScale).
        // Reference item level for tooltip text: a standard ilvl-40 host.
        const int ToolTipReferenceLevel = 40;

        /// <summary>
        /// The Turkish item-level note is appended only when the scale at level 40 exceeds 1.01.
        /// Percent mods always scale at exactly 1, so they never get the note.
        /// </summary>
        static string DescribeScaled(StatModifier m)
        {
            bool scales = ValueScale(m, ToolTipReferenceLevel) > 1.01f;
            return m.Describe() + (scales ? " (eşya seviyesiyle artar)" : "");
        }

        /// <summary>Multiplier applied to a gem modifier's flat values when it's socketed into an item of
        /// the given level. Percent-type mods and inherently percent stats are not scaled (1.0).</summary>
        public static float ValueScale(StatModifier m, int itemLevel)
        {
            // A null modifier counts as unscaled instead of throwing.
            if (m == null) return 1f;
            if (m.type == ModifierType.Percent || StatNames.IsInherentlyPercent(m.stat)) return 1f;
            return Balance.FlatStatScale(m.stat, itemLevel);
        }

        /// <summary>
        /// Returns null for null, empty or unknown ids. Callers treat that null as the sign that an
        /// id is not a gem.
        /// </summary>
        public static GemDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            registry.TryGetValue(id, out var g);
            return g;
        }

        public static string IdOf(GemKind k, GemTier t)
        {
            return "gem_" + k.ToString().ToLowerInvariant() + "_" + t.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when the id is unknown or already Flawless. Otherwise it returns the id of
        /// the same kind one tier up, which CanCombine and Combine use as the upgrade target.
        /// </summary>
        public static string NextTierId(string gemId)
        {
            var g = Get(gemId);
            if (g == null || g.tier == GemTier.Flawless) return null;
            return IdOf(g.kind, g.tier + 1);
        }

        /// <summary>
        /// A single roll r decides the tier. At level 25+, r below 0.1 × luck gives Flawless;
        /// otherwise, at level 10+, r below 0.4 × luck gives Regular; anything else is Flawed. With
        /// luck 1 at level 30 that is 10% Flawless, 30% Regular and 60% Flawed, and below level 10
        /// the result is always Flawed. The kind is uniform over all five because the int
        /// Random.Range upper bound is exclusive.
        /// </summary>
        public static GemDef RollRandomGem(int level, float luck = 1f)
        {
            float r = Random.value;
            GemTier tier = GemTier.Flawed;
            if (level >= 25 && r < 0.10f * luck) tier = GemTier.Flawless;
            else if (level >= 10 && r < 0.40f * luck) tier = GemTier.Regular;
            return Get(IdOf((GemKind)Random.Range(0, 5), tier)) ?? allGems[0];
        }

        /// <summary>
        /// Creates the socket list on demand so SocketGem can add to it directly. Returns true only
        /// for equippable items with more sockets than gems already set.
        /// </summary>
        public static bool CanSocket(ItemInstance it)
        {
            if (it == null || it.Def == null) return false;
            if (it.socketedGems == null) it.socketedGems = new List<string>();
            return it.Def.IsEquippable && it.sockets > it.socketedGems.Count;
        }

        /// <summary>
        /// Only checks that the id is a registered gem; any kind fits any free socket. Removing the
        /// gem from the bag is left to the caller.
        /// </summary>
        public static bool SocketGem(ItemInstance it, string gemId)
        {
            if (!CanSocket(it)) return false;
            if (Get(gemId) == null) return false;
            it.socketedGems.Add(gemId);
            return true;
        }

        /// <summary>Empties all sockets of the item; the removed gem ids are appended to extractedGems.</summary>
        public static bool UnsocketAll(ItemInstance it, List<string> extractedGems)
        {
            if (it == null || it.socketedGems == null || it.socketedGems.Count == 0) return false;
            // With a null list the sockets are still cleared and the removed ids are dropped.
            if (extractedGems != null) extractedGems.AddRange(it.socketedGems);
            it.socketedGems.Clear();
            return true;
        }

        /// <summary>All gems in the player's bag, best tier first. Dedup identical defs.</summary>
        public static List<ItemInstance> GemsInBag(Inventory inv)
        {
            var result = new List<ItemInstance>();
            if (inv == null) return result;
            // Keeps one instance per def id, the first in bag order. The sort then puts higher
            // tiers first and breaks ties by ordinal id; unknown gem_ ids sort as tier 0.
            var seen = new HashSet<string>();
            foreach (var it in inv.items)
            {
                if (it == null || it.defId == null || !it.defId.StartsWith("gem_")) continue;
                if (!seen.Add(it.defId)) continue;
                result.Add(it);
            }
            result.Sort((a, b) =>
            {
                var ga = Get(a.defId); var gb = Get(b.defId);
                int ta = ga != null ? (int)ga.tier : 0;
                int tb = gb != null ? (int)gb.tier : 0;
                if (ta != tb) return tb.CompareTo(ta);
                return string.CompareOrdinal(a.defId, b.defId);
            });
            return result;
        }

        /// <summary>Maximum gem tier a player can be expected to obtain at this level.</summary>
        public static GemTier MaxTierForLevel(int level)
        {
            // Uses the same 10 and 25 thresholds as the tier gates in RollRandomGem.
            if (level < 10) return GemTier.Flawed;
            if (level < 25) return GemTier.Regular;
            return GemTier.Flawless;
        }

        /// <summary>Jeweler's asking price for one gem, by its tier and the player's level.</summary>
        public static int BuyPrice(string gemId, int playerLevel)
        {
            var g = Get(gemId);
            // Unknown ids are priced as tier 0.
            return Balance.GemPrice(g != null ? (int)g.tier : 0, playerLevel);
        }

        public static int CombineCost(string gemId, int playerLevel)
        {
            var g = Get(gemId);
            int tier = g != null ? (int)g.tier : 0;
            // The cost is (4 + 6 × tier) kills' worth of gold at the player's level (level floored
            // at 1), plus 50 × (tier + 1), where tier is the gem being consumed. If GoldPerKill
            // gave 10, tier-0 gems would cost 4 × 10 + 50 = 90 and tier-1 gems 10 × 10 + 100 =
            // 200.
            return Mathf.RoundToInt((4 + 6 * tier) * Balance.GoldPerKill(Mathf.Max(1, playerLevel)) + 50 * (tier + 1));
        }

        public static bool CanCombine(Inventory inv, string gemId)
        {
            // Counts across all stacks and needs a next tier. Bag room and gold are not checked
            // here.
            return inv != null && NextTierId(gemId) != null && inv.Count(gemId) >= 3;
        }

        /// <summary>
        /// Checks player, gem id, top tier, count and gold in that order, so the message names the
        /// first problem found. The message is Turkish UI text.
        /// </summary>
        public static bool Combine(PlayerController pc, string gemId, out string message)
        {
            message = "";
            if (pc == null || pc.Inventory == null) { message = "Geçersiz"; return false; }
            if (Get(gemId) == null) { message = "Bu bir mücevher değil"; return false; }
            if (NextTierId(gemId) == null) { message = "Bu mücevher zaten en üst kalitede"; return false; }
            int have = pc.Inventory.Count(gemId);
            if (have < 3) { message = "Birleştirmek için 3 aynı mücevher gerekli (" + have + "/3)"; return false; }
            int cost = CombineCost(gemId, pc.Stats != null ? pc.Stats.level : 1);
            if (pc.Inventory.gold < cost) { message = "Yeterli altın yok (" + cost.ToString("N0") + ")"; return false; }
            // Gold is taken before the bag changes and given back if the inventory combine returns
            // null, so a failed combine leaves the balance where it was. The full-bag check below
            // only chooses the message; null can also come from a missing database entry.
            pc.Inventory.AddGold(-cost);
            var combined = Combine(pc.Inventory, gemId);
            if (combined == null)
            {
                pc.Inventory.AddGold(cost);
                message = pc.Inventory.IsFull ? "Çantan dolu: önce bir yer aç." : "Birleştirilemedi";
                return false;
            }
            message = "Birleştirildi: " + combined.Name;
            SoundManager.Play("gem_socket", 1f, 0.08f);
            // Requests a save right after a successful combine; this is skipped when there is no
            // GameManager.
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
            return true;
        }

        /// <summary>Combines as many times as the bag allows (until there aren't 3 of a kind left or
        /// making one costs more than the player has). Returns how many combines happened.</summary>
        public static int CombineMax(PlayerController pc, string gemId, out string message)
        {
            message = "";
            int count = 0;
            string lastNote = "";
            // Capped at 64 passes. Each pass re-checks count and gold inside Combine, so the loop
            // normally ends on the first failed combine. A failure note is reported only when
            // nothing was combined, because stopping after some successes is the normal end.
            for (int safety = 0; safety < 64; safety++)
            {
                if (!Combine(pc, gemId, out var note)) { if (count == 0) lastNote = note; break; }
                count++;
            }
            // For a top-tier id, NextTierId is null and Get("") returns null, so the message falls
            // back to the generic word.
            var next = Get(NextTierId(gemId) ?? "");
            message = count > 0
                ? count + " × " + (next != null ? next.name : "mücevher") + " elde edildi"
                : lastNote;
            return count;
        }

        /// <summary>Consumes 3 identical gems and produces the next tier. Returns null on failure.</summary>
        public static ItemInstance Combine(Inventory inv, string gemId)
        {
            // CanCombine guarantees at least three gems exist and that nextId is not null before
            // the database lookup.
            if (!CanCombine(inv, gemId)) return null;
            var db = GameDatabase.Instance;
            string nextId = NextTierId(gemId);
            var nextDef = db != null ? db.GetItem(nextId) : null;
            if (nextDef == null) return null;
            // A full bag still has room for the result when consuming the three gems empties a stack,
            // or when the result can join an existing stack that isn't full yet.
            bool resultFits = !inv.IsFull || inv.RemoveFreesSlot(gemId, 3)
                || inv.items.Exists(s => s != null && s.defId == nextId && s.quantity < Mathf.Max(1, nextDef.maxStack));
            if (!resultFits) return null;
            // Remove drains the last stacks first, the same stack RemoveFreesSlot inspected, so
            // the room check matches what removal does. It can only fail with fewer than three
            // gems, which CanCombine has ruled out.
            if (!inv.Remove(gemId, 3)) return null;
            // The new gem is created at level 1 with the definition's minimum rarity.
            var combined = ItemGenerator.Create(nextDef, 1, nextDef.minRarity);
            // If the bag still refuses the new gem, it is dropped at the player's position. The
            // combine is reported as a success either way.
            if (!inv.TryAdd(combined) && PlayerController.Instance != null)
                LootManager.SpawnPlayerDrop(combined, PlayerController.Instance.transform.position);
            return combined;
        }
    }
}
