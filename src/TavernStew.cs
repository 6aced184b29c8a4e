/*
 * A village cauldron the player can use from within interactRadius. Each use heals 50, adds a 15
 * percent timed max-health modifier, shows a buff icon, plays effects and posts a message, then
 * locks for the cooldown. Update tracks the player's ground-plane distance and informs the HUD
 * only when the in-range state flips. Enabled instances are kept in the static All list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// MVP Köy Çorbası.
    /// Etkileşimle can yenileyen ve süreli Maksimum Can desteği veren kazan (Kara Kazan Güveci).
    /// </summary>
    public class TavernStew : MonoBehaviour, IInteractable
    {
        public static readonly List<TavernStew> All = new List<TavernStew>();

        public float interactRadius = 3.5f;
        public float cooldown = 20f;           // 20 saniyede bir dolma/pişme süresi
        public float buffDuration = 300f;      // 5 dakikalık etki süresi

        /// <summary>
        /// Starts far in the past, so the cauldron is ready as soon as it loads.
        /// </summary>
        float lastUsedTime = -999f;
        bool inRange;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Example: used at 100 s with a 20 s cooldown, it is ready again from 120 s.
        /// </summary>
        public bool IsReady => Time.time >= lastUsedTime + cooldown;

        public string Prompt
        {
            get
            {
                // Remaining seconds are rounded up, so 0.2 s left still shows 1s.
                if (!IsReady)
                    return $"Kara Kazan Güveci ({Mathf.CeilToInt(lastUsedTime + cooldown - Time.time)}s)";
                return "Kara Kazan Güveci (Sıcak Çorba İç)";
            }
        }

        void Update()
        {
            var p = PlayerController.Instance;
            if (p == null) return;

            Vector3 d = p.transform.position - transform.position; 
            d.y = 0f;
            bool now = d.sqrMagnitude <= interactRadius * interactRadius;
            // Edge-triggered, so the HUD hears once per entry or exit rather than every frame.
            if (now != inRange)
            {
                inRange = now;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            var p = PlayerController.Instance;
            if (p == null || HUD.Instance == null) return;

            if (!IsReady)
            {
                int wait = Mathf.CeilToInt(lastUsedTime + cooldown - Time.time);
                HUD.Instance.Notify($"Kazandaki güveç henüz kaynıyor ({wait}s)", Color.yellow);
                return;
            }

            // The cooldown starts before the effects, so it applies even when Health or Stats are
            // null.
            lastUsedTime = Time.time;
            
            // 1. Vücudu sıcak çorbayla doyur ve can yenile (50 Can yenilenmesi)
            if (p.Health != null) p.Health.Heal(50f);
            
            // 2. Geçici Maksimum Can desteği (%15 Max Health artışı)
            if (p.Stats != null)
            {
                p.Stats.AddTimedModifier(StatType.MaxHealth, ModifierType.Percent, 15f, buffDuration, "stew_vitality");
            }

            // 3. UI Buff tracker'a gösterge ekle
            BuffTracker.Add("tavern_stew", "Doyurucu Köy Güveci", "", new Color(1f, 0.6f, 0.2f), 
                            buffDuration, false);

            // 4. Görsel ve işitsel efektler
            SoundManager.Play("stew_taste", 1.0f, 0.08f);
            VfxFactory.Pickup(p.transform.position + Vector3.up * 1.0f, new Color(1f, 0.6f, 0.2f));
            
            HUD.Instance.Notify("Dumanı üstünde tüten etli köy güveci içini ısıttı! (+%15 Maksimum Can)", new Color(1f, 0.7f, 0.3f));
        }
    }
}
