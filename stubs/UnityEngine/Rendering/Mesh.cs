// Stand-in for UnityEngine.Mesh: vertices, normals, uvs, colours and submesh triangles kept; bounds and normals computed.
// Arrays are replaced, never changed in place, so a copy made by Instantiate keeps its own data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];  // computed by RecalculateTangents
        private Color[] cols = new Color[0];
        private Vector2[][] uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds meshBounds;

        public Mesh() { }

        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false and its data cannot be read from scripts.
        /// </summary>
        public bool isReadable { get { return true; } }
        /// <summary>
        /// The stub stores this format but never limits vertex count or index values by it, unlike
        /// Unity, where the 16-bit format caps them at 65535.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public int blendShapeCount { get; private set; }
        public int vertexCount { get { return verts.Length; } }
        public Bounds bounds { get { return meshBounds; } set { meshBounds = value; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = Checked(value); } }
        public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = Checked(value); } }
        public Vector2[] uv { get { return (Vector2[])uvs[0].Clone(); } set { SetUVs(0, value); } }
        public Vector2[] uv2 { get { return (Vector2[])uvs[1].Clone(); } set { SetUVs(1, value); } }
        public int[] triangles
        {
            get { return subMeshes.SelectMany(s => s).ToArray(); }
            set { subMeshes = new List<int[]> { CheckedIndices(value) }; }
        }
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 1) value = 1;
                var list = new List<int[]>(subMeshes);
                while (list.Count < value) list.Add(new int[0]);
                if (list.Count > value) list.RemoveRange(value, list.Count - value);
                subMeshes = list;
            }
        }

        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored here, and every array goes back to empty.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            uvs = new[] { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
            subMeshes = new List<int[]> { new int[0] };
            meshBounds = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray(); }
        public void SetColors(Color[] inColors) { colors = inColors; }
        public void SetUVs(int channel, List<Vector2> inUvs) { SetUVs(channel, inUvs?.ToArray()); }
        public void SetUVs(int channel, Vector2[] inUvs)
        {
            if (channel < 0 || channel >= uvs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            Vector2[][] copy = (Vector2[][])uvs.Clone();
            copy[channel] = Checked(inUvs);
            uvs = copy;
        }
        public void SetUVs(int channel, List<Vector3> inUvs) { SetUVs(channel, inUvs?.Select(v => new Vector2(v.x, v.y)).ToArray()); }
        public void SetUVs(int channel, List<Vector4> inUvs) { SetUVs(channel, inUvs?.Select(v => new Vector2(v.x, v.y)).ToArray()); }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh), "Failed setting triangles. Submesh index is out of bounds.");
            var list = new List<int[]>(subMeshes);
            list[submesh] = CheckedIndices(triangles);
            subMeshes = list;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh, true); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles?.ToArray(), submesh, calculateBounds); }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])subMeshes[submesh].Clone();
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which uses the call as a hint to keep the mesh's
        /// buffers for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { meshBounds = new Bounds(); return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (Vector3 v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds();
            b.SetMinMax(mn, mx);
            meshBounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    sum[a] += n; sum[b] += n; sum[c] += n;
                }
            norms = sum.Select(n => n.normalized).ToArray();
        }

        // Tangents along the first uv channel's u direction, orthogonalised against the normal.
        public void RecalculateTangents()
        {
            if (norms.Length != verts.Length) RecalculateNormals();
            Vector2[] uv0 = uvs[0];
            var tan = new Vector3[verts.Length];
            if (uv0.Length == verts.Length)
                foreach (int[] tris in subMeshes)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float r = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(r) < 1e-12f) continue;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) / r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                    }
            tans = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 n = norms[i];
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
                t = t.normalized;
                tans[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }
        /// <summary>
        /// Only positions, normals, colours, the first two uv channels and triangles are carried
        /// over; tangents and uv channels 2 and 3 are dropped, and blend shapes are never combined.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var c = new List<Color>();
            var u0 = new List<Vector2>(); var u1 = new List<Vector2>();
            var parts = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int start = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                v.AddRange(m.verts.Select(p => mat.MultiplyPoint3x4(p)));
                n.AddRange(m.norms.Length == m.verts.Length ? m.norms.Select(p => mat.MultiplyVector(p).normalized) : new Vector3[m.verts.Length]);
                c.AddRange(m.cols.Length == m.verts.Length ? m.cols : Enumerable.Repeat(Color.white, m.verts.Length));
                u0.AddRange(m.uvs[0].Length == m.verts.Length ? m.uvs[0] : new Vector2[m.verts.Length]);
                u1.AddRange(m.uvs[1].Length == m.verts.Length ? m.uvs[1] : new Vector2[m.verts.Length]);
                parts.Add(m.GetTriangles(Mathf.Clamp(ci.subMeshIndex, 0, m.subMeshCount - 1)).Select(i => i + start).ToArray());
            }
            Clear();
            verts = v.ToArray();
            norms = n.ToArray(); cols = combine.Any(ci => ci.mesh != null && ci.mesh.cols.Length > 0) ? c.ToArray() : new Color[0];
            uvs = new[] { u0.ToArray(), new Vector2[0], new Vector2[0], new Vector2[0] };
            uvs[1] = combine.Any(ci => ci.mesh != null && ci.mesh.uvs[1].Length > 0) ? u1.ToArray() : new Vector2[0];
            subMeshes = mergeSubMeshes || parts.Count == 0 ? new List<int[]> { parts.SelectMany(p => p).ToArray() } : parts;
            RecalculateBounds();
        }

        /// <summary>
        /// A mismatched array is still stored after the error is logged, unlike Unity, which logs
        /// the error and keeps the old data.
        /// </summary>
        private T[] Checked<T>(T[] data)
        {
            data = (T[])(data ?? new T[0]).Clone();
            if (data.Length != 0 && data.Length != verts.Length)
                Debug.LogError("Mesh.set: the supplied array needs to be the same size as the Mesh.vertices array.");
            return data;
        }
        private int[] CheckedIndices(int[] data)
        {
            data = (int[])(data ?? new int[0]).Clone();
            if (data.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in data)
                if (i < 0 || i >= verts.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return data;
        }
    }
}
