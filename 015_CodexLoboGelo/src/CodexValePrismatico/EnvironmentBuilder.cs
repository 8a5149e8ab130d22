/*
 * Builds a decorative valley scene in Unity out of generated and file-loaded meshes, textures and
 * materials, and keeps its lights, renderers and dust effects tied to player proximity. Initialize
 * loads textures from an Assets folder beside the Plugin assembly and builds the shared materials,
 * so it must run before Build. Build is driven like a coroutine and adds, in order, terrain strips
 * sampled from existing ground, road meshes clipped to floor faces with lamp posts, nature props
 * and an arena ring, and then collects the renderers. MeshObject creates every renderer disabled
 * and AddLight creates every light disabled, so nothing shows until Tick, which is called
 * repeatedly, switches things on near players. Paint swaps another object's materials for cached
 * recoloured copies. Assets created through Own are destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using CodexCidadePostes;
using Object = UnityEngine.Object;

namespace CodexValePrismatico
{
    internal sealed class EnvironmentBuilder : MonoBehaviour
    {
        /// <summary>
        /// Meshes, materials and textures created here are registered through Own so OnDestroy can
        /// destroy them; GameObjects are never added to this list.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        /// <summary>
        /// Every light made by AddLight. Tick re-sorts this list in place on each call by distance
        /// to the nearest player.
        /// </summary>
        private readonly List<Lamp> _lights = new List<Lamp>();
        /// <summary>
        /// Paint's material copies, keyed by kind plus the source material's instance ID, so each
        /// source material is copied at most once per kind.
        /// </summary>
        private readonly Dictionary<string, Material> _skins = new Dictionary<string, Material>();
        /// <summary>
        /// Imported OBJ meshes keyed by model name, plus the generated crystal mesh under
        /// "crystal", so repeated placements share one Mesh instance.
        /// </summary>
        private readonly Dictionary<string, Mesh> _meshes =
            new Dictionary<string, Mesh>();
        /// <summary>
        /// Decoded image files keyed by file name, and their converted normal maps keyed by
        /// "normal:" plus the file name.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textures =
            new Dictionary<string, Texture2D>();
        /// <summary>
        /// Filled once at the end of Build with every renderer under this object, inactive ones
        /// included; Tick shows or hides each one.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<ParticleSystem> _particles =
            new List<ParticleSystem>();
        /// <summary>
        /// Pending road geometry. RoadPiece appends three unshared vertices per triangle, and
        /// FlushRoad turns the three lists into one mesh and clears them.
        /// </summary>
        private readonly List<Vector3> _roadVertices = new List<Vector3>();
        private readonly List<Vector2> _roadUV = new List<Vector2>();
        private readonly List<int> _roadTriangles = new List<int>();
        private WorldGround _ground;
        private StreetResources _street;
        private Material _rock;
        private Material _bark;
        private Material _crystal;
        private Material _road;
        private Material _terrain;
        private Material _dust;
        private string _assets;
        /// <summary>
        /// Night blend from 0 (day) to 1 (night). Tick moves it by at most 1/8 per call, so a full
        /// change takes eight ticks.
        /// </summary>
        private float _night;
        /// <summary>
        /// Build counters read by Summary: road pieces that produced geometry, posts placed, and
        /// props (models and crystals) placed; _props also numbers the prop object names.
        /// </summary>
        private int _roadSegments;
        private int _posts;
        private int _props;

        /// <summary>
        /// Only the prop, road-segment and post figures come from the counters; the other numbers
        /// in the text are fixed.
        /// </summary>
        internal string Summary
        {
            get
            {
                return "32 lotes organicos/" + _props +
                    " objetos;" + _roadSegments + " trechos de estrada/" +
                    _posts + " postes;MAX8 luzes proximas;6 emissores/144 particulas";
            }
        }

        /// <summary>
        /// Any failure here stops setup before any geometry exists. Texture throws if a file can't
        /// be read, doesn't decode or is larger than 1024 on a side, and Material throws if the
        /// Standard shader is missing.
        /// </summary>
        internal void Initialize(WorldGround ground)
        {
            _ground = ground;
            _assets = Path.Combine(Path.GetDirectoryName(
                typeof(Plugin).Assembly.Location), "Assets");
            // Rock and crystal use the same diffuse file; Texture's cache decodes it only once.
            _rock = Material(new Color(0.44f, 0.46f, 0.5f), "Pedra_Mineral",
                Texture("rocky_terrain_diff_1k.jpg"));
            _bark = Material(new Color(0.7f, 0.68f, 0.73f), "Casca_Organica",
                Texture("bark_diffuse.png"));
            _crystal = Material(new Color(0.31f, 0.68f, 0.73f), "Prisma_Mineral",
                Texture("rocky_terrain_diff_1k.jpg"));
            // The crystal gets more gloss than the 0.1 that Material sets, plus a dim teal
            // emission, which only shows with the _EMISSION keyword on.
            _crystal.SetFloat("_Glossiness", 0.45f);
            _crystal.EnableKeyword("_EMISSION");
            _crystal.SetColor("_EmissionColor", new Color(0.04f, 0.12f, 0.15f));
            _road = Material(new Color(0.65f, 0.62f, 0.54f), "Estrada_Cascalho_1K",
                Texture("mud_cracked_dry_03_diff_1k.jpg"));
            _terrain = Material(Color.white, "Vale_Estratos_1K", TerrainTexture());
            // Standard shader cutout setup: mode 1 with _ALPHATEST_ON and queue 2450 drops pixels
            // whose alpha is below 0.5. TerrainTexture writes alpha 0 along a noisy margin, so the
            // valley border is ragged rather than a straight cut.
            _terrain.SetFloat("_Mode", 1f);
            _terrain.SetFloat("_Cutoff", 0.5f);
            _terrain.EnableKeyword("_ALPHATEST_ON");
            _terrain.renderQueue = 2450;
            // The detail layer reads UV set 1 (_UVSec 1), which BuildTerrain fills with world X,Z
            // divided by 4. The grain and detail normals therefore repeat every 4 units, while the
            // main texture spans the whole valley once.
            _terrain.SetTexture("_DetailAlbedoMap", GrainTexture());
            _terrain.SetFloat("_UVSec", 1f);
            _terrain.EnableKeyword("_DETAIL_MULX2");
            _terrain.SetTexture("_DetailNormalMap",
                Normal("rocky_terrain_nor_gl_1k.jpg"));
            _terrain.SetFloat("_DetailNormalMapScale", 0.45f);
            SetNormal(_rock, "rocky_terrain_nor_gl_1k.jpg", 0.55f);
            SetNormal(_crystal, "rocky_terrain_nor_gl_1k.jpg", 0.2f);
            SetNormal(_road, "mud_cracked_dry_03_nor_gl_1k.jpg", 0.45f);
            SetNormal(_bark, "bark_normal.png", 0.6f);
            // StreetResources sits on this same object. It is loaded here because TryPost builds
            // posts from its parts and Tick sends it the night blend.
            _street = gameObject.AddComponent<StreetResources>();
            _street.Load();
            // Dust sprite with a radial falloff. For each pixel, r is the squared distance from
            // the centre in units of half the width, and alpha is (1 - r)^3 clamped at zero. For
            // example, x=47, z=31 gives r≈0.24 and alpha≈0.43, and the corners reach 0.
            var dust = Own(new Texture2D(64, 64, TextureFormat.RGBA32, false));
            var pixels = new Color[64 * 64];
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - 31.5f) / 31.5f;
                    float dz = (z - 31.5f) / 31.5f;
                    float radius = dx * dx + dz * dz;
                    pixels[z * 64 + x] = new Color(0.58f, 0.9f, 1f,
                        Mathf.Pow(Mathf.Clamp01(1f - radius), 3f));
                }
            dust.SetPixels(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the pixels can't be read back
            // afterwards.
            dust.Apply(false, true);
            dust.wrapMode = TextureWrapMode.Clamp;
            _dust = Own(new Material(Shader.Find("Sprites/Default")));
            _dust.mainTexture = dust;
        }

        /// <summary>
        /// Each yielded null is a pause point for the caller: one after each terrain strip and one
        /// after each 32-piece road batch. Nature and arena placement run without a pause.
        /// Renderers are gathered only after all children exist. SyncTransforms pushes the new
        /// transforms to physics, and the closing Tick applies the first visibility pass, since
        /// everything was created disabled.
        /// </summary>
        internal IEnumerable<object> Build()
        {
            foreach (object pause in BuildTerrain()) yield return pause;
            foreach (object pause in BuildRoads()) yield return pause;
            BuildNature();
            BuildArena();
            _renderers.AddRange(GetComponentsInChildren<Renderer>(true));
            Physics.SyncTransforms();
            Tick();
        }

        /// <summary>
        /// Covers X -2210..-1890 and Z -210..210 in 40-unit-wide strips, which makes eight meshes
        /// of 5-unit cells. The Min caps the columns at the distance left to -1890, and with these
        /// bounds every strip gets 8 columns and 84 rows, 765 vertices in all.
        /// </summary>
        private IEnumerable<object> BuildTerrain()
        {
            for (float x = -2210f;
                x < -1890f; x += 40f)
            {
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();
                var remap = new List<Vector2>();
                var triangles = new List<int>();
                int xSegments = (int)Mathf.Min(8f,
                    (-1890f - x) / 5f);
                int zSegments = 84;
                for (int zi = 0; zi <= zSegments; zi++)
                    for (int xi = 0; xi <= xSegments; xi++)
                    {
                        var point = new Point(
                            x + xi * 5f,
                            -210f +
                            zi * 5f);
                        Vector3 sampled;
                        Collider floor;
                        // Every grid point must hit existing floor. The triangle indices below
                        // assume exactly (xSegments+1)*(zSegments+1) vertices, so one miss throws
                        // and aborts Build rather than leaving a gap.
                        if (!_ground.Sample(point, out sampled, out floor))
                            throw new InvalidOperationException(
                                "Incomplete existing floor at " + point.X +
                                "," + point.Z);
                        // Lifted 0.015 so the visual surface sits just above the sampled floor
                        // instead of fighting it for depth.
                        vertices.Add(sampled + Vector3.up * 0.015f);
                        // UV0 spans the whole 320x420 valley, so the single TerrainTexture and its
                        // alpha margin line up across all strips. The point (-2050, 0) maps to
                        // (0.5, 0.5).
                        uv.Add(new Vector2(
                            (point.X + 2210f) /
                                320f,
                            (point.Z + 210f) /
                                420f));
                        remap.Add(new Vector2(point.X, point.Z) /
                            4f);
                    }
                for (int zi = 0; zi < zSegments; zi++)
                    for (int xi = 0; xi < xSegments; xi++)
                    {
                        // Row-major layout with xSegments+1 vertices per row: a is the cell's
                        // corner, b the next vertex in X, c the one above a in Z, and d the
                        // diagonal. With 9 per row, cell zi=1, xi=2 gives a=11, b=12, c=20 and
                        // d=21. The winding makes the faces point up.
                        int a = zi * (xSegments + 1) + xi;
                        int b = a + 1;
                        int c = a + xSegments + 1;
                        int d = c + 1;
                        triangles.Add(b); triangles.Add(a); triangles.Add(c);
                        triangles.Add(b); triangles.Add(c); triangles.Add(d);
                    }
                var mesh = Own(new Mesh());
                mesh.name = "Vale_Superficie_Visual_" + x;
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uv);
                mesh.SetUVs(1, remap);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                // Visual only: solid false adds no collider, and the layer is 0.
                MeshObject("Vale_Superficie_Visual_" + x, mesh, _terrain,
                    Vector3.zero, Quaternion.identity, Vector3.one, false,
                    0);
                yield return null;
            }
        }

        /// <summary>
        /// The road faces are cached before any clipping. Each polyline segment is cut into
        /// ceil(length/2.5) equal pieces; an 11-unit segment becomes 5 pieces of 2.2. The index
        /// counts pieces across all roads, so a batch is flushed and Build pauses after every 32
        /// pieces overall. Each road is also flushed at its end, so no mesh spans two roads.
        /// </summary>
        private IEnumerable<object> BuildRoads()
        {
            _ground.CacheFaces();
            int index = 0;
            foreach (Point[] road in RegionPlan.Roads)
            {
                float postDistance = 0f;
                int side = 1;
                for (int p = 1; p < road.Length; p++)
                {
                    Point a = road[p - 1];
                    Point b = road[p];
                    float length = RegionPlan.Distance(a, b);
                    // A zero-length segment gives count 0, so it adds no piece and no post
                    // distance.
                    int count = Mathf.CeilToInt(length / 2.5f);
                    var forward = new Vector3(b.X - a.X, 0f, b.Z - a.Z).normalized;
                    // The ground-plane perpendicular to the segment; posts are offset 6 units
                    // along it.
                    var across = new Vector3(-forward.z, 0f, forward.x);
                    for (int i = 0; i < count; i++)
                    {
                        float ratio = (float)i / count;
                        float next = (float)(i + 1) / count;
                        var pieceStart = new Point(
                            Mathf.Lerp(a.X, b.X, ratio),
                            Mathf.Lerp(a.Z, b.Z, ratio));
                        var pieceEnd = new Point(
                            Mathf.Lerp(a.X, b.X, next),
                            Mathf.Lerp(a.Z, b.Z, next));
                        RoadPiece(pieceStart, pieceEnd, across, index++);
                        // The distance resets to 0 when a post is due, so leftover distance is
                        // dropped. With 2.2-unit pieces the threshold is first reached after 16
                        // pieces (35.2 units). The post goes at that piece's start, and the side
                        // flips even when TryPost rejects the spot.
                        postDistance += length / count;
                        if (postDistance >= 34f)
                        {
                            postDistance = 0f;
                            TryPost(new Point(
                                pieceStart.X + across.x * 6f * side,
                                pieceStart.Z + across.z * 6f * side),
                                forward);
                            side = -side;
                        }
                        if (index % 32 == 0)
                        {
                            FlushRoad(index);
                            yield return null;
                        }
                    }
                }
                // Empty batches are skipped inside FlushRoad.
                FlushRoad(index);
            }
        }

        /// <summary>
        /// Point and SurfacePoint coordinates are relative to WorldGround.Origin, while Sample
        /// returns world positions, which is why Origin is subtracted and added around it. For each
        /// nearby floor face, the piece's clipped polygon is kept only when sampling at its
        /// centroid lands on the same collider within 0.008 of the polygon's height. Other faces,
        /// such as one lying under another floor, are skipped.
        /// </summary>
        private void RoadPiece(Point a, Point b, Vector3 across, int id)
        {
            bool emitted = false;
            foreach (WorldGround.Face face in _ground.Faces(a, b,
                4.6f))
            {
                var clipped = RoadGeometry.Clip(face.A, face.B, face.C, a, b,
                    4.6f);
                if (clipped.Count < 3) continue;
                float cx = 0, cy = 0, cz = 0;
                foreach (SurfacePoint point in clipped)
                {
                    cx += point.X; cy += point.Y; cz += point.Z;
                }
                cx /= clipped.Count; cy /= clipped.Count; cz /= clipped.Count;
                Vector3 exact; Collider actual;
                if (!_ground.Sample(new Point(cx, cz), out exact, out actual) ||
                    Mathf.Abs(exact.y - WorldGround.Origin.y - cy) > 0.008f ||
                    actual != face.Floor) continue;
                bool blocked = false;
                // A sphere of radius 0.34 centred 0.45 above the surface probes for props. Floor
                // colliders are ignored, and any other collider whose top is more than 0.15 above
                // the surface drops this face's polygon; lower objects don't block it.
                foreach (Collider other in Physics.OverlapSphere(exact +
                    Vector3.up * 0.45f, 0.34f,
                    Global.GeneralEnvironmentMask,
                    QueryTriggerInteraction.Ignore))
                {
                    if (WorldGround.IsFloor(other)) continue;
                    if (other.bounds.max.y > exact.y + 0.15f)
                    { blocked = true; break; }
                }
                if (blocked) continue;
                // Fans the convex clip polygon from its first point, so an n-sided polygon gives
                // n-2 triangles; a pentagon gives 3.
                for (int i = 1; i < clipped.Count - 1; i++)
                {
                    SurfacePoint p0 = clipped[0], p1 = clipped[i],
                        p2 = clipped[i + 1];
                    var normal = Vector3.Cross(
                        new Vector3(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z),
                        new Vector3(p2.X - p0.X, p2.Y - p0.Y, p2.Z - p0.Z));
                    // A near-zero cross product marks a sliver triangle, which is skipped.
                    if (normal.sqrMagnitude < 0.00000001f) continue;
                    foreach (SurfacePoint point in new[] { p0, p1, p2 })
                    {
                        // Lifts 0.02 outside the region and 0.04 inside it. Both clear the terrain
                        // overlay, which sits 0.015 above the floor.
                        float lift = RegionPlan.InRegion(point.X, point.Z,
                            0f) ? 0.04f : 0.02f;
                        // Vertices are never shared, so RecalculateNormals shades each triangle
                        // flat. The UVs are planar in world X,Z and repeat every 3 units.
                        _roadTriangles.Add(_roadVertices.Count);
                        _roadVertices.Add(WorldGround.Origin +
                            new Vector3(point.X, point.Y + lift, point.Z));
                        _roadUV.Add(new Vector2(point.X / 3f, point.Z / 3f));
                    }
                    emitted = true;
                }
            }
            // A piece counts once, however many faces it covered.
            if (emitted) _roadSegments++;
        }

        /// <summary>
        /// The id only names the mesh and object. The lists are cleared after the mesh is built,
        /// because SetVertices and SetTriangles take their data at the call.
        /// </summary>
        private void FlushRoad(int id)
        {
            if (_roadVertices.Count == 0) return;
            var mesh = Own(new Mesh()); mesh.name = "Estrada_Lote_" + id;
            mesh.SetVertices(_roadVertices);
            mesh.SetUVs(0, _roadUV);
            mesh.SetTriangles(_roadTriangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            MeshObject("Estrada_Lote_" + id, mesh, _road,
                Vector3.zero, Quaternion.identity, Vector3.one, false, 0);
            _roadVertices.Clear();
            _roadUV.Clear();
            _roadTriangles.Clear();
        }

        /// <summary>
        /// A post is made only if RegionPlan allows the spot and _ground.Free succeeds. It takes
        /// its layer from the floor collider under it. Its renderers start disabled like every
        /// other renderer here, and Tick switches them through _renderers. The capsule spans about
        /// -0.08 to 3.72 in height. The road light hangs 3.35 up and 0.65 behind the post along its
        /// facing.
        /// </summary>
        private void TryPost(Point point, Vector3 forward)
        {
            if (!RegionPlan.RoadPostAllowed(point)) return;
            Vector3 floor; Collider source;
            if (!_ground.Free(point, 1.2f,
                4.2f, out floor, out source)) return;
            var post = new GameObject("Estrada_Poste_" + _posts);
            // Parents with world position kept, then places in world space; every object built
            // here follows the same order.
            post.transform.SetParent(transform, true);
            post.transform.position = floor;
            post.transform.rotation = Quaternion.LookRotation(forward);
            post.layer = source.gameObject.layer;
            _street.Part(post, "Ferro_Torneado", _street.Stand, _street.Iron, false);
            _street.Part(post, "Lanterna_CC0", _street.Lantern,
                _street.Lamp, true);
            foreach (Renderer renderer in post.GetComponentsInChildren<Renderer>())
                renderer.enabled = false;
            var collider = post.AddComponent<CapsuleCollider>();
            collider.radius = 0.3f;
            collider.height = 3.8f;
            collider.center = new Vector3(0f,
                1.82f, 0.08f);
            AddLight(post.transform, floor + post.transform.rotation *
                new Vector3(0f, 3.35f, -0.65f), false);
            _posts++;
        }

        /// <summary>
        /// count advances for every site, rejected ones included, so a site's model and size depend
        /// on its place in the list rather than on how many props stand. Every fourth site is a
        /// tree of height 6.5–8.5, and the others are boulders 3.5–5.9 across. For example, count 6
        /// gives boulder_1 of size 4.1 with yaw 822, plus a lit crystal of height 4.8, since 6 % 6
        /// == 0.
        /// </summary>
        private void BuildNature()
        {
            int count = 0;
            foreach (Point site in RegionPlan.NatureSites())
            {
                Vector3 floor; Collider source;
                if (!_ground.Free(site, 1.5f, 7f, out floor, out source)) { count++; continue; }
                bool tree = count % 4 == 0;
                float size = tree ? 6.5f + count % 3 : 3.5f + count % 5 * 0.6f;
                PlaceModel(tree ? "gnarled_tree" : "boulder_" + (count % 3 + 1),
                    floor, size, count * 137, tree ? _bark : _rock,
                    source.gameObject.layer);
                if (!tree && count % 2 == 0)
                {
                    Point second = new Point(site.X + 2.6f, site.Z - 1.2f);
                    Vector3 secondFloor; Collider secondSource;
                    // The side crystal uses a plain Sample, not Free, so it is placed wherever
                    // floor exists and silently skipped otherwise.
                    if (_ground.Sample(second, out secondFloor, out secondSource))
                        Crystal(secondFloor, 2.8f + count % 4, 137 * count,
                            secondSource.gameObject.layer, count % 6 == 0);
                }
                count++;
            }
        }

        /// <summary>
        /// Everything is centred on (-2050, 0) in Origin-relative coordinates. The outer ring has
        /// 24 slots 15° apart at radius 39; slots whose index % 6 is 0 or 1 are skipped, which
        /// leaves four two-slot gaps and at most 16 boulders sized 7.5–10.5.
        /// </summary>
        private void BuildArena()
        {
            for (int index = 0; index < 24; index++)
            {
                if (index % 6 == 0 || index % 6 == 1) continue;
                float angle = index * Mathf.PI * 2f / 24f;
                var point = new Point(-2050f +
                    Mathf.Cos(angle) * 39f,
                    Mathf.Sin(angle) * 39f);
                Vector3 floor; Collider source;
                if (!_ground.Sample(point, out floor, out source)) continue;
                PlaceModel("boulder_" + (index % 3 + 1), floor,
                    7.5f + index % 4, index * 41, _rock,
                    source.gameObject.layer);
            }
            // Two tall lit crystals at X ±44 from the centre, Z 22, with yaw -38 and 38.
            foreach (int direction in new[] { -1, 1 })
            {
                var point = new Point(
                    -2050f + direction * 44f,
                    22f);
                Vector3 floor; Collider source;
                if (_ground.Sample(point, out floor, out source))
                    Crystal(floor, 9f, direction * 38,
                        source.gameObject.layer, true);
            }
            // An inner ring of six small crystals at radius 29, offset half a step (30°, 90°, …).
            // Each one found on floor gets a dust emitter, and the even indices also get a mineral
            // light 2 units up.
            for (int index = 0; index < 6; index++)
            {
                float angle = (index + 0.5f) * Mathf.PI * 2f / 6f;
                var point = new Point(-2050f +
                    Mathf.Cos(angle) * 29f,
                    Mathf.Sin(angle) * 29f);
                Vector3 floor; Collider source;
                if (_ground.Sample(point, out floor, out source))
                {
                    Crystal(floor, 1.4f, index * 53,
                        source.gameObject.layer, false);
                    Dust(floor + Vector3.up * 1.4f);
                    if (index % 2 == 0) AddLight(transform,
                        floor + Vector3.up * 2f, true);
                }
            }
        }

        /// <summary>
        /// Scales the model so its longest side (its height, for the tree) equals size. Non-tree
        /// models sample a 3x3 grid over their rotated, scaled footprint and drop to the lowest
        /// hit, so no corner floats. If any sample misses floor, the prop is skipped and not
        /// counted. The pivot puts the mesh's bottom centre at ground level, and the whole model
        /// then sinks 0.13.
        /// </summary>
        private void PlaceModel(string name, Vector3 ground, float size,
            float yaw, Material material, int layer)
        {
            Mesh source;
            if (!_meshes.TryGetValue(name, out source))
            {
                source = ReadObj(Path.Combine(_assets, name + ".obj"));
                _meshes[name] = source;
            }
            float longest = name == "gnarled_tree" ? source.bounds.size.y :
                Mathf.Max(source.bounds.size.x,
                    Mathf.Max(source.bounds.size.y, source.bounds.size.z));
            float scale = size / longest;
            Quaternion rotation = Quaternion.Euler(0, yaw, 0);
            if (name != "gnarled_tree")
            {
                float lowest = ground.y;
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        Vector3 offset = rotation * new Vector3(
                            x * source.bounds.extents.x * scale, 0f,
                            z * source.bounds.extents.z * scale);
                        Vector3 sample; Collider floor;
                        if (!_ground.Sample(new Point(
                            ground.x - WorldGround.Origin.x + offset.x,
                            ground.z - WorldGround.Origin.z + offset.z),
                            out sample, out floor)) return;
                        lowest = Mathf.Min(lowest, sample.y);
                    }
                ground.y = lowest;
            }
            // The offset is rotated with the model, so the bottom-centre stays over the ground
            // point for any yaw.
            Vector3 pivot = new Vector3(-source.bounds.center.x,
                -source.bounds.min.y, -source.bounds.center.z) * scale;
            var target = MeshObject("Vale_" + name + "_" + _props, source,
                material, ground + rotation * pivot - Vector3.up * 0.13f,
                rotation, Vector3.one * scale, true, layer);
            if (name == "gnarled_tree")
            {
                // Destroy is deferred to the end of the frame, so both colliders briefly coexist.
                // The capsule values are divided by scale because they are in the scaled local
                // space. A 2-unit-tall mesh at size 8 has scale 4 and local radius 0.0575, which
                // gives 0.23 in world space.
                Destroy(target.GetComponent<MeshCollider>());
                var blocker = target.AddComponent<CapsuleCollider>();
                blocker.radius = 0.23f / scale;
                blocker.height = size * 0.65f / scale;
                blocker.center = new Vector3(source.bounds.center.x,
                    source.bounds.min.y + blocker.height / 2f,
                    source.bounds.center.z);
            }
            _props++;
        }

        /// <summary>
        /// The shared crystal mesh is stretched to height × (0.32, 1, 0.27) and tilted by -8 + yaw
        /// % 17 degrees. Yaw 38 tilts -4°, and yaw -38 tilts -12°, because C#'s remainder keeps the
        /// sign. The crystal sinks 0.18, and its light, when lit, is parented to it at 0.6 of its
        /// height.
        /// </summary>
        private void Crystal(Vector3 floor, float height, float yaw,
            int layer, bool lit)
        {
            var mesh = CrystalMesh();
            Quaternion rotation = Quaternion.Euler(0, yaw, -8f + yaw % 17f);
            var target = MeshObject("Vale_Cristal_" + _props, mesh, _crystal,
                floor - Vector3.up * 0.18f, rotation,
                new Vector3(height * 0.32f, height, height * 0.27f), true,
                layer);
            _props++;
            if (lit) AddLight(target.transform,
                floor + Vector3.up * height * 0.6f, true);
        }

        /// <summary>
        /// Built once from CrystalGeometry and cached in _meshes under "crystal".
        /// </summary>
        private Mesh CrystalMesh()
        {
            Mesh cached;
            if (_meshes.TryGetValue("crystal", out cached)) return cached;
            var data = CrystalGeometry.Build();
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            foreach (Vertex v in data.Vertices)
            {
                vertices.Add(new Vector3(v.X, v.Y, v.Z));
                uv.Add(new Vector2(v.U, v.V));
            }
            var mesh = Own(new Mesh());
            mesh.name = "Prisma_Fechado_7Facetas";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(data.Triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes["crystal"] = mesh;
            return mesh;
        }

        /// <summary>
        /// Loops with at most 24 particles, emitting 4 per second with 4-second lifetimes, inside a
        /// 2-unit sphere. Each particle grows to full size by a quarter of its life and then
        /// shrinks to zero. It is stopped and cleared at once, so it stays idle until Tick finds a
        /// player within 160.
        /// </summary>
        private void Dust(Vector3 point)
        {
            var target = new GameObject("Vale_Poeira_Prismatica");
            target.transform.SetParent(transform, true);
            target.transform.position = point;
            var emitter = target.AddComponent<ParticleSystem>();
            var main = emitter.main;
            main.loop = true; main.maxParticles = 24;
            main.startLifetime = 4f; main.startSpeed = 0.12f;
            main.startSize = 0.07f;
            main.startColor = new Color(0.6f, 0.88f, 1f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = emitter.emission; emission.rateOverTime = 4f;
            var shape = emitter.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 2f;
            var sizeOverLife = emitter.sizeOverLifetime; sizeOverLife.enabled = true;
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0f),
                    new Keyframe(0.25f, 1f), new Keyframe(1f, 0f)));
            var renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _dust;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _particles.Add(emitter);
        }

        /// <summary>
        /// A pixel point light without shadows, created disabled for Tick to manage. The base
        /// intensities 2.5 and 3.6 are repeated in Tick, so changing one here means changing it
        /// there too.
        /// </summary>
        private void AddLight(Transform parent, Vector3 point, bool mineral)
        {
            var holder = new GameObject(mineral ? "Luz_Mineral" : "Luz_Estrada");
            holder.transform.SetParent(parent, true);
            holder.transform.position = point;
            var source = holder.AddComponent<Light>();
            source.type = LightType.Point;
            source.color = mineral ? new Color(0.45f, 0.8f, 1f) :
                new Color(1f, 0.8f, 0.52f);
            source.range = mineral ? 24 : 36;
            source.intensity = mineral ? 2.5f : 3.6f;
            source.shadows = LightShadows.None;
            source.renderMode = LightRenderMode.ForcePixel;
            source.enabled = false;
            _lights.Add(new Lamp { Light = source, Mineral = mineral });
        }

        /// <summary>
        /// Each call steps _night and hands it to the street resources. It then stores, for every
        /// lamp, the squared distance to the nearest player within 105 (or MaxValue when there is
        /// none) and sorts the lamps by it. Walking nearest first, up to 8 lamps light. Mineral
        /// lamps use 0.2–1 of their base intensity by the night blend, so they glow dimly by day,
        /// while road lamps scale with the night blend alone. At a blend of 0.5, a mineral lamp
        /// gets 1.5 and a road lamp 1.8.
        /// </summary>
        internal void Tick()
        {
            TOD_Sky sky = TOD_Sky.Instance;
            bool night = sky != null && sky.Initialized && sky.IsNight;
            _night = Mathf.MoveTowards(_night, night ? 1f : 0f, 1f / 8f);
            _street.SetNight(_night);
            foreach (Lamp lamp in _lights)
            {
                Character near = Plugin.NearestPlayer(
                    lamp.Light.transform.position,
                    105f, false);
                lamp.Distance = near == null ? float.MaxValue :
                    (near.transform.position -
                        lamp.Light.transform.position).sqrMagnitude;
            }
            _lights.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int enabled = 0;
            foreach (Lamp lamp in _lights)
            {
                float influence = lamp.Mineral ? Mathf.Lerp(
                    0.2f, 1f, _night) : _night;
                bool should = lamp.Distance != float.MaxValue &&
                    enabled < 8 &&
                    influence >= 0.001f;
                if (should)
                {
                    float strength = (lamp.Mineral ? 2.5f : 3.6f) * influence;
                    if (Mathf.Abs(lamp.Light.intensity - strength) > 0.0001f)
                        lamp.Light.intensity = strength; enabled++;
                }
                if (lamp.Light.enabled != should) lamp.Light.enabled = should;
            }
            // Renderers are shown only within 300 of a player. Null entries are skipped, and
            // particle renderers are left to the emitter loop below.
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null ||
                    renderer is ParticleSystemRenderer) continue;
                bool shouldShow = Plugin.NearestPlayer(
                    renderer.bounds.center, 300f,
                    false) != null;
                if (renderer.enabled != shouldShow)
                    renderer.enabled = shouldShow;
            }
            foreach (ParticleSystem effect in _particles)
            {
                bool should = Plugin.NearestPlayer(
                    effect.transform.position, 160f,
                    false) != null;
                if (should && !effect.isPlaying) effect.Play();
                else if (!should && effect.isPlaying)
                    effect.Stop(true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Replaces each renderer's materials with recoloured copies that are cached per kind and
        /// source material, so many actors share one copy. Empty slots stay empty. The copy's
        /// colour is set to white because the tint is baked into its texture. A material without a
        /// main texture keeps its textures and only loses its colour tint.
        /// </summary>
        internal void Paint(GameObject actor, Kind kind)
        {
            foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Material[] originals = renderer.sharedMaterials;
                var replacements = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                {
                    Material source = originals[i];
                    if (source == null) continue;
                    string key = kind + ":" + source.GetInstanceID();
                    Material prepared;
                    if (!_skins.TryGetValue(key, out prepared))
                    {
                        prepared = Own(new Material(source));
                        prepared.name = "Vale_" + kind + "_" + source.name;
                        Texture texture = source.mainTexture;
                        if (texture != null)
                            prepared.mainTexture = SkinTexture(texture, kind);
                        prepared.color = Color.white;
                        _skins[key] = prepared;
                    }
                    replacements[i] = prepared;
                }
                renderer.sharedMaterials = replacements;
            }
        }

        /// <summary>
        /// Blits the source, downscaled to at most 1024 per side, into a temporary render target
        /// and reads it back. The previous active target is restored and the temporary released
        /// even if that fails. Each pixel then becomes a noise-driven blend from the kind's dark
        /// colour to its bright one, scaled 0.4–1.25 by the source's brightness, with the source
        /// alpha kept. For example, noise 0.5 gives a blend of 0.5, and grey 0.5 gives a factor of
        /// 0.95.
        /// </summary>
        private Texture2D SkinTexture(Texture source, Kind kind)
        {
            int width = Mathf.Min(1024, source.width);
            int height = Mathf.Min(1024, source.height);
            RenderTexture temporary = RenderTexture.GetTemporary(width, height,
                0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                copy = Own(new Texture2D(width, height, TextureFormat.RGBA32, true));
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
            Color[] pixels = copy.GetPixels();
            // Any kind other than Tide, Ember or Stone, Regent included, falls through to the last
            // pair.
            Color dark = kind == Kind.Tide ? new Color(0.055f, 0.18f, 0.2f) :
                kind == Kind.Ember ? new Color(0.22f, 0.07f, 0.035f) :
                kind == Kind.Stone ? new Color(0.17f, 0.13f, 0.25f) :
                new Color(0.12f, 0.14f, 0.19f);
            Color bright = kind == Kind.Tide ? new Color(0.58f, 0.87f, 0.85f) :
                kind == Kind.Ember ? new Color(0.95f, 0.51f, 0.22f) :
                kind == Kind.Stone ? new Color(0.71f, 0.61f, 0.79f) :
                new Color(0.8f, 0.79f, 0.64f);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    Color p = pixels[index];
                    float detail = Mathf.Clamp01(p.grayscale * 1.3f);
                    // The kind's hash code shifts the noise sample, so each kind gets its own
                    // pattern.
                    float noise = Mathf.PerlinNoise(x / 52f + kind.GetHashCode() * 7f,
                        y / 73f + 19f);
                    Color painted = Color.Lerp(dark, bright, Mathf.Clamp01((noise - .3f) * 2.5f));
                    painted *= Mathf.Lerp(0.4f, 1.25f, detail);
                    // Regent also gets thin cyan bands wherever the wavy sine comes within 0.055
                    // of zero.
                    if (kind == Kind.Regent &&
                        Mathf.Abs(Mathf.Sin(x * 0.12f + y * 0.07f + noise * 8f)) < 0.055f)
                        painted = Color.Lerp(painted,
                            new Color(0.3f, 0.83f, 0.87f), 0.8f);
                    painted.a = p.a;
                    pixels[index] = painted;
                }
            copy.name = "Vale_Mescla_" + kind;
            copy.SetPixels(pixels);
            copy.Apply(true, true);
            copy.filterMode = FilterMode.Trilinear;
            return copy;
        }

        /// <summary>
        /// One 1024x1024 texture spans the valley. Column 0 maps to X -2210 and column 1023 to
        /// -1890, and rows map Z -210..210 the same way. Slow noise blends the base between
        /// teal-grey and lilac, a strata noise adds pale bands (full at about 0.96), and a fine
        /// noise varies brightness by 0.86–1.1.
        /// </summary>
        private Texture2D TerrainTexture()
        {
            var texture = Own(new Texture2D(1024, 1024, TextureFormat.RGBA32, true));
            var pixels = new Color[1024 * 1024];
            for (int y = 0; y < 1024; y++)
                for (int x = 0; x < 1024; x++)
                {
                    float wx = -2210f + x / 1023f * 320f;
                    float wz = -210f + y / 1023f * 420f;
                    float slow = Mathf.PerlinNoise(wx / 55f + 47f, wz / 67f + 83f);
                    float fine = Mathf.PerlinNoise(wx * 1.7f + 3f, wz * 1.7f + 17f);
                    var color = Color.Lerp(new Color(.38f, .48f, .47f),
                        new Color(.62f, .6f, .7f),
                        Mathf.SmoothStep(0f, 1f, slow));
                    var strata = Mathf.PerlinNoise(wx / 18f + 2f, wz / 28f + 9f);
                    color = Color.Lerp(color, new Color(.76f, .73f, .63f),
                        Mathf.Clamp01((strata - .4f) * 1.8f));
                    // Darkens the arena floor fully within 26 of (-2050, 0), fading out by 34.
                    float acrossArena = Mathf.Sqrt(
                        (wx + 2050f) * (wx + 2050f) +
                        wz * wz);
                    if (acrossArena < 34f)
                        color = Color.Lerp(color, new Color(.37f, .41f, .43f),
                            1f - Mathf.SmoothStep(0f, 1f,
                                Mathf.InverseLerp(
                                    26f,
                                    34f,
                                    acrossArena)));
                    color *= Mathf.Lerp(0.86f, 1.1f, fine);
                    // Alpha comes from the distance to the nearest valley edge against a noisy
                    // margin of 8–17 units. A point 5 units from an edge is always cut out, and
                    // one 20 or more from every edge is always kept.
                    float distance = Mathf.Min(wx + 2210f,
                        Mathf.Min(-1890f - wx,
                        Mathf.Min(wz + 210f,
                        210f - wz)));
                    float edge = 8f + 9f *
                        Mathf.PerlinNoise(wx / 24f + 61f, wz / 28f + 74f);
                    color.a = distance > edge ? 1f : 0f;
                    pixels[y * 1024 + x] = color;
                }
            texture.SetPixels(pixels);
            texture.Apply(true, true);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }

        /// <summary>
        /// A greyscale copy of the rock diffuse, with its contrast cut to 70% around 0.5 and
        /// clamped to 0.25–0.75. The _DETAIL_MULX2 keyword multiplies by twice the detail value, so
        /// 0.5 is neutral: grey 0.9 maps to 0.75 and brightens by 1.5.
        /// </summary>
        private Texture2D GrainTexture()
        {
            Texture2D original = Texture("rocky_terrain_diff_1k.jpg");
            Color[] pixels = original.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                float l = Mathf.Clamp(0.5f + (pixels[i].grayscale - 0.5f) * 0.7f,
                    0.25f, 0.75f);
                pixels[i] = new Color(l, l, l, 1f);
            }
            Texture2D grain = Own(new Texture2D(original.width, original.height,
                TextureFormat.RGB24, true));
            grain.SetPixels(pixels); grain.Apply(true, true);
            grain.filterMode = FilterMode.Trilinear;
            return grain;
        }

        /// <summary>
        /// The 2x2 placeholder is resized by LoadImage and stays readable, which GrainTexture and
        /// Normal depend on when they call GetPixels. It is owned before the size check, so even a
        /// rejected texture is destroyed in OnDestroy.
        /// </summary>
        private Texture2D Texture(string file)
        {
            Texture2D cached;
            if (_textures.TryGetValue(file, out cached)) return cached;
            var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true));
            if (!texture.LoadImage(File.ReadAllBytes(
                Path.Combine(_assets, file))) ||
                texture.width > 1024 || texture.height > 1024)
                throw new InvalidDataException("Invalid/oversized texture:" + file);
            texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 2;
            _textures[file] = texture;
            return texture;
        }

        /// <summary>
        /// Copies green into the colour channels and red into alpha, the layout Unity's normal
        /// unpacking reads on platforms that use DXT5nm packing. The texture is linear, so the
        /// values aren't sRGB-converted.
        /// </summary>
        private Texture2D Normal(string file)
        {
            Texture2D cached;
            if (_textures.TryGetValue("normal:" + file, out cached)) return cached;
            Texture2D source = Texture(file);
            var converted = Own(new Texture2D(source.width, source.height,
                TextureFormat.RGBA32, true, true));
            Color[] pixels = source.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(pixels[i].g, pixels[i].g, pixels[i].g,
                    pixels[i].r);
            converted.SetPixels(pixels);
            converted.Apply(true, true);
            converted.filterMode = FilterMode.Trilinear;
            _textures["normal:" + file] = converted;
            return converted;
        }

        private void SetNormal(Material material, string file, float strength)
        {
            material.SetTexture("_BumpMap", Normal(file));
            material.SetFloat("_BumpScale", strength);
            material.EnableKeyword("_NORMALMAP");
        }

        /// <summary>
        /// Every material here uses Standard with 0.1 gloss; Initialize overrides the gloss only
        /// for the crystal.
        /// </summary>
        private Material Material(Color color, string name, Texture texture)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null)
                throw new InvalidOperationException("Native Standard shader missing");
            Material material = Own(new Material(shader));
            material.name = name;
            material.color = color;
            material.mainTexture = texture;
            material.SetFloat("_Glossiness", 0.1f);
            return material;
        }

        /// <summary>
        /// Parents the object under this one in world space. The renderer starts disabled without
        /// shadows, and Tick shows it. A solid object adds a MeshCollider over the same mesh.
        /// </summary>
        private GameObject MeshObject(string name, Mesh mesh,
            Material material, Vector3 position, Quaternion rotation,
            Vector3 scale, bool solid, int layer)
        {
            var target = new GameObject(name);
            target.transform.SetParent(transform, true);
            target.transform.position = position;
            target.transform.rotation = rotation;
            target.transform.localScale = scale;
            target.layer = layer;
            target.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = target.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.enabled = false;
            if (solid) target.AddComponent<MeshCollider>().sharedMesh = mesh;
            return target;
        }

        /// <summary>
        /// A minimal OBJ reader for v, vt, vn and f lines; other line types are ignored. Z is
        /// negated to mirror into Unity's handedness, and each polygon's winding is reversed to
        /// match. Each distinct face token text becomes one vertex. A missing UV becomes zero. If
        /// any vertex lacks a normal, all normals are recalculated. Files with more than 30000
        /// vertices or no triangles throw.
        /// </summary>
        private Mesh ReadObj(string path)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var vertices = new List<Vector3>();
            var vertexUV = new List<Vector2>();
            var vertexNormals = new List<Vector3>();
            var triangles = new List<int>();
            var seen = new Dictionary<string, int>();
            var hasNormals = true;
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split((char[])null,
                    StringSplitOptions.RemoveEmptyEntries);
                if (p[0] == "v")
                    positions.Add(new Vector3(Number(p[1]), Number(p[2]),
                        -Number(p[3])));
                else if (p[0] == "vt")
                    uv.Add(new Vector2(Number(p[1]), Number(p[2])));
                else if (p[0] == "vn")
                    normals.Add(new Vector3(Number(p[1]), Number(p[2]),
                        -Number(p[3])));
                else if (p[0] == "f")
                {
                    var face = new List<int>();
                    // A token starting with # ends the face, so trailing comments are ignored.
                    for (int i = 1; i < p.Length && !p[i].StartsWith("#"); i++)
                    {
                        int vertex;
                        if (!seen.TryGetValue(p[i], out vertex))
                        {
                            string[] part = p[i].Split('/');
                            vertex = vertices.Count;
                            vertices.Add(positions[Index(part[0], positions.Count)]);
                            vertexUV.Add(part.Length > 1 && part[1].Length > 0 ?
                                uv[Index(part[1], uv.Count)] : Vector2.zero);
                            bool hasNormal = part.Length > 2 && part[2].Length > 0;
                            vertexNormals.Add(hasNormal ?
                                normals[Index(part[2], normals.Count)] :
                                Vector3.up);
                            hasNormals &= hasNormal;
                            seen[p[i]] = vertex;
                        }
                        face.Add(vertex);
                }
                    for (int i = 1; i < face.Count - 1; i++)
                    { triangles.Add(face[0]); triangles.Add(face[i + 1]); triangles.Add(face[i]); }
                }
            }
            if (vertices.Count > 30000 || triangles.Count == 0)
                throw new InvalidDataException("Invalid lightweight OBJ:" + path);
            var mesh = Own(new Mesh());
            mesh.name = "Vale_Imported_" + Path.GetFileNameWithoutExtension(path);
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, vertexUV);
            mesh.SetTriangles(triangles, 0);
            if (hasNormals) mesh.SetNormals(vertexNormals);
            else mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Invariant culture, so '.' is the decimal point regardless of system locale; malformed
        /// text throws.
        /// </summary>
        private static float Number(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// OBJ indices are 1-based, and negative ones count back from the current end. With count
        /// 10, "3" gives 2, "-1" gives 9, and "0" or "11" throw.
        /// </summary>
        private static int Index(string s, int count)
        {
            int value = int.Parse(s, NumberStyles.Integer,
                CultureInfo.InvariantCulture);
            value = value > 0 ? value - 1 : count + value;
            if (value < 0 || value >= count)
                throw new InvalidDataException("OBJ index out of bounds");
            return value;
        }

        private T Own<T>(T resource) where T : Object
        {
            _owned.Add(resource); return resource;
        }

        /// <summary>
        /// Lights are switched off before the owned meshes, materials and textures are destroyed;
        /// the GameObjects are not destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Lamp lamp in _lights)
                if (lamp.Light != null) lamp.Light.enabled = false;
            foreach (Object resource in _owned)
                if (resource != null) Destroy(resource);
            _owned.Clear();
        }

        /// <summary>
        /// Distance holds the squared distance to the nearest player within 105, or MaxValue when
        /// none is in range; Tick rewrites it before each sort.
        /// </summary>
        private sealed class Lamp
        {
            internal Light Light;
            internal bool Mineral;
            internal float Distance;
        }
    }
}
