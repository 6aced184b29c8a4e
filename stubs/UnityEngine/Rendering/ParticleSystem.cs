// Stand-in for Unity: particle systems and their renderer. Written from the game's calls and Unity's documented behaviour.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Callback = 3 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemSortMode { None }
    public enum ParticleSystemCollisionType { Planes }

    /// <summary>
    /// Draws and simulates no particles. Keeps its module settings and its play state: a played
    /// system that does not loop stops once its duration and its particles' lifetime have passed,
    /// then, with the Callback stop action, sends OnParticleSystemStopped to the object's scripts.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        MainModule mainM = new();
        EmissionModule emissionM = new();
        ShapeModule shapeM = new();
        ColorOverLifetimeModule colorM = new();
        SizeOverLifetimeModule sizeM = new();
        RotationOverLifetimeModule rotationM = new();
        VelocityOverLifetimeModule velocityM = new();
        NoiseModule noiseM = new();
        CollisionModule collisionM = new();
        /// <summary>
        /// A new system counts as playing whatever main.playOnAwake holds, so setting playOnAwake
        /// to false changes nothing here; in Unity a system with playOnAwake off stays stopped
        /// until Play is called.
        /// </summary>
        bool playing = true;    // playOnAwake is on for a new system
        float elapsed, stopAt = float.PositiveInfinity;

        public MainModule main => mainM;
        public EmissionModule emission => emissionM;
        public ShapeModule shape => shapeM;
        public ColorOverLifetimeModule colorOverLifetime => colorM;
        public SizeOverLifetimeModule sizeOverLifetime => sizeM;
        public RotationOverLifetimeModule rotationOverLifetime => rotationM;
        public VelocityOverLifetimeModule velocityOverLifetime => velocityM;
        public NoiseModule noise => noiseM;
        public CollisionModule collision => collisionM;

        public void Play(bool withChildren = true)
        {
            if (withChildren) { foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false); }
            if (playing && float.IsPositiveInfinity(stopAt)) return;
            playing = true; elapsed = 0f; stopAt = float.PositiveInfinity;
        }

        /// <summary>StopEmitting lets the live particles finish their lifetime; StopEmittingAndClear stops at once.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (withChildren) { foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Stop(false, stopBehavior); }
            if (!playing) return;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Finish();
            else stopAt = Math.Min(stopAt, elapsed + mainM.startLifetime.max);
        }

        /// <summary>
        /// Empty body: nothing is removed and the play state is left as it is, whereas Unity's
        /// Clear removes every live particle from the system (and from its children when
        /// withChildren is true).
        /// </summary>
        public void Clear(bool withChildren = true) { }
        /// <summary>
        /// Empty body: no particle is made and count is ignored, whereas Unity's Emit spawns count
        /// particles, overriding their start values with those set in emitParams.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        internal override void EngineUpdate()
        {
            if (!playing) return;
            elapsed += Time.deltaTime;
            if (elapsed >= stopAt || (!mainM.loop && elapsed >= mainM.duration + mainM.startLifetime.max)) Finish();
        }

        void Finish()
        {
            playing = false;
            if (mainM.stopAction == ParticleSystemStopAction.Callback)
                foreach (var mb in GetComponents<MonoBehaviour>()) Messages.Call(mb, "OnParticleSystemStopped");
        }

        [Serializable]
        public struct MinMaxCurve
        {
            internal float min, max, multiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { min = max = multiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = 0f; max = this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            internal Color a, b;
            internal Gradient gradient;
            public MinMaxGradient(Color color) { a = b = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { a = min; b = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { a = b = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            internal float time; internal short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        [Serializable]
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxCurve startRotationX { get; set; }
            public MinMaxCurve startRotationY { get; set; }
            public MinMaxCurve startRotationZ { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemStopAction stopAction { get; set; }
        }

        [Serializable]
        public class EmissionModule
        {
            Burst[] bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public void SetBursts(Burst[] value) => bursts = (Burst[])value.Clone();
            public void SetBurst(int index, Burst burst)
            {
                if (index >= bursts.Length) Array.Resize(ref bursts, index + 1);
                bursts[index] = burst;
            }
        }

        [Serializable]
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        [Serializable]
        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalY { get; set; }
        }

        [Serializable]
        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
        }

        [Serializable]
        public class CollisionModule
        {
            Transform[] planes = new Transform[0];
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public float radiusScale { get; set; } = 1f;
            public bool enableDynamicColliders { get; set; } = true;
            public void SetPlane(int index, Transform plane)
            {
                if (index >= planes.Length) Array.Resize(ref planes, index + 1);
                planes[index] = plane;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }
}
