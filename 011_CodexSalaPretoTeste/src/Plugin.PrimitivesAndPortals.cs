/*
 * Builds the room's fixed scenery: arena floor markings, columns, a raised final platform, portal
 * monuments and a two-storey house. It uses Unity primitives and meshes generated from seeded
 * random numbers, so the same seed always gives the same shape. Every object is parented to
 * _roomRoot with its world position kept, so _roomRoot must exist before any builder runs. Each
 * portal is a trigger sphere carrying a PocketPortal component that holds a destination and a
 * rotation. CreatePortalHouse composes many other builders, including the interior staircase at
 * the end of this file.
 */
using BepInEx;
using SideLoader;
using UnityEngine;
using System.Collections.Generic;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws purely visual lines a few hundredths above the floor with no colliders, so they
        /// never block movement.
        /// </summary>
        private void CreateArenaMarkings(Material cyan, Material white)
        {
            // The four lines close into an exact rectangle: the 34-wide north and south lines span
            // x -17..17, and the 13-long east and west lines centred at z -0.5 span z -7..6.
            CreateCube("Arena_Norte", RoomCenter + new Vector3(0f, 0.02f, 6f), new Vector3(34f, 0.025f, 0.10f), white, false);
            CreateCube("Arena_Sul", RoomCenter + new Vector3(0f, 0.02f, -7f), new Vector3(34f, 0.025f, 0.10f), white, false);
            CreateCube("Arena_Leste", RoomCenter + new Vector3(17f, 0.02f, -0.5f), new Vector3(0.10f, 0.025f, 13f), white, false);
            CreateCube("Arena_Oeste", RoomCenter + new Vector3(-17f, 0.02f, -0.5f), new Vector3(0.10f, 0.025f, 13f), white, false);
            // Two 6-unit cyan bars cross at the rectangle's centre (0, -0.5), marking a single
            // point.
            CreateCube("Ponto_Invocador_X", RoomCenter + new Vector3(0f, 0.025f, -0.5f), new Vector3(6f, 0.03f, 0.13f), cyan, false);
            CreateCube("Ponto_Invocador_Z", RoomCenter + new Vector3(0f, 0.025f, -0.5f), new Vector3(0.13f, 0.03f, 6f), cyan, false);
        }

        /// <summary>
        /// Places one column at each pair of the x and z values, which gives six columns, each with
        /// a thin colour band near its top.
        /// </summary>
        private void CreateColumns(Material wall, Material cyan, Material amber)
        {
            float[] columnX = { -27f, 27f };
            float[] columnZ = { -14f, 0f, MechanicalArenaGateAngle };
            foreach (float x in columnX)
            {
                foreach (float z in columnZ)
                {
                    // Each column is 6 tall and centred at y 3, so its base sits at the room
                    // centre's height.
                    CreateCube("Coluna", RoomCenter + new Vector3(x, 3f, z), new Vector3(1.8f, 6f, 1.8f), wall);
                    // Only columns whose z is above 7 get an amber band. Those at z -14 and 0
                    // always get cyan, and the third value depends on MechanicalArenaGateAngle.
                    Material band = z > 7f ? amber : cyan;
                    // At 1.88 the band is slightly wider than the 1.8 column, so it shows outside
                    // all four faces instead of z-fighting with them.
                    CreateCube("Faixa_Coluna", RoomCenter + new Vector3(x, 4.7f, z), new Vector3(1.88f, 0.12f, 1.88f), band, false);
                }
            }
        }

        private void CreateFinalPlatform(Material platform, Material amber)
        {
            // The platform is centred at y 0.6 and is 1.2 tall, so its top is at 1.2 and it spans
            // z 11..23.
            CreateCube("Plataforma_Final", RoomCenter + new Vector3(0f, 0.6f, 17f), new Vector3(20f, 1.2f, 12f), platform);
            for (int step = 0; step < 5; step++)
            {
                // The heights run 0.24, 0.48, 0.72, 0.96 and 1.2. Each step is a solid block from
                // the ground up, not a thin tread.
                float height = 0.24f * (step + 1);
                // Steps rise southward-to-north and the last one sits at z 10.6, against the
                // platform's south edge at z 11. The fifth step reaches 1.2, the platform height.
                float z = 10.6f - (4 - step) * 0.8f;
                // The steps are 0.8 apart but 0.85 deep, so neighbours overlap by 0.05 and no gap
                // opens between them.
                CreateCube("Degrau_Final_" + step, RoomCenter + new Vector3(0f, height * 0.5f, z), new Vector3(10f, height, 0.85f), platform);
            }
            // The strip runs 1.2..1.23, just above the platform top, and has no collider.
            CreateCube("Faixa_Plataforma", RoomCenter + new Vector3(0f, 1.215f, 17f), new Vector3(18f, 0.03f, 0.12f), amber, false);
        }

        /// <summary>
        /// Shared by most builders in this file. worldPositionStays keeps the given position in
        /// world space, while scale is set as a local scale under _roomRoot.
        /// </summary>
        private GameObject CreateCube(string name, Vector3 position, Vector3 scale, Material material, bool collider = true)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name;
            cube.transform.SetParent(_roomRoot.transform, true);
            cube.transform.position = position;
            cube.transform.localScale = scale;
            Renderer renderer = cube.GetComponent<Renderer>();
            if (renderer != null) renderer.material = material;
            Collider col = cube.GetComponent<Collider>();
            // Unity's Destroy removes the collider at the end of the frame, not immediately.
            // Passing false makes the cube decorative, so the player walks through it.
            if (!collider && col != null) Destroy(col);
            return cube;
        }

        /// <summary>
        /// Same sequence as CreateCube, but with the cylinder primitive.
        /// </summary>
        private GameObject CreateCylinder(string name, Vector3 position, Vector3 scale, Material material, bool collider = true)
        {
            GameObject cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cylinder.name = name;
            cylinder.transform.SetParent(_roomRoot.transform, true);
            cylinder.transform.position = position;
            cylinder.transform.localScale = scale;
            Renderer renderer = cylinder.GetComponent<Renderer>();
            if (renderer != null) renderer.material = material;
            Collider col = cylinder.GetComponent<Collider>();
            if (!collider && col != null) Destroy(col);
            return cylinder;
        }

        /// <summary>
        /// Same sequence as CreateCube, but with the sphere primitive.
        /// </summary>
        private GameObject CreateSphere(string name, Vector3 position, Vector3 scale, Material material, bool collider = true)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = name;
            sphere.transform.SetParent(_roomRoot.transform, true);
            sphere.transform.position = position;
            sphere.transform.localScale = scale;
            Renderer renderer = sphere.GetComponent<Renderer>();
            if (renderer != null) renderer.material = material;
            Collider col = sphere.GetComponent<Collider>();
            if (!collider && col != null) Destroy(col);
            return sphere;
        }

        // Builds an organic polygon without requiring game asset files: a flat
        // fan around an irregular outer rim.
        private GameObject CreateIrregularGround(string name, Vector3 center, float radiusX, float radiusZ, Material material, int seed, bool collider, int sides)
        {
            // Vertex 0 is the fan centre at the local origin, and vertices 1..sides form the rim.
            // With sides 0 the mesh has only the centre and no triangles.
            System.Random rng = new System.Random(seed);
            List<Vector3> vertices = new List<Vector3> { Vector3.zero };
            List<Vector2> uvs = new List<Vector2> { new Vector2(0f, 0f) };
            for (int i = 0; i < sides; i++)
            {
                // Angle 0 points along +z and increases toward +x, so the rim is laid out
                // clockwise when viewed from above.
                float angle = (float)i * Mathf.PI * 2f / (float)sides;
                // X and z are scaled independently, by 0.84..1.09 and 0.87..1.09, so the outline
                // wobbles unevenly along the two axes.
                float radiusScale = 0.84f + (float)rng.NextDouble() * 0.25f;
                float x = Mathf.Sin(angle) * radiusX * radiusScale;
                float z = Mathf.Cos(angle) * radiusZ * (0.87f + (float)rng.NextDouble() * 0.22f);
                // A tiny vertical jitter of at most ±0.0125 breaks up perfect flatness without
                // creating visible steps.
                float y = ((float)rng.NextDouble() - 0.5f) * 0.025f;
                vertices.Add(new Vector3(x, y, z));
                // The UVs come from the local position divided by 8, so the texture repeats every
                // 8 units whatever the radius.
                uvs.Add(new Vector2(x / 8f, z / 8f));
            }
            List<int> triangles = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                int outer = i + 1;
                // The modulo closes the fan. With sides 4 the triangles are (0,1,2), (0,2,3),
                // (0,3,4) and (0,4,1).
                int next = ((i + 1) % sides) + 1;
                triangles.Add(0);
                triangles.Add(outer);
                triangles.Add(next);
            }

            Mesh mesh = Own(new Mesh());
            mesh.name = name + "_Mesh";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject mass = new GameObject(name);
            mass.transform.SetParent(_roomRoot.transform, true);
            mass.transform.position = center;
            mass.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = mass.AddComponent<MeshRenderer>();
            meshRenderer.material = material;
            // Shadows are switched off for this ground mass only. The other generated meshes keep
            // the renderer's default.
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The collider reuses the render mesh and is not convex, so it matches the fan exactly
            // as a static surface.
            if (collider) mass.AddComponent<MeshCollider>().sharedMesh = mesh;
            return mass;
        }

        // Closed, directional blob built as a single mesh from three irregular
        // rings, a top apex and a bottom centre.
        private GameObject CreateJaggedIceMass(string name, Vector3 origin, float radius, float height, Material material, int seed, bool collider = true)
        {
            // The layout is 27 ring vertices, indices 0-8 at the base, 9-17 in the middle and
            // 18-26 at the top, followed by the apex at 27 and the bottom centre at 28.
            System.Random rng = new System.Random(seed);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            const int centralSides = 9;
            for (int level = 0; level < 3; level++)
            {
                // The rings sit at 0, 0.36 and 0.66 of the height and shrink to 1, 0.84 and 0.58
                // of the radius, so the mass tapers upward.
                float elevation = level == 1 ? 0.36f : (level == 2 ? 0.66f : 0f);
                float expansion = level == 1 ? 0.84f : (level == 2 ? 0.58f : 1f);
                // The skew is negative on the base ring, zero in the middle and positive on top in
                // x, and the reverse in z. The mass therefore leans toward +x and -z as it rises.
                float skewX = (level - 1) * radius * (0.06f + (float)rng.NextDouble() * 0.05f);
                float skewZ = (1 - level) * radius * (0.04f + (float)rng.NextDouble() * 0.06f);
                for (int i = 0; i < centralSides; i++)
                {
                    float angle = (float)i * Mathf.PI * 2f / (float)centralSides;
                    // Each vertex radius varies between 0.62 and 1.28 times the ring's radius, and
                    // its z is further squashed by 0.64..1.04. This produces the jagged, flattened
                    // outline.
                    float localRadius = radius * expansion * (0.62f + (float)rng.NextDouble() * 0.66f);
                    vertices.Add(new Vector3(
                        Mathf.Sin(angle) * localRadius + skewX,
                        height * elevation + ((float)rng.NextDouble() - 0.5f) * height * (level == 2 ? 0.18f : 0.075f),
                        Mathf.Cos(angle) * localRadius * (0.64f + (float)rng.NextDouble() * 0.40f) + skewZ));
                    // The u coordinate wraps around the ring and the v coordinate follows the
                    // elevation, both scaled by 2.7 to tile the texture.
                    uvs.Add(new Vector2((float)i / (float)centralSides * 2.7f, elevation * 2.7f));
                }
            }
            // The apex wanders up to ±0.4 radius in x and ±0.35 in z and sits at 0.78..1.0 of the
            // height. The top therefore varies between seeds instead of always being centred.
            int apexIndex = vertices.Count;
            vertices.Add(new Vector3(
                radius * ((float)rng.NextDouble() - 0.5f) * 0.80f,
                height * (0.78f + (float)rng.NextDouble() * 0.22f),
                radius * ((float)rng.NextDouble() - 0.5f) * 0.70f));
            uvs.Add(new Vector2(1.35f, 3.1f));
            // The bottom centre is the local origin, and origin places it in the world.
            int bottomCenterIndex = vertices.Count;
            vertices.Add(Vector3.zero);
            uvs.Add(new Vector2(1.35f, 1.35f));

            List<int> triangles = new List<int>();
            // Each of the two bands between rings is made of quads split into two triangles: the
            // lower and middle rings, then the middle and top rings. That gives 36 side triangles.
            for (int level = 0; level < 2; level++)
            {
                int lower = level * centralSides;
                int upper = (level + 1) * centralSides;
                for (int i = 0; i < centralSides; i++)
                {
                    int nextI = (i + 1) % centralSides;
                    triangles.Add(lower + i);
                    triangles.Add(upper + nextI);
                    triangles.Add(upper + i);
                    triangles.Add(lower + i);
                    triangles.Add(lower + nextI);
                    triangles.Add(upper + nextI);
                }
            }
            // The top ring's vertices start at index 18. Its fan to the apex caps the mass.
            int topRing = centralSides * 2;
            for (int i = 0; i < centralSides; i++)
            {
                int nextI = (i + 1) % centralSides;
                triangles.Add(topRing + i);
                triangles.Add(topRing + nextI);
                triangles.Add(apexIndex);
                // The bottom fan indexes the base ring directly, because that ring starts at 0.
                // Its order, centre then next then i, is reversed relative to the top cap so these
                // faces point downward. In total the mesh has 54 triangles.
                triangles.Add(bottomCenterIndex);
                triangles.Add(nextI);
                triangles.Add(i);
            }

            Mesh mesh = Own(new Mesh());
            mesh.name = name + "_Mesh";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject core = new GameObject(name);
            core.transform.SetParent(_roomRoot.transform, true);
            core.transform.position = origin;
            core.AddComponent<MeshFilter>().sharedMesh = mesh;
            core.AddComponent<MeshRenderer>().material = material;
            if (collider) core.AddComponent<MeshCollider>().sharedMesh = mesh;
            return core;
        }

        // Builds a closed seven-sided spike from an irregular base ring to a
        // slightly offset tip along the given direction.
        private GameObject CreateIceSpike(string name, Vector3 baseCenter, float radius, float length, Vector3 direction, Material material, int seed, bool collider = true)
        {
            System.Random rng = new System.Random(seed);
            // A direction shorter than 0.1 falls back to straight up, which avoids normalising a
            // near-zero vector.
            Vector3 dir = direction.sqrMagnitude < 0.01f ? Vector3.up : direction.normalized;
            // A helper axis close to parallel with dir would make the cross product nearly zero.
            // When dir is within about 23° of vertical, the world right axis is used instead.
            Vector3 aux = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.92f ? Vector3.right : Vector3.up;
            Vector3 sideA = Vector3.Cross(dir, aux).normalized;
            // sideA and sideB are unit vectors at right angles to dir and to each other, so the
            // base ring lies flat across the spike's axis.
            Vector3 sideB = Vector3.Cross(dir, sideA).normalized;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();

            const int sides = 7;
            for (int i = 0; i < sides; i++)
            {
                float angle = (float)i * Mathf.PI * 2f / (float)sides;
                // Each of the seven base points sits at 0.74..1.16 of the radius.
                float r = radius * (0.74f + (float)rng.NextDouble() * 0.42f);
                vertices.Add((sideA * Mathf.Sin(angle) + sideB * Mathf.Cos(angle)) * r);
                uvs.Add(new Vector2((float)i / (float)sides * 2f, 0f));
            }
            int tip = vertices.Count;
            // The tip lies length along dir, shifted sideways by at most a quarter of the radius
            // on each side axis, so the spike is slightly bent.
            Vector3 tipOffset = dir * length + sideA * radius * ((float)rng.NextDouble() - 0.5f) * 0.5f + sideB * radius * ((float)rng.NextDouble() - 0.5f) * 0.5f;
            vertices.Add(tipOffset);
            uvs.Add(new Vector2(1f, 2.6f));
            int rootCenter = vertices.Count;
            vertices.Add(Vector3.zero);
            uvs.Add(new Vector2(1f, 1f));

            List<int> triangles = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                int nextI = (i + 1) % sides;
                // Indices 0-6 are the ring, 7 is the tip and 8 is the root centre. Each segment
                // adds one side face to the tip and one base face to the root, for 14 triangles in
                // total.
                triangles.Add(i); triangles.Add(tip); triangles.Add(nextI);
                triangles.Add(rootCenter); triangles.Add(i); triangles.Add(nextI);
            }

            Mesh mesh = Own(new Mesh());
            mesh.name = name + "_Mesh";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            GameObject spike = new GameObject(name);
            spike.transform.SetParent(_roomRoot.transform, true);
            spike.transform.position = baseCenter;
            spike.AddComponent<MeshFilter>().sharedMesh = mesh;
            spike.AddComponent<MeshRenderer>().material = material;
            if (collider)
            {
                MeshCollider col = spike.AddComponent<MeshCollider>();
                col.sharedMesh = mesh;
                // A convex collider uses the hull of the mesh. For this near-cone the hull closely
                // follows the visible shape.
                col.convex = true;
            }
            return spike;
        }

        /// <summary>
        /// A flat glowing disc whose default collider is swapped for a trigger sphere, so the
        /// player passes into the portal instead of standing on it.
        /// </summary>
        private void CreatePortal(string name, Vector3 position, Vector3 destination, float destinationYaw, Material material)
        {
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = name;
            disc.transform.SetParent(_roomRoot.transform, true);
            disc.transform.position = position;
            // Unity's cylinder is 1 wide and 2 tall, so this disc is 1.35 across and 0.16 thick.
            disc.transform.localScale = new Vector3(1.35f, 0.08f, 1.35f);
            Renderer renderer = disc.GetComponent<Renderer>();
            if (renderer != null) renderer.material = material;
            Collider collider = disc.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            // The radius is given in local units, so the disc's scale enlarges the trigger region.
            SphereCollider trigger = disc.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1.25f;
            PocketPortal portal = disc.AddComponent<PocketPortal>();
            portal.Destination = destination;
            // Only a rotation about the vertical axis is stored, so the arrival facing never
            // tilts.
            portal.DestinationRotation = Quaternion.Euler(0f, destinationYaw, 0f);
        }

        // Raised return portal: a stepped base, a vertical ring framed by
        // crystals, and a trigger that sends the player to the destination.
        private void CreateReturnPortalMonument(Vector3 baseCenter, Vector3 destination, Material platform, Material steps, Material darkStone, Material cyan, Material amber)
        {
            // The base is 2 tall and centred 1 up, so its top is at 2.0 and it spans z -3..3. The
            // 0.08 top slab above it runs 2.0..2.08.
            CreateCube("Santuario_Portal_Base", baseCenter + Vector3.up * 1.0f, new Vector3(8f, 2f, 6f), platform);
            CreateCube("Santuario_Portal_Tampo", baseCenter + new Vector3(0f, 2.04f, 0f), new Vector3(7.5f, 0.08f, 5.5f), steps, false);
            const int approachSteps = 8;
            for (int step = 0; step < approachSteps; step++)
            {
                float height = (step + 1) * 0.25f;
                // The last step sits at z -3.325 with a depth of 0.68, so it touches the base's
                // south face. The heights climb in steps of 0.25 up to 2.0, matching the base top.
                float z = -3f - (approachSteps - step - 0.5f) * 0.65f;
                CreateCube("Degrau_Portal_" + step, baseCenter + new Vector3(0f, height * 0.5f, z), new Vector3(6f, height, 0.65f + 0.03f), steps);
            }
            // The pedestals are 1.1 tall and centred at 2.55, so they stand on the base top at 2.0
            // and flank the ring's z of 0.65.
            CreateCube("Portal_Pedestal_E", baseCenter + new Vector3(-2.65f, 2.55f, 0.65f), new Vector3(0.75f, 1.1f, 0.75f), darkStone);
            CreateCube("Portal_Pedestal_D", baseCenter + new Vector3(2.65f, 2.55f, 0.65f), new Vector3(0.75f, 1.1f, 0.75f), darkStone);
            CreateCube("Portal_Faixa_Frontal", baseCenter + new Vector3(0f, 2.095f, -2.7f), new Vector3(7.2f, 0.04f, 0.12f), cyan, false);

            // The two rings share this centre and differ in radius, cyan inside at 1.72 and dark
            // stone outside at 2.08.
            Vector3 echo = baseCenter + new Vector3(0f, 3.85f, 0.65f);
            CreateVerticalPortalRing(echo, 1.72f, 32, cyan, "Aro_Interno_Portal");
            CreateVerticalPortalRing(echo, 2.08f, 36, darkStone, "Aro_Externo_Portal");
            for (int crystal = 0; crystal < 4; crystal++)
            {
                float angle = 45f + crystal * 90f;
                float radians = angle * Mathf.Deg2Rad;
                // The crystals sit on the outer ring in its vertical plane at 45°, 135°, 225° and
                // 315°. Crystal 0, for example, is offset by (1.47, 1.47, 0) from the ring's
                // centre.
                Vector3 offset = echo + new Vector3(Mathf.Cos(radians) * 2.08f, Mathf.Sin(radians) * 2.08f, 0f);
                GameObject shard = CreateCube("Cristal_Portal_" + crystal, offset, new Vector3(0.32f, 0.7f, 0.32f), crystal % 2 == 0 ? cyan : amber, false);
                shard.transform.rotation = Quaternion.Euler(0f, 45f, -angle);
            }

            // The trigger object is bare, with no renderer, and sits at y 2.2 just above the top
            // slab, in line with the ring.
            GameObject disc = new GameObject("Portal_Retorno_Azul");
            disc.transform.SetParent(_roomRoot.transform, true);
            disc.transform.position = baseCenter + new Vector3(0f, 2.2f, 0.65f);
            SphereCollider trigger = disc.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1.25f;
            PocketPortal portal = disc.AddComponent<PocketPortal>();
            portal.Destination = destination;
            // Arrival is turned 180° about the vertical axis.
            portal.DestinationRotation = Quaternion.Euler(0f, 180f, 0f);

            CreatePortalParticles("Energia_Portal", echo, false);
            CreatePortalParticles("Faiscas_Portal", baseCenter + new Vector3(0f, 2.1f, 0.65f), true);
            CreateLight("Luz_Portal_Retorno", echo + Vector3.forward * 0.4f, new Color(0.22f, 0.64f, 1f), 8.5f, 1.15f);
        }

        // Low entrance portal: a small base with pedestals, a vertical ring
        // framed by crystals, and a trigger that sends the player onward.
        private void CreateEntrancePortalMonument(Vector3 baseCenter, Vector3 destination, Material platform, Material darkStone, Material cyan, Material amber)
        {
            // The low base is 0.24 tall and spans z -2..2. The single step in front reaches from
            // -2.71 to -1.99.
            CreateCube("Entrada_Portal_Base", baseCenter + new Vector3(0f, 0.12f, 0f), new Vector3(5.2f, 0.24f, 4.0f), platform);
            CreateCube("Entrada_Portal_Degrau", baseCenter + new Vector3(0f, 0.075f, -2.35f), new Vector3(4.0f, 0.15f, 0.72f), platform);
            CreateCube("Entrada_Pedestal_E", baseCenter + new Vector3(-2.0f, 0.72f, 0.35f), new Vector3(0.65f, 1.25f, 0.65f), darkStone);
            CreateCube("Entrada_Pedestal_D", baseCenter + new Vector3(2.0f, 0.72f, 0.35f), new Vector3(0.65f, 1.25f, 0.65f), darkStone);
            // The cyan strip sits just above the base top at 0.24 and has no collider.
            CreateCube("Entrada_Faixa", baseCenter + new Vector3(0f, 0.265f, -1.75f), new Vector3(4.5f, 0.035f, 0.10f), cyan, false);

            // The ring's centre is 1.95 up and 0.35 back, matching the pedestals and the trigger
            // disc.
            Vector3 portalCenter = baseCenter + new Vector3(0f, 1.95f, 0.35f);
            CreateVerticalPortalRing(portalCenter, 1.48f, 28, cyan, "Entrada_Aro_Interno");
            CreateVerticalPortalRing(portalCenter, 1.78f, 32, darkStone, "Entrada_Aro_Externo");
            for (int crystal = 0; crystal < 3; crystal++)
            {
                // The three crystals are spaced 120° apart starting at the top. The top one,
                // crystal 0, is amber and sits directly above the centre at 1.78. The other two
                // are cyan.
                float angle = 90f + crystal * 120f;
                float radians = angle * Mathf.Deg2Rad;
                Vector3 offset = portalCenter + new Vector3(Mathf.Cos(radians) * 1.78f, Mathf.Sin(radians) * 1.78f, 0f);
                GameObject shard = CreateCube("Entrada_Cristal_" + crystal, offset, new Vector3(0.26f, 0.58f, 0.26f), crystal == 0 ? amber : cyan, false);
                shard.transform.rotation = Quaternion.Euler(0f, 45f, -angle);
            }

            GameObject disc = new GameObject("Portal_Entrada_Tutorial");
            disc.transform.SetParent(_roomRoot.transform, true);
            // The trigger sits at y 0.25, just above the base top, under the ring.
            disc.transform.position = baseCenter + new Vector3(0f, 0.25f, 0.35f);
            SphereCollider trigger = disc.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1.25f;
            PocketPortal portal = disc.AddComponent<PocketPortal>();
            portal.Destination = destination;
            // Arrival keeps the identity rotation, unlike the return monument's 180° turn.
            portal.DestinationRotation = Quaternion.identity;
            CreatePortalParticles("Energia_Portal_Entrada", portalCenter, false);
            CreatePortalParticles("Faiscas_Portal_Entrada", baseCenter + new Vector3(0f, 0.22f, 0.35f), true);
            CreateLight("Luz_Portal_Entrada", portalCenter + Vector3.forward * 0.35f, new Color(0.12f, 0.68f, 1f), 10f, 1.35f);
        }

        // Two-storey sanctuary house with a southern entrance, a western side
        // door, upper galleries and an interior staircase.
        private void CreatePortalHouse(Vector3 center, Material floor, Material trim, Material upperStone, Material wall, Material cyan, Material amber, Material artRed, Material artGreen)
        {
            wall = SanctuaryStone(new Color(0.78f, 0.81f, 0.82f));
            // The floor slab is 18 by 16, so its top is at 0.2. Walls 0.44 thick stand on its
            // edges at ±8.78 in x and ±7.78 in z.
            CreateCube("Casa_Portal_Piso", center + new Vector3(0f, 0.1f, 0f), new Vector3(18f, 0.2f, 16f), floor);
            CreateCube("Casa_Portal_Degrau_Entrada", center + new Vector3(0f, 0.07f, -8.45f), new Vector3(6.4f, 0.14f, 0.9f), trim);

            // The west wall is split into z -8..1 and z 4..8, which leaves a 3-wide opening at z
            // 1..4 for the side door.
            CreateCube("Casa_Parede_Oeste_Sul", center + new Vector3(-8.78f, 3.275f, -3.5f), new Vector3(0.44f, 6.55f, 9f), wall);
            CreateCube("Casa_Parede_Oeste_Norte", center + new Vector3(-8.78f, 3.275f, 6f), new Vector3(0.44f, 6.55f, 4f), wall);
            // Western side door: lintel, jambs and an outer step.
            CreateCube("Casa_Porta_Oeste_Lintel", center + new Vector3(-8.78f, 5.58f, 2.5f), new Vector3(0.55f, 1.95f, 3f), upperStone);
            CreateCube("Casa_Porta_Oeste_Batente_S", center + new Vector3(-8.55f, 2.3f, 0.88f), new Vector3(0.24f, 4.6f, 0.24f), trim);
            CreateCube("Casa_Porta_Oeste_Batente_N", center + new Vector3(-8.55f, 2.3f, 4.12f), new Vector3(0.24f, 4.6f, 0.24f), trim);
            CreateCube("Casa_Porta_Oeste_Degrau", center + new Vector3(-9.22f, 0.08f, 2.5f), new Vector3(0.90f, 0.16f, 3.45f), trim);
            CreateCube("Casa_Parede_Leste", center + new Vector3(8.78f, 3.275f, 0f), new Vector3(0.44f, 6.55f, 16f), wall);
            CreateCube("Casa_Parede_Norte", center + new Vector3(0f, 3.275f, 7.78f), new Vector3(18f, 6.55f, 0.44f), wall);
            // The south wall halves cover x -9..-3 and 3..9. The entrance is 6 wide, and the
            // lintel above it leaves 4.95 of clear height.
            CreateCube("Casa_Parede_Sul_E", center + new Vector3(-6f, 3.275f, -7.78f), new Vector3(6f, 6.55f, 0.44f), wall);
            CreateCube("Casa_Parede_Sul_D", center + new Vector3(6f, 3.275f, -7.78f), new Vector3(6f, 6.55f, 0.44f), wall);
            CreateCube("Casa_Porta_Lintel", center + new Vector3(0f, 5.75f, -7.78f), new Vector3(6f, 1.6f, 0.55f), upperStone);

            // Upper galleries around an open central void.
            CreateCube("Galeria_Norte_Principal", center + new Vector3(-1.8f, 6.7f, 5.5f), new Vector3(13.6f, 0.3f, 4.5f), trim);
            // The galleries are 0.3 thick at 6.7, so they rest on the 6.55 wall tops. Between
            // them, the central void spans x ±4.4 and z ±3.25.
            CreateCube("Galeria_Norte_Canto_Leste", center + new Vector3(8.05f, 6.7f, 5.5f), new Vector3(1.1f, 0.3f, 4.5f), trim);
            CreateCube("Galeria_Sul", center + new Vector3(0f, 6.7f, -5.5f), new Vector3(17.2f, 0.3f, 4.5f), trim);
            CreateCube("Galeria_Oeste", center + new Vector3(-6.5f, 6.7f, 0f), new Vector3(4.2f, 0.3f, 6.6f), trim);
            // The east gallery is split into strips at x 4.4..5.0 and 7.5..8.6. This leaves the
            // gap at x 5.0..7.5 where the staircase climbs.
            CreateCube("Galeria_Leste_Interior", center + new Vector3(4.7f, 6.7f, 0f), new Vector3(0.6f, 0.3f, 6.6f), trim);
            CreateCube("Galeria_Leste_Exterior", center + new Vector3(8.05f, 6.7f, 0f), new Vector3(1.1f, 0.3f, 6.6f), trim);
            // North-east landing at the top of the staircase.
            CreateCube("Galeria_Patamar_Escada", center + new Vector3(6.25f, 6.7f, 6.2f), new Vector3(2.35f, 0.3f, 1.6f), trim);
            CreateGalleryRailings(center, 6.7f, wall, cyan);
            CreateInteriorStaircase(center, 6.7f, trim, wall, cyan);

            CreateUpperStoryWalls(center, 8.775f, 4.15f, wall, upperStone, cyan);
            CreateSanctuaryArchitecture(center, 11f);
            CreatePortalMonuments(center, floor, trim, cyan, amber);
            CreatePortalBenches(center, trim, wall);
            CreatePortalHousePersonalization(center, trim, wall, cyan, amber, artRed, artGreen);
            // The paintings sit at z 7.52, just in front of the north wall's inner face at 7.56.
            CreateWallPainting("Quadro_Chama", center + new Vector3(-3.8f, 3.0f, 7.52f), Quaternion.identity, new Vector2(3.2f, 2.1f), amber, artRed);
            CreateWallPainting("Quadro_Floresta", center + new Vector3(3.8f, 3.0f, 7.52f), Quaternion.identity, new Vector2(3.2f, 2.1f), amber, artGreen);
            // This painting is turned 90° to hang on the west wall's inner face at x -8.56.
            CreateWallPainting("Quadro_Portal", center + new Vector3(-8.51f, 3.15f, -3.4f), Quaternion.Euler(0f, 90f, 0f), new Vector2(3.6f, 2.3f), upperStone, cyan);
            CreateLight("Casa_Luz_Terreo_E", center + new Vector3(-5.5f, 4.6f, -2.8f), new Color(1f, 0.84f, 0.67f), 14f, 2.0f);
            CreateLight("Casa_Luz_Terreo_D", center + new Vector3(5.5f, 4.6f, -2.8f), new Color(1f, 0.84f, 0.67f), 14f, 1.85f);
            CreateLight("Casa_Luz_Galeria", center + new Vector3(0f, 9.1f, 0f), new Color(1f, 0.88f, 0.74f), 16f, 1.65f);
            CreateHouseWarmFixtures(center, trim);
        }

        // Connects the ground floor to the gallery with a solid stair along the
        // east side, with a guard wall and a lit strip beside it.
        private void CreateInteriorStaircase(Vector3 center, float galleryY, Material steps, Material wall, Material cyan)
        {
            // With 19 risers reaching galleryY 6.7, each rise is about 0.353 and each run is 0.56.
            const int risers = 19;
            float rise = galleryY / risers;
            const float run = 0.56f;
            for (int step = 0; step < risers; step++)
            {
                float height = (step + 1) * rise;
                // The steps run north from z -5.07 to about 5.01, so the top step ends next to the
                // landing. The extra 0.025 depth makes neighbouring blocks overlap.
                float z = (-5.35f) + (step + 0.5f) * run;
                // Each step is a solid block from the floor, with x 6.25 and width 2.35 matching
                // the landing and the gap in the east gallery.
                CreateCube("Escada_Interna_" + step, center + new Vector3(6.25f, height * 0.5f, z), new Vector3(2.35f, height, run + 0.025f), steps);
            }
            // The guard is 1.0 tall at y 3.15..4.15 and spans z -5.25..5.15, along the stair's
            // inner side at x 4.95.
            CreateCube("Escada_Interna_Guarda", center + new Vector3(4.95f, 3.65f, -0.05f), new Vector3(0.18f, 1.0f, 10.4f), wall);
            // The pitch of -32° tilts the strip upward toward +z, close to the stair slope of
            // atan(0.353 / 0.56) ≈ 32°.
            CreateCube("Escada_Interna_Luz", center + new Vector3(4.82f, 4.15f, -0.05f), new Vector3(0.09f, 0.09f, 10.4f), cyan, false).transform.rotation = Quaternion.Euler(-32f, 0f, 0f);
        }
    }
}
