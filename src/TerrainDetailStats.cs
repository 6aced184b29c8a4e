/*
 * Estimates how much terrain detail the given camera would draw and returns it as a one-line
 * summary string. For every detail layer and patch, it asks the terrain data for instance
 * transforms and builds a world-space box around them, padded by the layer's mesh size. A patch
 * counts only if the box is within detail distance and inside the camera frustum. Any exception
 * from the terrain API becomes a failure string instead of propagating.
 */
using UnityEngine;

namespace MMO
{
    public static class TerrainDetailStats
    {
        public static string Describe(Camera cam)
        {
            Terrain terrain = Terrain.activeTerrain;
            // Foliage switched off on the terrain reports as no details, the same as a missing
            // camera or terrain.
            if (cam == null || terrain == null || terrain.terrainData == null || !terrain.drawTreesAndFoliage)
                return "details none";

            TerrainData data = terrain.terrainData;
            DetailPrototype[] prototypes = data.detailPrototypes;
            if (prototypes == null || prototypes.Length == 0)
                return "details none";

            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(cam);
            Vector3 cameraPosition = cam.transform.position;
            Vector3 terrainPosition = terrain.GetPosition();
            float detailDistance = terrain.detailObjectDistance;
            float density = terrain.detailObjectDensity;
            int draws = 0;
            long instances = 0;
            long triangles = 0;
            try
            {
                int patchCount = data.detailPatchCount;
                for (int layer = 0; layer < prototypes.Length; layer++)
                {
                    var filter = prototypes[layer].prototype != null ? prototypes[layer].prototype.GetComponent<MeshFilter>() : null;
                    var mesh = filter != null ? filter.sharedMesh : null;
                    // Triangles come from submesh 0 only. Prototypes without a MeshFilter add
                    // instances but zero triangles.
                    long layerTriangles = mesh != null ? mesh.GetIndexCount(0) / 3L : 0L;
                    // Padding is the mesh's half-diagonal scaled by the larger maximum size, then
                    // doubled; meshless layers get a fixed 2 m.
                    float extra = mesh != null
                        ? mesh.bounds.extents.magnitude * Mathf.Max(prototypes[layer].maxWidth, prototypes[layer].maxHeight) * 2f
                        : 2f;
                    for (int patchX = 0; patchX < patchCount; patchX++)
                    for (int patchZ = 0; patchZ < patchCount; patchZ++)
                    {
                        // Transforms are computed for every patch, so the cost grows with patch
                        // count squared times layer count.
                        var transforms = data.ComputeDetailInstanceTransforms(patchX, patchZ, layer, density, out Bounds ignored);
                        if (transforms == null || transforms.Length == 0)
                            continue;

                        // Instance positions are terrain-local. The box is seeded from the first
                        // instance and shifted by the terrain position afterwards.
                        Vector3 min = new Vector3(transforms[0].posX, transforms[0].posY, transforms[0].posZ);
                        Vector3 max = min;
                        foreach (var item in transforms)
                        {
                            Vector3 position = new Vector3(item.posX, item.posY, item.posZ);
                            min = Vector3.Min(min, position);
                            max = Vector3.Max(max, position);
                        }
                        var bounds = new Bounds((min + max) * 0.5f + terrainPosition, max - min);
                        bounds.Expand(extra); // covers grass blades bending away from the root position
                        // Distance is measured to the nearest point of the box, so a patch only
                        // partly within detail distance still counts.
                        if (Vector3.Distance(cameraPosition, bounds.ClosestPoint(cameraPosition)) > detailDistance)
                            continue;
                        if (!GeometryUtility.TestPlanesAABB(frustum, bounds))
                            continue;

                        // Each surviving patch and layer pair counts as one draw.
                        draws++;
                        instances += transforms.Length;
                        triangles += transforms.Length * layerTriangles;
                    }
                }
            }
            catch (System.Exception e) { return "details probe failed: " + e.Message; }
            // Triangles are reported in whole thousands, truncated by integer division.
            return $"details draws={draws} instances={instances} tris={triangles / 1000}k density={density:0.##} distance={detailDistance:0}";
        }
    }
}
