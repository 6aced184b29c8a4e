/*
 * Runs the town-square waypoint that opens the fast-travel menu. The component registers in All
 * while enabled. On Start in play mode it builds its visuals: a crystal beacon (found or made), a
 * ground ring, a glowing core quad, rising sparks, a point light, and a trigger sphere. Update
 * then animates those parts and tracks whether the player is in range, telling the HUD only when
 * that changes. Every material it makes is recorded and destroyed with the object.
 * EnsureVillageWaypoint creates a hub at the origin of the Demo scene if none exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>
    /// Ancient Fast-Travel Wayspring in the Town Square.
    /// Walk near the sigil and interact to open the fast-travel menu.
    /// </summary>
    public class TownWaypoint : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Enabled waypoints only, maintained by OnEnable and OnDisable and checked by
        /// EnsureVillageWaypoint.
        /// </summary>
        public static readonly System.Collections.Generic.List<TownWaypoint> All = new System.Collections.Generic.List<TownWaypoint>();

        public float interactRadius = 6f;
        public Color waypointColor = new Color(0.35f, 0.75f, 1f);
        /// <summary>
        /// Last reported range state; the HUD is only called when this flips.
        /// </summary>
        private bool inRange;

        private Transform runicRing;
        private Transform floatingBeacon;
        private Light glowLight;
        private ParticleSystem sparks;
        /// <summary>
        /// Every material made through OwnedParticleMaterial goes here so OnDestroy can destroy
        /// them; they are assigned as shared materials, so they are not freed with the renderers.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        private Mesh ownedMesh;

        public string Prompt => "Kadim Diyar Geçidi (Işınlan)";
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Visuals are built only in play mode, so every field filled by BuildVisual stays null
        /// until Start has run.
        /// </summary>
        private void Start()
        {
            if (Application.isPlaying)
                BuildVisual();
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Rotate the runic ring on the ground
            if (runicRing != null)
                runicRing.Rotate(0f, 0f, dt * 25f, Space.Self);

            // Float and rotate the beacon crystal
            if (floatingBeacon != null)
            {
                // Bob swings ±0.12 around 2.2, repeating about every 2.86 seconds (2π / 2.2).
                float bob = Mathf.Sin(Time.time * 2.2f) * 0.12f;
                // This overwrites localPosition every frame, so a crystal found among the children
                // is pulled to height 2.2 whatever its placed height.
                floatingBeacon.localPosition = new Vector3(0, 2.2f + bob, 0);
                // World-space Y spin at 45 degrees per second, independent of the object's tilt.
                floatingBeacon.Rotate(0f, dt * 45f, 0f, Space.World);
            }

            // Glow intensity pulse
            if (glowLight != null)
                glowLight.intensity = 3.6f + Mathf.Sin(Time.time * 2.8f) * 0.9f;

            var p = PlayerController.Instance;
            if (p == null) return;
            var d = p.transform.position - transform.position; d.y = 0;
            // Plain ground distance against the 6-unit radius, with height ignored as at the
            // fountain.
            bool inRangeNow = d.magnitude <= interactRadius && !ZoneManager.IsLoading;
            if (inRangeNow != inRange)
            {
                inRange = inRangeNow;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }
        }

        public void Interact()
        {
            // Fast travel cannot open during a zone load.
            if (ZoneManager.IsLoading) return;
            // The portal sound plays only when a HUD exists to open the menu.
            if (HUD.Instance != null)
            {
                HUD.Instance.OpenFastTravel(this);
                SoundManager.Play("portal", 0.75f, 0.08f);
            }
        }

        /// <summary>
        /// Tints whichever of the _BaseColor or _Color properties the shader has. The material is
        /// recorded for destruction, and null is returned unchanged if the factory gives none.
        /// </summary>
        private Material OwnedParticleMaterial(Texture2D tex, string matName, Color tint)
        {
            var m = VfxFactory.MakeParticleMaterial(true, tex, matName);
            if (m == null) return null;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            ownedMaterials.Add(m);
            return m;
        }

        /// <summary>
        /// Frees the materials this instance created; materials from elsewhere are never in the
        /// list.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var m in ownedMaterials)
                if (m != null) Destroy(m);
            ownedMaterials.Clear();
            if (ownedMesh != null) Destroy(ownedMesh);
        }

        /// <summary>
        /// Called once from Start. Each step parents its object to this transform, so everything
        /// moves and is destroyed with the waypoint.
        /// </summary>
        private void BuildVisual()
        {
            // 1. Attach to existing built-in Prop Sigil if present (SM_Prop_Tech_Crystal_01)
            floatingBeacon = transform.Find("FloatingBeaconCrystal") ?? transform.Find("SM_Prop_Tech_Crystal_01");
            if (floatingBeacon == null)
            {
                foreach (var mr in GetComponentsInChildren<MeshRenderer>())
                {
                    if (mr.name.Contains("Crystal"))
                    {
                        floatingBeacon = mr.transform;
                        break;
                    }
                }
            }

            // With no crystal found, a procedural diamond is built at the beacon height.
            if (floatingBeacon == null)
            {
                // Fallback, procedural diamond
                var c = new GameObject("FloatingBeaconCrystal");
                c.transform.SetParent(transform, false);
                c.transform.localPosition = new Vector3(0, 2.2f, 0);
                // The 1.8-tall mesh scaled by 1.25 ends up 2.25 tall.
                c.transform.localScale = Vector3.one * 1.25f;
                var cmf = c.AddComponent<MeshFilter>();
                cmf.sharedMesh = ownedMesh = CreateFacetedDiamondMesh();
                var mr = c.AddComponent<MeshRenderer>();
                // Multiplying the colour pushes channels above 1 (0.35, 0.75, 1 becomes 0.875,
                // 1.875, 2.5) for a brighter glow.
                mr.sharedMaterial = OwnedParticleMaterial(VfxFactory.SoftCircle, "Vfx_WaypointCrystal", waypointColor * 2.5f);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                floatingBeacon = c.transform;
            }

            // 2. Runic Ground Seal (flat, luminous 5.5m wide ring)
            var ringGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the flat ring neither blocks movement nor
            // catches raycasts.
            var rcol = ringGo.GetComponent<Collider>(); if (rcol != null) Destroy(rcol);
            ringGo.name = "RunicGroundSeal";
            ringGo.transform.SetParent(transform, false);
            ringGo.transform.localPosition = new Vector3(0, 0.12f, 0);
            // A quad faces -Z; a 90-degree turn on X makes it face up so it is seen from above.
            ringGo.transform.localRotation = Quaternion.Euler(90, 0, 0);
            ringGo.transform.localScale = new Vector3(5.5f, 5.5f, 1);
            var ringR = ringGo.GetComponent<MeshRenderer>();
            ringR.sharedMaterial = OwnedParticleMaterial(VfxFactory.RingTex, "Vfx_WaypointRunicRing", waypointColor * 2.2f);
            ringR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            runicRing = ringGo.transform;

            // 3. Glowing billboard core
            var orbGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var ocol = orbGo.GetComponent<Collider>(); if (ocol != null) Destroy(ocol);
            orbGo.name = "ArcaneCore";
            orbGo.transform.SetParent(transform, false);
            orbGo.transform.localPosition = new Vector3(0, 1.8f, 0);
            // The core quad is 3 wide and 4 tall, centred 1.8 up.
            orbGo.transform.localScale = new Vector3(3.0f, 4.0f, 1);
            var orbR = orbGo.GetComponent<MeshRenderer>();
            orbR.sharedMaterial = OwnedParticleMaterial(VfxFactory.SoftCircle, "Vfx_WaypointCore", waypointColor * 0.9f);
            orbR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            orbGo.AddComponent<Billboard>();

            // 4. Drifting Arcane Particle Sparks
            var psGo = new GameObject("WaypointSparks");
            psGo.transform.SetParent(transform, false);
            psGo.transform.localPosition = Vector3.up * 0.25f;
            sparks = psGo.AddComponent<ParticleSystem>();
            var main = sparks.main;
            main.loop = true;
            main.startLifetime = 2.0f;
            main.startSpeed = 1.3f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            main.startColor = new ParticleSystem.MinMaxGradient(waypointColor, Color.white);
            main.maxParticles = 85;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = sparks.emission;
            emission.rateOverTime = 35;
            var shape = sparks.shape;
            // A circle of radius 2.4 with thickness 0.25 spawns only in the outer quarter of the
            // radius, between 1.8 and 2.4 from the centre.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 2.4f;
            shape.radiusThickness = 0.25f;
            var vel = sparks.velocityOverLifetime;
            vel.enabled = true;
            // Sparks rise at 1.2 to 2.5 per second while orbiting the vertical axis.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(1.2f, 2.5f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = 1.8f;
            var col = sparks.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in to 0.95 by a quarter of each particle's life and back to 0 at the
            // end, while colour goes from white through the waypoint colour to violet.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(waypointColor, 0.5f), new GradientColorKey(new Color(0.7f, 0.4f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.25f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = grad;
            var psr = psGo.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = OwnedParticleMaterial(VfxFactory.SoftCircle, "Vfx_WaypointParticles", Color.white);
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            // At 35 per second over a 2-second life, about 70 sparks are alive, under the cap of
            // 85.
            sparks.Play();

            // 5. Hub Glow Light
            var lightGo = new GameObject("WaypointLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = Vector3.up * 1.8f;
            glowLight = lightGo.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = waypointColor;
            glowLight.intensity = 3.8f;
            glowLight.range = 10f;
            glowLight.shadows = LightShadows.None;
            // The light is registered after its settings are made.
            TorchLightManager.Register(glowLight);

            // An existing SphereCollider is reused rather than duplicated, then resized to
            // interactRadius as a trigger.
            var col3d = gameObject.GetComponent<SphereCollider>();
            if (col3d == null) col3d = gameObject.AddComponent<SphereCollider>();
            col3d.radius = interactRadius;
            col3d.isTrigger = true;
        }

        /// <summary>
        /// Builds a double pyramid 1.8 tall and 0.9 wide. Each of the 8 triangles has its own three
        /// vertices, so RecalculateNormals gives every face a flat, faceted shade instead of
        /// smoothing across shared corners.
        /// </summary>
        private static Mesh CreateFacetedDiamondMesh()
        {
            var mesh = new Mesh { name = "FacetedDiamondMesh" };
            Vector3 top = new Vector3(0, 0.9f, 0);
            Vector3 bottom = new Vector3(0, -0.9f, 0);
            Vector3 f = new Vector3(0, 0, 0.45f);
            Vector3 r = new Vector3(0.45f, 0, 0);
            Vector3 k = new Vector3(0, 0, -0.45f);
            Vector3 l = new Vector3(-0.45f, 0, 0);

            var verts = new Vector3[]
            {
                top, f, r,
                top, r, k,
                top, k, l,
                top, l, f,
                bottom, r, f,
                bottom, k, r,
                bottom, l, k,
                bottom, f, l
            };
            // No vertices are shared, so the index list is just 0 to 23 in order.
            var tris = new int[24];
            for (int i = 0; i < 24; i++) tris[i] = i;
            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Auto spawns a waypoint hub circle in Town Square if one is not placed.</summary>
        public static void EnsureVillageWaypoint()
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // As with the fountain, only the scene named Demo gets a waypoint.
            if (sceneName != "Demo" && sceneName != "Demo") return;

            if (All.Count > 0) return;
            var existing = UnityEngine.Object.FindFirstObjectByType<TownWaypoint>();
            if (existing != null) return;

            // The new hub is placed at the origin; OnEnable registers it and Start builds its
            // visuals.
            var go = new GameObject("TownWaypoint_Hub");
            go.transform.position = new Vector3(0, 0, 0);
            go.AddComponent<TownWaypoint>();
        }
    }
}
