// Stand-in for Unity: render, quality and graphics settings, system info and the URP asset. Written from the game's calls and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
        /// <summary>No pipeline asset is assigned per quality level.</summary>
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Megabytes of memory available to the process.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        /// <summary>No graphics device: no graphics memory.</summary>
        public static int graphicsMemorySize => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>No pipeline asset: the built-in renderer stands in.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public float cascade2Split { get; set; } = 0.25f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public int maxAdditionalLightsCount { get; set; } = 4;
    }
}
