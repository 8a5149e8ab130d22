/*
 * Builds and maintains a plugin-made area inside one target scene. On wake and on every
 * single-mode scene load, cached per-scene state is reset; a coroutine then waits for the scene's
 * room root and the network level loader, reads the village layout, collects west-field ground
 * colliders and starts the resident coroutines. BuildRoom assembles a full room under one root
 * object in a fixed order of materials, floors, boundaries, districts, portals and optional
 * sections, guarding each optional section so its failure is only logged. Helpers add swamp fog
 * particles, a baked snow detail texture and the new-biome marker stone or linked portals, all
 * sharing _roomRoot, which coroutines re-check before touching the scene.
 */
using BepInEx;
using SideLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Makes one procedural soft round sprite and one material, then two particle layers (low
        /// fog and floating spores) placed relative to the swamp floor point that SwampFeet
        /// resolves from the ground colliders.
        /// </summary>
        private void CreateSwampSpores(List<Collider> ground)
        {
            Shader addShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            // Without the shader nothing is created, so the swamp simply stays without particles.
            if (addShader == null) { Logger.LogWarning("[Pantano] Shader de nevoa indisponivel;cenario preservado"); return; }
            const int size = 64;
            Texture2D cloud = Own(new Texture2D(size, size, TextureFormat.RGBA32, false));
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d is the pixel-centre distance from the texture centre, divided by the
                    // 32-pixel radius: the centre pixel gives about 0, an edge midpoint about 1, a
                    // corner about 1.41.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size / 2f, size / 2f)) / (size / 2f);
                    // Alpha is (1 - d²)³ clamped at zero, e.g. d = 0 gives 1, d = 0.5 gives 0.75³
                    // ≈ 0.42, and d ≥ 1 gives 0, so corners are fully transparent.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d * d), 3f));
                }
            // Apply(false, true) builds no mipmaps and drops the CPU-side copy, so the pixels
            // cannot be read or changed after this point.
            cloud.SetPixels(pixels); cloud.Apply(false, true);
            Material mat = Own(new Material(addShader));
            // White tint leaves the texture and each particle's start color unchanged.
            mat.mainTexture = cloud; mat.SetColor("_TintColor", Color.white);
            // Layer 0 is the low fog and layer 1 the spores; every setting below is picked by the
            // low flag.
            for (int layer = 0; layer < 2; layer++)
            {
                bool low = layer == 0;
                GameObject go = new GameObject(low ? "Pantano_Nevoa_Baixa" : "Pantano_Esporos");
                // worldPositionStays is true, so the position assigned next is in world space.
                go.transform.SetParent(_roomRoot.transform, true);
                go.transform.position = SwampFeet(ground, -1500f, -140f) + Vector3.up * (low ? 0.8f : 2f);
                // Stopping and clearing the new system keeps it from emitting with default
                // settings while it is configured; Play at the end starts it with the final
                // values.
                ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule m = ps.main;
                // Fog uses large 9 m puffs living 16 s; spores are 0.075 m motes living 10 s.
                m.startLifetime = low ? 16f : 10f; m.startSpeed = low ? 0.13f : 0.09f; m.startSize = low ? 9f : 0.075f;
                m.startColor = low ? new Color(0.55f, 0.68f, 0.57f, 0.09f) : new Color(0.53f, 0.91f, 0.63f, 0.65f);
                // Local simulation keeps live particles moving with the parent object.
                m.maxParticles = low ? 32 : 80; m.simulationSpace = ParticleSystemSimulationSpace.Local;
                // Steady count is about rate × lifetime: fog 1.8 × 16 ≈ 29, under its cap of 32;
                // spores 7 × 10 = 70, under 80.
                ParticleSystem.EmissionModule e = ps.emission; e.rateOverTime = low ? 1.8f : 7f;
                ParticleSystem.ShapeModule sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box;
                // Both layers cover a 115 by 95 m footprint; the fog box is 1 m tall, the spore
                // box 5 m.
                sh.scale = new Vector3(115f, low ? 1f : 5f, 95f);
                ParticleSystem.ColorOverLifetimeModule colr = ps.colorOverLifetime; colr.enabled = true;
                // Alpha rises from 0 to full at a quarter of the lifetime and falls back to 0 at
                // death, so particles fade in and out; the white color keys keep the start color's
                // hue.
                Gradient g = new Gradient(); g.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                colr.color = g;
                // Both layers share the single material and cast no shadows.
                ParticleSystemRenderer ren = go.GetComponent<ParticleSystemRenderer>(); ren.sharedMaterial = mat; ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ps.Play();
            }
        }

        /// <summary>
        /// Bakes a 1024 × 1024 snow shade map on a worker thread, then swaps the snow field's mesh
        /// and material for textured copies. It stops whenever root is destroyed or is no longer
        /// the current _roomRoot.
        /// </summary>
        private System.Collections.IEnumerator PaintNaturalSnowAfterBuild(GameObject root)
        {
            // Defers the work by one frame; the check right after stops if the room was replaced
            // or destroyed in between.
            yield return null;
            if (root == null || root != _roomRoot) yield break;
            // The worker only fills a byte array; every Unity object is touched later, on the main
            // thread.
            Task<byte[]> bake = Task.Run(() =>
            {
                // Three bytes per texel (block, detail, pressure), about 3 MB.
                byte[] shade = new byte[1024 * 1024 * 3];
                for (int x = 0; x < 1024; x++)
                    for (int z = 0; z < 1024; z++)
                    {
                        float block, detail, pressure;
                        // Indices 0..1023 map onto -220..220 (0 → -220, 1023 → 220). The z loop
                        // indexes texture columns and x indexes rows, so the first argument is the
                        // world X that uv2.x uses below.
                        NaturalTerrainProfile.SnowShade(z * 440f / 1023f - 220f, x * 440f / 1023f - 220f, out block, out detail, out pressure);
                        int shadeOffset = (x * 1024 + z) * 3;
                        // Scales a 0..1 value to 0..255 with rounding, e.g. 0.5 gives 128.
                        shade[shadeOffset] = (byte)(block * 255f + 0.5f);
                        shade[shadeOffset + 1] = (byte)(detail * 255f + 0.5f);
                        shade[shadeOffset + 2] = (byte)(pressure * 255f + 0.5f);
                    }
                return shade;
            });
            // Polls each frame instead of blocking the main thread, re-checking the root every
            // frame.
            while (!bake.IsCompleted)
            {
                yield return null;
                if (root == null || root != _roomRoot) yield break;
            }
            // Needed when the task had already completed before the loop's first test, since the
            // loop body then never ran its check.
            if (root == null || root != _roomRoot) yield break;
            try
            {
                // Transform.Find matches direct children by name only.
                Transform snow = root.transform.Find("Campo_Branco_Cidade");
                MeshFilter original = snow == null ? null : snow.GetComponent<MeshFilter>();
                MeshRenderer sourceRenderer = snow == null ? null : snow.GetComponent<MeshRenderer>();
                // Missing pieces throw into the outer catch, which only logs a warning and leaves
                // the field as it was.
                if (original == null || sourceRenderer == null || original.sharedMesh == null || sourceRenderer.sharedMaterial == null)
                    throw new InvalidOperationException("Campo nevado ainda ausente.");
                // The property is required because the baked texture is assigned to it.
                if (!sourceRenderer.sharedMaterial.HasProperty("_DetailAlbedoMap")) throw new InvalidOperationException("Shader sem detalhe de neve.");
                // GetResult rethrows a worker exception unwrapped, landing in the outer catch.
                byte[] raw = bake.GetAwaiter().GetResult();
                // Keeps the bake's layout: entry i came from bytes 3i..3i+2, with alpha fixed at
                // 1.
                Color[] converted = new Color[raw.Length / 3];
                for (int i = 0; i < converted.Length; i++)
                    converted[i] = new Color(raw[i * 3] / 255f, raw[i * 3 + 1] / 255f, raw[i * 3 + 2] / 255f, 1f);
                // Apply(true, true) generates the mip chain for trilinear filtering and then drops
                // the CPU copy.
                Texture2D detail = Own(new Texture2D(1024, 1024, TextureFormat.RGB24, true));
                detail.name = "Neve_Vento_Macro_1K"; detail.wrapMode = TextureWrapMode.Clamp; detail.filterMode = FilterMode.Trilinear;
                detail.SetPixels(converted); detail.Apply(true, true);
                Mesh source = original.sharedMesh;
                Material baseMaterial = sourceRenderer.sharedMaterial;
                // Works on a copy so the original shared mesh stays available for the rollback
                // below.
                Mesh visual = Own(UnityEngine.Object.Instantiate(source));
                visual.name = "Campo_Branco_Detalhe_Visual";
                Vector3[] points = visual.vertices;
                Vector2[] detailUvs = new Vector2[points.Length];
                for (int i = 0; i < detailUvs.Length; i++)
                    detailUvs[i] = new Vector2((points[i].x + 220f) / 440f, (points[i].z + 220f) / 440f);
                visual.uv2 = detailUvs;
                Material snowMat = Own(new Material(baseMaterial)); snowMat.name = "Neve_Natural_Texturada_1K";
                snowMat.SetTexture("_DetailAlbedoMap", detail);
                // _UVSec = 1 makes the Standard shader sample the detail map with uv2, and
                // _DETAIL_MULX2 enables the detail albedo multiply.
                snowMat.SetFloat("_UVSec", 1f);
                snowMat.EnableKeyword("_DETAIL_MULX2");
                try
                {
                    // If either assignment throws, the original mesh and material are restored
                    // before rethrowing to the warning handler.
                    original.sharedMesh = visual;
                    sourceRenderer.sharedMaterial = snowMat;
                }
                catch
                {
                    original.sharedMesh = source;
                    sourceRenderer.sharedMaterial = baseMaterial;
                    throw;
                }
                Logger.LogMessage("[TerrenoNatural] NEVE PRONTA:ondulacoes suaves/manchas de vento1K;albedo e normal de neve originais;colisor preservado.");
            }
            catch (Exception ex) { Logger.LogWarning("[TerrenoNatural] Acabamento de neve ignorado;mapa completo preservado: " + ex); }
        }
        /// <summary>
        /// Places only the new-biome marker stone; no portals, triggers or lights are made here.
        /// </summary>
        private void CreateNewBiomeAccess(Material trim)
        {
            // Pushes pending transform changes to physics so the floor queries below see colliders
            // at their current positions.
            Physics.SyncTransforms();
            List<Collider> ground = new List<Collider>();
            foreach (Collider c in _roomRoot.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal)) ground.Add(c);
            Vector3 markerFeet;
            // If no floor is found at the marker point nothing is created, though the message
            // below is still logged.
            if (TryNewAreaFieldFloor(ground, NewBiomeMarkerLocal, out markerFeet))
            {
                // Pedra branca-azulada do oeste, nao pedra do lago/costao.
                GameObject captivity = CreateJaggedIceMass("NovoBioma_Pedra_Marco", markerFeet - Vector3.up * 0.12f, 1.8f, 3.6f,
                    SanctuaryStone(new Color(0.68f, 0.70f, 0.69f)), 49130, true);
                captivity.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Logger.LogMessage("[NovoBioma] Par DOURADO DESATIVADO:sem aro,trigger,luz em CierzoTutorial/pantano;bioma,marco e azul preservados.");
        }

        /// <summary>
        /// Full access variant: resolves three floor points and a clear town entrance, then builds
        /// the marker stone and two portals that lead to each other.
        /// </summary>
        private void CreateArchivedNewBiomeAccess(Material trim)
        {
            Physics.SyncTransforms();
            List<Collider> ground = new List<Collider>();
            foreach (Collider c in _roomRoot.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal)) ground.Add(c);
            Vector3 gatewayFeet, arrivalFeet, markerFeet;
            // All three points must resolve, otherwise nothing is built.
            if (!TryNewAreaFieldFloor(ground, NewBiomePortalLocal, out gatewayFeet) ||
                !TryNewAreaFieldFloor(ground, NewBiomeArrivalLocal, out arrivalFeet) ||
                !TryNewAreaFieldFloor(ground, NewBiomeMarkerLocal, out markerFeet))
            {
                Logger.LogError("[NovoBioma] Sem piso real nos tres pontos;atalho nao criado,cidade preservada."); return;
            }
            Vector3 destination = Vector3.zero, returnDestination = Vector3.zero; bool accessOpen = false;
            // Tries the offsets in order; the first whose entrance and a point 4.5 m behind it
            // both have floor and room wins. destination is where the outbound portal stands,
            // returnDestination where returning players land.
            foreach (float entranceOffset in NewAreaEntranceOffsets)
            {
                Vector3 requestedEntrance = EntrancePosition + Vector3.right * entranceOffset;
                if (TryNewAreaNativeFloor(requestedEntrance, out destination) &&
                    TryNewAreaNativeFloor(requestedEntrance + Vector3.back * 4.5f, out returnDestination) &&
                    NewAreaStandingSpace(destination, 1.9f) && NewAreaStandingSpace(returnDestination, 0.4f)) { accessOpen = true; break; }
            }
            // Every clearance check must pass before any object is made, so failure never leaves a
            // partial setup.
            if (!accessOpen || !NewAreaStandingSpace(gatewayFeet, 1.9f) || !NewAreaStandingSpace(arrivalFeet, 0.4f) ||
                !NewAreaStandingSpace(markerFeet, 2.4f))
            {
                Logger.LogError("[NovoBioma] Acesso/chegada/marco obstruidos;nao removeu objetos nem criou portal inseguro."); return;
            }
            // Vermelho petroleo com orla acesa nao usa o arenito/ambar do OCK.
            Material energy = CreateMaterial(new Color(0.15f, 0.075f,0.012f), new Color(1f, 0.58f, 0.10f));
            // Fora da casa;pedras brancas-azuladas compartilhadas do oeste.
            GameObject captivity = CreateJaggedIceMass("NovoBioma_Pedra_Marco", markerFeet - Vector3.up * 0.12f, 1.8f, 3.6f,
                SanctuaryStone(new Color(0.68f, 0.70f, 0.69f)), 49130, true);
            captivity.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The outbound portal sends to arrivalFeet raised 0.18 m; the return portal at
            // gatewayFeet sends back behind the entrance with yaw 180, so players arrive facing
            // the other way.
            CreateNewBiomePortal("Portal_Dourado_NovoBioma_Tutorial", destination, arrivalFeet + Vector3.up * 0.18f, 0f, trim, energy);
            CreateNewBiomePortal("Portal_Dourado_NovoBioma_Retorno", gatewayFeet, returnDestination + Vector3.up * 0.18f, 180f, trim, energy);
            Logger.LogMessage("[NovoBioma] PRONTO:portal tutorial=" + FormatVector(destination) + ";chegada=" + FormatVector(arrivalFeet + Vector3.up * 0.18f) +
                ";portal retorno=" + FormatVector(gatewayFeet) + ";chegada tutorial=" + FormatVector(returnDestination + Vector3.up * 0.18f) +
                ";pedra=" + FormatVector(markerFeet) + ";local(-1500,-130),~1.5km da cidade;azul intacto,verde arena continua DESATIVADO.");
        }

        /// <summary>
        /// Builds a two-ring portal: an energy ring inside a stone ring, a trigger sphere carrying
        /// PocketPortal with its destination, and a warm light at ring height.
        /// </summary>
        private void CreateNewBiomePortal(string name, Vector3 feet, Vector3 destination, float yaw, Material trim, Material energy)
        {
            Vector3 center = feet + Vector3.up * 1.6f;
            CreateVerticalPortalRing(center, 1.38f, 28, energy, name + "_Aro_Dourado");
            CreateVerticalPortalRing(center, 1.67f, 32, trim, name + "_Aro_Pedra");
            // Shadow casting is turned off by matching the ring name prefix across every renderer
            // under the root, so the name must be unique among portals.
            foreach (Renderer created in _roomRoot.GetComponentsInChildren<Renderer>())
                if (created.name.StartsWith(name + "_Aro_", StringComparison.Ordinal))
                    created.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            GameObject zone = new GameObject(name); zone.transform.SetParent(_roomRoot.transform, true);
            // The trigger sits 0.18 m above the floor with a 1.25 m radius, reaching the walking
            // player.
            zone.transform.position = feet + Vector3.up * 0.18f;
            SphereCollider t = zone.AddComponent<SphereCollider>(); t.isTrigger = true; t.radius = 1.25f;
            PocketPortal p = zone.AddComponent<PocketPortal>(); p.Destination = destination; p.DestinationRotation = Quaternion.Euler(0f, yaw, 0f);
            CreateLight(name + "_Luz", center, new Color(1f, 0.70f, 0.27f), 5f, 0.65f);
        }

        /// <summary>
        /// The first coroutine covers the scene already active at wake; later loads go through
        /// OnSceneLoaded.
        /// </summary>
        private void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(BuildForCurrentScene());
            Logger.LogMessage("[Cidadela] v1.53.0: moradores da regiao independente; sem construtor/portal do tutorial.");
        }

        /// <summary>
        /// Unsubscribes so the handler does not outlive the plugin.
        /// </summary>
        private void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; RemoveIceNavMesh(); }
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads keep the current state; only single-mode loads reset it.
            if (mode == LoadSceneMode.Additive) return;
            // Clears every per-scene cache, including _builtScene, so the duplicate check in
            // BuildForCurrentScene passes again for the new scene.
            RemoveIceNavMesh(); PocketState.Invalidate(); _cottageMeshes.Clear(); _loadedTextures.Clear(); _compactStoneTexture = null; _compactTimberTexture = null; _scatterLayout = null; _placedScenery.Clear(); _nativeMeshes = null; _villageGround = null; _villageLayout = null; _builtScene = string.Empty; _roomRoot = null;
            StartCoroutine(BuildForCurrentScene());
        }

        private System.Collections.IEnumerator BuildForCurrentScene()
        {
            yield return new WaitForSeconds(2f);
            string scene = SceneManager.GetActiveScene().name;
            // Stops if the active scene is not the target or was already handled under this name.
            if (!string.Equals(scene, TargetScene, StringComparison.Ordinal) || _builtScene == scene) yield break;
            // Polls for up to 90 s of real time at 0.5 s steps (about 180 tries), ending early if
            // the scene changes.
            float deadline = Time.realtimeSinceStartup + 90f;
            while (SceneManager.GetActiveScene().name == TargetScene && Time.realtimeSinceStartup < deadline)
            {
                _roomRoot = GameObject.Find("Codex_Complexo_Negro_Teste");
                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                // Proceeds only when the room root exists and the loader reports all loading done.
                if (_roomRoot != null && loader != null && loader.IsOverallLoadingDone) break;
                yield return new WaitForSeconds(0.5f);
            }
            // Reached after a timeout or a scene change; nothing is attached then.
            if (SceneManager.GetActiveScene().name != TargetScene || _roomRoot == null) yield break;
            // The layout file is read from the folder holding the plugin assembly.
            _villageLayout = VillageData.ReadLayout(Path.Combine(Path.GetDirectoryName(Info.Location), "VillageLayout.json"));
            List<Collider> ground = new List<Collider>();
            foreach (Collider c in _roomRoot.GetComponentsInChildren<Collider>())
                if (c.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal)) ground.Add(c);
            _villageGround = ground.ToArray();
            // Marked before the resident coroutines start, so a repeat run for this scene returns
            // early.
            _builtScene = scene;
            // Depois que toda a cenografia estiver pronta, encaixa apenas os moradores do OCK ja existentes.
            StartCoroutine(AttachFrozenResidents());
            StartCoroutine(AttachVillageResidents());
            Logger.LogMessage("[Cidadela] Cenografia pronta pelo OCK; vinculando apenas os oito moradores nativos.");
        }

        /// <summary>
        /// Creates the room root with its asset scope, makes every material, then builds the
        /// geometry in dependency order; later steps read objects made earlier.
        /// </summary>
        private void BuildRoom()
        {
            _roomRoot = new GameObject("Codex_Complexo_Negro_Teste");
            _assets = _roomRoot.AddComponent<RoomAssetScope>();
            // Snapshot of every scene mesh filter for reuse during construction, released at the
            // end.
            _nativeMeshes = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            Material floorMaterial = CreateMaterial(new Color(0.065f, 0.075f, 0.086f, 1f), new Color(0.006f, 0.010f, 0.014f, 1f));
            Material cyanMaterial = CreateMaterial(new Color(0.018f, 0.055f, 0.075f, 1f), new Color(0.06f, 0.55f, 0.82f, 1f));
            Material whiteMaterial = CreateMaterial(new Color(0.070f, 0.075f, 0.080f, 1f), new Color(0.38f, 0.46f, 0.52f, 1f));
            Material orangeMaterial = CreateMaterial(new Color(0.075f, 0.045f, 0.018f, 1f), new Color(0.85f, 0.32f, 0.055f, 1f));
            // Usa materiais de pedra que o proprio OCK ja carregou.
            Material nativeStone = FindNativeStoneMaterial();
            Material stoneBlock = CreateStoneVariant(nativeStone, new Color(0.34f, 0.37f, 0.39f, 1f));
            Material stonePlank = CreateStoneVariant(nativeStone, new Color(0.27f, 0.31f, 0.32f, 1f));
            Material stoneTop = CreateStoneVariant(nativeStone, new Color(0.39f, 0.38f, 0.34f, 1f));
            Material frozenFloor = CreateFrozenMaterial(new Color(0.56f, 0.78f, 0.90f, 1f), 17, false, "Ice/ice1_diff_1k.jpg", "Ice/ice1_nor_1k.jpg", null, 3.2f);
            Material frozenWall = CreateFrozenMaterial(new Color(0.45f, 0.65f, 0.79f, 1f), 43, false, "Ice/ice1_diff_1k.jpg", "Ice/ice1_nor_1k.jpg", null, 4.1f);
            Material snow = CreateFrozenMaterial(new Color(0.96f,0.98f,1f,1f),71,true,"Snow/snow_02_diff_1k.jpg","Snow/snow_02_nor_gl_1k.jpg","Snow/snow_02_rough_1k.jpg",4.2f);
            Material snowDrift = CreateFrozenMaterial(new Color(0.78f,0.90f,0.98f,1f),101,true,"Snow/snow_01_diff_1k.jpg","Snow/snow_01_nor_gl_1k.jpg","Snow/snow_01_rough_1k.jpg",3.6f);
            Material oldTrim = CreateMaterial(new Color(0.24f, 0.035f, 0.045f, 1f), new Color(0.35f, 0.025f, 0.035f, 1f));
            Material passage = CreateMaterial(new Color(0.035f, 0.20f, 0.13f, 1f), new Color(0.025f, 0.28f, 0.16f, 1f));
            // 500 m square floor; the north, south and east walls sit at ±250 m, its edges, while
            // the west edge gets its own field boundaries.
            CreateWalkablePlane("Piso_Principal", RoomCenter, 500f, 500f, floorMaterial);
            CreateStoneDistrict(stoneBlock, stonePlank, stoneTop, stonePlank, cyanMaterial, orangeMaterial, snow);
            // Invisible walls are 2 m thick and 14 m tall, centred 6 m up.
            CreateInvisibleBoundary("Limite_Norte", RoomCenter + new Vector3(0f, 6f, 250f), new Vector3(500f, 14f, 2f));
            CreateInvisibleBoundary("Limite_Sul", RoomCenter + new Vector3(0f, 6f, -250f), new Vector3(500f, 14f, 2f));
            CreateInvisibleBoundary("Limite_Leste", RoomCenter + new Vector3(250f, 6f, 0f), new Vector3(2f, 14f, 500f));
            CreateWestFieldBoundaries();
            CreateGroundBoundaryMarks(orangeMaterial);
            // Thin, flat floor lines of 0.1 m marking the axis and zones; they are created with
            // the trailing false flag.
            CreateCube("Eixo_Central", RoomCenter + new Vector3(0f, 0.015f, 0f), new Vector3(0.10f, 0.02f, 80f), cyanMaterial, false);
            CreateCube("Limite_Entrada", RoomCenter + new Vector3(0f, 0.02f, -15f), new Vector3(60f, 0.025f, 0.1f), cyanMaterial, false);
            CreateCube("Limite_Arena", RoomCenter + new Vector3(0f, 0.02f, 7f), new Vector3(60f, 0.025f, 0.1f), whiteMaterial, false);
            CreateCube("Limite_Final", RoomCenter + new Vector3(0f, 0.02f, 19f), new Vector3(60f, 0.025f, 0.1f), orangeMaterial, false);
            CreateArenaMarkings(cyanMaterial, whiteMaterial);
            CreateColumns(stonePlank, cyanMaterial, orangeMaterial);
            CreateFinalPlatform(stoneTop, orangeMaterial);
            CreateLight("Luz_Entrada", RoomCenter + new Vector3(0f, 6.8f, -17f), new Color(0.18f, 0.62f, 0.88f), 24f, 1.3f);
            CreateLight("Luz_Arena", RoomCenter + new Vector3(0f, 7.0f, 0f), new Color(0.72f, 0.80f, 0.86f), 31f, 1.45f);
            CreateLight("Luz_Final", RoomCenter + new Vector3(0f, 6.8f, 17f), new Color(1.00f, 0.38f, 0.08f), 23f, 1.15f);
            CreateLight("Luz_Lateral_Leste", RoomCenter + new Vector3(25f, 4.5f, 0f), new Color(0.22f, 0.48f, 0.68f), 18f, 0.75f);
            CreateLight("Luz_Lateral_Oeste", RoomCenter + new Vector3(-25f, 4.5f, 0f), new Color(0.22f, 0.48f, 0.68f), 18f, 0.75f);
            CreateDistrictLights();
            CreateNativeDecor();
            CreateFrozenDistrict(frozenFloor, frozenWall, snow, snowDrift, cyanMaterial);
            CreateDistrictBoundary(stoneBlock, stonePlank, stoneTop, snow, snowDrift);
            // Campo nevado continuo;OCK esconde certas malhas por LOD na borda.
            CreateSurroundingSnowField(snow);
            CreateImportedSnowCottages(snow, stonePlank);
            CreateWinterNature(snow, stonePlank);
            // Shared ground point for the return monument and the portal house, so both line up.
            Vector3 returnGround = RoomCenter + new Vector3(8f, 0f, -16.5f);
            CreateEntrancePortalMonument(EntrancePosition, RoomSpawn, stoneBlock, stonePlank, cyanMaterial, orangeMaterial);
            CreateReturnPortalMonument(returnGround, ReturnPosition, stoneBlock, stoneTop, stonePlank, cyanMaterial, orangeMaterial);
            CreatePortalHouse(returnGround, stoneBlock, stonePlank, stoneTop, stonePlank, cyanMaterial, orangeMaterial, oldTrim, passage);
            FinishMainHouseJoins();
            CreateSettlementProps(snow, snowDrift);
            CreateHouseExteriorProps(stonePlank);
            CreateExpandedSupplies(snow);
            CreateHouseObjectCollisions();
            CreateIceCanyon(frozenFloor, frozenWall, snowDrift, snow);
            CreateWestField();
            // Falha opcional de uma etapa nao pode derrubar a cidade nem a arena.
            try { CreateWestVillage(stoneBlock); } catch (Exception ex) { Logger.LogError("[Aldeia] Falha ao construir aldeia: " + ex); }
            try { CreateMechanicalArena(); }
            catch (Exception ex) { Logger.LogError("[ArenaMecanica] Falha opcional;mapa original preservado: " + ex); }
            try { CreateNewAreaAccess(stoneBlock, stonePlank); }
            catch (Exception ex) { Logger.LogError("[NovaArea] Falha ao criar acesso independente: " + ex); }
            try { CreateFendaVillage(stoneBlock, stonePlank); }
            catch (Exception ex) { Logger.LogError("[VilaFenda] Falha de construcao: " + ex); }
            // Depois de todos os buracos do campo ficarem prontos.
            try { CreateNewBiomeAccess(stonePlank); }
            catch (Exception ex) { Logger.LogError("[NovoBioma] Falha opcional;cidade/piso/azul preservados: " + ex); }
            try { CreateMushroomSwamp(); }
            catch (Exception ex) { Logger.LogError("[Pantano] Falha opcional;mapa/piso/portais preservados: " + ex); }
            // Runs after every section so texture normalisation and the ground layer cover all
            // created objects.
            NormalizeArchitectureTextures();
            ApplyNativeGroundLayer();
            StartCoroutine(AttachFrozenResidents());
            StartCoroutine(AttachVillageResidents());
            // PocketSafety receives the room centre and the spawn point to use as a safe position.
            PocketSafety safety = _roomRoot.AddComponent<PocketSafety>();
            safety.RoomCenter = RoomCenter;
            safety.SafePosition = RoomSpawn;
            _roomRoot.AddComponent<PocketVisibility>().RoomCenter = RoomCenter;
            // Referencias nativas so foram necessarias durante a construcao.
            _nativeMeshes = null;
        }
    }
}
