/*
 * Generates the room's procedural winter scenery: merged snow patches with lanterns, two cached
 * grayscale tiling textures, boulder, log and supply groups across the Fenda field, one paving
 * mesh for plaza and paths, and ruins made of a broken tower, walls, a headless statue, rubble, a
 * cave portal and crystal clusters. Meshes built here are parented under _roomRoot and placed from
 * RoomCenter, with heights taken from the y of FendaPoint. FendaPavingKind and FendaPavingDistance
 * share one plaza outline and a 2.1 path half-width, so the paving mesh's clipped edge and its
 * plaza/path submesh choice agree. CreateFendaFieldScenery needs a child named
 * "VilaFenda_Tronco_Caido_0" under _roomRoot before it runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Packs all snow patches into one mesh and one renderer, then stacks four lanterns from
        /// cylinder and sphere helpers. The snow material is copied, while stone and glow are
        /// passed straight to the helpers.
        /// </summary>
        private void CreateCityWinterDetails(Material snow, Material stone, Material glow)
        {
            // Patch centres in room-local XZ. Each patch becomes 1 centre vertex plus 3 rings of
            // 24, so 73 vertices per patch and 657 in total.
            var snowCurves = new[]
            {
                new Vector2(-54f, -40f), new Vector2(54f, -40f), new Vector2(-54f, 38f), new Vector2(54f, 38f),
                new Vector2(-40f, 55f), new Vector2(0f, 55f), new Vector2(40f, 55f), new Vector2(-40f, -55f), new Vector2(40f, -55f)
            };
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            for (var r = 0; r < snowCurves.Length; r++)
            {
                // Index of this patch's first vertex, so the triangle indices below are offset per
                // patch.
                var center = vertices.Count;
                vertices.Add(new Vector3(snowCurves[r].x, 0.11f, snowCurves[r].y));
                uv.Add(snowCurves[r] / 4f);
                for (var l = 1; l <= 3; l++)
                {
                    for (var i = 0; i < 24; i++)
                    {
                        var a = i * Mathf.PI * 2f / 24f;
                        // The 3- and 5-lobe terms push the radius up to ±0.14 around 0.86, and
                        // adding the patch index r gives each patch a different outline.
                        var lobe = 0.86f + Mathf.Sin(a * 3f + r) * 0.09f + Mathf.Cos(a * 5f - r) * 0.05f;
                        var scale = Mathf.Clamp01(l / 3f) * lobe;
                        // Ring scale l/3 is 1/3, 2/3 or 1, so Clamp01 never clips here. Height
                        // .035 + .075*(1-l/3)^2 gives about .068, .043 and .035, a dome falling
                        // from the .11 centre toward the rim.
                        var edgeHeight = .035f + .075f * (1 - Mathf.Clamp01(l / 3f)) * (1 - Mathf.Clamp01(l / 3f));
                        // Radius 4 along x and 3 along z makes each full ring an ellipse about 8
                        // by 6 units, before lobe.
                        var p = new Vector3(snowCurves[r].x + Mathf.Cos(a) * scale * 4f, edgeHeight, snowCurves[r].y + Mathf.Sin(a) * scale * 3f);
                        // Planar UVs are position/4, the same mapping as the centre vertex, so
                        // texture spacing is identical across all patches.
                        vertices.Add(p); uv.Add(new Vector2(p.x,p.z)/4f);
                    }
                }
                // Vertex i of ring l (l from 0) is at center+1+l*24+i. One fan triangle joins the
                // centre to the inner ring, and two triangles per step bridge ring l to l+1.
                // Ordering center, next, i is clockwise seen from above, which Unity treats as
                // upward-facing.
                for (var i = 0; i < 24; i++)
                {
                    // Wraps the last segment back to vertex 0 of the ring.
                    var next = (i + 1) % 24;
                    triangles.Add(center); triangles.Add(center + 1 + next); triangles.Add(center + 1 + i);
                    for (var l = 0; l < 2; l++)
                    {
                        var a0 = center + 1 + l * 24 + i; var b0 = center + 1 + l * 24 + next;
                        var a1 = a0 + 24; var b1 = b0 + 24;
                        triangles.Add(a0); triangles.Add(b0); triangles.Add(a1);
                        triangles.Add(b0); triangles.Add(b1); triangles.Add(a1);
                    }
                }
            }
            var mesh = Own(new Mesh { name = "Neve_Margens_Centro" });
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var snowPatches = new GameObject("Neve_Margens_Centro");
            // Parented without keeping world position, then moved to RoomCenter, so the vertex
            // coordinates act as offsets from the room centre.
            snowPatches.transform.SetParent(_roomRoot.transform, false);
            snowPatches.transform.position = RoomCenter;
            snowPatches.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Tiling is reset on a copy, so the snow material passed in keeps its own texture
            // scales.
            var patchMaterial = Own(new Material(snow));
            patchMaterial.mainTextureScale = Vector2.one;
            // These texture slots are only touched when the shader has them.
            if (patchMaterial.HasProperty("_BumpMap")) { patchMaterial.SetTextureScale("_BumpMap", Vector2.one); }
            if (patchMaterial.HasProperty("_MetallicGlossMap")) { patchMaterial.SetTextureScale("_MetallicGlossMap", Vector2.one); }
            var patchRenderer = snowPatches.AddComponent<MeshRenderer>(); patchRenderer.sharedMaterial = patchMaterial;
            patchRenderer.shadowCastingMode = ShadowCastingMode.Off;

            var lanterns = new[] { new Vector3(-39f,0f,-31f), new Vector3(39f,0f,-31f), new Vector3(-43f,0f,25f), new Vector3(43f,0f,25f) };
            for (var i = 0; i < lanterns.Length; i++)
            {
                // Each listed corner is shifted by (-5.8, .44, -3.5). The parts are then stacked
                // upward from p: base at .08, stem at .42, glow at .85, cap at 1.05.
                var p = RoomCenter + lanterns[i] + new Vector3(-5.8f, .44f, -3.5f);
                CreateCylinder("Lanterna_Ruina_Base_" + i, p + Vector3.up * .08f, new Vector3(.5f,.08f,.5f), stone, false);
                CreateCylinder("Lanterna_Ruina_Haste_" + i, p + Vector3.up * .42f, new Vector3(.08f,.34f,.08f), stone, false);
                CreateSphere("Lanterna_Ruina_Lume_" + i, p + Vector3.up * .85f, new Vector3(.22f,.32f,.22f), glow, false);
                CreateCylinder("Lanterna_Ruina_Tampa_" + i, p + Vector3.up * 1.05f, new Vector3(.32f,.04f,.32f), stone, false);
            }
            Logger.LogMessage("[SalaPreta]9 manchas de neve em1 mesh e4 lanternas sem luz adicional/colisao; arena e portais livres.");
        }

        /// <summary>
        /// Built on the first call and cached in _compactStoneTexture, so later calls return the
        /// same texture. It is a 128x128 block pattern with rows 32 px tall.
        /// </summary>
        private Texture2D CompactStoneTexture()
        {
            if (_compactStoneTexture != null) { return _compactStoneTexture; }
            var pixels = new Color[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                // Alternates 0 and 1 every 32 rows. For example, y=40 gives 1, so that row's
                // vertical joints shift 32 px.
                var joint = (y / 32) % 2;
                for (var x = 0; x < 128; x++)
                {
                    // A pixel is mortar in the first 2 px of every 32-px row, or where the
                    // row-shifted x modulo MeadowRings is below 2.
                    var mortar = (x + joint * 32) % MeadowRings < 2 || y % 32 < 2;
                    var grain = Mathf.PerlinNoise(x * .047f + 4.7f, y * .053f + 9.1f);
                    // Cheap integer hash masked to 0..15, then scaled to 0..1. For example, x=1,
                    // y=1 gives 37+73+3=113, and 113&15=1, so 1/15≈.067.
                    var crush = ((x * 37 + y * 73 + x * y * 3) & 15) / 15f;
                    // The ternary binds last, so mortar is a flat .67. Stone is .82 varied by ±.09
                    // of noise and ±.0275 of hash speckle.
                    var value = mortar ? .67f : .82f + (grain - .5f) * .18f + (crush - .5f) * .055f;
                    // Written in gray, so the material colour supplies the tint.
                    pixels[y * 128 + x] = new Color(value, value, value, 1f);
                }
            }
            _compactStoneTexture = MakeCompactTexture("Codex_Pedra_Compacta_128", pixels, 128);
            return _compactStoneTexture;
        }

        /// <summary>
        /// Cached like the stone texture. It gives 32-px boards separated by darker 2-px seams.
        /// </summary>
        private Texture2D CompactTimberTexture()
        {
            if (_compactTimberTexture != null) { return _compactTimberTexture; }
            var pixels = new Color[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    // Noise frequencies differ on x and y, which stretches the grain sideways.
                    var grain = Mathf.PerlinNoise(x * .032f + 13f, y * .061f + 7f);
                    var wave = Mathf.Sin(y * .37f + grain * 4f);
                    // Seam rows are .68. Board pixels are .84 with a noise-bent sine wave of ±.09
                    // and a further ±.045 of noise, which gives wavy grain.
                    var joint = y % 32 < 2 ? .68f : .84f + wave * .09f + (grain - .5f) * .09f;
                    pixels[y * 128 + x] = new Color(joint, joint, joint, 1f);
                }
            }
            _compactTimberTexture = MakeCompactTexture("Codex_Madeira_Compacta_128", pixels, 128);
            return _compactTimberTexture;
        }

        /// <summary>
        /// pixels must hold size*size colours, in rows. The texture is RGB24 with a mip chain and
        /// repeat wrapping for tiling.
        /// </summary>
        private Texture2D MakeCompactTexture(string name, Color[] pixels, int size)
        {
            var texture = Own(new Texture2D(size, size, TextureFormat.RGB24, true));
            texture.name = name; texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear;
            // Apply(true, true) builds the mipmaps and drops the CPU-side copy, so the pixels
            // cannot be read or changed afterwards.
            texture.SetPixels(pixels); texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Loads three boulder meshes and a fallen tree from Assets/OrganicWinter beside the
        /// plugin. It then walks FendaFieldLayout.Sites: kind 0 places a supply stack, kind 1 a log
        /// with two rocks, and any other kind three rocks. Sites blocked by existing room colliders
        /// are skipped, and a failing group is logged without stopping the rest.
        /// </summary>
        private void CreateFendaFieldScenery(Material stone, Material wood, Material iron)
        {
            var assets = global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(Info.Location), "Assets", "OrganicWinter");
            var boulders = new Mesh[3];
            for (var i = 0; i < boulders.Length; i++)
            {
                boulders[i] = LoadCottageObj(global::System.IO.Path.Combine(assets, "boulder_" + (i + 1) + ".obj"), false);
                // Tangents are rebuilt because the stone and wood materials may use normal maps.
                boulders[i].RecalculateTangents();
            }
            var log = LoadCottageObj(global::System.IO.Path.Combine(assets, "fallen_tree.obj"), false);
            log.RecalculateTangents();
            // Transform.Find returns null when this child is absent. GetComponent then throws
            // here, before the per-site try block, and no group is placed.
            var woodMaterial = _roomRoot.transform.Find("VilaFenda_Tronco_Caido_0").GetComponent<MeshRenderer>().sharedMaterial;
            var logMaterial = Own(new Material(woodMaterial));
            // The tinted copy has emission off, which leaves the borrowed wood material unchanged.
            logMaterial.color = new Color(.70f,.64f,.53f); logMaterial.DisableKeyword("_EMISSION");
            // Bump scale and the _NORMALMAP keyword are only set when the shader has a _BumpMap
            // slot.
            if (logMaterial.HasProperty("_BumpMap")) { logMaterial.SetFloat("_BumpScale", .45f); logMaterial.EnableKeyword("_NORMALMAP"); }
            var rockMaterials = new Material[3];
            var rockColors = new[] { new Color(.53f,.59f,.62f), new Color(.68f,.57f,.43f), new Color(.38f,.48f,.33f) };
            // Three coloured copies of the stone material: cool gray, tan and mossy green.
            for (var i = 0; i < rockMaterials.Length; i++) { rockMaterials[i] = Own(new Material(stone)); rockMaterials[i].color = rockColors[i]; rockMaterials[i].name = "VilaFenda_Campo_Pedra_" + i; }
            var cratesMesh = FindNativeMesh(new[] { "crate", "woodbox", "wood_box" });
            var barrelMesh = FindNativeMesh(new[] { "barrel", "cask" });
            var placedFeatures = 0; var placedObjects = 0;
            for (var index = 0; index < FendaFieldLayout.Sites.Length; index++)
            {
                var site = FendaFieldLayout.Sites[index];
                // Pushes transform changes into physics so the overlap query also sees colliders
                // from groups placed earlier in this loop, even before a physics step.
                Physics.SyncTransforms();
                var foot = FendaPoint(site.X, site.Z);
                // The whole group is skipped when any room object other than ground is near the
                // site.
                if (!FendaFieldSiteClear(foot)) { Logger.LogWarning("[FendaCampo] OMITIDO grupo" + index + " por obstaculo existente."); continue; }
                // Child count before the group. The difference after placement counts the objects
                // this group added directly under _roomRoot.
                var firstChild = _roomRoot.transform.childCount;
                try
                {
                    if (site.Kind == 0)
                    {
                        // TrĂŞs caixas/barril formam um pequeno apoio de caixas independente do loot.
                        for (var i = 0; i < 3; i++)
                        {
                            // Three props sit at x offsets -1.6, 0 and +1.6, with the middle one
                            // pushed 1.3 forward in z.
                            var x = site.X + (i - 1) * 1.6f;
                            var z = site.Z + (i == 1 ? 1.3f : 0f);
                            var p = FendaPoint(x, z);
                            // Samples a 3x3 grid spaced .85 around the footprint and keeps the
                            // lowest ground height. Sinking .025 below it keeps corners on a slope
                            // from floating.
                            var lowestFoot = p.y;
                            for (var dx = -1; dx <= 1; dx++)
                                for (var dz = -1; dz <= 1; dz++)
                                    lowestFoot = Mathf.Min(lowestFoot, FendaPoint(x + dx * .85f, z + dz * .85f).y);
                            p.y = lowestFoot - .025f; var before = _roomRoot.transform.childCount;
                            // Prop 2 is the barrel and prop 0 is scaled 1.25. Each prop turns a
                            // further 23 degrees.
                            CreateSupplyProp(i == 2 ? barrelMesh : cratesMesh, p, i == 0 ? 1.25f : 1f, site.Yaw + i * 23, i == 2, wood, iron, null);
                            // Renames the first child created by CreateSupplyProp. This relies on
                            // it appending at least one child directly under _roomRoot.
                            _roomRoot.transform.GetChild(before).name = "VilaFenda_Campo_Suprimento_" + index + "_" + i;
                        }
                    }
                    else
                    {
                        if (site.Kind == 1)
                        {
                            FendaImportedProp("VilaFenda_Campo_Tronco_" + index, log, site.X, site.Z, 3.8f, site.Yaw, logMaterial, false);
                        }
                        // Kind 1 pairs the log with 2 rocks. Other non-zero kinds get 3 rocks and
                        // no log.
                        var rocks = site.Kind == 1 ? 2 : 3;
                        for (var i = 0; i < rocks; i++)
                        {
                            // Steps of 137 degrees spread rocks around a 2.1-unit circle. For
                            // example, yaw 0 gives 0, 137 and 274 degrees.
                            var a = (site.Yaw + i * 137) * Mathf.Deg2Rad;
                            var x = site.X + Mathf.Cos(a) * 2.1f; var z = site.Z + Mathf.Sin(a) * 2.1f;
                            // The first rock is the large one: 3.4, 4.1 or 4.8 depending on index
                            // % 3. The others are 1.85 and 2.3.
                            var scale = i == 0 ? 3.4f + (index % 3) * .7f : 1.4f + i * .45f;
                            // (index+i)%3 rotates both mesh and colour, so neighbouring sites and
                            // rocks within a site differ.
                            FendaImportedProp("VilaFenda_Campo_Rocha_" + index + "_" + i, boulders[(index + i) % 3], x, z, scale, site.Yaw + i * 53, rockMaterials[(index + i) % 3], false);
                        }
                    }
                    // Counted only when the group finishes. If a helper throws, objects it already
                    // created stay in the scene but are not counted.
                    placedFeatures++; placedObjects += _roomRoot.transform.childCount - firstChild;
                }
                catch (global::System.Exception error) { Logger.LogError("[FendaCampo] Falha grupo" + index + ": " + error); }
            }
            Logger.LogMessage("[FendaCampo] PRONTO:" + placedFeatures + "/32grupos," + placedObjects + "objetos;rochas/troncos/suprimentos SOLIDOS,apoio real,sem loot;reservas combate/trilha preservadas.");
        }

        /// <summary>
        /// Probes a radius-6 sphere centred 2 units above the foot on all layers, ignoring
        /// triggers. Only colliders under _roomRoot that are not in _fendaGround block a site, so
        /// outside objects and ground do not.
        /// </summary>
        private bool FendaFieldSiteClear(Vector3 foot)
        {
            foreach (var collider in Physics.OverlapSphere(foot + Vector3.up * 2f, 6f, ~0, QueryTriggerInteraction.Ignore))
                if (collider != null && collider.transform.IsChildOf(_roomRoot.transform) && !_fendaGround.Contains(collider)) { return false; }
            return true;
        }

        /// <summary>
        /// Returns 2 inside the plaza, 1 within 2.1 of any path segment, and 0 elsewhere. The plaza
        /// is a wavy circle around (0,10) with radius 9.8±.7. Because the plaza is tested first,
        /// overlaps count as plaza; for example, (0,10) returns 2.
        /// </summary>
        internal static int FendaPavingKind(float x, float z)
        {
            var p = new Vector2(x, z);
            var outerOffset = p - new Vector2(0f, 10f);
            var angle = Mathf.Atan2(outerOffset.y, outerOffset.x);
            var plazaRadius = 9.8f + .5f * Mathf.Sin(angle * 3f) + .2f * Mathf.Sin(angle * 7f);
            if (outerOffset.magnitude < plazaRadius) { return 2; }
            foreach (var link in FendaPaths)
            {
                var a = new Vector2(link.x, link.y); var b = new Vector2(link.z, link.w);
                var direction = b - a;
                // Projects the point onto the segment from (x,y) to (z,w), clamped to its ends, to
                // find the nearest point on it.
                var amount = Mathf.Clamp01(Vector2.Dot(p - a, direction) / direction.sqrMagnitude);
                if (Vector2.Distance(p, a + direction * amount) < 2.1f) { return 1; }
            }
            return 0;
        }

        /// <summary>
        /// Signed value that is negative inside the plaza or within 2.1 of a path and positive
        /// outside. Taking the minimum joins the shapes. The plaza term is a radial difference, not
        /// true distance, but it crosses zero exactly where FendaPavingKind's plaza edge is.
        /// </summary>
        private static float FendaPavingDistance(Vector2 point)
        {
            var offset = point - new Vector2(0f, 10f);
            var angle = Mathf.Atan2(offset.y, offset.x);
            var distance = offset.magnitude - (9.8f + .5f * Mathf.Sin(angle * 3f) + .2f * Mathf.Sin(angle * 7f));
            foreach (var link in FendaPaths)
            {
                var a = new Vector2(link.x, link.y); var direction = new Vector2(link.z, link.w) - a;
                var amount = Mathf.Clamp01(Vector2.Dot(point - a, direction) / direction.sqrMagnitude);
                distance = Mathf.Min(distance, Vector2.Distance(point, a + direction * amount) - 2.1f);
            }
            return distance;
        }

        /// <summary>
        /// Clips a 1-unit grid (x -46..46, z -34..48) against the paving distance field. Each cell
        /// keeps its inside corners plus interpolated edge crossings in order, and fan-triangulates
        /// the polygon into one shared-vertex mesh without a collider.
        /// </summary>
        private void CreateFendaRoads(Material plaza, Material path)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var plain = new List<int>();
            var stone = new List<int>();
            var indexes = new Dictionary<Vector2, int>();
            for (var z = -34; z < 49; z++)
            {
                for (var x = -46; x < 47; x++)
                {
                    var cell = new[] { new Vector2(x, z), new Vector2(x, z + 1), new Vector2(x + 1, z + 1), new Vector2(x + 1, z) };
                    var inside = new List<Vector2>();
                    for (var i = 0; i < 4; i++)
                    {
                        var a = cell[i]; var b = cell[(i + 1) % 4];
                        var da = FendaPavingDistance(a); var db = FendaPavingDistance(b);
                        if (da <= 0) { inside.Add(a); }
                        // Crossing point t = da/(da-db); da and db have opposite signs, so the
                        // divisor is never zero. For example, da=-.5 and db=1.5 give t=.25.
                        if ((da <= 0) != (db <= 0)) { inside.Add(Vector2.Lerp(a, b, da / (da - db))); }
                    }
                    // Fewer than 3 points encloses no area.
                    if (inside.Count < 3) { continue; }
                    var loop = new int[inside.Count];
                    for (var i = 0; i < inside.Count; i++)
                    {
                        // Rounding to 1e-4 lets adjacent cells, which interpolate the shared edge
                        // in opposite directions, map tiny float differences onto one dictionary
                        // key, so vertices are shared.
                        var p = new Vector2(Mathf.Round(inside[i].x * 10000f) / 10000f, Mathf.Round(inside[i].y * 10000f) / 10000f);
                        // Height follows FendaPoint relative to the object's origin, lifted .06 so
                        // the paving sits above the ground. UV is world XZ/3 for continuous
                        // tiling.
                        if (!indexes.TryGetValue(p, out var index)) { index = vertices.Count; indexes.Add(p, index); var local = FendaPoint(p.x, p.y) - (RoomCenter + FendaLocal); vertices.Add(local + Vector3.up * .06f); uv.Add(p / 3f); }
                        loop[i] = index;
                    }
                    // The whole cell is assigned by its centre, so a cell straddling the plaza
                    // edge goes entirely to one submesh.
                    var faces = FendaPavingKind(x + .5f, z + .5f) == 2 ? stone : plain;
                    for (var i = 1; i < loop.Length - 1; i++)
                    {
                        var a = vertices[loop[0]]; var b = vertices[loop[i]]; var c = vertices[loop[i + 1]];
                        // With the cell corners listed clockwise from above, front-facing
                        // triangles have a positive y cross product. Near-zero or negative results
                        // are degenerate slivers from clipping, and they are dropped.
                        if (Vector3.Cross(b - a, c - a).y < .000001f) { continue; }
                        faces.Add(loop[0]); faces.Add(loop[i]); faces.Add(loop[i + 1]);
                    }
                }
            }
            var mesh = Own(new Mesh { name = "VilaFenda_Pavimento_Unico_Mesh" });
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.subMeshCount = 2;
            mesh.SetTriangles(plain, 0); mesh.SetTriangles(stone, 1);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var pavingObject = new GameObject("VilaFenda_Pavimento_Unico");
            pavingObject.transform.SetParent(_roomRoot.transform, true);
            pavingObject.transform.position = RoomCenter + FendaLocal;
            pavingObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var surface = pavingObject.AddComponent<MeshRenderer>();
            // Material order matches submesh order: 0 holds path faces and 1 holds plaza faces.
            surface.sharedMaterials = new[] { path, plaza };
            Logger.LogMessage("[VilaFenda] Pavimento conectado:" + vertices.Count + "vertices;sem faces sobrepostas/colisor extra,segue piso real.");
        }

        /// <summary>
        /// Builds a mesh from the given lists, whose vertices are offsets from origin, and places
        /// it under _roomRoot at origin. When solid is set, a MeshCollider uses the same mesh.
        /// </summary>
        private GameObject FendaMesh(string name, Vector3 origin, List<Vector3> vertices, List<Vector2> uv, List<int> faces, Material material, bool solid)
        {
            var mesh = Own(new Mesh { name = name + "_Mesh" });
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(faces, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var mg = new GameObject(name); mg.transform.SetParent(_roomRoot.transform, true);
            mg.transform.position = origin;
            mg.AddComponent<MeshFilter>().sharedMesh = mesh;
            mg.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (solid) { mg.AddComponent<MeshCollider>().sharedMesh = mesh; }
            return mg;
        }

        /// <summary>
        /// Places ruins around RoomCenter+FendaLocal. The tower, walls and statue are built as
        /// custom meshes, and the rubble, pedestal and cave come from jagged-mass helpers.
        /// </summary>
        private void CreateFendaRuins(Material stone, Material trim)
        {
            var origin = RoomCenter + FendaLocal;
            CreateFendaTower(stone);

            for (var wall = 0; wall < 2; wall++)
            {
                var source = new Vector3[13];
                for (var i = 0; i < source.Length; i++)
                {
                    // Wall 0 runs along x from -39 to -21 with z wobbling about 22. Wall 1 runs
                    // along z from -4 to 12.8 near x 32.
                    var x = wall == 0 ? -39f + i * 1.5f : 32f + Mathf.Sin(i * .3f) * 2f;
                    var z = wall == 0 ? 22f + Mathf.Sin(i * .35f) * 2f : -4f + i * 1.4f;
                    // Each point takes the local ground height minus the origin height and sinks
                    // .12.
                    source[i] = new Vector3(x, FendaPoint(x, z).y - origin.y - .12f, z);
                }
                CreateErodedWall("VilaFenda_Muro_Roto_" + wall, origin, source, 2.4f, trim, null, 38120 + wall);
            }
            // The statue stands at (0,10), the centre of the plaza outline in FendaPavingKind.
            var statueCenter = FendaPoint(0f, 10f);
            CreateJaggedIceMass("VilaFenda_Estatua_Pedestal", statueCenter - Vector3.up * .1f, 1.55f, .75f, trim, 38140, true);
            CreateFendaStatue(statueCenter + Vector3.up * .42f, stone);
            var head = CreateSphere("VilaFenda_Estatua_Cabeca_Caida", FendaPoint(2.6f, 8.8f) + Vector3.up * .26f, new Vector3(.64f, .55f, .72f), stone, true);
            head.transform.rotation = Quaternion.Euler(27f, 32f, -48f);
            for (var i = 0; i < 5; i++)
            {
                CreateJaggedIceMass("VilaFenda_Entulho_Torre_" + i, FendaPoint(-33f + i, 30 - i % 2) - Vector3.up * .15f, .65f + (i % 2) * .2f, .6f + (i % 3) * .18f, stone, 38160 + i, true);
            }
            // Two pillars 4.8 either side of the portal, an arch 3.8 above it and a sealing mass
            // one unit behind form the closed cave mouth.
            var portal = FendaPoint(38f, 43f);
            for (var side = -1; side <= 1; side += 2)
            {
                CreateJaggedIceMass("VilaFenda_Caverna_Pilar_" + side, FendaPoint(38f + side * 4.8f, 43f) - Vector3.up * .2f, 3.2f, 6.5f, stone, 38200 + side, true);
            }
            CreateJaggedIceMass("VilaFenda_Caverna_Arco", portal + Vector3.up * 3.8f, 5.3f, 2.9f, trim, 38205, true);
            CreateJaggedIceMass("VilaFenda_Caverna_Selada", FendaPoint(38f, 44f) - Vector3.up * .2f, 4f, 4.8f, stone, 38206, true);
        }
        /// <summary>
        /// Sweeps 41 cross-sections along 300 degrees of arc (-60 to 240, in 7.5-degree steps)
        /// around (-34,37), with radius 3.7 and a slight wobble. The missing 60 degrees leaves the
        /// tower open. Each section is a 1-unit-thick rectangle from below ground up to its height.
        /// </summary>
        private void CreateFendaTower(Material stone)
        {
            var origin = RoomCenter + FendaLocal;
            var rings = new Vector3[41][];
            for (var ring = 0; ring < 41; ring++)
            {
                var span = -60f + ring * 300f / 40f;
                var angle = span * Mathf.Deg2Rad;
                var wobble = 1f + .055f * Mathf.Sin(angle * 3f) + .03f * Mathf.Cos(angle * 5f);
                var radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var segmentCenter = new Vector3(-34f + radial.x * 3.7f * wobble, 0f, 37f + radial.z * 3.7f * wobble);
                segmentCenter.y = FendaPoint(segmentCenter.x, segmentCenter.z).y - origin.y - .18f;
                // Gaussian notch 3.8 deep centred at 65 degrees. For example, ring 17 sits at 67.5
                // degrees, which lowers its height by about 3.79.
                var breach = 3.8f * Mathf.Exp(-Mathf.Pow((span - 65f) / 38f, 2f));
                var height = 10.6f + .9f * Mathf.Sin(angle * 2f) + .35f * Mathf.Sin(angle * 7f) - breach;
                // Ends taper down: rings 0, 1 and 2 lose 2, 1.33 and .67, mirrored at rings 40, 39
                // and 38.
                if (ring < 3 || ring > 37) { height -= 2f * (1f - Mathf.Min(ring, 40 - ring) / 3f); }
                rings[ring] = new[]
                {
                    segmentCenter - radial * 0.5f,
                    segmentCenter + radial * 0.5f,
                    segmentCenter + radial * 0.5f + Vector3.up * height,
                    segmentCenter - radial * 0.5f + Vector3.up * height
                };
            }
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (var ring = 0; ring < 40; ring++)
            {
                // Mean of the segment's 8 corners, passed to AddSceneryFace as the reference point
                // for that segment's four sides.
                var centroid = (rings[ring][0]+rings[ring][1]+rings[ring][2]+rings[ring][3]+rings[ring+1][0]+rings[ring+1][1]+rings[ring+1][2]+rings[ring+1][3]) / 8f;
                for (var corner = 0; corner < 4; corner++)
                {
                    var next = (corner + 1) % 4;
                    AddSceneryFace(vertices, uv, triangles, new[] { rings[ring][corner], rings[ring + 1][corner], rings[ring + 1][next], rings[ring][next] }, centroid);
                }
            }
            // End caps use the midpoint of the neighbouring section's diagonal as their reference
            // point.
            AddSceneryFace(vertices, uv, triangles, rings[0], (rings[1][0]+rings[1][2])*.5f);
            AddSceneryFace(vertices, uv, triangles, rings[40], (rings[39][0]+rings[39][2])*.5f);
            FendaMesh("VilaFenda_Torre_Partida", origin, vertices, uv, triangles, stone, true);
        }
        /// <summary>
        /// Builds a headless torso from 6 rings of WestFieldColumns points. The radii flare to .72
        /// at ring 3 for shoulders, depth is squashed to 70%, and the top ring's height ripples
        /// ±.12 as a broken neck.
        /// </summary>
        private void CreateFendaStatue(Vector3 origin, Material stone)
        {
            var heights = new[] { 0f, .7f, 1.55f, 2.25f, 2.62f, 2.82f };
            var radii = new[] { .62f, .52f, .43f, .72f, .52f, .24f };
            var rings = new Vector3[heights.Length][];
            for (var ring = 0; ring < rings.Length; ring++)
            {
                rings[ring] = new Vector3[WestFieldColumns];
                for (var i = 0; i < WestFieldColumns; i++)
                {
                    var a = i * Mathf.PI * 2f / WestFieldColumns;
                    var shoulder = 1f + .1f * Mathf.Sin(a * 7f + ring * .5f);
                    rings[ring][i] = new Vector3(Mathf.Cos(a) * radii[ring] * shoulder, heights[ring] + (ring == 5 ? Mathf.Sin(a * 3f) * .12f : 0f), Mathf.Sin(a) * radii[ring] * .7f * shoulder);
                }
            }
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (var ring = 0; ring < rings.Length - 1; ring++)
                for (var i = 0; i < WestFieldColumns; i++)
                {
                    var next = (i + 1) % WestFieldColumns;
                    // Each band's reference point lies on the axis at the band's mid-height.
                    AddSceneryFace(vertices, uv, triangles, new[] { rings[ring][i], rings[ring+1][i], rings[ring+1][next], rings[ring][next] }, Vector3.up * (heights[ring]+heights[ring+1]) * .5f);
                }
            // Bottom and top caps use points on the axis.
            AddSceneryFace(vertices, uv, triangles, rings[0], Vector3.up);
            AddSceneryFace(vertices, uv, triangles, rings[rings.Length - 1], Vector3.up * 2f);
            FendaMesh("VilaFenda_Estatua_Sem_Cabeca", origin, vertices, uv, triangles, stone, true);
        }
        /// <summary>
        /// Each lot in FendaCrystalLots gets 3 spikes, or 4 for odd lots, around a .8 circle. Width
        /// grows .08 per spike, and height cycles 1, 1.6, 2.2, 2.8 through (lot+i)%4. Each spike
        /// leans slightly outward, and the three materials rotate between spikes.
        /// </summary>
        private void CreateFendaCrystals()
        {
            var materials = new[] { CreateMaterial(new Color(.12f,.39f,.36f), new Color(.04f,.28f,.23f)), CreateMaterial(new Color(.31f,.48f,.58f), new Color(.06f,.17f,.28f)), CreateMaterial(new Color(.48f,.4f,.23f), new Color(.28f,.13f,.03f)) };
            // Gloss is set only on shaders exposing _Glossiness.
            foreach (var material in materials) { if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", .62f); } }
            for (var lot = 0; lot < FendaCrystalLots.Length; lot++)
            {
                var target = FendaCrystalLots[lot];
                for (var i = 0; i < 3 + lot % 2; i++)
                {
                    var angle = i * 2.1f + lot * .73f;
                    var x = target.x + Mathf.Cos(angle) * .8f; var z = target.y + Mathf.Sin(angle) * .8f;
                    CreateIceSpike("VilaFenda_Cristal_" + lot + "_" + i, FendaPoint(x, z) - Vector3.up * .08f, .22f + i * .08f, 1f + (lot + i) % 4 * .6f, new Vector3(Mathf.Cos(angle) * .2f, 1f, Mathf.Sin(angle) * .2f), materials[(lot + i) % materials.Length], 38300 + lot * 5 + i, true);
                }
            }
        }
    }
}
