/*
 * Turns modular character part names into the choices the game shows, and supplies the lists those
 * choices draw from. Part names follow a pattern of a prefix and a two-digit "_NN" suffix, so
 * ParseIndex reads the suffix, Category strips it, SlotOf maps a name to an equipment slot, and
 * ForGender rewrites male names for a female body. UI selectors (Hair, Beard, Face, EyebrowFor)
 * pass any integer through Wrap into fixed index tables, so out-of-range input cycles instead of
 * throwing. ForRarity tints a Palette by value. The Preview and Npc tables hold ready-made outfits
 * and colours, and every shared array is static and handed out by reference.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MMO
{
    /// <summary>
    /// Modüler karakter parça adları kataloğu ve yardımcıları.
    /// </summary>
    public static class HeroOutfits
    {
        /// <summary>
        /// Every Npc entry that lists a Chr_HeadCoverings_Base_Hair part also lists this same hair
        /// name beside it.
        /// </summary>
        public const string HatHair = "Chr_Hair_02";
        /// <summary>
        /// A male eyebrow name; with female set, ForGender turns it into Chr_Eyebrow_Female_01
        /// because its suffix 01 is already in range.
        /// </summary>
        public const string Eyebrow = "Chr_Eyebrow_Male_01";

        /// <summary>
        /// Erkek parça adını kadın bedenine çevirir: "_Male_" → "_Female_",
        /// kaş numarası 1-7 aralığına sarılır, erkek sakalı → yok (null).
        /// </summary>
        public static string ForGender(string part, bool female)
        {
            // Null and empty names come back unchanged, and for a male body every name is returned
            // untouched, so only female requests are rewritten.
            if (string.IsNullOrEmpty(part) || !female) return part;
            // Female bodies get no facial hair, so callers must be ready for a null result. This
            // check has to come before the generic "_Male_" replacement, which would otherwise
            // produce a female beard name.
            if (part.StartsWith("Chr_FacialHair_Male_")) return null;
            if (part.StartsWith("Chr_Eyebrow_Male_"))
            {
                // ParseIndex returns -1 for a name without a valid two-digit suffix, and the next
                // line turns that into 1.
                int i = ParseIndex(part);
                if (i < 1) i = 1;
                // Male eyebrow numbers run past the female range of 1 to 7, so larger numbers
                // cycle: 10 becomes 1 + (9 % 7) = 3, giving Chr_Eyebrow_Female_03; 8 gives 1 and 7
                // stays 7. A suffix of 00 is raised to 1 by the line above.
                if (i > 7) i = 1 + (i - 1) % 7;
                // The "00" format keeps the suffix two digits wide, which matches the other part
                // names and keeps ParseIndex working on the result.
                return "Chr_Eyebrow_Female_" + i.ToString("00");
            }
            // Any other part swaps only the body marker, for example Chr_Torso_Male_23 to
            // Chr_Torso_Female_23. Names with no "_Male_" in them, such as hair or attachments,
            // come back unchanged.
            return part.Replace("_Male_", "_Female_");
        }

        /// <summary>
        /// Reads only the last three characters, which must be an underscore followed by two
        /// digits, so results always fall between 0 and 99. "Chr_Torso_Male_23" gives 23.
        /// "Chr_Hair_2" and a three-digit suffix such as "_123" both give -1, because the character
        /// three from the end is not an underscore.
        /// </summary>
        public static int ParseIndex(string part)
        {
            // The length check stops the indexing below from reading before the start of the
            // string.
            if (string.IsNullOrEmpty(part) || part.Length < 3) return -1;
            int n = part.Length;
            char a = part[n - 2], b = part[n - 1];
            if (part[n - 3] != '_' || !char.IsDigit(a) || !char.IsDigit(b)) return -1;
            return (a - '0') * 10 + (b - '0');
        }

        /// <summary>Kategori: sondaki "_NN" atılır ("Chr_Torso_Male"); numarasız değer olduğu gibi (gruplama anahtarı).</summary>
        public static string Category(string part)
        {
            if (string.IsNullOrEmpty(part)) return part;
            // Drops exactly the three characters "_NN" when a suffix is found, so
            // "Chr_Torso_Male_23" and "Chr_Torso_Male_05" both group under "Chr_Torso_Male". Right
            // and left variants keep separate keys.
            return ParseIndex(part) < 0 ? part : part.Substring(0, part.Length - 3);
        }

        /// <summary>
        /// A shared zero-length result for slots that have no base body parts, so callers can loop
        /// over it without a null check.
        /// </summary>
        static readonly string[] Empty = new string[0];
        /// <summary>
        /// The four Base arrays hold the _00 body pieces that each slot covers. Together they
        /// contain the same ten names as RequiredBase, in the same order.
        /// </summary>
        static readonly string[] BaseChest = { "Chr_Torso_Male_00", "Chr_ArmUpperRight_Male_00", "Chr_ArmUpperLeft_Male_00" };
        static readonly string[] BaseHands = { "Chr_ArmLowerRight_Male_00", "Chr_ArmLowerLeft_Male_00", "Chr_HandRight_Male_00", "Chr_HandLeft_Male_00" };
        static readonly string[] BaseLegs = { "Chr_Hips_Male_00" };
        static readonly string[] BaseFeet = { "Chr_LegRight_Male_00", "Chr_LegLeft_Male_00" };

        /// <summary>
        /// One of each body piece that a full body needs. The names are male; a female body has to
        /// pass them through ForGender.
        /// </summary>
        public static readonly string[] RequiredBase = { "Chr_Torso_Male_00", "Chr_ArmUpperRight_Male_00", "Chr_ArmUpperLeft_Male_00",
            "Chr_ArmLowerRight_Male_00", "Chr_ArmLowerLeft_Male_00", "Chr_HandRight_Male_00", "Chr_HandLeft_Male_00",
            "Chr_Hips_Male_00", "Chr_LegRight_Male_00", "Chr_LegLeft_Male_00" };

        /// <summary>
        /// Returns the shared static array itself, not a copy, so a caller that writes into it
        /// changes the catalog for everyone. Any slot other than Chest, Hands, Legs and Feet gets
        /// Empty.
        /// </summary>
        public static string[] BaseParts(EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Chest: return BaseChest;
                case EquipSlot.Hands: return BaseHands;
                case EquipSlot.Legs: return BaseLegs;
                case EquipSlot.Feet: return BaseFeet;
            }
            return Empty;
        }

        /// <summary>
        /// Matches by substring, and the first match wins. Hair, eyebrows, facial hair and plain
        /// Chr_Head_Male heads match nothing and return None; only head coverings, helmet
        /// attachments and no-element heads count as Head. Knee attachments and legs belong to
        /// Feet, while Hips and HipsAttachment fall through to Legs, so Chr_HipsAttachment_05 maps
        /// to Legs.
        /// </summary>
        public static EquipSlot SlotOf(string part)
        {
            if (string.IsNullOrEmpty(part)) return EquipSlot.None;
            if (part.Contains("HeadCoverings") || part.Contains("HelmetAttachment")
                || part.StartsWith("Chr_Head_No_Elements")) return EquipSlot.Head;
            if (part.Contains("ShoulderAttach")) return EquipSlot.Shoulders;
            if (part.Contains("Torso") || part.Contains("ArmUpper") || part.Contains("BackAttachment")
                || part.Contains("ElbowAttach")) return EquipSlot.Chest;
            if (part.Contains("ArmLower") || part.Contains("HandRight") || part.Contains("HandLeft")) return EquipSlot.Hands;
            if (part.Contains("KneeAttach") || part.Contains("LegRight") || part.Contains("LegLeft")) return EquipSlot.Feet;
            if (part.Contains("Hips")) return EquipSlot.Legs;
            return EquipSlot.None;
        }

        /// <summary>
        /// A modulo that never goes negative, so UI indices can step both ways: Wrap(-1, 10) = ((-1
        /// % 10) + 10) % 10 = 9, and Wrap(12, 10) = 2. n must be above zero, and every table it is
        /// used with is non-empty.
        /// </summary>
        static int Wrap(int i, int n) { return ((i % n) + n) % n; }

        // — Mobil seçim kataloğu: oyuncunun UI'dan seçtiği görünüm —

        public static readonly int[] HairIndices = { 3, 5, 8, 13, 16, 20, 21, 29, 27, 32 };
        /// <summary>
        /// The label list runs parallel to HairIndices, and both have ten entries. A UI position
        /// selects a label from this list and an asset number from HairIndices, so the two lists
        /// must be edited together.
        /// </summary>
        public static readonly string[] HairNames = { "Kısa", "Dağınık", "Dikenli", "Dalgalı",
            "At Kuyruğu", "Topuz", "Uzun Düz", "Uzun Dalgalı", "Kıvırcık", "Yana Taralı" };

        /// <summary>-1 = yok.</summary>
        public static readonly int[] BeardIndices = { -1, 6, 9, 3, 8, 13, 1 };
        /// <summary>
        /// The labels run parallel to BeardIndices, seven entries each. Position 0 pairs with the
        /// -1 entry, which makes Beard return null.
        /// </summary>
        public static readonly string[] BeardNames = { "Yok", "Kısa Sakal", "Gür Sakal",
            "Keçi Sakalı", "Bıyık", "Favori", "Ak Sakal" };

        /// <summary>
        /// Both face sets have eight entries, so one shared FaceNames list labels either set by
        /// position.
        /// </summary>
        public static readonly int[] FaceIndices = { 0, 1, 2, 3, 5, 7, 9, 11 };
        public static readonly int[] FaceIndicesFemale = { 0, 1, 3, 4, 6, 7, 8, 10 };
        public static readonly string[] FaceNames = { "Yüz 1", "Yüz 2", "Yüz 3", "Yüz 4",
            "Yüz 5", "Yüz 6", "Yüz 7", "Yüz 8" };

        /// <summary>
        /// Hair(-1) wraps to position 9, which is number 32, so it returns "Chr_Hair_32". Hair(11)
        /// wraps to position 1, which is number 5, so it returns "Chr_Hair_05".
        /// </summary>
        public static string Hair(int i) { return string.Format("Chr_Hair_{0:00}", HairIndices[Wrap(i, HairIndices.Length)]); }
        public static string Beard(int i)
        {
            // Beard(1) reads 6 and gives "Chr_FacialHair_Male_06". Beard(0) and Beard(7) both land
            // on the -1 entry.
            int b = BeardIndices[Wrap(i, BeardIndices.Length)];
            // A null result means no beard is worn, which matches the null that ForGender returns
            // for any beard on a female body.
            return b < 0 ? null : string.Format("Chr_FacialHair_Male_{0:00}", b);
        }

        /// <summary>Başlık takılıyken -Head_No_Elements- varyantı; sayı 01-13 aralığına sıkıştırılır.</summary>
        public static string Face(int i, bool noElements) { return Face(i, noElements, false); }
        public static string Face(int i, bool noElements, bool female)
        {
            // The female flag only picks a different index set. The name built below still
            // contains "_Male_".
            int[] set = female ? FaceIndicesFemale : FaceIndices;
            int idx = set[Wrap(i, set.Length)];
            // The no-element variant only exists for numbers 1 to 13, hence the clamp. With the
            // current tables only the lower bound ever changes a value: Face(0, true) gives
            // "Chr_Head_No_Elements_Male_01", while Face(0, false) gives "Chr_Head_Male_00".
            return noElements ? "Chr_Head_No_Elements_Male_" + Mathf.Clamp(idx, 1, 13).ToString("00") : "Chr_Head_Male_" + idx.ToString("00");
        }

        /// <summary>Yüz numarasına göre kaş: Eyebrow_01-10 arasında sarılır.</summary>
        public static string EyebrowFor(int face) { return "Chr_Eyebrow_Male_" + (1 + Wrap(face, 10)).ToString("00"); }

        /// <summary>
        /// Palette is a struct, so p is a copy. The caller's palette stays unchanged, and only the
        /// returned value carries the tint. Rarity values without a case, and leather for every
        /// rarity, pass through untouched.
        /// </summary>
        public static Palette ForRarity(Palette p, Rarity r)
        {
            switch (r)
            {
                case Rarity.Magic:
                    // With DefaultPalette's metal (0.52, 0.52, 0.50), a factor of 1.08 gives
                    // (0.5616, 0.5616, 0.54).
                    p.metal = Brighten(p.metal, 1.08f);
                    p.secondary = Saturate(p.secondary, 1.08f);
                    break;
                case Rarity.Rare:
                    // The colour is brightened first and then blended 30% toward a fixed colour:
                    // for a channel of 0.52, 0.5616 + (0.95 - 0.5616) × 0.30 ≈ 0.678. Swapping the
                    // two steps would also brighten the blended colour.
                    p.metal = Color.Lerp(Brighten(p.metal, 1.12f), new Color(0.950f, 0.880f, 0.620f), 0.30f);
                    p.secondary = Saturate(Brighten(p.secondary, 1.05f), 1.25f);
                    break;
                case Rarity.Epic:
                    p.metal = Color.Lerp(Brighten(p.metal, 1.12f), new Color(0.72f, 0.58f, 1.00f), 0.40f);
                    // Epic is the first case that also changes primary, and here secondary is
                    // blended 18% toward a fixed colour after it has been brightened and
                    // saturated.
                    p.secondary = Color.Lerp(Saturate(Brighten(p.secondary, 1.08f), 1.30f), new Color(0.62f, 0.40f, 0.95f), 0.18f);
                    p.primary = Saturate(p.primary, 1.15f);
                    break;
                case Rarity.Legendary:
                    // Legendary moves metal 62% toward a fixed colour without brightening it
                    // first, so the fixed colour outweighs the item's own metal.
                    p.metal = Color.Lerp(p.metal, new Color(1.000f, 0.780f, 0.300f), 0.62f);
                    p.secondary = Color.Lerp(Saturate(p.secondary, 1.20f), new Color(1.000f, 0.820f, 0.400f), 0.42f);
                    p.primary = Saturate(Brighten(p.primary, 1.08f), 1.20f);
                    break;
            }
            return p;
        }

        /// <summary>
        /// Each channel is clamped on its own, so a channel that hits 1 stops growing while the
        /// others still rise. For example, (0.95, 0.5, 0.5) × 1.12 gives (1.0, 0.56, 0.56), which
        /// slightly shifts the hue. Alpha is always forced to 1.
        /// </summary>
        static Color Brighten(Color c, float k) { return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), 1f); }

        static Color Saturate(Color c, float k)
        {
            float h, s, v;
            // The colour goes through HSV so that only saturation is scaled; hue and value come
            // back as they were.
            Color.RGBToHSV(c, out h, out s, out v);
            // Grey input has zero saturation and stays grey at any factor, and saturation is
            // capped at 1.
            return Color.HSVToRGB(h, Mathf.Clamp01(s * k), v);
        }

        public static string[] GetPreviewOutfit(int classId, bool female)
        {
            // Out-of-range class ids are clamped, not wrapped: -5 gives class 0 and 7 gives class
            // 2. Both outfit tables have exactly three rows.
            int c = Mathf.Clamp(classId, 0, 2);
            // The shared array is returned by reference, and all its names are male part names
            // whichever flag is passed.
            return female ? PreviewFemale[c] : Preview[c];
        }

        /// <summary>
        /// Arguments follow the Palette constructor order of primary, secondary, leather and metal,
        /// which every palette table here relies on.
        /// </summary>
        public static readonly Palette DefaultPalette = new Palette(new Color(0.52f, 0.46f, 0.38f), new Color(0.30f, 0.26f, 0.22f), new Color(0.38f, 0.28f, 0.18f), new Color(0.52f, 0.52f, 0.50f));

        /// <summary>
        /// Row index is the class id. Each row has one part for each of the ten RequiredBase
        /// pieces, plus attachments, but no head, hair or eyebrow.
        /// </summary>
        public static readonly string[][] Preview = new string[][]
        {
            new string[] { "Chr_Torso_Male_23", "Chr_ArmUpperRight_Male_19", "Chr_ArmUpperLeft_Male_19", "Chr_ArmLowerRight_Male_13", "Chr_ArmLowerLeft_Male_13", "Chr_HandRight_Male_15", "Chr_HandLeft_Male_15", "Chr_Hips_Male_19", "Chr_HipsAttachment_05", "Chr_LegRight_Male_15", "Chr_LegLeft_Male_15", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_ShoulderAttachRight_12", "Chr_ShoulderAttachLeft_12", "Chr_ElbowAttachRight_03", "Chr_ElbowAttachLeft_03", "Chr_BackAttachment_09" },
            new string[] { "Chr_Torso_Male_09", "Chr_ArmUpperRight_Male_09", "Chr_ArmUpperLeft_Male_09", "Chr_ArmLowerRight_Male_10", "Chr_ArmLowerLeft_Male_10", "Chr_HandRight_Male_10", "Chr_HandLeft_Male_10", "Chr_Hips_Male_08", "Chr_HipsAttachment_10", "Chr_LegRight_Male_02", "Chr_LegLeft_Male_02", "Chr_ShoulderAttachRight_17", "Chr_ShoulderAttachLeft_17", "Chr_BackAttachment_06" },
            new string[] { "Chr_Torso_Male_12", "Chr_ArmUpperRight_Male_08", "Chr_ArmUpperLeft_Male_08", "Chr_ArmLowerRight_Male_14", "Chr_ArmLowerLeft_Male_14", "Chr_HandRight_Male_16", "Chr_HandLeft_Male_16", "Chr_Hips_Male_14", "Chr_HipsAttachment_06", "Chr_LegRight_Male_09", "Chr_LegLeft_Male_09", "Chr_KneeAttachRight_04", "Chr_KneeAttachLeft_04", "Chr_ShoulderAttachRight_16", "Chr_ElbowAttachRight_05", "Chr_ElbowAttachLeft_05" },
        };

        /// <summary>
        /// C# runs static field initializers in the order they appear in the text, so Preview must
        /// stay above this field. Otherwise Preview[1] would be read while it is still null, and
        /// the type would fail to initialize. Only class 0 has its own female row, which differs in
        /// torso and shoulder parts; classes 1 and 2 share the male arrays.
        /// </summary>
        public static readonly string[][] PreviewFemale = new string[][]
        {
            new string[] { "Chr_Torso_Male_19", "Chr_ArmUpperRight_Male_19", "Chr_ArmUpperLeft_Male_19", "Chr_ArmLowerRight_Male_13", "Chr_ArmLowerLeft_Male_13", "Chr_HandRight_Male_15", "Chr_HandLeft_Male_15", "Chr_Hips_Male_19", "Chr_HipsAttachment_05", "Chr_LegRight_Male_15", "Chr_LegLeft_Male_15", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_ShoulderAttachRight_02", "Chr_ShoulderAttachLeft_02", "Chr_ElbowAttachRight_03", "Chr_ElbowAttachLeft_03", "Chr_BackAttachment_09" },
            Preview[1], Preview[2],
        };

        /// <summary>
        /// Indexed by class id like Preview. GetPreviewOutfit does not read it, so the caller picks
        /// the matching palette.
        /// </summary>
        public static readonly Palette[] PreviewPalette = new Palette[]
        {
            new Palette(new Color(0.13f,0.20f,0.46f), new Color(0.90f,0.74f,0.30f), new Color(0.36f,0.24f,0.14f), new Color(0.84f,0.86f,0.90f)),
            new Palette(new Color(0.30f,0.14f,0.50f), new Color(0.88f,0.72f,0.34f), new Color(0.26f,0.16f,0.28f), new Color(0.78f,0.72f,0.92f)),
            new Palette(new Color(0.20f,0.38f,0.20f), new Color(0.26f,0.19f,0.13f), new Color(0.52f,0.37f,0.21f), new Color(0.60f,0.60f,0.56f)),
        };

        /// <summary>
        /// Keyed by NPC id. Each value is a full outfit, usually hair, head and eyebrow, an
        /// optional beard, then body parts and attachments, all with male names. The collection
        /// initializer calls Add, so a duplicate key throws and the whole type fails to initialize.
        /// NpcHair, NpcSkin and NpcPalette use the same nineteen keys and must gain or lose an
        /// entry along with this one.
        /// </summary>
        public static readonly Dictionary<string, string[]> Npc = new Dictionary<string, string[]>
        {
            // Elder — wise in soft green robes
            { "Npc_Elder", new string[] { "Chr_Hair_23", "Chr_Head_Male_11", "Chr_Eyebrow_Male_07", "Chr_FacialHair_Male_18", "Chr_Torso_Male_08", "Chr_ArmUpperRight_Male_07", "Chr_ArmUpperLeft_Male_07", "Chr_ArmLowerRight_Male_04", "Chr_ArmLowerLeft_Male_04", "Chr_HandRight_Male_04", "Chr_HandLeft_Male_04", "Chr_Hips_Male_08", "Chr_LegRight_Male_13", "Chr_LegLeft_Male_13", "Chr_ElbowAttachRight_05", "Chr_ElbowAttachLeft_05", "Chr_KneeAttachLeft_07" } },
            // Vendor — merchant with hat
            { "Npc_Vendor", new string[] { "Chr_HeadCoverings_Base_Hair_09", "Chr_Hair_02", "Chr_Head_Male_10", "Chr_Eyebrow_Male_06", "Chr_Torso_Male_27", "Chr_ArmUpperRight_Male_01", "Chr_ArmUpperLeft_Male_01", "Chr_ArmLowerRight_Male_07", "Chr_ArmLowerLeft_Male_07", "Chr_HandRight_Male_03", "Chr_HandLeft_Male_17", "Chr_Hips_Male_23", "Chr_LegRight_Male_07", "Chr_LegLeft_Male_07", "Chr_BackAttachment_08", "Chr_ElbowAttachRight_02", "Chr_ElbowAttachLeft_01", "Chr_HipsAttachment_02", "Chr_KneeAttachRight_06" } },
            // Healer — cloth hood, pale robe
            { "Npc_Healer", new string[] { "Chr_Hair_28", "Chr_Head_Male_00", "Chr_Eyebrow_Male_03", "Chr_Torso_Male_07", "Chr_ArmUpperRight_Male_10", "Chr_ArmUpperLeft_Male_10", "Chr_ArmLowerRight_Male_18", "Chr_ArmLowerLeft_Male_18", "Chr_HandRight_Male_07", "Chr_HandLeft_Male_07", "Chr_Hips_Male_11", "Chr_LegRight_Male_19", "Chr_LegLeft_Male_19", "Chr_ShoulderAttachRight_17", "Chr_ShoulderAttachLeft_17", "Chr_ElbowAttachRight_01", "Chr_ElbowAttachLeft_01", "Chr_HipsAttachment_10", "Chr_KneeAttachRight_10", "Chr_KneeAttachLeft_10", "Chr_BackAttachment_06" } },
            // Smith — bare chest, underwear
            { "Npc_Smith", new string[] { "Chr_Hair_29", "Chr_Head_Male_01", "Chr_Eyebrow_Male_04", "Chr_FacialHair_Male_03", "Chr_Torso_Male_27", "Chr_ArmUpperRight_Male_07", "Chr_ArmUpperLeft_Male_07", "Chr_ArmLowerRight_Male_17", "Chr_ArmLowerLeft_Male_17", "Chr_HandRight_Male_11", "Chr_HandLeft_Male_11", "Chr_Hips_Male_16", "Chr_LegRight_Male_12", "Chr_LegLeft_Male_12", "Chr_ElbowAttachRight_04", "Chr_ElbowAttachLeft_04", "Chr_HipsAttachment_12", "Chr_KneeAttachLeft_07", "Chr_BackAttachment_03" } },
            // Villager 0 — brown peasant
            { "Npc_Villager_0", new string[] { "Chr_HeadCoverings_Base_Hair_04", "Chr_Hair_02", "Chr_Head_Male_18", "Chr_Eyebrow_Male_02", "Chr_FacialHair_Male_09", "Chr_Torso_Male_03", "Chr_ArmUpperRight_Male_04", "Chr_ArmUpperLeft_Male_04", "Chr_ArmLowerRight_Male_15", "Chr_ArmLowerLeft_Male_15", "Chr_HandRight_Male_03", "Chr_HandLeft_Male_15", "Chr_Hips_Male_15", "Chr_LegRight_Male_14", "Chr_LegLeft_Male_14", "Chr_ElbowAttachRight_06", "Chr_KneeAttachRight_11", "Chr_KneeAttachLeft_11", "Chr_BackAttachment_05" } },
            // Villager 1 — blue kurtka
            { "Npc_Villager_1", new string[] { "Chr_Hair_13", "Chr_Head_Male_12", "Chr_Eyebrow_Male_02", "Chr_Torso_Male_15", "Chr_ArmUpperRight_Male_05", "Chr_ArmUpperLeft_Male_05", "Chr_ArmLowerRight_Male_11", "Chr_ArmLowerLeft_Male_11", "Chr_HandRight_Male_04", "Chr_HandLeft_Male_06", "Chr_Hips_Male_07", "Chr_LegRight_Male_03", "Chr_LegLeft_Male_03", "Chr_ElbowAttachRight_05", "Chr_KneeAttachRight_02" } },
            // Villager 2 — worker, no beard
            { "Npc_Villager_2", new string[] { "Chr_HeadCoverings_Base_Hair_01", "Chr_Hair_02", "Chr_Head_Male_16", "Chr_Eyebrow_Male_05", "Chr_FacialHair_Male_02", "Chr_Torso_Male_11", "Chr_ArmUpperRight_Male_18", "Chr_ArmUpperLeft_Male_06", "Chr_ArmLowerRight_Male_14", "Chr_ArmLowerLeft_Male_07", "Chr_HandRight_Male_16", "Chr_HandLeft_Male_16", "Chr_Hips_Male_20", "Chr_LegRight_Male_05", "Chr_LegLeft_Male_05", "Chr_ElbowAttachLeft_05", "Chr_HipsAttachment_07" } },
            // Villager 3 — sack skirt
            { "Npc_Villager_3", new string[] { "Chr_Hair_25", "Chr_Head_Male_03", "Chr_Eyebrow_Male_06", "Chr_Torso_Male_25", "Chr_ArmUpperRight_Male_13", "Chr_ArmUpperLeft_Male_13", "Chr_ArmLowerRight_Male_02", "Chr_ArmLowerLeft_Male_02", "Chr_HandRight_Male_14", "Chr_HandLeft_Male_14", "Chr_Hips_Male_20", "Chr_LegRight_Male_08", "Chr_LegLeft_Male_08", "Chr_ElbowAttachRight_05", "Chr_ElbowAttachLeft_05", "Chr_HipsAttachment_08", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_BackAttachment_11" } },
            // Weaponsmith
            { "Npc_Weaponsmith", new string[] { "Chr_Hair_01", "Chr_Head_Male_02", "Chr_Eyebrow_Male_08", "Chr_FacialHair_Male_09", "Chr_Torso_Male_01", "Chr_ArmUpperRight_Male_00", "Chr_ArmUpperLeft_Male_00", "Chr_ArmLowerRight_Male_17", "Chr_ArmLowerLeft_Male_17", "Chr_HandRight_Male_11", "Chr_HandLeft_Male_11", "Chr_Hips_Male_05", "Chr_HipsAttachment_09", "Chr_LegRight_Male_13", "Chr_LegLeft_Male_13" } },
            // Armorer
            { "Npc_Armorer", new string[] { "Chr_Hair_16", "Chr_Head_Male_07", "Chr_Eyebrow_Male_03", "Chr_Torso_Male_21", "Chr_ArmUpperRight_Male_18", "Chr_ArmUpperLeft_Male_18", "Chr_ArmLowerRight_Male_17", "Chr_ArmLowerLeft_Male_17", "Chr_HandRight_Male_11", "Chr_HandLeft_Male_11", "Chr_Hips_Male_12", "Chr_HipsAttachment_12", "Chr_LegRight_Male_12", "Chr_LegLeft_Male_12", "Chr_ShoulderAttachRight_02", "Chr_ElbowAttachRight_04", "Chr_ElbowAttachLeft_04" } },
            // Stash Keeper — yellow cloak
            { "Npc_StashKeeper", new string[] { "Chr_HeadCoverings_Base_Hair_03", "Chr_Hair_02", "Chr_Head_Male_08", "Chr_Eyebrow_Male_01", "Chr_FacialHair_Male_08", "Chr_Torso_Male_14", "Chr_ArmUpperRight_Male_09", "Chr_ArmUpperLeft_Male_09", "Chr_ArmLowerRight_Male_11", "Chr_ArmLowerLeft_Male_11", "Chr_HandRight_Male_04", "Chr_HandLeft_Male_04", "Chr_Hips_Male_03", "Chr_HipsAttachment_03", "Chr_LegRight_Male_03", "Chr_LegLeft_Male_03", "Chr_KneeAttachRight_01" } },
            // Jeweler
            { "Npc_Jeweler", new string[] { "Chr_Hair_21", "Chr_Head_Male_04", "Chr_Eyebrow_Male_05", "Chr_Torso_Male_04", "Chr_ArmUpperRight_Male_05", "Chr_ArmUpperLeft_Male_05", "Chr_ArmLowerRight_Male_08", "Chr_ArmLowerLeft_Male_08", "Chr_HandRight_Male_05", "Chr_HandLeft_Male_05", "Chr_Hips_Male_08", "Chr_HipsAttachment_08", "Chr_LegRight_Male_05", "Chr_LegLeft_Male_05", "Chr_ElbowAttachRight_01", "Chr_ElbowAttachLeft_01" } },
            // Guard — teal tunic, armor
            { "Npc_Guard", new string[] { "Chr_Head_No_Elements_Male_03", "Chr_Torso_Male_20", "Chr_ArmUpperRight_Male_15", "Chr_ArmUpperLeft_Male_15", "Chr_ArmLowerRight_Male_13", "Chr_ArmLowerLeft_Male_13", "Chr_HandRight_Male_15", "Chr_HandLeft_Male_15", "Chr_Hips_Male_18", "Chr_HipsAttachment_05", "Chr_LegRight_Male_14", "Chr_LegLeft_Male_14", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_ShoulderAttachRight_16", "Chr_ShoulderAttachLeft_16", "Chr_ElbowAttachRight_05", "Chr_ElbowAttachLeft_05" } },
            // Sage — violet
            { "Npc_Sage", new string[] { "Chr_Hair_23", "Chr_Head_Male_11", "Chr_Eyebrow_Male_07", "Chr_FacialHair_Male_18", "Chr_Torso_Male_09", "Chr_ArmUpperRight_Male_09", "Chr_ArmUpperLeft_Male_09", "Chr_ArmLowerRight_Male_10", "Chr_ArmLowerLeft_Male_10", "Chr_HandRight_Male_10", "Chr_HandLeft_Male_10", "Chr_Hips_Male_08", "Chr_LegRight_Male_13", "Chr_LegLeft_Male_13", "Chr_ShoulderAttachRight_17", "Chr_ShoulderAttachLeft_17", "Chr_BackAttachment_06" } },
            // Innkeeper
            { "Npc_Innkeeper", new string[] { "Chr_Hair_03", "Chr_Head_Male_05", "Chr_Eyebrow_Male_04", "Chr_FacialHair_Male_07", "Chr_Torso_Male_03", "Chr_ArmUpperRight_Male_04", "Chr_ArmUpperLeft_Male_04", "Chr_ArmLowerRight_Male_15", "Chr_ArmLowerLeft_Male_15", "Chr_HandRight_Male_03", "Chr_HandLeft_Male_15", "Chr_Hips_Male_15", "Chr_HipsAttachment_07", "Chr_LegRight_Male_14", "Chr_LegLeft_Male_14", "Chr_ElbowAttachRight_06", "Chr_ElbowAttachLeft_05" } },
            // Hunter — hood up, dark green
            { "Npc_Hunter", new string[] { "Chr_Hair_10", "Chr_Head_Male_06", "Chr_Eyebrow_Male_08", "Chr_FacialHair_Male_02", "Chr_Torso_Male_25", "Chr_ArmUpperRight_Male_13", "Chr_ArmUpperLeft_Male_13", "Chr_ArmLowerRight_Male_02", "Chr_ArmLowerLeft_Male_02", "Chr_HandRight_Male_14", "Chr_HandLeft_Male_14", "Chr_Hips_Male_20", "Chr_HipsAttachment_08", "Chr_LegRight_Male_08", "Chr_LegLeft_Male_08", "Chr_ShoulderAttachRight_08", "Chr_ShoulderAttachLeft_08", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_BackAttachment_08" } },
            // Priest — white robe
            { "Npc_Priest", new string[] { "Chr_Hair_04", "Chr_Head_Male_09", "Chr_Eyebrow_Male_02", "Chr_Torso_Male_08", "Chr_ArmUpperRight_Male_07", "Chr_ArmUpperLeft_Male_07", "Chr_ArmLowerRight_Male_04", "Chr_ArmLowerLeft_Male_04", "Chr_HandRight_Male_04", "Chr_HandLeft_Male_04", "Chr_Hips_Male_08", "Chr_LegRight_Male_13", "Chr_LegLeft_Male_13", "Chr_ShoulderAttachRight_17", "Chr_ShoulderAttachLeft_17" } },
            // Bard
            { "Npc_Bard", new string[] { "Chr_HeadCoverings_Base_Hair_02", "Chr_Hair_02", "Chr_Head_Male_12", "Chr_Eyebrow_Male_06", "Chr_FacialHair_Male_10", "Chr_Torso_Male_14", "Chr_ArmUpperRight_Male_05", "Chr_ArmUpperLeft_Male_05", "Chr_ArmLowerRight_Male_11", "Chr_ArmLowerLeft_Male_11", "Chr_HandRight_Male_05", "Chr_HandLeft_Male_05", "Chr_Hips_Male_07", "Chr_HipsAttachment_02", "Chr_LegRight_Male_03", "Chr_LegLeft_Male_03", "Chr_ElbowAttachRight_01", "Chr_ElbowAttachLeft_01" } },
            // Field Quest Giver — same look as Villager 3
            { "Npc_FieldQuestGiver", new string[] { "Chr_Hair_25", "Chr_Head_Male_03", "Chr_Eyebrow_Male_06", "Chr_Torso_Male_25", "Chr_ArmUpperRight_Male_13", "Chr_ArmUpperLeft_Male_13", "Chr_ArmLowerRight_Male_02", "Chr_ArmLowerLeft_Male_02", "Chr_HandRight_Male_14", "Chr_HandLeft_Male_14", "Chr_Hips_Male_20", "Chr_LegRight_Male_08", "Chr_LegLeft_Male_08", "Chr_ElbowAttachRight_05", "Chr_ElbowAttachLeft_05", "Chr_HipsAttachment_08", "Chr_KneeAttachRight_08", "Chr_KneeAttachLeft_08", "Chr_BackAttachment_11" } }
        };

        /// <summary>
        /// Hair tint per NPC, with the same keys as Npc. Villager_3 and FieldQuestGiver share the
        /// same value, just as their outfits do. The three-argument Color constructor sets alpha to
        /// 1.
        /// </summary>
        public static readonly Dictionary<string, Color> NpcHair = new Dictionary<string, Color>
        {
            { "Npc_Elder", new Color(0.86f, 0.85f, 0.82f) },
            { "Npc_Vendor", new Color(0.46f, 0.20f, 0.10f) },
            { "Npc_Healer", new Color(0.93f, 0.92f, 0.88f) },
            { "Npc_Smith", new Color(0.78f, 0.76f, 0.72f) },
            { "Npc_Villager_0", new Color(0.30f, 0.20f, 0.12f) },
            { "Npc_Villager_1", new Color(0.10f, 0.08f, 0.07f) },
            { "Npc_Villager_2", new Color(0.24f, 0.15f, 0.09f) },
            { "Npc_Villager_3", new Color(0.85f, 0.70f, 0.42f) },
            { "Npc_FieldQuestGiver", new Color(0.85f, 0.70f, 0.42f) },
            { "Npc_Weaponsmith", new Color(0.12f, 0.08f, 0.06f) },
            { "Npc_Armorer", new Color(0.50f, 0.20f, 0.08f) },
            { "Npc_StashKeeper", new Color(0.42f, 0.38f, 0.34f) },
            { "Npc_Jeweler", new Color(0.09f, 0.06f, 0.05f) },
            { "Npc_Guard", new Color(0.20f, 0.14f, 0.10f) },
            { "Npc_Sage", new Color(0.85f, 0.82f, 0.80f) },
            { "Npc_Innkeeper", new Color(0.35f, 0.22f, 0.12f) },
            { "Npc_Hunter", new Color(0.20f, 0.14f, 0.10f) },
            { "Npc_Priest", new Color(0.72f, 0.65f, 0.55f) },
            { "Npc_Bard", new Color(0.60f, 0.30f, 0.15f) }
        };
        /// <summary>
        /// Skin tint per NPC, again with the same key set as Npc. Like the other tables, a
        /// duplicate key here breaks type initialization.
        /// </summary>
        public static readonly Dictionary<string, Color> NpcSkin = new Dictionary<string, Color>
        {
            { "Npc_Elder", new Color(0.95f, 0.78f, 0.66f) },
            { "Npc_Vendor", new Color(0.84f, 0.64f, 0.48f) },
            { "Npc_Healer", new Color(1.00f, 0.84f, 0.74f) },
            { "Npc_Smith", new Color(0.88f, 0.68f, 0.54f) },
            { "Npc_Villager_0", new Color(0.97f, 0.80f, 0.68f) },
            { "Npc_Villager_1", new Color(0.60f, 0.44f, 0.33f) },
            { "Npc_Villager_2", new Color(0.90f, 0.72f, 0.58f) },
            { "Npc_Villager_3", new Color(1.00f, 0.83f, 0.72f) },
            { "Npc_FieldQuestGiver", new Color(1.00f, 0.83f, 0.72f) },
            { "Npc_Weaponsmith", new Color(0.82f, 0.60f, 0.45f) },
            { "Npc_Armorer", new Color(0.96f, 0.78f, 0.64f) },
            { "Npc_StashKeeper", new Color(0.90f, 0.70f, 0.56f) },
            { "Npc_Jeweler", new Color(0.93f, 0.74f, 0.60f) },
            { "Npc_Guard", new Color(0.90f, 0.72f, 0.58f) },
            { "Npc_Sage", new Color(0.92f, 0.74f, 0.62f) },
            { "Npc_Innkeeper", new Color(0.95f, 0.75f, 0.62f) },
            { "Npc_Hunter", new Color(0.85f, 0.65f, 0.50f) },
            { "Npc_Priest", new Color(0.96f, 0.80f, 0.70f) },
            { "Npc_Bard", new Color(0.94f, 0.76f, 0.64f) }
        };

        /// <summary>
        /// The attribute lets Unity serialize a Palette inside fields and assets. As a struct it is
        /// copied on assignment, which is what lets ForRarity tint a copy.
        /// </summary>
        [System.Serializable]
        public struct Palette
        {
            /// <summary>
            /// ForRarity adjusts primary, secondary and metal depending on rarity, but never
            /// leather.
            /// </summary>
            public Color primary;
            public Color secondary;
            public Color leather;
            public Color metal;

            /// <summary>
            /// All palette tables here pass their arguments in this order, so reordering the
            /// parameters would silently swap colours everywhere.
            /// </summary>
            public Palette(Color p, Color s, Color l, Color m)
            {
                primary = p;
                secondary = s;
                leather = l;
                metal = m;
            }
        }

        /// <summary>
        /// Base clothing palette per NPC, with the same key set as Npc. Entries are stored by
        /// value, so reading one gives a copy that can be changed, for example through ForRarity,
        /// without affecting the table.
        /// </summary>
        public static readonly Dictionary<string, Palette> NpcPalette = new Dictionary<string, Palette>
        {
            { "Npc_Elder", new Palette(new Color(0.42f, 0.36f, 0.50f), new Color(0.70f, 0.62f, 0.45f), new Color(0.35f, 0.26f, 0.18f), new Color(0.60f, 0.55f, 0.40f)) },
            { "Npc_Vendor", new Palette(new Color(0.55f, 0.28f, 0.20f), new Color(0.78f, 0.68f, 0.45f), new Color(0.42f, 0.30f, 0.20f), new Color(0.70f, 0.60f, 0.35f)) },
            { "Npc_Healer", new Palette(new Color(0.90f, 0.88f, 0.80f), new Color(0.45f, 0.62f, 0.50f), new Color(0.50f, 0.42f, 0.30f), new Color(0.75f, 0.70f, 0.50f)) },
            { "Npc_Smith", new Palette(new Color(0.32f, 0.26f, 0.22f), new Color(0.55f, 0.45f, 0.35f), new Color(0.36f, 0.24f, 0.15f), new Color(0.50f, 0.50f, 0.52f)) },
            { "Npc_Villager_0", new Palette(new Color(0.55f, 0.45f, 0.30f), new Color(0.35f, 0.30f, 0.25f), new Color(0.40f, 0.30f, 0.20f), new Color(0.50f, 0.50f, 0.50f)) },
            { "Npc_Villager_1", new Palette(new Color(0.35f, 0.42f, 0.55f), new Color(0.70f, 0.65f, 0.50f), new Color(0.40f, 0.30f, 0.20f), new Color(0.50f, 0.50f, 0.50f)) },
            { "Npc_Villager_2", new Palette(new Color(0.45f, 0.50f, 0.30f), new Color(0.60f, 0.50f, 0.35f), new Color(0.40f, 0.30f, 0.20f), new Color(0.50f, 0.50f, 0.50f)) },
            { "Npc_Villager_3", new Palette(new Color(0.60f, 0.30f, 0.25f), new Color(0.70f, 0.62f, 0.45f), new Color(0.40f, 0.30f, 0.20f), new Color(0.50f, 0.50f, 0.50f)) },
            { "Npc_FieldQuestGiver", new Palette(new Color(0.60f, 0.30f, 0.25f), new Color(0.70f, 0.62f, 0.45f), new Color(0.40f, 0.30f, 0.20f), new Color(0.50f, 0.50f, 0.50f)) },
            { "Npc_Weaponsmith", new Palette(new Color(0.30f, 0.19f, 0.11f), new Color(0.16f, 0.13f, 0.11f), new Color(0.42f, 0.28f, 0.16f), new Color(0.46f, 0.46f, 0.48f)) },
            { "Npc_Armorer", new Palette(new Color(0.34f, 0.21f, 0.12f), new Color(0.48f, 0.12f, 0.10f), new Color(0.30f, 0.20f, 0.12f), new Color(0.80f, 0.82f, 0.86f)) },
            { "Npc_StashKeeper", new Palette(new Color(0.16f, 0.22f, 0.36f), new Color(0.74f, 0.60f, 0.30f), new Color(0.40f, 0.27f, 0.16f), new Color(0.76f, 0.62f, 0.34f)) },
            { "Npc_Jeweler", new Palette(new Color(0.06f, 0.34f, 0.34f), new Color(0.92f, 0.76f, 0.34f), new Color(0.28f, 0.12f, 0.16f), new Color(0.95f, 0.80f, 0.40f)) },
            { "Npc_Guard", new Palette(new Color(0.12f, 0.26f, 0.34f), new Color(0.72f, 0.58f, 0.30f), new Color(0.30f, 0.20f, 0.12f), new Color(0.70f, 0.72f, 0.76f)) },
            { "Npc_Sage", new Palette(new Color(0.22f, 0.16f, 0.38f), new Color(0.78f, 0.65f, 0.35f), new Color(0.32f, 0.22f, 0.15f), new Color(0.60f, 0.58f, 0.65f)) },
            { "Npc_Innkeeper", new Palette(new Color(0.48f, 0.28f, 0.18f), new Color(0.72f, 0.55f, 0.35f), new Color(0.35f, 0.22f, 0.14f), new Color(0.50f, 0.48f, 0.45f)) },
            { "Npc_Hunter", new Palette(new Color(0.18f, 0.32f, 0.18f), new Color(0.42f, 0.30f, 0.18f), new Color(0.28f, 0.18f, 0.12f), new Color(0.55f, 0.52f, 0.48f)) },
            { "Npc_Priest", new Palette(new Color(0.88f, 0.86f, 0.80f), new Color(0.85f, 0.72f, 0.35f), new Color(0.40f, 0.32f, 0.22f), new Color(0.80f, 0.75f, 0.60f)) },
            { "Npc_Bard", new Palette(new Color(0.55f, 0.16f, 0.24f), new Color(0.86f, 0.7f, 0.32f), new Color(0.36f, 0.24f, 0.16f), new Color(0.75f, 0.65f, 0.40f)) }
        };
    }
}
