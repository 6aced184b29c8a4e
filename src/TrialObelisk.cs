/*
 * Runs a challenge altar. A player in range opens a dialog, picks one of three tiers and starts a
 * trial that spawns fixed enemy groups around the altar, one wave at a time, until every wave is
 * defeated. Interact and ShowTrialDialog lead to StartTrial, which sets the running flag, the
 * static ActiveTrial reference and the boundary markers, then launches RunTrialRoutine. That
 * coroutine calls SpawnWaveMonsters for each wave and polls RemainingEnemies until the wave is
 * empty. Update animates the visuals, tracks the interaction radius and, while a trial runs, warns
 * near the edge and calls CancelTrial on death or distance. Success grants a chest, gold and a
 * material, then requests a save.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MMO
{
    /// <summary>
    /// One instance per altar; all trial state lives on the instance, and only ActiveTrial and All
    /// are shared across altars.
    /// </summary>
    public class TrialObelisk : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of enabled altars: OnEnable adds and OnDisable removes, so a disabled altar
        /// never stays listed.
        /// </summary>
        public static readonly List<TrialObelisk> All = new List<TrialObelisk>();

        /// <summary>
        /// Set by StartTrial and cleared on success, cancel, disable or destroy, each time only if
        /// it still points at this altar; StartTrial checks only this instance's isRunning, so
        /// starting a trial here replaces whatever another altar had set.
        /// </summary>
        public static TrialObelisk ActiveTrial { get; private set; }

        /// <summary>
        /// Read once in BuildVisual for the trigger sphere's size, and read every frame in Update
        /// for the horizontal distance check that drives the HUD prompt.
        /// </summary>
        public float interactRadius = 4f;
        /// <summary>
        /// Drives three distances: boundary markers sit at this radius, edge warnings start beyond
        /// 0.82 times it, and the trial cancels beyond 1.25 times it; with 24 that is 19.68 and 30
        /// units.
        /// </summary>
        public float arenaRadius = 24f;
        /// <summary>
        /// Tints the runic ring (boosted by 2.2), the middle key of the ember gradient and the
        /// starting nova.
        /// </summary>
        public Color altarColor = new Color(1f, 0.25f, 0.35f);

        /// <summary>
        /// Mirrors the last value sent to HUD.SetInteractInRange, so the HUD is only called when
        /// the state flips.
        /// </summary>
        private bool inRange;
        private bool isRunning;
        private int currentWave;
        private int currentTier = 1;
        /// <summary>
        /// Tier shown in the dialog; it cycles 1, 2, 3, 1 and keeps its value between dialog
        /// openings.
        /// </summary>
        private int selectedTier = 1;
        /// <summary>
        /// Recomputed at the start of RunTrialRoutine; StatusText only reads it while a trial is
        /// running.
        /// </summary>
        private int totalWaves = 3;

        /// <summary>
        /// Enemies of the current wave only; cleared when each wave starts and on cancel, and
        /// entries may turn null once their objects are destroyed.
        /// </summary>
        private readonly List<EnemyController> waveEnemies = new List<EnemyController>();

        private Transform runicRing;
        private Transform topBeacon;
        private Light glowLight;
        private ParticleSystem embers;
        private GameObject arenaBoundaryGroup;
        /// <summary>
        /// Every material made through OwnedParticleMaterial, kept so OnDestroy can destroy them;
        /// runtime-created materials are not freed with the GameObject.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Time.time before which no new edge warning is shown, so warnings come at most once per
        /// 2.2 seconds.
        /// </summary>
        private float nextEdgeWarn;
        /// <summary>
        /// Handle to the running trial coroutine, kept so CancelTrial can stop it.
        /// </summary>
        private Coroutine trialRoutine;

        /// <summary>
        /// Interaction prompt; the text switches once a trial is running.
        /// </summary>
        public string Prompt
        {
            get
            {
                if (!isRunning) return "Kadim Meydan Okuma Sunağı";
                return "Meydan Okuma Devam Ediyor...";
            }
        }

        /// <summary>
        /// Empty while idle; otherwise shows current and total waves plus the live count from
        /// RemainingEnemies.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!isRunning) return "";
                return $"⚔️ KADİM SINAV: Dalga {currentWave}/{totalWaves} (Kalan {RemainingEnemies()})";
            }
        }

        private void OnEnable() { All.Add(this); }
        /// <summary>
        /// Withdraws the HUD prompt if it was shown, so a disabled altar does not leave a stale
        /// interaction target.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            if (ActiveTrial == this) ActiveTrial = null;
            if (inRange && HUD.Instance != null) HUD.Instance.SetInteractInRange(this, false);
            inRange = false;
        }

        private void Start()
        {
            // Visuals are built only in play mode; Start runs once, so they are never rebuilt.
            if (Application.isPlaying) BuildVisual();
        }

        /// <summary>
        /// Releases every material this altar created; null entries are skipped because they may
        /// already have been destroyed elsewhere.
        /// </summary>
        private void OnDestroy()
        {
            if (ActiveTrial == this) ActiveTrial = null;
            for (int i = 0; i < ownedMaterials.Count; i++)
            {
                if (ownedMaterials[i] != null) Destroy(ownedMaterials[i]);
            }
            ownedMaterials.Clear();
        }

        /// <summary>
        /// Sets the tint on both _BaseColor and _Color because the factory's shader may expose
        /// either one; a null result is returned unregistered.
        /// </summary>
        private Material OwnedParticleMaterial(bool additive, Texture2D tex, string matName, Color tint)
        {
            Material m = VfxFactory.MakeParticleMaterial(additive, tex, matName);
            if (m != null)
            {
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
                if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                ownedMaterials.Add(m);
            }
            return m;
        }

        /// <summary>
        /// Builds the ring, beacon, embers, light and trigger once per altar; every child is
        /// parented with worldPositionStays false, so the local values below are relative to the
        /// altar.
        /// </summary>
        private void BuildVisual()
        {
            // Runic Ring
            var ringObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var colRing = ringObj.GetComponent<Collider>();
            // The quad's default collider is removed so only the trigger sphere added at the end
            // acts on physics.
            if (colRing != null) Destroy(colRing);
            ringObj.name = "AltarRunicSeal";
            ringObj.transform.SetParent(transform, false);
            ringObj.transform.localPosition = new Vector3(0f, 0.14f, 0f);
            // The 90-degree X rotation lays the quad flat; Update spins it about its local Z,
            // which then turns it in the ground plane.
            ringObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.localScale = new Vector3(4.8f, 4.8f, 1f);
            MeshRenderer mr = ringObj.GetComponent<MeshRenderer>();
            // Tint components above 1 brighten the additive material beyond plain white.
            mr.sharedMaterial = OwnedParticleMaterial(true, VfxFactory.RingTex, "Vfx_TrialAltarRing", altarColor * 2.2f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            runicRing = ringObj.transform;

            // Top Floating Beacon
            var beaconObj = new GameObject("AltarTopBeacon");
            beaconObj.transform.SetParent(transform, false);
            // 4.2 is also the base height that Update bobs the beacon around, so the two values
            // must match.
            beaconObj.transform.localPosition = new Vector3(0f, 4.2f, 0f);
            beaconObj.transform.localScale = Vector3.one * 1.35f;
            var bMf = beaconObj.AddComponent<MeshFilter>();
            // A new mesh is generated for each altar.
            bMf.sharedMesh = CreateFacetedDiamondMesh();
            var bMr = beaconObj.AddComponent<MeshRenderer>();
            bMr.sharedMaterial = OwnedParticleMaterial(true, VfxFactory.SoftCircle, "Vfx_TrialBeaconMat", new Color(1.2f, 0.35f, 0.2f));
            bMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            topBeacon = beaconObj.transform;

            // Ember particles rising from the altar
            var embersObj = new GameObject("AltarEmbers");
            embersObj.transform.SetParent(transform, false);
            embersObj.transform.localPosition = Vector3.up * 0.4f;
            embers = embersObj.AddComponent<ParticleSystem>();
            var main = embers.main;
            main.loop = true;
            main.startLifetime = 2.4f;
            main.startSpeed = 1.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.25f, 0.2f), new Color(0.7f, 0.15f, 0.85f));
            main.maxParticles = 50;
            // World simulation keeps emitted embers where they were born if the altar moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = embers.emission;
            emission.rateOverTime = 22f;
            var shape = embers.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.6f;
            shape.radiusThickness = 0.3f;
            var vel = embers.velocityOverLifetime;
            vel.enabled = true;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(1f, 2.2f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = 1.2f;
            var col = embers.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in to 0.9 over the first 20 percent of life and back to 0 at the end;
            // color runs from orange through altarColor to purple.
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.4f, 0.2f), 0f), new GradientColorKey(altarColor, 0.5f), new GradientColorKey(new Color(0.5f, 0.1f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr2 = embersObj.GetComponent<ParticleSystemRenderer>();
            pr2.sharedMaterial = OwnedParticleMaterial(true, VfxFactory.SoftCircle, "Vfx_TrialEmbers", Color.white);
            pr2.renderMode = ParticleSystemRenderMode.Billboard;
            embers.Play();

            // Warm/Red dynamic light
            var lightObj = new GameObject("AltarLight");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = Vector3.up * 2.2f;
            glowLight = lightObj.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = new Color(1f, 0.3f, 0.25f);
            glowLight.intensity = 3.6f;
            glowLight.range = 11f;
            glowLight.shadows = LightShadows.None;
            TorchLightManager.Register(glowLight);

            // Setup trigger collider for interaction
            var sphere = gameObject.GetComponent<SphereCollider>();
            if (sphere == null) sphere = gameObject.AddComponent<SphereCollider>();
            sphere.radius = interactRadius;
            sphere.isTrigger = true;
        }

        /// <summary>
        /// Creates the markers only on the first trial and merely re-enables them afterwards, so
        /// their 12 materials are made once.
        /// </summary>
        private void BuildArenaBoundary()
        {
            if (arenaBoundaryGroup != null)
            {
                arenaBoundaryGroup.SetActive(true);
                return;
            }

            arenaBoundaryGroup = new GameObject("ArenaBoundaryVisuals");
            arenaBoundaryGroup.transform.SetParent(transform, false);
            arenaBoundaryGroup.transform.localPosition = Vector3.zero;

            int markerCount = 12;
            for (int i = 0; i < markerCount; i++)
            {
                // Evenly spaced angles: with 12 markers, i = 3 gives 90 degrees, and neighbors are
                // 30 degrees apart.
                float angle = (float)i / markerCount * 360f;
                // The offset is forward rotated by the angle and scaled by arenaRadius, so with 24
                // each marker sits 24 units out on the ground circle.
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * (Vector3.forward * arenaRadius);
                offset.y = 0.1f;

                var markerObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var col = markerObj.GetComponent<Collider>();
                if (col != null) Destroy(col);
                markerObj.name = $"Marker_{i}";
                markerObj.transform.SetParent(arenaBoundaryGroup.transform, false);
                markerObj.transform.localPosition = offset;
                // The X rotation lays the quad flat and the Y rotation turns it to face along its
                // own spoke.
                markerObj.transform.localRotation = Quaternion.Euler(90f, angle, 0f);
                markerObj.transform.localScale = new Vector3(3.2f, 3.2f, 1f);
                MeshRenderer mr = markerObj.GetComponent<MeshRenderer>();
                mr.sharedMaterial = OwnedParticleMaterial(true, VfxFactory.RingTex, "Vfx_ArenaBoundaryMarker", new Color(1f, 0.25f, 0.15f, 0.6f) * 1.8f);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Only deactivates the markers, keeping them for the next BuildArenaBoundary.
        /// </summary>
        private void HideArenaBoundary()
        {
            if (arenaBoundaryGroup != null)
            {
                arenaBoundaryGroup.SetActive(false);
            }
        }

        /// <summary>
        /// Eight triangles, each with its own three vertices (24 in all, none shared), so
        /// RecalculateNormals gives every face a flat normal and the faceted look.
        /// </summary>
        private static Mesh CreateFacetedDiamondMesh()
        {
            Mesh mesh = new Mesh { name = "TrialDiamondMesh" };
            Vector3 top = new Vector3(0f, 1f, 0f);
            Vector3 bottom = new Vector3(0f, -1f, 0f);
            Vector3 n1 = new Vector3(0f, 0f, 0.5f);
            Vector3 n2 = new Vector3(0.5f, 0f, 0f);
            Vector3 n3 = new Vector3(0f, 0f, -0.5f);
            Vector3 n4 = new Vector3(-0.5f, 0f, 0f);

            Vector3[] vertices = new Vector3[]
            {
                top, n1, n2, // Face 1
                top, n2, n3, // Face 2
                top, n3, n4, // Face 3
                top, n4, n1, // Face 4
                bottom, n2, n1, // Face 5
                bottom, n3, n2, // Face 6
                bottom, n4, n3, // Face 7
                bottom, n1, n4  // Face 8
            };
            int[] tris = new int[24];
            // Indices are the identity because every triangle already owns its vertices in order.
            for (int i = 0; i < 24; i++) tris[i] = i;

            mesh.vertices = vertices;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // The ring turns 20 degrees per second about its local Z.
            if (runicRing != null) runicRing.Rotate(0f, 0f, dt * -20f, Space.Self);
            if (topBeacon != null)
            {
                // The beacon bobs by up to 0.15 units while spinning 40 degrees per second about
                // world Y.
                float bob = Mathf.Sin(Time.time * 2.5f) * 0.15f;
                topBeacon.localPosition = new Vector3(0f, 4.2f + bob, 0f);
                topBeacon.Rotate(0f, dt * 40f, 0f, Space.World);
            }
            // Light intensity pulses between 2.6 and 4.2.
            if (glowLight != null) glowLight.intensity = 3.4f + Mathf.Sin(Time.time * 3.2f) * 0.8f;

            PlayerController pc = PlayerController.Instance;
            if (pc == null) return;

            // Height is dropped so that standing above or below the altar does not change the
            // distance.
            Vector3 flat = pc.transform.position - transform.position;
            flat.y = 0f;
            float sqr = flat.sqrMagnitude;
            bool ir = sqr <= interactRadius * interactRadius;

            if (ir != inRange)
            {
                inRange = ir;
                if (HUD.Instance != null) HUD.Instance.SetInteractInRange(this, inRange);
            }

            // While running, check arena constraints
            if (isRunning)
            {
                // Out of bounds check
                float dist = Mathf.Sqrt(sqr);
                if (dist > arenaRadius * 0.82f && Time.time >= nextEdgeWarn)
                {
                    nextEdgeWarn = Time.time + 2.2f;
                    // Distance remaining before the cancel threshold, at least 1; with radius 24
                    // and distance 22, 30 - 22 gives 8.
                    int toFly = Mathf.Max(1, Mathf.RoundToInt(arenaRadius * 1.25f - dist));
                    if (HUD.Instance != null) HUD.Instance.Notify($"⚠️ Arenadan çıkmak üzeresin! ({toFly}m kaldı)", new Color(1f, 0.35f, 0.3f));
                    SoundManager.Play("ui_error", 0.4f, 0.08f);
                }

                // Forfeit if player dies or leaves
                if (pc.IsDead || sqr > arenaRadius * arenaRadius * 1.56f)
                {
                    CancelTrial("Arenadan uzaklaştın veya yenildin! Meydan okuma başarısız oldu.");
                }
            }
        }

        /// <summary>
        /// Does nothing without a player or HUD; during a trial it shows a status dialog with only
        /// a return button instead of the tier picker.
        /// </summary>
        public void Interact()
        {
            PlayerController pc = PlayerController.Instance;
            if (pc == null || HUD.Instance == null) return;

            if (isRunning)
            {
                HUD.Instance.OpenDialogue(
                    "Kadim Sunak",
                    "Devam Eden Savaş",
                    $"Meydan okuma sürüyor!\n\n<b>Dalga:</b> {currentWave} / {totalWaves}\n<b>Kalan Düşman:</b> {RemainingEnemies()}\n\nHayatta kal ve tüm düşmanları alt et!",
                    null,
                    null,
                    "Savaşa Dön", () => { });
                return;
            }

            ShowTrialDialog(pc);
        }

        /// <summary>
        /// Every per-tier table treats values other than 1 and 2 as tier 3; the required levels are
        /// 1, 18 and 30 and the recommended levels are 10, 25 and 38.
        /// </summary>
        private void ShowTrialDialog(PlayerController pc)
        {
            if (pc == null || HUD.Instance == null) return;

            int playerLevel = pc.Stats != null ? pc.Stats.level : 1;
            string tierName = selectedTier == 1 ? "Acemi Sınavı" : (selectedTier == 2 ? "Mahzen Sınavı" : "Kadim Cehennem");
            int requiredLevel = selectedTier == 1 ? 1 : (selectedTier == 2 ? 18 : 30);
            int recommendedLevel = selectedTier == 1 ? 10 : (selectedTier == 2 ? 25 : 38);
            int waves = selectedTier == 1 ? 3 : (selectedTier == 2 ? 4 : 5);
            string enemiesDesc = selectedTier == 1 ? "İmp Sürüsü · Yaban Kurtları · Kemik Büyücüsü · Puglin Komutanı" :
                                 (selectedTier == 2 ? "Gölge Takipçileri · Buz Hortlakları · Cehennem Savaşçıları · Buz Golemi" :
                                  "Bataklık Yaratıkları · Magma Elementalleri · Lav Ejderhası · Kadim Gölge Azraili");
            string rewardDesc = selectedTier == 1 ? "Demir Zafer Sandığı" : (selectedTier == 2 ? "Gümüş Zafer Sandığı" : "Kraliyet Zafer Sandığı");
            string materialRewards = selectedTier == 1 ? "Gölge Ruh Parçası · Kadim Kemik · Bol Altın" :
                                     (selectedTier == 2 ? "Buzul Kristali · Örümcek İpeği · Nadir Ekipmanlar" :
                                      "Ejderha Pulu · Gölge Ruh Kristali · Efsanevi Ekipmanlar");

            // Example: a level 20 player viewing tier 3 (required 30) fails, so the dialog gets no
            // accept button and shows the shortfall line.
            bool levelOk = playerLevel >= requiredLevel;
            string statusLine = levelOk 
                ? $"<color=#60FF60>✓ Seviyen Uygun (Sv. {playerLevel} / Önerilen: Sv. {recommendedLevel})</color>" 
                : $"<color=#FF5040>✗ Yetersiz Seviye (Gereken: Sv. {requiredLevel}, Senin: Sv. {playerLevel})</color>";

            string info = "Kadim taşların üzerinde antik rünler parlıyor. Bu sunak, ölüler diyarının ordularını çağırarak gücünü sınar.\n\n" +
                          $"<b>Seçili Kademe:</b> <color=#FFE080>{tierName} (Kademe {selectedTier}/3)</color>\n" +
                          $"<b>Durum:</b> {statusLine}\n" +
                          $"<b>Dalga Sayısı:</b> {waves} Dalga\n" +
                          $"<b>Düşmanlar:</b> {enemiesDesc}\n" +
                          $"<b>Ödül:</b> {rewardDesc} + {materialRewards}\n\n" +
                          "Meydan okumayı başlatmaya hazır mısın?";

            // Only passed to the dialog when levelOk; the other label is built but dropped.
            string acceptLabel = levelOk ? "⚔️ Sınavı Başlat" : $"(Gereken Sv. {requiredLevel})";

            HUD.Instance.OpenDialogue(
                "Kadim Sunak",
                "Kadimlerin Sınavı",
                info,
                levelOk ? acceptLabel : null,
                levelOk ? new System.Action(() => StartTrial(pc, selectedTier)) : null,
                "Sonraki Kademe (Değiştir)",
                () =>
                {
                    // Cycles tiers: (1 % 3) + 1 is 2, (2 % 3) + 1 is 3 and (3 % 3) + 1 is 1; the
                    // dialog is rebuilt with the new values.
                    selectedTier = (selectedTier % 3) + 1;
                    ShowTrialDialog(pc);
                });
        }

        /// <summary>
        /// Counts tracked enemies that still exist, are not dead and are active; entries are never
        /// removed here, and destroyed ones fail the null check.
        /// </summary>
        public int RemainingEnemies()
        {
            int active = 0;
            for (int i = waveEnemies.Count - 1; i >= 0; i--)
            {
                EnemyController e = waveEnemies[i];
                if (e != null && !e.IsDead && e.gameObject.activeInHierarchy) active++;
            }
            return active;
        }

        /// <summary>
        /// Ignored while already running; the level requirement is enforced only by the dialog, not
        /// here.
        /// </summary>
        public void StartTrial(PlayerController pc, int tier)
        {
            if (isRunning) return;
            currentTier = tier;
            isRunning = true;
            ActiveTrial = this;
            // Markers appear before the coroutine starts, which runs its first step during this
            // call.
            BuildArenaBoundary();
            trialRoutine = StartCoroutine(RunTrialRoutine(pc, tier));
        }

        /// <summary>
        /// The wave count is 3, 4 or 5 by tier; trialLevel (10, 25 or 38) sets monster level, chest
        /// level, gold and material level.
        /// </summary>
        private System.Collections.IEnumerator RunTrialRoutine(PlayerController pc, int tier)
        {
            totalWaves = tier == 1 ? 3 : (tier == 2 ? 4 : 5);
            int trialLevel = tier == 1 ? 10 : (tier == 2 ? 25 : 38);
            string tierName = tier == 1 ? "Acemi Sınavı" : (tier == 2 ? "Mahzen Sınavı" : "Kadim Cehennem");

            // Start signal fanfare
            SoundManager.Play("boss_roar", 0.95f, 0.08f);
            VfxFactory.Nova(transform.position + Vector3.up * 0.5f, altarColor, 10f, "nova");
            if (HUD.Instance != null) HUD.Instance.ShowBanner("MEYDAN OKUMA BAŞLADI", $"{tierName} (Toplam {totalWaves} Dalga)", UITheme.GoldBright);
            // A 2.5 second pause after the start banner before the first wave spawns.
            yield return new WaitForSeconds(2.5f);

            for (int w = 1; w <= totalWaves; w++)
            {
                currentWave = w;
                waveEnemies.Clear();

                // The last wave only changes the banner and sound; the spawn table decides who
                // appears.
                bool isElitePhase = (w == totalWaves);
                string phaseText = isElitePhase ? "BÖLGE KOMUTANI VE ELİTLER HÜCUM EDİYOR!" : "Düşmanlar arenaya akın ediyor!";
                Color alertCol = isElitePhase ? new Color(1f, 0.25f, 0.25f) : new Color(1f, 0.65f, 0.25f);
                if (HUD.Instance != null) HUD.Instance.ShowBanner(isElitePhase ? $"SON DALGA {w} / {totalWaves}" : $"DALGA {w} / {totalWaves}", phaseText, alertCol);
                SoundManager.Play(isElitePhase ? "boss_roar" : "telegraph", 0.85f, 0.08f);

                // If the database is missing or no spawn resolves, nothing is tracked,
                // RemainingEnemies returns 0 and the wave counts as cleared at once.
                SpawnWaveMonsters(tier, w, trialLevel);

                // Wait until all wave monsters are dead
                while (RemainingEnemies() > 0)
                {
                    // Polls every 0.35 seconds and exits without rewards when cancelled or when
                    // the player is gone or dead; Update's own check performs the cancel on death.
                    if (!isRunning || pc == null || pc.IsDead) yield break;
                    yield return new WaitForSeconds(0.35f);
                }

                // Wave cleared!
                SoundManager.Play("upgrade", 0.8f, 0.08f);
                // Waves after the first start 3.5 seconds after the previous clear; the final wave
                // goes straight to rewards.
                if (w < totalWaves)
                {
                    if (HUD.Instance != null) HUD.Instance.Notify($"Dalga {w} temizlendi! Sonraki dalgaya hazırlan...", new Color(0.5f, 1f, 0.5f));
                    yield return new WaitForSeconds(3.5f);
                }
            }

            // Trial Completed Successfully!
            isRunning = false;
            ActiveTrial = null;
            HideArenaBoundary();
            VfxFactory.Nova(transform.position + Vector3.up * 0.5f, UITheme.GoldBright, 12f, "nova");
            SoundManager.Play("quest", 1.0f, 0.08f);
            if (HUD.Instance != null) HUD.Instance.ShowBanner("KADİM ZAFER!", $"{tierName} başarıyla tamamlandı!", UITheme.GoldBright);

            // Kill quest notification
            QuestManager qm = QuestManager.Instance;
            // Reported as a kill under the id "trial_obelisk".
            if (qm != null) qm.ReportKill("trial_obelisk");

            // The chest goes 3.5 units in front of the altar, snapped to the navmesh within 4
            // units, or left at the raw point if sampling fails.
            Vector3 chestPos = transform.position + transform.forward * 3.5f;
            if (NavMesh.SamplePosition(chestPos, out NavMeshHit hit, 4f, NavMesh.AllAreas))
            {
                chestPos = hit.position;
            }

            // Tier 1 gives Iron and tiers 2 and 3 give Silver; tier 3 is marked royal right after
            // spawning.
            ChestTier ct = tier == 1 ? ChestTier.Iron : ChestTier.Silver;
            WorldChest chest = WorldChest.SpawnRuntimeChest(chestPos, ct, trialLevel, "Kadim Zafer Sandığı");
            if (chest != null)
            {
                chest.royal = (tier == 3);
            }

            // Material rewards added directly to player inventory
            if (pc != null && pc.Inventory != null)
            {
                // Gold is trialLevel × 50 + 150: 650, 1400 and 2050 for tiers 1 to 3.
                int goldReward = trialLevel * 50 + 150;
                pc.Inventory.AddGold(goldReward);
                HUD.Instance.NotifyGold(goldReward);

                // The material id is chosen by tier and created at Epic rarity at trialLevel.
                string matId = tier == 1 ? "mat_reaper_shard" : (tier == 2 ? "mat_frost_crystal" : "mat_dragon_scale");
                GameDatabase db = GameDatabase.Instance;
                if (db != null)
                {
                    ItemDefinition matDef = db.GetItem(matId);
                    if (matDef != null)
                    {
                        ItemInstance mat = ItemGenerator.Create(matDef, trialLevel, Rarity.Epic);
                        if (mat != null)
                        {
                            // Fallback chain: inventory first, then the stash, then a ground drop
                            // at the player; the loot notice is shown whichever path took the
                            // item.
                            if (!pc.Inventory.TryAdd(mat))
                            {
                                if (StashSystem.Store(mat))
                                    HUD.Instance.Notify("Çantan dolu: sınav ödülü sandığa kondu.", UITheme.GoldBright);
                                else 
                                    LootManager.SpawnPlayerDrop(mat, pc.transform.position);
                            }
                            HUD.Instance.NotifyLoot(mat);
                        }
                    }
                }
            }

            // The save is requested after all rewards are granted, so they are included in it.
            if (GameManager.Instance != null) GameManager.Instance.RequestSaveNow();
        }

        /// <summary>
        /// Hard-coded table of (enemy id, count, elite kind) per tier and wave; any tier not 1 or 2
        /// uses the tier 3 table, and waves past the listed ones use each tier's last branch.
        /// </summary>
        private void SpawnWaveMonsters(int tier, int wave, int level)
        {
            GameDatabase db = GameDatabase.Instance;
            if (db == null) return;

            List<(string enemyId, int count, EnemyController.EliteKind kind)> spawns = new List<(string, int, EnemyController.EliteKind)>();

            if (tier == 1)
            {
                if (wave == 1)
                {
                    spawns.Add(("imp", 3, EnemyController.EliteKind.None));
                    spawns.Add(("wolf_wild", 2, EnemyController.EliteKind.None));
                }
                else if (wave == 2)
                {
                    spawns.Add(("puglin_charger", 2, EnemyController.EliteKind.None));
                    spawns.Add(("imp_fire", 1, EnemyController.EliteKind.Champion));
                }
                else
                {
                    spawns.Add(("puglin_brute", 1, EnemyController.EliteKind.Commander));
                    spawns.Add(("bone_mage", 2, EnemyController.EliteKind.None));
                }
            }
            else if (tier == 2)
            {
                if (wave == 1)
                {
                    spawns.Add(("crypt_stalker", 3, EnemyController.EliteKind.None));
                    spawns.Add(("bat_vampire", 2, EnemyController.EliteKind.None));
                }
                else if (wave == 2)
                {
                    spawns.Add(("frost_revenant", 2, EnemyController.EliteKind.None));
                    spawns.Add(("spider_sand", 2, EnemyController.EliteKind.None));
                }
                else if (wave == 3)
                {
                    spawns.Add(("infernal_berserker", 2, EnemyController.EliteKind.Champion));
                    spawns.Add(("imp_frost_shaman", 1, EnemyController.EliteKind.None));
                }
                else
                {
                    spawns.Add(("frost_golem", 1, EnemyController.EliteKind.Commander));
                    spawns.Add(("spider_giant", 1, EnemyController.EliteKind.Champion));
                }
            }
            else // Tier 3: Infernal Hell
            {
                if (wave == 1)
                {
                    spawns.Add(("bog_lurker", 3, EnemyController.EliteKind.None));
                    spawns.Add(("slime_lava", 3, EnemyController.EliteKind.None));
                }
                else if (wave == 2)
                {
                    spawns.Add(("magma_elemental", 2, EnemyController.EliteKind.Champion));
                    spawns.Add(("frost_deathknight", 2, EnemyController.EliteKind.None));
                }
                else if (wave == 3)
                {
                    spawns.Add(("infernal_berserker", 3, EnemyController.EliteKind.Champion));
                    spawns.Add(("bog_witch_acolyte", 2, EnemyController.EliteKind.None));
                }
                else if (wave == 4)
                {
                    spawns.Add(("magma_drake", 1, EnemyController.EliteKind.Commander));
                    spawns.Add(("frog_giant_toad", 2, EnemyController.EliteKind.None));
                }
                else
                {
                    spawns.Add(("ancient_shadow_reaper", 1, EnemyController.EliteKind.Commander));
                    spawns.Add(("magma_drake", 1, EnemyController.EliteKind.Champion));
                }
            }

            // The total number of spawns sets the angular spacing around the altar.
            int totalSpawns = 0;
            foreach (var sp in spawns) totalSpawns += sp.count;

            int count = 0;
            foreach (var sp in spawns)
            {
                EnemyDefinition def = db.GetEnemy(sp.enemyId);
                // Unknown ids are skipped without advancing count, so the spawns that remain take
                // the earlier angle slots.
                if (def == null) continue;

                for (int i = 0; i < sp.count; i++)
                {
                    // Example: with 5 spawns, the third (count 2) aims at 144 degrees, jittered by
                    // ±15, at a radius of 7 to 13 units.
                    float angle = ((float)count / Mathf.Max(1, totalSpawns) * 360f) + Random.Range(-15f, 15f);
                    float r = Random.Range(7f, 13f);
                    Vector3 o = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r;
                    Vector3 p = transform.position + o;
                    // Snaps to the navmesh within 4 units; if none is found, the unsnapped point
                    // is used.
                    if (NavMesh.SamplePosition(p, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                    {
                        p = hit.position;
                    }

                    VfxFactory.Nova(p + Vector3.up * 0.4f, new Color(0.9f, 0.3f, 0.2f), 2f, "nova");
                    EnemyController spawned = WorldEventManager.SpawnLeveled(def, p, sp.kind, level);
                    // A failed spawn is not tracked, but count still advances, so its angle slot
                    // stays empty.
                    if (spawned != null)
                    {
                        waveEnemies.Add(spawned);
                        spawned.Aggro(false);
                    }
                    count++;
                }
            }
        }

        /// <summary>
        /// Does nothing when idle, so repeated calls are harmless; the coroutine is stopped before
        /// the enemies are destroyed, no chest or rewards are given, and markers are hidden.
        /// </summary>
        public void CancelTrial(string reason)
        {
            if (!isRunning) return;
            isRunning = false;
            ActiveTrial = null;
            HideArenaBoundary();
            if (trialRoutine != null) { StopCoroutine(trialRoutine); trialRoutine = null; }

            // Cleanup spawned wave monsters
            for (int i = 0; i < waveEnemies.Count; i++)
            {
                EnemyController e = waveEnemies[i];
                if (e != null)
                {
                    // Each enemy is passed to WorldEventManager.ForgetEventSpawn before its object
                    // is destroyed; null entries, already destroyed, are skipped.
                    WorldEventManager.ForgetEventSpawn(e);
                    Destroy(e.gameObject);
                }
            }
            waveEnemies.Clear();

            SoundManager.Play("ui_error", 0.7f, 0.08f);
            if (HUD.Instance != null) HUD.Instance.ShowBanner("MEYDAN OKUMA İPTAL", reason, new Color(1f, 0.4f, 0.3f));
        }
    }
}
