/*
 * Builds the procedural scenery under _roomRoot: a sanctuary roof slab and arched window, eroded
 * ice walls and an ice arch for a frozen shelter, and crate and barrel supply props. Each
 * generated mesh is built by AddSceneryFace, which appends convex polygons to shared vertex, UV
 * and triangle lists and turns each one away from a given interior point. Extra supplies come from
 * a JSON layout that is read once and cached in _scatterLayout. ScatterPointClear checks each
 * entry against fixed reserve zones, against entries already in _placedScenery and against nearby
 * colliders before CreateSupplyProp builds it. CreateSupplyProp scales a found native mesh to the
 * requested size, or assembles the prop from cubes and cylinders when none is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using BepInEx.Logging;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a 0.18-unit-thick slab from the four corners in top, given relative to center,
        /// with a top face, a bottom face and four side faces. The same mesh also serves as the
        /// collider. Only top[0..3] are read.
        /// </summary>
        void CreateSanctuaryRoofPanel(Vector3 center, Vector3[] top, Material finish, int index)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            var lower = new Vector3[4];
            Vector3 inside = Vector3.zero;
            for (int i = 0; i < 4; i++)
            {
                // Each bottom corner lies straight below its top corner; a top corner at y = 3
                // gives a bottom corner at y = 2.82.
                lower[i] = top[i] - Vector3.up * 0.18f;
                // Each of the eight corners adds one eighth, so inside ends up at the slab's
                // centroid, and every face is turned away from it.
                inside += (top[i] + lower[i]) / 8f;
            }

            AddSceneryFace(vertices, uv, triangles, top, inside);
            AddSceneryFace(vertices, uv, triangles, lower, inside);
            for (int i = 0; i < 4; i++)
            {
                // j wraps to 0 when i = 3, so the fourth side joins corner 3 back to corner 0.
                int j = (i + 1) % 4;
                AddSceneryFace(vertices, uv, triangles,
                    new[] { top[i], top[j], lower[j], lower[i] }, inside);
            }

            // The mesh is named after index, so each panel gets a distinct object name.
            var mesh = Own(new Mesh { name = "Santuario_Telhado_" + index }); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var shell = new GameObject(mesh.name);
            shell.transform.SetParent(_roomRoot.transform, false);
            shell.transform.position = center;
            shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            shell.AddComponent<MeshRenderer>().sharedMaterial = finish;
            shell.AddComponent<MeshCollider>().sharedMesh = mesh;
            VillageShadowsOff(shell);
        }

        /// <summary>
        /// The glass is one flat face shaped as a rectangle with a semicircular top. It has no
        /// collider. The wooden frame follows every outline edge, and a cross of mullions is added
        /// on top.
        /// </summary>
        void CreateSanctuaryWindow(Vector3 origin, Material wood, Material glass)
        {
            // The outline starts with the bottom-left and bottom-right corners at y = 2.1. The arc
            // then adds 13 points running from the right side over the top to the left side, so
            // the 15 points go around the shape in order.
            var profile = new List<Vector3> { new Vector3(-0.85f, 2.1f, 0), new Vector3(0.85f, 2.1f, 0) };
            for (int i = 0; i <= 12; i++)
            {
                // Angles run from 0 to π in steps of π/12. At i = 6 the angle is π/2, which gives
                // the crown at y = 3.65 + 0.85 = 4.5.
                float angle = i * Mathf.PI / 12f;
                profile.Add(new Vector3(Mathf.Cos(angle) * 0.85f, 3.65f + Mathf.Sin(angle) * 0.85f, 0));
            }
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            // The shape is convex, so the fan triangulation in AddSceneryFace covers it correctly.
            // The interior point sits at z = +0.5, behind the z = 0 plane, so the face is turned
            // toward −z.
            AddSceneryFace(vertices, uv, triangles, profile.ToArray(), new Vector3(0, 3f, 0.5f));
            var mesh = Own(new Mesh { name = "Santuario_Janela_Arqueada" }); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject(mesh.name);
            go.transform.SetParent(_roomRoot.transform, false);
            go.transform.position = origin;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = glass;
            VillageShadowsOff(go);
            // The modulo closes the frame: the last beam runs from the arc's end at (−0.85, 3.65)
            // back down to the first point.
            for (int i = 0; i < profile.Count; i++)
                SanctuaryBeam(origin, profile[i], profile[(i + 1) % profile.Count], 0.07f, wood);
            // The vertical mullion stops at 4.48, just under the 4.5 crown. Both mullions sit at z
            // = −0.015, on the same −z side that the glass faces.
            SanctuaryBeam(origin, new Vector3(0, 2.1f, -0.015f), new Vector3(0, 4.48f, -0.015f), 0.055f, wood);
            SanctuaryBeam(origin, new Vector3(-0.85f, 3.2f, -0.015f), new Vector3(0.85f, 3.2f, -0.015f), 0.055f, wood);
        }

        /// <summary>
        /// Returns the cached layout when one exists. Otherwise it reads SceneryLayout.json from
        /// the plugin's own folder and validates every entry. A single bad entry throws
        /// InvalidDataException for the whole layout, and nothing is cached, so the next call reads
        /// the file again.
        /// </summary>
        SceneryLayout LoadScatterLayout()
        {
            if (_scatterLayout != null) return _scatterLayout;

            // Info.Location is the plugin assembly's path, so the JSON file must sit beside the
            // DLL.
            string layoutPath = Path.Combine(Path.GetDirectoryName(Info.Location), "SceneryLayout.json");
            SceneryLayout layout = LayoutJson.Read<SceneryLayout>(layoutPath);
            if (layout.items == null || layout.items.Length == 0)
                throw new InvalidDataException("Layout de objetos vazio/invalido.");

            foreach (SceneryEntry e in layout.items)
            {
                if (e == null) throw new InvalidDataException("Objeto nulo no layout.");
                // The natural kinds are allowed only on snow. Crates and barrels may use city, ice
                // or snow. Any other kind is rejected.
                bool natural = e.kind == "gnarled_tree" || e.kind == "fallen_tree" || e.kind == "boulder_1" || e.kind == "boulder_2" || e.kind == "boulder_3";
                // NaN is rejected outright for x, z, size and yaw. Infinite x or z fails the ±220
                // bound, and infinite size fails the > 7 bound. For example, a "boulder_1" on
                // "city", or a crate with size 0, throws.
                if (((!natural && e.kind != "crate" && e.kind != "barrel")
                    || (e.surface != "city" && e.surface != "ice" && e.surface != "snow")
                    || (natural && e.surface != "snow")
                    || float.IsNaN(e.x) || float.IsNaN(e.z) || float.IsNaN(e.size) || float.IsNaN(e.yaw)
                    || float.IsInfinity(e.yaw) || Mathf.Abs(e.x) > 220f || Mathf.Abs(e.z) > 220f
                    || e.size <= 0f || e.size > 7f))
                    throw new InvalidDataException("Objeto invalido no layout: " + e.kind);
            }

            _scatterLayout = layout;
            Logger.LogMessage("[SalaPreta] Layout de objetos lido: " + layout.items.Length
                + " lotes; verificando apoio/reservas antes de colocar.");
            return _scatterLayout;
        }

        /// <summary>
        /// Decides whether a layout entry may be placed. Each check widens its zone by
        /// entry.Radius, so the object's footprint rather than its centre must stay clear.
        /// Coordinates are offsets from RoomCenter. The ground must be hit from above, and no other
        /// collider under _roomRoot may fill the space the object would take.
        /// </summary>
        bool ScatterPointClear(SceneryEntry entry, Collider ground)
        {
            Vector2 xz = new Vector2(entry.x, entry.z);
            // Marcos, arcada e eixo central do santuário são sempre subtraídos.
            if (xz.magnitude < 28f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(0f, -32f)) < 8f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(-10f, -13f)) < 8f + entry.Radius) return false;
            // Ruínas artificiais mantêm uma reserva de 12 m; os overlaps abaixo ainda provam seus objetos reais.
            if (Vector2.Distance(xz, new Vector2(-135f, 35f)) < 12f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(-25f, -145f)) < 12f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(-118f, 35f)) < 7f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(-104f, 40f)) < 16f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(103f, 77f)) < 16f + entry.Radius) return false;
            if (Vector2.Distance(xz, new Vector2(112f, 74f)) < 16f + entry.Radius) return false;
            // Área/pátio de spawn do jogador.
            if (entry.x > 44f - entry.Radius && entry.x < 81f + entry.Radius
                && entry.z > 29f - entry.Radius && entry.z < 57f + entry.Radius) return false;
            Vector2[] starter = { new Vector2(108f, 54f), new Vector2(129f, 57f), new Vector2(93f, 72f), new Vector2(97f, 72f), new Vector2(101f, 68f) };
            foreach (Vector2 p in starter) if (Vector2.Distance(xz, p) < 6f + entry.Radius) return false;
            // Entries placed earlier keep a 0.4-unit gap between footprints, so the layout's order
            // decides which of two overlapping entries wins.
            foreach (SceneryEntry placed in _placedScenery)
                if (Vector2.Distance(xz, new Vector2(placed.x, placed.z)) < (placed.Radius + entry.Radius + 0.4f)) return false;
            if (ground == null) return false;

            RaycastHit hit;
            // The ray starts 10 units above RoomCenter's height and runs 20 units down, so only
            // ground within ±10 of that height counts as support.
            if (!ground.Raycast(new Ray(RoomCenter + new Vector3(entry.x, 10f, entry.z), Vector3.down), out hit, 20f))
                return false;
            // The box spans from 0.2 to 1.6 units above the hit point, and from −Radius to +Radius
            // around it in x and z. It checks every layer and ignores triggers.
            foreach (Collider other in Physics.OverlapBox(
                hit.point + Vector3.up * 0.9f,
                new Vector3(entry.Radius, 0.7f, entry.Radius),
                Quaternion.identity,
                ~0,
                QueryTriggerInteraction.Ignore))
            {
                // Colliders outside _roomRoot, and the supporting ground itself, never block
                // placement.
                if (other == null || other == ground || !other.transform.IsChildOf(_roomRoot.transform)) continue;
                // Pisos baixos e largos são aceitos; objetos verticais ou grandes são bloqueados.
                if (other.bounds.size.y < 0.3f
                    && other.bounds.size.x > 6f) continue;
                Logger.LogMessage("[SalaPreta] Objeto extra omitido para preservar "
                    + other.name + ": " + entry.x + "," + entry.z);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Places the layout's crate and barrel entries onto their named ground colliders. Natural
        /// kinds are skipped here. One entry failing is logged and skipped. Failures in loading or
        /// in mesh lookup are caught by the outer handler, which then places nothing further.
        /// </summary>
        void CreateExpandedSupplies(Material snow)
        {
            try
            {
                // Pushes pending transform changes into the physics scene, so the raycasts and
                // overlap boxes below see objects built earlier this frame at their current poses.
                Physics.SyncTransforms();
                var crate = FindNativeMesh("crate", "woodbox", "wood_box");
                var barrel = FindNativeMesh("barrel", "cask");
                Material sWood, sIron;
                GetSupplyMaterials(out sWood, out sIron);
                SceneryLayout layout = LoadScatterLayout();
                foreach (SceneryEntry entry in layout.items)
                {
                    if (entry.kind != "crate" && entry.kind != "barrel") continue;
                    // Any surface other than city or ice maps to the snow field collider.
                    // Transform.Find with a plain name only searches _roomRoot's direct children,
                    // and a missing child gives a null ground, which ScatterPointClear rejects.
                    string groundName = entry.surface == "city" ? "Piso_Principal_Colisor"
                        : entry.surface == "ice" ? "Solo_Neve_Continuo" : "Campo_Branco_Cidade";
                    Transform groundTransform = _roomRoot.transform.Find(groundName);
                    Collider ground = groundTransform == null ? null : groundTransform.GetComponent<Collider>();
                    if (!ScatterPointClear(entry, ground))
                    {
                        continue;
                    }
                    try
                    {
                        RaycastHit suppliesHit;
                        // This repeats the ray that ScatterPointClear has just confirmed hits, in
                        // order to get the contact point. The 0.015 lift keeps the prop's base
                        // from sitting exactly on the ground surface.
                        ground.Raycast(new Ray(RoomCenter + new Vector3(entry.x, 10f, entry.z), Vector3.down), out suppliesHit, 20f);
                        var source = entry.kind == "barrel" ? barrel : crate;
                        CreateSupplyProp(source, suppliesHit.point + Vector3.up * 0.015f, entry.size, entry.yaw,
                            entry.kind == "barrel", sWood, sIron, entry.surface == "city" ? null : snow);
                        // An entry is recorded only after its prop is built, so later entries keep
                        // their spacing only from props that were actually placed.
                        _placedScenery.Add(entry);
                    }
                    catch (Exception extraError)
                    {
                        Logger.LogWarning("[SalaPreta] Suprimento extra omitido: "
                            + entry.x + "," + entry.z + " " + extraError.Message);
                    }
                }
                Logger.LogMessage("[SalaPreta] Expansao: " + _placedScenery.Count + "/" + layout.items.Length
                    + " objetos extras apoiados; reservas e colisoes verificadas, sem novas luzes/particulas.");
            }
            catch (Exception error) { Logger.LogError("[SalaPreta] Expansao de suprimentos: " + error); }
        }

        /// <summary>
        /// Positions are relative to center and seeds are fixed, so the shelter has the same shape
        /// every run. The shelter has a curved north wall, two side walls mirrored by side = −1 and
        /// +1, and an ice arch at the back on two jagged bases.
        /// </summary>
        void CreateOrganicFrozenShelter(Vector3 center, Material ice, Material snow, Material frost)
        {
            // Paredes geológicas contínuas (mesh erodida, sem peças empilhadas).
            Vector3[] north = new Vector3[19];
            for (int i = 0; i < north.Length; i++)
            {
                // x runs from −11.5 to 11.5. z bulges outward by up to 1.2 at the middle, with a
                // small 0.3 ripple on top. At i = 9 (p = 0.5), z is about 7.6 + 1.2 + 0.06 = 8.86.
                float p = i / 18f;
                north[i] = new Vector3(-11.5f + p * 23f, 0.5f,
                    7.6f + Mathf.Sin(p * Mathf.PI) * 1.2f + Mathf.Sin(p * 13f) * 0.3f);
            }
            CreateErodedWall("Abrigo_Gelo_Norte", center, north, 4.2f, ice, snow, seed: 20101);
            for (int side = -1; side <= 1; side += 2)
            {
                var path = new Vector3[11];
                for (int i = 0; i < path.Length; i++)
                {
                    float p = i / 10f;
                    // Each side wall runs in z from −4.8 to 7.1, and its outward bulge peaks at
                    // 0.65 halfway along. The seeds come out as 20119 and 20121, so the two walls
                    // differ.
                    path[i] = new Vector3(side * (11.5f + Mathf.Sin(p * Mathf.PI) * 0.65f), 0.5f, -4.8f + p * 11.9f);
                }
                CreateErodedWall("Abrigo_Gelo_Lateral_" + side, center, path, 3.4f, ice, snow, seed: 20120 + side);
            }

            // Arco contínuo no fundo do abrigo, com uma base de gelo em cada pé.
            Vector3[] iceArch = new Vector3[19];
            for (int i = 0; i < iceArch.Length; i++)
            {
                float a = i / 18f * Mathf.PI;
                // The path is a half-ellipse 4.7 wide and 5.7 high. Its endpoints are at x = ±4.7
                // and y = 0.45, exactly where the two base masses are placed below.
                iceArch[i] = new Vector3(Mathf.Cos(a) * 4.7f, 0.45f + Mathf.Sin(a) * 5.7f, -8.2f);
            }
            CreateSupportedIceArch(center, iceArch, frost, snow);
            for (int side = -1; side <= 1; side += 2)
                CreateJaggedIceMass("Arco_Base_" + side, center + new Vector3(side * 4.7f, 0.45f, -8.2f),
                    0.95f, 3.5f, frost, 20500 + side, true);
        }

        /// <summary>
        /// Sweeps an eight-sided tube along path and caps both ends, using a copy of the ice
        /// material. The snow layer is then fitted to it, and seven small icicles hang from its
        /// middle rings. path needs at least 13 points, because rings 6 to 12 are read.
        /// </summary>
        void CreateSupportedIceArch(Vector3 origin, Vector3[] path, Material ice, Material snow)
        {
            var rings = new Vector3[path.Length][];
            for (int i = 0; i < path.Length; i++)
            {
                // A central difference, clamped at the ends, gives each ring's tangent. Rings lie
                // in the plane of world forward and side, so the path is expected to stay roughly
                // in an x–y plane.
                var tangent = (path[Mathf.Min(i + 1, path.Length - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                var depth = Vector3.forward;
                var side = Vector3.Cross(tangent, depth).normalized;
                rings[i] = new Vector3[8];
                for (int s = 0; s < 8; s++)
                {
                    float angle = s * Mathf.PI * 2f / 8f;
                    // Perlin noise varies each ring point's radius between 0.72 and 1.0, which
                    // gives the surface an uneven look.
                    float r = 0.72f + Mathf.PerlinNoise(i * 0.7f, s * 0.8f) * 0.28f;
                    rings[i][s] = path[i] + (depth * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * r;
                }
            }
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i < path.Length - 1; i++)
            {
                for (int s = 0; s < 8; s++)
                {
                    int ns = (s + 1) % 8;
                    AddSceneryFace(v, uv, tri, new[] { rings[i][s], rings[i + 1][s], rings[i + 1][ns], rings[i][ns] }, (path[i] + path[i + 1]) * 0.5f);
                }
            }
            // Each end cap is turned away from its neighbouring path point, so it faces out of the
            // tube.
            AddSceneryFace(v, uv, tri, rings[0], path[1]);
            AddSceneryFace(v, uv, tri, rings[path.Length - 1], path[path.Length - 2]);
            var arch = Own(new Mesh { name = "Arco_Gelo_Continuo_Mesh" }); arch.SetVertices(v); arch.SetUVs(0, uv); arch.SetTriangles(tri, 0);
            arch.RecalculateNormals(); arch.RecalculateBounds();
            var go = new GameObject("Arco_Gelo_Continuo");
            go.transform.SetParent(_roomRoot.transform, true);
            go.transform.position = origin;
            go.AddComponent<MeshFilter>().sharedMesh = arch;
            // The material is copied so that resetting its texture scale does not change the
            // shared ice material used elsewhere.
            var archMaterial = Own(new Material(ice));
            archMaterial.mainTextureScale = Vector2.one;
            if (archMaterial.HasProperty("_BumpMap"))
                archMaterial.SetTextureScale("_BumpMap", Vector2.one);
            go.AddComponent<MeshRenderer>().sharedMaterial = archMaterial;
            go.AddComponent<MeshCollider>().sharedMesh = arch;
            ApplyFittedSnow(go, snow, 0.43f);
            for (int i = 0; i < 7; i++)
            {
                // Ring vertex 6 sits at angle 3π/2, which is path − side·r. Near the crown the
                // tangent points along −x, so side is +y and this vertex is on the underside.
                // Sizes cycle over three steps with i % 3, tilts alternate in x, and every third
                // icicle uses snow.
                Vector3 p = origin + rings[6 + i][6] + Vector3.up * 0.06f;
                CreateIceSpike("Estalactite_Pequena_Posto_" + i, p, 0.09f + (i % 3) * 0.025f,
                    0.38f + (i % 3) * 0.16f, new Vector3(i % 2 == 0 ? 0.025f : -0.025f, -1f, 0f),
                    i % 3 == 0 ? snow : ice, 21200 + i, false);
            }
        }

        /// <summary>
        /// Lofts a five-point cross-section along path into a closed wall mesh with a collider,
        /// using a copy of material and optionally a snow layer. The seed fixes the shape, but only
        /// while each section keeps its current order of three random draws: height, width, then
        /// peak offset.
        /// </summary>
        void CreateErodedWall(string name, Vector3 origin, Vector3[] path, float height,
            Material material, Material snow, int seed)
        {
            var random = new System.Random(seed);
            var sections = new Vector3[path.Length][];
            for (int i = 0; i < path.Length; i++)
            {
                Vector3 tangent = path[Mathf.Min(i + 1, path.Length - 1)] - path[Mathf.Max(i - 1, 0)];
                // side is horizontal and perpendicular to the path, so sections stay upright even
                // where the path dips.
                var side = Vector3.Cross(Vector3.up, tangent.normalized);
                // The height varies from 68% to 105% of height. With height 4.2 and a draw of 0.5,
                // h is about 3.63. At i = 3 the notch rule (i % 7 == 3) cuts this to about 2.25,
                // and the two end sections are lowered to 54%.
                float h = height * (0.68f + (float)random.NextDouble() * 0.37f);
                if (i == 0 || i == path.Length - 1) h *= 0.54f;
                if (i % 7 == 3) h *= 0.62f;
                float width = 0.65f + (float)random.NextDouble() * 0.3f;
                Vector3 center = path[i];
                // Each section is ordered as two base points, a shoulder, a peak pushed sideways
                // by up to ±0.25·side, and the other shoulder. This order has to match between
                // sections so the side quads join.
                sections[i] = new[]
                {
                    center - side * width,
                    center + side * width,
                    center + side * width * 0.7f + Vector3.up * h * 0.73f,
                    center + side * ((float)random.NextDouble() - 0.5f) * 0.5f + Vector3.up * h,
                    center - side * width * 0.65f + Vector3.up * h * 0.78f
                };
            }
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            for (int i = 0; i < path.Length - 1; i++)
            {
                // The inside point is raised to 35% of height between two sections, so every side
                // quad is turned away from the wall's core.
                Vector3 inside = (path[i] + path[i + 1]) * 0.5f + Vector3.up * height * 0.35f;
                for (int s = 0; s < 5; s++)
                {
                    int n = (s + 1) % 5;
                    AddSceneryFace(vertices, uv, triangles,
                        new[] { sections[i][s], sections[i + 1][s], sections[i + 1][n], sections[i][n] }, inside);
                }
            }
            // Each end cap is turned away from a point one unit along the path into the wall.
            AddSceneryFace(vertices, uv, triangles, sections[0],
                path[0] + (path[1] - path[0]).normalized);
            AddSceneryFace(vertices, uv, triangles, sections[path.Length - 1],
                path[path.Length - 1] + (path[path.Length - 2] - path[path.Length - 1]).normalized);
            var mesh = Own(new Mesh { name = name + "_Mesh" }); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(_roomRoot.transform, true);
            go.transform.position = origin;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var wallMaterial = Own(new Material(material));
            wallMaterial.mainTextureScale = Vector2.one;
            if (wallMaterial.HasProperty("_BumpMap")) wallMaterial.SetTextureScale("_BumpMap", Vector2.one);
            go.AddComponent<MeshRenderer>().sharedMaterial = wallMaterial;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (snow != null) ApplyFittedSnow(go, snow, 0.3f);
        }

        /// <summary>
        /// Appends one convex polygon as a triangle fan from points[0]. Every face gets its own
        /// vertices, so faces stay faceted after normals are recalculated. The polygon needs at
        /// least three points in outline order.
        /// </summary>
        static void AddSceneryFace(List<Vector3> vertices, List<Vector2> uv,
            List<int> triangles, Vector3[] points, Vector3 inside)
        {
            Vector3 normal = Vector3.Cross(points[1] - points[0], points[2] - points[0]);
            Vector3 center = Vector3.zero;
            foreach (Vector3 point in points) center += point / points.Length;
            // flip is set when the normal from the first three points leans toward inside.
            // Swapping the last two indices of each triangle then reverses the winding, so the
            // face is turned away from inside.
            bool flip = Vector3.Dot(normal, center - inside) < 0f;
            int offset = vertices.Count;
            foreach (Vector3 point in points)
            {
                vertices.Add(point);
                // UVs are planar projections along the face normal's dominant axis, divided by 2.8
                // so textures repeat every 2.8 units. Collinear first points give a zero normal,
                // which falls through to the x–y projection.
                Vector3 n = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
                uv.Add((n.y > n.x && n.y > n.z ? new Vector2(point.x, point.z)
                    : n.x > n.z ? new Vector2(point.z, point.y) : new Vector2(point.x, point.y)) / 2.8f);
            }
            // For a quad at offset 0, the triangles are (0,1,2) and (0,2,3), or (0,2,1) and
            // (0,3,2) when flipped.
            for (int i = 2; i < points.Length; i++)
            {
                triangles.Add(offset); triangles.Add(offset + (flip ? i : i - 1));
                triangles.Add(offset + (flip ? i - 1 : i));
            }
        }

        /// <summary>
        /// Places four mirrored lots of two crates and two barrels each, plus a three-piece frozen
        /// lot. That makes the 16 and 3 props that the log reports. Positions are fixed offsets
        /// from RoomCenter with no ground raycast.
        /// </summary>
        void CreateSettlementProps(Material snow, Material frost)
        {
            var crate = FindNativeMesh("crate", "woodbox", "wood_box");
            var barrel = FindNativeMesh("barrel", "cask");
            Material woodMat, ironMat;
            GetSupplyMaterials(out woodMat, out ironMat);

            // Quatro lotes logísticos; cada palete próprio mantém um caminho transitável.
            Vector3[] settlements =
            {
                new Vector3(-39, 0, -38), new Vector3(39, 0, -38),
                new Vector3(-43, 0, 18), new Vector3(43, 0, 18)
            };
            for (int i = 0; i < settlements.Length; i++)
            {
                // Each lot varies its yaw with i, so the four lots do not look identical.
                Vector3 b = RoomCenter + settlements[i];
                CreateSupplyProp(crate, b + new Vector3(-2.6f, 0, 1.3f), 1.3f, 17 + i * 23, false, woodMat, ironMat, null);
                CreateSupplyProp(crate, b + new Vector3(-1.1f, 0, 1.7f), 0.95f, -12 + i * 19, false, woodMat, ironMat, null);
                CreateSupplyProp(barrel, b + new Vector3(2.4f, 0, 1.4f), 1.35f, 40 + i * 31, true, woodMat, ironMat, null);
                CreateSupplyProp(barrel, b + new Vector3(3.7f, 0, 0.5f), 1.05f, 19, true, woodMat, ironMat, null);
            }

            // Lote glacial com cobertura de neve e geada.
            Vector3 frozenSupply = RoomCenter + new Vector3(137f, 0.1f, 57f);
            var cropSupplies = new Vector3[] { frozenSupply, frozenSupply + new Vector3(1.6f, 0, 0.8f), frozenSupply + new Vector3(3.1f, 0, 0.1f) };
            CreateSupplyProp(crate, cropSupplies[0], 1.3f, 24f, false, woodMat, ironMat, snow);
            CreateSupplyProp(crate, cropSupplies[1], 0.95f, -17f, false, woodMat, ironMat, snow);
            CreateSupplyProp(barrel, cropSupplies[2], 1.2f, 46f, true, woodMat, ironMat, frost);

            Logger.LogMessage("[SalaPreta] 16 suprimentos centrais e 3 glaciais; crate="
                + (crate == null ? "proprio" : crate.name) + "; barrel=" + (barrel == null ? "proprio" : barrel.name));
        }

        /// <summary>
        /// Creates a prop rooted at position with its base on that point, and returns its height. A
        /// native mesh is scaled so its largest dimension equals size. Without one, the prop is
        /// built from primitives sized by size. Only the main body receives snow.
        /// </summary>
        float CreateSupplyProp(MeshFilter source, Vector3 position, float size,
            float yaw, bool barrel, Material wood, Material iron, Material snow = null)
        {
            var root = new GameObject(barrel ? "Suprimento_Barril" : "Suprimento_Caixote");
            root.transform.SetParent(_roomRoot.transform, true);
            root.transform.position = position;
            float height = size;

            if (source != null)
            {
                Bounds b = source.sharedMesh.bounds;
                Vector3 sc = source.transform.lossyScale;
                sc = new Vector3(Mathf.Abs(sc.x), Mathf.Abs(sc.y), Mathf.Abs(sc.z));
                // The source's absolute world scale times its mesh bounds gives the native size.
                // For bounds 2×1×1 at scale 1 and size 1.3, fit is 0.65 and the returned height is
                // 0.65.
                Vector3 full = Vector3.Scale(b.size, sc);
                float fit = size / Mathf.Max(full.x, Mathf.Max(full.y, full.z));
                height = full.y * fit;

                var model = new GameObject("Modelo_Nativo");
                model.transform.SetParent(root.transform, false);
                model.transform.localScale = sc * fit;
                // The offset moves the mesh's bottom-centre to the root's origin, so the model
                // rests on position.
                model.transform.localPosition = -Vector3.Scale(
                    new Vector3(b.center.x, b.min.y, b.center.z), model.transform.localScale);
                model.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                // The source must have a MeshRenderer, since its materials are read directly.
                model.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
                // The BoxCollider uses the unscaled mesh bounds, because the model's local scale
                // already applies the fit.
                var c = model.AddComponent<BoxCollider>();
                c.center = b.center;
                c.size = b.size;
            }
            else if (barrel)
            {
                SupplyPart(root, CreateCylinder("Barril_Madeira", position + Vector3.up * size * 0.5f,
                    new Vector3(size * 0.72f, size * 0.5f, size * 0.72f), wood, true));
                // The hoops sit at 15%, 50% and 85% of the barrel's height.
                for (int i = 0; i < 3; i++)
                    SupplyPart(root, CreateCylinder("Barril_Aro", position + Vector3.up * size * (0.15f + i * 0.35f),
                        new Vector3(size * 0.75f, size * 0.028f, size * 0.75f), iron, false));
            }
            else
            {
                SupplyPart(root, CreateCube("Caixote_Corpo", position + Vector3.up * size * 0.5f,
                    new Vector3(size, size, size * 0.85f), wood, true));
                for (int side = -1; side <= 1; side += 2)
                {
                    // Five slats span x from −0.4 to 0.4 times size on each face, at z =
                    // ±0.435·size.
                    for (int i = 0; i < 5; i++)
                        SupplyPart(root, CreateCube("Caixote_Tabua",
                            position + new Vector3((-0.4f + i * 0.2f) * size, size * 0.5f, side * size * 0.435f),
                            new Vector3(size * 0.185f, size * 0.92f, size * 0.04f), wood, false));
                    for (int i = 0; i < 2; i++)
                        SupplyPart(root, CreateCube("Caixote_Trava",
                            position + new Vector3(0, size * (0.14f + i * 0.72f), side * size * 0.465f),
                            new Vector3(size * 1.03f, size * 0.09f, size * 0.065f), iron, false));
                    var diag = CreateCube("Caixote_Diagonal", position + new Vector3(0, size * 0.5f, side * size * 0.47f),
                        new Vector3(size * 1.12f, size * 0.1f, size * 0.05f), wood, false);
                    // The brace is tilted ±38° in world space before it is reparented. The root
                    // still has no rotation at that point, so the tilt is kept.
                    diag.transform.rotation = Quaternion.Euler(0, 0, side * 38f);
                    SupplyPart(root, diag);
                }
            }

            // Parts are built at world positions around position, so rotating the root afterwards
            // turns them all about the prop's base.
            root.transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (snow != null)
            {
                // Snow is matched by GameObject name, so only the native model or the crate or
                // barrel body is covered, and the slats, bands and hoops are not.
                MeshFilter[] parts = root.GetComponentsInChildren<MeshFilter>();
                foreach (MeshFilter part in parts)
                    if (part.name == "Modelo_Nativo" || part.name == "Caixote_Corpo" || part.name == "Barril_Madeira")
                        ApplyFittedSnow(part.gameObject, snow, 0.65f);
            }
            return height;
        }

        /// <summary>
        /// Reparents while keeping the part's world pose, so parts built in world space stay where
        /// they were created.
        /// </summary>
        static void SupplyPart(GameObject root, GameObject part) { part.transform.SetParent(root.transform, true); }
    }
}
