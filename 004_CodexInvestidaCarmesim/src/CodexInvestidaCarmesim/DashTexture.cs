/*
 * Computes each blade texture pixel purely from its coordinates. A core is brightest along the
 * horizontal centre line, and wavy streaks run along the length while narrow crack bands darken
 * the pattern. DashVisual samples every pixel once to fill the mipmapped blade texture.
 */
using System;

namespace CodexInvestidaCarmesim
{
    /// <summary>
    /// Builds a 2K blade as dense longitudinal streaks and branching cracks.
    /// </summary>
    internal static class DashTexture
    {
        internal const int Width = 2048, Height = 512;

        internal readonly struct Pixel
        {
            internal readonly float R, G, B, A;
            internal Pixel(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        }

        static float Clamp(float value)
            => Math.Max(0f, Math.Min(1f, value));

        internal static Pixel Sample(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height)
                throw new ArgumentOutOfRangeException();
            // u runs 0 to 1 across the width, and across runs −1 on row 0 to +1 on the top row.
            float u = x / (float)(Width - 1), across = (y - (Height - 1) * 0.5f) / ((Height - 1) * 0.5f);
            float core = Clamp(1f - Math.Abs(across));
            float curve = 0.065f * (float)Math.Sin(u * 15f) +
                          0.025f * (float)Math.Sin(u * 41f);
            float alignedLines = (float)Math.Sin((across - curve) * 18f + u * 7f + 0.7 * Math.Sin(u * 25f));
            // The eighth power keeps only the sine's peaks, giving thin bright lines.
            float thinLines = (float)Math.Pow(Clamp((float)Math.Sin((across - curve) * 54f - u * 11f)), 8.0);
            // Crack is non-zero only where the sine is within 0.22 of zero, forming narrow bands
            // that lower lineated.
            float crack = (float)Math.Pow(Clamp(1f - Math.Abs((float)Math.Sin(u * 59f + across * 5f +
                0.45 * Math.Sin(u * 31f))) / 0.22f), 2.0);
            float lineated = Clamp((0.72f + 0.13f * alignedLines + 0.20f * thinLines) *
                                   (1f - crack * (0.55f + 0.18f * Math.Abs(across))));
            float alpha = (float)Math.Pow(core, 0.7) * lineated;
            // Colour moves from dark blue at the edges to bright cyan at the core. Alpha fades
            // with core^0.7 times the streak pattern.
            return new Pixel(0.04f + 0.18f * core, 0.2f + 0.55f * core, 0.6f + 0.4f * core, alpha);
        }
    }
}
