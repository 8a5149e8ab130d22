/*
 * Procedural terrain functions built on FendaTerrainProfile's Noise and Smooth: a snow mask with
 * its relief and tint, and relief and ground weights for the Fenda area. Most patterns use domain
 * warping, where one noise value offsets the coordinates of another. FendaRelief and FendaWeights
 * both shift local coordinates by (850, 76) and apply TrailWeight, so the trail lowers the relief
 * and turns the ground to dirt.
 */
using System;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    internal static class NaturalTerrainProfile
    {
        private static float Noise(float x, float z)
        {
            return FendaTerrainProfile.Noise(x, z);
        }

        private static float Smooth(float lo, float hi, float value)
        {
            return FendaTerrainProfile.Smooth(lo, hi, value);
        }

        private static float Distance(float x, float z, float cx, float cz)
        {
            return (float)Math.Sqrt((double)((x - cx) * (x - cx) + (z - cz) * (z - cz)));
        }

        internal static float SnowMask(float x, float z)
        {
            // Each factor is Smooth of the distance to one fixed point, and cavern masks a band
            // around z = 43 for large negative x.
            float south = Smooth(12, 26, Distance(x, z, -135f, 35f)) *
                          Smooth(12, 26, Distance(x, z, -25f, -145f)) *
                          (Smooth(22, 38, Distance(x, z, -104f, 40f)) *
                          Smooth(8, 20, Distance(x, z, -118f, 35f)));
            float cavern = Smooth(160f, 175f, -x) * (1f - Smooth(12f, 24f, Math.Abs(z - 43f)));
            return south * (1f - cavern);
        }

        internal static float SnowRelief(float x, float z)
        {
            float warpX = Noise(x / 83f + 41f, z / 69f - 19f) * 16f;
            float warp = Noise((x + warpX) / 46f + 13f, (z - warpX * .6f) / 79f + 29f);
            float finer = Noise(x / 109f - 7f, z / 97f + 81f);
            // The mask multiplies the whole sum, so relief is zero wherever the mask is zero.
            return SnowMask(x, z) * (.12f + .85f * warp + .35f * finer);
        }

        internal static void SnowShade(float x, float z,
            out float r, out float g, out float b)
        {
            float warpX = Noise(x / 97f + 31f, z / 81f - 22f) * 17f;
            float warp = Noise((x + warpX) / 24f + 33f, (z - warpX) / 65f + 9f);
            float finer = Noise(x / 73f - 12f, z / 86f + 17f);
            // Tone stays close to 0.46, with green and blue raised by 0.008 and 0.015 over red.
            float tone = .46f + .035f * warp + .012f * finer;
            r = tone; g = tone + .008f; b = tone + .015f;
        }

        internal static float TrailWeight(float villageX, float villageZ)
        {
            float bend = Noise(villageX / 23f + 29f, villageZ / 31f - 17f) * 1.6f;
            float offset = 5.5f + Noise(villageX / 77f - 19f, villageZ / 61f + 83f) * 2.5f;
            // Distance is measured along z only, from the line TrailZ(x); bend shifts both Smooth
            // limits together, so the whole edge wanders.
            float distance = Math.Abs(villageZ - FendaTerrainProfile.TrailZ(villageX));
            return 1f - Smooth(offset + bend, 14.5f + bend, distance);
        }

        internal static float FendaRelief(float localX, float localZ)
        {
            float mask = FendaTerrainProfile.ReliefMask(localX, localZ);
            // Early return skips all noise work where the mask is 0.
            if (mask == 0) return 0;
            float x = localX + 850f, z = localZ + 76f;
            float ridge = FendaRidge(x, z);
            float fold = Noise(x / 117f - 21f, z / 83f + 16f);
            // Ridge weighs 72% and fold 28%, and on the trail the relief drops by up to 80%.
            return mask * (.72f * ridge + .28f * fold) * (1f - .8f * TrailWeight(x, z));
        }

        private static float FendaRidge(float x, float z)
        {
            float bend = Noise(x / 91f + 53f, z / 87f + 18f) * 22f;
            return Noise((x + bend) / 65f + 27f, (z - bend * .4f) / 49f - 31f);
        }

        internal static void FendaWeights(float localX, float localZ,
            out float grass, out float dirt, out float clay, out float stone)
        {
            float x = localX + 850f, z = localZ + 76f;
            float wornX = x + (Noise(x / 107f + 7f, z / 89f + 41f) - .5f) * 28f;
            float wornZ = z + (Noise(x / 97f - 19f, z / 113f + 23f) - .5f) * 23f;
            float patch = Smooth(.36f, .62f, Noise(wornX / 71f + 17f, wornZ / 59f + 23f));
            // crest adds at most 0.12 to the stone noise on high ridges.
            float crest = Smooth(.55f, .8f, FendaRidge(x, z)) * .12f;
            float stoneness = Smooth(.52f, .76f, Noise(wornX / 49f + 45f, wornZ / 53f - 11f) + crest);
            float clayness = Smooth(.58f, .76f, Noise(wornX / 63f - 8f, wornZ / 67f + 31f));
            float trail = TrailWeight(x, z);
            // Priority runs trail, then stone, then clay, then grass or dirt split by patch. The
            // four weights always add to exactly 1; for example, trail 0.5 with stoneness 1 gives
            // stone 0.5 and dirt 0.5.
            stone = stoneness * (1f - trail);
            clay = clayness * (1f - stoneness) * (1f - trail);
            grass = (1f - patch) * (1f - clayness) * (1f - stoneness) * (1f - trail);
            dirt = patch * (1f - clayness) * (1f - stoneness) * (1f - trail) + trail;
        }
    }
}
