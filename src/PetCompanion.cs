/*
 * Drives one companion that follows the local player with a NavMeshAgent, warps back when it falls
 * far behind, and runs over to collect the nearest loot within range. SetPet is the single switch
 * point: it saves the kind in PlayerPrefs, rebuilds the visual from an enemy prefab with its
 * combat parts stripped, and swaps the player's stat modifiers, while kind None deactivates the
 * object. Start restores the saved kind, and OnDestroy removes the buff so the modifiers never
 * outlive the pet. Update rescans loot on a timer and sends the agent either to the loot or to a
 * spot behind and to the right of the owner.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    /// <summary>
    /// The player's adopted companion. It follows behind the owner, picks up nearby loot,
    /// can be petted, and gives passive buffs while out.
    /// </summary>
    public class PetCompanion : MonoBehaviour
    {
        /// <summary>
        /// The first instance to wake keeps the slot; OnDestroy clears it only if it still points
        /// here.
        /// </summary>
        public static PetCompanion Instance { get; private set; }

        private NavMeshAgent agent;
        private Animator anim;
        private GameObject visualModel;
        private PlayerController player;

        // Loot picking
        private LootDrop currentLootTarget;
        /// <summary>
        /// Time.time of the next allowed loot scan.
        /// </summary>
        private float nextLootScan;
        private float lastBarkTime;

        /// <summary>
        /// Follow spot is 2.4 m behind the owner plus 1.2 m to the right.
        /// </summary>
        private const float FollowDistance = 2.4f;
        /// <summary>
        /// Beyond this straight-line distance the pet warps instead of pathing.
        /// </summary>
        private const float TeleportDistance = 22f;
        private const float LootScanRadius = 10f;
        /// <summary>
        /// Larger than the agent's 1.0 m stopping distance, so the pet always comes to rest within
        /// pickup range.
        /// </summary>
        private const float CollectDistance = 1.6f;

        public PetKind Kind { get; private set; }

        private void Awake()
        {
            if (Instance == null) Instance = this;

            agent = GetComponent<NavMeshAgent>();
            // Adds an agent if the prefab lacks one, so the rest of the code can use agent without
            // further setup.
            if (agent == null) agent = gameObject.AddComponent<NavMeshAgent>();
            agent.speed = 6.8f; // ~2 m/s faster than the player's 4.8
            agent.acceleration = 18f;
            agent.stoppingDistance = 1.0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        }

        private void Start()
        {
            // Start runs after every Awake, which gives PlayerController.Instance a chance to
            // exist before SetPet positions the pet and applies the buff.
            player = PlayerController.Instance;
            
            // Wolf is the default when nothing is saved; the stored int is cast back without range
            // checking.
            int savedPet = PlayerPrefs.GetInt("ActivePetKind", (int)PetKind.Wolf);
            SetPet((PetKind)savedPet);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Removing the buff here keeps the owner's stats clean when the pet object is
            // destroyed.
            RemoveBuff();
        }

        public void SetPet(PetKind newKind)
        {
            // Every call saves the choice, so the same kind comes back on the next Start.
            Kind = newKind;
            PlayerPrefs.SetInt("ActivePetKind", (int)newKind);
            PlayerPrefs.Save();

            // The old model and buff are always cleared first, so switching kinds never stacks
            // models or modifiers.
            if (visualModel != null)
            {
                Destroy(visualModel);
                visualModel = null;
            }
            RemoveBuff();

            if (newKind == PetKind.None)
            {
                // A deactivated object gets no Update calls, so kind None also stops following,
                // loot pickup and barking.
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            BuildVisual(newKind);
            ApplyBuff(newKind);

            if (player != null)
            {
                transform.position = player.transform.position - player.transform.forward * 2f;
                if (agent != null && agent.isOnNavMesh) agent.Warp(transform.position);
            }
        }

        private void BuildVisual(PetKind kind)
        {
            var db = GameDatabase.Instance;
            // Drake uses "dragon_whelp", Fox uses "wolf_frost", and every other kind uses "wolf".
            string modelName = kind == PetKind.Drake ? "dragon_whelp" : kind == PetKind.Fox ? "wolf_frost" : "wolf";
            EnemyDefinition def = db != null ? db.GetEnemy(modelName) : null;
            
            GameObject prefabUsed = null;
            if (def != null && def.prefab != null)
            {
                prefabUsed = def.prefab;
            }

            // With no database entry or prefab, no model is built and anim keeps its previous
            // value, but the arrival effect and sound still play.
            if (prefabUsed != null)
            {
                visualModel = Instantiate(prefabUsed, transform);
                visualModel.transform.localPosition = Vector3.zero;
                visualModel.transform.localRotation = Quaternion.identity;

                // Remove any combat AI and physical blockers so the pet follows its own path
                foreach (var ei in visualModel.GetComponentsInChildren<EnemyController>())
                    Destroy(ei);
                foreach (var eb in visualModel.GetComponentsInChildren<EnemyBoss>())
                    Destroy(eb);
                foreach (var col in visualModel.GetComponentsInChildren<Collider>())
                    col.enabled = false;
                foreach (var nav in visualModel.GetComponentsInChildren<NavMeshAgent>())
                    Destroy(nav);

                anim = visualModel.GetComponentInChildren<Animator>();
                // The whole model is scaled down uniformly: 0.5 for Drake, 0.65 for Fox, 0.8
                // otherwise.
                float scale = kind == PetKind.Drake ? 0.5f : kind == PetKind.Fox ? 0.65f : 0.8f;
                visualModel.transform.localScale = Vector3.one * scale;

                Color tint = kind == PetKind.Drake ? new Color(1.3f, 0.6f, 0.2f)
                           : kind == PetKind.Fox ? new Color(0.7f, 0.95f, 1.1f)
                           : new Color(0.45f, 0.42f, 0.5f);
                foreach (var r in visualModel.GetComponentsInChildren<Renderer>())
                {
                    if (r.sharedMaterial != null)
                    {
                        // The tint is written to both _BaseColor and _Color, so shaders that use
                        // either name pick it up.
                        var mpb = new MaterialPropertyBlock();
                        mpb.SetColor("_BaseColor", tint);
                        mpb.SetColor("_Color", tint);
                        r.SetPropertyBlock(mpb);
                    }
                }
            }

            // Arrival puff
            VfxFactory.Nova(transform.position + Vector3.up * 0.4f, Color.cyan, 1.5f);
            SoundManager.Play("spawn_rise", 0.5f);
        }

        private void ApplyBuff(PetKind kind)
        {
            if (player == null) player = PlayerController.Instance;
            if (player == null || player.Stats == null) return;

            // Clears any earlier pet modifiers so repeated calls leave exactly one set.
            RemoveBuff();

            var mods = new System.Collections.Generic.List<StatModifier>();
            switch (kind)
            {
                case PetKind.Wolf:
                    // Move speed boost
                    mods.Add(new StatModifier(StatType.MoveSpeed, ModifierType.Percent, 10f,  "pet:companion"));
                    break;
                case PetKind.Fox:
                    // Treasure finder magic find
                    mods.Add(new StatModifier(StatType.MagicFind, ModifierType.Percent, 20f, "pet:companion"));
                    break;
                case PetKind.Drake:
                    // Tank/DPS hybrid
                    mods.Add(new StatModifier(StatType.MaxHealth,    ModifierType.Percent, 8f, "pet:companion"));
                    mods.Add(new StatModifier(StatType.DamagePercent, ModifierType.Percent, 6f, "pet:companion"));
                    break;
            }

            // Kinds with no case, such as None, add nothing.
            if (mods.Count > 0)
                player.Stats.AddModifiers(mods);
        }

        private void RemoveBuff()
        {
            if (player == null) player = PlayerController.Instance;
            if (player != null && player.Stats != null)
                player.Stats.RemoveModifiersWithPrefix("pet:");
        }

        // ----------------------------------------------------------------
        //  Follow & Loot Behavior
        // ----------------------------------------------------------------
        private void Update()
        {
            // Retried every frame because the player may spawn after the pet.
            if (player == null)
            {
                player = PlayerController.Instance;
                if (player != null && Kind != PetKind.None) ApplyBuff(Kind);
            }
            if (player == null || Kind == PetKind.None) return;

            Vector3 playerPos = player.transform.position;

            // Teleport if too far
            if (Vector3.Distance(transform.position, playerPos) > TeleportDistance)
            {
                Vector3 fallback = playerPos - player.transform.forward * 1.5f;
                if (NavMesh.SamplePosition(fallback, out var hit, 4f, NavMesh.AllAreas))
                    fallback = hit.position;
                transform.position = fallback;
                // Warp keeps the agent's internal position in step with the moved transform;
                // setting transform.position alone would leave the agent on its old path.
                if (agent != null && agent.isOnNavMesh) agent.Warp(fallback);
                currentLootTarget = null;
                VfxFactory.Nova(transform.position + Vector3.up * 0.3f, Color.white, 1.2f);
                return;
            }

            // Scan for loot every 0.35 seconds
            if (Time.time >= nextLootScan)
            {
                nextLootScan = Time.time + 0.35f;
                FindNearbyLoot();
            }

            Vector3 destination = playerPos;
            // A destroyed or deactivated drop fails this check, and the pet falls back to
            // following without clearing the target.
            if (currentLootTarget != null && currentLootTarget.gameObject != null && currentLootTarget.gameObject.activeInHierarchy)
            {
                destination = currentLootTarget.transform.position;
                if (Vector3.Distance(transform.position, destination) <= CollectDistance)
                {
                    // Pick it up!
                    currentLootTarget.Collect(player);
                    VfxFactory.Nova(destination + Vector3.up * 0.3f, new Color(1f, 0.9f, 0.4f), 1f);
                    SoundManager.Play("pickup", 0.45f);
                    currentLootTarget = null;
                }
            }
            else
            {
                // Normal follow offset behind player
                Vector3 offset = (-player.transform.forward * FollowDistance) + (player.transform.right * 1.2f);
                destination = playerPos + offset;
            }

            if (agent != null && agent.isOnNavMesh)
            {
                // The destination is re-sent every frame because both the owner and the loot can
                // move.
                agent.SetDestination(destination);

                float speed = agent.velocity.magnitude;
                if (anim != null)
                {
                    // Drives the animator from the agent's actual speed, so the walk animation
                    // tracks real movement.
                    anim.SetFloat("Speed", speed);
                }
            }

            // Occasional playful barks
            if (Time.time - lastBarkTime > 45f && UnityEngine.Random.value < 0.05f)
            {
                lastBarkTime = Time.time;
                SoundManager.Play("dog_bark", 0.3f);
            }
        }

        /// <summary>
        /// Picks the nearest active drop strictly within 10 m of the pet, not of the owner.
        /// </summary>
        private void FindNearbyLoot()
        {
            if (player == null || LootDrop.All == null) return;

            // Seeding the best distance with the scan radius means only drops closer than 10 m can
            // win.
            float bestScore = LootScanRadius;
            LootDrop best = null;

            Vector3 petPos = transform.position;
            foreach (var loot in LootDrop.All)
            {
                if (loot == null || loot.gameObject == null || !loot.gameObject.activeInHierarchy) continue;

                float dist = Vector3.Distance(petPos, loot.transform.position);
                if (dist < bestScore)
                {
                    bestScore = dist;
                    best = loot;
                }
            }

            if (best != null)
                currentLootTarget = best;
        }

        // ----------------------------------------------------------------
        //  Interaction
        // ----------------------------------------------------------------
        /// <summary>Player pets the companion to receive a happy bark and particles.</summary>
        public void Pet()
        {
            // Purely cosmetic; it changes no stats or state.
            VfxFactory.Nova(transform.position + Vector3.up * 0.6f, new Color(1f, 0.4f, 0.7f), 1.8f);
            SoundManager.Play("dog_bark", 0.6f);
            
            if (HUD.Instance != null)
            {
                // Drake and Fox get their own display names, and every other kind uses the wolf
                // name.
                string n = Kind == PetKind.Drake ? "Alev Ejderciği" : Kind == PetKind.Fox ? "Kutup Tilkisi" : "Gölge Kurdu";
                HUD.Instance.Notify(n + " sana sevgiyle sokuldu!", new Color(1f, 0.6f, 0.8f));
            }
        }
    }
}
