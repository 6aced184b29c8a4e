/*
 * Stores per-creature animation timing as parallel arrays indexed by slot constants: strike and
 * length give a clip's impact time and duration at play rate 1, present says whether the slot
 * exists, and windup marks the wind-up peak. The accessors clamp values and supply fallbacks for
 * missing or out-of-range slots. PlanWindup turns a strike time, a requested play rate and a
 * minimum impact time into a playback plan that first slows the whole clip, then holds at the
 * wind-up peak if slowing alone isn't enough.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// A creature's action clips: one slot per distinctly animated action.
    /// </summary>
    [CreateAssetMenu(menuName = "MMO/Enemy Anim Set")]
    public class EnemyAnimSet : ScriptableObject
    {
        public string id;
        public RuntimeAnimatorController controller;

        /// <summary>
        /// Indices into strike, length, present and windup; the arrays below list their entries in
        /// this order.
        /// </summary>
        public const int SlotAttack = 0;
        public const int SlotAttack2 = 1;
        public const int SlotAttack3 = 2;
        public const int SlotSpecial = 3;
        public const int SlotCast = 4;

        /// <summary>Play rate while a wind-up is held; a uniform slow-down never drops
        /// below MaxUniformSlow of the requested rate.</summary>
        public const float HoldSpeed = 0.12f;
        public const float MaxUniformSlow = 0.7f;

        public float Strike(int slot)
        {
            // A null array or out-of-range slot falls back to 0.45 s; stored values are floored at
            // 0.08 s.
            if (strike == null || slot < 0 || slot >= strike.Length) return 0.45f;
            return Mathf.Max(0.08f, strike[slot]);
        }

        public float Length(int slot)
        {
            if (length == null || slot < 0 || slot >= length.Length) return 1f;
            return Mathf.Max(0.2f, length[slot]);
        }

        public bool Has(int slot)
        {
            return present != null && slot >= 0 && slot < present.Length && present[slot];
        }

        /// <summary>A move's wind-up peak in seconds at play rate 1, clamped strictly
        /// inside its own strike: the measured value where the set has one, else 45% of
        /// the strike.</summary>
        public float Windup(int slot)
        {
            float s = Strike(slot);
            // A negative entry, like the default -1, means unmeasured. The default strike 0.45
            // then gives 0.2025, under the clamp ceiling of 0.45 − 0.06 = 0.39, leaving at least
            // 0.06 s between peak and impact.
            float w = windup != null && slot >= 0 && slot < windup.Length && windup[slot] >= 0f
                ? windup[slot] : s * 0.45f;
            return Mathf.Clamp(w, 0f, Mathf.Max(0f, s - 0.06f));
        }

        public struct WindupPlan { public float speed, holdAt, holdFor, holdSpeed, impact; }

        /// <summary>
        /// Example: strike 0.3, windup 0.12, rate 1.5, minimum 0.4. Plain impact 0.2 is too early.
        /// Uniform rate max(0.75, 1.5 × 0.7) = 1.05 gives 0.286, still short. Hold rate is
        /// min(0.12, 0.525) = 0.12, and extra = 0.114 / (1 − 0.12/1.05) = 0.129 s. The hold begins
        /// at 0.12/1.05 = 0.114 s, and impact becomes 0.286 + 0.129 × 0.886 = 0.4.
        /// </summary>
        public static WindupPlan PlanWindup(float strikeUnit, float windupUnit, float requestedSpeed,
            float minImpact)
        {
            float wanted = Mathf.Max(0.1f, requestedSpeed);
            float unit = Mathf.Max(0.05f, strikeUnit);
            var plan = new WindupPlan { speed = wanted, holdAt = 0f, holdFor = 0f, holdSpeed = HoldSpeed,
                impact = unit / wanted };
            if (plan.impact >= minImpact) return plan;
            float uniform = Mathf.Min(wanted, Mathf.Max(
                unit / Mathf.Max(0.05f, minImpact), wanted * MaxUniformSlow));
            plan.speed = uniform;
            plan.impact = unit / uniform;
            // The 0.005 tolerance accepts a uniform result that misses the minimum only by float
            // rounding.
            if (plan.impact >= minImpact - 0.005f) return plan;
            // Uniform slowing alone cannot reach `minImpact`: hold the wind-up at
            // holdSpeed for the remaining time.
            float hold = Mathf.Min(HoldSpeed, uniform * 0.5f);
            // During a hold of length extra, the clip advances hold × extra units instead of
            // uniform × extra, so each held second adds 1 − hold/uniform seconds of delay;
            // dividing by that factor gives the needed hold length.
            float extra = (minImpact - unit / uniform)
                / Mathf.Max(0.1f, 1f - hold / uniform);
            // Keeps the hold point so the clip, after advancing hold × extra during the hold,
            // still ends at least 0.06 units short of the strike.
            float holdLength = Mathf.Clamp(windupUnit, 0f, Mathf.Max(0f, unit - 0.06f - hold * extra));
            plan.holdSpeed = hold;
            plan.holdAt = holdLength / uniform;
            plan.holdFor = extra;
            plan.impact = unit / uniform + extra * (1f - hold / uniform);
            return plan;
        }

        public bool humanoid = true;

        [Header("Locomotion (m/s at unit scale)")]
        public float walkSpeed = 1.3f;
        public float runSpeed = 3.4f;

        [Header("Action timing (seconds at AttackSpeed 1): Attack, Attack2, Attack3, Special, Cast")]
        public float[] strike = { 0.45f, 0.45f, 0.5f, 0.6f, 0.3f };
        public float[] length = { 1.1f,  1.1f,  1.2f, 1.4f, 0.9f  };
        public bool[] present = { true,  false, false, false, false };
        [Tooltip("Wind-up peak (weapon furthest from the impact) before the strike, seconds at AttackSpeed 1. The AI holds here when a swing is too fast to read.")]
        public float[] windup = { -1f,   -1f,   -1f,   -1f,   -1f   };

        [Header("Other states")]
        public float castRaiseLength = 1.6f;
        public float roarLength = 1.4f;
        public float spawnLength = 1.3f;
        public float hitLength = 0.5f;
        public float hitHeavyLength = 0.8f;
        public float deathLength = 1.5f;

        [Tooltip("The Death state plays a looping clip (a creature without a death animation, e.g. the snake falls back to its idle): the AI topples the model procedurally and freezes it.")]
        public bool deathLoops;   // e.g. the snake: its "death" falls back to its idle
        public bool hasSpawn;
        public bool hasCast;
        public bool hasRoar;
    }
}
