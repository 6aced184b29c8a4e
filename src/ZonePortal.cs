/*
 * A gate to another zone scene. Enabled portals register in All, which the minimap, the quest
 * markers and the respawn logic read. Update tracks whether the player is in range and tells the
 * HUD only when that changes; Interact (F/E or the interact button through HUD.DoInteract) travels
 * to the target scene, arriving at its spawn point named after the scene left ("from_village" when
 * coming from the village).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>Zone gate: walk up and interact to load the target scene.</summary>
    public class ZonePortal : MonoBehaviour, IInteractable
    {
        public static readonly List<ZonePortal> All = new List<ZonePortal>();

        public string targetScene;
        public string targetDisplayName;
        public int recommendedLevel = 1;
        public Color color = new Color(0.5f, 0.8f, 1f);

        const float InteractRadius = 4f;
        /// <summary>Last reported range state; the HUD is only called when this flips.</summary>
        bool inRange;

        public string Prompt => (string.IsNullOrEmpty(targetDisplayName) ? ZoneDirectory.DisplayName(targetScene) : targetDisplayName) + " (Seviye " + Mathf.Max(1, recommendedLevel) + ")";

        void OnEnable() => All.Add(this);

        void OnDisable()
        {
            All.Remove(this);
            if (inRange && HUD.Instance != null) HUD.Instance.SetInteractInRange(this, false);
            inRange = false;
        }

        void Update()
        {
            var p = PlayerController.Instance;
            if (p == null) return;
            var d = p.transform.position - transform.position; d.y = 0;
            bool inRangeNow = d.magnitude <= InteractRadius && !ZoneManager.IsLoading;
            if (inRangeNow != inRange)
            {
                inRange = inRangeNow;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            if (ZoneManager.IsLoading || string.IsNullOrEmpty(targetScene)) return;
            ZoneManager.Ensure();
            string here = SceneManager.GetActiveScene().name;
            string from = here == ZoneDirectory.Village ? "village" : here.ToLowerInvariant();
            SoundManager.Play("portal", 0.75f, 0.08f);
            ZoneManager.Instance.TravelTo(targetScene, "from_" + from, string.IsNullOrEmpty(targetDisplayName) ? ZoneDirectory.DisplayName(targetScene) : targetDisplayName);
        }
    }
}
