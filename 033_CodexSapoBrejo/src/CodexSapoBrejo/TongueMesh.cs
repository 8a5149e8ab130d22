/*
 * Builds a tapered, closed tube between two points with a fixed layout: 12 sides by 5 rings plus
 * two cap centres, 62 vertices in all. The constructor writes the triangle indices once, and
 * Update only moves vertices.
 */
using UnityEngine;

namespace CodexSapoBrejo
{
internal sealed class TongueMesh
{
    private const int Sides = 12;
    private const int Rings = 5;
    internal readonly Vector3[] Vertices = new Vector3[Sides * Rings + 2];
    /// <summary>
    /// Holds 288 wall indices from 4 ring gaps x 12 sides x 6, plus 72 cap indices, filling all 360
    /// entries.
    /// </summary>
    internal readonly int[] Triangles = new int[Sides * Rings * 6];

    internal TongueMesh()
    {
        int index = 0;
        for (int ring = 0; ring < Rings - 1; ring++)
            for (int side = 0; side < Sides; side++)
            {
                // The modulo wraps the last side back to side 0, so each ring closes.
                int a = ring * Sides + side;
                int b = ring * Sides + (side + 1) % Sides;
                int c = a + Sides, d = b + Sides;
                Triangles[index++] = a; Triangles[index++] = c; Triangles[index++] = b;
                Triangles[index++] = b; Triangles[index++] = c; Triangles[index++] = d;
            }
        // The two fans around the start and end centres use opposite winding, so both caps face
        // outward from the tube.
        int startCap = Sides * Rings, endCap = startCap + 1;
        int last = (Rings - 1) * Sides;
        for (int side = 0; side < Sides; side++)
        {
            int next = (side + 1) % Sides;
            Triangles[index++] = startCap; Triangles[index++] = side; Triangles[index++] = next;
            Triangles[index++] = endCap; Triangles[index++] = last + next; Triangles[index++] = last + side;
        }
    }

    /// <summary>
    /// Builds a frame perpendicular to the axis. A zero-length axis falls back to forward, and a
    /// near-vertical one (|y| &gt; .9) uses forward as the reference so the cross product cannot
    /// collapse.
    /// </summary>
    internal void Update(Vector3 start, Vector3 end)
    {
        Vector3 axis = end - start;
        if (axis.sqrMagnitude < 1e-6f) axis = Vector3.forward;
        Vector3 dir = axis.normalized;
        Vector3 right = Vector3.Cross(dir, Mathf.Abs(dir.y) > .9f ? Vector3.forward : Vector3.up).normalized;
        Vector3 up = Vector3.Cross(right, dir).normalized;
        for (int ring = 0; ring < Rings; ring++)
            for (int side = 0; side < Sides; side++)
            {
                float t = ring / (float)(Rings - 1);
                float angle = side * Mathf.PI * 2f / Sides;
                // Rings sit at t = 0, .25, .5, .75 and 1, with radius shrinking from .145 at the
                // start to .06 at the end.
                float radius = Mathf.Lerp(.145f, .06f, t);
                Vertices[ring * Sides + side] = Vector3.Lerp(start, end, t) +
                    (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
            }
        Vertices[Sides * Rings] = start;
        Vertices[Sides * Rings + 1] = end;
    }
}
}
