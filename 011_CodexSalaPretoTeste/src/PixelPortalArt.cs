/*
 * Draws a soft glow sprite in code, either a round spark or a narrow wavy wisp, and uploads it as
 * a mipmapped 128×128 RGBA texture. Colour is always white, and only alpha carries the shape.
 */
using System;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    internal static class PortalSpritePixels
    {
        internal const int Size = 128;

        internal static byte[] Build(bool wisp)
        {
            byte[] data = new byte[Size * Size * 4];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                // Maps each pixel center to -1..1; for the spark, pixel (64, 64) gets d ≈ 0.011
                // and alpha 255.
                double nx = (x + .5) / Size * 2.0 - 1.0, ny = (y + .5) / Size * 2.0 - 1.0;
                double sway = wisp ? .09 * Math.Sin(ny * 9.0) : 0;
                // The wisp stretches x by 2.8 and sways it with a sine of y, which makes a thin,
                // wavy vertical streak.
                double d = wisp ? Math.Sqrt(Math.Pow((nx - sway) * 2.8, 2) + ny * ny)
                                : Math.Sqrt(nx * nx + ny * ny);
                // rim is a smoothstep of 1 - d and is zero at and beyond d = 1.
                double rim = Math.Max(0d, 1d - d); rim = rim * rim * (3d - 2d * rim);
                double core = Math.Exp(-d * d * (wisp ? 5.0 : 8.0));
                double filament = wisp ? .83 + .17 * Math.Cos(ny * 19.0 + nx * 7.0) : 1;
                byte alpha = (byte)Math.Round(Math.Min(1d, rim * core * filament) * 255d);
                int i = (y * Size + x) * 4;
                data[i] = data[i + 1] = data[i + 2] = 255;
                data[i + 3] = alpha;
            }
            return data;
        }
    }

    internal static class PortalTextureUpload
    {
        internal static Texture2D Create(bool wisp)
        {
            byte[] raw = PortalSpritePixels.Build(wisp);
            if (raw.Length != PortalSpritePixels.Size * PortalSpritePixels.Size * 4)
                throw new InvalidOperationException("Portal RGBA size mismatch");
            Color32[] pixels = new Color32[raw.Length / 4];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            Texture2D texture = new Texture2D(PortalSpritePixels.Size,
                PortalSpritePixels.Size, TextureFormat.RGBA32, true);
            try
            {
                texture.name = wisp ? "Portal_Filamento_Suave_128" : "Portal_Faisca_Suave_128";
                texture.SetPixels32(pixels); texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                // Apply builds mipmaps and frees the CPU-side copy; on any failure the texture is
                // destroyed before the exception is rethrown.
                texture.Apply(true, true); return texture;
            }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }
    }
}
