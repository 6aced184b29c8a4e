/*
 * Serializable data for one skill tree node. When targetSkill, or failing that skill, is set, the
 * node counts as active and carries damage, cooldown and radius values for that skill; otherwise
 * it is passive and uses the two stat and modifier pairs. Nodes are linked by id through requires
 * and placed on a grid by column and row.
 */
using System;
using UnityEngine;

namespace MMO
{
    [Serializable]
    public class SkillNodeDef
    {
        [SerializeField] public string id;
        [SerializeField] public string displayName;
        [SerializeField, TextArea] public string description;
        [SerializeField] public SkillDefinition skill;
        [SerializeField] public SkillDefinition targetSkill; // Active skill to buff
        [SerializeField] public float skillDamageBonusPerRank = 15f;
        [SerializeField] public float skillCooldownReductionPerRank;
        [SerializeField] public float skillRadiusBonusPerRank;
        /// <summary>
        /// An explicit targetSkill overrides skill; if neither is set, the node is passive.
        /// </summary>
        public SkillDefinition TargetSkill => targetSkill != null ? targetSkill : skill;
        public bool IsSkillBuff => TargetSkill != null;
        public bool IsActive => IsSkillBuff;
        public bool IsPassive => TargetSkill == null;
        [SerializeField] public StatType stat;
        [SerializeField] public float valuePerRank;
        [SerializeField] public ModifierType modType = ModifierType.Percent;
        [SerializeField] public StatType stat2;
        [SerializeField] public float valuePerRank2;
        [SerializeField] public ModifierType modType2 = ModifierType.Percent;
        [SerializeField] public int maxRank = 5;
        /// <summary>
        /// Starts as an empty array, not null, so prerequisites can be iterated without a null
        /// check.
        /// </summary>
        [SerializeField] public string[] requires = Array.Empty<string>();
        [SerializeField] public int column;
        [SerializeField] public int row;
        [SerializeField] public string glyph = "+";
        [SerializeField] public Color color = Color.white;
        [SerializeField] public string exclusiveGroup = "";
    }
}
