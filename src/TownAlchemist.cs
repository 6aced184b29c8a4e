/*
 * A village cauldron that, when used in range and off cooldown, restores full health and mana. It
 * also adds timed modifiers of 20 percent health and mana regeneration and 5 percent move speed,
 * with a buff icon, sound, particles and a message. Update reports range changes to the HUD and
 * treats the player as out of range while ZoneManager is loading. Interact applies the effects and
 * starts the cooldown. EnsureVillageAlchemist creates a cauldron at a fixed spot in the named
 * scene when none exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// MVP Köy Simyacı kazanı.
    /// Etkileşimle canı ve manayı doldurur ve sahibine 10 dakikalık can/mana yenilenmesi ve hız desteği verir.
    /// </summary>
    public class TownAlchemist : MonoBehaviour, IInteractable
    {
        public static readonly List<TownAlchemist> All = new List<TownAlchemist>();

        public float interactRadius = 3.6f;
        public float cooldown = 30f;           // 30 saniyede bir tazelenen kazan
        public float buffDuration = 600f;      // 10 dakikalık regen/hız efekti

        /// <summary>
        /// Starts far in the past, so the first use is available immediately.
        /// </summary>
        float lastUsedTime = -999f;
        bool inRange;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Example: used at 50 s with a 30 s cooldown, it is ready from 80 s.
        /// </summary>
        public bool IsReady => Time.time >= lastUsedTime + cooldown;

        public string Prompt
        {
            get
            {
                if (!IsReady)
                    return $"Simyacı Kazanı ({Mathf.CeilToInt(lastUsedTime + cooldown - Time.time)}s)";
                return "Simyacı Kazanı (Şifalı Karışım İç)";
            }
        }

        void Update()
        {
            var p = PlayerController.Instance;
            if (p == null) return;

            Vector3 d = p.transform.position - transform.position; 
            d.y = 0f;
            // While a zone is loading, the HUD is told the player has left range.
            bool now = d.sqrMagnitude <= interactRadius * interactRadius && !ZoneManager.IsLoading;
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
                // Rounded up, so 29.1 s remaining shows 30.
                int wait = Mathf.CeilToInt(lastUsedTime + cooldown - Time.time);
                HUD.Instance.Notify($"Simyacı iksiri henüz demleniyor ({wait} sn)", Color.yellow);
                return;
            }

            // The cooldown starts before any effect, so it holds even if Health, Skills or Stats
            // are missing.
            lastUsedTime = Time.time;
            
            // 1. Vücudu şifayla doyur (Tam Can)
            if (p.Health != null) p.Health.Heal(p.Stats != null ? p.Stats.MaxHealth : 500f);
            
            // 2. Bedendeki manayı dolduralım (Skills)
            if (p.Skills != null && p.Stats != null)
            {
                // Mana is assigned the current maximum directly, which needs both Skills and
                // Stats.
                p.Skills.mana = p.Stats.MaxMana;
            }

            // 3. Uzun süreli pasif modifierlar
            if (p.Stats != null)
            {
                // Can Yenilenmesi %20 artış
                p.Stats.AddTimedModifier(StatType.HealthRegen, ModifierType.Percent, 20f, buffDuration, "alchemist_vigor_hp");
                // Mana Yenilenmesi %20 artış
                p.Stats.AddTimedModifier(StatType.ManaRegen, ModifierType.Percent, 20f, buffDuration, "alchemist_vigor_mp");
                // Hareket Hızı %5 artış
                p.Stats.AddTimedModifier(StatType.MoveSpeed, ModifierType.Percent, 5f, buffDuration, "alchemist_vigor_spd");
            }

            // 4. Tracker Buff simgesi ekle
            BuffTracker.Add("alchemist_vigor", "Simyacı Lütfu", "flask", new Color(0.2f, 0.95f, 0.65f), 
                            buffDuration, false);

            // 5. Görsel ve işitsel efekt (Zümrüt iksir parçacıkları)
            SoundManager.Play("potion", 1.0f, 0.08f);
            VfxFactory.Pickup(p.transform.position + Vector3.up * 1.1f, new Color(0.2f, 0.95f, 0.65f));
            
            HUD.Instance.Notify("🌿 Simyacının taze iksiri bedenini yeniledi! (+%20 Can/Mana Yenilenmesi, +%5 Hız, 10 dk)", new Color(0.35f, 1f, 0.65f));
        }

        /// <summary>
        /// Does nothing outside the named scene, or when an enabled instance is registered or one
        /// is found in the scene. Otherwise it builds a new cauldron object.
        /// </summary>
        public static void EnsureVillageAlchemist()
        {
            string activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (activeScene != "Demo" && activeScene != "Demo") return;
            if (All.Count > 0) return;
            if (UnityEngine.Object.FindFirstObjectByType<TownAlchemist>() != null) return;

            GameObject go = new GameObject("TownAlchemist_Cauldron");
            go.transform.position = new Vector3(11.5f, 0f, 11.5f);
            // The new component registers itself in All through OnEnable, so later calls return
            // early.
            go.AddComponent<TownAlchemist>();
        }
    }
}
