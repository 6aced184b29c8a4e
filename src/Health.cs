/*
 * Holds a unit's hit points, armour and a timed shield. Incoming damage is applied in a fixed
 * order: invulnerability check, armour percentage reduction, stagger bonus, shield absorption,
 * then health loss. When a CharacterStats component is present, its max health and armour are
 * copied in on Start and on each stats change. Every change raises OnChanged. Real health loss
 * also raises OnDamaged and the static AnyDamaged, and reaching zero raises OnDied once.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>Can/zırh/hasar. CharacterStats ile otomatik senkron.</summary>
    public class Health : MonoBehaviour
    {
        public event Action<DamageInfo> OnDamaged;
        public event Action<Health> OnDied;
        public event Action OnChanged;
        public static event Action<Health, DamageInfo> AnyDamaged;

        public float maxHealth = 100f;
        /// <summary>
        /// A negative value means not yet set; Start and SetMax then fill it to the maximum.
        /// </summary>
        public float current = -1f;
        public float armor;
        public bool invulnerable;
        public bool IsDead { get; private set; }

        float shield;
        float shieldUntil;
        CharacterStats stats;
        bool isPlayer;
        float lastDodgeText;

        public float Current { get { return current; } }
        public float Max { get { return maxHealth; } }
        public float Normalized { get { return maxHealth > 0 ? Mathf.Clamp01(current / maxHealth) : 0f; } }
        /// <summary>
        /// The stored shield counts only while its timer runs, so an expired shield reads as zero
        /// without any cleanup.
        /// </summary>
        public float Shield { get { return Time.time < shieldUntil ? shield : 0f; } }
        public float ShieldNormalized { get { return maxHealth > 0 ? Mathf.Clamp01(Shield / maxHealth) : 0f; } }

        void Awake()
        {
            stats = GetComponent<CharacterStats>();
            isPlayer = GetComponent<PlayerController>() != null;
            if (stats != null)
                stats.OnStatsChanged += SyncFromStats;
        }

        void Start()
        {
            SyncFromStats();
            if (current < 0f) current = maxHealth;
            OnChanged?.Invoke();
        }

        void OnDestroy()
        {
            if (stats != null)
                stats.OnStatsChanged -= SyncFromStats;
        }

        public void SyncFromStats()
        {
            if (stats == null) return;
            maxHealth = stats.MaxHealth;
            armor = stats.Armor;
            if (current > maxHealth) current = maxHealth;
            OnChanged?.Invoke();
        }

        public void SetMax(float max, bool fill)
        {
            maxHealth = max;
            if (fill || current < 0f) current = max;
            current = Mathf.Min(current, maxHealth);
            OnChanged?.Invoke();
        }

        /// <summary>Süre sonunda kaybolan geçici kalkan; gelen hasarı önce bu emer.</summary>
        public void AddShield(float amount, float duration)
        {
            if (IsDead || amount <= 0f || duration <= 0f) return;
            // Shields do not stack. The larger of the live shield and the new amount is kept, and
            // the timer is always reset to the new duration.
            shield = Mathf.Max(Shield, amount);
            shieldUntil = Time.time + duration;
            OnChanged?.Invoke();
        }

        public void ClearShield()
        {
            shield = 0f;
            shieldUntil = 0f;
            OnChanged?.Invoke();
        }

        public void TakeDamage(DamageInfo info)
        {
            if (IsDead) return;
            if (invulnerable)
            {
                // Feedback shows only for the player, not for DoT ticks, and at most once every
                // 0.45 real seconds, so rapid hits do not spam text.
                if (isPlayer && !info.isDot && Time.unscaledTime - lastDodgeText > 0.45f)
                {
                    lastDodgeText = Time.unscaledTime;
                    if (HUD.Instance != null)
                        HUD.Instance.ShowFloatingText(transform.position + Vector3.up * 1.8f, "KAÇINILDI",
                            new Color(0.35f, 0.95f, 1f), 28f);
                    SoundManager.Play("dodge", 0.65f, 0.08f);
                    VfxFactory.HitSpark(transform.position + Vector3.up * 1.1f, new Color(0.35f, 0.95f, 1f), false);
                    VfxFactory.GhostAfterimage(transform, new Color(0.35f, 0.95f, 1f, 0.45f), 0.35f);
                }
                return;
            }

            // Zırh azaltımı — sabit puan değil, saldıranın seviyesine göre yüzde
            float frac = CharacterStats.ArmorReduction(armor, Mathf.Max(1, info.sourceLevel));
            // For example, 100 damage against a 30 percent reduction leaves 70. The result is
            // rounded and never below 1, so armour cannot cancel a hit completely.
            info.amount = Mathf.Max(1f, Mathf.Round(info.amount * (1f - frac)));

            // Sersemlemiş düşmanlar daha fazla hasar alır
            EnemyController enemy = GetComponent<EnemyController>();
            if (enemy != null && enemy.IsStaggered && !info.isDot)
            {
                // Applied after armour: 60 becomes 81.
                info.amount = Mathf.Round(info.amount * 1.35f);
            }

            float shieldNow = Shield;
            if (shieldNow > 0f)
            {
                float absorbed = Mathf.Min(shieldNow, info.amount);
                // For example, a 50 shield against 80 damage absorbs 50 and lets 30 through. A
                // leftover shield of 0.5 or less is dropped together with its timer.
                shield = shieldNow - absorbed;
                info.amount -= absorbed;
                if (shield <= 0.5f)
                {
                    shield = 0f;
                    shieldUntil = 0f;
                }
                // A fully absorbed hit returns here, so neither damage event fires and combo
                // listeners never see it.
                if (info.amount <= 0f)
                {
                    OnChanged?.Invoke();
                    return;
                }
            }

            current -= info.amount;
            OnDamaged?.Invoke(info);
            AnyDamaged?.Invoke(this, info);

            if (current <= 0f)
            {
                current = 0f;
                IsDead = true;
                shield = 0f;
                shieldUntil = 0f;
                OnChanged?.Invoke();
                OnDied?.Invoke(this);
            }
            else
            {
                OnChanged?.Invoke();
            }
        }

        public void Heal(float amount)
        {
            if (IsDead || amount <= 0f) return;
            current = Mathf.Min(maxHealth, current + amount);
            OnChanged?.Invoke();
        }

        /// <summary>Anında öldürür — ölüm olayı OnDied üstünden.</summary>
        public void ForceDead()
        {
            if (IsDead) return;
            current = 0f;
            IsDead = true;
            OnChanged?.Invoke();
            OnDied?.Invoke(this);
        }

        public void NotifyChanged() { OnChanged?.Invoke(); }

        public void Revive(float ratio = 1f)
        {
            IsDead = false;
            // Health returns as a share of max with a floor of 1. For example, ratio 0.5 of 200
            // gives 100, and ratio 0 still gives 1.
            current = Mathf.Max(1f, maxHealth * ratio);
            OnChanged?.Invoke();
        }
    }
}
