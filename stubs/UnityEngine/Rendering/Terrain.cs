// Stand-in for Unity: terrains (the game's scenes are built without one). Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public static Terrain activeTerrain => FindFirstObjectByType<Terrain>();

        public TerrainData terrainData { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public float detailObjectDistance { get; set; } = 80f;
        public float detailObjectDensity { get; set; } = 1f;
        public float heightmapPixelError { get; set; } = 5f;
        public Vector3 GetPosition() => transform.position;
        /// <summary>A flat terrain: height 0 above its own position.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    /// <summary>Terrain data with no detail layers.</summary>
    public class TerrainData : Object
    {
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        public int detailPatchCount => 0;
        public DetailInstanceTransform[] ComputeDetailInstanceTransforms(int patchX, int patchY, int layer, float density, out Bounds bounds)
        {
            bounds = default;
            return new DetailInstanceTransform[0];
        }
    }

    public class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public float maxWidth { get; set; } = 2f;
        public float maxHeight { get; set; } = 2f;
    }

    public struct DetailInstanceTransform { public float posX, posY, posZ; }
}
