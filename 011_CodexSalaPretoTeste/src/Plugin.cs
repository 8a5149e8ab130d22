/*
 * Builds part of a custom scene's city: blue portal particle effects, two kinds of central
 * residence loaded from OBJ meshes and textures listed in a JSON file, and a finishing pass that
 * retextures the city floor and foundations. TryLoadCentralResidenceAssets must succeed before
 * CreateCentralResidence runs, because the residences draw on its mesh and material dictionaries
 * keyed by each part's mesh path. CreateUnifiedCityPaving makes the "Laje_Cidade_Continua" slab
 * that FinishCentralPaving later looks up, and FinishCitySurfacesAfterBuild waits a frame, bakes
 * pavement pixels on a worker thread and then applies them. Failures are logged and leave the
 * earlier meshes and materials in place.
 */
using BepInEx;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using BF = System.Reflection.BindingFlags;
namespace CodexSalaPretoTeste
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Parsed models.json; its stone and timber entries drive both loading and placement of the
        /// central residences.
        /// </summary>
        private VillageModelList _centralModels;
        /// <summary>
        /// Loaded meshes keyed by each part's mesh path; the same key indexes
        /// _centralHouseMaterials.
        /// </summary>
        private Dictionary<string, Mesh> _centralHouseMeshes;
        private Dictionary<string, Material> _centralHouseMaterials;
        private Texture2D _compactStoneTexture;
        private Texture2D _compactTimberTexture;
        private const int CanyonChunkSegments = 8, CanyonBands = 10, CanyonGateStart = 198, CanyonGateEnd = 201;
        internal const float MechanicalArenaRadius = 42f, MechanicalArenaWallHeight = 5.8f, MechanicalArenaGateAngle = 14f;
        public const string Guid = "codex.outward.sala.preto.teste", Name = "Codex - Complexo Negro de Teste", Version = "1.53.0";
        internal const string TargetScene = "OCK_codexfendacitadel";
        private GameObject _roomRoot;
        private NavMeshDataInstance _iceNavMeshInstance;
        private NavMeshData _iceNavMeshData;
        private RoomAssetScope _assets;
        private MeshFilter[] _nativeMeshes;
        private SceneryLayout _scatterLayout;
        private const int MeadowSegments = 256, MeadowRings = 64;
        private List<Collider> _fendaGround;
        private Collider[] _villageGround;
        private VillageLayout _villageLayout;
        private const int WestFieldColumns = 16, WestFieldRows = 4, WestFieldCells = 25;
        private const float WestFieldChunkSize = 125f, WestFieldLength = 2000f, WestFieldWidth = 500f;

        /// <summary>
        /// Returns the cached glow or wisp material from _assets when one exists. Otherwise it
        /// tries four particle shaders in order, then falls back to the engine's default particle
        /// shader if that has a _MainTex and is not the error shader. It returns null when no
        /// shader is found, and caches any material it builds so later portals share it.
        /// </summary>
        private Material BluePortalMaterial(bool wisp, Material nativeDefault)
        {
            Material material = wisp ? _assets.PortalWisp : _assets.PortalGlow;
            if (material != null) return material;
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ??
                            Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended");
            if (shader == null && nativeDefault != null && nativeDefault.HasProperty("_MainTex") &&
                nativeDefault.shader != null && nativeDefault.shader.name != "Hidden/InternalErrorShader")
                shader = nativeDefault.shader;
            if (shader == null) { Logger.LogWarning("[PortalAzul] Shader de particulas indisponivel;sem quadrados de fallback."); return null; }
            Texture2D texture = Own(PortalTextureUpload.Create(wisp));
            // When the shader came from the default material, that material is cloned so its other
            // settings carry over; otherwise a bare material is made from the found shader.
            Material owned = Own(nativeDefault != null && shader == nativeDefault.shader ? new Material(nativeDefault) : new Material(shader));
            owned.name = texture.name; owned.mainTexture = texture;
            if (owned.HasProperty("_TintColor")) owned.SetColor("_TintColor", Color.white);
            if (wisp) _assets.PortalWisp = owned; else _assets.PortalGlow = owned; return owned;
        }
        /// <summary>
        /// Builds one effect under _roomRoot. When rising is true it makes a narrow upward cone of
        /// small sparks; otherwise it makes a flat circle of larger wisps that orbit inward. Any
        /// exception removes the half-built object and is logged, so one failed effect does not
        /// stop the rest of the city from building.
        /// </summary>
        private void CreateBluePortalParticles(string name, Vector3 position, bool rising)
        {
            GameObject go = null;
            try
            {
                go = new GameObject(name); go.transform.SetParent(_roomRoot.transform, true); go.transform.position = position;
                // A cone emits along local +Z, and -90 degrees about X turns that axis to world
                // up.
                if (rising) go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                // The system is stopped and cleared first so it is fully configured before the
                // explicit Play at the end.
                ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                // The wisp material is requested for the non-rising effect, the glow material for
                // rising sparks.
                Material blue = BluePortalMaterial(!rising, renderer.sharedMaterial);
                // With no usable material the object is destroyed rather than left drawing with
                // the default material.
                if (blue == null) { UnityEngine.Object.Destroy(go); return; }
                ParticleSystem.MainModule main = ps.main; main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(rising ? 1.4f : 2.0f, rising ? 2.6f : 3.1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(rising ? 0.35f : 0.015f, rising ? 0.85f : 0.08f);
                main.startSize = new ParticleSystem.MinMaxCurve(rising ? 0.055f : 0.17f, rising ? 0.13f : 0.38f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.18f, 0.48f, 1f, 0.65f), new Color(0.55f, 0.94f, 1f, 0.92f));
                // The cap is MeadowRings (64) for sparks and 96 for wisps.
                main.maxParticles = rising ? MeadowRings : 96; main.cullingMode = ParticleSystemCullingMode.Pause;
                ParticleSystem.EmissionModule emission = ps.emission; emission.rateOverTime = rising ? 18 : WestFieldCells;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = rising ? ParticleSystemShapeType.Cone : ParticleSystemShapeType.Circle;
                shape.radius = rising ? 1.1f : 1.25f; if (rising) shape.angle = 7f;
                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime; velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                // Orbital speed about local Z spins the wisps around the circle's axis, and the
                // small negative radial speed pulls them slowly inward, which gives the spiral.
                if (!rising) { velocity.orbitalZ = new ParticleSystem.MinMaxCurve(0.65f, 1.05f); velocity.radial = new ParticleSystem.MinMaxCurve(-0.10f); }
                ParticleSystem.NoiseModule noise = ps.noise; noise.enabled = true;
                noise.strength = rising ? 0.06f : 0.10f; noise.frequency = 0.8f; noise.scrollSpeed = 0.25f; noise.octaveCount = 1; noise.quality = ParticleSystemNoiseQuality.Low;
                ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime; color.enabled = true;
                Gradient gradient = new Gradient();
                // Color and alpha keys fade each particle in over the first 15% of its life and
                // out to zero at the end.
                gradient.SetKeys(new[] { new GradientColorKey(new Color(0.12f, 0.35f, 1f), 0f), new GradientColorKey(new Color(0.5f, 0.94f, 1f), 0.45f), new GradientColorKey(new Color(0.2f, 0.48f, 0.9f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0.65f, 0.6f), new GradientAlphaKey(0f, 1f) });
                color.color = gradient;
                ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime; size.enabled = true;
                // Particles start at 15% size, reach full size at a quarter of their life and
                // shrink to 5% by the end.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .15f), new Keyframe(.25f, 1f), new Keyframe(1f, .05f)));
                renderer.sharedMaterial = blue; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.maxParticleSize = 0.15f;
                ps.Play(); Logger.LogMessage("[PortalAzul] " + name + ":sprite128RGBA/alpha suave;" + (rising ? "faiscas ascendentes" : "filamentos em espiral") + ";max" + main.maxParticles + ";sem novas luzes/colliders.");
            }
            catch (Exception error)
            {
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                Logger.LogError("[PortalAzul] Efeito isolado falhou: " + name + ";construcao da cidade continua. " + error);
            }
        }

        /// <summary>
        /// Reads models.json from Assets/VillageHouses beside the plugin file. For the stone and
        /// timber models it loads every part mesh and builds a lightly glossy material with that
        /// part's diffuse texture and an optional normal map. A missing model or diffuse texture
        /// throws, and so would a part mesh path repeated across parts, since Dictionary.Add
        /// rejects duplicate keys. Any error is logged and returns false; dictionaries filled
        /// before the error are kept.
        /// </summary>
        private bool TryLoadCentralResidenceAssets()
        {
            try
            {
                string root = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "VillageHouses");
                _centralModels = VillageData.ReadModels(Path.Combine(root, "models.json"));
                _centralHouseMeshes = new Dictionary<string, Mesh>();
                _centralHouseMaterials = new Dictionary<string, Material>();
                foreach (string name in new[] { "stone", "timber" })
                {
                    VillageModel model = Array.Find(_centralModels.models, value => value.name == name);
                    if (model == null) throw new InvalidDataException("Casa central ausente: " + name);
                    foreach (VillageModelPart part in model.parts)
                    {
                        Mesh mesh = LoadCottageObj(Path.Combine(root, part.mesh), false);
                        // Tangents are needed for the normal map enabled below.
                        mesh.RecalculateTangents();
                        Material material = CreateMaterial(Color.white, Color.black); material.DisableKeyword("_EMISSION");
                        material.mainTexture = LoadOrganicTexture(root, Path.GetFileNameWithoutExtension(part.diffuse), false);
                        if (material.mainTexture == null) throw new InvalidDataException("Textura central ausente: " + part.diffuse);
                        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
                        if (!string.IsNullOrEmpty(part.normal) && material.HasProperty("_BumpMap"))
                        {
                            // Only this normal-map load passes true as the last argument.
                            material.SetTexture("_BumpMap", LoadOrganicTexture(root, Path.GetFileNameWithoutExtension(part.normal), true));
                            material.SetFloat("_BumpScale", 0.45f); material.EnableKeyword("_NORMALMAP");
                        }
                        _centralHouseMeshes.Add(part.mesh, mesh); _centralHouseMaterials.Add(part.mesh, material);
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                Logger.LogError("[CasasCentrais] Importacao falhou;ruinas anteriores preservadas: " + error);
                return false;
            }
        }
        /// <summary>
        /// Places one residence on a foundation top. Even indices get the stone model at scale 1.4
        /// and odd indices the timber model at 1.55. Yaw is 90 for index 0, 180 for index 1, 0 for
        /// 3 and -90 for other even indices, such as 2. It needs TryLoadCentralResidenceAssets to
        /// have succeeded, or the model lookup and dictionaries are null.
        /// </summary>
        private void CreateCentralResidence(int index, Vector3 foundationTop)
        {
            string name = index % 2 == 0 ? "stone" : "timber";
            float scale = name == "stone" ? 1.4f : 1.55f;
            float yaw = name == "stone" ? (index == 0 ? 90f : -90f) : (index == 1 ? 180f : 0f);
            VillageModel model = Array.Find(_centralModels.models, value => value.name == name);
            GameObject residence = new GameObject("Residencia_Central_" + index + "_" + name);
            residence.transform.SetParent(_roomRoot.transform, false);
            residence.transform.position = foundationTop; residence.transform.rotation = Quaternion.Euler(0f, yaw, 0f); residence.transform.localScale = Vector3.one * scale;
            foreach (VillageModelPart part in model.parts)
            {
                GameObject piece = new GameObject("Residencia_Modelo_" + part.mesh);
                piece.transform.SetParent(residence.transform, false);
                // Every residence shares the loaded mesh and material objects instead of copying
                // them.
                piece.AddComponent<MeshFilter>().sharedMesh = _centralHouseMeshes[part.mesh];
                piece.AddComponent<MeshRenderer>().sharedMaterial = _centralHouseMaterials[part.mesh];
                piece.AddComponent<MeshCollider>().sharedMesh = _centralHouseMeshes[part.mesh];
                VillageShadowsOff(piece);
            }
            // A box on the residence root covers the bottom 60% of the model's height and 88% of
            // its footprint, in unscaled units; for a model 10 tall it spans local heights 0 to 6
            // before the 1.4 or 1.55 scale.
            BoxCollider fallback = residence.AddComponent<BoxCollider>();
            fallback.center = new Vector3(0f, model.height * 0.3f, 0f);
            fallback.size = new Vector3(model.width * 0.88f, model.height * 0.6f, model.depth * 0.88f);
            Logger.LogMessage("[CasasCentrais] PRONTO:" + index + ";" + name + ";pos=" + FormatVector(foundationTop) + ";escala=" + scale + ";yaw=" + yaw + ";texturasCC0<=1K;solid/nativeNav.");
        }
        /// <summary>
        /// Coroutine run after the city is built. It waits one frame, retextures the foundations,
        /// captures the four Fenda and snow textures on the main thread, then bakes the pavement
        /// with Task.Run so that work is off the main thread.
        /// </summary>
        private IEnumerator FinishCitySurfacesAfterBuild(GameObject root)
        {
            yield return null;
            // The room can be rebuilt while this runs; if root is gone or no longer the current
            // room, the work stops.
            if (root == null || root != _roomRoot) yield break;
            CityPavingTextures sources = null;
            // An error here also skips the pavement, though foundations changed before the error
            // stay changed.
            try { FinishExistingFoundations(root); sources = new CityPavingTextures(SnapshotFendaTexture("Fenda/rocky_terrain_diff_1k.jpg"), SnapshotFendaTexture("Snow/snow_02_diff_1k.jpg"), SnapshotFendaTexture("Fenda/rocky_terrain_nor_gl_1k.jpg"), SnapshotFendaTexture("Snow/snow_02_nor_gl_1k.jpg")); }
            catch (Exception error) { Logger.LogWarning("[AcabamentoCidade] Textura indisponivel;piso original preservado: " + error); }
            if (sources == null) yield break;
            Task<FendaSurfaceBake> task = Task.Run(() => sources.Bake());
            // Polls the bake once per frame; if the room is replaced meanwhile, the result is
            // simply discarded.
            while (!task.IsCompleted) { yield return null; if (root == null || root != _roomRoot) yield break; }
            if (root == null || root != _roomRoot) yield break;
            // GetResult rethrows a failed bake's original exception, which the warning below logs.
            try { FinishCentralPaving(root, task.GetAwaiter().GetResult()); }
            catch (Exception error) { Logger.LogWarning("[AcabamentoCidade] Pavimento original preservado: " + error); }
        }
        /// <summary>
        /// Replaces the slab's texture and UVs with the baked stone and snow image. bake.Albedo
        /// must hold 1024×1024 RGB bytes and bake.Normals 512×512 byte pairs. A missing slab,
        /// filter, renderer, mesh or material throws before anything changes.
        /// </summary>
        private void FinishCentralPaving(GameObject root, FendaSurfaceBake bake)
        {
            Transform carrier = root.transform.Find("Laje_Cidade_Continua");
            MeshFilter filter = carrier == null ? null : carrier.GetComponent<MeshFilter>();
            MeshRenderer renderer = carrier == null ? null : carrier.GetComponent<MeshRenderer>();
            if (filter == null || renderer == null || filter.sharedMesh == null || renderer.sharedMaterial == null) throw new InvalidOperationException("Piso visual central ausente");
            Mesh originalMesh = filter.sharedMesh; Material original = renderer.sharedMaterial;
            Texture2D albedo = Own(new Texture2D(1024, 1024, TextureFormat.RGB24, true));
            Color[] albedoPixels = new Color[1024 * 1024];
            // Pixel i reads the three bytes starting at i*3 and scales each from 0-255 to 0-1.
            for (int i = 0; i < albedoPixels.Length; i++) albedoPixels[i] = new Color(bake.Albedo[i * 3] / 255f, bake.Albedo[i * 3 + 1] / 255f, bake.Albedo[i * 3 + 2] / 255f, 1f);
            albedo.name = "Cidade_Pedra_Neve_Acabamento_1K"; albedo.wrapMode = TextureWrapMode.Repeat; albedo.filterMode = FilterMode.Trilinear; albedo.anisoLevel = 4;
            albedo.SetPixels(albedoPixels); albedo.Apply(true, true);
            Material material = Own(new Material(original)); material.name = albedo.name;
            if (!material.HasProperty("_MainTex")) throw new InvalidOperationException("Piso sem MainTex");
            material.mainTexture = albedo; material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero; material.color = Color.white;
            material.DisableKeyword("_DETAIL_MULX2"); material.DisableKeyword("_EMISSION");
            if (material.HasProperty("_DetailAlbedoMap")) material.SetTexture("_DetailAlbedoMap", null);
            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
            material.DisableKeyword("_METALLICGLOSSMAP"); if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .12f); if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_BumpMap"))
            {
                // The final true makes the texture linear, so the normal data is not treated as
                // sRGB color.
                Texture2D normal = Own(new Texture2D(512, 512, TextureFormat.RGBA32, true, true));
                Color[] normalPixels = new Color[512 * 512];
                // The first byte of each pair goes to alpha and the second to green, the channels
                // Unity's packed-normal unpacking reads as X and Y; red and blue are fixed at 1.
                for (int i = 0; i < normalPixels.Length; i++) normalPixels[i] = new Color(1f, bake.Normals[i * 2 + 1] / 255f, 1f, bake.Normals[i * 2] / 255f);
                normal.wrapMode = TextureWrapMode.Repeat; normal.filterMode = FilterMode.Trilinear; normal.anisoLevel = 4;
                normal.SetPixels(normalPixels); normal.Apply(true, true);
                material.SetTexture("_BumpMap", normal); material.SetTextureScale("_BumpMap", Vector2.one); material.SetTextureOffset("_BumpMap", Vector2.zero);
                material.SetFloat("_BumpScale", .35f); material.EnableKeyword("_NORMALMAP");
            }
            Mesh mesh = Own(UnityEngine.Object.Instantiate(originalMesh)); Vector3[] vertices = mesh.vertices; Vector2[] uvs = new Vector2[vertices.Length];
            // Maps the slab's local -60..60 range onto texel centers so the whole 1024 image
            // covers the slab once: x = -60 gives u = 0.5/1024 and x = 60 gives 1023.5/1024,
            // matching the texture scale of one set above.
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2((.5f + (vertices[i].x + 60f) / 120f * 1023f) / 1024f, (.5f + (vertices[i].z + 60f) / 120f * 1023f) / 1024f);
            mesh.uv = uvs; mesh.RecalculateTangents();
            // If the swap fails, the original mesh and material are put back and the error is
            // rethrown to the coroutine.
            try { filter.sharedMesh = mesh; renderer.sharedMaterial = material; }
            catch { filter.sharedMesh = originalMesh; renderer.sharedMaterial = original; throw; }
            Logger.LogMessage("[AcabamentoCidade] PRONTO:pedra gasta/caminhos/neve junto a mureta1K;mesmo pavimento,sem collider/altura nova.");
        }
        /// <summary>
        /// Gives every object named Aldeia_Fundacao, Santuario_Portal_Base or Ruina_Base one shared
        /// rocky material and new UVs. The shape and colliders stay the same. A missing diffuse
        /// texture throws, and the normal map is optional.
        /// </summary>
        private void FinishExistingFoundations(GameObject root)
        {
            Texture2D diffuse = LoadTextureAsset("Fenda/rocky_terrain_diff_1k.jpg", false, false);
            Texture2D normal = LoadTextureAsset("Fenda/rocky_terrain_nor_gl_1k.jpg", true, false);
            if (diffuse == null) throw new InvalidOperationException("Pedra de fundacao ausente");
            Material material = CreateMaterial(new Color(.62f, .66f, .68f), Color.black); material.DisableKeyword("_EMISSION");
            material.mainTexture = diffuse; material.mainTextureScale = Vector2.one;
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .12f);
            if (normal != null && material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", normal); material.SetTextureScale("_BumpMap", Vector2.one); material.SetFloat("_BumpScale", .38f); material.EnableKeyword("_NORMALMAP"); }
            int changed = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.name != "Aldeia_Fundacao" && filter.name != "Santuario_Portal_Base" && filter.name != "Ruina_Base") continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || filter.sharedMesh == null) continue;
                Mesh original = filter.sharedMesh; Material previous = renderer.sharedMaterial;
                Mesh mesh = Own(UnityEngine.Object.Instantiate(original));
                Vector3[] vertices = mesh.vertices; Vector3[] normals = mesh.normals;
                // Meshes whose normal count does not match their vertex count are skipped.
                if (vertices.Length != normals.Length) continue;
                Vector2[] uvs = new Vector2[vertices.Length];
                for (int i = 0; i < uvs.Length; i++)
                {
                    // UVs come from world position relative to RoomCenter and are projected on the
                    // plane facing each vertex normal. Faces with |normal.y| above 0.7 use X/Z,
                    // and other faces use Z/Y or X/Y depending on which horizontal axis dominates.
                    // Dividing by 2.5 repeats the stone every 2.5 m, so a top-face point at offset
                    // (5, 1.25) in X/Z gets UV (2, 0.5).
                    Vector3 position = filter.transform.TransformPoint(vertices[i]) - RoomCenter;
                    Vector3 direction = filter.transform.TransformDirection(normals[i]);
                    uvs[i] = Mathf.Abs(direction.y) > .7f ? new Vector2(position.x, position.z) / 2.5f :
                             Mathf.Abs(direction.x) > Mathf.Abs(direction.z) ? new Vector2(position.z, position.y) / 2.5f :
                             new Vector2(position.x, position.y) / 2.5f;
                }
                mesh.uv = uvs; mesh.RecalculateTangents();
                try { filter.sharedMesh = mesh; renderer.sharedMaterial = material; ++changed; }
                catch { filter.sharedMesh = original; renderer.sharedMaterial = previous; throw; }
            }
            Logger.LogMessage("[AcabamentoCidade] Fundacoes:" + changed + " acabamentos de pedra2.5m;volumes e apoio intactos.");
        }
        /// <summary>
        /// Creates one visual-only 120×120 m quad, 2 cm below RoomCenter, with no collider. UVs
        /// from -15 to 15 tile the stone material 30 times across it, once every 4 m, until
        /// FinishCentralPaving replaces them.
        /// </summary>
        private void CreateUnifiedCityPaving(Material stone)
        {
            Mesh mesh = Own(new Mesh { name = "Piso_Central_Continuo" });
            mesh.vertices = new[] { new Vector3(-60f, -0.02f, -60f), new Vector3(-60f, -0.02f, 60f), new Vector3(60f, -0.02f, 60f), new Vector3(60f, -0.02f, -60f) };
            // Vertices 0, 1, 2 run clockwise seen from above, so Unity draws the upward face and
            // RecalculateNormals points it up.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.uv = new[] { new Vector2(-15f, -15f), new Vector2(-15f, 15f), new Vector2(15f, 15f), new Vector2(15f, -15f) };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            GameObject carrier = new GameObject("Laje_Cidade_Continua"); carrier.transform.SetParent(_roomRoot.transform, false); carrier.transform.position = RoomCenter;
            carrier.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = carrier.AddComponent<MeshRenderer>(); renderer.sharedMaterial = stone; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Logger.LogMessage("[SalaPreta] Piso visual:225 pecas substituidas por1 mesh/2 triangulos; colisao preservada.");
        }
    }
}
