/*
 * Declares the shared vocabulary of the MMO namespace: item, stat, skill, slot and world-event
 * enums, a delegate for placing world positions on a UI canvas, and two serializable structs of
 * Inspector-edited data. None of it holds state or runs logic. Unity saves enum fields as their
 * integer value, so inserting or reordering members changes what already-saved scenes and assets
 * refer to.
 */
using System;
using UnityEngine;

namespace MMO
{
    public enum ItemType { Weapon, Shield, Armor, Consumable, Material }
    public enum WeaponClass { OneHanded, TwoHanded, Dagger, Staff, Bow, Spear }
    public enum Rarity { Common, Magic, Rare, Epic, Legendary }
    public enum StatType
    {
        Strength, Dexterity, Intelligence, Vitality,
        MaxHealth, MaxMana, Armor, MinDamage, MaxDamage,
        AttackSpeed, CritChance, CritDamage, MoveSpeed, HealthRegen, ManaRegen,
        DamagePercent, LifeOnHit, SpellPower, CooldownReduction, MagicFind, GoldFind
    }
    public enum ModifierType { Flat, Percent }
    public enum SkillKind { MeleeCone, AreaSelf, Projectile, Dash, AreaTarget, Buff, Channel, Leap, Chain }
    /// <summary>
    /// None comes first, so an unset or newly created field reads as None rather than as a real
    /// slot.
    /// </summary>
    public enum EquipSlot { None, MainHand, OffHand, Head, Shoulders, Chest, Hands, Legs, Feet }
    public enum GemKind { Ruby, Sapphire, Topaz, Emerald, Diamond }
    public enum GemTier { Flawed, Regular, Flawless }
    public enum Language { Turkish, English }
    public enum HazardKind { None, Fire, Poison, Web, Frost, Lava, Sand }
    public enum PetKind { None, Wolf, Fox, Drake }
    public enum QuestObjective { Kill, KillBoss, KillAny, Collect, Travel, ReachCamp, Talk, ClearCamp }
    public enum ZonePoiKind { Landmark, Camp, Shrine, Chest, BossArena, Gate, Safe, Dungeon }
    public enum VendorRole { General, Weapons, Armor, Jeweler }
    public enum VisualKind { None, Attachment, ArmorPart }
    /// <summary>
    /// Returns whether the conversion succeeded and writes the point in canvasRect's local space to
    /// local, which must be assigned even when it returns false.
    /// </summary>
    public delegate bool WorldToCanvasFn(RectTransform canvasRect, Vector3 world, out Vector2 local);

    public enum WorldEventState { Idle, IncursionWave1, IncursionWave2, GoblinHorde, DragonIncursion, DragonIncursionBoss, BloodMoon, Completed }
    public enum ShrineType { Frenzy, Protection, Wisdom, Restoration }
    /// <summary>
    /// None is 0, so a skill that sets no element and a Bleed tick (default(Element)) read as None.
    /// </summary>
    public enum Element { None, Physical, Fire, Ice, Lightning, Poison, Holy }
    /// <summary>
    /// StatusEffects keeps one slot per value in a four-slot array indexed by the value, and never
    /// ticks slot 0 (None).
    /// </summary>
    public enum DotType { None, Burn, Poison, Bleed }
    public enum DashStyle { PlayerDash, Evade, Blink, Roll, ShadowStep }
    /// <summary>
    /// Goblin is the default: EnemyDirector gives it the goblin sounds and EnemyDeathFx plain flesh.
    /// </summary>
    public enum EnemyFamily { Goblin, Skeleton, Ghost, Golem, Slime, Dragon, Insect, Beast, Human }
    /// <summary>
    /// Flesh comes first and doubles as Auto: EnemyDeathFx.KindFor then picks the kind from the family.
    /// </summary>
    public enum DeathFxKind { Flesh, Beast, Bones, Spectral, Rubble, Goo, Embers, Ichor }
    public enum BossKind { Generic, GoblinWarchief, ShadowKing, CaveHorror, SandKing, IceQueen, LavaLord, MarshWitch, ReaperLord }
    /// <summary>
    /// Declared here so that EnemyDefinition.behaviour binds to this enum and not to UnityEngine.Behaviour.
    /// </summary>
    public enum Behaviour
    {
        Normal, Charger, Lunger, Flyer, Exploder, Summoner, Healer, Blinker, Wailer, PackHunter,
        Shielder, Skirmisher, Brute, Caster, Thrower, Swarm, Splitter, Spitter, Breather
    }
    public enum EnemyAffix { Vampiric, Frozen, Molten, Arcane, Shielding, Teleporter, Fast, Juggernaut, Electrified, Toxic }
    /// <summary>
    /// Ordered by worth, because WorldChest compares tiers: from Gold up a chest drops dust instead
    /// of iron and looks bigger, and Cursed is the top. Silver, Rare and Epic, asked for by trials
    /// and world events, name the tier of the same worth.
    /// </summary>
    public enum ChestTier { Wood, Iron, Gold, Cursed, Silver = Iron, Rare = Gold, Epic = Cursed }

    [Serializable]
    public struct ZonePoiInfo
    {
        public string name;
        public Vector3 position;
        public float radius;
        public ZonePoiKind kind;
    }

    [Serializable] public struct EvadeVariant
    {
        public string classId;
        public string displayName;
        /// <summary>
        /// TextArea gives description a multi-line box in the Inspector.
        /// </summary>
        [TextArea] public string description;
        public DashStyle style;
        public string animTrigger;
        public float distance;
        public float duration;
        public bool backwardWhenIdle;
        public string iconKey;
        public string sound;
        public Color vfxColor;
    }
}
