/*
 * Computes one RGBA sample of the procedural blade texture for each integer pixel of a 2048 by 512
 * grid. Layered sine terms add ridges and fine streaks and subtract cracks, while color and alpha
 * fade toward the top and bottom edges.
 */
using System;

namespace CodexComboRubro
{
    internal static class RubroTexture
    {
        internal const int Width = 2048;
        internal const int Height = 512;
        private static float Clamp(float value) { return Math.Max(0f, Math.Min(1f, value)); }
        internal static Pixel Sample(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height) throw new ArgumentOutOfRangeException();
            // u runs from 0 to 1 across the width, and v runs from -1 at row 0 through 0 at the
            // center to 1 at row 511.
            float u = x / (float)(Width - 1), v = (y - (Height - 1) * 0.5f) / ((Height - 1) * 0.5f);
            // border is 1 on the centerline and 0 at either edge, and it drives both color and
            // alpha.
            float border = Clamp(1f - Math.Abs(v));
            float drift = 0.065f * (float)Math.Sin(u * 15f) + 0.025f * (float)Math.Sin(u * 41f);
            float ridges = (float)Math.Sin((v - drift) * 18f + u * 7f + 0.7 * Math.Sin(u * 25f));
            float sharp = (float)Math.Pow(Clamp((float)Math.Sin((v - drift) * 54f - u * 11f)), 8.0);
            // The result is near 1 only where the sine is within 0.22 of zero, which gives thin
            // dark crack lines that darken more toward the edges.
            float cracks = (float)Math.Pow(Clamp(1f - Math.Abs((float)Math.Sin(u * 59f + v * 5f + 0.45 * Math.Sin(u * 31f))) / 0.22f), 2.0);
            float detail = Clamp((0.72f + 0.13f * ridges + 0.20f * sharp) * (1f - cracks * (0.55f + 0.18f * Math.Abs(v))));
            float alpha = (float)Math.Pow(border, 0.7) * detail;
            return new Pixel(0.50f + 0.50f * border, 0.10f + 0.75f * border, 0.38f + 0.40f * border, alpha);
        }
        internal readonly struct Pixel
        {
            internal readonly float R, G, B, A;
            internal Pixel(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        }
    }
}
