/*
 * Generates the blade geometry as plain data. It is a flat strip along X, pointed at both ends,
 * with Rows vertices across each of Segments + 1 columns, plus its triangle indices and a roll
 * angle for each strike. DashVisual turns these arrays into the shared Unity mesh.
 */
using System;

namespace CodexInvestidaCarmesim
{
    /// <summary>
    /// A single straight tapered surface. It is deliberately not a helix, arc, or
    /// repeated sequence of wide strokes.
    /// </summary>
    internal static class DashRibbon
    {
        internal const int Segments = 28, Rows = 5;
        internal const float HalfLength = 2.7f, HalfWidth = 0.075f;

        /// <summary>
        /// Strikes 0 and 2 roll +32 degrees, 1 and 3 roll −32. Any other index throws.
        /// </summary>
        internal static float Angle(int strike)
        {
            if (strike < 0 || strike > 3) throw new ArgumentOutOfRangeException("strike");
            return strike % 2 == 0 ? 32f : -32f;
        }

        internal readonly struct Vertex
        {
            internal readonly float X, Y, U, V, Alpha;
            internal Vertex(float x, float y, float u, float v, float alpha)
            { X = x; Y = y; U = u; V = v; Alpha = alpha; }
        }

        internal static Vertex[] Vertices()
        {
            Vertex[] result = new Vertex[(Segments + 1) * Rows];
            for (int s = 0; s <= Segments; s++)
            {
                float u = s / (float)Segments;
                // Taper is 0 at both ends and 1 at the middle. The exponent below 1 keeps the
                // strip wide over more of its length.
                float taper = (float)Math.Pow(Math.Max(0.0, Math.Sin(u * Math.PI)), 0.55);
                // Adds a ripple of up to 6% to the width along the length.
                float half = HalfWidth * taper * (1f + 0.06f * (float)Math.Sin(u * 29f));
                for (int row = 0; row < Rows; row++)
                {
                    float v = row / (float)(Rows - 1), across = v * 2f - 1f;
                    float alpha = taper * (float)Math.Pow(1f - Math.Abs(across), 0.65);
                    // X runs from −2.7 to 2.7. For example, column 14 of 28 gives u 0.5 and X 0.
                    result[s * Rows + row] = new Vertex((u * 2f - 1f) * HalfLength, across * half, u, v, alpha);
                }
            }
            return result;
        }

        internal static int[] Triangles()
        {
            int[] t = new int[Segments * (Rows - 1) * 6]; int n = 0;
            for (int s = 0; s < Segments; s++)
                for (int row = 0; row < Rows - 1; row++)
                {
                    // Vertices are stored column by column, so b is the same row in the next
                    // column. Each quad becomes the triangles a-b-c and c-b-d.
                    int a = s * Rows + row, b = (s + 1) * Rows + row, c = a + 1, d = b + 1;
                    t[n++] = a; t[n++] = b; t[n++] = c; t[n++] = c; t[n++] = b; t[n++] = d;
                }
            return t;
        }
    }
}
