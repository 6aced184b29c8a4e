// Stand-in for Unity: meshes and mesh filters. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Geometry as plain arrays; setting vertices recalculates the bounds as Unity does.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        internal Color[] colors = new Color[0];
        public Bounds bounds { get; set; }

        public void Clear() { verts = new Vector3[0]; tris = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        public void MarkDynamic() { }
        /// <summary>
        /// The submesh argument is ignored and every stored index is counted; Unity counts only the
        /// given submesh.
        /// </summary>
        public uint GetIndexCount(int submesh) => (uint)tris.Length;
        public void SetVertices(Vector3[] v, int start, int length) => vertices = v[start..(start + length)];
        public void SetColors(Color[] c, int start, int length) => colors = c[start..(start + length)];
        /// <summary>
        /// The submesh argument is ignored here, so each call replaces all triangles; in Unity it
        /// sets only that submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) { tris = t.ToArray(); if (calculateBounds) RecalculateBounds(); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
