/*
 * Holds the fixed layout data for this part of the plugin: lots, paths, houses, and anchor
 * positions expressed as offsets from RoomCenter. It also builds the west field, a chunked
 * heightfield terrain running west from local x -250. CreateWestField computes one shared triangle
 * index list and one material, then generates each chunk's vertices, UVs and analytic normals from
 * WestFieldHeight. Each chunk gets a renderer and a collider and is parented under _roomRoot, so
 * _roomRoot must exist first. CreateVisualFinishing adds rubble masses, and
 * CreateWestFieldBoundaries adds invisible walls around the field.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        readonly Dictionary<string, Mesh> _cottageMeshes = new Dictionary<string, Mesh>();
        string _builtScene = string.Empty;
        readonly Dictionary<string, Texture2D> _loadedTextures = new Dictionary<string, Texture2D>();
        readonly List<SceneryEntry> _placedScenery = new List<SceneryEntry>();
        internal static readonly Vector2[] FendaCrystalLots = new[]
        {
            new Vector2(-29f, -21f), new Vector2(30f, -17f), new Vector2(-34f, 4f), new Vector2(32f, 7f),
            new Vector2(-29f, 25f), new Vector2(30f, 30f), new Vector2(9f, 39f), new Vector2(-12f, 38f),
            new Vector2(-40f, 40f), new Vector2(-8f, -18f), new Vector2(10f, -22f)
        };
        /// <summary>
        /// Entries 2 to 6 end at the z and w values that match the five FendaHouses positions in
        /// order.
        /// </summary>
        static readonly Vector4[] FendaPaths =
        {
            new Vector4(0f, -31f, 0f, 5f), new Vector4(0f, 5f, -20f, -14f), new Vector4(0f, 10f, 21f, -12f),
            new Vector4(-2f, 16f, -22f, 12f), new Vector4(3f, 18f, 21f, 17f), new Vector4(0f, 18f, 0f, 34f),
            new Vector4(-9f, 16f, -34f, 37f), new Vector4(9f, 18f, 38f, 43f)
        };
        internal static readonly Vector4[] FendaTreeLots =
        {
            new Vector4(-35f, -24f, 5.7f, 23f), new Vector4(35f, -25f, 5f, 152f),
            new Vector4(-41f, 16f, 6.2f, 247f), new Vector4(39f, 24f, 5.5f, 83f), new Vector4(-15f, 43f, 4.8f, 194f)
        };
        internal static readonly Vector3 MechanicalArenaLocal = new Vector3(-1800f, 0f, 78f);
        internal static readonly Vector3 NewBiomePortalLocal = new Vector3(-1500f, 0f, -130f);
        /// <summary>
        /// Vector3.back is (0,0,-1), so arrival is 5 units toward -z from the portal, at (-1500, 0,
        /// -135).
        /// </summary>
        internal static readonly Vector3 NewBiomeArrivalLocal = NewBiomePortalLocal + Vector3.back * 5f;
        internal static readonly Vector3 NewBiomeMarkerLocal = NewBiomePortalLocal + new Vector3(7f, 0f, 11f);
        internal static readonly Vector3 EntrancePosition = new Vector3(1783f, 5.1f, 1796.7f);
        internal static readonly Vector3 ReturnPosition = new Vector3(1783f, 5.7f, 1792.8f);
        internal static readonly Vector3 RoomCenter = new Vector3(1783f, 255f, 1796.7f);
        /// <summary>
        /// Resolves to (1783, 256.25, 1764.7): 1.25 above the room floor height and 32 units south.
        /// </summary>
        internal static readonly Vector3 RoomSpawn = RoomCenter + new Vector3(0f, 1.25f, -32f);
        internal static readonly Vector3 IceDistrictCenter = RoomCenter + new Vector3(122f, 0f, 62f);
        internal static readonly Vector3 NewAreaLocal = new Vector3(-850f, 0f, -100f);
        internal static readonly Vector3 NewAreaArrivalLocal = NewAreaLocal + new Vector3(0f, 0f, -5f);
        internal static readonly Vector3 NewAreaStoneLocal = NewAreaLocal + new Vector3(5f, 0f, 4f);
        internal static readonly float[] NewAreaEntranceOffsets = { 7f, -7f, 10f, -10f };
        internal static readonly Vector3 MechanicalAreaLocal = new Vector3(-1800f, 0f, 30f);
        internal static readonly Vector3 MechanicalArrivalLocal = MechanicalAreaLocal + Vector3.back * 5f;
        internal static readonly Vector3 MechanicalLandmarkLocal = MechanicalAreaLocal + new Vector3(0f, 0f, 81f);
        /// <summary>
        /// Resolves to (-850, 0, -76).
        /// </summary>
        internal static readonly Vector3 FendaLocal = NewAreaLocal + new Vector3(0f, 0f, 24f);
        internal static readonly FendaHouse[] FendaHouses =
        {
            new FendaHouse("timber", -20f, -14f, 25f, 1.35f, false),
            new FendaHouse("stone", 21f, -12f, -35f, 1.45f, false),
            new FendaHouse("stone", -22f, 12f, -15f, 1.25f, true),
            new FendaHouse("timber", 21f, 17f, -155f, 1.4f, true),
            new FendaHouse("timber", 0f, 34f, 180f, 1.45f, false)
        };

        void CreateVisualFinishing(Material stone, Material darker, Material snow, Material frost)
        {
            // Four rubble anchors, mirrored across x = 0.
            Vector3[] entulhos =
            {
                new Vector3(-39f, 0f, -31f), new Vector3(39f, 0f, -31f),
                new Vector3(-43f, 0f, 25f), new Vector3(43f, 0f, 25f)
            };
            // Builds 4 masses per anchor, 16 in all. j spaces them 2.4 apart from x -3.8 to 3.4,
            // odd j shifts z by .15 and is drawn larger with the darker material, and each seed is
            // unique, for example i = 1, j = 2 gives 21013.
            for (int i = 0; i < entulhos.Length; i++)
                for (int j = 0; j < 4; j++)
                    CreateJaggedIceMass("Acabamento_Entulho_Ruina_" + i + "_" + j,
                        RoomCenter + entulhos[i] + new Vector3(-3.8f + j * 2.4f, 0.44f, 3.1f + (j % 2) * 0.15f),
                        0.28f + (j % 2) * 0.14f, 0.25f + (j % 3) * 0.1f,
                        j % 2 == 0 ? stone : darker, 21000 + i * 11 + j, false);
            base.Logger.LogMessage("[SalaPreta] Entulho nas ruinas organicas; detalhes sem colisores.");
        }
        /// <summary>
        /// True for local x strictly between -2270 and 270 with |z| below 270.
        /// </summary>
        internal static bool InPocketFootprint(Vector3 local) { return local.x > -2270f && local.x < 270f && Mathf.Abs(local.z) < 270f; }

        // Geometria de alta resolucao para imediatamente oeste do portao da ilha norte.
        static float WestFieldHeight(float x, float z)
        {
            // gate is the distance west of x = -250; east of that line it is negative and Clamp01
            // turns it into zero blend.
            float gate = -250f - x;
            // The raised terrain fades in smoothly over the first 90 units, reaching full height
            // at x = -340.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(gate / 90f));
            float broad = 1.15f * Mathf.Sin(gate / 147f + z / 263f) +
                0.65f * Mathf.Cos(z / 91f - gate / 311f) + 0.35f * Mathf.Sin(gate / 51f + z / 107f);
            // Where blend is 1, the broad waves (amplitude sum 2.15) keep the lift between .15 and
            // 4.45 above FendaTerrainProfile.Relief.
            return 0.025f + blend * (2.30f + broad) + FendaTerrainProfile.Relief(x, z);
        }
        static Vector3[] WestFieldVertices(int column, int row)
        {
            // A grid of WestFieldCells cells needs WestFieldCells + 1 vertices per side. Vertices
            // are spaced 5 units apart, with x decreasing as xi grows.
            int side = WestFieldCells + 1;
            Vector3[] vertices = new Vector3[side * side];
            for (int zi = 0; zi < side; zi++)
            {
                for (int xi = 0; xi < side; xi++)
                {
                    float x = -250f - column * WestFieldChunkSize - xi * 5f;
                    float z = -250f + row * WestFieldChunkSize + zi * 5f;
                    vertices[zi * side + xi] = new Vector3(x, WestFieldHeight(x, z), z);
                }
            }
            return vertices;
        }
        static int[] WestFieldTriangles()
        {
            int side = WestFieldCells + 1, index = 0, cells = WestFieldCells;
            int[] triangles = new int[cells * cells * 6];
            for (int zi = 0; zi < cells; zi++)
            {
                for (int xi = 0; xi < cells; xi++)
                {
                    // a and b are neighbours along x, and d and c are the same pair one row along
                    // z. Each cell is split along the a–c diagonal into two triangles.
                    int a = zi * side + xi, b = a + 1, c = b + side, d = a + side;
                    triangles[index++] = a; triangles[index++] = b; triangles[index++] = c;
                    triangles[index++] = a; triangles[index++] = c; triangles[index++] = d;
                }
            }
            return triangles;
        }
        static Vector3 WestFieldNormal(Vector3 point)
        {
            // Central differences over a 1-unit span give the height change per unit directly. The
            // name left samples x + .5 and right samples x - .5.
            float left = WestFieldHeight(point.x + .5f, point.z), right = WestFieldHeight(point.x - .5f, point.z);
            float up = WestFieldHeight(point.x, point.z + .5f), down = WestFieldHeight(point.x, point.z - .5f);
            // (-dh/dx, 1, -dh/dz) normalised is the heightfield's surface normal. Computing it
            // analytically matches seamlessly across chunk borders, which per-mesh
            // RecalculateNormals would not.
            return new Vector3(-(left - right), 1f, -(up - down)).normalized;
        }

        Texture2D WestFieldMacroTexture()
        {
            Texture2D texture = Own(new Texture2D(1024, 1024, TextureFormat.RGB24, true));
            texture.name = "Campo_Oeste_Fenda_Musgo_Terra_Pedra_1K";
            Color[] pixels = new Color[1024 * 1024];
            for (int yy = 0; yy < 1024; yy++)
            {
                for (int xx = 0; xx < 1024; xx++)
                {
                    // u and v run from 0 to just under 256 over the texture and only scale the
                    // Perlin lookups.
                    float u = xx * 256f / 1024f, v = yy * 256f / 1024f;
                    float broad = Mathf.PerlinNoise(u / 31f + 12.7f, v / 51f + 8.4f);
                    float detail = Mathf.PerlinNoise(u / 9f + 35.3f, v / 19f + 18.2f);
                    // Broad noise dominates the mix, 80 to 20, between a grey-green and a tan.
                    Color baseColor = Color.Lerp(new Color(.43f, .49f, .40f), new Color(.59f, .55f, .46f), Mathf.Clamp01(broad * .8f + detail * .2f));
                    // Uses the same mapping as uv2 in CreateWestField, so this texture covers the
                    // whole field exactly once.
                    float worldX = -250f - xx / 1023f * WestFieldLength, worldZ = -250f + yy / 1023f * WestFieldWidth;
                    float field = FendaTerrainProfile.Region(worldX, worldZ);
                    Color sampled = baseColor;
                    if (field > 0f)
                    {
                        float tr, tg, tb; FendaTerrainProfile.Tint(worldX, worldZ, out tr, out tg, out tb);
                        sampled = new Color(tr, tg, tb);
                    }
                    // Unity's Color.Lerp clamps the weight, so region values outside 0..1 still
                    // give valid colours.
                    pixels[yy * 1024 + xx] = Color.Lerp(baseColor, sampled, field);
                }
            }
            // Apply(true, true) rebuilds the mipmaps and then discards the CPU copy, so the pixels
            // cannot be read or rewritten afterwards.
            texture.SetPixels(pixels); texture.Apply(true, true);
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear;
            return texture;
        }
        Material WestFieldFinish()
        {
            Material material = CreateMaterial(Color.white, Color.black);
            material.name = "Campo_Oeste_Grama_Terra_1K";
            material.DisableKeyword("_EMISSION");
            // With scale 1 and uv set to world × .5 in CreateWestField, the grass albedo repeats
            // every 2 units.
            material.mainTexture = LoadTextureAsset("Grass/sparse_grass_diff_1k.jpg", false, false);
            material.mainTextureScale = Vector2.one;
            Texture2D normal = LoadTextureAsset("Grass/sparse_grass_nor_gl_1k.jpg", true, false);
            // The normal map is applied only when it loaded and the shader exposes _BumpMap, so
            // other shaders still get a plain material.
            if (normal != null && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal); material.SetFloat("_BumpScale", .45f);
                material.EnableKeyword("_NORMALMAP");
            }
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .08f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_DetailAlbedoMap"))
            {
                // In the Standard shader, _UVSec = 1 makes the detail map read uv2, the
                // whole-field 0..1 mapping.
                material.SetTexture("_DetailAlbedoMap", WestFieldMacroTexture()); material.SetFloat("_UVSec", 1f);
                // _DETAIL_MULX2 multiplies albedo by twice the detail colour, so mid-grey areas of
                // the macro texture leave the grass unchanged.
                material.EnableKeyword("_DETAIL_MULX2");
            }
            return material;
        }
        void CreateWestField()
        {
            Material material = WestFieldFinish();
            // All chunks share one vertex layout, so a single index list serves every mesh.
            int[] triangles = WestFieldTriangles();
            for (int chunkIndex = 0; chunkIndex < WestFieldColumns; chunkIndex++)
            {
                for (int chunkRow = 0; chunkRow < WestFieldRows; chunkRow++)
                {
                    Vector3[] world = WestFieldVertices(chunkIndex, chunkRow);
                    Vector2[] uv = new Vector2[world.Length], uv2 = new Vector2[world.Length]; Vector3[] normals = new Vector3[world.Length];
                    // uv repeats the grass every 2 units. uv2 runs from 0 at x = -250 to 1 at x =
                    // -250 - WestFieldLength, and across WestFieldWidth in z starting from z =
                    // -250.
                    for (int i = 0; i < world.Length; i++) { uv[i] = new Vector2(world[i].x, world[i].z) * .5f; uv2[i] = new Vector2((-world[i].x - 250f) / WestFieldLength, (world[i].z + 250f) / WestFieldWidth); normals[i] = WestFieldNormal(world[i]); }
                    Mesh mesh = Own(new Mesh { name = "Campo_Oeste_Mesh_" + chunkIndex + "_" + chunkRow });
                    mesh.vertices = world; mesh.uv = uv; mesh.uv2 = uv2; mesh.triangles = triangles; mesh.normals = normals;
                    // Tangents are recalculated after uv and normals are set, because the normal
                    // map needs them.
                    mesh.RecalculateTangents(); mesh.RecalculateBounds();
                    GameObject o = new GameObject("Campo_Oeste_Setor_" + chunkIndex + "_" + chunkRow);
                    o.transform.SetParent(_roomRoot.transform, false);
                    // The parent was set without keeping the world position, then the chunk is
                    // moved to world RoomCenter, so its vertex coordinates act as offsets from the
                    // room centre.
                    o.transform.position = RoomCenter;
                    o.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer renderer = o.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // The collider reuses the render mesh, so the walkable surface matches the
                    // visible heights.
                    MeshCollider mc = o.AddComponent<MeshCollider>();
                    mc.sharedMesh = mesh;
                }
            }
            base.Logger.LogMessage("[SalaPreta] Campo oeste:" + WestFieldLength + "x" + WestFieldWidth + "m," +
                MeadowRings + " setores," + 80000 + " triangulos. NavMesh antigo preservado.");
        }
        void CreateWestFieldBoundaries()
        {
            CreateInvisibleBoundary("Limite_Oeste_Sul", RoomCenter + new Vector3(-250f, 6f, -111f), new Vector3(2f, MechanicalArenaGateAngle, 278f));
            CreateInvisibleBoundary("Limite_Oeste_Norte", RoomCenter + new Vector3(-250f, 6f, 157f), new Vector3(2f, MechanicalArenaGateAngle, 186f));
            float longitudinal = -1250f;
            CreateInvisibleBoundary("Campo_Oeste_Limite_Norte", RoomCenter + new Vector3(longitudinal, 6f, WestFieldWidth / 2f), new Vector3(WestFieldLength, MechanicalArenaGateAngle, 2f));
            CreateInvisibleBoundary("Campo_Oeste_Limite_Sul", RoomCenter + new Vector3(longitudinal, 6f, -WestFieldWidth / 2f), new Vector3(WestFieldLength, MechanicalArenaGateAngle, 2f));
            // Closes the far end at x = -250 - WestFieldLength, where uv2.x reaches 1.
            CreateInvisibleBoundary("Campo_Oeste_Limite_Fim", RoomCenter + new Vector3(-WestFieldLength - 250f, 6f, 0f), new Vector3(2f, MechanicalArenaGateAngle, WestFieldWidth));
        }
    }
}
