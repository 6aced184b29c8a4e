/*
 * Counts kills reported through ReportKill that land within 4.5 seconds of each other, and turns
 * the count into XP and gold multipliers for reward code to read. Each kill restarts the window,
 * and a kill after it lapses starts a new streak at 1. Update drops the streak to zero and raises
 * OnStreakEnded once the window passes with no kill. Milestone counts post a HUD callout with a
 * sound.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Kısa süren ardışık düşman eliminasyonlarını takip eden, XP ve Gold ödül çarpanları 
    /// veren ve HUD üzerinde streak banner tetikleyen sistem.
    /// </summary>
    public class KillStreakSystem : MonoBehaviour
    {
        public static KillStreakSystem Instance { get; private set; }

        public int CurrentStreak { get { return currentStreak; } }
        public float RemainingTime
        {
            get { return Mathf.Max(0f, streakExpiry - Time.time); }
        }

        public float NormalizedTime
        {
            get { return Mathf.Clamp01(RemainingTime / StreakWindow); }
        }

        /// <summary>
        /// A single kill does not count as an active streak; at least two within the window are
        /// needed.
        /// </summary>
        public bool IsActive { get { return currentStreak > 1 && Time.time <= streakExpiry; } }

        public const float StreakWindow = 4.5f;

        int currentStreak;
        float streakExpiry;
        int highestStreak;

        public float BonusXpMultiplier
        {
            get
            {
                // Thresholds are checked from the top down. For example, a streak of 9 gives 1.35
                // XP and 1.20 gold.
                if (currentStreak >= 12) return 1.50f;
                if (currentStreak >= 8) return 1.35f;
                if (currentStreak >= 5) return 1.20f;
                if (currentStreak >= 3) return 1.10f;
                return 1.00f;
            }
        }

        public float BonusGoldMultiplier
        {
            get
            {
                if (currentStreak >= 10) return 1.40f;
                if (currentStreak >= 5) return 1.20f;
                return 1.00f;
            }
        }

        public event Action<int> OnStreakChanged;
        public event Action OnStreakEnded;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (currentStreak > 0 && Time.time > streakExpiry)
            {
                ResetStreak();
            }
        }

        public void ReportKill(EnemyController enemy)
        {
            // Compares against the previous expiry. If the earlier kill's window is still running
            // the streak grows; otherwise it restarts at 1, even if Update has not reset it yet.
            if (Time.time <= streakExpiry)
            {
                currentStreak++;
            }
            else
            {
                currentStreak = 1;
            }

            streakExpiry = Time.time + StreakWindow;
            highestStreak = Mathf.Max(highestStreak, currentStreak);

            OnStreakChanged?.Invoke(currentStreak);

            // Milestone triggers
            if (currentStreak == 3 || currentStreak == 5 || currentStreak == 8 || (currentStreak >= 12 && currentStreak % 3 == 0))
            {
                // Milestones fire at 3, 5 and 8, then at every multiple of 3 from 12 on: 12, 15,
                // 18 and so on.
                TriggerStreakMilestone(currentStreak);
            }
        }

        void TriggerStreakMilestone(int streak)
        {
            // Without a HUD, no callout is shown and the milestone sound is skipped as well.
            if (HUD.Instance == null) return;

            string text;
            Color col;

            if (streak == 3)
            {
                text = "ÜÇLÜ KATLİAM! (3x)";
                col = new Color(1f, 0.65f, 0.2f);
                SoundManager.Play("powerup", 0.9f, 0.08f);
            }
            else if (streak == 5)
            {
                text = "KATLİAM SERİSİ! (5x) +%20 XP";
                col = new Color(1f, 0.35f, 0.35f);
                SoundManager.Play("levelup", 0.7f, 0.08f);
            }
            else if (streak == 8)
            {
                text = "KANA SUSAMIŞ! (8x) +%35 XP";
                col = new Color(0.9f, 0.25f, 1f);
                SoundManager.Play("quest", 0.8f, 0.08f);
            }
            else if (streak >= 12 && streak % 3 == 0)
            {
                // The XP percentages in these texts match the 1.20, 1.35 and 1.50 multiplier
                // tiers.
                text = $"DURDURULAMAZ! ({streak}x) +%50 XP";
                col = new Color(0.2f, 1f, 0.85f);
                SoundManager.Play("quest", 1.0f, 0.08f);
            }
            else
            {
                text = $"{streak}x KATLİAM!";
                col = new Color(1f, 0.8f, 0.3f);
            }

            HUD.Instance.ShowStreakCallout(text, col);
        }

        void ResetStreak()
        {
            currentStreak = 0;
            OnStreakEnded?.Invoke();
        }
    }
}
