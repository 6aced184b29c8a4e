/*
 * Turns an item or a gold amount into a ground pickup that arcs out from its spawn point, spins
 * and bobs, and shrinks away when its rarity-based lifetime ends. Setup must run first. It chooses
 * the visual prefab, the lifetime, the loot beam and an optional legendary light, then starts the
 * pop-out arc. After that, Update decides each frame between expiring, auto-pickup with a magnet
 * pull for gold and consumables, and the HUD interact range for other gear. Interact and Collect
 * use the static All registry to sweep nearby item drops together, and Collect either moves the
 * loot into the inventory or leaves it on the ground and holds off retries when the bag is full.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// World pickup. Spawned by LootManager with an item or a gold amount.
    /// Ground loot has a lifetime so the world doesn't fill up over long sessions;
    /// tier colors come from ItemInstance.Color.
    public class LootDrop : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of enabled drops: OnEnable adds to it and OnDisable removes from it. Interact
        /// scans it for nearby item drops, and LootManager.SpawnGold scans it for a gold pile to
        /// merge into.
        /// </summary>
        public static readonly List<LootDrop> All = new List<LootDrop>();

        /// <summary>
        /// A null item marks a gold drop, and IsGold, AutoPickup, Label, LabelColor and Prompt all
        /// branch on it.
        /// </summary>
        public ItemInstance item;
        public int gold;
        /// <summary>True = the player threw this out (manual drop). It can only be
        /// picked up after the player has walked away from it once.</summary>
        public bool playerDropped;

        /// <summary>
        /// Used only for gear that waits for the interact key, compared squared against the flat
        /// player distance; auto-pickup drops use fixed 1.3 and 3.5 unit radii in Update instead.
        /// </summary>
        public float pickupRadius = 2.2f;
        public float bobAmplitude = 0.08f;

        Transform visual;
        float spawnTime;
        /// <summary>
        /// Seconds after spawnTime until Expire runs. Setup overwrites it with 120, 180 or 300 by
        /// rarity, and an item with no Def keeps this 120.
        /// </summary>
        float lifetime = 120f;
        bool collected;
        bool inRange;
        /// <summary>Player drops must travel away once before they can be recollected.</summary>
        bool awayOnce;
        string label;

        public bool Collected => collected;

        /// <summary>
        /// Built lazily and cached; Setup and AddGold null it so the next read rebuilds the text
        /// with the current gold or quantity.
        /// </summary>
        public string Label => label ?? (label = BuildLabel());

        /// <summary>
        /// Gold piles always use this fixed gold colour; item drops take their tier colour.
        /// </summary>
        public Color LabelColor => item != null ? item.Color : new Color(1f, 0.85f, 0.3f);

        public Vector3 LabelPosition => transform.position + Vector3.up * 1f;

        public bool IsGold => item == null;

        Vector3 visualScale = Vector3.one;

        /// Consumables are walked over (ARPG commodity pickup); gear waits for an Al key.
        bool AutoPickup => item == null || (item.Def != null && item.Def.type == ItemType.Consumable);

        public string Prompt => item != null ? "Al: " + item.Name : "";

        void OnEnable() => All.Add(this);

        /// <summary>
        /// Clearing the HUD interaction here means a drop that is disabled or destroyed while the
        /// player stands next to it leaves no prompt behind.
        /// </summary>
        void OnDisable()
        {
            All.Remove(this);
            if (inRange && HUD.Instance != null) HUD.Instance.SetInteractInRange(this, false);
            inRange = false;
        }

        /// <summary>A destroyed drop must not hold legendary-light slots.</summary>
        void OnDestroy()
        {
            // Only a drop that actually claimed a legendary light in Setup gives a slot back, and
            // the shared counter is clamped so it never drops below zero.
            if (legendaryLight != null && activeLegendaryLights > 0)
            {
                activeLegendaryLights = Mathf.Max(0, activeLegendaryLights - 1);
                legendaryLight = null;
            }
        }

        string BuildLabel()
        {
            if (item == null) return gold + " Altın";
            // A single item shows just its name; stacks append the quantity, e.g. a stack of 3
            // shows the name followed by ×3.
            return item.quantity <= 1 ? item.Name : item.Name + " ×" + item.quantity;
        }

        /// Merges more gold into this pile.
        public void AddGold(int amount)
        {
            // The merge also resets the pile's age. spawnTime moves to one second before now
            // unless it is already later, so a pile spawned at 10 s and merged at 100 s gets
            // spawnTime 99: age 1 s, past the 0.5 s auto-pickup delay, with nearly the full
            // lifetime ahead.
            gold += amount;
            label = null; // rebuild "Altın" text
            // Restart the lifetime clock on merged drops.
            spawnTime = Mathf.Max(spawnTime, Time.time - 1f);
        }

        public void Setup(ItemInstance it, int goldAmount)
        {
            // The short overload always makes a non-player drop, so it is announced, can be
            // magnetized and never waits for the player to walk away.
            Setup(it, goldAmount, false);
        }

        /// <param name="droppedByPlayer">True for throw-out drops: only pickable after moving away.</param>
        public void Setup(ItemInstance it, int goldAmount, bool droppedByPlayer)
        {
            item = it;
            gold = goldAmount;
            playerDropped = droppedByPlayer;
            label = null;
            spawnTime = Time.time;

            // GameLayers.LootLayer below zero means no loot layer exists, so the default layer 0
            // is used.
            int lootLayer = GameLayers.LootLayer;
            gameObject.layer = lootLayer >= 0 ? lootLayer : 0;

            var db = GameDatabase.Instance;
            GameObject prefab = null;
            float visScale = 1f;
            var col = LabelColor;
            var rarity = item != null ? item.rarity : Rarity.Common;
            // The item visual is its own prefab when it is an attachment with a prefab (at 90% of
            // its attach scale), the shared potion prefab for consumables, or the loot bag for
            // other gear. An item without a Def gets no prefab and no new lifetime.
            if (item != null && item.Def != null)
            {
                var def = item.Def;
                if (def.visualKind == VisualKind.Attachment && def.visualPrefab != null)
                {
                    prefab = def.visualPrefab;
                    visScale = def.attachScale * 0.9f;
                }
                else if (def.type == ItemType.Consumable && db != null)
                    prefab = db.potionPrefab;
                else if (db != null)
                    prefab = db.lootBagPrefab;
                // Epic and Legendary last 300 s, Rare 180 s, and Magic, Common and consumables 120
                // s.
                lifetime = rarity >= Rarity.Epic ? 300f : (rarity == Rarity.Rare ? 180f : 120f);
            }
            else
            {
                // Gold piles always last 120 s; AddGold can extend that by restarting the clock.
                if (db != null) prefab = db.goldPrefab;
                lifetime = 120f;
            }

            if (prefab != null)
            {
                // The visual is parented under the drop, so the PopOut arc and the magnet pull
                // move it along while Update only spins, bobs and scales it locally.
                var v = Instantiate(prefab, transform);
                v.SetActive(true);
                v.transform.localPosition = Vector3.up * 0.25f;
                // The tilt of 70° and the random yaw are applied on top of the prefab's own
                // rotation, so several identical drops lying together don't look aligned.
                v.transform.localRotation = Quaternion.Euler(-70f, Random.Range(0f, 360f), 0f) * prefab.transform.localRotation;
                v.transform.localScale = Vector3.Scale(prefab.transform.localScale, Vector3.one * visScale);
                // Prefab colliders and lights are switched off, so the visual neither blocks
                // physics nor adds lights beyond the legendary budget below.
                foreach (var c in v.GetComponentsInChildren<Collider>()) c.enabled = false;
                foreach (var l in v.GetComponentsInChildren<Light>()) l.enabled = false;
                // Apply the item's own materials to renderers with a matching slot count.
                if (item != null && item.Def != null && item.Def.visualMaterials != null && item.Def.visualMaterials.Length > 0)
                {
                    // Item materials replace a renderer's materials only where the slot counts
                    // match exactly; other renderers keep the prefab's materials.
                    foreach (var r in v.GetComponentsInChildren<Renderer>())
                        if (r.sharedMaterials.Length == item.Def.visualMaterials.Length)
                            r.sharedMaterials = item.Def.visualMaterials;
                }
                visual = v.transform;
                // Update shrinks the visual from this stored scale during the final 3 s.
                visualScale = visual.localScale;
            }

            if (item != null)
            {
                // Beam height by rarity: 2.4 for Legendary down to 0.3 for Common. Consumables are
                // held to 0.3 whatever their rarity.
                float tall = rarity switch {
                    Rarity.Legendary => 2.4f,
                    Rarity.Epic => 1.7f,
                    Rarity.Rare => 1.0f,
                    Rarity.Magic => 0.7f,
                    _ => 0.3f
                };
                if (item.Def != null && item.Def.type == ItemType.Consumable) tall = 0.3f;
                VfxFactory.LootBeam(transform, col, tall);
                // Legendary point lights are capped scene-wide by the static counter, which is
                // raised here and lowered in OnDestroy. A third legendary on the ground gets only
                // its beam.
                if (rarity == Rarity.Legendary && activeLegendaryLights < MaxLegendaryLights)
                {
                    legendaryLight = gameObject.AddComponent<Light>();
                    legendaryLight.type = LightType.Point;
                    legendaryLight.color = col;
                    legendaryLight.range = 6f;
                    legendaryLight.intensity = 3.5f;
                    legendaryLight.shadows = LightShadows.None;
                    legendaryLight.renderMode = LightRenderMode.ForceVertex;
                    activeLegendaryLights++;
                }
            }

            // Items the player throws out are never announced, and gold never is.
            if (!playerDropped && item != null) Announce(rarity, col);

            // The landing spark needs Rare or better and a non-player drop, the same rule as the
            // announcement.
            StartCoroutine(PopOut((int)rarity >= (int)Rarity.Rare && !playerDropped, col));
        }

        /// <summary>Big-drop moment: floating banner, rarity sound, and a screen nudge.
        /// Legendaries are always announced; epic and rare drops only when they rolled
        /// above the item's base rarity.</summary>
        void Announce(Rarity r, Color color)
        {
            var hud = HUD.Instance;
            // An item with no Def counts as an upgrade. Otherwise the roll must beat the
            // definition's minRarity, e.g. an Epic rolled on an item whose minRarity is Epic stays
            // silent.
            bool upgrade = item.Def == null || r > item.Def.minRarity || r == Rarity.Legendary;
            if (r == Rarity.Legendary)
            {
                if (hud != null)
                    hud.ShowFloatingText(transform.position + Vector3.up * 2.2f, "Efsanevi!", color, 34f);
                SoundManager.Play("legendary_drop", 1f, 0f);
                IsoCamera.ShakeCam(0.22f, 0.25f);
            }
            else if (r == Rarity.Epic && upgrade)
            {
                if (hud != null)
                    hud.ShowFloatingText(transform.position + Vector3.up * 2f, "Destansı!", color, 28f);
                SoundManager.Play("epic_drop", 0.95f, 0f);
                IsoCamera.ShakeCam(0.12f, 0.18f);
            }
            else if (r == Rarity.Rare && upgrade)
            {
                SoundManager.Play("loot_rare", 0.6f, 0.08f);
            }
        }

        IEnumerator PopOut(bool fancyLanding, Color dropColor)
        {
            Vector3 start = transform.position;
            // The landing point is a random offset of up to 1.2 units on each horizontal axis. A
            // ray cast down 8 units from 3 above it snaps it to the ground; with no hit it keeps
            // the starting height.
            Vector3 end = start + new Vector3(Random.Range(-1.2f, 1.2f), 0f, Random.Range(-1.2f, 1.2f));
            if (Physics.Raycast(end + Vector3.up * 3f, Vector3.down, out var hit, 8f, GameLayers.GroundMask,
                                QueryTriggerInteraction.Ignore))
                end.y = hit.point.y;
            float t = 0f;
            const float dur = 0.45f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = t / dur;
                var p = Vector3.Lerp(start, end, k);
                // k runs from 0 to 1 over 0.45 s. The sine lifts the drop by up to 1.2 units at k
                // = 0.5 and returns to zero at both ends, giving a hop.
                p.y += Mathf.Sin(k * Mathf.PI) * 1.2f;
                transform.position = p;
                yield return null;
            }
            // t can pass dur on the last frame, so the exact landing point is set once the loop
            // ends.
            transform.position = end;
            if (fancyLanding) VfxFactory.HitSpark(end + Vector3.up * 0.2f, dropColor, true);
        }

        void Update()
        {
            // Collected or expired drops do nothing more while Destroy completes.
            if (collected) return;

            float age = Time.time - spawnTime;

            // Visual life: spin + bob, shrink near end of life.
            if (visual != null)
            {
                visual.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
                var lp = visual.localPosition;
                lp.y = 0.25f + Mathf.Sin(age * 2.5f) * bobAmplitude;
                visual.localPosition = lp;
                float remaining = lifetime - age;
                // Over the last 3 s the scale falls linearly to zero, e.g. 1.5 s left gives half
                // of visualScale.
                if (remaining < 3f) visual.localScale = visualScale * Mathf.Clamp01(remaining / 3f);
            }
            if (age >= lifetime) { Expire(); return; }

            var player = PlayerController.Instance;
            if (player == null || player.IsDead) { SetInRange(false); return; }
            var toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // Squared horizontal distance, so height differences are ignored. The thresholds below
            // are squared radii: 16 means 4 units.
            float dist = toPlayer.sqrMagnitude;

            if (playerDropped && !awayOnce)
            {
                // awayOnce is never reset, so after one trip beyond 4 units the drop behaves like
                // any other drop, except that the magnet below still skips it.
                if (dist > 16f) awayOnce = true;   // walked away → now collectible
                else { SetInRange(false); return; } // too close → not collectible yet
            }

            if (AutoPickup)
            {
                // No auto-pickup in the first 0.5 s, while the pop-out arc plays, or while the 3 s
                // full-bag delay set by Collect is running.
                if (age < 0.5f || Time.time < retryAt) return;
                if (dist < 1.3f * 1.3f)
                {
                    Collect(player);
                }
                else if (!playerDropped && dist < 3.5f * 3.5f)
                {
                    // Within 3.5 units a non-player drop slides toward the player at 7 units per
                    // second until it is inside the 1.3 unit pickup radius.
                    transform.position += toPlayer.normalized * Time.deltaTime * 7f; // magnetize
                }
            }
            else
            {
                // Gear only offers the interact prompt within pickupRadius and after 0.3 s; the
                // HUD then calls Interact.
                SetInRange(dist < pickupRadius * pickupRadius && age > 0.3f);
            }
        }

        void SetInRange(bool now)
        {
            // The HUD is told only when the in-range state changes, not every frame.
            if (now == inRange) return;
            inRange = now;
            if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
        }

        void Expire()
        {
            collected = true; // block further pickup
            SetInRange(false);
            Destroy(gameObject);
        }

        // -------- IInteractable --------

        /// Every collectible item drop within this radius of the player is picked up together,
        /// so pressing once after a fight sweeps the whole pile (ARPG-style) instead
        /// of forcing one pickup per item.
        const float ClusterRadius = 3.5f;
        bool fullNotified;
        float retryAt;

        /// <summary>
        /// Picks up this drop and every other item drop within ClusterRadius of the player in one
        /// press.
        /// </summary>
        public void Interact()
        {
            var player = PlayerController.Instance;
            if (player == null || player.IsDead) return;

            // The cluster is centred on the player, not on this drop. Gold piles, collected drops
            // and player throws still waiting for the walk-away are left out.
            var here = player.transform.position;
            var cluster = new List<LootDrop>();
            foreach (var other in All)
            {
                if (other == null || other == this || other.collected || other.item == null) continue;
                if (other.playerDropped && !other.awayOnce) continue;
                if ((other.transform.position - here).sqrMagnitude < ClusterRadius * ClusterRadius)
                    cluster.Add(other);
            }

            // This drop is collected first, then the cluster in registry order. Each Collect can
            // fail on its own when the bag fills partway, and those drops stay on the ground.
            Collect(player);
            foreach (var other in cluster) other.Collect(player);
        }

        public void Collect(PlayerController player)
        {
            // This guard makes a second call a no-op, e.g. when a drop is both auto-collected and
            // part of a cluster in the same frame.
            if (collected || player == null) return;
            var inv = player.Inventory;

            if (item != null)
            {
                // On a failed add the drop stays where it is. The full-bag message and error sound
                // play only on the first failure for this drop, because fullNotified is never
                // cleared; retryAt holds off auto-pickup for 3 s.
                if (inv == null || !inv.TryAdd(item))
                {
                    if (!fullNotified)
                    {
                        if (HUD.Instance != null)
                            HUD.Instance.Notify("Çanta dolu! Eşya sat, depoya bırak ya da çantada parçala.",
                                                new Color(1f, 0.4f, 0.35f));
                        SoundManager.Play("ui_error", 0.6f, 0.08f);
                    }
                    fullNotified = true;
                    retryAt = Time.time + 3f;
                    return;
                }
                // Consumables get no loot notice, only the pickup sound.
                if (HUD.Instance != null && item.Def != null && item.Def.type != ItemType.Consumable)
                    HUD.Instance.NotifyLoot(item);
                SoundManager.Play(item.rarity == Rarity.Legendary ? "loot_legendary" : "loot_drop",
                                  item.rarity == Rarity.Legendary ? 0.6f : 0.5f, 0.08f);
                // The save request and the quest pickup report run only after the item is actually
                // in the inventory.
                if (GameManager.Instance != null) GameManager.Instance.RequestSave();
                if (QuestManager.Instance != null) QuestManager.Instance.ReportPickup(item.defId, item.quantity);
            }
            else if (gold > 0)
            {
                // A gold drop with zero gold matches neither branch but is still marked collected
                // and destroyed below.
                if (inv != null) inv.AddGold(gold);
                if (HUD.Instance != null) HUD.Instance.NotifyGold(gold);
                SoundManager.Play("gold", 0.6f, 0.08f);
            }

            // The drop is marked collected before Destroy, so Update and Interact skip it for the
            // rest of this frame.
            collected = true;
            SetInRange(false);
            VfxFactory.Pickup(transform.position + Vector3.up * 0.5f, LabelColor);
            Destroy(gameObject);
        }

        // ---------------- Legendary light budget ----------------
        const int MaxLegendaryLights = 2;
        /// <summary>
        /// Shared by all drops: Setup raises it up to MaxLegendaryLights and OnDestroy lowers it.
        /// </summary>
        static int activeLegendaryLights;
        Light legendaryLight;
    }
}
