/*
 * Holds one character class's editable data as a Unity asset with no behaviour of its own, and
 * other code reads its public serialized fields straight from the asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Adds an entry to the editor's Assets Create menu so new class assets can be made there.
    /// </summary>
    [CreateAssetMenu(menuName = "MMO/Class Definition")]
    public class ClassDefinition : ScriptableObject
    {
        public string id;
        public int    index;
        public string displayName;
        [TextArea] public string description;
        public StatType primaryStat;

        [Header("Starter kit")]
        public ItemDefinition starterWeapon;
        public ItemDefinition starterOffhand;
        public string iconGlyph = "I";
        public Color  iconColor = Color.white;

        /// <summary>
        /// These initial values only seed newly created assets; changing them leaves already saved
        /// assets unchanged.
        /// </summary>
        [Header("Attributes")]
        public float baseStrength     = 12,
                     baseDexterity    = 10,
                     baseIntelligence = 10,
                     baseVitality     = 12;
        public float perLevelStrength     = 2f;
        public float perLevelDexterity    = 1.5f;
        public float perLevelIntelligence = 1.5f;
        public float perLevelVitality     = 2f;
        public float baseHealth = 120f;
        public float baseMana   = 40f;

        [Header("Skills (index 0 = basic attack)")]
        public List<SkillDefinition> skills = new List<SkillDefinition>();

        [Header("Skill tree")]
        public List<SkillNodeDef> nodes = new List<SkillNodeDef>();
        /// <summary>
        /// Starts with three empty slots, but the inspector can resize the array.
        /// </summary>
        public string[] branchNames = new string[3];
    }
}
