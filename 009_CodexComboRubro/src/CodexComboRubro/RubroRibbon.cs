/*
 * Builds the geometry of a flat blade ribbon in pure math, with no engine types. It yields 29
 * columns by 5 rows, which is 145 vertices, and 672 triangle indexes. Vertices lie along X from
 * -1.35 to 1.35, and their width and alpha taper to zero at both tips.
 */
using System;

namespace CodexComboRubro
{
    internal static class RubroRibbon
    {
        internal const int Segments = 28;
        internal const int Rows = 5;
        internal const float HalfLength = 1.35f;
        internal const float HalfWidth = 0.075f;
        internal static float Angle(int strike)
        {
            if (strike < 0 || strike > 3) throw new ArgumentOutOfRangeException("strike");
            // Strikes 0 and 2 tilt by +32 degrees and strikes 1 and 3 by -32, so successive blades
            // alternate their diagonal.
            return strike % 2 == 0 ? 32f : -32f;
        }
        internal static Vertex[] Vertices()
        {
            var vertices = new Vertex[(Segments + 1) * Rows];
            for (int segment = 0; segment <= Segments; segment++)
            {
                float distance = segment / (float)Segments;
                // Sine of the progress along the ribbon gives 0 at both ends and 1 at the middle.
                // The 0.55 exponent fattens the body, so at distance 0.25 the width factor rises
                // from 0.71 to about 0.83.
                float tip = (float)Math.Pow(Math.Max(0d, Math.Sin(distance * Math.PI)), 0.55d);
                float halfWidth = HalfWidth * tip * (1f + 0.06f * (float)Math.Sin(distance * 29f));
                for (int row = 0; row < Rows; row++)
                {
                    // The divisor 4 equals Rows - 1, so rows 0 to 4 map to V values 0 through 1.
                    // It must change together with Rows.
                    float vPosition = row / 4f;
                    float line = vPosition * 2f - 1f;
                    vertices[segment * Rows + row] = new Vertex((distance * 2f - 1f) * HalfLength,
                        line * halfWidth, distance, vPosition,
                        tip * (float)Math.Pow(1f - Math.Abs(line), 0.65d));
                }
            }
            return vertices;
        }
        internal static int[] Triangles()
        {
            var indexes = new int[Segments * (Rows - 1) * 6];
            int offset = 0;
            for (int segment = 0; segment < Segments; segment++)
            for (int row = 0; row < Rows - 1; row++)
            {
                // Vertex a and the next one along its column (d) pair with the same rows one
                // column over (b and c) to form two triangles per quad.
                int a = segment * Rows + row, b = a + Rows, c = b + 1, d = a + 1;
                indexes[offset++] = a; indexes[offset++] = b; indexes[offset++] = d;
                indexes[offset++] = d; indexes[offset++] = b; indexes[offset++] = c;
            }
            return indexes;
        }
        internal readonly struct Vertex
        {
            internal readonly float X, Y, U, V, Alpha;
            internal Vertex(float x, float y, float u, float v, float alpha)
            { X = x; Y = y; U = u; V = v; Alpha = alpha; }
        }
    }
}
