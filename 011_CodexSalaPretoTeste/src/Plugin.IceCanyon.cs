/*
 * Dresses the plugin's room as a snowy scene. It moves the upward-facing upper triangles of a mesh
 * into an extra snow submesh and adds colliders to house detail objects. It places benches, crates
 * and barrels outside the house and seats two imported cottages on the snow field using ground
 * raycasts. Most of the code builds an ice canyon around the meadow. CreateIceCanyon calls
 * BuildCanyonSections once and passes that one array to the apron, exit floor, outer snow and wall
 * chunk builders. Its extra closing entry lets every segment read index segment + 1 without
 * wrapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Moves each triangle whose unit normal has y above 0.22 and whose centroid lies at or
        /// above minimumHeight of the mesh's vertical bounds into a new last submesh drawn with a
        /// snow material. For example, with bounds from y 0 to 10 and the default 0.43, a
        /// flat-topped triangle qualifies only if its average y is at least 4.3. With a
        /// RoomAssetScope parent, the result is cached per source mesh and threshold.
        /// </summary>
        private static void ApplyFittedSnow(GameObject source, Material snow, float minimumHeight = 0.43f)
        {
            var filter = source.GetComponent<MeshFilter>();
            var renderer = source.GetComponent<MeshRenderer>();
            if (filter == null || renderer == null || snow == null) return;
            RoomAssetScope scope = source.GetComponentInParent<RoomAssetScope>();
            var key = Tuple.Create(filter.sharedMesh, minimumHeight);
            Mesh snowMesh;
            // Cache hit: swap in the stored mesh and rebuild the material array so that its last
            // slot, which matches the snow submesh, gets the scope's snow material.
            if (scope != null && scope.SnowMeshes.TryGetValue(key, out snowMesh))
            {
                filter.sharedMesh = snowMesh;
                Material[] shared = renderer.sharedMaterials; var copy = new Material[snowMesh.subMeshCount];
                // All slots except the last copy the renderer's materials; when there are fewer
                // materials than submeshes, the last existing material is repeated.
                for (int i = 0; i < copy.Length - 1; i++) copy[i] = shared[Mathf.Min(i, shared.Length - 1)];
                copy[copy.Length - 1] = scope.SnowMaterial(snow, shared[0]); renderer.sharedMaterials = copy; return;
            }
            // Edits a copy so that the original shared mesh, and any other renderer using it,
            // keeps its geometry.
            Mesh original = filter.sharedMesh; Mesh mesh = Instantiate(original);
            if (scope != null) scope.Own(mesh);
            var vertices = mesh.vertices; int source_count = mesh.subMeshCount;
            var retained = new List<int>[source_count]; var top = new List<int>();
            for (int part = 0; part < source_count; part++)
            {
                // Each triangle goes to exactly one list: the shared snow list or its own
                // submesh's retained list, so no face is drawn twice.
                retained[part] = new List<int>(); var indices = mesh.GetTriangles(part);
                for (int i = 0; i < indices.Length; i += 3)
                {
                    Vector3 a = vertices[indices[i]], b = vertices[indices[i + 1]], c = vertices[indices[i + 2]];
                    // The y of the normalized cross product is the cosine of the face's tilt from
                    // vertical, so 0.22 admits faces tilted up to about 77 degrees from flat.
                    var facing = Vector3.Cross(b - a, c - a).normalized;
                    // InverseLerp clamps to 0..1, so the height test compares against a fraction
                    // of the mesh's own height rather than world units.
                    float height = Mathf.InverseLerp(mesh.bounds.min.y, mesh.bounds.max.y, (a.y + b.y + c.y) / 3f);
                    var target = facing.y > 0.22f && height >= minimumHeight ? top : retained[part];
                    target.Add(indices[i]); target.Add(indices[i + 1]); target.Add(indices[i + 2]);
                }
            }
            // With no qualifying faces, the copy is destroyed and the renderer is left untouched;
            // nothing is cached, so the test runs again on the next call.
            if (top.Count == 0) { Destroy(mesh); return; }
            Material[] originalMaterials = renderer.sharedMaterials;
            var materials = new Material[source_count + 1];
            // Keeps the existing material order for the original submesh indices, clamping to the
            // last material when the renderer has fewer.
            for (int i = 0; i < source_count; i++) materials[i] = originalMaterials[Mathf.Min(i, originalMaterials.Length - 1)];
            // The first original material supplies texture tiling, so snow tiles at the same
            // density as the surface it covers.
            Material referenceMaterial = originalMaterials[0];
            Material snowMaterial = scope != null ? scope.SnowMaterial(snow, referenceMaterial) : new Material(snow);
            // Preserve the chosen source texel density.
            snowMaterial.mainTextureScale = referenceMaterial.mainTextureScale;
            snowMaterial.mainTextureOffset = referenceMaterial.mainTextureOffset;
            if (snowMaterial.HasProperty("_BumpMap")) snowMaterial.SetTextureScale("_BumpMap", referenceMaterial.mainTextureScale);
            materials[source_count] = snowMaterial;
            // The submesh count must grow before SetTriangles can address the new index
            // source_count.
            mesh.subMeshCount = source_count + 1;
            // Every original submesh is rewritten because it still contains the triangles that
            // moved to the snow list.
            for (int part = 0; part < source_count; part++) mesh.SetTriangles(retained[part], part);
            mesh.SetTriangles(top, source_count); filter.sharedMesh = mesh;
            if (scope != null) scope.SnowMeshes[key] = mesh;
            renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Adds colliders to active child meshes whose names start with CasaDetalhe_, skipping
        /// names ending in _Chama or _Nucleo. Meshes ending in Astrolabio_Aneis get an exact
        /// MeshCollider. All others get a box fitted to the mesh bounds. The bounds are in local
        /// space, which is the space BoxCollider center and size use.
        /// </summary>
        private void CreateHouseObjectCollisions()
        {
            int created = 0;
            foreach (MeshFilter filter in _roomRoot.GetComponentsInChildren<MeshFilter>())
            {
                string name = filter.name; if (!name.StartsWith("CasaDetalhe_") || name.EndsWith("_Chama") || name.EndsWith("_Nucleo")) continue;
                if (name.EndsWith("Astrolabio_Aneis")) filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
                else { var collider = filter.gameObject.AddComponent<BoxCollider>(); collider.center = filter.sharedMesh.bounds.center; collider.size = filter.sharedMesh.bounds.size; }
                created++;
            }
            Logger.LogMessage("[SalaPreta] Colisao restaurada em " + created + " objetos da casa; chamas/nucleos magicos nao fisicos.");
        }

        /// <summary>
        /// Places one crate and one barrel at each of two spots near the house front, each with its
        /// own scale and yaw. Each of the two bench positions gets a wooden seat on two stone legs.
        /// </summary>
        private void CreateHouseExteriorProps(Material stone)
        {
            MeshFilter crateMesh = FindNativeMesh("crate", "woodbox", "wood_box"), barrelMesh = FindNativeMesh("barrel", "cask");
            Material wood, metal; GetSupplyMaterials(out wood, out metal);
            CreateSupplyProp(crateMesh, RoomCenter + new Vector3(-9f, 0f, -26.5f), 1.15f, 18f, false, wood, metal, null);
            CreateSupplyProp(barrelMesh, RoomCenter + new Vector3(-11f, 0f, -27f), 1.1f, 31f, true, wood, metal, null);
            CreateSupplyProp(crateMesh, RoomCenter + new Vector3(25f, 0f, -26.5f), 1.2f, -14f, false, wood, metal, null);
            CreateSupplyProp(barrelMesh, RoomCenter + new Vector3(27f, 0f, -27f), 1.1f, 22f, true, wood, metal, null);
            foreach (var bench in new[] { new Vector3(-11f, 0f, -32.5f), new Vector3(25f, 0f, -32.5f) })
            {
                Vector3 center = RoomCenter + bench;
                CreateCube("CasaExterior_Banco_Assento", center + Vector3.up * 0.75f, new Vector3(3.2f, 0.18f, 0.85f), wood, true);
                // Legs sit at x of -1.1 and +1.1 and are 0.66 tall, centered at 0.33, so they
                // reach from the ground to 0.66. That is the underside of the 0.18-thick seat
                // centered at 0.75.
                for (int side = -1; side <= 1; side += 2)
                    CreateCube("CasaExterior_Banco_Pe", center + new Vector3(side * 1.1f, 0.33f, 0f), new Vector3(0.28f, 0.66f, 0.7f), stone, true);
            }
            Logger.LogMessage("[SalaPreta] Fora da casa:2 bancos,2 caixotes,2 barris com colisao; sem luzes adicionais.");
        }

        /// <summary>
        /// Returns the section range [start, end) of one wall chunk, cut so that no wall is built
        /// inside the gate sections. A chunk that crosses the gate start ends at the gate. A chunk
        /// starting inside the gate begins at the gate end instead, which can leave start at or
        /// past end. The caller skips that case.
        /// </summary>
        private static int[] CanyonWallRange(int start)
        {
            int end = start + CanyonChunkSegments;
            if (start < CanyonGateStart && end > CanyonGateStart) end = CanyonGateStart;
            if (start >= CanyonGateStart && start < CanyonGateEnd) start = CanyonGateEnd;
            return new[] { start, end };
        }

        /// <summary>
        /// The modulo maps section MeadowSegments back to angle 0, so the closing section lands on
        /// the first. The angle runs from +Z toward +X because CanyonPoint uses sin for x and cos
        /// for z.
        /// </summary>
        private static float CanyonAngle(int section)
        {
            return section % MeadowSegments * Mathf.PI * 2f / MeadowSegments;
        }

        private static Vector3 CanyonPoint(float angle, float extent, float height)
        {
            // Square contour: every radial field ray meets the wall and every perpendicular section meets
            // the next one exactly, instead of leaving spiral seams between octagon facets.
            Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            // Scaling by the larger of |x| and |z| places the point on a square of half-width
            // extent. At 0 radians the point is (0, 0, extent). At 45 degrees both components are
            // about 0.707, so the point is (extent, extent).
            Vector3 point = direction * (extent / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.z)));
            point.y = height; return point;
        }

        private static Vector3 CanyonMeadowPoint(int section)
        {
            float angle = CanyonAngle(section);
            // Inner edge of the snow apron: the meadow's outer edge at this angle, just above
            // ground at 0.025.
            return CanyonPoint(angle, MeadowOuterEdge(angle), 0.025f);
        }

        /// <summary>
        /// Builds one cross-section per segment around a closed base path, plus a final entry for
        /// closing. The path sits 10 units beyond the meadow edge with small ripples of up to 2 and
        /// 1 units, capped at 225. It is smoothed three times with a circular 1-2-1 average. Each
        /// section then offsets its profile points radially from the path point.
        /// </summary>
        private static Vector3[][] BuildCanyonSections()
        {
            var path = new Vector3[MeadowSegments];
            for (int i = 0; i < path.Length; i++)
            {
                float angle = CanyonAngle(i);
                // The sin(11 angle) and cos(23 angle) terms add up to 3 units of radial wobble so
                // the foot of the wall does not follow the square contour exactly.
                float extent = Mathf.Min(225f, MeadowOuterEdge(angle) + 10f + 2.000f * Mathf.Sin(angle * 11f) + Mathf.Cos(angle * 23f));
                path[i] = CanyonPoint(angle, extent, -0.25f);
            }
            for (int smoothing = 0; smoothing < 3; smoothing++)
            {
                var smoothed = new Vector3[path.Length];
                for (int i = 0; i < path.Length; i++)
                {
                    // Keep the base at the old field radii, but remove octagonal/spiral bends.
                    smoothed[i] = (path[(i + path.Length - 1) % path.Length] + path[i] * 2f + path[(i + 1) % path.Length]) * .25f;
                }
                path = smoothed;
            }
            var sections = new Vector3[MeadowSegments + 1][];
            for (int section = 0; section < MeadowSegments; section++)
            {
                float angle = CanyonAngle(section);
                // The three sine terms add at most 13 units, so crest heights stay between 22 and
                // 48 above the base.
                float wallHeight = 35f + 6f * Mathf.Sin(angle * 3f + .8f) + 4f * Mathf.Cos(angle * 7f - .6f) + 3f * Mathf.Sin(angle * 17f + .4f);
                // Real S-axial variation: without radial offsets, a tall straight strip is a vector curtain.
                float axialWave = Mathf.Sin(angle * 37f + .6f);
                // Profile extents run outward from the inner foot through the crest, at entry 6,
                // to the outer foot, at entry 9. Entry 3 can sit closer to the path than entry 2,
                // so the inner face varies between bulging and undercut along the canyon.
                float[] extent = { 0f, .7f + axialWave * .55f, 1.5f + axialWave * .8f, .7f - axialWave * .55f,
                    2f - axialWave * .8f, 2.8f + axialWave * .8f, 5f + axialWave, 12f - axialWave * .8f,
                    17f + axialWave * .8f, 18f + axialWave };
                float[] height = { -.25f, wallHeight * .12f, wallHeight * .27f, wallHeight * .47f, wallHeight * .66f,
                    wallHeight * .83f, wallHeight, wallHeight * .9f, wallHeight * .48f, -.25f };
                sections[section] = new Vector3[CanyonBands];
                // CanyonPoint returns height + 0.25 and the path point has y = -0.25, so each
                // profile point ends at exactly its listed height. The feet are at -0.25 and the
                // crest is at wallHeight.
                for (int ring = 0; ring < CanyonBands; ring++) sections[section][ring] = path[section] + CanyonPoint(angle, extent[ring], height[ring] + .25f);
            }
            // The closing entry is the same array object as section 0, so the last segment joins
            // the first with no seam.
            sections[MeadowSegments] = sections[0];
            return sections;
        }

        /// <summary>
        /// Returns an owned copy of the material tinted with the given color. Texture scale and
        /// offset are reset to identity on the main, normal and metallic maps so that only the mesh
        /// UVs control tiling. Gloss and bump strength are set only where the shader has those
        /// properties.
        /// </summary>
        private Material CanyonFinish(Material original, Color tint)
        {
            Material material = Own(new Material(original));
            material.color = tint;
            // Atlas UVs are already tiled by the wall coordinates; keep their chosen reading distance.
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap" })
                if (material.HasProperty(map)) { material.SetTextureScale(map, Vector2.one); material.SetTextureOffset(map, Vector2.zero); }
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.16f);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.48f);
            return material;
        }

        private void CreateIceCanyon(Material ice, Material deepIce, Material frost, Material snow)
        {
            // lengths holds the cumulative distance along the inner foot, entry 0. It becomes the
            // wall U coordinate, so texture runs continuously across chunk boundaries. The final
            // entry holds the full perimeter.
            Vector3[][] sections = BuildCanyonSections(); var lengths = new float[sections.Length];
            for (int i = 1; i < lengths.Length; i++) lengths[i] = lengths[i - 1] + Vector3.Distance(sections[i - 1][0], sections[i][0]);
            // Index order matters: 0 ice, 1 deep ice, 2 frost. These match the three triangle
            // lists and the submesh indices below.
            var materials = new[] { CanyonFinish(ice, new Color(.67f, .83f, .93f)), CanyonFinish(deepIce, new Color(.44f, .66f, .80f)), CanyonFinish(frost, new Color(.83f, .93f, .98f)) };
            Material snowMaterial = CanyonFinish(snow, Color.white);
            if (snowMaterial.HasProperty("_Glossiness")) snowMaterial.SetFloat("_Glossiness", 0.12f);
            if (snowMaterial.HasProperty("_BumpScale")) snowMaterial.SetFloat("_BumpScale", 0.28f);
            CreateCanyonApron(sections, snowMaterial);
            CreateCanyonExitFloor(sections, snowMaterial);
            CreateCanyonOuterSnow(sections, snowMaterial);
            // 32 chunks keep mesh CPU and coarse ground raycasts frame-safe while preserving S-closure.
            for (int startColumn = 0; startColumn < MeadowSegments; startColumn += CanyonChunkSegments)
            {
                int[] wallRange = CanyonWallRange(startColumn);
                int first = wallRange[0], last = wallRange[1]; if (first >= last) continue;
                var vertices = new List<Vector3>(); var uv = new List<Vector2>();
                var triangles = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
                for (int section = first; section < last; section++)
                {
                    for (int ring = 0; ring < CanyonBands; ring++)
                    {
                        // Feet and lower bands (0, 1, 8, 9) use deep ice, the crest bands (6, 7)
                        // use frost, and the rest use ice. The wrap from the last band back to 0
                        // closes the underside of the profile.
                        int next = (ring + 1) % CanyonBands; int material = ring < 2 || ring >= 8 ? 1 : ring >= 6 ? 2 : 0;
                        AddCanyonQuad(vertices, uv, triangles[material], sections[section][ring], sections[section][next],
                            sections[section + 1][next], sections[section + 1][ring], lengths[section], lengths[section + 1], ring == 6);
                    }
                }
                // Caps close the exposed ends of each chunk, including the ends at the gate, with
                // reversed winding between the start and the end cap.
                AddCanyonCap(vertices, uv, triangles[1], sections[first], true); AddCanyonCap(vertices, uv, triangles[1], sections[last], false);
                // Three submeshes, one per material; ApplyFittedSnow later appends a fourth.
                var mesh = Own(new Mesh()); mesh.name = "Canion_Gelo_Mesh_" + (first / CanyonChunkSegments); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.subMeshCount = triangles.Length;
                for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
                mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
                var quadrant = new GameObject("Canion_Gelo_Setor_" + (first / CanyonChunkSegments)); quadrant.transform.SetParent(_roomRoot.transform, false);
                quadrant.transform.position = RoomCenter; quadrant.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Every chunk shares the same three finish materials, matching the submesh order
                // above.
                var renderer = quadrant.AddComponent<MeshRenderer>(); renderer.sharedMaterials = materials; renderer.shadowCastingMode = ShadowCastingMode.Off;
                // The collider uses the wall mesh before snow splitting; the split only regroups
                // triangles, so the collision shape is the same.
                quadrant.AddComponent<MeshCollider>().sharedMesh = mesh;
                // A threshold of 0.66 of each chunk's own height puts snow only on upward faces in
                // its upper third.
                ApplyFittedSnow(quadrant, snowMaterial, 0.66f);
            }
            float minHeight = float.MaxValue, maxHeight = float.MinValue;
            // Entry 6 of each section is the crest, so this logs the range of crest heights.
            foreach (Vector3[] section in sections) { minHeight = Mathf.Min(minHeight, section[6].y); maxHeight = Mathf.Max(maxHeight, section[6].y); }
            Logger.LogMessage("[SalaPreta] Canion de gelo:32 setores com saida oeste, altura " + minHeight.ToString("0.0") + ".." + maxHeight.ToString("0.0") + "m; passagem198..201 ateX-250, ligada ao campo oeste; piso apoiado e ceu aberto.");
        }

        /// <summary>
        /// Appends four new vertices per quad with no sharing, so RecalculateNormals gives each
        /// quad flat normals and hard edges. Floors map mesh-space XZ at one tile per 8 units.
        /// Walls map running length and height at one tile per 7 units, with a and b using firstU
        /// and c and d using lastU.
        /// </summary>
        private static void AddCanyonQuad(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float firstU, float lastU, bool horizontal)
        {
            int start = vertices.Count; Vector3[] points = { a, b, c, d };
            for (int i = 0; i < points.Length; i++)
            {
                // Horizontal slabs use world XZ coordinates; walls use their running length and height.
                vertices.Add(points[i]); uv.Add(horizontal ? new Vector2(points[i].x, points[i].z) / 8f : new Vector2(i < 2 ? firstU : lastU, points[i].y) / 7f);
            }
            // The quad splits into triangles (a, b, c) and (a, c, d), so the points must be given
            // in order around the quad.
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2); triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        /// <summary>
        /// Fans triangles from the average of the section's points to each pair of neighbouring
        /// profile points. Each triangle gets its own three vertices.
        /// </summary>
        private static void AddCanyonCap(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, Vector3[] section, bool start)
        {
            // Dividing each point before summing gives the plain mean of the profile points.
            Vector3 center = Vector3.zero; foreach (Vector3 point in section) center += point / section.Length;
            for (int ring = 0; ring < section.Length; ring++)
            {
                int next = (ring + 1) % section.Length; int index = vertices.Count;
                foreach (Vector3 point in new[] { center, section[start ? next : ring], section[start ? ring : next] })
                { vertices.Add(point); uv.Add(new Vector2(Mathf.Max(Mathf.Abs(point.x), Mathf.Abs(point.z)), point.y) / 7f); }
                triangles.Add(index); triangles.Add(index + 1); triangles.Add(index + 2);
            }
        }

        /// <summary>
        /// Fills the ground strip between the meadow edge and the canyon's inner foot with a
        /// walkable snow mesh, one quad per segment. The wall foot is lifted to 0.025 to sit level
        /// with the meadow edge. CanyonMeadowPoint(segment + 1) wraps through CanyonAngle's modulo
        /// on the last segment.
        /// </summary>
        private void CreateCanyonApron(Vector3[][] sections, Material snow)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int segment = 0; segment < MeadowSegments; segment++)
            {
                Vector3 a = sections[segment][0], b = sections[segment + 1][0]; a.y = b.y = 0.025f;
                AddCanyonQuad(vertices, uv, triangles, CanyonMeadowPoint(segment), a, b, CanyonMeadowPoint(segment + 1), 0f, 0f, true);
            }
            var mesh = Own(new Mesh()); mesh.name = "Neve_Pe_Canion_Mesh"; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var root = new GameObject("Neve_Pe_Canion"); root.transform.SetParent(_roomRoot.transform, false); root.transform.position = RoomCenter;
            root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = snow; renderer.shadowCastingMode = ShadowCastingMode.Off;
            root.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Quad from the inner canyon foot out to the square contour of half-width 250, lifted to
        /// 0.025. It fills the gate opening where no wall is built.
        /// </summary>
        private static Vector3[] CanyonGateFloorQuad(Vector3[][] sections, int segment)
        {
            Vector3 inner = sections[segment][0], outer = sections[segment + 1][0]; inner.y = outer.y = 0.025f;
            return new[] { inner, CanyonPoint(CanyonAngle(segment), 250f, 0.025f), CanyonPoint(CanyonAngle(segment + 1), 250f, 0.025f), outer };
        }

        /// <summary>
        /// Same as the gate quad, but starts at the outer foot, entry 9, so it covers ground behind
        /// the walls out to 250.
        /// </summary>
        private static Vector3[] CanyonOuterSnowQuad(Vector3[][] sections, int segment)
        {
            Vector3 inner = sections[segment][9], outer = sections[segment + 1][9]; inner.y = outer.y = 0.025f;
            return new[] { inner, CanyonPoint(CanyonAngle(segment), 250f, 0.025f), CanyonPoint(CanyonAngle(segment + 1), 250f, 0.025f), outer };
        }

        private void CreateCanyonOuterSnow(Vector3[][] sections, Material snow)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int segment = 0; segment < MeadowSegments; segment++)
            {
                // Gate segments are skipped because the exit floor already covers them from the
                // inner foot outward.
                if (segment < CanyonGateStart || segment >= CanyonGateEnd)
                {
                    Vector3[] q = CanyonOuterSnowQuad(sections, segment); AddCanyonQuad(vertices, uv, triangles, q[0], q[1], q[2], q[3], 0f, 0f, true);
                }
            }
            // This mesh gets no collider; it only covers the ground visually behind the walls.
            var mesh = Own(new Mesh()); mesh.name = "Neve_Exterior_Canion_Mesh"; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var root = new GameObject("Neve_Exterior_Canion"); root.transform.SetParent(_roomRoot.transform, false); root.transform.position = RoomCenter;
            root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = snow; renderer.shadowCastingMode = ShadowCastingMode.Off;
            Logger.LogMessage("[SalaPreta] Neve exterior do canion: faixa antes descoberta ate250m coberta; passagem e piso fisico preservados.");
        }

        /// <summary>
        /// Builds the walkable floor across the gate segments, from the canyon's inner foot to 250
        /// units out.
        /// </summary>
        private void CreateCanyonExitFloor(Vector3[][] sections, Material snow)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int segment = CanyonGateStart; segment < CanyonGateEnd; segment++)
            {
                Vector3[] quad = CanyonGateFloorQuad(sections, segment);
                AddCanyonQuad(vertices, uv, triangles, quad[0], quad[1], quad[2], quad[3], 0f, 0f, true);
            }
            var mesh = Own(new Mesh()); mesh.name = "Passagem_Oeste_Canion_Mesh"; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var root = new GameObject("Passagem_Oeste_Canion"); root.transform.SetParent(_roomRoot.transform, false); root.transform.position = RoomCenter;
            root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = snow; renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Keep the finish layer walkable.
            root.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Loads the color atlas from Assets/Houses beside the plugin assembly and builds one
        /// shared material. It then seats two cottages on the collider of the child
        /// Campo_Branco_Cidade. Any exception, such as a missing file, an unreadable image, a
        /// missing ground object or a missed raycast, is logged. The remaining cottages are then
        /// skipped, and a cottage already built stays.
        /// </summary>
        private void CreateImportedSnowCottages(Material snow, Material foundation)
        {
            try
            {
                string package = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets", "Houses");
                var colormap = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false));
                // LoadImage replaces the 2x2 placeholder with the image's real size; false means
                // the bytes did not decode.
                if (!colormap.LoadImage(File.ReadAllBytes(Path.Combine(package, "Textures", "colormap.png")))) throw new InvalidDataException("Colormap das casas invalido.");
                // Point filtering and clamping keep each atlas texel's color unblended with its
                // neighbours.
                colormap.name = "Kenney_FantasyTown_Colormap"; colormap.wrapMode = TextureWrapMode.Clamp; colormap.filterMode = FilterMode.Point;
                Material material = CreateMaterial(Color.white, Color.black); material.mainTexture = colormap;
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
                // Updates collider positions from recent transform changes so the raycasts below
                // hit the ground where it currently is.
                Physics.SyncTransforms();
                Collider ground = _roomRoot.transform.Find("Campo_Branco_Cidade").GetComponent<Collider>();
                CreateSnowCottage(package, material, snow, foundation, ground, new Vector3(-135f, 0f, 35f), 25f, 3, true);
                CreateSnowCottage(package, material, snow, foundation, ground, new Vector3(-25f, 0f, -145f), -20f, 2, false);
            }
            catch (Exception error)
            {
                Logger.LogError("[SalaPreta] Casas decorativas nao carregadas: " + error);
            }
        }

        /// <summary>
        /// Samples the ground on a 3x3 grid under the rotated footprint and sets the floor just
        /// above the highest hit. A foundation box reaches down past the lowest hit. Walls, roof,
        /// chimney and gables are then added under one root with a single box collider. For 3
        /// cells, depth is 7.2 and the z samples are at 3.9 on either side.
        /// </summary>
        private void CreateSnowCottage(string folder, Material material, Material snow, Material foundation, Collider ground, Vector3 offset, float yaw, int depthCells, bool timber)
        {
            float depth = depthCells * 2.4f; Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            float highest = float.MinValue, lowest = float.MaxValue;
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
            {
                var origin = RoomCenter + offset + rotation * new Vector3(x * 2.7f, 10f, z * (depth * .5f + .3f));
                RaycastHit hit;
                // Rays start 10 above the footprint and reach 20, so any sample outside the field
                // or beyond that span throws and aborts the cottage before anything is created.
                if (!ground.Raycast(new Ray(origin, Vector3.down), out hit, 20f)) throw new InvalidOperationException("Casa fora do campo de neve: " + offset);
                highest = Mathf.Max(highest, hit.point.y); lowest = Mathf.Min(lowest, hit.point.y);
            }
            // Example: hits from 0.10 to 0.30 give surface 0.345 and skirt -0.06, so a foundation
            // 0.405 tall centered at 0.1425.
            float surface = highest + 0.045f, skirt = lowest - 0.16f; // foundation fills the gaps down to the lowest sample
            Vector3 position = RoomCenter + offset; position.y = surface;
            CreateCube("Casa_Neve_Fundacao", new Vector3(position.x, (surface + skirt) * .5f, position.z), new Vector3(5.3f, surface - skirt, depth + .5f), foundation, true).transform.rotation = rotation;
            // The root keeps world space on parenting, and its world position and rotation are set
            // directly afterwards.
            var root = new GameObject(timber ? "Casa_Neve_Oeste" : "Casa_Neve_Sul"); root.transform.SetParent(_roomRoot.transform, true);
            root.transform.position = position; root.transform.rotation = rotation;
            string wall = timber ? "wall-wood" : "wall";
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < depthCells; i++)
                    AddCottagePart(root, folder, wall + (i == 1 ? "-window-shutters" : ""), new Vector3(side * 1.2f, 0f, -depth * .5f + 2.4f * (i + 0.5f)), side == 1 ? 0f : 180f, Vector3.one * 2.4f, material, null);
            }
            for (int i = 0; i < 2; i++)
            {
                // Despite its name, z is the x position of the two end-wall cells, -1.2 and +1.2.
                // The front end gets a window and a door, and the back end gets plain walls.
                float z = -2.4f + 2.4f * (i + 0.5f);
                AddCottagePart(root, folder, wall + (i == 1 ? "-door" : "-window-shutters"), new Vector3(z, 0f, -depth * .5f + 1.2f), 90f, Vector3.one * 2.4f, material, null);
                AddCottagePart(root, folder, wall, new Vector3(z, 0f, depth * .5f - 1.2f), 270f, Vector3.one * 2.4f, material, null);
            }
            // The roof is scaled to the house depth and receives the snow material; the chimney
            // does not.
            AddCottagePart(root, folder, "roof-gable-end", new Vector3(0f, 2.4f, 0f), 90f, new Vector3(depth, 4.0800004f, 4.8f), material, snow);
            AddCottagePart(root, folder, "chimney", new Vector3(-.7f, 3.4f, depth * .22f), 0f, new Vector3(1.8f, 2.1f, 1.8f), material, null);
            CreateCottageGables(root, 4.8f, depth, 2.4f, 2.3285f, foundation);
            // One box covers the wall block: 4.8 wide, 2.4 tall and the full depth, centered at
            // half the wall height.
            var collider = root.AddComponent<BoxCollider>(); collider.center = new Vector3(0f, 1.2f, 0f); collider.size = new Vector3(4.8f, 2.4f, depth);
            Logger.LogMessage("[SalaPreta] Casa Kenney decorativa: " + root.name + " em " + FormatVector(position) + "; base apoiada em9 amostras do campo.");
        }
    }
}
