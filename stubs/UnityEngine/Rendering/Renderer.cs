// Stand-in for Unity: renderers (mesh, skinned, trail). Written from the game's calls and Unity's documented behaviour.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { ForceNoMotion = 2 }
    public enum SkinQuality { Auto, Bone4 = 4 }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }

    /// <summary>Draws nothing; keeps its settings and gives world bounds from its mesh and transform.</summary>
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])value.Clone(); instanced = false; } }

        /// <summary>As in Unity, the first read makes this renderer its own copies of the shared materials.</summary>
        public Material material { get => materials.Length > 0 ? shared[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    instanced = true;
                    for (int i = 0; i < shared.Length; i++)
                        if (shared[i]) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>
        /// materialIndex is ignored, so the block replaces the single block kept for the whole
        /// renderer; in Unity a block set with an index applies only to the material in that slot.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = null;
            if (properties != null) (block = new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) dest.CopyFrom(block); }

        /// <summary>Mesh-space bounds; a renderer without a mesh counts as a unit cube.</summary>
        internal virtual Bounds LocalBounds
        {
            get { var mf = GetComponent<MeshFilter>(); return mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one); }
        }

        /// <summary>World-space axis-aligned box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds; var t = transform;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : localBounds;

        /// <summary>Copies the unskinned geometry into the mesh (no bones move here).</summary>
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles;
            mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        /// <summary>
        /// Empty body, because this stub keeps no trail points; in Unity Clear removes all the
        /// points the trail has recorded so far.
        /// </summary>
        public void Clear() { }
    }
}
