/*
 * Makes a nearby villager speak a line into the HUD every 18 to 30 seconds while the player is
 * alive. Update waits on a timer, then picks the closest active NPC between 2.8 and 10 m on the
 * ground plane, skipping whoever spoke last. TriggerBark plays a quiet click at that NPC and posts
 * its coloured name, optional title and the line built by GetBarkLine. GetBarkLine maps the NPC's
 * role, or a keyword in its name, to a line source and falls back to town rumours.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Periyodik çevre diyalogları: Bölgede geziniyorken 18-30 saniyede bir yakındaki bir NPC konuşur.
    /// Böylece Leto Köyü hayat bulur ve dolu hisseder.
    /// </summary>
    public class NpcAmbientBarks : MonoBehaviour
    {
        float minInterval = 18f;
        float maxInterval = 30f;
        /// <summary>
        /// Absolute Time.time of the next attempt; the first attempt comes 6 to 12 seconds after
        /// Start.
        /// </summary>
        float nextBarkTime;
        /// <summary>
        /// Prevents the same NPC from speaking twice in a row. If that NPC is the only one in
        /// range, nothing is said until another comes into range.
        /// </summary>
        NpcInteractable lastSpokenNpc;

        void Start()
        {
            nextBarkTime = Time.time + UnityEngine.Random.Range(6f, 12f);
        }

        void Update()
        {
            float now = Time.time;
            if (now < nextBarkTime) return;

            var player = PlayerController.Instance;
            // The timer is not advanced on this early return, so the check repeats every frame
            // until a living player exists.
            if (player == null || player.IsDead) return;

            Vector3 playerPos = player.transform.position;
            var npcs = NpcInteractable.All;
            if (npcs == null || npcs.Count == 0) return;

            NpcInteractable bestNpc = null;
            float bestDist = float.MaxValue;

            // 2.8m - 10m arası mesafede, en son konuşmayan, en yakın NPC'yi bul
            for (int i = 0; i < npcs.Count; i++)
            {
                var npc = npcs[i];
                if (npc == null || !npc.isActiveAndEnabled || npc == lastSpokenNpc) continue;
                
                Vector3 diff = npc.transform.position - playerPos;
                // Height is ignored, so slopes or stairs do not change who is eligible.
                diff.y = 0f;
                float d = diff.magnitude;
                // Example: with NPCs at 2 m, 5 m and 8 m, the 5 m one is chosen because 2 m is
                // below the minimum.
                if (d >= 2.8f && d <= 10f && d < bestDist)
                {
                    bestDist = d;
                    bestNpc = npc;
                }
            }

            if (bestNpc != null)
            {
                TriggerBark(bestNpc);
                lastSpokenNpc = bestNpc;
                nextBarkTime = now + UnityEngine.Random.Range(minInterval, maxInterval);
            }
            else
            {
                // With no eligible speaker, the search retries after 4 seconds instead of the full
                // interval.
                nextBarkTime = now + 4f;
            }
        }

        void TriggerBark(NpcInteractable npc)
        {
            if (npc == null || HUD.Instance == null) return;

            string line = GetBarkLine(npc);
            // An empty line posts nothing, but Update still records this NPC as last spoken and
            // schedules the full delay.
            if (string.IsNullOrEmpty(line)) return;

            SoundManager.PlayAt("ui_click", npc.transform.position + Vector3.up * 1.5f, 0.25f);

            string titleStr = !string.IsNullOrEmpty(npc.title) ? " <color=#B0A090>(" + npc.title + ")</color>" : "";
            HUD.Instance.Notify("<color=#FFD700>" + npc.npcName + "</color>" + titleStr + ": \"" + line + "\"", new Color(0.95f, 0.92f, 0.85f));
        }

        string GetBarkLine(NpcInteractable npc)
        {
            // Both keys are lowercased, so the checks ignore case. Null values become empty
            // strings and match only through the other key.
            string role = npc.role != null ? npc.role.ToLowerInvariant() : "";
            string name = npc.npcName != null ? npc.npcName.ToLowerInvariant() : "";

            // Checks run in order and the first match wins, so a name containing two keywords
            // takes the earlier branch.
            if (role == "dog" || name.Contains("karabaş"))
                return "*Karabaş kuyruğunu neşeyle sallıyor ve sana doğru bakıyor.*";
            
            if (role == "guard" || name.Contains("muhafız"))
                return NpcLines.GuardBark();
            
            if (role == "smith" || name.Contains("demirci"))
                return NpcLines.SmithGreeting();
            
            if (role == "sage" || name.Contains("gorian"))
                return NpcLines.Pick(NpcLines.Sage);
            
            if (role == "innkeeper" || name.Contains("varek"))
                return NpcLines.Pick(NpcLines.Innkeeper);
            
            if (role == "hunter" || name.Contains("rurik"))
                return NpcLines.Pick(NpcLines.Hunter);
            
            if (role == "priest" || name.Contains("kaelen"))
                return NpcLines.Pick(NpcLines.Priest);
            
            if (role == "bard" || name.Contains("eren"))
                return NpcLines.Pick(NpcLines.Bard);
            
            if (role == "weaponsmith" || name.Contains("baran"))
                return NpcLines.VendorGreeting(VendorRole.Weapons);
            
            if (role == "armorer" || name.Contains("selin"))
                return NpcLines.VendorGreeting(VendorRole.Armor);
            
            if (role == "jeweler" || name.Contains("leyla"))
                return NpcLines.VendorGreeting(VendorRole.Jeweler);
            
            if (role == "stash" || name.Contains("hasan"))
                return NpcLines.StashGreeting();
                
            if (role == "merchant" || name.Contains("mira"))
                return NpcLines.VendorGreeting(VendorRole.General);

            return NpcLines.Pick(NpcLines.TownRumours);
        }
    }
}
