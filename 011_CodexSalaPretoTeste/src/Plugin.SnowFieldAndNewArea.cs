/*
 * Procedurally builds the outdoor winter scenery around the room. It creates a generated snow
 * field mesh ("Campo_Branco_Cidade"), raycasts organic tree and boulder models onto that field,
 * places markers and optional green portals on the west field floors, and assembles the Fenda
 * village with copied materials. The snow field must exist before CreateWinterNature runs, because
 * that method looks up the field's collider by name and aborts otherwise. Every placement is found
 * by downward raycasts, so Physics.SyncTransforms is called before querying newly moved colliders.
 * The created objects are parented under _roomRoot, and later passes find them again by scanning
 * its children by name prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Json;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void GetSupplyMaterials(out Material wood, out Material iron)
        {
            // Lazy creation keyed only on SupplyWood: both materials are built together here, so a
            // null SupplyWood means neither exists yet.
            if (_assets.SupplyWood == null)
            {
                _assets.SupplyWood = CreateMaterial(new Color(0.42f, 0.39f, 0.32f), Color.black);
                _assets.SupplyWood.mainTexture = CreateSupplyWoodTexture();
                _assets.SupplyIron = CreateMaterial(new Color(0.17f, 0.19f, 0.18f), Color.black);
            }
            wood = _assets.SupplyWood; iron = _assets.SupplyIron;
        }
        private Texture2D CreateSupplyWoodTexture()
        {
            Texture2D texture = Own(new Texture2D(128, 128, TextureFormat.RGB24, true)); texture.name = "Codex_Madeira_Suprimentos"; texture.wrapMode = TextureWrapMode.Repeat;
            // The x frequency (0.18) is about ten times the y frequency (0.017), so the noise
            // changes fast across x and slowly along y, giving streaks that run along y. The blend
            // weight 0.75*grain + 0.25*knot mixes dark and light tan; Color.Lerp clamps it to
            // 0..1.
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) { float grain = Mathf.PerlinNoise(x * 0.18f, y * 0.017f), knot = Mathf.PerlinNoise(x * 0.7f, y * 0.04f); texture.SetPixel(x, y, Color.Lerp(new Color(0.38f, 0.33f, 0.26f), new Color(0.78f, 0.74f, 0.62f), grain * 0.75f + knot * 0.25f)); }
            // SetPixel only writes the CPU copy; Apply uploads it and rebuilds the mip chain
            // requested in the constructor.
            texture.Apply(); return texture;
        }

        private void CreateWinterNature(Material snow, Material stone)
        {
            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets", "OrganicWinter");
                Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
                Material organicBark = CreateMaterial(new Color(0.85f, 0.9f, 0.94f), Color.black); organicBark.mainTexture = LoadOrganicTexture(folder, "bark_diffuse", false);
                // The bark normal map and its keyword are applied only when the shader exposes
                // _BumpMap, so a shader without it still gets the diffuse bark.
                if (organicBark.HasProperty("_BumpMap")) { organicBark.SetTexture("_BumpMap", LoadOrganicTexture(folder, "bark_normal", true)); organicBark.EnableKeyword("_NORMALMAP"); if (organicBark.HasProperty("_BumpScale")) organicBark.SetFloat("_BumpScale", 0.65f); }
                if (organicBark.HasProperty("_Glossiness")) organicBark.SetFloat("_Glossiness", 0.08f);
                // Syncs transforms so the ground raycasts below see the snow field's current
                // position.
                Physics.SyncTransforms();
                // If the field object is missing, Find returns null and GetComponent throws; the
                // outer catch then logs and skips all winter nature.
                Collider ground = _roomRoot.transform.Find("Campo_Branco_Cidade").GetComponent<Collider>();

                // These twelve fixed props share the outer try, so one that throws (missing model,
                // ground missed) stops the rest of this list and the whole scatter pass.
                AddWinterProp(folder, meshes, ground, "gnarled_tree", -157.0f, 52.0f, MechanicalArenaWallHeight, 28.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "gnarled_tree", -91.0f, 113.0f, 4.8f, 113.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "gnarled_tree", -164.0f, -63.0f, 6.2f, 231.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "gnarled_tree", -84.0f, -142.0f, 5.3f, 164.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "gnarled_tree", -8.0f, -170.0f, 5.1f, 72.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "gnarled_tree", 21.0f, 163.0f, 6.0f, 194.0f, organicBark, snow, true);
                AddWinterProp(folder, meshes, ground, "fallen_tree", -146.0f, 57.0f, 4.0f, 57.0f, organicBark, snow, false);
                AddWinterProp(folder, meshes, ground, "fallen_tree", 101.0f, -116.0f, 3.6f, 263.0f, organicBark, snow, false);
                AddWinterProp(folder, meshes, ground, "boulder_1", -100.0f, 117.0f, 2.5f, 67.0f, stone, snow, false);
                AddWinterProp(folder, meshes, ground, "boulder_2", -162.0f, -72.0f, 3.1f, 192.0f, stone, snow, false);
                AddWinterProp(folder, meshes, ground, "boulder_3", 27.0f, 155.0f, 2.0f, 129.0f, stone, snow, false);
                AddWinterProp(folder, meshes, ground, "boulder_1", 95.0f, -130.0f, 2.8f, MechanicalArenaGateAngle, stone, snow, false);
                // Syncs again so later physics queries see the colliders of the twelve props just
                // placed.
                Physics.SyncTransforms();
                foreach (SceneryEntry item in LoadScatterLayout().items)
                {
                    // Crate and barrel entries are skipped here, as are points ScatterPointClear
                    // rejects.
                    if (item.kind == "crate" || item.kind == "barrel" || !ScatterPointClear(item, ground)) continue;
                    // Trees and fallen trees get bark, everything else stone; only gnarled trees
                    // use the tree sizing and capsule collider. An item is recorded in
                    // _placedScenery only after it is placed without error.
                    try { bool tree = item.kind == "gnarled_tree"; AddWinterProp(folder, meshes, ground, item.kind, item.x, item.z, item.size, item.yaw, tree || item.kind == "fallen_tree" ? organicBark : stone, snow, tree); _placedScenery.Add(item); }
                    catch (Exception itemEx) { Logger.LogWarning("[SalaPreta] Natureza extra omitida: " + item.x + "," + item.z + " " + itemEx.Message); }
                }
                Logger.LogMessage("[SalaPreta] Campo nevado: 12 objetos originais + " + _placedScenery.Count + " extras organicos; textura1K, casas preservadas.");
            }
            catch (Exception ex) { Logger.LogError("[SalaPreta] Natureza de inverno nao carregada: " + ex); }
        }
        private void AddWinterProp(string folder, Dictionary<string, Mesh> meshes, Collider ground, string asset, float x, float z, float size, float yaw, Material material, Material snow, bool tree)
        {
            // Meshes are cached per asset name in the dictionary passed in, so repeated assets
            // load the OBJ and compute tangents once.
            Mesh mesh; if (!meshes.TryGetValue(asset, out mesh)) { mesh = LoadCottageObj(Path.Combine(folder, asset + ".obj"), false); mesh.RecalculateTangents(); meshes[asset] = mesh; }
            // Trees are sized by height, other props by their largest dimension. Example: a
            // boulder with raw bounds 4 x 2 x 3 and size 2.8 gives rawSize 4 and scale 0.7. A
            // degenerate model throws rather than dividing by zero.
            Bounds raw = mesh.bounds; float rawSize = tree ? raw.size.y : Mathf.Max(raw.size.x, Mathf.Max(raw.size.y, raw.size.z)); if (rawSize <= 0.001f) throw new InvalidDataException("Modelo sem dimensoes: " + asset);
            // Trees cast one ray at their centre (sample 0); other props cast a 3x3 grid (sample
            // 1).
            float scale = size / rawSize; Quaternion rotation = Quaternion.Euler(0.0f, yaw, 0.0f); float floor = float.MaxValue; int sample = tree ? 0 : 1;
            for (int dx = -sample; dx <= sample; dx++) for (int dz = -sample; dz <= sample; dz++)
            {
                // Grid points sit at the centre, edge midpoints and corners of the scaled
                // footprint, rotated by the yaw, so the lowest ground under a wide prop is found.
                Vector3 local = tree ? Vector3.zero : new Vector3(dx * raw.extents.x * scale, 0f, dz * raw.extents.z * scale);
                Vector3 start = RoomCenter + new Vector3(x, 10.0f, z) + rotation * local; RaycastHit hit;
                // Rays start 10 above the room height and reach 20 down; any miss throws, so a
                // prop partly off the field is rejected. floor keeps the lowest hit so no corner
                // floats.
                if (!ground.Raycast(new Ray(start, Vector3.down), out hit, 20.0f)) throw new InvalidOperationException("Objeto fora da neve: " + asset + " " + x + "," + z); floor = Mathf.Min(floor, hit.point.y);
            }
            // Shifts the mesh so the bottom-centre of its bounds, not its pivot, lands on the
            // target point.
            Vector3 groundedLocal = new Vector3(-raw.center.x, -raw.min.y, -raw.center.z) * scale;
            GameObject root = new GameObject("Inverno_" + asset + "_" + x + "_" + z); root.transform.SetParent(_roomRoot.transform, true);
            // Sinking 0.08 (tree) or 0.10 (other) below the lowest hit hides the base seam in the
            // snow.
            root.transform.position = new Vector3(RoomCenter.x + x, floor - (tree ? 0.08f : 0.10f), RoomCenter.z + z) + rotation * groundedLocal;
            root.transform.rotation = rotation; root.transform.localScale = Vector3.one * scale;
            root.AddComponent<MeshFilter>().sharedMesh = mesh; root.AddComponent<MeshRenderer>().sharedMaterial = material; ApplyFittedSnow(root, snow, tree ? 0.22f : 0.10f);
            // Capsule size is divided by scale because it is in mesh space; the world result is
            // radius 0.22 and height at most 2.5, standing on the bounds' bottom.
            if (tree) { CapsuleCollider colliderShape = root.AddComponent<CapsuleCollider>(); colliderShape.radius = 0.22f / scale; colliderShape.height = Mathf.Min(size, 2.5f) / scale; colliderShape.center = new Vector3(raw.center.x, raw.min.y + colliderShape.height * 0.5f, raw.center.z); }
            else root.AddComponent<MeshCollider>().sharedMesh = mesh;
            Logger.LogMessage("[SalaPreta] Natureza apoiada: " + root.name + " em " + FormatVector(root.transform.position));
        }

        private Texture2D LoadOrganicTexture(string folder, string name, bool normal)
        {
            // The 2x2 size is a placeholder that LoadImage replaces; the last argument makes
            // normal maps linear rather than sRGB.
            Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, normal));
            // Missing files throw from ReadAllBytes; undecodable images or ones over 1024 on a
            // side throw here, and the caller's catch abandons the winter nature.
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name + ".png"))) ||
                texture.width > 1024 || texture.height > 1024) throw new InvalidDataException("Textura organica invalida ou maior que1K: " + name);
            texture.name = "Organica_" + name; texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4;
            // Repacks the normal map with X in alpha and Y in green and R and B set to 255, the
            // layout Unity's standard UnpackNormal reads. Apply(true, false) rebuilds mips and
            // keeps the texture readable.
            if (normal) { Color32[] pixels = texture.GetPixels32(); for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].g, 255, pixels[i].r); texture.SetPixels32(pixels); texture.Apply(true, false); }
            Logger.LogMessage("[SalaPreta] Textura organica1K: " + name); return texture;
        }

        private static float MeadowOuterEdge(float angle)
        {
            // Wobbles a base radius of 128 by two sine terms, so the edge varies between about 120
            // and 136.
            float ellipse = 128f + Mathf.Sin(angle * 5f) * 5f + Mathf.Cos(angle * 9f) * 3f;
            // sqrt(3606.0024) is 60.05, the field's inner radius, so this triples the ring's area
            // between 60.05 and the wobbled edge. Example: angle 0 gives ellipse 131, then
            // sqrt(3606 + 3 * (17161 - 3606)) ≈ 210.4.
            return Mathf.Sqrt(3606.0024f + 3f * (ellipse * ellipse - 3606.0024f));
        }

        private static float MeadowHeight(float x, float z, float outer)
        {
            // Square (Chebyshev) distance; it matches the mesh's radius value because the field
            // projects its rings onto squares.
            float radial = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
            float inner = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(75f, 95f, radial));
            // Fades relief to zero over the last 22 units before the outer edge.
            float circular = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((outer - radial) / 22f));
            float frontX = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 45f, x));
            float backZ = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-40f, -20f, z));
            // frontGate is 0 where x ≥ 45 and z ≥ -20, leaving that quadrant flat. Example: x 100,
            // z 0 gives frontX 1 and backZ 1, so the height is just 0.025.
            float frontGate = 1f - frontX * backZ;
            float relief = 0.18f + 1.8f * Mathf.PerlinNoise(x / 34f + 17.3f, z / 38f + 29.1f) +
                           NaturalTerrainProfile.SnowRelief(x, z);
            // The 0.025 base keeps the whole field slightly above y 0 even where every factor is
            // zero.
            return 0.025f + inner * circular * frontGate * relief;
        }

        private void CreateSurroundingSnowField(Material snow)
        {
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> triangles = new List<int>();
            for (int segment = 0; segment <= MeadowSegments; segment++)
            {
                // The last segment reuses angle 0, so the ring closes with duplicated vertices
                // instead of wrapping indices.
                float angle = (segment == MeadowSegments ? 0 : segment) * Mathf.PI * 2f / MeadowSegments;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Dividing by the larger of |sin| and |cos| pushes each ring point onto a square.
                // Example: at 45 degrees squareFit is 0.707, so the inner ring sits at 84.9 and
                // traces a square of half-width 60.05.
                float squareFit = Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.z));
                float outerEdge = MeadowOuterEdge(angle);
                for (int ring = 0; ring <= MeadowRings; ring++)
                {
                    float radius = Mathf.Lerp(60.05f, outerEdge, (float)ring / MeadowRings);
                    Vector3 point = direction * (radius / squareFit);
                    point.y = MeadowHeight(point.x, point.z, outerEdge);
                    // UVs come from world-plane position divided by 8, so the texture tiles every
                    // 8 units whatever the ring spacing.
                    vertices.Add(point); uvs.Add(new Vector2(point.x, point.z) / 8f);
                }
            }
            int ringSize = MeadowRings + 1;
            for (int segment = 0; segment < MeadowSegments; segment++) for (int step = 0; step < MeadowRings; step++)
            {
                // Each quad joins two neighbouring rings of two neighbouring segments; a and c are
                // the same ring step on adjacent segments.
                int a = segment * ringSize + step, b = a + 1, c = a + ringSize, d = c + 1;
                triangles.Add(a); triangles.Add(b); triangles.Add(c); triangles.Add(b); triangles.Add(d); triangles.Add(c);
            }
            Mesh mesh = Own(new Mesh { name = "Campo_Branco_Cidade_Mesh" });
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            Vector3[] normals = mesh.normals; // Close the circular UV/vertex-normal seam for consistent ambient shading.
            // Index ring is the vertex on segment 0 and closing the same vertex on the duplicated
            // last segment.
            for (int ring = 0; ring <= MeadowRings; ring++) { int closing = MeadowSegments * ringSize + ring; Vector3 average = (normals[ring] + normals[closing]).normalized; normals[ring] = average; normals[closing] = average; }
            mesh.normals = normals;
            GameObject field = new GameObject("Campo_Branco_Cidade"); field.transform.SetParent(_roomRoot.transform, true); field.transform.position = RoomCenter;
            field.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The snow material is copied so the field's white colour and bump settings leave the
            // shared snow material unchanged.
            Material material = Own(new Material(snow));
            material.color = Color.white; material.mainTextureScale = Vector2.one; if (material.HasProperty("_BumpMap")) material.SetTextureScale("_BumpMap", Vector2.one);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.28f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
            MeshRenderer renderer = field.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The same mesh is the collider, which is the surface AddWinterProp raycasts against.
            field.AddComponent<MeshCollider>().sharedMesh = mesh;
            Logger.LogMessage("[SalaPreta] Deserto branco triplicado, borda ate220m; interior e gelo reservados.");
        }

        private void CreateNewAreaAccess(Material stone, Material trim)
        {
            Physics.SyncTransforms();
            List<Collider> fieldFloors = new List<Collider>();
            // Gathers non-trigger floors of the west field sectors and the mechanical arena; marks
            // are placed only on these.
            foreach (Collider collider in _roomRoot.GetComponentsInChildren<Collider>())
                if ((collider.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal) ||
                collider.name == "CampoMecanico_Arena_Piso") && !collider.isTrigger) fieldFloors.Add(collider);
            Vector3 mark;
            // Each mark is placed only if a field floor is found under it; otherwise it is skipped
            // silently. No portals are created here, and trim is not used.
            if (TryNewAreaFieldFloor(fieldFloors, NewAreaStoneLocal, out mark))
                CreateJaggedIceMass("NovaArea_Pedra_Marco", mark - Vector3.up * 0.12f, 1.6f, 2.4f, stone, 37100, true).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (TryNewAreaFieldFloor(fieldFloors, MechanicalLandmarkLocal, out mark)) CreateMechanicalLandmark(fieldFloors, mark);
            Logger.LogMessage("[NovaArea] Portal verde DESATIVADO nos dois lados;azul,arena e marcos preservados.");
        }
        private void CreateArchivedGreenAccess(Material stone, Material trim)
        {
            Physics.SyncTransforms();
            List<Collider> fieldFloors = new List<Collider>();
            foreach (Collider collider in _roomRoot.GetComponentsInChildren<Collider>())
                if ((collider.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal) ||
                     collider.name == "CampoMecanico_Arena_Piso") && !collider.isTrigger)
                    fieldFloors.Add(collider);
            Vector3 topFloor, bottomArrival, markFloor, mark;
            // All three field points must have floor under them, or the method returns before
            // building anything.
            if (!TryNewAreaFieldFloor(fieldFloors, MechanicalAreaLocal, out topFloor) ||
                !TryNewAreaFieldFloor(fieldFloors, MechanicalArrivalLocal, out bottomArrival) ||
                !TryNewAreaFieldFloor(fieldFloors, MechanicalLandmarkLocal, out markFloor))
            { Logger.LogError("[NovaArea] Campo oeste sem apoio fisico nos tres pontos; nenhum portal criado."); return; }

            Vector3 topPlayer = Vector3.zero, bottomReturn = Vector3.zero; bool foundTop = false;
            // Offsets are tried in order; the first whose entrance spot and the spot 4.5 units
            // behind it both have native floor and room to stand wins.
            foreach (float offset in NewAreaEntranceOffsets)
            {
                Vector3 candidate = EntrancePosition + Vector3.right * offset;
                if (TryNewAreaNativeFloor(candidate, out topPlayer) &&
                    TryNewAreaNativeFloor(candidate + Vector3.back * 4.5f, out bottomReturn) &&
                    NewAreaStandingSpace(topPlayer, 1.9f) && NewAreaStandingSpace(bottomReturn, 0.4f))
                { foundTop = true; break; }
            }
            // Needs a 1.9-radius clear space where the player departs and 0.4 where they arrive,
            // both at the entrance and in the field.
            if (!foundTop || !NewAreaStandingSpace(topFloor, 1.9f) ||
                !NewAreaStandingSpace(bottomArrival, 0.4f))
            { Logger.LogError("[NovaArea] Acesso ou chegada obstruidos; nenhum portal criado."); return; }
            Material green = CreateMaterial(new Color(0.035f, 0.16f, 0.075f), new Color(0.12f, 0.9f, 0.35f));
            // The tutorial portal stands at the entrance and sends the player to the field arrival
            // point; the return portal stands in the field and sends them behind the entrance
            // facing yaw 180.
            CreateNewAreaPortal("Portal_Verde_NovaArea_Tutorial", topPlayer,
                                bottomArrival + Vector3.up * 0.18f, 0f, trim, green);
            CreateNewAreaPortal("Portal_Verde_NovaArea_Retorno", topFloor,
                                bottomReturn + Vector3.up * 0.18f, 180f, trim, green);
            if (TryNewAreaFieldFloor(fieldFloors, NewAreaStoneLocal, out mark))
                CreateJaggedIceMass("NovaArea_Pedra_Marco", mark - Vector3.up * 0.12f, 1.6f, 2.4f, stone, 37100, true).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Optional mechanical landmark. It fails independently, so the portals and floor stay intact.
            try { CreateMechanicalLandmark(fieldFloors, markFloor); }
            catch (Exception ex) { Logger.LogError("[CampoMecanico] Marco falhou;portais/piso preservados: " + ex); }
            Logger.LogMessage("[NovaArea] Acesso verde pronto: tutorial=" + FormatVector(topPlayer) +
                              "; retorno inferior=" + FormatVector(bottomReturn + Vector3.up * 0.18f) +
                              "; portal superior=" + FormatVector(topFloor) + "; chegada=" +
                              FormatVector(bottomArrival + Vector3.up * 0.18f) + "; marco mecanico=" +
                              FormatVector(markFloor) + ". Destino NOVO,campo vazio ~956m da VilaFenda;" +
                              "piso real validado;sem chefe/torretas novos.");
        }
        private static bool TryNewAreaFieldFloor(List<Collider> field, Vector3 local, out Vector3 point)
        {
            point = Vector3.zero;
            // The ray starts 15 above the target and travels 30, so floors from 15 above to 15
            // below the point count.
            Ray ray = new Ray(RoomCenter + local + Vector3.up * 15f, Vector3.down);
            float nearest = float.MaxValue;
            foreach (Collider collider in field)
            {
                RaycastHit hit;
                // Only surfaces with normal.y ≥ 0.70 count, rejecting walls and slopes over about
                // 45 degrees; the nearest, highest hit wins across all colliders.
                if (collider != null && collider.Raycast(ray, out hit, 30f) &&
                    hit.normal.y >= 0.70f && hit.distance < nearest)
                { point = hit.point; nearest = hit.distance; }
            }
            return nearest < float.MaxValue;
        }
        private bool TryNewAreaNativeFloor(Vector3 hint, out Vector3 point)
        {
            point = Vector3.zero;
            float nearest = float.MaxValue;
            RaycastHit[] hits = Physics.RaycastAll(
                hint + Vector3.up * 15f, Vector3.down, 35f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                // Excludes anything built under _roomRoot, any character, colliders in other
                // scenes, and steep faces, so only pre-existing level floor in the same scene
                // counts.
                if (collider == null || collider.transform.IsChildOf(_roomRoot.transform) ||
                    collider.GetComponentInParent<Character>() != null ||
                    collider.gameObject.scene != _roomRoot.scene || hit.normal.y < 0.70f ||
                    hit.distance >= nearest) continue;
                point = hit.point; nearest = hit.distance;
            }
            return nearest < float.MaxValue;
        }
        private static bool NewAreaStandingSpace(Vector3 floor, float radius)
        {
            // The capsule spans from 0.22 above the floor to 1.8 + 2*radius above it. Example:
            // radius 0.4 checks 0.22 to 2.6 high; radius 1.9 checks 0.22 to 5.6 high and 3.8 wide.
            // Any non-trigger collider inside it fails the check.
            return Physics.OverlapCapsule(
                floor + Vector3.up * (radius + 0.22f),
                floor + Vector3.up * (radius + 1.8f), radius, ~0,
                QueryTriggerInteraction.Ignore).Length == 0;
        }
        private void CreateNewAreaPortal(string name, Vector3 feet, Vector3 destination,
                                         float yaw, Material trim, Material green)
        {
            Vector3 center = feet + Vector3.up * 1.6f;
            CreateVerticalPortalRing(center, 1.38f, 28, green, name + "_Aro_Verde");
            CreateVerticalPortalRing(center, 1.67f, 32, trim, name + "_Aro_Pedra");
            // Turns off shadows on any renderer under _roomRoot whose name starts with this
            // portal's name plus "_Aro_".
            foreach (Renderer renderer in _roomRoot.GetComponentsInChildren<Renderer>())
                if (renderer.name.StartsWith(name + "_Aro_", StringComparison.Ordinal))
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            GameObject portal = new GameObject(name); portal.transform.SetParent(_roomRoot.transform, true);
            portal.transform.position = feet + Vector3.up * 0.18f;
            // The trigger is a 1.25-radius sphere centred 0.18 above the feet point.
            SphereCollider trigger = portal.AddComponent<SphereCollider>(); trigger.isTrigger = true; trigger.radius = 1.25f;
            PocketPortal pocket = portal.AddComponent<PocketPortal>();
            pocket.Destination = destination; pocket.DestinationRotation = Quaternion.Euler(0f, yaw, 0f);
            CreateLight(name + "_Luz", center, new Color(0.2f, 1f, 0.42f), 5f, 0.65f);
        }

        private void CreateFendaVillage(Material originalStone, Material originalTrim)
        {
            // Collected before any village object is added, so it holds only the existing
            // west-field sector floors.
            _fendaGround = new List<Collider>();
            foreach (Collider collider in _roomRoot.GetComponentsInChildren<Collider>())
                if (collider.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal) &&
                    !collider.isTrigger) _fendaGround.Add(collider);
            Physics.SyncTransforms();
            // Both materials are copies with emission off, so the originals passed in keep their
            // own colour and keywords.
            Material stone = Own(new Material(originalStone)); stone.name = "VilaFenda_Pedra_Gasta";
            stone.color = new Color(0.69f, 0.73f, 0.68f); stone.DisableKeyword("_EMISSION");
            if (stone.mainTexture == null) stone.mainTexture = CreateFendaStoneTexture();
            stone.mainTextureScale = Vector2.one; if (stone.HasProperty("_BumpMap")) stone.SetTextureScale("_BumpMap", Vector2.one);
            Material roof = Own(new Material(originalTrim)); roof.color = new Color(0.39f, 0.43f, 0.38f); roof.DisableKeyword("_EMISSION");
            // The roof falls back to the stone texture when the trim material has none.
            if (roof.mainTexture == null) roof.mainTexture = stone.mainTexture; roof.mainTextureScale = Vector2.one; if (roof.HasProperty("_BumpMap")) roof.SetTextureScale("_BumpMap", Vector2.one);
            Material wood, iron; GetSupplyMaterials(out wood, out iron);
            CreateFendaRoads(stone, roof); CreateFendaHouses(stone, wood); CreateFendaRuins(stone, roof);
            CreateFendaCrystals(); CreateFendaNature(stone); CreateFendaProps(stone, wood, iron); CreateFendaFieldScenery(stone, wood, iron);
            // Combining runs after every builder so it sees all village pieces; shadows are
            // switched off afterwards.
            CombineFendaVisuals();
            foreach (Renderer renderer in _roomRoot.GetComponentsInChildren<Renderer>())
                if (renderer.name.StartsWith("VilaFenda_", StringComparison.Ordinal) || HasFendaParent(renderer.transform))
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Logger.LogMessage("[VilaFenda] PRONTA:5 casas importadas (2 danificadas),praca/estatua,torre em ruinas,caverna fechada,cristais,arvores,carroca e suprimentos. Centro=" + FormatVector(RoomCenter + FendaLocal) + ";cenario apenas,sem NPC/monstro/arena novos;portais preservados.");
        }
        private static bool HasFendaParent(Transform item)
        {
            // Starts at the parent, so the item's own name is not checked here.
            for (Transform parent = item.parent; parent != null; parent = parent.parent)
                if (parent.name.StartsWith("VilaFenda_", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
