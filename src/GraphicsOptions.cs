/*
 * Maps a stored quality level (0 Low, 1 Medium, 2 High) and a 30/60 frame-rate choice onto the
 * render pipeline asset, the main camera, the sun, the active terrain and scattered scenery. Both
 * choices live in PlayerPrefs, and their setters write the value and then reapply it at once.
 * Apply reads the level once and derives every setting from the per-level tables below; mobile
 * builds get smaller shadow maps and fewer lights at High. It only affects the camera, terrain and
 * scenery that exist when it runs.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MMO
{
    public static class GraphicsOptions
    {
        /// <summary>
        /// The stored value is clamped to 0..2 on both read and write, so a bad pref falls back to
        /// the nearest level and never indexes past Names.
        /// </summary>
        const string LevelKey = "quality"; // 0 low / 1 medium / 2 high
        const string FpsKey = "fps60";

        /// <summary>
        /// The terrain whose authored detail distance and density are cached below; when Apply
        /// meets a different terrain, the cache is refilled from that terrain.
        /// </summary>
        static UnityEngine.Terrain detailTerrain;
        static float bakedDetailDistance = 32f;
        static float bakedDetailDensity = 1f;

        public static readonly string[] Names = { "Düşük", "Orta", "Yüksek" };
        public static int Level { get { return Mathf.Clamp(PlayerPrefs.GetInt(LevelKey, DefaultLevel), 0, 2); } set { PlayerPrefs.SetInt(LevelKey, Mathf.Clamp(value, 0, 2)); Apply(); } }
        /// <summary>
        /// Desktop defaults to 60 FPS and mobile to 30 until the player toggles it; the setter
        /// reapplies only the frame rate, not the whole preset.
        /// </summary>
        public static bool Fps60 { get { return PlayerPrefs.GetInt(FpsKey, Application.isMobilePlatform ? 0 : 1) == 1; } set { PlayerPrefs.SetInt(FpsKey, value ? 1 : 0); ApplyFrameRate(); } }

        public static string CurrentName { get { return Names[Level]; } }
        public static string FpsName { get { return Fps60 ? "60 FPS" : "30 FPS"; } }

        /// <summary>
        /// Wraps High back to Low: (2 + 1) % 3 = 0; assigning Level runs the full Apply.
        /// </summary>
        public static void CycleQuality() { Level = (Level + 1) % Names.Length; }
        public static void ToggleFps() { Fps60 = !Fps60; }

        /// <summary>First run: mobile builds default by device RAM (low-end = Low, mid = Medium, strong = High ✨),
        /// editor/desktop defaults High (they're meant to look good).</summary>
        static int DefaultLevel
        {
            get
            {
                // Only used while no quality pref is stored. A device reporting 0 RAM skips the
                // Low test and fails the High test, so it lands on Medium. For example, 6000 MB
                // gives Medium, and 8000 MB with 3000 MB of graphics memory gives High.
                if (!Application.isMobilePlatform) return 2;
                int systemMem = SystemInfo.systemMemorySize;
                int gfxMem = SystemInfo.graphicsMemorySize;
                if (systemMem > 0 && systemMem < 3500) return 0;                 // < 3.5GB RAM
                if (systemMem >= 7500 && gfxMem >= 2000) return 2;               // high-end phone
                return 1;
            }
        }

        static UniversalRenderPipelineAsset RuntimeAsset()
        {
            // Prefers the active quality level's pipeline asset and falls back to the project
            // default; if neither is a URP asset, Apply skips every pipeline setting.
            var asset = QualitySettings.renderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) asset = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            return asset;
        }

        public static void Apply()
        {
            int lvl = Level;
            bool mobile = Application.isMobilePlatform;

            var urp = RuntimeAsset();
            if (urp != null)
            {
                // Render scale is 1, 0.85 and 0.7 for High, Medium and Low; at Low the main shadow
                // map is 1024 on every platform.
                urp.renderScale = lvl == 2 ? 1f : lvl == 1 ? 0.85f : 0.7f;
                urp.shadowDistance = ShadowDistanceFor(lvl, mobile);
                // one cascade = clean character shadows up close (2 cascades caused visible seams)
                urp.shadowCascadeCount = (lvl == 2 && !mobile) ? 2 : 1;
                // The split is only written when two cascades are in use.
                if (urp.shadowCascadeCount == 2) urp.cascade2Split = 0.4f;
                urp.mainLightShadowmapResolution = lvl == 2 ? (mobile ? 2048 : 4096) : lvl == 1 ? (mobile ? 1024 : 2048) : 1024;
                // One sample means no MSAA at any level; High gets FXAA on the camera instead.
                urp.msaaSampleCount = 1;
                urp.supportsHDR = lvl > 0;
                urp.maxAdditionalLightsCount = lvl == 2 ? (mobile ? 4 : 8) : lvl == 1 ? 3 : 2;
            }

            ApplyFrameRate();
            // crisper / sharper (mipmap level 0 = full res)
            QualitySettings.globalTextureMipmapLimit = lvl == 0 ? 1 : 0;

            // Set on every Apply regardless of level.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            var sun = RenderSettings.sun;
            // Only changes the shadow type of a sun that already casts shadows; a sun with shadows
            // off stays off.
            if (sun != null && sun.shadows != LightShadows.None)
                sun.shadows = lvl == 2 ? LightShadows.Soft : LightShadows.Hard;

            TorchLightManager.MaxLights = lvl == 2 ? (mobile ? 4 : 6) : lvl == 1 ? 3 : 2;

            IsoCamera.GameplayFarClip = FarClipFor(lvl);
            var cam = Camera.main;
            if (cam != null)
            {
                var ucd = cam.GetUniversalAdditionalCameraData();
                ucd.renderPostProcessing = lvl > 0;
                ucd.renderShadows = true;
                ucd.antialiasing = lvl == 2 ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
                // A camera with IsoCamera is left to IsoCamera.GameplayFarClip, which is set
                // above; any other main camera has its far clip written directly.
                if (cam.GetComponent<IsoCamera>() == null)
                    cam.farClipPlane = FarClipFor(lvl);
                cam.layerCullDistances = CullDistancesFor(lvl);
            }

            var terrain = UnityEngine.Terrain.activeTerrain;
            if (terrain != null)
            {
                terrain.heightmapPixelError = lvl == 2 ? 5f : lvl == 1 ? 6f : 8f;   // lower = more triangles near
                ApplyTerrainDetails(terrain, lvl);
            }

            ApplyDecorationDensity(lvl);
        }

        /// <summary>Multiplier on the baked terrain detail density for each quality level.</summary>
        public static float DetailDensityFor(int lvl) { return lvl == 2 ? 1f : lvl == 1 ? 0.6f : 0.3f; }

        static void ApplyTerrainDetails(UnityEngine.Terrain terrain, int lvl)
        {
            // Caching the authored values once per terrain makes repeated Apply calls scale from
            // the originals instead of compounding. An authored density of 0.8 gives 0.48 at
            // Medium, and switching to High restores 0.8.
            if (terrain != detailTerrain)
            {
                detailTerrain = terrain;
                bakedDetailDistance = terrain.detailObjectDistance;
                bakedDetailDensity = terrain.detailObjectDensity;
            }
            terrain.detailObjectDensity = Mathf.Clamp01(bakedDetailDensity * DetailDensityFor(lvl));
            // Low also cuts detail drawing to 85% of the authored distance; Clamp01 above keeps
            // density within 0..1.
            terrain.detailObjectDistance = bakedDetailDistance * (lvl == 0 ? 0.85f : 1f);
        }

        public static float ShadowDistanceFor(int lvl, bool mobile) { return lvl == 2 ? (mobile ? 32f : 40f) : lvl == 1 ? 28f : 22f; }
        public static float FarClipFor(int lvl) { return lvl == 2 ? 65f : lvl == 1 ? 58f : 50f; }

        /// <summary>Hard per-layer draw cutoffs (cheap, deterministic — no shader cost, camera-local).</summary>
        public static float[] CullDistancesFor(int lvl)
        {
            // One entry per layer; entries left at 0 make Unity use the camera's far clip for that
            // layer. A missing Detail or DetailProp layer gives -1 and is skipped.
            var d = new float[32];
            int det = LayerMask.NameToLayer("Detail"), prop = LayerMask.NameToLayer("DetailProp");
            if (det >= 0) d[det] = lvl == 2 ? 36f : lvl == 1 ? 32f : 28f;
            if (prop >= 0) d[prop] = lvl == 2 ? 48f : lvl == 1 ? 42f : 36f;
            return d;
        }

        static void ApplyFrameRate()
        {
            if (Application.isMobilePlatform)
            {
                // Mobile turns vSync off so targetFrameRate takes effect; desktop leaves
                // vSyncCount as configured.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = Fps60 ? 60 : 30;
            }
            else
                Application.targetFrameRate = Fps60 ? 60 : 30;
        }

        /// <summary>Low/Medium halve or thin baked blades (alternating stays spread across the field, no visible bare patches). High shows the full set.</summary>
        static readonly string[] Decoration = {
            "Grass_", "Clover_", "Flower_", "Fern_", "Plant_", "Bush_", "Mushroom_", "RockPath_", "Pebble_", "Petal_",
            // dungeon floor scatter
            "SM_Gen_Env_Grass", "SM_Gen_Env_Flowers", "SM_Gen_Env_Fern", "SM_Gen_Env_Shrub", "SM_Gen_Env_Mushroom",
            "SM_Gen_Env_Rock_Pebbles", "SM_Gen_Env_Twig", "SM_Gen_Env_Leaves", "SM_Gen_Env_Bush_0",
            "SM_Gen_Env_Bush_Part", "SM_Gen_Env_Root", "SM_Gen_Env_Lilypads",
            "SM_Env_Grass", "SM_Env_Flowers", "SM_Env_Roots", "SM_Env_Mushroom_Small", "SM_Env_Rock_Pebble",
            "SM_Env_Rubble_Pebbles", "SM_Env_Brick_Rubble"
        };
        static void ApplyDecorationDensity(int lvl)
        {
            // GameObject.Find only returns active objects, so without an active Environment root
            // no scenery is touched.
            var env = GameObject.Find("Environment");
            if (env == null) return;
            // The counter runs across all holders, so the thinning pattern continues from one
            // holder into the next.
            int i = 0;
            var holders = new System.Collections.Generic.List<Transform>();
            foreach (var name in new[] { "Nature", "Village", "DesertProps", "WinterProps", "VolcanoProps", "CaveProps", "MarshProps" })
            {
                var t = env.transform.Find(name);
                if (t != null) holders.Add(t);
            }
            foreach (var holder in holders)
                foreach (Transform child in holder)
                {
                    bool isDecoration = false;
                    string cname = child.name;
                    // Ordinal prefix match against Decoration; children that match no prefix are
                    // never toggled.
                    for (int k = 0; k < Decoration.Length; k++) if (cname.StartsWith(Decoration[k], System.StringComparison.Ordinal)) { isDecoration = true; break; }
                    if (!isDecoration) continue;
                    i++;
                    // Low hides odd counts (1, 3, 5...), Medium hides counts where i % 4 == 1 (1,
                    // 5, 9...), and High shows all. Iterating a Transform includes inactive
                    // children, so raising the level reactivates children hidden earlier.
                    bool show = lvl == 2 ? true : (lvl == 1 ? (i % 4 != 1) : (i % 2 != 1));
                    if (child.gameObject.activeSelf != show) child.gameObject.SetActive(show);
                }
        }
    }
}
