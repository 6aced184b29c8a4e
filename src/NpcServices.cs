/*
 * Maps each vendor role, and each concrete interactable type, to shared presentation values: an
 * icon key, a job label, a wares title, an interaction verb and a label colour. Every role switch
 * falls back to a general-trader value for any role other than Weapons, Armor or Jeweler. IconKey
 * and Verb choose by the object's runtime type, testing in a fixed order, and send vendors through
 * the role switches so that a vendor's icon and verb follow its role.
 */
using UnityEngine;

namespace MMO
{
    // Tüm town NPC'lerinin ortak bir dili: rol başına ikon, iş etiketi, mal başlığı, fiil ve renk.
    // Saf statik yardımcı (MonoBehaviour değil).
    public static class NpcServices
    {
        // Hizmet NPC'lerinin ortak ikon anahtarları.
        public const string SmithIcon = "anvil";
        public const string HealerIcon = "heartplus";
        public const string BoardIcon = "scroll";
        public const string StashIcon = "chest";

        // VendorRole -> prosedürel UI ikonu.
        public static string RoleIcon(VendorRole r) => r switch
        {
            VendorRole.Weapons => "sword",
            VendorRole.Armor => "shield",
            VendorRole.Jeweler => "gem",
            _ => "coinstack",
        };

        // Kısa iş etiketi.
        public static string RoleLabel(VendorRole r) => r switch
        {
            VendorRole.Weapons => "Silahçı",
            VendorRole.Armor => "Zırhçı",
            VendorRole.Jeweler => "Kuyumcu",
            _ => "Tüccar",
        };

        // Rolün sattığı mal grubu.
        public static string RoleWares(VendorRole r) => r switch
        {
            VendorRole.Weapons => "Silahlar",
            VendorRole.Armor => "Zırhlar",
            VendorRole.Jeweler => "Mücevherler",
            _ => "Genel Mallar",
        };

        // Satıcının etkileşim fiili.
        public static string RoleVerb(VendorRole r) => r switch
        {
            VendorRole.Weapons => "SİLAHLAR",
            VendorRole.Armor => "ZIRHLAR",
            VendorRole.Jeweler => "MÜCEVHER",
            _ => "TİCARET",
        };

        // Dünya merkezi label yazı tipi rengi.
        public static Color RoleColor(VendorRole r) => r switch
        {
            VendorRole.Weapons => new Color(1f, 0.5f, 0.42f),
            VendorRole.Armor => new Color(0.6f, 0.8f, 1f),
            VendorRole.Jeweler => new Color(0.4f, 0.95f, 0.95f),
            _ => new Color(0.4f, 0.95f, 0.5f),
        };

        // IInteractable -> ortak ikon anahtarı; null = ikonsuz. Somut tipe göre seçilir: yeni bir NPC türü
        // eklenirse ikonu boş kalır.
        public static string IconKey(IInteractable it)
        {
            // Vendors defer to RoleIcon, so a Jeweler vendor gets "gem" and any unlisted role gets
            // "coinstack".
            if (it is VendorInteractable v) return RoleIcon(v.role);
            if (it is StashInteractable) return StashIcon;
            if (it is BlacksmithInteractable) return SmithIcon;
            if (it is HealerInteractable) return HealerIcon;
            if (it is BountyBoard) return BoardIcon;
            if (it is TrialObelisk) return "skull";
            if (it is TownWaypoint) return "portal";
            if (it is PetTrainerInteractable) return "star";
            if (it is TownAlchemist) return "potion";
            // Null also covers NpcInteractable, WorldChest, WorldShrine and LootDrop, which Verb
            // does name, so callers must allow for a missing icon.
            return null;
        }

        // Somut etkileşim tipinden Türkçe fiil. Bilinmeyen → "ETKİLEŞ".
        public static string Verb(IInteractable t)
        {
            // Tests run top to bottom and the first match wins; because talkers come first, a
            // HealerInteractable reads "KONUŞ" even though IconKey gives it the healer icon.
            if (t is NpcInteractable || t is HealerInteractable) return "KONUŞ";
            // A vendor's verb is its role's capitalised verb, for example Weapons gives
            // "SİLAHLAR".
            if (t is VendorInteractable v) return RoleVerb(v.role);
            if (t is StashInteractable) return "DEPO";
            if (t is BlacksmithInteractable) return "DEMİRCİ";
            if (t is WorldChest) return "AÇ";
            if (t is BountyBoard) return "İLANLAR";
            if (t is WorldShrine) return "KUTSAN";
            if (t is LootDrop) return "AL";
            if (t is TrialObelisk) return "MEYDAN OKU";
            if (t is TownWaypoint) return "IŞINLAN";
            if (t is PetTrainerInteractable) return "YOLDAŞ";
            if (t is TownAlchemist) return "İKSİR DOLDUR";
            // The fallback is never null, so a prompt always has text to show.
            return "ETKİLEŞ";
        }

        // Hizmet NPC'lerinin renk imzası (dünya merkezi label başlığı).
        public static readonly Color SmithColor = new Color(1f, 0.6f, 0.3f);
        /// <summary>
        /// These are static readonly rather than const because a struct such as Color cannot be a
        /// C# constant; each is built once, while RoleColor builds a new Color on every call.
        /// </summary>
        public static readonly Color HealerColor = new Color(0.6f, 1f, 0.8f);
        public static readonly Color BoardColor = new Color(1f, 0.95f, 0.5f);
        public static readonly Color StashColor = new Color(0.92f, 0.74f, 0.46f);
    }
}
