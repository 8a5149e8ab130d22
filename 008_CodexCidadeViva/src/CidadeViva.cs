/*
 * Builds three things for a town: a resident dialogue graph, procedural cloth meshes, and a set of
 * landmark objects. TownDialogue.Attach clones a template, replaces its dialogue graph with a loop
 * of choices, and leaves TownTalkNode instances that fill each reply from Plugin when they run.
 * TownLandmarks.Build checks that both sites are free, then Create makes shared materials,
 * primitive pieces, meshes from TownGeometry and a particle burst. Afterwards Show toggles the
 * renderers collected at build time, Celebrate plays the burst, and OnDestroy frees every asset
 * made with new. ResidentPlan is immutable per-resident data.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace CodexCidadeViva
{
    internal static class TownDialogue
    {
        /// <summary>
        /// Returns false only when the template prefab cannot be loaded; any later failure destroys
        /// the clone and rethrows, so nothing half-built is left under the character.
        /// </summary>
        internal static bool Attach(Character body, ResidentRoutine host)
        {
            var template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            if (template == null) return false;

            var clone = UnityEngine.Object.Instantiate(template);
            clone.name = "CidadeViva_Dialogo_" + host.Role.ToString();
            // Parenting with worldPositionStays false keeps the template's local pose relative to
            // the character instead of its spawn position.
            clone.transform.SetParent(body.transform, false);

            try
            {
                var controller = clone.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>(true);
                var actor = clone.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>(true);
                var graph = controller == null ? null : controller.graph;
                var tree = graph as NodeCanvas.DialogueTrees.DialogueTree;
                if (!(graph is NodeCanvas.DialogueTrees.DialogueTreeExt) || actor == null)
                    throw new InvalidOperationException("TrainerTemplate incompleto");

                // The actor list is private to the tree, so it is read by reflection; slot 0 is
                // rebound to this character so every statement node resolves to the same speaker.
                var parameters = SideLoader.At.GetField(tree, "_actorParameters")
                    as List<NodeCanvas.DialogueTrees.DialogueTree.ActorParameter>;
                if (parameters == null || parameters.Count == 0)
                    throw new InvalidOperationException("Actor do diálogo ausente");

                string speaker = body.Name;
                actor.SetName(speaker);
                parameters[0].actor = actor;
                parameters[0].name = speaker;
                // The template's own nodes are discarded, and the whole conversation is rebuilt
                // below from empty.
                graph.allNodes.Clear();

                // The greeting is left empty here; the prime TownTalkNode writes the real text
                // into it each time the dialogue starts.
                NodeCanvas.DialogueTrees.StatementNodeExt answer = Line(graph, speaker, "");
                TownTalkNode prime = graph.AddNode<TownTalkNode>();
                prime.Role = host.Role; prime.Topic = -1; prime.Output = answer;
                graph.primeNode = prime;
                graph.ConnectNodes(prime, answer);

                NodeCanvas.DialogueTrees.MultipleChoiceNodeExt choices =
                    graph.AddNode<NodeCanvas.DialogueTrees.MultipleChoiceNodeExt>();
                graph.ConnectNodes(answer, choices);
                // Role 2 gets five options and every other role gets four; in both lists the last
                // entry is the farewell.
                string[] options = host.Role == 2
                    ? new[] { "Como está nossa cidade?", "Como passa o seu dia?", "Conte a história das muralhas.",
                              "Acenda a luz por quem voltou.", "Até mais." }
                    : new[] { "Onde ficam os pontos da cidade?", "Como passa o seu dia?",
                              "O que se comenta por aqui?", "Até mais." };
                for (int i = 0; i < options.Length; i++)
                {
                    choices.availableChoices.Add(new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(
                        new NodeCanvas.DialogueTrees.Statement(options[i])));
                    // Only the farewell reply gets fixed text; the others start empty and are
                    // filled by their TownTalkNode.
                    var reply = Line(graph, speaker, i == options.Length - 1 ? "Boa viagem, líder. Esta cidade espera sua volta." : "");
                    // The farewell links straight to its fixed reply with no edge back to the
                    // choices, so the conversation ends there.
                    if (i == options.Length - 1) { graph.ConnectNodes(choices, reply, i); continue; }
                    // Each other option i runs choice → TownTalkNode(Topic = i) → reply → choices,
                    // so the player returns to the menu after every answer. For example, with four
                    // options, topics 0 to 2 loop and index 3 ends.
                    var talk = graph.AddNode<TownTalkNode>();
                    talk.Role = host.Role; talk.Topic = i; talk.Output = reply;
                    graph.ConnectNodes(choices, talk, i);
                    graph.ConnectNodes(talk, reply);
                    graph.ConnectNodes(reply, choices);
                }

                // The controller is stored on the routine only after the graph is complete, so a
                // failure above never leaves it pointing at a destroyed clone.
                host.Dialogue = controller;
                clone.SetActive(true);
                return true;
            }
            catch
            {
                UnityEngine.Object.Destroy(clone);
                throw;
            }
        }

        /// <summary>
        /// Creates one statement node for the speaker that advances on its own once shown, with no
        /// player input.
        /// </summary>
        private static NodeCanvas.DialogueTrees.StatementNodeExt Line(
            NodeCanvas.Framework.Graph graph, string speaker, string text)
        {
            var node = graph.AddNode<NodeCanvas.DialogueTrees.StatementNodeExt>();
            node.SetActorName(speaker);
            node.statement = new NodeCanvas.DialogueTrees.Statement(text);
            node.ContinueOnStatementFinished = true;
            return node;
        }
    }

    public sealed class TownTalkNode : NodeCanvas.DialogueTrees.DTNode
    {
        public int Role;
        public int Topic;
        public NodeCanvas.DialogueTrees.StatementNodeExt Output;
        public override bool requireActorSelection { get { return false; } }
        /// <summary>
        /// Writes the text into the linked statement node before moving on, so the node reached
        /// next shows current text. Topic −1 gives the greeting, which depends on the Night flag;
        /// any other topic asks the resident for that reply.
        /// </summary>
        protected override NodeCanvas.Framework.Status OnExecute(Component agent, NodeCanvas.Framework.IBlackboard bb)
        {
            var resident = Plugin.Instance?.Resident(Role);
            // Fails the node when the resident for this role cannot be found or no output node is
            // linked.
            if (resident == null || Output == null) return NodeCanvas.Framework.Status.Error;
            Output.statement = new NodeCanvas.DialogueTrees.Statement(
                Topic < 0 ? TownPlan.Greeting(Role, Plugin.Instance != null && Plugin.Instance.Night) : resident.Reply(Topic));
            // Index 0 follows this node's first outgoing connection, which Attach always sets to
            // Output.
            DLGTree.Continue(0);
            return NodeCanvas.Framework.Status.Success;
        }
    }

    /// <summary>
    /// Plain mesh buffers: Points and UV run in parallel, one entry per vertex, and Triangles holds
    /// indices into Points.
    /// </summary>
    internal sealed class CanopyData
    {
        internal readonly List<Vector3> Points = new List<Vector3>();
        internal readonly List<Vector2> UV = new List<Vector2>();
        internal readonly List<int> Triangles = new List<int>();
    }

    internal static class TownGeometry
    {
        /// <summary>
        /// Builds a two-layer hanging cloth of width by height, centred on the origin in the XY
        /// plane, with a closed rim so it has thickness.
        /// </summary>
        internal static CanopyData Pennant(float width, float height)
        {
            CanopyData data = new CanopyData();
            // Each layer is an 11 × 9 vertex grid, so the second layer's indices start at 99.
            int plane = 99;
            for (int side = 0; side < 2; side++)
                for (int y = 0; y <= 8; y++)
                    for (int x = 0; x <= 10; x++)
                    {
                        float u = x / 10f;
                        float v = y / 8f;
                        // Droop is |u − .5| × .16, so it is .08 at the side edges and 0 at the
                        // centre. Scaling it by (1 − v) puts the full droop on the bottom row and
                        // none on the top.
                        float droop = Mathf.Abs(u - .5f) * .16f;
                        data.Points.Add(new Vector3((u - .5f) * width,
                            (v - .5f) * height + (1f - v) * droop,
                            .055f * Mathf.Sin(u * 9f + v * 2f) * v + side * .022f));
                        data.UV.Add(new Vector2(u, v));
                    }
            for (int side = 0; side < 2; side++)
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 10; x++)
                    {
                        int bl = side * plane + y * 11 + x;
                        int br = bl + 1, tl = bl + 11, tr = tl + 1;
                        // The two layers use opposite winding, so each one faces outward.
                        data.Triangles.AddRange(side == 0
                            ? new[] { bl, tl, br, br, tl, tr }
                            : new[] { bl, br, tl, br, tr, tl });
                    }
            // Walks the grid border once, counter-clockwise from index 0: 11 bottom, 8 right, 10
            // top and 7 left gives 36 indices, with corners 0, 10, 98 and 88 each listed once.
            List<int> perimeter = new List<int>();
            for (int x = 0; x <= 10; x++) perimeter.Add(x);
            for (int y = 1; y <= 8; y++) perimeter.Add(y * 11 + 10);
            for (int x = 9; x >= 0; x--) perimeter.Add(88 + x);
            for (int y = 7; y > 0; y--) perimeter.Add(y * 11);
            for (int i = 0; i < perimeter.Count; i++)
            {
                int a = perimeter[i], b = perimeter[(i + 1) % perimeter.Count];
                // Each border edge a→b becomes a quad joining the two layers, which closes the
                // rim; the modulo wraps the last edge back to index 0.
                data.Triangles.AddRange(new[] { a, b, a + plane, b, b + plane, a + plane });
            }
            return data;
        }
        /// <summary>
        /// Same two-layer scheme as Pennant, but laid in the XZ plane as a 13 × 7 grid spanning x
        /// −3…3 and z −1.9…1.9, raised to about 3.45.
        /// </summary>
        internal static CanopyData Canopy()
        {
            CanopyData data = new CanopyData();
            var v = data.Points; var u = data.UV; var t = data.Triangles;
            const int W = 13, H = 7, plane = W * H;
            for (int side = 0; side < 2; side++)
                for (int z = 0; z < H; z++)
                    for (int x = 0; x < W; x++)
                    {
                        float px = -3f + 6f * x / (W - 1);
                        float pz = -1.9f + 3.8f * z / (H - 1);
                        // Height drops .11 per unit from the centre line (−.33 at x = ±3) and sags
                        // up to .14 in the middle of z. The second layer is .045 lower.
                        float y = 3.45f - Mathf.Abs(px) * .11f - .14f * Mathf.Sin(z * Mathf.PI / (H - 1))
                               + .025f * Mathf.Sin(x * 1.2f + z) - side * .045f;
                        v.Add(new Vector3(px, y, pz));
                        // UVs run 0…3 across x and 0…2 across z, so the texture tiles; this
                        // depends on Fabric setting Repeat wrap.
                        u.Add(new Vector2(x / 4f, z / 3f));
                    }
            for (int side = 0; side < 2; side++)
                for (int z = 0; z < H - 1; z++)
                    for (int x = 0; x < W - 1; x++)
                    {
                        int a = side * plane + z * W + x, b = a + 1, c = a + W, d = c + 1;
                        if (side == 0) t.AddRange(new[] { a, c, b, b, c, d });
                        else t.AddRange(new[] { a, b, c, b, d, c });
                    }
            // The border walk is 13 + 6 + 12 + 5 = 36 indices, stitched to the second layer the
            // same way as in Pennant.
            List<int> p = new List<int>();
            for (int x = 0; x < W; x++) p.Add(x);
            for (int z = 1; z < H; z++) p.Add(z * W + W - 1);
            for (int x = W - 2; x >= 0; x--) p.Add((H - 1) * W + x);
            for (int z = H - 2; z > 0; z--) p.Add(z * W);
            for (int i = 0; i < p.Count; i++)
            {
                int a = p[i], b = p[(i + 1) % p.Count];
                t.AddRange(new[] { a, b, a + plane, b, b + plane, a + plane });
            }
            return data;
        }
    }

    internal sealed class TownLandmarks : MonoBehaviour
    {
        /// <summary>
        /// Meshes, materials and textures made with new are not freed with their GameObjects, so
        /// each is recorded here and destroyed in OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private Material wood, stone, cloth, brass;
        private Renderer[] renderers;
        private ParticleSystem ceremony;
        private float nextCeremony;

        /// <summary>
        /// Returns null without building when the settlement object is missing, either site has no
        /// ground, or something already occupies a site.
        /// </summary>
        internal static TownLandmarks Build()
        {
            var settlement = GameObject.Find("Codex_Complexo_Negro_Teste");
            if (settlement == null) return null;
            Vector3 mkt, memorial; Collider mktSupport, plazaSupport;
            if (!Plugin.Surface(Plugin.World(-43f, -7f), out mkt, out mktSupport)
                || !Plugin.Surface(Plugin.World(-21f, 30f), out memorial, out plazaSupport))
                return null;
            // The box is centred 1.7 above each site with half-height 1.5, covering .2 to 3.2
            // above ground, so the floor itself is not caught. Any other environment collider
            // except the market support blocks the build.
            foreach (Vector3 probe in new[] {
                Plugin.World(-43f, -7f),
                Plugin.World(-21f, 30f) })
                foreach (Collider hit in Physics.OverlapBox(probe + Vector3.up * 1.7f, new Vector3(3.5f, 1.5f, 2f),
                    Quaternion.identity, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                    if (hit != null && hit != mktSupport) { Plugin.Instance.Log("MARCO aguardando espaço ocupado: " + hit.name); return null; }
            var root = new GameObject("Codex_Cidade_Viva_Marcos");
            // The root goes into the scene that owns the market ground, so it belongs to that
            // scene rather than the active one.
            SceneManagerMove(root, mktSupport);
            var value = root.AddComponent<TownLandmarks>();
            try { value.Create(settlement, mktSupport.gameObject.layer); return value; }
            catch { UnityEngine.Object.Destroy(root); throw; }
        }

        private static void SceneManagerMove(GameObject root, Collider support)
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, support.gameObject.scene);
        }

        private T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }

        /// <summary>
        /// Copying a source material keeps its shader and textures and only overrides the colour.
        /// Without a source, Standard is used, with Diffuse as a fallback.
        /// </summary>
        private Material Material(Color color, Material source = null)
        {
            var value = Own(source != null ? new Material(source)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")));
            value.color = color;
            value.enableInstancing = true;
            if (value.HasProperty("_Glossiness")) value.SetFloat("_Glossiness", .22f);
            return value;
        }

        private void Create(GameObject town, int layer)
        {
            var floor = GameObject.Find("Laje_Cidade_Continua");
            var floorRenderer = floor == null ? null : floor.GetComponent<Renderer>();
            // The wood base is read by reflection from a component found by type name; if it is
            // not found, supply stays null and wood uses a plain shader material.
            Material supply = null;
            foreach (var component in town.GetComponents<MonoBehaviour>())
                if (component.GetType().Name == "RoomAssetScope")
                    supply = component.GetType().GetField("SupplyWood",
                        BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(component) as Material;
            wood = Material(new Color(.72f, .64f, .54f), supply);
            stone = Material(new Color(.82f, .87f, .89f), floorRenderer?.sharedMaterial);
            brass = Material(new Color(.67f, .49f, .2f));
            cloth = Material(new Color(.13f, .36f, .42f));
            cloth.mainTexture = Fabric();

            Market(layer); Plaza(layer);
            Banner("Entrada_Gelo", new Vector3(49, 0, 34), layer);
            Pennant("Sede_Estandarte_E", new Vector3(2, 2.8f, -24.65f), 1, 2.5f);
            Pennant("Sede_Estandarte_D", new Vector3(14, 2.8f, -24.65f), 1, 2.5f);
            CreateCeremony();
            // Renderers are collected once, after every piece exists, so Show affects exactly
            // these; anything added later is not toggled.
            renderers = GetComponentsInChildren<Renderer>(true);
            Show(true);
        }

        /// <summary>
        /// A light grey cloth texture: every third row and column is brightened by .12, and Perlin
        /// noise adds up to .07, so values stay between .79 and .98.
        /// </summary>
        private Texture2D Fabric()
        {
            var texture = Own(new Texture2D(128, 128, TextureFormat.RGB24, true));
            Color[] pixels = new Color[128 * 128];
            for (int z = 0; z < 128; z++) for (int x = 0; x < 128; x++)
                {
                    float weave = (x % 3 == 0 || z % 3 == 0 ? .12f : 0f)
                        + Mathf.PerlinNoise(x * .19f, z * .17f) * .07f;
                    pixels[z * 128 + x] = new Color(.79f + weave, .79f + weave, .79f + weave);
                }
            // Apply(true, true) builds mipmaps and makes the texture non-readable, so its pixels
            // cannot be changed afterwards.
            texture.SetPixels(pixels); texture.Apply(true, true);
            texture.wrapMode = TextureWrapMode.Repeat; return texture;
        }

        /// <summary>
        /// local holds town-plane x and z plus a height in y; only x and z pass through
        /// Plugin.World, and the height is added afterwards.
        /// </summary>
        private GameObject Piece(string name, PrimitiveType type, Vector3 local,
            Vector3 scale, Material material, int layer, bool solid)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = "CidadeViva_" + name; go.transform.SetParent(transform, false);
            go.transform.position = Plugin.World(local.x, local.z) + Vector3.up * local.y;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.layer = layer;
            var col = go.GetComponent<Collider>();
            // Disabling first takes the collider out of physics at once, because Destroy only
            // takes effect later in the frame.
            if (!solid && col != null) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            return go;
        }

        /// <summary>
        /// The size is in the object's local space, so it is multiplied by the piece's scale. For
        /// example, on the 5.2 × .18 × 1.3 counter, (1, 5, 1) carves 5.2 × .9 × 1.3.
        /// </summary>
        private void Obstacle(GameObject go, Vector3 size)
        {
            var o = go.AddComponent<NavMeshObstacle>(); o.shape = NavMeshObstacleShape.Box; o.size = size;
            o.carving = true; o.carveOnlyStationary = true;
        }

        private void Market(int layer)
        {
            Vector3 c = new Vector3(-43, 0, -7);
            // Unity's cylinder is 2 units tall at scale 1, so a y-scale of 1.7 centred at 1.7
            // makes posts from 0 to 3.4 at the four corners (±2.7, ±1.6).
            for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                    Piece("Mercado_Poste_" + sx + sz, PrimitiveType.Cylinder,
                        c + new Vector3(sx * 2.7f, 1.7f, sz * 1.6f), new Vector3(.17f, 1.7f, .17f),
                        wood, layer, true);
            GameObject table = Piece("Mercado_Balcão", PrimitiveType.Cube,
                c + new Vector3(0, .92f, -.2f), new Vector3(5.2f, .18f, 1.3f), wood, layer, true);
            for (int sx = -1; sx <= 1; sx += 2)
                Piece("Mercado_Pés_" + sx, PrimitiveType.Cube, c + new Vector3(sx * 2.1f, .43f, -.2f),
                    new Vector3(.28f, .86f, 1), wood, layer, true);
            Obstacle(table, new Vector3(1, 5, 1));
            Canopy(c);
            // Eight baskets run from x −2.1 to −2.1 + 7 × .6 = 2.1 along the counter, with brass
            // and stone goods alternating. They have no colliders.
            for (int i = 0; i < 8; i++)
            {
                Piece("Mercado_Cesto_" + i, PrimitiveType.Cylinder,
                    c + new Vector3(-2.1f + i * .6f, 1.05f, -.2f), new Vector3(.46f, .1f, .48f), wood, layer, false);
                Piece("Mercado_Provisão_" + i, PrimitiveType.Sphere,
                    c + new Vector3(-2.1f + i * .6f, 1.2f, -.2f), new Vector3(.32f, .24f, .35f),
                    i % 2 == 0 ? brass : stone, layer, false);
            }
        }

        private void Canopy(Vector3 center)
        {
            CanopyData data = TownGeometry.Canopy();
            Mesh m = Own(new Mesh { name = "Toldo_Mercado_Fechado" });
            m.SetVertices(data.Points);
            m.SetUVs(0, data.UV);
            m.SetTriangles(data.Triangles, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            var go = new GameObject("CidadeViva_Toldo_Mercado");
            go.transform.SetParent(transform, false);
            // No height is added here, because the canopy's vertices already carry their own
            // height of about 3.45.
            go.transform.position = Plugin.World(center.x, center.z);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = cloth;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Pennant(string name, Vector3 at, float width, float height)
        {
            CanopyData data = TownGeometry.Pennant(width, height);
            Mesh m = Own(new Mesh { name = "Pano_" + name });
            m.SetVertices(data.Points);
            m.SetUVs(0, data.UV);
            m.SetTriangles(data.Triangles, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            var go = new GameObject("CidadeViva_" + name);
            go.transform.SetParent(transform, false);
            go.transform.position = Plugin.World(at.x, at.z) + Vector3.up * at.y;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = cloth;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The emblem sits .05 in front on layer 0, because Pennant is given no layer.
            Piece(name + "_Emblema", PrimitiveType.Sphere, at + new Vector3(0, 0, -.05f),
                new Vector3(width * .37f, width * .45f, .04f), brass, 0, false);
        }

        private void CreateCeremony()
        {
            var go = new GameObject("CidadeViva_Luz_do_Retorno");
            go.transform.SetParent(transform, false);
            // 1.98 is just above the chalice, whose sphere is centred at 1.8 with half-height
            // .175.
            go.transform.position = Plugin.World(-21f, 30f)
                + Vector3.up * 1.98f;
            // A −90° turn about x points the cone's forward axis straight up.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            ceremony = go.AddComponent<ParticleSystem>();
            // A new particle system plays on awake by default, so it is stopped and cleared before
            // it is configured.
            ceremony.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ceremony.main;
            main.loop = false; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = 3f; main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(.035f, .08f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.4f, .9f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-.03f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(.22f, .7f, 1f, .8f), new Color(1f, .73f, .27f, .85f));
            var emission = ceremony.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // All 36 particles come out in one burst at time zero, with no continuous emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)36) });
            var shape = ceremony.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = .35f; shape.angle = 28f;
            var color = ceremony.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .15f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            Texture2D flame = Own(new Texture2D(64, 64, TextureFormat.RGBA32, false));
            Color[] pixels = new Color[64 * 64];
            for (int z = 0; z < 64; z++) for (int x = 0; x < 64; x++)
                {
                    float nx = (x - 31.5f) / 31.5f, nz = (z - 31.5f) / 31.5f;
                    // Radial falloff: alpha is 1 at the centre, 0 at and beyond the inscribed
                    // circle, and cubed for a soft core.
                    pixels[z * 64 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Max(0, 1 - nx * nx - nz * nz), 3f));
                }
            flame.SetPixels(pixels); flame.Apply(false, true);
            Material flameMaterial = Own(new Material(Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Standard Unlit")));
            flameMaterial.mainTexture = flame;
            Renderer flameRenderer = ceremony.GetComponent<ParticleSystemRenderer>();
            flameRenderer.sharedMaterial = flameMaterial;
            flameRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        internal void Celebrate()
        {
            // Unscaled time keeps the 20-second cooldown running even when the game's time scale
            // changes.
            if (ceremony == null || Time.unscaledTime < nextCeremony) return;
            nextCeremony = Time.unscaledTime + 20f; ceremony.Play(true);
            Plugin.Instance?.Log("LUZ DO RETORNO:pedido de Dalia;36partículas/3s,sem dano ou recompensa.");
        }

        private void Banner(string name, Vector3 origin, int layer)
        {
            // A y-scale of 2 gives a 4-unit post standing from the ground, with the cloth hung .65
            // to the side at 2.9.
            Piece(name + "_Poste", PrimitiveType.Cylinder, origin + Vector3.up * 2,
                new Vector3(.18f, 2, .18f), wood, layer, true);
            Pennant(name + "_Pano", origin + new Vector3(.65f, 2.9f, 0), 1.1f, 1.6f);
        }

        private void Plaza(int layer)
        {
            Vector3 c = new Vector3(-21, 0, 30);
            // The pedestal is .64 tall from the ground, and the column, 1.1 tall centred at 1.15,
            // rises from .6 to 1.7.
            GameObject pedestal = Piece("Praça_Memorial_Base", PrimitiveType.Cylinder, c + Vector3.up * .32f,
                new Vector3(2.6f, .32f, 2.6f), stone, layer, true);
            Obstacle(pedestal, Vector3.one);
            Piece("Praça_Memorial_Coluna", PrimitiveType.Cylinder, c + Vector3.up * 1.15f,
                new Vector3(.55f, .55f, .55f), stone, layer, true);
            Piece("Praça_Brasa_Cálice", PrimitiveType.Sphere, c + Vector3.up * 1.8f,
                new Vector3(.9f, .35f, .9f), brass, layer, false);
            // The bench uses absolute town coordinates, 6 units from the memorial along z, rather
            // than offsets from c.
            GameObject bench = Piece("Praça_Banco", PrimitiveType.Cube, new Vector3(-21, .7f, 24),
                new Vector3(3.2f, .16f, .8f), wood, layer, true);
            Obstacle(bench, new Vector3(1, 5, 1));
            for (int side = -1; side <= 1; side += 2)
                Piece("Praça_Banco_Pe" + side, PrimitiveType.Cube,
                    new Vector3(-21 + side * 1.15f, .3f, 24),
                    new Vector3(.35f, .3f, .55f), stone, layer, true);
        }

        /// <summary>
        /// Only rendering changes; colliders and navmesh obstacles stay active while hidden. Hiding
        /// also clears any burst in progress.
        /// </summary>
        internal void Show(bool show)
        {
            if (renderers == null) return;
            foreach (var value in renderers) if (value != null) value.enabled = show;
            if (!show && ceremony != null) ceremony.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void OnDestroy()
        {
            foreach (var value in owned) if (value != null) UnityEngine.Object.Destroy(value);
            owned.Clear();
        }
    }

    internal sealed class ResidentPlan
    {
        internal readonly string Uid, Name;
        internal readonly float[,] Stops;
        internal readonly int Chest, Boots;
        internal readonly bool Female;

        /// <summary>
        /// Uid is the key with a fixed prefix, so distinct keys give distinct ids.
        /// </summary>
        internal ResidentPlan(string key, string name, float[,] stops, int chest, int boots, bool female)
        {
            Uid = "codex.character.cidade.viva." + key; Name = name; Stops = stops;
            Chest = chest; Boots = boots; Female = female;
        }
    }
}
