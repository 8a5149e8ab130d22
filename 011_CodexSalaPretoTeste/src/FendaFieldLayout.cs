/*
 * Picks 32 repeatable field sites by rejection sampling and bakes tinted ground texture chunks.
 * Clear accepts a point only inside the rectangle x -390..350, z -145..190. It rejects points in
 * two boxes, near the trail line, or near any spawn pad. Build draws candidates from a fixed-seed
 * Random and keeps those that pass Clear and lie at least 42 units from every site already kept.
 * Its result is stored once in Sites. FendaGroundPaint maps each texel of a chunk to local
 * coordinates, samples a repeating source texture there, and blends it toward
 * FendaTerrainProfile's tint by the region weight.
 */
using System;
using System.Collections.Generic;

namespace CodexSalaPretoTeste
{
    internal sealed class FendaFieldSite
    {
        /// <summary>
        /// Kind comes from the site's index modulo 5, so kinds cycle 0 to 4 in order of acceptance.
        /// </summary>
        internal readonly float X, Z, Yaw; internal readonly int Kind;
        internal FendaFieldSite(float x, float z, float yaw, int kind) { X = x; Z = z; Yaw = yaw; Kind = kind; }
    }

    internal static class FendaFieldLayout
    {
        internal const float Radius = 6f;

        internal static bool Clear(float x, float z)
        {
            if (x < -390f || x > 350f || z < -145f || z > 190f) return false;
            // Excludes a central box within 85 units in x and 90 in z of the origin.
            if (Math.Abs(x) < 85f && Math.Abs(z) < 90f) return false;
            // Box centred at x 400, z 121 with half-extents 71 and 86; only its strip x 329..350
            // falls inside the rectangle.
            if (Math.Abs(x - 400f) < 71f && Math.Abs(z - 121f) < 86f) return false;
            // Keeps a 19-unit band clear on each side of the trail's z at this x.
            if (Math.Abs(z - FendaTerrainProfile.TrailZ(x)) < 19f) return false;
            for (int p = 0; p < FendaTerrainProfile.SpawnPads.GetLength(0); p++)
            {
                float dx = x - FendaTerrainProfile.SpawnPads[p, 0], dz = z - FendaTerrainProfile.SpawnPads[p, 1];
                // Pads 1, 3 and 8 get radius 51, pads 6 and 10 get 43, and all others get 41.
                int forest = p == 1 || p == 3 || p == 8 ? 51 : p == 6 || p == 10 ? 43 : 41;
                float middle = forest + 6f;
                // Adds a 6-unit margin and compares squared distances to avoid a square root; pad
                // 1 therefore excludes a radius of 57.
                if (dx * dx + dz * dz < middle * middle) return false;
            }
            return true;
        }

        static FendaFieldSite[] Build()
        {
            var sites = new List<FendaFieldSite>();
            // A fixed seed makes the same candidate sequence, and therefore the same sites, come
            // out on each run.
            var random = new Random(20261008);
            for (int attempt = 0; attempt < 4000 && sites.Count < 32; attempt++)
            {
                // Candidates are uniform over the same rectangle that Clear accepts.
                float x = -390f + (float)random.NextDouble() * 740f, z = -145f + (float)random.NextDouble() * 335f;
                if (!Clear(x, z)) continue;
                bool fits = true;
                foreach (FendaFieldSite other in sites)
                {
                    float dx = x - other.X, dz = z - other.Z;
                    if (dx * dx + dz * dz < 42f * 42f) { fits = false; break; }
                }
                // The yaw draw happens only when a candidate is accepted, so rejected candidates
                // consume two random numbers and accepted ones three.
                if (fits) sites.Add(new FendaFieldSite(x, z, (float)random.NextDouble() * 360f, sites.Count % 5));
            }
            // Running out of the 4000 attempts before reaching 32 sites throws here. Because Build
            // runs from a static initializer, the first access to the class surfaces this as a
            // TypeInitializationException.
            if (sites.Count != 32) throw new InvalidOperationException("Campo da Fenda sem espaco para32grupos seguros.");
            return sites.ToArray();
        }

        internal static readonly FendaFieldSite[] Sites = Build();
    }

    internal static class FendaGroundPaint
    {
        internal const int Size = 1024;

