/*
 * Builds two settlements under _roomRoot and reworks how some existing room meshes draw. The fenda
 * houses come from the FendaHouses table and the west village from VillageLayout.json and
 * models.json; both place each house by sampling ground heights around its footprint and filling
 * the gap with a stone foundation. CreateWestVillage sets _villageLayout and _villageGround before
 * its surface queries. Without that, TryVillageSurface returns false, the fence throws and
 * AttachVillageResidents ends at once. Two passes, one merging fenda renderers by material and one
 * reprojecting texture coordinates on named architecture meshes, leave colliders as they were.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Merges the visible geometry of fenda objects into one mesh per material, then removes
        /// only the original MeshRenderers. Their GameObjects, MeshFilters and any colliders stay,
        /// so drawing is batched while collisions stay unchanged.
        /// </summary>
        private void CombineFendaVisuals()
        {
            // batches maps each material to every submesh drawn with it; sources records the
            // renderers to destroy after merging.
            var batches = new Dictionary<Material, List<CombineInstance>>();
            var sources = new List<MeshRenderer>();
            Vector3 origin = RoomCenter + FendaLocal;
            // Vertices are expressed relative to origin, and each merged holder is placed at
            // origin without rotation, so the merged geometry lands where the originals were in
            // world space.
            Matrix4x4 toLocal = Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one).inverse;
            foreach (MeshRenderer renderer in _roomRoot.GetComponentsInChildren<MeshRenderer>())
            {
                // A renderer qualifies by its own name prefix or by HasFendaParent on its
                // transform; all others are skipped.
                if (!renderer.name.StartsWith("VilaFenda_", StringComparison.Ordinal) && !HasFendaParent(renderer.transform))
                {
                    continue;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                for (int sub = 0; sub < filter.sharedMesh.subMeshCount; sub++)
                {
                    // When a mesh has more submeshes than materials, the extra submeshes take the
                    // last material; three submeshes with two materials map to indices 0, 1, 1.
                    Material material = materials[Mathf.Min(sub, materials.Length - 1)];
                    List<CombineInstance> list;
                    if (!batches.TryGetValue(material, out list))
                    {
                        list = new List<CombineInstance>();
                        batches.Add(material, list);
                    }
                    list.Add(new CombineInstance
                    {
                        mesh = filter.sharedMesh,
                        subMeshIndex = sub,
                        transform = toLocal * filter.transform.localToWorldMatrix
                    });
                }
                // Only renderers that contributed submeshes are queued for removal; those without
                // a mesh keep drawing.
                sources.Add(renderer);
            }

            int batch = 0;
            foreach (KeyValuePair<Material, List<CombineInstance>> pair in batches)
            {
                var created = new Mesh();
                created.name = "VilaFenda_Visual_Agrupado_" + batch;
                // 32-bit indices let a merged batch exceed the 65535-vertex limit of the default
                // 16-bit format.
                created.indexFormat = IndexFormat.UInt32;
                Mesh combined = Own(created);
                // mergeSubMeshes true collapses the batch into one submesh, matching the single
                // material assigned below, and useMatrices true applies the per-instance
                // transforms.
                combined.CombineMeshes(pair.Value.ToArray(), true, true);
                combined.RecalculateTangents();
                combined.RecalculateBounds();
                // batch increments only after this name is built, so the mesh and holder of one
                // batch share the same index.
                var holder = new GameObject("VilaFenda_Visual_Lote_" + batch++);
                // Keeping the world pose leaves the holder's world rotation at identity, which the
                // origin-relative vertices assume.
                holder.transform.SetParent(_roomRoot.transform, true);
                holder.transform.position = origin;
                holder.AddComponent<MeshFilter>().sharedMesh = combined;
                holder.AddComponent<MeshRenderer>().sharedMaterial = pair.Key;
            }
            foreach (MeshRenderer renderer in sources)
            {
                // Destroying the renderer component alone keeps the MeshFilters and colliders on
                // the source objects.
                UnityEngine.Object.Destroy(renderer);
            }
            Logger.LogMessage("[VilaFenda] Visual agrupado:" + sources.Count + " renderers em " + batches.Count + " lotes por material;fisica preservada.");
        }

        /// <summary>
        /// Generates a square texture MeadowSegments pixels on a side, blending a darker and a
        /// lighter stone colour by tileable Perlin noise plus a fixed speckle pattern.
        /// </summary>
        private Texture2D CreateFendaStoneTexture()
        {
            Texture2D texture = Own(new Texture2D(MeadowSegments, MeadowSegments, TextureFormat.RGB24, true));
            texture.name = "VilaFenda_Pedra_Organica_256";
            var pixels = new Color[MeadowSegments * MeadowSegments];
            for (int row = 0; row < MeadowSegments; row++)
            {
                for (int col = 0; col < MeadowSegments; col++)
                {
                    // u is col/255 and v is row/255, so each weight is 0 at the first column or
                    // row and 1 at index 255.
                    float u = col / 255f;
                    float v = row / 255f;
                    // Blends the noise at the column with the noise shifted back by
                    // MeadowSegments-1 columns; as u rises the shifted sample takes over, so the
                    // left and right edges continue each other under Repeat wrapping.
                    float bottom = Mathf.Lerp(
                        Mathf.PerlinNoise(col * 0.033f, row * 0.033f),
                        Mathf.PerlinNoise((col - MeadowSegments + 1) * 0.033f, row * 0.033f), u);
                    // The same blend taken one period lower in row, so the vertical lerp by v
                    // matches top and bottom edges the same way.
                    float top = Mathf.Lerp(
                        Mathf.PerlinNoise(col * 0.033f, (row - MeadowSegments + 1) * 0.033f),
                        Mathf.PerlinNoise((col - MeadowSegments + 1) * 0.033f, (row - MeadowSegments + 1) * 0.033f), u);
                    float noise = Mathf.Lerp(bottom, top, v);
                    // Modulo 37 gives a repeating speckle; for col 1, row 1 it is (17 + 29) % 37 =
                    // 9, so 9/37 ≈ 0.24.
                    float grain = (col * 17 + row * 29) % 37 / 37f;
                    // Noise carries 86% of the colour weight and grain 14%, so with both at 0.5
                    // the pixel sits halfway between the two colours.
                    pixels[row * MeadowSegments + col] = Color.Lerp(new Color(0.46f, 0.49f, 0.43f), new Color(0.86f, 0.85f, 0.78f), noise * 0.86f + grain * 0.14f);
                }
            }
            texture.SetPixels(pixels);
            // updateMipmaps true fills the mip chain requested in the constructor, and
            // makeNoLongerReadable false keeps the pixels readable on the CPU.
            texture.Apply(true, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }

        /// <summary>
        /// Maps an offset from FendaLocal onto the fenda floor via TryNewAreaFieldFloor. It throws
        /// rather than returning a default, so nothing is placed at an invented height.
        /// </summary>
        private Vector3 FendaPoint(float x, float z)
        {
            Vector3 point;
            if (!TryNewAreaFieldFloor(_fendaGround, FendaLocal + new Vector3(x, 0f, z), out point))
            {
                throw new InvalidOperationException("VilaFenda sem piso real em " + x + "," + z);
            }
            return point;
        }

        /// <summary>
        /// Builds every house in FendaHouses on the fenda floor. All model parts are loaded once;
        /// then each lot gets a stone foundation, its parts under a scaled parent and one box
        /// collider. Ruined lots also lose their roof and get fallen tiles made with the wood
        /// material.
        /// </summary>
        private void CreateFendaHouses(Material stone, Material wood)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "VillageHouses");
            VillageModelList models = VillageData.ReadModels(Path.Combine(folder, "models.json"));
            var meshes = new Dictionary<string, Mesh>();
            var materials = new Dictionary<string, Material>();
            // Every part of every model is loaded even if no lot uses it; Dictionary.Add throws if
            // two parts share a mesh path, so mesh paths must be unique across the file.
            foreach (VillageModel model in models.models)
            {
                foreach (VillageModelPart part in model.parts)
                {
                    Mesh mesh = LoadCottageObj(Path.Combine(folder, part.mesh), false);
                    mesh.RecalculateTangents();
                    meshes.Add(part.mesh, mesh);
                    // Each part gets its own material with the loaded diffuse, plus a normal map
                    // only when the part lists one and the shader has a _BumpMap slot.
                    Material material = CreateMaterial(new Color(0.85f, 0.87f, 0.81f), Color.black);
                    material.DisableKeyword("_EMISSION");
                    material.mainTexture = LoadOrganicTexture(folder, Path.GetFileNameWithoutExtension(part.diffuse), false);
                    if (!string.IsNullOrEmpty(part.normal) && material.HasProperty("_BumpMap"))
                    {
                        material.SetTexture("_BumpMap", LoadOrganicTexture(folder, Path.GetFileNameWithoutExtension(part.normal), true));
                        material.SetFloat("_BumpScale", 0.45f);
                        material.EnableKeyword("_NORMALMAP");
                    }
                    if (material.HasProperty("_Glossiness"))
                    {
                        material.SetFloat("_Glossiness", 0.1f);
                    }
                    materials.Add(part.mesh, material);
                }
            }

            for (int i = 0; i < FendaHouses.Length; i++)
            {
                FendaHouse lot = FendaHouses[i];
                // Lots match models by exact name; an unknown name aborts the build with
                // InvalidDataException after earlier houses already exist.
                VillageModel model = Array.Find(models.models, item => item.name == lot.Model);
                if (model == null)
                {
                    throw new InvalidDataException("Casa desconhecida: " + lot.Model);
                }
                Quaternion rotation = Quaternion.Euler(0f, lot.Yaw, 0f);
                float width = model.width * lot.Scale;
                float depth = model.depth * lot.Scale;
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                // Samples a 3 by 3 grid of floor heights: the centre, edge midpoints and corners
                // of the footprint enlarged by 0.2 per side and turned by the lot's yaw.
                for (int sx = -1; sx <= 1; sx++)
                {
                    for (int sz = -1; sz <= 1; sz++)
                    {
                        // For a 4 by 6 footprint the corner offset before rotation is (±2.2, 0,
                        // ±3.2).
                        Vector3 offset = rotation * new Vector3(sx * (width * 0.5f + 0.2f), 0f, sz * (depth * 0.5f + 0.2f));
                        float height = FendaPoint(lot.X + offset.x, lot.Z + offset.z).y;
                        lowest = Mathf.Min(lowest, height);
                        highest = Mathf.Max(highest, height);
                    }
                }
                Vector3 position = FendaPoint(lot.X, lot.Z);
                // The house base sits 2.5 cm above the highest sample so no corner sinks into
                // rising ground.
                position.y = highest + 0.025f;
                // The foundation spans from 0.18 below the lowest sample up to the house base.
                // With highest 1.0 and lowest 0.6, its top is 1.025, its bottom 0.42, its centre
                // 0.7225 and its height 0.605. It is 0.4 wider and deeper, so it reaches the
                // sampled margin.
                CreateCube("VilaFenda_Fundacao_" + i,
                    new Vector3(position.x, (highest + 0.025f + lowest - 0.18f) * 0.5f, position.z),
                    new Vector3(width + 0.4f, highest + 0.025f - lowest + 0.18f, depth + 0.4f),
                    stone, true).transform.rotation = rotation;

                var house = new GameObject("VilaFenda_Casa_" + i + (lot.Ruined ? "_Danificada" : "_Inteira"));
                house.transform.SetParent(_roomRoot.transform, true);
                house.transform.SetPositionAndRotation(position, rotation);
                // Part meshes stay in model units; lot.Scale scales them and the box collider
                // together.
                house.transform.localScale = Vector3.one * lot.Scale;
                foreach (VillageModelPart part in model.parts)
                {
                    Mesh mesh = meshes[part.mesh];
                    if (lot.Ruined)
                    {
                        // Each ruined lot gets its own trimmed copy per part, unless nothing lies
                        // above the cut.
                        mesh = FendaDamagedRoof(mesh, model.height);
                    }
                    var piece = new GameObject("VilaFenda_Modelo_" + part.mesh);
                    piece.transform.SetParent(house.transform, false);
                    piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                    piece.AddComponent<MeshRenderer>().sharedMaterial = materials[part.mesh];
                }
                BoxCollider box = house.AddComponent<BoxCollider>();
                // The collider is in the house's unscaled local units, so it uses model dimensions
                // with its base at the local origin, and the parent scale enlarges it.
                box.center = new Vector3(0f, model.height * 0.5f, 0f);
                box.size = new Vector3(model.width, model.height, model.depth);
                if (lot.Ruined)
                {
                    // Five tiles lie in a row from X-1.5 to X+0.9 in 0.6 steps, on the -Z side
                    // beyond the scaled depth. This offset is not turned by the yaw, while each
                    // tile's own rotation adds 21 degrees per index.
                    for (int t = 0; t < 5; t++)
                    {
                        Vector3 ground = FendaPoint(lot.X - 1.5f + t * 0.6f, lot.Z - depth * 0.6f - 1f);
                        CreateCube("VilaFenda_Telha_Caida_" + i + "_" + t, ground + Vector3.up * 0.12f,
                            new Vector3(0.3f, 0.16f, 1.5f + t * 0.12f), wood, true).transform.rotation = Quaternion.Euler(4f, lot.Yaw + t * 21, -3f);
                    }
                }
                Logger.LogMessage("[VilaFenda] Casa " + i + " " + lot.Model + " apoiada em " + FormatVector(position));
            }
        }

        /// <summary>
        /// Returns the mesh with every triangle removed whose highest vertex lies above 64% of
        /// height in mesh-local y; with height 5 the cutoff is 3.2.
        /// </summary>
        private Mesh FendaDamagedRoof(Mesh source, float height)
        {
            Vector3[] vertices = source.vertices;
            // triangles holds the indices of all submeshes in one array, read three at a time.
            int[] triangles = source.triangles;
            var kept = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (Mathf.Max(vertices[triangles[i]].y, Mathf.Max(vertices[triangles[i + 1]].y, vertices[triangles[i + 2]].y)) > height * 0.64f)
                {
                    continue;
                }
                kept.Add(triangles[i]);
                kept.Add(triangles[i + 1]);
                kept.Add(triangles[i + 2]);
            }
            // When nothing was cut, the shared source is returned as-is, avoiding a needless copy.
            if (kept.Count == triangles.Length)
            {
                return source;
            }
            // The copy keeps all vertex data; only the index list of submesh 0 is replaced by the
            // kept triangles.
            Mesh damaged = Own(UnityEngine.Object.Instantiate(source));
            damaged.name = "VilaFenda_Telhado_Quebrado_" + source.name;
            damaged.SetTriangles(kept, 0);
            damaged.RecalculateBounds();
            return damaged;
        }

        /// <summary>
        /// Builds the west village from the layout and model files. It validates every lot's model
        /// and records the layout and ground colliders for surface queries. It then places each
        /// house on a foundation sized to the sampled terrain and finishes with the fence.
        /// </summary>
        private void CreateWestVillage(Material stone)
        {
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            VillageLayout layout = VillageData.ReadLayout(Path.Combine(pluginFolder, "VillageLayout.json"));
            string folder = Path.Combine(pluginFolder, "Assets", "VillageHouses");
            VillageModelList models = VillageData.ReadModels(Path.Combine(folder, "models.json"));
            // Checking all lots first means an unknown model name throws before any village object
            // is created.
            foreach (VillageHouseLot lot in layout.houses)
            {
                if (Array.Find(models.models, value => value.name == lot.model) == null)
                {
                    throw new InvalidDataException("Modelo de casa desconhecido: " + lot.model);
                }
            }
            Logger.LogMessage("[Aldeia] JSON validado: " + layout.houses.Length + " casas, " + layout.residents.Length + " moradores, " + models.models.Length + " modelos.");
            // Stored before any surface query, because TryVillageSurface returns false while
            // _villageLayout is null.
            _villageLayout = layout;

            var ground = new List<Collider>();
            // Only colliders named with the west field sector prefix count as ground, so houses
            // and fence pieces built later never catch surface rays.
            foreach (Collider collider in _roomRoot.GetComponentsInChildren<Collider>())
            {
                if (collider.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal))
                {
                    ground.Add(collider);
                }
            }
            _villageGround = ground.ToArray();
            if (_villageGround.Length == 0)
            {
                throw new InvalidDataException("Campo oeste sem colisores para apoiar a aldeia.");
            }
            // Pushes transform changes made earlier in the frame to physics, so the
            // Collider.Raycast calls below see current positions.
            Physics.SyncTransforms();

            var meshes = new Dictionary<string, Mesh>();
            var materials = new Dictionary<string, Material>();
            // Same loading as for the fenda houses, with a white tint, slightly higher gloss and
            // prefixed mesh names; duplicate mesh paths again throw.
            foreach (VillageModel model in models.models)
            {
                foreach (VillageModelPart part in model.parts)
                {
                    Mesh mesh = LoadCottageObj(Path.Combine(folder, part.mesh), false);
                    mesh.name = "Aldeia_" + Path.GetFileNameWithoutExtension(part.mesh);
                    mesh.RecalculateTangents();
                    meshes.Add(part.mesh, mesh);
                    Material material = CreateMaterial(Color.white, Color.black);
                    material.DisableKeyword("_EMISSION");
                    material.mainTexture = LoadOrganicTexture(folder, Path.GetFileNameWithoutExtension(part.diffuse), false);
                    if (material.HasProperty("_Glossiness"))
                    {
                        material.SetFloat("_Glossiness", 0.12f);
                    }
                    if (!string.IsNullOrEmpty(part.normal) && material.HasProperty("_BumpMap"))
                    {
                        material.SetTexture("_BumpMap", LoadOrganicTexture(folder, Path.GetFileNameWithoutExtension(part.normal), true));
                        material.SetFloat("_BumpScale", 0.45f);
                        material.EnableKeyword("_NORMALMAP");
                    }
                    materials.Add(part.mesh, material);
                }
            }

            foreach (VillageHouseLot lot in _villageLayout.houses)
            {
                // This loop needs the model object itself, so it looks the model up again despite
                // the validation above.
                VillageModel model = Array.Find(models.models, value => value.name == lot.model);
                if (model == null)
                {
                    throw new InvalidDataException("Modelo de casa desconhecido: " + lot.model);
                }
                Quaternion rotation = Quaternion.Euler(0f, lot.yaw, 0f);
                float width = model.width * lot.scale;
                float depth = model.depth * lot.scale;
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                for (int sx = -1; sx <= 1; sx++)
                {
                    for (int sz = -1; sz <= 1; sz++)
                    {
                        // Samples a 3 by 3 grid over the yawed footprint enlarged by 0.15 per
                        // side; any sample without ground aborts with InvalidDataException.
                        Vector3 offset = rotation * new Vector3(sx * (width / 2f + 0.15f), 0f, sz * (depth / 2f + 0.15f));
                        Vector3 surface;
                        if (!TryVillageSurface(lot.x + offset.x, lot.z + offset.z, out surface))
                        {
                            throw new InvalidDataException("Casa sem apoio");
                        }
                        lowest = Mathf.Min(lowest, surface.y);
                        highest = Mathf.Max(highest, surface.y);
                    }
                }
                // Lot coordinates are relative to the layout centre, which is relative to
                // RoomCenter; only y comes from the sampled surface. A centre of (10, 20) and a
                // lot at (3, -2) give RoomCenter + (13, y, 18).
                Vector3 position = RoomCenter + new Vector3(_villageLayout.centerX + lot.x, 0f, _villageLayout.centerZ + lot.z);
                position.y = highest + 0.025f;
                // The foundation runs from 0.15 below the lowest sample up to the house base and
                // is 0.3 wider and deeper, matching the sampling margin.
                GameObject foundation = CreateCube("Aldeia_Fundacao",
                    new Vector3(position.x, (highest + 0.025f + lowest - 0.15f) / 2f, position.z),
                    new Vector3(width + 0.3f, highest + 0.025f - lowest + 0.15f, depth + 0.3f),
                    stone, true);
                foundation.transform.rotation = rotation;
                VillageShadowsOff(foundation);

                var house = new GameObject("Aldeia_Casa_" + lot.model);
                // Not keeping the world pose is harmless here, since position, rotation and scale
                // are all assigned right after.
                house.transform.SetParent(_roomRoot.transform, false);
                house.transform.position = position;
                house.transform.rotation = rotation;
                house.transform.localScale = Vector3.one * lot.scale;
                foreach (VillageModelPart part in model.parts)
                {
                    var piece = new GameObject("Aldeia_Modelo_" + part.mesh);
                    piece.transform.SetParent(house.transform, false);
                    piece.AddComponent<MeshFilter>().sharedMesh = meshes[part.mesh];
                    piece.AddComponent<MeshRenderer>().sharedMaterial = materials[part.mesh];
                    // Each part collides with its exact render mesh scaled with the house; every
                    // house using that model shares the mesh.
                    piece.AddComponent<MeshCollider>().sharedMesh = meshes[part.mesh];
                    VillageShadowsOff(piece);
                }
                Logger.LogMessage("[Aldeia] Casa criada: " + lot.model + " em " + FormatVector(position));
            }
            CreateVillageFence();
            Logger.LogMessage("[SalaPreta] Vale Manso construido:5 casas importadas CC0, cerca com entrada leste, centro local(-450,45);200m da passagem oeste. Moradores aguardam SideLoader.");
        }

        /// <summary>
        /// Casts a ray 25 units down from a point 15 units above the layout-relative spot, so
        /// surfaces from 15 above to 10 below RoomCenter's height are found. Colliders are tried in
        /// array order and the first hit wins. False means there is no layout yet or nothing lies
        /// under the point.
        /// </summary>
        private bool TryVillageSurface(float x, float z, out Vector3 point)
        {
            point = Vector3.zero;
            if (_villageLayout == null || _villageGround == null)
            {
                return false;
            }
            Vector3 origin = RoomCenter + new Vector3(_villageLayout.centerX + x, 15f, _villageLayout.centerZ + z);
            foreach (Collider collider in _villageGround)
            {
                RaycastHit hit;
                // Collider.Raycast tests only that collider, so other scene objects cannot block
                // the ray.
                if (collider != null && collider.Raycast(new Ray(origin, Vector3.down), out hit, 25f))
                {
                    point = hit.point;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a point on a 32-step ring around the layout centre, with x scaled by
        /// MechanicalArenaRadius, z by 32, and both by a five-lobed sine wobble. Index 8 gives
        /// angle π/2, wobble 1.022, x ≈ 0 and z ≈ 32.7.
        /// </summary>
        private static Vector3 VillageFencePoint(int index)
        {
            // index % 32 wraps indices, so index 32 returns the same point as index 0.
            float angle = index % 32 * Mathf.PI * 2f / 32f;
            float wobble = 1f + 0.022f * Mathf.Sin(angle * 5f);
            return new Vector3(MechanicalArenaRadius * Mathf.Cos(angle) * wobble, 0f, 32f * Mathf.Sin(angle) * wobble);
        }

        /// <summary>
        /// Turns off shadow casting on the object and every child renderer.
        /// </summary>
        private static void VillageShadowsOff(GameObject item)
        {
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Builds a post-and-rail fence along the VillageFencePoint ring, using a copy of the
        /// supply wood material. Posts stand on the west field surface, and the build throws if any
        /// post has no ground.
        /// </summary>
        private void CreateVillageFence()
        {
            Material supplyWood, supplyOther;
            GetSupplyMaterials(out supplyWood, out supplyOther);
            Material fenceMaterial = Own(new Material(supplyWood));
            fenceMaterial.DisableKeyword("_EMISSION");
            var posts = new Vector3[32];
            // Starting at 1 leaves index 0 without a post. Rails only join each post to the
            // previous one, so nothing links post 31 back to post 1 and the ring has an opening
            // around angle zero.
            for (int i = 1; i < 32; i++)
            {
                Vector3 local = VillageFencePoint(i);
                Vector3 ground;
                if (!TryVillageSurface(local.x, local.z, out ground))
                {
                    throw new InvalidDataException("Cerca sem apoio");
                }
                posts[i] = ground;
                // Post heights vary between about 1.36 and 1.54 by a sine of the index.
                float postHeight = 1.45f + 0.09f * Mathf.Sin(i * 2.3f);
                // The post centre is half its height minus 0.05 above ground, so each post sinks 5
                // cm into the ground.
                VillageShadowsOff(CreateCylinder("Aldeia_Cerca_Poste", ground + Vector3.up * (postHeight / 2f - 0.05f), new Vector3(0.23f, postHeight / 2f, 0.23f), fenceMaterial, true));
                if (i > 1)
                {
                    for (int rail = 0; rail < 2; rail++)
                    {
                        // Two rails per span sit 0.43 and 1.07 above each post's ground point,
                        // following the slope between neighbours.
                        Vector3 start = posts[i - 1] + Vector3.up * (0.43f + rail * 0.64f);
                        Vector3 end = ground + Vector3.up * (0.43f + rail * 0.64f);
                        Vector3 span = end - start;
                        GameObject beam = CreateCylinder("Aldeia_Cerca_Trave", (start + end) / 2f, new Vector3(0.11f, span.magnitude / 2f, 0.11f), fenceMaterial, false);
                        // Turns the cylinder's up axis onto the span so it links both posts; its y
                        // scale is half the span length.
                        beam.transform.rotation = Quaternion.FromToRotation(Vector3.up, span);
                        // The box size is in the beam's scaled local space; with scale (0.11, L/2,
                        // 0.11) it covers about 0.13 by L by 0.13 world units, the whole rail.
                        beam.AddComponent<BoxCollider>().size = new Vector3(1.2f, 2f, 1.2f);
                        VillageShadowsOff(beam);
                    }
                }
            }
        }

        /// <summary>
        /// Coroutine that scans initialized Characters once per second and matches their UID to a
        /// resident in the layout. A matched character gets dialogue, is teleported to its ground
        /// point and receives helper components once. The loop stops when the ready count equals
        /// the resident count or when the scene, room or layout is gone.
        /// </summary>
        private IEnumerator AttachVillageResidents()
        {
            var ready = new HashSet<string>();
            float nextWaiting = Time.realtimeSinceStartup + 30f;
            // These conditions are checked before every scan, so a scene change or a cleared
            // _roomRoot or _villageLayout ends the coroutine.
            while (SceneManager.GetActiveScene().name == TargetScene && _roomRoot != null && _villageLayout != null)
            {
                foreach (Character character in UnityEngine.Object.FindObjectsOfType<Character>())
                {
                    if (character == null || !character.Initialized)
                    {
                        continue;
                    }
                    // ready holds UIDs already positioned, so each character is fully processed
                    // only once.
                    string uid = character.UID.ToString();
                    if (ready.Contains(uid))
                    {
                        continue;
                    }
                    VillageResident resident = Array.Find(_villageLayout.residents, value => value.uid == uid);
                    Vector3 ground;
                    // The order matters: dialogue is attached only after the visual readiness
                    // delay. If the surface lookup then fails, Attach runs again on a later pass.
                    if (resident == null || !VillageResidentReady(character) || !VillageDialogue.Attach(character, resident) || !TryVillageSurface(resident.x, resident.z, out ground))
                    {
                        continue;
                    }
                    try
                    {
                        character.Teleport(ground + Vector3.up * 0.12f, Quaternion.Euler(0f, resident.yaw, 0f));
                    }
                    catch (Exception ex)
                    {
                        // A failed teleport leaves the UID out of ready, so the next pass retries
                        // the whole sequence.
                        Logger.LogWarning("[Aldeia] Posicionamento sera repetido: " + uid + ";" + ex.Message);
                        continue;
                    }
                    if (character.GetComponent<NativePocketVisibility>() == null)
                    {
                        // Components are added only when missing, so repeated passes never stack
                        // duplicates.
                        character.gameObject.AddComponent<NativePocketVisibility>().RoomCenter = RoomCenter;
                    }
                    if (character.GetComponent<NpcVisualLift>() == null)
                    {
                        character.gameObject.AddComponent<NpcVisualLift>().Height = 0.08f;
                    }
                    ready.Add(uid);
                    Logger.LogMessage("[Aldeia] Morador com dialogo e apoio real pronto: " + resident.name + " em " + FormatVector(character.transform.position));
                }
                // With an empty residents list this holds after the first scan, and the coroutine
                // ends.
                if (ready.Count == _villageLayout.residents.Length)
                {
                    yield break;
                }
                // The first warning comes after 30 seconds, then one every 45 seconds while
                // residents are missing.
                if (Time.realtimeSinceStartup >= nextWaiting)
                {
                    Logger.LogWarning("[Aldeia] Moradores prontos:" + ready.Count + "/" + _villageLayout.residents.Length + "; mantendo tentativas de dialogo/apoio.");
                    nextWaiting = Time.realtimeSinceStartup + 45f;
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Reports whether a character has had both CharacterVisuals and an Animator in its
        /// hierarchy for at least two seconds. The timer lives in a VillageResidentGuard added on
        /// the first call.
        /// </summary>
        private static bool VillageResidentReady(Character character)
        {
            VillageResidentGuard guard = character.GetComponent<VillageResidentGuard>();
            if (guard == null)
            {
                guard = character.gameObject.AddComponent<VillageResidentGuard>();
            }
            if (character.GetComponentInChildren<CharacterVisuals>(true) == null || character.GetComponentInChildren<Animator>(true) == null)
            {
                // ReadyAfter 0 means no timer is running; missing parts reset it so the two
                // seconds restart once they return.
                guard.ReadyAfter = 0f;
                return false;
            }
            if (guard.ReadyAfter == 0f)
            {
                // Visuals first seen at 100 s set ReadyAfter to 102, and checks from 102 s on
                // return true.
                guard.ReadyAfter = Time.realtimeSinceStartup + 2f;
            }
            return Time.realtimeSinceStartup >= guard.ReadyAfter;
        }

        /// <summary>
        /// Replaces UVs on city slabs and named wall pieces with a world-space planar projection,
        /// so texture size no longer depends on each mesh's own UVs or scale. Each surface also
        /// gets material copies with unit texture scale and zero offset; colliders are not touched.
        /// </summary>
        private void NormalizeArchitectureTextures()
        {
            int count = 0;
            var copies = new Dictionary<Material, Material>();
            foreach (MeshFilter filter in _roomRoot.GetComponentsInChildren<MeshFilter>())
            {
                string name = filter.name;
                // Slabs tile every 4 units and walls every 2.8 units, chosen by name prefix.
                bool slab = name.StartsWith("Laje_Cidade_");
                bool wall = name.StartsWith("Casa_Parede_") || name.StartsWith("Andar2_") || name.StartsWith("Ruina_") || name.StartsWith("Posto_Gelo_Parede_") || name.StartsWith("Portico_") || name.StartsWith("Acabamento_");
                if (!slab && !wall)
                {
                    continue;
                }
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || renderer.sharedMaterial == null || renderer.sharedMaterial.mainTexture == null)
                {
                    continue;
                }
                // MeshFilter.mesh gives this filter its own instance, so the new UVs do not reach
                // other objects sharing the mesh.
                Mesh mesh = Own(filter.mesh);
                Vector3[] vertices = mesh.vertices;
                Vector3[] normals = mesh.normals;
                // Meshes without one normal per vertex are skipped, because the projection plane
                // comes from the normal.
                if (vertices.Length != normals.Length)
                {
                    continue;
                }
                var uvs = new Vector2[vertices.Length];
                float tile = slab ? 4f : 2.8f;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Positions are taken relative to RoomCenter, so the pattern is anchored to
                    // the room rather than to the world origin.
                    Vector3 world = filter.transform.TransformPoint(vertices[i]) - RoomCenter;
                    Vector3 normal = filter.transform.TransformDirection(normals[i]);
                    var axis = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
                    // The dominant normal axis picks the plane: up or down faces use x,z, faces
                    // along x use z,y, and the rest use x,y. A wall vertex at (5.6, 2.8, 0) with
                    // normal (0, 0, 1) gets UV (2, 1). A tie between y and another axis falls
                    // through to the x versus z test.
                    uvs[i] = axis.y > axis.x && axis.y > axis.z
                        ? new Vector2(world.x, world.z) / tile
                        : axis.x > axis.z
                            ? new Vector2(world.z, world.y) / tile
                            : new Vector2(world.x, world.y) / tile;
                }
                mesh.uv = uvs;
                // Tangents are rebuilt from the new UVs so normal maps follow the projection.
                mesh.RecalculateTangents();
                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material original = materials[m];
                    if (original == null)
                    {
                        continue;
                    }
                    Material copy;
                    // copies keeps one copy per original material, shared by every surface that
                    // used it.
                    if (!copies.TryGetValue(original, out copy))
                    {
                        copy = Own(new Material(original));
                        // Scale and offset are reset because the UVs now carry the world tiling;
                        // leftover values would stretch or shift it again.
                        copy.mainTextureScale = Vector2.one;
                        copy.mainTextureOffset = Vector2.zero;
                        if (copy.HasProperty("_BumpMap"))
                        {
                            copy.SetTextureScale("_BumpMap", Vector2.one);
                            copy.SetTextureOffset("_BumpMap", Vector2.zero);
                        }
                        if (copy.HasProperty("_MetallicGlossMap"))
                        {
                            copy.SetTextureScale("_MetallicGlossMap", Vector2.one);
                            copy.SetTextureOffset("_MetallicGlossMap", Vector2.zero);
                        }
                        copies[original] = copy;
                    }
                    materials[m] = copy;
                }
                renderer.sharedMaterials = materials;
                count++;
            }
            Logger.LogMessage("[SalaPreta] Escala visual de textura corrigida em " + count + " superficies; nenhuma colisao alterada.");
        }
    }
}
