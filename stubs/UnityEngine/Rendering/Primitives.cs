// Stand-in for GameObject.CreatePrimitive: a named object with the primitive's mesh, the default material and its collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out Mesh cached) && cached) return cached;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 n in axes)
                    {
                        Vector3 a = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 b = Vector3.Cross(n, a);
                        int s = v.Count;
                        v.Add((n - a - b) * 0.5f); v.Add((n - a + b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n + a - b) * 0.5f);
                        uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                        t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                    }
                    break;
                case PrimitiveType.Plane: Grid(v, uv, t, 10, 10f); break;
                case PrimitiveType.Quad: Grid(v, uv, t, 1, 1f); for (int i = 0; i < v.Count; i++) v[i] = new Vector3(v[i].x, v[i].z, 0f); break;
                default:
                    // Sphere: radius 0.5. Capsule and cylinder: radius 0.5, height 2 (the cylinder has flat caps).
                    int rings = 16, segments = 24;
                    // The sphere, capsule and cylinder are built as 17 rings of 25 vertices each.
                    // Where their size matches Unity's built-in meshes, their vertex count, order
                    // and seams still differ.
                    for (int r = 0; r <= rings; r++)
                    {
                        float k = (float)r / rings, lat = Mathf.PI * (k - 0.5f);
                        float y = Mathf.Sin(lat) * 0.5f, rad = Mathf.Cos(lat) * 0.5f;
                        if (type == PrimitiveType.Capsule) y += y >= 0 ? 0.5f : -0.5f;
                        if (type == PrimitiveType.Cylinder) { y = k < 0.5f ? -1f : 1f; rad = r == 0 || r == rings ? 0f : 0.5f; }
                        for (int s = 0; s <= segments; s++)
                        {
                            float lon = 2f * Mathf.PI * s / segments;
                            v.Add(new Vector3(Mathf.Cos(lon) * rad, y, Mathf.Sin(lon) * rad));
                            uv.Add(new Vector2((float)s / segments, k));
                        }
                    }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < segments; s++)
                        {
                            int a = r * (segments + 1) + s, b = a + segments + 1;
                            t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                        }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            primitiveMeshes[type] = mesh;
            return mesh;
        }

        private static void Grid(List<Vector3> v, List<Vector2> uv, List<int> t, int cells, float size)
        {
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3(((float)x / cells - 0.5f) * size, 0f, ((float)z / cells - 0.5f) * size));
                    uv.Add(new Vector2((float)x / cells, (float)z / cells));
                }
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x, b = a + cells + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
        }
    }
}
