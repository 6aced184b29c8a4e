/*
 * Holds the authored data for one kind of item, created as an asset from the editor menu. It
 * covers combat numbers, stacking, the rarity floor, visual attachment settings and base stat
 * modifiers, followed by properties derived from those fields. RarityColors maps rarity and equip
 * slot values to UI colours, hex colour tags and Turkish labels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    [CreateAssetMenu(menuName = "MMO/Item Definition")]
    public class ItemDefinition : ScriptableObject
    {
        public string id;
        public string displayName;
        [TextArea] public string description;
        public ItemType type;
        public EquipSlot slot;
        public Sprite icon;

        [Header("Weapon / armor")]
        public float minDamage;
        public float maxDamage;
        public float armor;
        public WeaponClass weaponClass;
        public float attackSpeedBonus;

        [Header("Consumable")]
        public bool stackable;
        /// <summary>
        /// Only used when stackable is set. Inventory.RoomFor treats values below 1 as 1.
        /// </summary>
        public int maxStack = 10;
        public float healAmount;
        public float manaAmount;

        public int levelReq = 1;

        [Header("Rarity")]
        public Rarity minRarity;

        public bool fixedName;

        public string setId;

        [Tooltip("Materials and quest items: short line shown in tooltips (e.g. what the blacksmith uses it for).")]
        public string useHint;

        [Header("Visual")]
        public VisualKind visualKind;
        public int value = 10;
        public int tier = 1;
        public GameObject visualPrefab;
        public GameObject visualPrefabFemale;
        public Material[] visualMaterials;
        public string swapFromMaterial;
        public Material swapToMaterial;
        public Vector3 attachPos;
        public Vector3 attachEuler;
        public float attachScale = 1f;
        public Color tint = Color.white;
        public bool attachToLeftHand;
        [Header("Synty hero (modular parts toggled by name)")]
        public string[] heroParts;
        public Color heroPrimary = Color.white, heroSecondary = Color.white, heroLeather = Color.white, heroMetal = Color.white;
        public bool heroPalette;
        public bool upright;
        public bool tipGlow;
        public Color glowColor = Color.white;
        public Vector3 tipLocal;
        public GameObject backPrefab;
        public Vector3 backPos, backEuler;
        public float backScale = 1f;

        public List<StatModifier> implicitMods = new List<StatModifier>();
        [Header("Progression")]
        [Tooltip("Base power relative to an average item of its level (1 = standard, 1.1 = a better base).")]
        public float quality = 1f;

        /// <summary>
        /// Equippable means exactly a slot other than None; GemSystem.CanSocket relies on this.
        /// </summary>
        public bool IsEquippable => slot != EquipSlot.None;
        /// <summary>
        /// Matches the gem_ prefix GemSystem gives every gem id. Material-typed gems are excluded
        /// from IsMaterial by this check.
        /// </summary>
        public bool IsGem => id != null && id.StartsWith("gem_");
        public bool IsMaterial => type == ItemType.Material && !IsGem;
        public bool IsArmorPiece => type == ItemType.Armor || type == ItemType.Shield;
        /// <summary>
        /// Only Weapon-typed items of the TwoHanded, Staff, Bow or Spear class count.
        /// </summary>
        public bool IsTwoHanded => type == ItemType.Weapon &&
            (weaponClass == WeaponClass.TwoHanded || weaponClass == WeaponClass.Staff ||
             weaponClass == WeaponClass.Bow || weaponClass == WeaponClass.Spear);
    }

    public static class RarityColors
    {
        public static Color Get(Rarity r)
        {
            // Any rarity without a case falls to light grey.
            switch (r)
            {
                case Rarity.Magic: return new Color(0.36f, 0.58f, 1f);
                case Rarity.Rare: return new Color(1f, 0.84f, 0.25f);
                case Rarity.Epic: return new Color(0.72f, 0.35f, 1f);
                case Rarity.Legendary: return new Color(1f, 0.55f, 0.12f);
                default: return new Color(0.82f, 0.82f, 0.82f);
            }
        }
        /// <summary>
        /// Returns #RRGGBB with no alpha, the form used in rich-text colour tags.
        /// </summary>
        public static string Hex(Rarity r) { return "#" + ColorUtility.ToHtmlStringRGB(Get(r)); }

        /// <summary>
        /// Rarities without a case share the default label, matching the grey colour in Get.
        /// </summary>
        public static string TR(Rarity r)
        {
            switch (r)
            {
                case Rarity.Magic: return "Büyülü";
                case Rarity.Rare: return "Nadir";
                case Rarity.Epic: return "Destansı";
                case Rarity.Legendary: return "Efsanevi";
                default: return "Sıradan";
            }
        }

        /// <summary>
        /// Slots without a case, including None, return an empty string.
        /// </summary>
        public static string SlotTR(EquipSlot s)
        {
            switch (s)
            {
                case EquipSlot.MainHand: return "Silah";
                case EquipSlot.OffHand: return "Kalkan";
                case EquipSlot.Head: return "Kask";
                case EquipSlot.Shoulders: return "Omuzluk";
                case EquipSlot.Chest: return "Zırh";
                case EquipSlot.Hands: return "Eldiven";
                case EquipSlot.Legs: return "Pantolon";
                case EquipSlot.Feet: return "Bot";
                default: return "";
            }
        }
    }
}
