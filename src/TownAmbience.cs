/*
 * Plays three recurring positional sounds, an anvil, a tavern cheer and a shrine bell, at village
 * landmarks when the player is close enough. Start staggers the first timers and replaces the
 * fallback landmark positions with live positions of a blacksmith and of NPCs whose role is
 * innkeeper or priest. Update then fires each sound on its own randomized timer.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Adds recurring Village of Leto ambient sound effects attached to existing props:
    /// Blacksmith Anvil, Tavern Barrel Patio, and Priest's Cross shrine.
    /// </summary>
    public class TownAmbience : MonoBehaviour
    {
        /// <summary>
        /// Fallback positions, used only when no matching NPC is found at Start.
        /// </summary>
        private Vector3 smithPos = new Vector3(10.1f, 0f, -5f);
        private Vector3 tavernPos = new Vector3(-12.5f, 0f, -14.2f);
        private Vector3 shrinePos = new Vector3(4.8f, 0f, 16.2f);

        float nextAnvilTime;
        float nextTavernTime;
        float nextShrineTime;

        void Start()
        {
            float now = Time.time;
            nextAnvilTime = now + UnityEngine.Random.Range(6f, 14f);
            nextTavernTime = now + UnityEngine.Random.Range(10f, 20f);
            nextShrineTime = now + UnityEngine.Random.Range(20f, 40f);

            // Re-read actual dynamic NPC locations in scene if loaded
            foreach (var smith in BlacksmithInteractable.All)
            {
                // With several blacksmiths, the last one in the list wins.
                if (smith != null) smithPos = smith.transform.position;
            }
            foreach (var villager in NpcInteractable.All)
            {
                if (villager == null) continue;
                // Role matching here is exact and case-sensitive.
                if (villager.role == "innkeeper") tavernPos = villager.transform.position;
                else if (villager.role == "priest") shrinePos = villager.transform.position;
            }
        }

        void Update()
        {
            var player = PlayerController.Instance;
            if (player == null) return;

            Vector3 pPos = player.transform.position;
            float now = Time.time;

            // Anvil strikes
            if (now >= nextAnvilTime)
            {
                // The timer advances whether or not the player is near, so a missed strike is not
                // replayed when the player arrives.
                nextAnvilTime = now + UnityEngine.Random.Range(12f, 24f);
                // Distance here is full 3D, including height.
                if (Vector3.Distance(pPos, smithPos) <= 18f)
                {
                    SoundManager.PlayAt("anvil_strike", smithPos + Vector3.up * 0.9f, 0.30f);
                }
            }

            // Tavern cheers
            if (now >= nextTavernTime)
            {
                nextTavernTime = now + UnityEngine.Random.Range(16f, 32f);
                if (Vector3.Distance(pPos, tavernPos) <= 14f)
                {
                    SoundManager.PlayAt("tavern_cheer", tavernPos + Vector3.up * 1.0f, 0.22f);
                }
            }

            // Shrine bells
            if (now >= nextShrineTime)
            {
                nextShrineTime = now + UnityEngine.Random.Range(35f, 65f);
                if (Vector3.Distance(pPos, shrinePos) <= 18f)
                {
                    SoundManager.PlayAt("shrine_bell", shrinePos + Vector3.up * 2.0f, 0.25f);
                }
            }
        }
    }
}
