/*
 * Runs the town well that hands out a timed gold-find blessing. While enabled, each fountain
 * registers itself in the shared All list. Every frame, Update checks how far the player is across
 * the ground and tells the HUD only when that in-range state flips. Interact enforces a cooldown,
 * stamps the use time, then grants a percent GoldFind modifier and a matching tracker entry, and
 * plays sound and particles. EnsureVillageFountain adds one fountain to the active Demo scene when
 * none is registered or found.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Interactive town well.
    /// Walk to the village well, interact to make a wish, and receive a timed gold-find blessing.
    /// </summary>
    public class TownFountain : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Enabled fountains only; OnEnable and OnDisable keep it current so EnsureVillageFountain
        /// can test Count first.
        /// </summary>
        public static readonly System.Collections.Generic.List<TownFountain> All = new System.Collections.Generic.List<TownFountain>();

        public float interactRadius = 4.2f;
        public float cooldown = 20f;
        public float buffDuration = 600f; // 10 minutes
        /// <summary>
        /// Starting far in the past makes IsReady true from the first frame, since -999 + 20 = -979
        /// is below any Time.time.
        /// </summary>
        private float lastUsedTime = -999f;
        private bool inRange;

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Example: a use at 100s with a 20s cooldown makes the fountain ready again from 120s.
        /// </summary>
        public bool IsReady => Time.time >= lastUsedTime + cooldown;
        /// <summary>
        /// The countdown rounds up, so 19.8s left shows 20s and the prompt never reads 0 while
        /// still on cooldown.
        /// </summary>
        public string Prompt => IsReady
            ? "Gölge Pınarı (Dilek Tut & Su İç)"
            : $"Gölge Pınarı ({Mathf.CeilToInt((lastUsedTime + cooldown) - Time.time)}s)";

        private void Update()
        {
            var p = PlayerController.Instance;
            if (p == null) return;
            // Height is zeroed so standing on a step or slope does not change the range.
            var d = p.transform.position - transform.position; d.y = 0;
            // Squared distances avoid a square root: 4.2 squared is 17.64.
            bool inRangeNow = d.sqrMagnitude <= interactRadius * interactRadius && !ZoneManager.IsLoading;
            // The HUD is only called on a change, not every frame.
            if (inRangeNow != inRange)
            {
                inRange = inRangeNow;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            var p = PlayerController.Instance;
            if (p == null || HUD.Instance == null) return;
            // The early return leaves lastUsedTime alone, so repeated presses during cooldown do
            // not extend it.
            if (!IsReady)
            {
                int sLeft = Mathf.CeilToInt((lastUsedTime + cooldown) - Time.time);
                HUD.Instance.Notify($"Pınarın berrak suları dalgalanıyor ({sLeft} sn)", Color.cyan);
                return;
            }

            // The cooldown starts even when the player has no Stats.
            lastUsedTime = Time.time;

            // Grant +10% Gold Find for the buff duration
            if (p.Stats != null)
                p.Stats.AddTimedModifier(StatType.GoldFind, ModifierType.Percent, 10f, buffDuration, "fountain_gold_blessing");

            // The tracker entry is separate from the stat modifier and is given the same
            // buffDuration.
            BuffTracker.Add("fountain_blessing", "Pınar Kutsaması", "star", new Color(0.35f, 0.8f, 1f), buffDuration, false);

            SoundManager.Play("powerup", 1f, 0.08f);
            VfxFactory.Pickup(p.transform.position + Vector3.up * 1f, new Color(0.4f, 0.85f, 1f));
            HUD.Instance.Notify("💧 Gölge Pınarı dileğini kabul etti! (+%10 Altın Şansı, 10 dk)", new Color(0.5f, 0.9f, 1f));
        }

        /// <summary>Auto spawns a village fountain if none exists.</summary>
        public static void EnsureVillageFountain()
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // Both comparisons use the same name, so only the scene called Demo gets a fountain.
            if (sceneName != "Demo" && sceneName != "Demo") return;

            if (All.Count > 0) return;
            // This second check catches a fountain in the scene that is not in All.
            var existing = UnityEngine.Object.FindFirstObjectByType<TownFountain>();
            if (existing != null) return;

            // Look for Main Town well position
            var well = GameObject.Find("VlFountain") ?? GameObject.Find("Fountain");
            // With no well object found, a bare object at the world origin is used instead.
            if (well == null)
            {
                well = new GameObject("TownFountain_Interactable");
                well.transform.position = new Vector3(0, 0, 0);
            }
            // Adding the component runs OnEnable, which puts it in All, so later calls return
            // early.
            well.AddComponent<TownFountain>();
        }
    }
}
