/*
 * Runs one looping weather emitter at a time and rebuilds it whenever a scene loads, choosing a
 * preset by the active scene's name and using pollen as the fallback. Each preset gets its object
 * from CreateBase, which attaches a FollowTransform to the player, or to this object if no player
 * exists yet. The preset then sets the main, emission, shape and optional velocity, colour and
 * noise modules, and starts playback. Particles simulate in world space, so the emitter box
 * travels with its anchor while particles already emitted stay where they are. The previous
 * emitter is destroyed before each rebuild.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO
{
    /// <summary>Continuous ambient particles per zone (snow, embers, pollen), anchored on the player.</summary>
    public class ZoneAtmosphere : MonoBehaviour
    {
        public static ZoneAtmosphere Instance { get; private set; }

        void Awake()
        {
            // A duplicate destroys its own GameObject and returns before subscribing, so only the
            // surviving instance handles sceneLoaded.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // Paired with the unsubscription in OnDestroy, so a destroyed instance is not called
            // on later loads.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void Start()
        {
            // Builds for the scene this instance starts in; later loads go through OnSceneLoaded.
            BuildAtmosphereForCurrentScene();
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            BuildAtmosphereForCurrentScene();
        }

        ParticleSystem weatherPs;

        public void BuildAtmosphereForCurrentScene()
        {
            // Destroying the old GameObject also removes its FollowTransform, so no stale emitter
            // keeps following the anchor.
            if (weatherPs != null) { Destroy(weatherPs.gameObject); weatherPs = null; }
            var pc = PlayerController.Instance;
            // Without a player, the emitter is anchored to this object and stays there until the
            // next rebuild.
            Transform anchor = pc != null ? pc.transform : transform;
            string s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

            // Names are matched exactly, so any other scene name, including a misspelt or renamed
            // one, gets the pollen preset.
            switch (s)
            {
                case "FrostPlains":     weatherPs = CreateSnow(anchor); break;
                case "AshMountain":     weatherPs = CreateCinders(anchor); break;
                case "BlackMarsh":      weatherPs = CreateMarshSpores(anchor); break;
                case "DeadForest":      weatherPs = CreateSpectralWisps(anchor); break;
                case "RedValley":       weatherPs = CreateDesertDust(anchor); break;
                case "ShadowCave":      weatherPs = CreateCaveMotes(anchor); break;
                default:                weatherPs = CreateVillagePollen(anchor); break;
            }
        }

        ParticleSystem CreateBase(string name, Transform anchor, Material mat, Vector3 offset)
        {
            // Every preset gets 6 units added on x and z; the snow offset (0, 12, 0), for example,
            // becomes (6, 12, 6). The same summed value sets the start position and the follow
            // offset, so the two match.
            offset += new Vector3(6, 0, 6);
            GameObject go = new GameObject("Atmosphere_" + name);
            go.transform.position = anchor.position + offset;
            var follow = go.AddComponent<FollowTransform>();
            follow.target = anchor;
            follow.offset = offset;
            var ps = go.AddComponent<ParticleSystem>();
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is why
            // GetComponent finds one here.
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        /// <summary>Kar parçacıkları — Karlı Ovaları.</summary>
        ParticleSystem CreateSnow(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("Snow", anchor, mat, new Vector3(0, 12f, 0));
            // Module accessors such as main return handles into the live system, so setting their
            // properties takes effect without reassigning the module.
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.8f, 4.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
            main.startColor = new Color(0.92f, 0.96f, 1f, 0.85f);
            // With world simulation, flakes keep falling where they spawned while the emitter
            // moves with the anchor.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 70 per second with lives of 3.5 to 5.5 seconds, the average of 4.5 gives about
            // 315 alive, so this cap of 308 limits the steady-state count.
            main.maxParticles = 308;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(70f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The 46 by 46 spawn box sits 12 units up, so flakes appear over a wide square above
            // the anchor.
            shape.scale = new Vector3(46f, 1f, 46f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.x = new ParticleSystem.MinMaxCurve(-1.2f, -0.4f);
            // Velocity over lifetime adds a steady fall of 2.5 to 3.5 units per second on top of
            // start speed, plus a slight drift toward negative x.
            vel.y = new ParticleSystem.MinMaxCurve(-3.5f, -2.5f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.2f);
            ps.Play();
            return ps;
        }

        /// <summary>Yükselen küllü közler yanıp sönerek solarlar — Volkan Yamacı.</summary>
        ParticleSystem CreateCinders(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            // Embers spawn just above ground, with a low offset of 0.4 before the shared x and z
            // shift.
            var ps = CreateBase("Cinders", anchor, mat, new Vector3(0, 0.4f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 4.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new Color(1f, 0.55f, 0.15f, 0.95f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 53 per second with lives averaging 3.2 seconds, about 170 are alive, which stays
            // under this cap of 220.
            main.maxParticles = 220;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(53f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(43f, 0.5f, 43f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.x = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            // A positive y velocity of 1.2 to 2.8 makes embers rise; the x and z ranges are
            // symmetric, so there is no net sideways drift.
            vel.y = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha rises from 0 to full by 20% of lifetime and back to 0 at the end, while colour
            // shifts from orange to red. Embers therefore fade in and out instead of popping.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.7f, 0.2f), 0f), new GradientColorKey(new Color(0.9f, 0.2f, 0.1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = grad;
            var noiseMod = ps.noise;
            noiseMod.enabled = true;
            // Noise adds wandering on top of the velocity so paths flicker rather than rising
            // straight.
            noiseMod.strength = 0.45f;
            noiseMod.frequency = 0.5f;
            ps.Play();
            return ps;
        }

        /// <summary>Parlak yeşil sporlar sakince süzülür — Kara Bataklık.</summary>
        ParticleSystem CreateMarshSpores(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("MarshSpores", anchor, mat, new Vector3(0, 0.8f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.startColor = new Color(0.45f, 0.95f, 0.35f, 0.4f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 35 per second with lives averaging 4 seconds, about 140 are alive, under this cap
            // of 154.
            main.maxParticles = 154;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(35f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 1f, 40f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Only a gentle upward y velocity is set, so spores float up slowly without sideways
            // drift.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.2f, 0.7f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            ps.Play();
            return ps;
        }

        /// <summary>Mor hayalet ışıkları hareketli noise ile — Ölü Orman.</summary>
        ParticleSystem CreateSpectralWisps(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("Wisps", anchor, mat, new Vector3(0, 0.6f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startColor = new Color(0.5f, 0.4f, 0.95f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 31 per second with lives averaging 3.8 seconds, about 118 are alive, under this
            // cap of 132.
            main.maxParticles = 132;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(31f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 1f, 40f);
            // With no velocity module, noise supplies the drifting motion beyond start speed.
            var noiseMod = ps.noise;
            noiseMod.enabled = true;
            noiseMod.strength = 0.5f;
            noiseMod.frequency = 0.4f;
            ps.Play();
            return ps;
        }

        /// <summary>Altın rengi kum fırtınası parçacıkları — Kızıl Vadi.</summary>
        ParticleSystem CreateDesertDust(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("DesertDust", anchor, mat, new Vector3(0, 1.2f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
            main.startColor = new Color(0.95f, 0.8f, 0.55f, 0.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 40 per second with lives averaging 2.9 seconds, about 116 are alive, under this
            // cap of 143.
            main.maxParticles = 143;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(40f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 2f, 40f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // A steady positive x velocity of 2 to 3.8 blows the dust sideways across the anchor,
            // with only small vertical jitter.
            vel.x = new ParticleSystem.MinMaxCurve(2f, 3.8f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.3f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            ps.Play();
            return ps;
        }

        /// <summary>Altın sarısı bembeyaz çiçek tozları — Seranin Köyü.</summary>
        ParticleSystem CreateVillagePollen(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("Pollen", anchor, mat, new Vector3(0, 2f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.startColor = new Color(1f, 0.9f, 0.55f, 0.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 22 per second with lives averaging 4.75 seconds, about 104 would be alive, so
            // this cap of 88 limits the count.
            main.maxParticles = 88;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(22f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A taller 3-unit box spreads pollen vertically, since no velocity module moves it
            // after spawn.
            shape.scale = new Vector3(36f, 3f, 36f);
            ps.Play();
            return ps;
        }

        /// <summary>Mavi mağara aydinlari — Gölge Mağarası.</summary>
        ParticleSystem CreateCaveMotes(Transform anchor)
        {
            Material mat = VfxFactory.Textured(VfxFactory.Additive, VfxFactory.SoftCircle);
            var ps = CreateBase("CaveMotes", anchor, mat, new Vector3(0, 1.8f, 0));
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = new Color(0.8f, 0.85f, 0.9f, 0.28f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 18 per second with lives averaging 4.25 seconds, about 76 are alive, just under
            // this cap of 77.
            main.maxParticles = 77;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(18f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(33f, 3f, 33f);
            ps.Play();
            return ps;
        }
    }
}
