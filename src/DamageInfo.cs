/*
 * Carries one hit from whoever deals it to Health.TakeDamage and on to the OnDamaged and
 * AnyDamaged listeners (HUD numbers, sounds, hit reactions, combo and item powers). Builders fill
 * it with object initialisers and leave the rest at their defaults. It is a struct, so a listener
 * that changes its copy (EnemyController softening stagger on a block) does not change what the
 * other listeners see.
 */
using UnityEngine;

namespace MMO
{
    public struct DamageInfo
    {
        public float amount;
        public bool isCrit;
        /// <summary>The attacker's object; null for the environment (lava, hazards).</summary>
        public GameObject source;
        public Vector3 hitPoint;
        public Element element;
        public float knockback;
        /// <summary>Attacker level, used by Health's armour reduction.</summary>
        public int sourceLevel;
        public float stagger;
        public float stunDuration;
        public bool heavy;
        public bool isSkill;
        public bool isFinisher;
        /// <summary>Push direction; zero means from the source towards the target.</summary>
        public Vector3 direction;
        /// <summary>A damage-over-time tick: no hit reaction, flash or knockback.</summary>
        public bool isDot;
    }
}
