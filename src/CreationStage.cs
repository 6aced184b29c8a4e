/*
 * Turns the hero into a showcase for the chosen class while the creation screen is open. Begin
 * creates or reuses the single stage object, and on its first setup deactivates villagers,
 * waypoints, nearby town props and anything between the camera and the hero, recording each in one
 * list. Retarget then dresses the hero, resets its animator, rebuilds the class's lights and floor
 * ring under a child root, and starts a repeating flourish coroutine. End undoes all of it:
 * Teardown reactivates every hidden object, hides the theme sets and removes the stage before the
 * object is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// The creation screen shows the chosen hero on a small stage: the class's theme
    /// set from the scene (WarriorTheme / MageTheme / RangerTheme), a glowing ring,
    /// two class torches, a key spot, a face fill and a rim light. Villagers and
    /// scenery blocking the view are hidden while the stage is up, and the hero
    /// repeats its class flourish.
    /// </summary>
    public class CreationStage : MonoBehaviour
    {
        public static CreationStage Instance { get; private set; }

        private PlayerController player;
        /// <summary>
        /// The hero and class that last got the entry burst and flourish. Retarget compares against
        /// them so it does not restart the same show.
        /// </summary>
        private PlayerController flourishedPlayer;
        private int classId = -1;
        private int flourishedClass = -1;
        private Transform stageRoot;
        /// <summary>
        /// Scene object whose WarriorTheme, MageTheme and RangerTheme children are switched per
        /// class. It is left out of the occlusion hiding and deactivated again on teardown.
        /// </summary>
        private GameObject cachedSets;
        private Coroutine poser;
        /// <summary>
        /// Every object this stage deactivated, including waypoints and props as well as villagers.
        /// Teardown reactivates exactly these.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> hiddenVillagers = new System.Collections.Generic.List<GameObject>();

        /// <summary>
        /// Index 0 goes to the main hand and index 1 to the off hand; a null entry leaves that hand
        /// empty.
        /// </summary>
        private static readonly string[] WarriorWeapons = { "sword_golden", "shield_golden" };
        private static readonly string[] MageWeapons = { "staff_arcane", null };
        private static readonly string[] RangerWeapons = { "bow_golden", null };

        /// <summary>
        /// Cleared on every retarget so that an action queued before the hero entered the stage
        /// cannot fire over the showcase pose.
        /// </summary>
        private static readonly string[] ResetTriggers =
        {
            "Attack", "Attack2", "Attack3", "BlockAttack", "Slash2H", "Chop2H", "Heavy2H",
            "Spin2H", "Stab2H", "Cast", "CastRaise", "CastLong", "Summon", "Shoot", "ShootFast",
            "Throw", "Dodge", "Roll", "Charge", "Hit", "HitHeavy", "Die",
        };

        /// <summary>
        /// Lazily creates the one stage object; later calls reuse it and only set it up again for
        /// the new hero and class.
        /// </summary>
        public static CreationStage Begin(PlayerController p, int cls)
        {
            if (Instance == null)
                Instance = new GameObject("CreationStage").AddComponent<CreationStage>();
            Instance.Setup(p, cls);
            return Instance;
        }

        public static void End()
        {
            if (Instance == null) return;
            Instance.Teardown();
            // Destroying the object also destroys the stage root parented under it.
            Destroy(Instance.gameObject);
            Instance = null;
        }

        private void Setup(PlayerController p, int cls)
        {
            if (cachedSets == null)
            {
                foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (t.name == "CreationStageSets") { cachedSets = t.gameObject; break; }
                }
            }

            // The scene is scanned only while nothing is hidden. A repeat Begin during the same
            // session therefore just retargets, and the scan runs again after Teardown clears the
            // list.
            if (hiddenVillagers.Count == 0)
            {
                // 1. Hide all wandering villagers and town waypoints
                foreach (var villager in Object.FindObjectsByType<VillagerWander>(FindObjectsSortMode.None))
                {
                    hiddenVillagers.Add(villager.gameObject);
                    villager.gameObject.SetActive(false);
                }
                foreach (var wp in Object.FindObjectsByType<TownWaypoint>(FindObjectsSortMode.None))
                {
                    if (wp != null && !hiddenVillagers.Contains(wp.gameObject))
                    {
                        hiddenVillagers.Add(wp.gameObject);
                        wp.gameObject.SetActive(false);
                    }
                }

                // Calculate camera position for the raycast
                Vector3 playerFeetPos = p != null ? p.transform.position : Vector3.zero;
                Vector3 camPos = IsoCamera.Instance != null ? IsoCamera.Instance.transform.position 
                                 : (playerFeetPos + (Quaternion.Euler(0f, 45f, 0f) * Vector3.forward * 4.2f) + (Vector3.up * 0.35f));
                Ray camToPlayer = new Ray(camPos, (playerFeetPos + (Vector3.up * 1f)) - camPos);

                // 2. Hide town props around the stage and world objects blocking sightlines (not within the Creation Stage itself)
                foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    if (renderer == null || !renderer.gameObject.activeInHierarchy) continue;
                    // The stage root is a child of this transform, so anything it has already
                    // built is never hidden.
                    if (renderer.transform.IsChildOf(transform)) continue; // not creation stage assets
                    if (p != null && renderer.transform.IsChildOf(p.transform)) continue; // not player
                    if (cachedSets != null && renderer.transform.IsChildOf(cachedSets.transform)) continue; // not stage sets

                    string n = renderer.gameObject.name;
                    Transform parent = renderer.transform.parent;
                    string pn = parent != null ? parent.name : "";

                    bool shouldHide = false;

                    // Town props close to the hero or the camera are cleared off the stage
                    if (n.Contains("Banner") || pn.Contains("Banner") || n.Contains("Cart") || pn.Contains("Cart") || n.Contains("Stall") || pn.Contains("Stall") || n.Contains("Pillar") || pn.Contains("Pillar") || n.Contains("Waypoint") || pn.Contains("Waypoint") || n.Contains("LampLight") || pn.Contains("LampLight") || n.Contains("Floor_Diamond"))
                    {
                        float distToP = Vector3.Distance(renderer.transform.position, playerFeetPos);
                        float distToCam = Vector3.Distance(renderer.transform.position, camPos);
                        if (distToP < 22f || distToCam < 10f)
                        {
                            shouldHide = true; // close enough to crowd the stage
                        }
                    }
                    else
                    {
                        // Any other world object goes if it crowds the camera or blocks the line of sight to the hero
                        if (Vector3.Distance(renderer.bounds.center, camPos) < 3.0f)
                        {
                            shouldHide = true;
                        }
                        else if (renderer.bounds.IntersectRay(camToPlayer, out float hitDist) && hitDist < Vector3.Distance(camPos, playerFeetPos + (Vector3.up * 1f)) - 0.5f)
                        {
                            shouldHide = true;
                        }
                    }

                    if (shouldHide)
                    {
                        // When the parent is a cart, stall, banner, pillar or waypoint, the whole
                        // parent is switched off so no half-prop remains. LampLight is not in this
                        // parent list.
                        GameObject targetGo = (parent != null && (pn.Contains("Cart") || pn.Contains("Stall") || pn.Contains("Banner") || pn.Contains("Pillar") || pn.Contains("Waypoint"))) ? parent.gameObject : renderer.gameObject;
                        // Keeps each object in the list once, so teardown reactivates it once.
                        if (!hiddenVillagers.Contains(targetGo))
                        {
                            hiddenVillagers.Add(targetGo);
                            targetGo.SetActive(false);
                        }
                    }
                }
            }

            Retarget(p, cls);
        }

        /// <summary>Points the already running creation stage at another hero and class,
        /// and rebuilds the stage around them.</summary>
        public void Retarget(PlayerController p, int cls)
        {
            // The hero that is leaving is released from its showcase first, so it does not keep
            // the preview state.
            if (player != null && player != p)
            {
                var oldVisuals = player.GetComponentInChildren<CharacterVisuals>();
                if (oldVisuals != null) oldVisuals.EndShowcase();
            }
            player = p;
            // Class ids are forced into 0..2 (warrior, mage, ranger). For example, 5 becomes 2, so
            // it shows the ranger. The array lookups in DressPreview rely on this range.
            classId = Mathf.Clamp(cls, 0, 2);
            bool sameSetting = player == flourishedPlayer && classId == flourishedClass;
            // When the same hero and class come again, the running flourish coroutine is kept
            // instead of being restarted.
            if (poser != null && !sameSetting) StopCoroutine(poser);

            var anim = player != null ? player.GetComponentInChildren<Animator>() : null;
            CharacterVisuals visuals = player != null ? player.GetComponentInChildren<CharacterVisuals>() : null;
            // Dressing happens before the animator reset, so the rebind sees the new weapons and
            // outfit.
            DressPreview();
            if (anim != null)
            {
                anim.Rebind();
                // Each parameter is checked against the controller's own list first, because Unity
                // logs a warning when code sets or resets a parameter the controller lacks.
                HashSet<int> paramHashes = new HashSet<int>();
                foreach (var param in anim.parameters) paramHashes.Add(param.nameHash);

                if (paramHashes.Contains(Animator.StringToHash("Speed"))) anim.SetFloat("Speed", 0f);
                if (paramHashes.Contains(Animator.StringToHash("AttackSpeed"))) anim.SetFloat("AttackSpeed", 1f);
                // Only the warrior (class 0) has Neutral set to false.
                if (paramHashes.Contains(Animator.StringToHash("Neutral"))) anim.SetBool("Neutral", classId != 0);
                foreach (var t in ResetTriggers)
                {
                    if (paramHashes.Contains(Animator.StringToHash(t))) anim.ResetTrigger(t);
                }

                // The fallback pose runs when there are no visuals or BeginShowcase reports false.
                // It starts Locomotion at a random point in its cycle, puts every upper layer that
                // has an Empty state into it, and uses Update(0) to apply that pose at once.
                if (visuals == null || !visuals.BeginShowcase(true))
                {
                    if (visuals != null) visuals.SyncAnimator();
                    anim.Play("Locomotion", 0, Random.value);
                    int empty = Animator.StringToHash("Empty");
                    for (int i = 1; i < anim.layerCount; i++)
                        if (anim.HasState(i, empty)) anim.Play(empty, i, 0f);
                    anim.Update(0f);
                }
            }

            BuildStage();

            // The burst and flourish start only when the hero or class has changed, so a repeated
            // retarget with the same settings just rebuilds the lights.
            if (!sameSetting && player != null)
            {
                // A burst in the class colour marks the hero's entry
                Color tint = classId == 0 ? new Color(1f, 0.85f, 0.45f) : classId == 1 ? new Color(0.65f, 0.5f, 1f) : new Color(0.45f, 1f, 0.55f);
                VfxFactory.Nova(player.transform.position + Vector3.up * 0.1f, tint, 2.2f, classId == 1 ? "arcane" : "nova");
                flourishedPlayer = player;
                flourishedClass = classId;
                poser = StartCoroutine(ClassFlourish());
            }
        }

        /// <summary>Dresses the hero body as its chosen class: the starter equipment is
        /// stripped, hero bodies wear the class's preview outfit in its palette, and the
        /// class's signature weapon and shield go on top.</summary>
        private void DressPreview()
        {
            if (player == null) return;
            var visuals = player.GetComponentInChildren<CharacterVisuals>();
            var db = GameDatabase.Instance;
            if (visuals == null || db == null) return;

            bool female = visuals.isFemale;
            // Every equipment slot is emptied first, so the mage and ranger, which have no
            // off-hand item, end with an empty off hand.
            foreach (var slot in Equipment.Slots)
                visuals.Apply(slot, null); // starter gear is traded for the class regalia
            if (visuals.heroMode)
            {
                // Only hero bodies get the preview outfit. The palette is picked by the clamped
                // class id.
                string[] outfit = HeroOutfits.GetPreviewOutfit(classId, female);
                visuals.ApplyOutfit(outfit, HeroOutfits.PreviewPalette[classId]);
            }

            string primary = null, secondary = null;
            if (classId == 0)
            {
                // The warrior uses the golden sword when the database defines it, otherwise the
                // long sword.
                primary = db.GetItem(WarriorWeapons[0]) != null ? WarriorWeapons[0] : "sword_long";
                secondary = db.GetItem(WarriorWeapons[1]) != null ? WarriorWeapons[1] : "shield_golden";
            }
            else if (classId == 1) { primary = MageWeapons[0]; secondary = MageWeapons[1]; }
            else { primary = RangerWeapons[0]; secondary = RangerWeapons[1]; }
            if (!string.IsNullOrEmpty(primary))
            {
                // A main-hand id missing from the database falls back to sword_big and then to
                // sword_bronze. For example, a database without staff_arcane gives the mage a big
                // sword, and if none of the three exists the hand stays empty.
                var def = db.GetItem(primary) ?? db.GetItem("sword_big") ?? db.GetItem("sword_bronze");
                if (def != null)
                    visuals.Apply(EquipSlot.MainHand, ItemGenerator.Create(def, 1, Rarity.Legendary, 1f));
            }
            if (!string.IsNullOrEmpty(secondary))
            {
                var def = db.GetItem(secondary);
                if (def != null)
                    visuals.Apply(EquipSlot.OffHand, ItemGenerator.Create(def, 1, Rarity.Epic, 1f));
            }
            var anim = player.GetComponentInChildren<Animator>();
            if (anim != null) anim.SetFloat("AttackSpeed", 1f);
        }

        private void BuildStage()
        {
            // Any earlier stage is removed before a new one is built. Destroy only takes effect at
            // the end of the frame, so the old and new roots exist together until then.
            if (stageRoot != null) Destroy(stageRoot.gameObject);
            if (player == null) return; // nobody to light up
            stageRoot = new GameObject("Stage").transform;
            // The root is parented under this object, which lets End remove it along with the
            // stage object and lets the occlusion scan skip it.
            stageRoot.SetParent(transform, false);

            Vector3 pos = player.transform.position;
            Vector3 fwd = player.transform.forward;
            Vector3 right = player.transform.right;

            // Only the chosen class's theme set is shown; Setup has already looked up the sets.
            // The sets object is reactivated here because Teardown leaves it switched off. Only
            // the chosen class's theme child is then turned on.
            if (cachedSets != null)
            {
                cachedSets.SetActive(true);
                Transform warriorTheme = cachedSets.transform.Find("WarriorTheme");
                Transform mageTheme = cachedSets.transform.Find("MageTheme");
                Transform rangerTheme = cachedSets.transform.Find("RangerTheme");
                if (warriorTheme != null) warriorTheme.gameObject.SetActive(classId == 0);
                if (mageTheme != null) mageTheme.gameObject.SetActive(classId == 1);
                if (rangerTheme != null) rangerTheme.gameObject.SetActive(classId == 2);
            }

            if (classId == 0) BuildWarriorStage(pos, fwd, right);
            else if (classId == 1) BuildMageStage(pos, fwd, right);
            else BuildRangerStage(pos, fwd, right);
        }

        /// <summary>Hangs the key light in front of and above the hero, aimed at the chest.</summary>
        private static void PlaceKey(Transform key, Vector3 pos, Vector3 fwd)
        {
            key.position = pos + fwd * 3f + Vector3.up * 3.6f;
            key.rotation = Quaternion.LookRotation(pos + Vector3.up * 1.35f - key.position, Vector3.up);
        }

        /// <summary>
        /// A short-range, shadowless point light 1.6 units in front of the hero at face height. It
        /// brightens the face without reaching the scenery behind.
        /// </summary>
        private void AddFaceFill(Vector3 pos, Vector3 fwd, Color tint)
        {
            var fillGo = new GameObject("FaceFill");
            fillGo.transform.SetParent(stageRoot, true);
            fillGo.transform.position = pos + fwd * 1.6f + Vector3.up * 1.15f;
            var fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.range = 3.4f;
            fill.intensity = 0.9f;
            fill.color = tint;
            fill.shadows = LightShadows.None;
        }

        private void BuildWarriorStage(Vector3 pos, Vector3 fwd, Vector3 right)
        {
            Color gold = new Color(1f, 0.82f, 0.38f);
            Quaternion flat = Quaternion.Euler(90f, 0f, 0f);
            // The ring sits 0.06 above the ground. The softer glow is slightly wider (4.8) and
            // 0.01 lower, so it frames the ring from beneath.
            VfxFactory.StageQuad("Ring", pos + Vector3.up * 0.06f, flat, VfxFactory.RingTex, gold, 4.4f).transform.SetParent(stageRoot, true);
            VfxFactory.StageQuad("Glow", pos + Vector3.up * 0.05f, flat, VfxFactory.SoftCircle, gold * 0.45f, 4.8f).transform.SetParent(stageRoot, true);

            // A torch post on either side, just behind the hero
            foreach (float side in new[] { -1f, 1f })
            {
                var post = new GameObject("TorchPost");
                post.transform.SetParent(stageRoot, true);
                // The torches stand 2.3 units to each side and 1.5 behind the hero, so they frame
                // the hero without blocking the camera's view from the front.
                post.transform.position = pos + right * side * 2.3f - fwd * 1.5f;
                VfxFactory.TorchFlame(post.transform, Vector3.up * 1.4f, 1.35f, true);
            }

            var spotGo = new GameObject("Spot");
            spotGo.transform.SetParent(stageRoot, true);
            PlaceKey(spotGo.transform, pos, fwd);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.spotAngle = 56f;
            spot.range = 13f;
            spot.intensity = 2.8f;
            spot.color = new Color(1f, 0.92f, 0.78f);
            spot.shadows = LightShadows.None;

            AddFaceFill(pos, fwd, new Color(1f, 0.9f, 0.8f));

            var rimGo = new GameObject("Rim");
            rimGo.transform.SetParent(stageRoot, true);
            // Placed behind and above the hero to light its outline from the back; the mage and
            // ranger stages use the same spot.
            rimGo.transform.position = pos - fwd * 2.6f + Vector3.up * 3.2f;
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Point;
            rim.range = 7.5f;
            rim.intensity = 2.4f;
            rim.color = new Color(1f, 0.65f, 0.25f);
            rim.shadows = LightShadows.None;
        }

        private void BuildMageStage(Vector3 pos, Vector3 fwd, Vector3 right)
        {
            Color violet = new Color(0.68f, 0.45f, 1f);
            Quaternion flat = Quaternion.Euler(90f, 0f, 0f);
            VfxFactory.StageQuad("Ring", pos + Vector3.up * 0.06f, flat, VfxFactory.RingTex, violet, 4.4f).transform.SetParent(stageRoot, true);
            VfxFactory.StageQuad("Glow", pos + Vector3.up * 0.05f, flat, VfxFactory.SoftCircle, violet * 0.45f, 4.8f).transform.SetParent(stageRoot, true);

            // Arcane braziers on either side, their flames tinted violet
            foreach (float side in new[] { -1f, 1f })
            {
                var brazier = new GameObject("ArcaneBrazier");
                brazier.transform.SetParent(stageRoot, true);
                brazier.transform.position = pos + right * side * 2.3f - fwd * 1.5f;
                // The brazier's flame light is recoloured after it is created. If the flame has no
                // light, the brazier just keeps its default colour.
                var flameLight = VfxFactory.TorchFlame(brazier.transform, Vector3.up * 1.3f, 1.25f, false).GetComponentInChildren<Light>();
                if (flameLight != null)
                {
                    flameLight.color = new Color(0.65f, 0.45f, 1f);
                    flameLight.intensity = 2.2f;
                    flameLight.range = 6f;
                }
            }

            var spotGo = new GameObject("Spot");
            spotGo.transform.SetParent(stageRoot, true);
            PlaceKey(spotGo.transform, pos, fwd);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.spotAngle = 54f;
            spot.range = 13f;
            spot.intensity = 2.7f;
            spot.color = new Color(0.78f, 0.72f, 1f);
            spot.shadows = LightShadows.None;

            AddFaceFill(pos, fwd, new Color(0.95f, 0.9f, 0.95f));

            var rimGo = new GameObject("Rim");
            rimGo.transform.SetParent(stageRoot, true);
            rimGo.transform.position = pos - fwd * 2.6f + Vector3.up * 3.2f;
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Point;
            rim.range = 7.5f;
            rim.intensity = 2.6f;
            rim.color = new Color(0.55f, 0.35f, 1f);
            rim.shadows = LightShadows.None;
        }

        private void BuildRangerStage(Vector3 pos, Vector3 fwd, Vector3 right)
        {
            Color green = new Color(0.42f, 0.95f, 0.52f);
            Quaternion flat = Quaternion.Euler(90f, 0f, 0f);
            VfxFactory.StageQuad("Ring", pos + Vector3.up * 0.06f, flat, VfxFactory.RingTex, green, 4.4f).transform.SetParent(stageRoot, true);
            VfxFactory.StageQuad("Glow", pos + Vector3.up * 0.05f, flat, VfxFactory.SoftCircle, green * 0.42f, 4.8f).transform.SetParent(stageRoot, true);

            // Forest lanterns on either side, their flames tinted green
            foreach (float side in new[] { -1f, 1f })
            {
                var lantern = new GameObject("ForestLantern");
                lantern.transform.SetParent(stageRoot, true);
                lantern.transform.position = pos + right * side * 2.3f - fwd * 1.5f;
                // Same layout as the warrior's torches, with a slightly smaller flame and its
                // light tinted green.
                var flameLight = VfxFactory.TorchFlame(lantern.transform, Vector3.up * 1.3f, 1.15f, false).GetComponentInChildren<Light>();
                if (flameLight != null)
                {
                    flameLight.color = new Color(0.45f, 1f, 0.65f);
                    flameLight.intensity = 2f;
                    flameLight.range = 6f;
                }
            }

            var spotGo = new GameObject("Spot");
            spotGo.transform.SetParent(stageRoot, true);
            PlaceKey(spotGo.transform, pos, fwd);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.spotAngle = 55f;
            spot.range = 13f;
            spot.intensity = 2.6f;
            spot.color = new Color(0.92f, 1f, 0.85f);
            spot.shadows = LightShadows.None;

            AddFaceFill(pos, fwd, new Color(0.95f, 0.95f, 0.88f));

            var rimGo = new GameObject("Rim");
            rimGo.transform.SetParent(stageRoot, true);
            rimGo.transform.position = pos - fwd * 2.6f + Vector3.up * 3.2f;
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Point;
            rim.range = 7.5f;
            rim.intensity = 2.3f;
            rim.color = new Color(0.35f, 0.9f, 0.45f);
            rim.shadows = LightShadows.None;
        }

        private IEnumerator ClassFlourish()
        {
            // Real-time waits keep the flourish running even when the game's time scale is zero or
            // slowed.
            yield return new WaitForSecondsRealtime(1.0f);
            // The loop ends when the hero is destroyed or loses its animator. Otherwise it only
            // stops when Retarget or Teardown stops the coroutine.
            while (player != null)
            {
                var anim = player.GetComponentInChildren<Animator>();
                if (anim == null) yield break;
                // Attack speed is set back to 1 before each trigger, so the flourish plays at
                // normal speed even if other code has changed it.
                anim.SetFloat("AttackSpeed", 1f);
                // The class flourish repeats every few seconds while the hero stands on stage
                if (classId == 0) anim.SetTrigger("Attack3");
                else if (classId == 1) anim.SetTrigger("CastRaise");
                else anim.SetTrigger("Shoot");
                // With the 1-second delay before the loop, the flourishes fire at 1, 5.5, 10 and
                // so on seconds of real time.
                yield return new WaitForSecondsRealtime(4.5f);
            }
        }

        private void Teardown()
        {
            if (poser != null) StopCoroutine(poser);
            if (player != null)
            {
                var visuals = player.GetComponentInChildren<CharacterVisuals>();
                if (visuals != null) visuals.EndShowcase();
            }

            // Objects destroyed while hidden come back as null and are skipped.
            foreach (var v in hiddenVillagers)
            {
                if (v != null) v.SetActive(true);
            }
            // Clearing the list lets the next Begin scan the scene again.
            hiddenVillagers.Clear();

            if (cachedSets != null)
            {
                cachedSets.SetActive(false);
            }

            if (stageRoot != null) Destroy(stageRoot.gameObject);
        }
    }
}
