/*
 * Procedurally bakes a 1024×1024 RGB paving colour map and a 512×512 two-channel normal map
 * covering the square from -60 to 60 in x and z. ColorAt builds a grained, worn stone tint and
 * blends it toward a brightened snow sample. NormalAt blends the stone and snow normal samples.
 * Both use the snow weight from SettlementSurfaceStyle.CentralWeights at the same point, so colour
 * and relief switch to snow together. Bake calls both for every texel and packs the two byte
 * arrays into a FendaSurfaceBake.
 */
using System;

namespace CodexSalaPretoTeste
{
    internal sealed class CityPavingTextures
    {
        /// <summary>
        /// Size applies only to the colour map; the normal map in Bake uses a fixed 512.
        /// </summary>
        internal const int Size = 1024;
        readonly FendaTextureSample _stone, _snow, _stoneNormal, _snowNormal;
        /// <summary>
        /// All four samples are required; a null argument throws ArgumentNullException carrying the
        /// parameter's name.
        /// </summary>
        internal CityPavingTextures(FendaTextureSample stone, FendaTextureSample snow, FendaTextureSample stoneNormal, FendaTextureSample snowNormal)
        {
            _stone = stone ?? throw new ArgumentNullException("stone");
            _snow = snow ?? throw new ArgumentNullException("snow");
            _stoneNormal = stoneNormal ?? throw new ArgumentNullException("stoneNormal");
            _snowNormal = snowNormal ?? throw new ArgumentNullException("snowNormal");
        }
        internal void ColorAt(float x, float z, out float r, out float g, out float b)
        {
            // snowWeight is the blend weight from stone paving toward snow; worn only lightens
            // the stone tint a little.
            float snowWeight, worn; SettlementSurfaceStyle.CentralWeights(x, z, out snowWeight, out worn);
            // Stone grain repeats every 4 units at contrast .85, and the wear factor is .92 + .13
            // × noise, so a noise value of 1 gives 1.05.
            float grain = _stone.Grain(x, z, 4f, .85f); float wear = .92f + .13f * FendaTerrainProfile.Noise(x / 4.7f + 23f, z / 5.1f + 67f);
            // Blue-grey base that worn lifts slightly; with worn = 1, grain = 1 and wear = 1 the
            // red channel is .39 + .09 = .48.
            r = (.39f + .09f * worn) * grain * wear; g = (.43f + .08f * worn) * grain * wear; b = (.45f + .07f * worn) * grain * wear;
            float snow0, snow1, snow2; _snow.Sample(x, z, 6f, out snow0, out snow1, out snow2);
            // Remaps the snow texture into a narrow bright band (red .72 to .96), so it only adds
            // faint texture to near-white snow.
            snow0 = .72f + .24f * snow0; snow1 = .74f + .24f * snow1; snow2 = .77f + .23f * snow2;
            // Linear blend: snowWeight 0 keeps pure stone and 1 gives pure snow.
            r = r * (1f - snowWeight) + snow0 * snowWeight; g = g * (1f - snowWeight) + snow1 * snowWeight; b = b * (1f - snowWeight) + snow2 * snowWeight;
        }
        internal void NormalAt(float x, float z, out float nx, out float ny)
        {
            float snowWeight, worn; SettlementSurfaceStyle.CentralWeights(x, z, out snowWeight, out worn);
            float a0, a1, a2, c0, c1, c2;
            _stoneNormal.Sample(x, z, 4f, out a0, out a1, out a2); _snowNormal.Sample(x, z, 6f, out c0, out c1, out c2);
            // Both normal maps are unpacked from 0..1 into -1..1 and blended by the same
            // snowWeight used for colour.
            float dx = (a0 * 2f - 1f) * (1f - snowWeight) + (c0 * 2f - 1f) * snowWeight;
            float dy = (a1 * 2f - 1f) * (1f - snowWeight) + (c1 * 2f - 1f) * snowWeight;
            float dz = (a2 * 2f - 1f) * (1f - snowWeight) + (c2 * 2f - 1f) * snowWeight;
            // Renormalises the blended vector, because a weighted mix of two unit normals is
            // shorter than unit length.
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Only x and y are re-encoded into 0..1. If the two normals cancel to near zero
            // length, the texel falls back to .5, a flat encoding.
            nx = length < .001f ? .5f : .5f + .5f * dx / length;
            ny = length < .001f ? .5f : .5f + .5f * dy / length;
        }
        internal FendaSurfaceBake Bake()
        {
            byte[] color = new byte[Size * Size * 3];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                // Dividing by 1023 maps texel 0 to -60 and texel 1023 to exactly +60, so both
                // edges are sampled.
                float r, g, b; ColorAt(-60f + x * 120f / 1023f, -60f + y * 120f / 1023f, out r, out g, out b);
                int offset = (y * Size + x) * 3; color[offset] = Byte(r); color[offset + 1] = Byte(g); color[offset + 2] = Byte(b);
            }
            byte[] normal = new byte[512 * 512 * 2];
            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                // Same mapping at the lower resolution: texel 511 lands on +60.
                float nx, ny; NormalAt(-60f + x * 120f / 511f, -60f + y * 120f / 511f, out nx, out ny);
                int offset = (y * 512 + x) * 2; normal[offset] = Byte(nx); normal[offset + 1] = Byte(ny);
            }
            return new FendaSurfaceBake(color, normal);
        }
        /// <summary>
        /// Rounds to the nearest byte and clamps to 0..255. For example, .5 × 255 + .5 = 128.0
        /// gives 128.
        /// </summary>
        static byte Byte(float v) { return (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + .5f))); }
    }
}