        internal static bool PaintsChunk(int column, int row)
        {
            // A column spans 125 units toward negative x; column 0 covers x -250 to -375.
            float northEdge = -250 - column * 125, southEdge = northEdge - 125f;
            float westMeeting = -250 + row * 125, eastMeeting = westMeeting + 125f;
            // A chunk is painted only if it overlaps x -1290..-410 and z -240..134. Column 0 fails
            // because its edge at -375 is not below -410, while column 1 (-375 to -500) passes.
            return southEdge < -410f && northEdge > -1290f && westMeeting < 134f && eastMeeting > -240f;
        }

        internal static void TexelPosition(int column, int row, int x, int y, out float localX, out float localZ)
        {
            // Texel 1023 lands exactly on the chunk's far edge, so neighbouring chunks share their
            // boundary positions.
            localX = -250 - column * 125 - x * 125f / 1023f;
            localZ = -250 + row * 125 + y * 125f / 1023f;
        }

        /// <summary>
        /// Maps 0..1 onto texel centres of a 1024 texture: 0 becomes .5/1024 and 1 becomes
        /// 1023.5/1024.
        /// </summary>
        internal static float TexelUv(float fraction) { return (.5f + fraction * 1023f) / 1024f; }

        static float Channel(byte[] source, int width, int height, int x, int y, int channel)
        {
            // Double modulo wraps negative indices, for example x = -1 with width 256 gives 255.
            x = ((x % width) + width) % width; y = ((y % height) + height) % height;
            return source[(y * width + x) * 3 + channel] / 255f;
        }

        static float Sample(byte[] source, int width, int height, float x, float z, int channel)
        {
            // Halving before taking the fractional part makes the source texture repeat every 2
            // world units.
            float ux = x * .5f - (float)Math.Floor(x * .5f), uz = z * .5f - (float)Math.Floor(z * .5f);
            // The half-texel shift puts integer coordinates on texel centres for bilinear
            // filtering.
            float px = ux * width - .5f, py = uz * height - .5f;
            int x0 = (int)Math.Floor(px), y0 = (int)Math.Floor(py);
            float fx = px - x0, fy = py - y0;
            float a = Channel(source, width, height, x0, y0, channel) * (1 - fx) + Channel(source, width, height, x0 + 1, y0, channel) * fx;
            float b = Channel(source, width, height, x0, y0 + 1, channel) * (1 - fx) + Channel(source, width, height, x0 + 1, y0 + 1, channel) * fx;
            return a * (1 - fy) + b * fy;
        }

        internal static void ColorAt(byte[] source, int width, int height, float x, float z, out float r, out float g, out float b)
        {
            r = Sample(source, width, height, x, z, 0); g = Sample(source, width, height, x, z, 1); b = Sample(source, width, height, x, z, 2);
            float field = FendaTerrainProfile.Region(x, z);
            // Outside the tinted region the raw tiled sample is returned unchanged.
            if (field == 0f) return;
            // The Rec. 709 luma of the sample is mapped to a .78..1.20 multiplier, so the flat
            // tint keeps the source texture's light and dark detail.
            float luma = .78f + .42f * (r * .2126f + g * .7152f + b * .0722f), tr, tg, tb;
            FendaTerrainProfile.Tint(x, z, out tr, out tg, out tb);
            r = r * (1 - field) + tr * luma * field; g = g * (1 - field) + tg * luma * field; b = b * (1 - field) + tb * luma * field;
        }

        static byte Quantize(float value) { return (byte)Math.Max(0, Math.Min(255, (int)(value * 255f + .5f))); }

        internal static byte[] Bake(byte[] source, int width, int height, int column, int row)
        {
            // The buffer length must be exactly width × height × 3 tightly packed RGB bytes.
            if (source == null || width < 1 || height < 1 || source.Length != width * height * 3) throw new ArgumentException("Invalid source RGB texture");
            byte[] pixels = new byte[Size * Size * 3];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float lx, lz, r, g, b;
                    TexelPosition(column, row, x, y, out lx, out lz);
                    ColorAt(source, width, height, lx, lz, out r, out g, out b);
                    int offset = (y * Size + x) * 3;
                    pixels[offset] = Quantize(r); pixels[offset + 1] = Quantize(g); pixels[offset + 2] = Quantize(b);
                }
            }
            return pixels;
        }
    }
}
