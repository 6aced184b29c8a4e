/*
 * Each enabled shrine joins a shared static list and checks every frame whether the player is
 * within a horizontal radius, telling the HUD only when that changes. Interacting with a ready
 * shrine stamps the use time and applies timed stat modifiers for its type. It then records a buff
 * entry, moves the checkpoint beside the shrine and plays sound and effects. Before the cooldown
 * ends, interacting only reports the seconds left.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>Kadim sunaklar — bölgelerde etkileşimli geçici kutsamalar bahşeden büyülü sunaklar.</summary>
    public class WorldShrine : MonoBehaviour, IInteractable
    {
        public static readonly List<WorldShrine> All = new List<WorldShrine>();
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public ShrineType shrineType;
        public string shrineName = "Kadim Savaş Sunağı";
        public float interactRadius = 3.5f;
        public float duration = 60f;
        public float cooldown = 90f;
        public Color shrineColor = new Color(1f, 0.5f, 0.2f);

        /// <summary>
        /// Starting far in the past makes IsReady true from the first frame for any cooldown under
        /// about 999 seconds.
        /// </summary>
        float lastUsedTime = -999f;
        bool inRange;
        Light beaconLight;

        public bool IsReady => Time.time >= lastUsedTime + cooldown;
        /// <summary>
        /// Seconds left are rounded up. For example, with a use at 10, a cooldown of 90 and a
        /// current time of 50.4, 49.6 remains and 50s is shown.
        /// </summary>
        public string Prompt => IsReady ? "Kutsan: " + shrineName : shrineName + $" ({Mathf.CeilToInt((lastUsedTime + cooldown) - Time.time)}s)";

        void Start()
        {
            beaconLight = GetComponentInChildren<Light>();
            if (beaconLight != null) beaconLight.color = shrineColor;
        }

        void Update()
        {
            var pc = PlayerController.Instance;
            if (pc == null) return;
            Vector3 offset = pc.transform.position - transform.position;
            // Dropping the vertical part means only ground-plane distance decides range, so
            // standing above or below the shrine does not matter.
            offset.y = 0;
            bool near = offset.magnitude <= interactRadius;
            // The HUD is called only on entering or leaving range, not every frame.
            if (near != inRange)
            {
                inRange = near;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            var pc = PlayerController.Instance;
            if (pc == null || HUD.Instance == null) return;

            if (!IsReady)
            {
                int timeLeft = Mathf.CeilToInt((lastUsedTime + cooldown) - Time.time);
                HUD.Instance.Notify($"Sunak henüz enerjisini toplamadı ({timeLeft}s)", Color.yellow);
                return;
            }

            lastUsedTime = Time.time;
            ApplyBuff(pc);

            // Add to buff tracker via BuffTracker
            string bId = "shrine_" + shrineType.ToString().ToLowerInvariant();
            BuffTracker.Add(bId, shrineName, "", shrineColor, duration, false);

            if (GameManager.Instance != null)
            {
                Vector3 away = pc.transform.position - transform.position;
                away.y = 0;
                // Below 0.1 units from the centre (sqrMagnitude 0.01), the shrine's forward axis
                // replaces the near-zero direction before normalising. The checkpoint lands 2
                // units out from the shrine on the player's side.
                away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
                GameManager.Instance.SetCheckpoint(transform.position + away * 2.0f, true);
            }

            SoundManager.Play("shrine", 1f, 0.08f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.2f, shrineColor, 3f, "nova");
            VfxFactory.Pickup(pc.transform.position + Vector3.up * 1f, shrineColor);
        }

        void ApplyBuff(PlayerController pc)
        {
            var stats = pc.Stats;
            if (stats == null) return;

            string msg = "";
            switch (shrineType)
            {
                case ShrineType.Frenzy:
                    // Each modifier carries a per-type source string and lasts the shrine's
                    // duration in seconds.
                    stats.AddTimedModifier(StatType.AttackSpeed, ModifierType.Percent, 35f, duration, "shrine_frenzy");
                    stats.AddTimedModifier(StatType.MoveSpeed, ModifierType.Percent, 25f, duration, "shrine_frenzy");
                    msg = "ÖFKE KUTSAMASI! +%35 Saldırı Hızı & +%25 Koşu Hızı (60s)";
                    break;
                case ShrineType.Protection:
                    stats.AddTimedModifier(StatType.Armor, ModifierType.Percent, 60f, duration, "shrine_protection");
                    stats.AddTimedModifier(StatType.MaxHealth, ModifierType.Percent, 25f, duration, "shrine_protection");
                    msg = "KORUMA KUTSAMASI! +%60 Zırh & +%25 Maksimum Can (60s)";
                    break;
                case ShrineType.Wisdom:
                    stats.AddTimedModifier(StatType.SpellPower, ModifierType.Percent, 35f, duration, "shrine_wisdom");
                    stats.AddTimedModifier(StatType.ManaRegen, ModifierType.Flat, 12f, duration, "shrine_wisdom");
                    msg = "BİLGELİK KUTSAMASI! +%35 Büyü Gücü & Mana Yenilenmesi (60s)";
                    break;
                case ShrineType.Restoration:
                    // Restoration refills health and sets mana straight to the maximum before
                    // adding the timed regen modifier.
                    pc.Health.Heal(pc.Stats.MaxHealth);
                    if (pc.Skills != null) pc.Skills.mana = pc.Stats.MaxMana;
                    stats.AddTimedModifier(StatType.HealthRegen, ModifierType.Flat, 20f, duration, "shrine_resto");
                    msg = "YENİLENME KUTSAMASI! Can ve Mana Tamamen Tazelendi!";
                    break;
            }

            // If shrineType matches no case, no modifier is added and msg stays empty when it is
            // passed to Notify.
            HUD.Instance.Notify(msg, shrineColor);
        }
    }
}
