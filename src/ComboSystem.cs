/*
 * Counts the owner's consecutive direct hits on others by listening to the static Health damage
 * event. It turns the count into a percent damage modifier on the owner's CharacterStats. Each
 * counted hit restarts a 3.5 second window, and Update resets the combo once that window lapses.
 * Changes are announced through OnComboChanged and OnComboReset, and certain counts raise a HUD
 * callout with a sound.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Sürekli vuruş yaparken aktif olan, vurdukça hasarı %1 artıran ve hiç vurmadan 3.5 sn 
    /// geçerse sıfırlanan güçlendirme sistemi.
    /// </summary>
    public class ComboSystem : MonoBehaviour
    {
        public static ComboSystem Instance { get; private set; }

        public int CurrentCombo { get { return currentCombo; } }
        public int HighestCombo { get { return highestCombo; } }
        public float RemainingTime
        {
            get { return Mathf.Max(0f, expiryTime - Time.time); }
        }

        public float NormalizedTime
        {
            // Fraction of the window left: 1 right after a hit, falling to 0 at expiry.
            get { return Mathf.Clamp01(RemainingTime / ComboWindow); }
        }

        public float BonusDamagePercent
        {
            get
            {
                if (comboDamageMod == null) return 0f;
                return comboDamageMod.value;
            }
        }

        public event Action<int> OnComboChanged;
        public event Action OnComboReset;

        public const float ComboWindow = 3.5f;
        /// <summary>
        /// At one point per stack the bonus caps at combo 20. For example, combo 7 gives 7 and
        /// combo 30 gives 20.
        /// </summary>
        public const float MaxBonusDamage = 20f; // Combo %20 bonusta caps (20 combo = 1 stack/%1)
        public const float BonusDamagePerStack = 1f;

        int currentCombo;
        float expiryTime;
        int highestCombo;

        StatModifier comboDamageMod;
        CharacterStats stats;
        int framehits;

        void Awake()
        {
            Instance = this;
            stats = GetComponent<CharacterStats>();

            // The modifier is created once and stays attached, and later hits only change its
            // value. Its source tag lets OnDestroy strip it.
            comboDamageMod = new StatModifier(StatType.DamagePercent, ModifierType.Percent, 0f, "combo_streak");
            if (stats != null)
                stats.AddModifier(comboDamageMod);

            Health.AnyDamaged += OnDamaged;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Health.AnyDamaged -= OnDamaged;
            if (stats != null && comboDamageMod != null)
                stats.RemoveModifiersFromSource("combo_streak");
        }

        void Update()
        {
            if (currentCombo > 0 && Time.time > expiryTime)
            {
                ResetCombo();
            }
        }

        void OnDamaged(Health target, DamageInfo info)
        {
            if (info.source == null || info.source != gameObject) return;
            if (target == null || target.gameObject == gameObject) return;
            if (info.isDot) return;

            // Combo streak: sadece oyuncunun normal vuruşları artırır (DoT'lar, sıçramalar, düşman silahı değil).
            if (Time.frameCount != lastCountedFrame) { lastCountedFrame = Time.frameCount; framehits = 0; }
            // At most six hits are counted per frame. The per-frame counter restarts on the first
            // hit of each new frame, so a seventh hit in the same frame adds nothing.
            if (++framehits > 6) return;

            currentCombo++;
            // Each counted hit pushes expiry a full window ahead, so the combo survives as long as
            // hits land less than 3.5 seconds apart.
            expiryTime = Time.time + ComboWindow;
            highestCombo = Mathf.Max(highestCombo, currentCombo);

            if (comboDamageMod != null)
            {
                comboDamageMod.value = Mathf.Min(MaxBonusDamage, currentCombo * BonusDamagePerStack);
            }

            if (HUD.Instance != null)
            {
                HUD.Instance.PulseCombo();
            }

            OnComboChanged?.Invoke(currentCombo);
            // Milestones fire at 10, 25 and 50, then every 50 from 100 (100, 150, 200); counts 51
            // to 99 trigger nothing.
            if (currentCombo == 10 || currentCombo == 25 || currentCombo == 50 || (currentCombo >= 100 && currentCombo % 50 == 0))
            {
                TriggerComboMilestone(currentCombo);
            }
        }

        void TriggerComboMilestone(int combo)
        {
            string text;
            Color col;

            // Tiers are checked from the highest down, so every count of 50 or more uses the top
            // text.
            if (combo >= 50)
            {
                text = $"{combo} VURUŞ! DURDURULAMAZ!";
                col = new Color(1f, 0.4f, 0.8f);
                SoundManager.Play("quest", 0.8f, 0.08f);
            }
            else if (combo >= 25)
            {
                text = $"{combo} VURUŞ! ÇILGINLIK!";
                col = new Color(1f, 0.5f, 0.1f);
                SoundManager.Play("powerup", 0.8f, 0.08f);
            }
            else
            {
                text = $"{combo} VURUŞ KOMBO!";
                col = new Color(1f, 0.85f, 0.2f);
                SoundManager.Play("powerup", 0.6f, 0.08f);
            }

            if (HUD.Instance != null)
            {
                HUD.Instance.ShowStreakCallout(text, col); 
            }
        }

        void ResetCombo()
        {
            currentCombo = 0;
            if (comboDamageMod != null)
                comboDamageMod.value = 0f;
            OnComboReset?.Invoke();
        }

        int lastCountedFrame = -1;
    }
}
