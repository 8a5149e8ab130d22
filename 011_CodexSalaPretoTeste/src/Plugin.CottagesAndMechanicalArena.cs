/*
 * Builds procedural and file-loaded scenery in Unity: cottage parts read from OBJ files, repaired
 * main-house pieces, and a walled mechanical arena and landmark placed on sampled field ground.
 * OBJ meshes are parsed once per part name and shared by every later part with that name. House
 * pieces are gathered as axis-aligned boxes relative to RoomCenter, then HouseJoinGeometry returns
 * the faces to keep for each one. The arena and landmark ask TryNewAreaFieldFloor for the ground
 * height at each sample point and throw when a point has no support, which aborts the build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds two triangular gables at z = -depth/2 and z = +depth/2, each with its base across
        /// the full width at height y and its apex at the centre, height above y. Both go into one
        /// mesh on a new child of house.
        /// </summary>
        private void CreateCottageGables(GameObject house, float width, float depth,
            float y, float height, Material material)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int side = -1; side <= 1; side += 2)
            {
                // The point (0, y, 0) lies on the centre line between the two gables and is passed
                // as each face's reference point.
                AddSceneryFace(vertices, uvs, triangles, new[]
                {
                    new Vector3(-width * .5f, y, side * depth * .5f),
                    new Vector3(width * .5f, y, side * depth * .5f),
                    new Vector3(0f, y + height, side * depth * .5f)
                }, new Vector3(0f, y, 0f));
            }
            var mesh = Own(new Mesh { name = "Casa_Neve_Fecho_Empena" });
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var part = new GameObject("Empenas_Fechadas");
            part.transform.SetParent(house.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Places one OBJ part under house with the given local position, scale and yaw about Y,
        /// and optionally fits snow onto it.
        /// </summary>
        private void AddCottagePart(GameObject house, string folder, string name,
            Vector3 position, float yaw, Vector3 scale, Material material, Material snow)
        {
            Mesh mesh;
            // The cache key is the part name alone, so a later call with another folder reuses the
            // mesh loaded first under that name.
            if (!_cottageMeshes.TryGetValue(name, out mesh))
            {
                mesh = LoadCottageObj(Path.Combine(folder, name + ".obj"));
                _cottageMeshes[name] = mesh;
            }
            var part = new GameObject("Kenney_" + name);
            part.transform.SetParent(house.transform, false);
            part.transform.localPosition = position;
            part.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Snow is added only when a snow material is given; .15f is passed through to
            // ApplyFittedSnow unchanged.
            if (snow != null) ApplyFittedSnow(part, snow, .15f);
        }
        /// <summary>
        /// Reads a Wavefront OBJ into one mesh. Each distinct face-corner token becomes one output
        /// vertex. Polygons are fan-triangulated. With bareTree set, faces under any material whose
        /// name starts with "leafs" (any case) are dropped.
        /// </summary>
        private Mesh LoadCottageObj(string path, bool bareTree = false)
        {
            var vertices = new List<Vector3>();
            var vertexTextures = new List<Vector2>();
            var vertexNormals = new List<Vector3>();
            var outVertices = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outNormals = new List<Vector3>();
            var triangles = new List<int>();
            var lookup = new Dictionary<string, int>();
            // normals stays true only while every corner read so far carried a normal index;
            // skipGroup tracks whether the current material group is being dropped.
            bool normals = true, skipGroup = false;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // A null separator array makes Split break on any whitespace, and
                // RemoveEmptyEntries collapses runs of spaces or tabs.
                var part = line.Split((char[])null,
                    StringSplitOptions.RemoveEmptyEntries);
                // Every usemtl line resets skipGroup, so dropping lasts only until the next
                // material switch.
                if (part[0] == "usemtl")
                    skipGroup = bareTree && part[1].StartsWith("leafs",
                        StringComparison.OrdinalIgnoreCase);
                else if (part[0] == "v")
                    vertices.Add(new Vector3(
                        ObjFloat(part[1]), ObjFloat(part[2]), -ObjFloat(part[3])));
                else if (part[0] == "vt")
                    vertexTextures.Add(new Vector2(ObjFloat(part[1]), ObjFloat(part[2])));
                else if (part[0] == "vn")
                    vertexNormals.Add(new Vector3(
                        ObjFloat(part[1]), ObjFloat(part[2]), -ObjFloat(part[3])));
                else if (part[0] == "f" && !skipGroup)
                {
                    var corners = new List<int>();
                    // Tokens after an inline "#" on a face line are ignored.
                    for (int i = 1; i < part.Length && !part[i].StartsWith("#"); i++)
                    {
                        int index;
                        // The raw token, such as "5/2/7", is the dedupe key. Corners repeating the
                        // same position/uv/normal triple share one vertex, while the same position
                        // with another uv or normal gets its own.
                        if (!lookup.TryGetValue(part[i], out index))
                        {
                            var value = part[i].Split('/');
                            index = outVertices.Count;
                            // A missing or empty uv field gives (0,0), and a missing normal gives
                            // Vector3.up as a placeholder.
                            outVertices.Add(vertices[ObjIndex(value[0], vertices.Count)]);
                            outUvs.Add(value.Length > 1 && value[1].Length > 0
                                ? vertexTextures[ObjIndex(value[1], vertexTextures.Count)]
                                : Vector2.zero);
                            bool hasNormal = value.Length > 2 && value[2].Length > 0;
                            outNormals.Add(hasNormal
                                ? vertexNormals[ObjIndex(value[2], vertexNormals.Count)]
                                : Vector3.up);
                            // One corner without a normal is enough to discard all file normals
                            // and recalculate them at the end.
                            normals &= hasNormal;
                            lookup[part[i]] = index;
                        }
                        corners.Add(index);
                    }
                    // Fan triangulation from corner 0, emitted in reversed order. A quad with
                    // corners 0,1,2,3 yields (0,2,1) and (0,3,2).
                    for (int i = 1; i < corners.Count - 1; i++)
                    {
                        triangles.Add(corners[0]);
                        triangles.Add(corners[i + 1]);
                        triangles.Add(corners[i]);
                    }
                }
            }
            // Fails on a file with no drawable faces, or on 65535 or more vertices, which is
            // beyond a mesh's default 16-bit index format.
            if (triangles.Count == 0 || outVertices.Count >= 65535)
                throw new InvalidDataException("OBJ ausente/invalido/grande: " + path);
            var mesh = Own(new Mesh { name = "Kenney_" + Path.GetFileNameWithoutExtension(path) });
            mesh.SetVertices(outVertices);
            mesh.SetUVs(0, outUvs);
            mesh.SetTriangles(triangles, 0);
            if (normals) mesh.SetNormals(outNormals);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same whatever the system locale.
        /// </summary>
        private static float ObjFloat(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Turns an OBJ index into a zero-based list index and validates it against count.
        /// </summary>
        private static int ObjIndex(string value, int count)
        {
            int index = int.Parse(value, CultureInfo.InvariantCulture);
            // Positive indices are 1-based, and negative ones count back from the end. With count
            // 10, "3" gives 2 and "-1" gives 9. "0" gives 10, which fails the range check.
            index = index > 0 ? index - 1 : count + index;
            if (index < 0 || index >= count)
                throw new InvalidDataException("Indice OBJ fora do limite.");
            return index;
        }
        /// <summary>
        /// Replaces the mesh of each selected main-house piece with one holding only the faces
        /// HouseJoinGeometry.VisibleFaces keeps for it, leaving transforms and colliders as they
        /// are.
        /// </summary>
        private void FinishMainHouseJoins()
        {
            var filters = new List<MeshFilter>();
            var boxes = new List<HouseJoinBox>();
            foreach (var filter in _roomRoot.GetComponentsInChildren<MeshFilter>())
            {
                // Only pieces HouseJoinGeometry.Selected accepts, with a mesh, no rotation beyond
                // .01 degrees, and a BoxCollider, take part.
                if (!HouseJoinGeometry.Selected(filter.name) || filter.sharedMesh == null ||
                    Quaternion.Angle(filter.transform.rotation, Quaternion.identity) > .01f ||
                    filter.GetComponent<BoxCollider>() == null)
                    continue;
                var b = filter.sharedMesh.bounds;
                // Because the piece is unrotated, transforming the local bounds' min and max
                // corners gives its world box, stored relative to RoomCenter.
                var min = filter.transform.TransformPoint(b.min) - RoomCenter;
                var max = filter.transform.TransformPoint(b.max) - RoomCenter;
                filters.Add(filter);
                boxes.Add(new HouseJoinBox(min, max));
            }
            // Every piece's box is handed over so each piece's faces can be judged against all the
            // others; index h says whose faces to return.
            var all = boxes.ToArray();
            int joinedFaces = 0;
            for (int h = 0; h < filters.Count; h++) {
            var filter = filters[h];
            // Faces come back as groups of four corners relative to RoomCenter; each group is one
            // quad.
            Vector3[] faces = HouseJoinGeometry.VisibleFaces(all, h);
            var vertices = new Vector3[faces.Length];
            var uvs = new Vector2[faces.Length];
            var triangles = new List<int>();
            for (int i = 0; i < faces.Length; i++)
                vertices[i] = filter.transform.InverseTransformPoint(RoomCenter + faces[i]);
            for (int i = 0; i < faces.Length; i += 4)
            {
                // The cross product of two quad edges gives the face direction; only its dominant
                // axis matters for the projection below.
                var normal = Vector3.Cross(faces[i + 1] - faces[i], faces[i + 2] - faces[i]);
                for (int j = 0; j < 4; j++)
                {
                    var point = faces[i + j];
                    // Planar UVs on the dominant axis, one texture repeat every 2.8 m. An
                    // upward-facing corner at (5.6, y, 2.8) maps to (2, 1); walls facing X use (z,
                    // y), and the rest use (x, y).
                    uvs[i + j] = Mathf.Abs(normal.y) > .5f * normal.magnitude
                        ? new Vector2(point.x, point.z) / 2.8f
                        : Mathf.Abs(normal.x) > Mathf.Abs(normal.z)
                            ? new Vector2(point.z, point.y) / 2.8f
                            : new Vector2(point.x, point.y) / 2.8f;
                }
                // Each quad is split along its 0–2 diagonal, keeping the corner order VisibleFaces
                // returned.
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
                triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            }
            var mesh = Own(new Mesh { name = "Casa_Principal_Juntas_" + filter.name });
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Setting sharedMesh affects only this filter; the BoxCollider stays as it was.
            filter.sharedMesh = mesh;
            joinedFaces += faces.Length / 4;
            }
            Logger.LogMessage("[CasaPrincipal] Juntas corrigidas em " + filters.Count + " pecas;" +
                joinedFaces + " faces visiveis;" +
                "sem mudar transform,BoxCollider,piso,escada ou portas.");
        }
        /// <summary>
        /// Builds the arena: a terrain-following floor, a curved wall with a metal coping, two gate
        /// posts and two decorative machines, all under one root.
        /// </summary>
        private void CreateMechanicalArena()
        {
            // Applies pending transform changes to the physics scene before field floors are
            // sampled.
            Physics.SyncTransforms();
            var field = new List<Collider>();
            // Ground support comes only from solid colliders named Campo_Oeste_Setor_*; triggers
            // are excluded.
            foreach (var collider in _roomRoot.GetComponentsInChildren<Collider>())
                if (collider.name.StartsWith("Campo_Oeste_Setor_",
                        StringComparison.Ordinal) && !collider.isTrigger) field.Add(collider);
            // Returns the floor height at arena-local (x, z), relative to RoomCenter.y. Any point
            // without support throws, so a single bad sample stops the whole arena.
            Func<float, float, float> height = (float x, float z) => {
                Vector3 floor;
                if (!TryNewAreaFieldFloor(field,
                        MechanicalArenaLocal + new Vector3(x, 0f, z), out floor))
                    throw new InvalidOperationException("Arena sem apoio real:" + x + "," + z);
                return floor.y - RoomCenter.y;
            };
            // Floor and wall meshes are lifted .16 m above the sampled ground inside their
            // builders.
            var floorMesh = Own(MechanicalArenaFloorMesh(height));
            // The wall runs from radius MechanicalArenaRadius to 44 m, starting .14 m below the
            // lifted floor level. The coping is a thin band from 41.9 to 44.1 m, from wall height
            // up to 6.02 m.
            var wallMesh = Own(MechanicalArenaWallMesh(height, MechanicalArenaRadius,
                44f, -.14f, MechanicalArenaWallHeight));
            var topMesh = Own(MechanicalArenaWallMesh(height, 41.9f, 44.1f,
                MechanicalArenaWallHeight, 6.02f));
            var concrete = CreateMaterial(new Color(.92f, .96f, 1f), Color.black);
            concrete.mainTexture = LoadTextureAsset(
                "Mechanical/concrete_tiles_02_diff_1k.jpg", false, false);
            concrete.SetFloat("_Metallic", 0f); concrete.SetFloat("_Glossiness", .2f);
            var normal = LoadTextureAsset(
                "Mechanical/concrete_tiles_02_nor_gl_1k.jpg", true, false);
            // The normal map is used only if it loaded and the shader exposes _BumpMap; the
            // keyword must be enabled for the shader to sample it.
            if (normal != null && concrete.HasProperty("_BumpMap"))
            {
                concrete.SetTexture("_BumpMap", normal);
                concrete.EnableKeyword("_NORMALMAP");
                concrete.SetFloat("_BumpScale", .65f);
            }
            var rough = LoadTextureAsset(
                "Mechanical/concrete_tiles_02_rough_1k.jpg", false, true);
            if (rough != null && concrete.HasProperty("_MetallicGlossMap"))
            {
                concrete.SetTexture("_MetallicGlossMap", rough);
                concrete.EnableKeyword("_METALLICGLOSSMAP");
            }
            var metal = CreateMaterial(new Color(.18f, .21f, .22f), Color.black);
            var copper = CreateMaterial(new Color(.46f, .27f, .12f), Color.black);
            var warm = CreateMaterial(new Color(.2f, .12f, .025f),
                new Color(.7f, .32f, .04f));
            metal.SetFloat("_Metallic", .7f); metal.SetFloat("_Glossiness", .3f);
            var root = new GameObject("CampoMecanico_Arena");
            root.transform.SetParent(_roomRoot.transform, true);
            root.transform.position = RoomCenter + MechanicalArenaLocal;
            // Any failure while building the children deactivates and destroys the root, so no
            // half-built arena stays visible, then rethrows.
            try
            {
                MechanicalArenaObject(root,
                    "CampoMecanico_Arena_Piso", floorMesh, concrete, true);
                MechanicalArenaObject(root,
                    "CampoMecanico_Arena_Muro", wallMesh, concrete, true);
                MechanicalArenaObject(root,
                    "CampoMecanico_Arena_Coroamento", topMesh, metal, false);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Angles are measured from the -Z axis, with x = sin and z = -cos, matching
                    // the wall and floor builders. The two posts mirror each other at +GateAngle
                    // and -GateAngle on a 43 m radius.
                    float angle = side * MechanicalArenaGateAngle * Mathf.Deg2Rad;
                    var p = new Vector3(Mathf.Sin(angle) * 43f, 0f,
                        -Mathf.Cos(angle) * 43f);
                    // The world foot point adds the sampled ground height plus the same .16 m lift
                    // as the floor.
                    var foot = root.transform.position + p +
                        Vector3.up * (height(p.x, p.z) + .16f);
                    CreateCylinder("CampoMecanico_Arena_Batente",
                        foot + Vector3.up * 2.9f, new Vector3(1.2f, 2.9f, 1.2f),
                        metal, true).transform.SetParent(root.transform, true);
                    CreateCube("CampoMecanico_Arena_Sinal_Entrada",
                        foot + Vector3.up * 3f, new Vector3(.14f, 3.8f, .1f),
                        warm, false).transform.SetParent(root.transform, true);
                }
                var gear = Own(MechanicalGearMesh());
                foreach (float side in new[] { -1f, 1f })
                {
                    // The two machines stand mirrored at x = ±24 m, 27 m along +Z from the arena
                    // centre.
                    var p = new Vector3(side * 24f, 0f, 27f);
                    var foot = root.transform.position + p +
                        Vector3.up * (height(p.x, p.z) + .16f);
                    CreateCylinder("CampoMecanico_Arena_Maquina",
                        foot + Vector3.up * 2.2f, new Vector3(2f, 2.2f, 2f), metal,
                        true).transform.SetParent(root.transform, true);
                    CreateCylinder("CampoMecanico_Arena_Cinta_Cobre",
                        foot + Vector3.up * 3.5f, new Vector3(2.12f, .15f, 2.12f),
                        copper, false).transform.SetParent(root.transform, true);
                    var backGear = new GameObject(
                        "CampoMecanico_Arena_Engrenagem_Fundo");
                    backGear.transform.SetParent(root.transform, true);
                    backGear.transform.position = foot + new Vector3(0f, 2.4f, -1.08f);
                    backGear.AddComponent<MeshFilter>().sharedMesh = gear;
                    backGear.AddComponent<MeshRenderer>().sharedMaterial = copper;
                    CreateLight("CampoMecanico_Arena_Luz_Fundo",
                        foot + Vector3.up * 4.5f, new Color(1f, .55f, .15f), 7f,
                        .55f);
                }
            }
            catch
            {
                // Destroy takes effect only at the end of the frame, so deactivating first hides
                // the root right away.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                throw;
            }
            Logger.LogMessage("[ArenaMecanica] PRONTA:centro=" + FormatVector(root.transform.position) +
                ";diametro84m,muro5.8m,passagem~20m para portal;" +
                "concreto1K,piso/muro solidos;2maquinas decorativas,sem chefe/torretas.");
        }
        /// <summary>
        /// Adds a child with the mesh and material, shadows off, and a MeshCollider from the same
        /// mesh when solid is true.
        /// </summary>
        private void MechanicalArenaObject(GameObject parent, string name, Mesh mesh,
            Material material, bool solid)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var view = part.AddComponent<MeshRenderer>();
            view.sharedMaterial = material;
            view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (solid) part.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        /// <summary>
        /// Builds a disc-like floor of 12 rings by 128 slices around a centre vertex, with every
        /// vertex set to the sampled ground height plus .16 m.
        /// </summary>
        private static Mesh MechanicalArenaFloorMesh(Func<float, float, float> height)
        {
            // 1 centre vertex + 12 × 128 ring vertices = 1537.
            var vertices = new Vector3[1537];
            var uvs = new Vector2[vertices.Length];
            var triangles = new List<int>();
            vertices[0] = Vector3.up * (height(0f, 0f) + .16f);
            for (int ring = 1; ring <= 12; ring++)
                for (int slice = 0; slice < 128; slice++) {
                    float angle = slice * Mathf.PI * 2f / 128f;
                    float radius = 44.5f;
                    // Toward -Z (cos > 0) the outline stretches into a strip 8 m either side of x
                    // = 0, out to z = -54. Slice 0 gets min(54, 80000) = 54 m. Slice 4 (11.25°)
                    // gets min(55.1, 41.0) = 41.0, which max raises back to 44.5.
                    if (Mathf.Cos(angle) > 0f) radius = Mathf.Max(radius, Mathf.Min(
                        54f / Mathf.Cos(angle),
                        8f / Mathf.Max(.0001f, Mathf.Abs(Mathf.Sin(angle)))));
                    // Rings divide each slice's outer radius evenly, so ring 6 lies halfway out.
                    float value = radius * ring / 12f;
                    float x = Mathf.Sin(angle) * value;
                    float z = -Mathf.Cos(angle) * value;
                    // Ring r, slice s sits at 1 + (r-1)·128 + s, and next wraps slice 127 back to
                    // slice 0.
                    int current = 1 + (ring - 1) * 128 + slice;
                    vertices[current] = new Vector3(x, height(x, z) + .16f, z);
                    uvs[current] = new Vector2(x / 2.5f, z / 2.5f);
                    int next = 1 + (ring - 1) * 128 + (slice + 1) % 128;
                    // The first ring fans from the centre vertex. Later rings join to the ring
                    // inside with two triangles per cell, found 128 indices back.
                    if (ring == 1) { triangles.Add(0); triangles.Add(next);
                        triangles.Add(current); }
                    else {
                        int inner = current - 128, innerNext = next - 128;
                        triangles.Add(inner); triangles.Add(next); triangles.Add(current);
                        triangles.Add(inner); triangles.Add(innerNext); triangles.Add(next);
                    }
                }
            var mesh = new Mesh { name = "ArenaMecanica_Piso_Mesh" };
            mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Sweeps a rectangular cross-section through 332 degrees, starting at
        /// MechanicalArenaGateAngle, and leaves a 28-degree opening. Inner and outer edges each
        /// follow the ground at their own radius, offset by bottom and top.
        /// </summary>
        private static Mesh MechanicalArenaWallMesh(Func<float, float, float> height,
            float inner, float outer, float bottom, float top)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Vector3[] previous = null;
            // 129 cross-sections give 128 segments of 332/128 = 2.59375 degrees each.
            for (int slice = 0; slice <= 128; slice++) {
                float angle = (MechanicalArenaGateAngle + 332f * slice / 128f) *
                    Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle));
                var pIn = outward * inner;
                var pOut = outward * outer;
                float yInner = height(pIn.x, pIn.z) + .16f;
                float yOuter = height(pOut.x, pOut.z) + .16f;
                // Corner order is inner-bottom, outer-bottom, outer-top, inner-top. Joining each
                // edge to the next cross-section makes the bottom, outer, top and inner faces.
                var current = new[] {
                    pIn + Vector3.up * (yInner + bottom),
                    pOut + Vector3.up * (yOuter + bottom),
                    pOut + Vector3.up * (yOuter + top),
                    pIn + Vector3.up * (yInner + top)
                };
                if (previous != null) {
                    // The centre of the eight corners of the segment is the reference point for
                    // its four faces.
                    var center = (previous[0] + previous[1] + previous[2] + previous[3] +
                        current[0] + current[1] + current[2] + current[3]) / 8f;
                    for (int edge = 0; edge < 4; edge++) {
                        int nextEdge = (edge + 1) % 4;
                        AddSceneryFace(vertices, uvs, triangles, new[] {
                            previous[edge], current[edge], current[nextEdge], previous[nextEdge]
                        }, center);
                    }
                }
                // End caps close the two ends of the sweep. side is the direction of increasing
                // angle, so ±1 puts each cap's reference point 1 m inside the wall body.
                if (slice == 0 || slice == 128) {
                    var side = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    AddSceneryFace(vertices, uvs, triangles, current,
                        (current[0] + current[2]) * .5f + side * (slice == 0 ? 1f : -1f));
                }
                previous = current;
            }
            var mesh = new Mesh { name = "ArenaMecanica_Muro_Curvo_Mesh" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Builds the landmark: a steel base sized to the ground under a 3×3 sample grid, a steel
        /// hub with copper edges, and four gear faces with axles, visors and rivets.
        /// </summary>
        private void CreateMechanicalLandmark(List<Collider> field, Vector3 foot)
        {
            // Starting from foot.y makes the given foot part of the height range along with the
            // nine samples, spaced 2.1 m apart.
            float supportMin = foot.y, supportMax = foot.y;
            foreach (float x in new[] { -2.1f, 0f, 2.1f })
                foreach (float z in new[] { -2.1f, 0f, 2.1f })
                {
                    Vector3 support;
                    if (!TryNewAreaFieldFloor(field,
                            MechanicalLandmarkLocal + new Vector3(x, 0f, z), out support))
                        throw new InvalidOperationException(
                            "Marco sem apoio real na base");
                    supportMin = Mathf.Min(supportMin, support.y);
                    supportMax = Mathf.Max(supportMax, support.y);
                }
            // Base padding of .12 m: samples from 10.0 to 10.5 give bottom 9.88 and top 10.62, so
            // the base stands .74 m tall and is centred at 10.25.
            var top = supportMax + .12f;
            var bottom = supportMin - .12f;
            var steel = CreateMaterial(new Color(.16f, .18f, .18f), Color.black);
            var copper = CreateMaterial(new Color(.52f, .29f, .12f), Color.black);
            var warm = CreateMaterial(new Color(.22f, .12f, .025f),
                new Color(.75f, .38f, .05f));
            steel.SetFloat("_Metallic", .75f);
            steel.SetFloat("_Glossiness", .3f);
            copper.SetFloat("_Metallic", .65f);
            copper.SetFloat("_Glossiness", .35f);
            var root = new GameObject("CampoMecanico_Marco");
            root.transform.SetParent(_roomRoot.transform, true);
            // The root sits on top of the base, so the hub and gears stand above the highest
            // sample.
            root.transform.position = new Vector3(foot.x, top, foot.z);
            CreateCube("CampoMecanico_Base", new Vector3(foot.x, (top + bottom) * .5f, foot.z),
                new Vector3(4.2f, top - bottom, 4.2f), steel, true)
                .transform.SetParent(root.transform, true);
            var hub = root.transform.position + Vector3.up * 1.5f;
            CreateCube("CampoMecanico_Cubo_Ferro", hub,
                new Vector3(2.6f, 2.8f, 2.6f), steel, true)
                .transform.SetParent(root.transform, true);
            // Four copper bars stand at the hub's corners, ±1.25 m on X and Z.
            foreach (float x in new[] { -1.25f, 1.25f })
                foreach (float z in new[] { -1.25f, 1.25f })
                    CreateCube("CampoMecanico_Cantoneira", hub + new Vector3(x, 0f, z),
                        new Vector3(.18f, 3f, .18f), copper, false)
                        .transform.SetParent(root.transform, true);
            var gear = Own(MechanicalGearMesh());
            // Each of the four sides uses a 90-degree yaw. The gear mesh lies in the XY plane with
            // its thickness on Z, so the rotation turns it to face outward 1.38 m from the hub.
            for (int i = 0; i < 4; i++) {
                var rotation = Quaternion.Euler(0f, i * 90f, 0f);
                var point = hub + rotation * new Vector3(0f, 0f, 1.38f);
                var g = new GameObject("CampoMecanico_Engrenagem_" + i);
                g.transform.SetParent(root.transform, true);
                g.transform.position = point; g.transform.rotation = rotation;
                g.AddComponent<MeshFilter>().sharedMesh = gear;
                var viewer = g.AddComponent<MeshRenderer>();
                viewer.sharedMaterial = copper;
                viewer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var axle = CreateCylinder("CampoMecanico_Eixo_" + i, point,
                    new Vector3(.34f, .18f, .34f), steel, false);
                // The extra 90 degrees about X lays the axle along the gear's facing direction.
                axle.transform.rotation = rotation * Quaternion.Euler(90f, 0f, 0f);
                axle.transform.SetParent(root.transform, true);
                var viewport = CreateCube("CampoMecanico_Visor_" + i,
                    hub + rotation * new Vector3(0f, 1.08f, 1.32f), new Vector3(1.5f, .12f, .06f),
                    warm, false);
                viewport.transform.rotation = rotation;
                viewport.transform.SetParent(root.transform, true);
                // Four rivets per side at (±.96, ±.96) on the face plane, 16 in all; the second
                // loop value is used as the local Y offset.
                foreach (float x in new[] { -.96f, .96f }) foreach (float z in new[] { -.96f, .96f }) {
                    var rivet = CreateSphere("CampoMecanico_Rebite",
                        hub + rotation * new Vector3(x, z, 1.32f), new Vector3(.14f, .14f, .1f),
                        copper, false);
                    rivet.transform.rotation = rotation;
                    rivet.transform.SetParent(root.transform, true);
                }
            }
            CreateLight("CampoMecanico_Luz_Ambar", hub + Vector3.up * 1.6f,
                new Color(1f, .55f, .12f), 6f, .65f);
            Logger.LogMessage("[CampoMecanico] MARCO PRONTO:" +
                FormatVector(root.transform.position) +
                ";ferro/cobre,4engrenagens,16rebites;base/cubo solidos;" +
                "campo sem chefe/torretas.");
        }
        /// <summary>
        /// Builds a flat ring gear of 48 spokes with four vertices each: inner and outer radius on
        /// the back (z = -.1) and front (z = .1).
        /// </summary>
        private static Mesh MechanicalGearMesh()
        {
            var vertices = new Vector3[192];
            var uvs = new Vector2[vertices.Length];
            var triangles = new List<int>(48 * 4 * 6);
            for (int tooth = 0; tooth < 48; tooth++)
            {
                float angle = tooth * Mathf.PI * 2f / 48f;
                // Spokes 1 and 2 of every four reach 1.06 m, and the rest stop at .86 m, which
                // gives 48/4 = 12 teeth.
                float outer = tooth % 4 == 1 || tooth % 4 == 2 ? 1.06f : .86f;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Even corners sit on the .25 m hole edge and odd ones on the outer edge.
                    // Corners 0 and 1 are the back and 2 and 3 the front.
                    float radius = corner % 2 == 0 ? .25f : outer;
                    int index = tooth * 4 + corner;
                    vertices[index] = new Vector3(Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius, corner < 2 ? -.1f : .1f);
                    // Planar UVs scaled by .45 around .5 keep radius 1.06 inside the 0–1 range
                    // (about .02 to .98).
                    uvs[index] = new Vector2(vertices[index].x * .45f + .5f,
                        vertices[index].y * .45f + .5f);
                }
            }
            for (int tooth = 0; tooth < 48; tooth++)
            {
                // b wraps spoke 47 back to spoke 0 to close the ring. The four quads are the back
                // face, front face, outer rim and hole rim.
                int a = tooth * 4, b = ((tooth + 1) % 48) * 4;
                GearQuad(triangles, a, b, b + 1, a + 1);
                GearQuad(triangles, a + 2, a + 3, b + 3, b + 2);
                GearQuad(triangles, a + 1, b + 1, b + 3, a + 3);
                GearQuad(triangles, a, a + 2, b + 2, b);
            }
            var mesh = new Mesh { name = "CampoMecanico_Engrenagem_12Dentes" };
            mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Adds a quad as two triangles sharing the a–c diagonal, keeping the caller's corner
        /// order.
        /// </summary>
        private static void GearQuad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(a); triangles.Add(c); triangles.Add(d);
        }
        /// <summary>
        /// Collects colliders from field sectors Campo_Oeste_Setor_{band}_{stripe}, for bands 9
        /// through CanyonBands and stripes 0 and 1.
        /// </summary>
        private List<Collider> SwampGrounds()
        {
            var grounds = new List<Collider>();
            for (int band = 9; band <= CanyonBands; band++)
                for (int stripe = 0; stripe <= 1; stripe++)
                    grounds.Add(_roomRoot.transform.Find("Campo_Oeste_Setor_" +
                        band + "_" + stripe).GetComponent<Collider>());
            return grounds;
        }
    }
}
