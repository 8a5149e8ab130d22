/*
 * Builds the frozen district's look and layout in the scene: ice and snow materials, textures
 * loaded from disk or made from noise, fixed terrain and ice shapes, lights, a snowfall particle
 * system, and copies of meshes already in the level. CreateFrozenDistrict drives the layout
 * through the Create* helpers, always with fixed seeds and offsets so the district comes out the
 * same on every run. Materials are passed in by the caller, and CreateFrozenMaterial can supply
 * them from external image files or generated noise. Native lookups skip anything under _roomRoot,
 * so they only pick objects that were already in the level, and new objects are parented to
 * _roomRoot.
 */
using BepInEx;
using System;
using System.IO;
using UnityEngine;
using Random = System.Random;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Scans every MeshRenderer in the scene and returns the first shared material whose object
        /// or material name holds one of the words and has a main texture. The order of renderers
        /// decides the match; the order of words only matters within one renderer. Returns null
        /// when nothing fits.
        /// </summary>
        Material FindNativeStoneMaterial()
        {
            string[] words = { "stone", "rock", "cobble", "pavement", "floor" };
            foreach (MeshRenderer renderer in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                // Renderers under _roomRoot are skipped so a material made by this plugin is never
                // picked up again as a native one.
                if (renderer == null || renderer.sharedMaterial == null
                    || renderer.transform.IsChildOf(_roomRoot.transform)) continue;

                string text = (renderer.name + " " + renderer.sharedMaterial.name).ToLowerInvariant();
                foreach (string word in words)
                {
                    if (!text.Contains(word) || renderer.sharedMaterial.mainTexture == null) continue;
                    Logger.LogMessage("[SalaPreta] Material nativo reutilizado no distrito: "
                        + renderer.sharedMaterial.name);
                    return renderer.sharedMaterial;
                }
            }
            Logger.LogWarning("[SalaPreta] Material nativo de pedra nao encontrado; usando acabamento proprio.");
            return null;
        }

        /// <summary>
        /// A null native material falls back to a flat CreateMaterial color. Otherwise the native
        /// material is copied so that tinting it does not change the level's own objects.
        /// </summary>
        Material CreateStoneVariant(Material nativeMaterial, Color tint)
        {
            if (nativeMaterial == null) return CreateMaterial(tint, Color.black);
            Material material = Own(new Material(nativeMaterial));
            // Moves 32% of the way toward the tint: a white base with a black tint ends at 0.68
            // grey.
            material.color = Color.Lerp(material.color, tint, 0.32f);
            return material;
        }

        /// <summary>
        /// The snowy flag picks the emission-like second color, the name, the bump strength, the
        /// glossiness and the metallic value. Each texture path is optional. A missing diffuse is
        /// replaced by a generated noise texture. A missing normal or roughness map just leaves
        /// that slot unset.
        /// </summary>
        Material CreateFrozenMaterial(Color tint, int seed, bool snowy, string diffusePath,
            string normalPath, string roughnessPath, float tiling)
        {
            Material material = CreateMaterial(tint, snowy
                ? new Color(0.015f, 0.025f, 0.035f) : new Color(0.010f, 0.060f, 0.100f));
            material.name = snowy ? "Codex_Neve_Texturizada" : "Codex_Gelo_Texturizado";

            Texture2D diffuse = LoadTextureAsset(diffusePath, false, false);
            material.mainTexture = diffuse != null ? diffuse : CreateFrozenTexture(Color.white, seed, snowy);
            // Tiling scales UVs on both axes; a tiling of 4 repeats the texture four times across
            // each face.
            material.mainTextureScale = new Vector2(tiling, tiling);

            Texture2D normal = LoadTextureAsset(normalPath, true, false);
            // The normal map and gloss map are only set on shaders that expose these Standard
            // shader properties, and each one switches on its matching shader keyword.
            if (normal != null && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                material.SetFloat("_BumpScale", snowy ? 0.48f : 0.85f);
                material.EnableKeyword("_NORMALMAP");
            }

            Texture2D roughness = LoadTextureAsset(roughnessPath, false, true);
            if (roughness != null && material.HasProperty("_MetallicGlossMap"))
            {
                material.SetTexture("_MetallicGlossMap", roughness);
                material.SetFloat("_Metallic", 0f);
                material.EnableKeyword("_METALLICGLOSSMAP");
            }
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", snowy ? 0.18f : 0.65f);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", snowy ? 0.02f : 0.10f);
            return material;
        }

        /// <summary>
        /// Resolves the path under a Textures folder next to the plugin file, with forward slashes
        /// turned into the platform separator. The cache key holds the path and both flags, so one
        /// image loaded as both color and normal gives two separate textures. Returns null on an
        /// empty path, a missing file, a decode failure or an exception.
        /// </summary>
        Texture2D LoadTextureAsset(string relativePath, bool packAsNormal, bool invertRoughness)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string path = Path.Combine(pluginDir, "Textures", relativePath.Replace('/', Path.DirectorySeparatorChar));
            string key = path + "|" + packAsNormal + "|" + invertRoughness;
            Texture2D cached;
            // A cached entry whose Unity object has been destroyed compares equal to null, so the
            // file is loaded again.
            if (_loadedTextures.TryGetValue(key, out cached) && cached != null) return cached;
            if (!File.Exists(path))
            {
                Logger.LogWarning("[SalaPreta] Textura externa nao encontrada: " + path);
                return null;
            }

            try
            {
                // The last constructor argument marks normal and roughness data as linear, so it
                // skips sRGB conversion; the 2x2 size is replaced by LoadImage.
                Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32,
                    true, packAsNormal || invertRoughness));
                texture.name = "Codex_" + Path.GetFileNameWithoutExtension(path);
                // LoadImage is told not to make the texture unreadable, because the repacking
                // below still needs GetPixels32.
                if (!texture.LoadImage(File.ReadAllBytes(path), false)) return null;
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;

                if (packAsNormal || invertRoughness)
                {
                    Color32[] pixels = texture.GetPixels32();
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color32 c = pixels[i];
                        // Normals are repacked in Unity's swizzled layout, with X in alpha and Y
                        // in green. Roughness is inverted into the alpha channel as smoothness: a
                        // red value of 200 gives alpha 55.
                        if (packAsNormal) pixels[i] = new Color32(255, c.g, 255, c.r);
                        else pixels[i] = new Color32(0, 0, 0, (byte)(255 - c.r));
                    }
                    texture.SetPixels32(pixels);
                    // Apply regenerates mipmaps after the pixel rewrite and keeps the texture
                    // readable.
                    texture.Apply(true, false);
                }
                Logger.LogMessage("[SalaPreta] Textura 1K carregada: " + relativePath);
                _loadedTextures[key] = texture;
                return texture;
            }
            catch (Exception e)
            {
                Logger.LogWarning("[SalaPreta] Falha ao carregar " + relativePath + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills a MeadowSegments-square texture from two Perlin layers and a sine banding. The
        /// coarse layer scales coordinates by 0.018 and the fine layer by 0.085. The crack term
        /// uses coarse noise to bend its bands, and the seed shifts both noise lookups, so each
        /// seed gives its own pattern.
        /// </summary>
        Texture2D CreateFrozenTexture(Color tint, int seed, bool snowy)
        {
            Texture2D texture = Own(new Texture2D(MeadowSegments, MeadowSegments,
                TextureFormat.RGBA32, true));
            texture.name = snowy ? "Codex_Textura_Neve" : "Codex_Textura_Gelo";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;

            // Seed 3 gives offsets 41.13 and 23.79. The fine lookup swaps them, so the two layers
            // do not line up.
            float offset = seed * 13.71f;
            float offset2 = seed * 7.93f;
            for (int y = 0; y < MeadowSegments; y++)
            {
                for (int x = 0; x < MeadowSegments; x++)
                {
                    float coarse = Mathf.PerlinNoise(offset + x * 0.018f, offset2 + y * 0.018f);
                    float fine = Mathf.PerlinNoise(offset2 + x * 0.085f, offset + y * 0.085f);
                    float crack = Mathf.Abs(Mathf.Sin((x * 0.78f + y + coarse * 36f + seed) * 0.075f));
                    // Only crack values above 0.91 form lines, fully at 0.985, so the fractures
                    // are thin. Fine noise then scales them between 45% and 100%.
                    float fractureMask = Mathf.SmoothStep(0.91f, 0.985f, crack)
                        * (0.45f + fine * 0.55f);
                    float variation = (coarse - 0.5f) * 0.30f + (fine - 0.5f) * 0.10f;
                    // Variation spans about -0.20 to +0.20, so the tint is scaled between roughly
                    // 0.68 and 1.08.
                    Color color = tint * (0.88f + variation);

                    if (snowy)
                    {
                        float compacted = Mathf.SmoothStep(0.38f, 0.72f, coarse);
                        // Snow is whitened more where coarse noise is high: by 20% when coarse is
                        // under 0.38 and by 52% above 0.72. Cracks get a pale blue.
                        color = Color.Lerp(color * 0.90f, Color.white, 0.20f + compacted * 0.32f);
                        color = Color.Lerp(color, new Color(0.50f, 0.69f, 0.79f), fractureMask * 0.34f);
                    }
                    else
                    {
                        // Ice cracks darken toward deep blue, and high fine-noise spots turn
                        // toward pale clear ice.
                        color = Color.Lerp(color, new Color(0.025f, 0.13f, 0.24f), fractureMask * 0.72f);
                        float clearIce = Mathf.SmoothStep(0.72f, 0.94f, fine);
                        color = Color.Lerp(color, new Color(0.76f, 0.94f, 1f), clearIce * 0.34f);
                    }
                    color.a = 1f;
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// Lays down a snow base, 23 ice patches, the road, four mountains, ridges, glaciers,
        /// caverns, an outpost, the snowfall and three lights, all placed relative to
        /// IceDistrictCenter.
        /// </summary>
        void CreateFrozenDistrict(Material ice, Material deepIce, Material snow, Material frost, Material glow)
        {
            CreateIrregularGround("Solo_Neve_Continuo", IceDistrictCenter + Vector3.up * 0.08f,
                61.0f, 58.0f, snow, 5100, true, 34);

            Material[] patterns = { frost, snow, frost, ice, snow };
            // The fixed seed 5301 gives the same patch layout on every run.
            Random random = new Random(5301);
            for (int i = 0; i < 23; i++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                float distance = 8f + (float)random.NextDouble() * 43f;
                // Patches fall 8 to 51 units from the center. Heights cycle 0.105, 0.111, 0.117
                // with i % 3, so overlapping patches do not share a plane.
                Vector3 point = IceDistrictCenter + new Vector3(
                    Mathf.Sin(angle) * distance, 0.105f + (i % 3) * 0.006f,
                    Mathf.Cos(angle) * distance);
                float rx = 4f + (float)random.NextDouble() * 8.5f;
                float rz = 3f + (float)random.NextDouble() * 6.5f;
                CreateIrregularGround("Mancha_Gelo_" + i, point, rx, rz,
                    patterns[i % patterns.Length], 5400 + i * 31, false, 13 + i % 5);
            }

            CreateFrozenRoad(ice, snow, glow);
            CreateIceMountain(IceDistrictCenter + new Vector3(-45f, 0f, 43f), 17f, 22f, ice, snow, 12f);
            CreateIceMountain(IceDistrictCenter + new Vector3(43f, 0f, 40f), 20f, 28f, deepIce, frost, -18f);
            CreateIceMountain(IceDistrictCenter + new Vector3(49f, 0f, -35f), 15f, 20f, ice, snow, 31f);
            CreateIceMountain(IceDistrictCenter + new Vector3(-42f, 0f, -40f), 13f, 17f, deepIce, frost, -34f);
            CreateIceWalls(ice, deepIce, frost);
            CreateGlacierField(ice, deepIce, snow, frost);
            CreateIceCaverns(ice, deepIce, frost);
            CreateFrozenOutpost(deepIce, snow, frost, glow);
            CreateSnowField(IceDistrictCenter + new Vector3(0f, 19f, 0f));

            CreateLight("Gelo_Luz_Oeste", IceDistrictCenter + new Vector3(-30f, 7f, 2f),
                new Color(0.36f, 0.70f, 1f), 35f, 0.92f);
            CreateLight("Gelo_Luz_Leste", IceDistrictCenter + new Vector3(31f, 8f, 13f),
                new Color(0.48f, 0.80f, 1f), 38f, 1.00f);
            CreateLight("Gelo_Luz_Norte", IceDistrictCenter + new Vector3(2f, 7f, 37f),
                new Color(0.65f, 0.86f, 1f), 32f, 0.80f);
            Logger.LogMessage("[SalaPreta] Distrito glacial criado em " + FormatVector(IceDistrictCenter));
        }

        /// <summary>
        /// Runs a 12-wide ice slab from near the room to the district's west side, with a snow
        /// strip and eight glowing markers on top. All of them take the same rotation.
        /// </summary>
        void CreateFrozenRoad(Material ice, Material snow, Material glow)
        {
            Vector3 start = RoomCenter + new Vector3(58f, 0f, 43f);
            Vector3 end = IceDistrictCenter + new Vector3(-54f, 0f, -20f);
            Vector3 flat = end - start;
            float length = flat.magnitude;
            Vector3 center = (start + end) * 0.5f;

            GameObject road = CreateCube("Estrada_Congelada", center + Vector3.up * 0.06f,
                new Vector3(12f, 0.14f, length), ice, true);
            // LookRotation turns the cube's Z axis along the road, which is why the road length
            // goes in the Z scale.
            road.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            GameObject compacted = CreateCube("Estrada_Neve_Central",
                center + Vector3.up * 0.145f, new Vector3(4.2f, 0.03f, length - 1f), snow, false);
            compacted.transform.rotation = road.transform.rotation;

            for (int i = 0; i < 8; i++)
            {
                // Markers sit at the middle of eight equal parts, t = 0.0625, 0.1875 and so on up
                // to 0.9375, so none lands on an end.
                float t = (i + 0.5f) / 8f;
                Vector3 marker = Vector3.Lerp(start, end, t) + Vector3.up * 0.18f;
                GameObject post = CreateCube("Marco_Estrada_Gelo_" + i, marker,
                    new Vector3(0.22f, 0.12f, 2.6f), glow, false);
                post.transform.rotation = road.transform.rotation;
            }
        }

        /// <summary>
        /// Places one main jagged mass and four spurs around it, and covers each with fitted snow
        /// at 0.43.
        /// </summary>
        void CreateIceMountain(Vector3 origin, float radius, float height, Material rock,
            Material cap, float yaw)
        {
            // Derives a per-mountain variant from position and yaw. Origin x 10, z 0 and yaw 12
            // give 70 + 156 = 226.
            int variant = Mathf.Abs(Mathf.RoundToInt(origin.x * 7f + origin.z * 11f + yaw * 13f));
            ApplyFittedSnow(CreateJaggedIceMass("Montanha_Gelo_Principal", origin, radius, height,
                rock, variant, true), cap, 0.43f);
            for (int i = 0; i < 4; i++)
            {
                // Spurs are spread at yaw+48, +135, +222 and +309 degrees. Alternating spurs sit
                // at 28% or 44% of the radius, and their height is 55% or 68% of the main one.
                float angle = (yaw + 48f + i * 87f) * Mathf.Deg2Rad;
                float offset = radius * (0.28f + (i % 2) * 0.16f);
                Vector3 spur = new Vector3(Mathf.Sin(angle) * offset, 0f, Mathf.Cos(angle) * offset);
                ApplyFittedSnow(CreateJaggedIceMass("Montanha_Gelo_Espora_" + i,
                    origin + spur, radius * (0.42f + (i % 3) * 0.07f),
                    height * (0.55f + (i % 2) * 0.13f), rock, variant + 31 + i * 17, true),
                    cap, 0.43f);
            }
        }

        /// <summary>
        /// Builds a north ridge of nine masses spaced 10.5 apart in x, and an east ridge of seven
        /// masses spaced 12.5 apart in z. Sine and cosine terms wobble each line off straight.
        /// </summary>
        void CreateIceWalls(Material ice, Material deepIce, Material frost)
        {
            for (int i = 0; i < 9; i++)
            {
                float x = -42f + i * 10.5f;
                // i*7%5 cycles 0,2,4,1,3, giving base heights 7 to 14.2 before the +4 below. The
                // east ridge's i*5%4 gives 0,1,2,3, for 6 to 12.6 before +5.
                float height = 7f + (i * 7 % 5) * 1.8f;
                CreateJaggedIceMass("Crista_Gelo_Norte_" + i,
                    IceDistrictCenter + new Vector3(x, 0f, 51.5f + Mathf.Sin(i * 1.8f) * 1.8f),
                    7f + i % 3, height + 4f, (i % 3 == 0) ? frost : ice, 710 + i * 29, true);
            }
            for (int i = 0; i < 7; i++)
            {
                float z = -38f + i * 12.5f;
                float height = 6f + (i * 5 % 4) * 2.2f;
                CreateJaggedIceMass("Crista_Gelo_Leste_" + i,
                    IceDistrictCenter + new Vector3(54f + Mathf.Cos(i * 1.4f) * 1.7f, 0f, z),
                    7.5f + (i % 2) * 1.4f, height + 5f, (i % 2 == 0) ? deepIce : ice, 910 + i * 37, true);
            }
        }

        /// <summary>
        /// Six snow-capped glacier masses sit at fixed offsets, and 14 tilted ice crystals are
        /// spread by the golden angle.
        /// </summary>
        void CreateGlacierField(Material ice, Material deepIce, Material snow, Material frost)
        {
            Vector3[] offsets = {
                new Vector3(-31f, 0f, 18f), new Vector3(-18f, 0f, 34f),
                new Vector3(23f, 0f, 31f), new Vector3(37f, 0f, 4f),
                new Vector3(31f, 0f, -23f), new Vector3(-24f, 0f, -31f)
            };
            Material[] glaciers = { ice, frost, deepIce };
            for (int i = 0; i < offsets.Length; i++)
            {
                float height = 3f + (i % 3) * 1.6f;
                Vector3 center = IceDistrictCenter + offsets[i];
                GameObject mass = CreateJaggedIceMass("Geleira_Irregular_" + i,
                    center, 5f + (i % 2) * 1.2f, height + 3f,
                    glaciers[i % glaciers.Length], 1200 + i * 43, true);
                ApplyFittedSnow(mass, snow, 0.43f);
            }

            for (int i = 0; i < 14; i++)
            {
                // Stepping 137.5 degrees spreads the crystals evenly around the center, and the
                // radius cycles 13, 19, 25, 31 and 37.
                float angle = i * 137.5f * Mathf.Deg2Rad;
                float radius = 13f + (i % 5) * 6f;
                Vector3 position = IceDistrictCenter + new Vector3(Mathf.Sin(angle) * radius,
                    0.1f, Mathf.Cos(angle) * radius);
                // Each crystal leans about 0.22 sideways, in a direction turned 0.7 radians from
                // its placement angle.
                Vector3 up = new Vector3(Mathf.Sin(angle + 0.7f) * 0.22f,
                    1f, Mathf.Cos(angle + 0.7f) * 0.22f).normalized;
                CreateIceSpike("Cristal_Gelo_" + i, position, 0.85f + (i % 3) * 0.24f,
                    4.5f + (i % 4) * 1.7f, up, (i % 3 == 0) ? frost : ice, 1700 + i * 19, true);
            }
        }

        /// <summary>
        /// Two leaning spikes form the arch's legs, and an eroded wall bridges them along nine
        /// sample points. Seven stalactites hang from that bridge, and 26 stalagmites ring the
        /// district.
        /// </summary>
        void CreateIceCaverns(Material ice, Material deepIce, Material frost)
        {
            Vector3 area = IceDistrictCenter + new Vector3(17f, 0f, 20f);
            CreateIceSpike("Arco_Gelo_E", area + new Vector3(-7f, 0.1f, 0f), 3.8f, 13f,
                new Vector3(0.48f, 0.86f, 0.05f).normalized, deepIce, 2101, true);
            CreateIceSpike("Arco_Gelo_D", area + new Vector3(7f, 0.1f, 0f), 3.5f, 12.5f,
                new Vector3(-0.50f, 0.86f, -0.04f).normalized, ice, 2102, true);

            Vector3[] samples = new Vector3[9];
            for (int i = 0; i < samples.Length; i++)
            {
                // The samples run in x from -4.2 to 4.2, 1.05 apart. Their height rises from 8 at
                // the ends to 9.2 at the middle sample.
                samples[i] = new Vector3(-4.2f + i * 1.05f,
                    8f + Mathf.Sin(i / 8f * Mathf.PI) * 1.2f, 0f);
            }
            CreateErodedWall("Ponte_Rocha_Caverna", area, samples, 2.1f,
                deepIce, frost, 2110);

            for (int i = 0; i < 7; i++)
            {
                // Turns a distance along the bridge, 0.6 to 7.8, into a fractional sample index by
                // dividing by the 1.05 spacing. For i = 0 that is 0.571, which lerps 57% from
                // sample 0 to 1. For i = 6 it is 7.43, so segment 7 is the highest used and
                // segment + 1 stays within the nine samples.
                float localSample = (0.6f + i * 1.2f) / (samples.Length > 1 ? 1.05f : 1f);
                int segment = Mathf.FloorToInt(localSample);
                Vector3 point = area + Vector3.Lerp(samples[segment], samples[segment + 1],
                    localSample - segment) + Vector3.up * 0.08f;
                CreateIceSpike("Estalactite_Arco_" + i, point, 0.40f + (i % 3) * 0.13f,
                    2.1f + (i % 4) * 0.72f,
                    new Vector3(i % 2 == 0 ? 0.08f : -0.10f, -1f, 0.04f).normalized,
                    (i % 2 == 0) ? frost : ice, 2200 + i, true);
            }

            for (int i = 0; i < 26; i++)
            {
                float angle = (i * 137.5f + 19f) * Mathf.Deg2Rad;
                // Stalagmites ring the district at 28 to 49 units. The material is frost when i %
                // 3 is 0, otherwise ice for even i and deep ice for odd i.
                float radius = 28f + (i % 6) * 4.2f;
                Vector3 point = IceDistrictCenter + new Vector3(Mathf.Sin(angle) * radius,
                    0.08f, Mathf.Cos(angle) * radius);
                Vector3 up = new Vector3(Mathf.Sin(angle * 1.7f) * 0.18f,
                    1f, Mathf.Cos(angle * 1.3f) * 0.18f).normalized;
                Material material = (i % 3 == 0) ? frost : (i % 2 == 0) ? ice : deepIce;
                CreateIceSpike("Estalagmite_Gelo_" + i, point,
                    0.45f + (i % 4) * 0.18f, 2.5f + (i % 6) * 0.95f, up, material,
                    2400 + i * 11, true);
            }
        }

        /// <summary>
        /// Places a snow platform, a shelter, a small glowing mass, a light and particles around
        /// one point southwest of the district center.
        /// </summary>
        void CreateFrozenOutpost(Material deepIce, Material snow, Material frost, Material glow)
        {
            Vector3 center = IceDistrictCenter + new Vector3(-6f, 0f, -7f);
            CreateCube("Posto_Gelo_Base", center + new Vector3(0f, 0.25f, 0f),
                new Vector3(24f, 0.5f, 18f), snow, true);
            CreateOrganicFrozenShelter(center, deepIce, snow, frost);
            CreateJaggedIceMass("Posto_Gelo_Fogueira_Fria", center + new Vector3(0f, 0.50f, 1.3f),
                0.85f, 1.15f, glow, 2920, false);
            CreateLight("Posto_Gelo_Luz", center + new Vector3(0f, 2.0f, 1.3f),
                new Color(0.38f, 0.76f, 1f), 17f, 1.25f);
            CreatePortalParticles("Posto_Gelo_Particulas", center + new Vector3(0f, 0.6f, 1.3f), true);
        }

        /// <summary>
        /// Emits snow from a 108 by 92 box 19 units above the district center. The 90-degree X
        /// rotation turns the box flat and points emission downward. World-space simulation keeps
        /// flakes where they spawned if the object moves.
        /// </summary>
        void CreateSnowField(Vector3 position)
        {
            GameObject snow = new GameObject("Nevasca_Distrito_Glacial");
            snow.transform.SetParent(_roomRoot.transform, true);
            snow.transform.position = position;
            snow.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ParticleSystem particles = snow.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 24.0f;
            main.startSpeed = 0.85f;
            // With a 0.85 start speed and 24 s lifetime, a flake travels about 20 units, close to
            // the 19-unit drop, while drifting 0.12 in x and -0.10 in z per second.
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.14f);
            main.startColor = new Color(0.88f, 0.96f, 1f, 0.78f);
            main.maxParticles = 1100;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = MechanicalArenaRadius;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(108f, 92f, 1f);
            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 0.12f;
            velocity.y = 0f;
            velocity.z = -0.10f;
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient alpha = new Gradient();
            // Alpha fades in over the first 12% of life, eases to 0.65 by 80%, and fades out at
            // the end.
            alpha.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.75f, 0.12f),
                        new GradientAlphaKey(0.65f, 0.8f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = alpha;
            ParticleSystemRenderer renderer = snow.GetComponent<ParticleSystemRenderer>();
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            // If the legacy particle shader is not found, the renderer keeps its default material
            // and the round texture is not used.
            if (renderer != null && shader != null)
            {
                Material material = Own(new Material(shader));
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
                material.mainTexture = CreateRoundSnowTexture();
                renderer.material = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            particles.Play();
        }

        /// <summary>
        /// Draws a MeadowRings-square round flake. The center pixel has distance 0, and the middle
        /// of each edge has distance 1.
        /// </summary>
        Texture2D CreateRoundSnowTexture()
        {
            Texture2D texture = Own(new Texture2D(MeadowRings, MeadowRings,
                TextureFormat.RGBA32, false));
            texture.name = "Codex_Floco_Neve_Redondo";
            // Clamp keeps the opaque center from wrapping into the faded border.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            float center = (MeadowRings - 1) * 0.5f;
            for (int y = 0; y < MeadowRings; y++)
            {
                for (int x = 0; x < MeadowRings; x++)
                {
                    float nx = (x - center) / center;
                    float ny = (y - center) / center;
                    float distance = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha stays 1 out to 58% of the radius and falls smoothly to 0 at the edge.
                    // Corners beyond distance 1 stay transparent.
                    float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 1f, distance));
                    // Brightness goes from 1.0 at the center to 0.86 at the rim, with blue held at
                    // 1 for a cool tint.
                    float brightness = 0.86f + (1f - Mathf.Clamp01(distance)) * 0.14f;
                    texture.SetPixel(x, y, new Color(brightness, brightness, 1f, alpha));
                }
            }
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Looks up one rock-like and one cargo-like native mesh and places four copies of each at
        /// fixed offsets from RoomCenter. A kind with no match is skipped.
        /// </summary>
        void CreateNativeDecor()
        {
            MeshFilter rock = FindNativeMesh("rock", "stone", "boulder");
            MeshFilter crate = FindNativeMesh("crate", "barrel", "box", "cart");

            Vector3[] rockOffsets = {
                new Vector3(-52f, 0f, -48f), new Vector3(53f, 0f, -43f),
                new Vector3(-55f, 0f, 44f), new Vector3(52f, 0f, 50f) };
            Vector3[] cargoOffsets = {
                new Vector3(-30f, 0f, -49f), new Vector3(31f, 0f, -47f),
                new Vector3(-31f, 0f, 47f), new Vector3(32f, 0f, 45f) };
            CloneNativeMesh(rock, rockOffsets, "Pedra_Nativa");
            CloneNativeMesh(crate, cargoOffsets, "Objeto_Nativo");
        }

        /// <summary>
        /// Uses the cached _nativeMeshes array when set, or scans the scene. It returns the first
        /// mesh outside _roomRoot with a material whose largest world size is 0.35 to 8 units and
        /// whose name text holds any key, or null.
        /// </summary>
        MeshFilter FindNativeMesh(params string[] keys)
        {
            MeshFilter[] meshes = _nativeMeshes ?? UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            foreach (MeshFilter candidate in meshes)
            {
                if (candidate == null || candidate.sharedMesh == null
                    || candidate.transform.IsChildOf(_roomRoot.transform)) continue;
                MeshRenderer renderer = candidate.GetComponent<MeshRenderer>();
                if (renderer == null || renderer.sharedMaterial == null) continue;
                Vector3 scale = candidate.transform.lossyScale;
                // Scale is made absolute, so mirrored objects still give a positive size.
                Vector3 size = Vector3.Scale(candidate.sharedMesh.bounds.size,
                    new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                float largestDimension = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (largestDimension < 0.35f || largestDimension > 8f) continue;
                string text = (candidate.name + " " + renderer.sharedMaterial.name).ToLowerInvariant();
                foreach (string key in keys)
                {
                    if (text.Contains(key)) return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// The copies reuse the source's shared mesh and materials. The source's renderer is
        /// already known to exist because FindNativeMesh checks it.
        /// </summary>
        void CloneNativeMesh(MeshFilter source, Vector3[] offsets, string name)
        {
            if (source == null) return;
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            Vector3 baseScale = source.transform.lossyScale;
            baseScale = new Vector3(Mathf.Abs(baseScale.x), Mathf.Abs(baseScale.y), Mathf.Abs(baseScale.z));
            for (int i = 0; i < offsets.Length; i++)
            {
                GameObject instance = new GameObject(name + "_" + i);
                instance.transform.SetParent(_roomRoot.transform, true);
                // Copies grow by 8% each: 0.85, 0.93, 1.01 and 1.09 of the source's world scale.
                instance.transform.localScale = baseScale * (0.85f + i * 0.08f);
                // Lifts each copy so the mesh's lowest point rests at the offset height. With
                // bounds min.y of -0.5 and Y scale 2, the copy is raised by 1.
                float yOffset = source.sharedMesh.bounds.min.y * instance.transform.localScale.y;
                instance.transform.position = RoomCenter + offsets[i] - Vector3.up * yOffset;
                // Yaw steps 71 degrees from 37, giving 37, 108, 179 and 250, so the copies face
                // different ways.
                instance.transform.rotation = Quaternion.Euler(0f, 37f + i * 71f, 0f);
                instance.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                instance.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            Logger.LogMessage("[SalaPreta] Decoracao nativa reutilizada: " + source.name);
        }
    }
}
