/*
 * Sets up native characters and the stone district of the custom room while the target scene stays
 * active. Three coroutines poll every half second with Resources.FindObjectsOfTypeAll and match
 * characters by UID or by lowercased names. They then teleport each match and attach visibility,
 * height and dialogue components, stopping when their targets are handled or the scene changes.
 * The builder methods parent the objects they create under _roomRoot, and that parent is how the
 * ground raycasts, the layer copy and the NavMesh source filter tell room geometry apart from
 * native scenery.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Places one character at native ground below ReturnPosition and first writes that spot
        /// into the other plugin's caller definition, so both hold the same position. If no ground
        /// is found or the definition can't be updated, the character is left alone and the search
        /// repeats half a second later.
        /// </summary>
        IEnumerator PlaceTutorialDevota()
        {
            // The loop ends when the scene changes, so the coroutine ends quietly if the character
            // never appears or never initializes.
            while (SceneManager.GetActiveScene().name == TargetScene)
            {
                foreach (Character character in Resources.FindObjectsOfTypeAll<Character>())
                {
                    // FindObjectsOfTypeAll also returns inactive objects, which is why the match
                    // is activated explicitly further down.
                    if (character == null || character.UID.ToString() != "codex.character.devota_cierzo_copy_09" || !character.Initialized) continue;

                    // Busca o chão nativo abaixo do ponto de retorno. Filhos da sala são
                    // ignorados, assim o colisor de transição não pode ser usado como chão da Devota.
                    Vector3 target = ReturnPosition;
                    // The ray starts 15 units above the target and travels 35, so it accepts
                    // floors from 15 above to 20 below ReturnPosition; triggers are ignored.
                    RaycastHit[] candidates = Physics.RaycastAll(target + Vector3.up * 15f, Vector3.down, 35f, ~0, QueryTriggerInteraction.Ignore);
                    // RaycastAll gives hits in no set order. Sorting by distance from the top
                    // makes the first accepted hit the highest usable surface.
                    Array.Sort(candidates, (a, b) => a.distance.CompareTo(b.distance));
                    bool grounded = false;
                    foreach (RaycastHit hit in candidates)
                    {
                        // A normal.y below 0.55 rejects slopes steeper than about 57 degrees, and
                        // any collider under a Character is rejected so no NPC is used as a floor.
                        if (hit.normal.y < 0.55f || hit.collider.GetComponentInParent<Character>() != null) continue;
                        if (hit.collider.transform.IsChildOf(_roomRoot.transform)) continue;
                        // Keeps a 0.10 clearance above the hit point.
                        target.y = hit.point.y + 0.10f;
                        grounded = true;
                        break;
                    }

                    // Both checks must pass; otherwise this character is skipped and the whole
                    // scan runs again after the wait.
                    if (!grounded || !SetTutorialCallerPosition(character.UID.ToString(), target)) continue;

                    character.gameObject.SetActive(true);
                    // A zero yaw turns the character to face world +Z.
                    character.Teleport(target, Quaternion.Euler(0f, 0f, 0f));
                    Logger.LogMessage("[SalaPreta] Devota do tutorial alinhada ao chao nativo em " + FormatVector(target));
                    // Stops after the first character that is placed, so any later object with the
                    // same UID is not touched.
                    yield break;
                }

                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Uses reflection on the other assembly's plugin type. It returns true when a static array
        /// field whose element type is named CallerDefinition holds an element whose Uid equals
        /// uid; that element's Position field is overwritten. It returns false when the type can't
        /// be resolved, such as when that assembly isn't loaded, or when nothing matches.
        /// </summary>
        bool SetTutorialCallerPosition(string uid, Vector3 position) {
            Type pluginType = Type.GetType("CodexWendigoCaller.Plugin, CodexDevotaCierzoCopy");
            if (pluginType == null) return false;
            foreach (FieldInfo field in pluginType.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)) {
                // Only the simple type name is compared, so a CallerDefinition from any namespace
                // is accepted.
                if (!field.FieldType.IsArray || field.FieldType.GetElementType().Name != "CallerDefinition") continue;
                // GetValue(null) reads the static field; a null array is skipped.
                Array definitions = field.GetValue(null) as Array;
                if (definitions == null) continue;
                foreach (object definition in definitions) {
                    if (definition == null) continue;
                    FieldInfo uidField = definition.GetType().GetField("Uid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo posField = definition.GetType().GetField("Position", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Definitions without both fields are skipped, and the first element with a
                    // matching Uid is the only one written.
                    if (uidField == null || posField == null || (string)uidField.GetValue(definition) != uid) continue;
                    posField.SetValue(definition, position);
                    return true;
                }
            }
            return false;
        }

        // O Ardan oficial é posicionado no distrito glacial. Sua exibicao
        // e controlada pela visibilidade real da sala.
        IEnumerator AttachNativeSummoner()
        {
            // Warnings use real time, so the 45-second interval ignores Time.timeScale.
            const float waitingLogInterval = 45.0f;
            float nextWaitingLog = Time.realtimeSinceStartup + waitingLogInterval;
            // With the given offsets the NPC stands 20 east, 18 south and 0.42 above
            // IceDistrictCenter.
            Vector3 spawnPosition = IceDistrictCenter + new Vector3(20.0f, 0.42f, -18.0f);
            while (SceneManager.GetActiveScene().name == TargetScene)
            {
                foreach (Character character in Resources.FindObjectsOfTypeAll<Character>())
                {
                    if (character == null || character.gameObject == null) continue;

                    // Joins the display Name and the GameObject name, with null parts treated as
                    // empty, so either one can match a substring test.
                    string code = ((character.Name ?? string.Empty) + " " + (character.name ?? string.Empty)).ToLowerInvariant();
                    // Any character whose combined text contains either fragment qualifies, and
                    // every match is handled in the same pass.
                    if (!code.Contains("ardan") && !code.Contains("invocador da arena")) continue;

                    character.gameObject.SetActive(true);
                    character.Teleport(spawnPosition, Quaternion.Euler(0f, 25f, 0f));

                    // An existing TestSummoner is reused, so repeated passes over the same
                    // character don't stack components.
                    TestSummoner summoner = character.GetComponent<TestSummoner>();
                    if (summoner == null) summoner = character.gameObject.AddComponent<TestSummoner>();
                    // The summoner's spawn point differs from the NPC's own spot: same x offset,
                    // 16 units further north (z -2 instead of -18), and 1 unit up.
                    summoner.SpawnPosition = IceDistrictCenter + new Vector3(20f, 1f, -2f);

                    // These presence checks matter because a character can be handled again on
                    // later passes whenever the dialogue attach returns false.
                    if (character.GetComponent<NativePocketVisibility>() == null)
                        character.gameObject.AddComponent<NativePocketVisibility>().RoomCenter = RoomCenter;
                    if (character.GetComponent<NpcVisualLift>() == null)
                        character.gameObject.AddComponent<NpcVisualLift>().Height = 0.16f;

                    // Only a true result ends the coroutine. On false the character stays active,
                    // and it is teleported again and rechecked every half second.
                    if (ArenaDialogue.Attach(character, summoner))
                    {
                        Logger.LogMessage("[SalaPreta] Ardan instalado no posto glacial de testes com o especime salvo.");
                        yield break;
                    }
                }

                // While nothing has matched, one warning is written per 45 seconds instead of one
                // per poll.
                if (Time.realtimeSinceStartup >= nextWaitingLog)
                {
                    Logger.LogWarning("[SalaPreta] Ardan ainda nao nasceu; mantendo a rotina de conexao ativa.");
                    nextWaitingLog = Time.realtimeSinceStartup + waitingLogInterval;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // Cada habitante usa um NPC nativo; a mod ajusta apenas posição,
        // visibilidade e fala.
        IEnumerator AttachFrozenResidents()
        {
            const float waitingLogInterval = 45.0f;
            float nextWaitingLog = Time.realtimeSinceStartup + waitingLogInterval;
            // Each flag turns true the first time its resident is placed, so that resident is
            // placed once even if several characters match its fragments.
            bool lyraReady = false, orenReady = false, miraReady = false;

            while (SceneManager.GetActiveScene().name == TargetScene)
            {
                foreach (Character character in Resources.FindObjectsOfTypeAll<Character>())
                {
                    if (character == null || character.gameObject == null) continue;

                    string code = ((character.Name ?? string.Empty) + " " + (character.name ?? string.Empty)).ToLowerInvariant();
                    Vector3 spawn; float yaw; string quote;

                    // A resident needs both fragments in its combined name; characters that match
                    // none of the three unfinished residents are skipped.
                    if (!lyraReady && code.Contains("lyra") && code.Contains("gelo"))
                    { spawn = IceDistrictCenter + new Vector3(-14f, 0.42f, -8f); yaw = 74f; quote = "O gelo nao pune a fraqueza. Ele apenas revela o que ja estava quebrado."; lyraReady = true; }
                    else if (!orenReady && code.Contains("oren") && code.Contains("geada"))
                    { spawn = IceDistrictCenter + new Vector3(7f, 0.42f, -5f); yaw = 238f; quote = "Cada camada de geada guarda uma historia. O dificil e sobreviver para le-la."; orenReady = true; }
                    else if (!miraReady && code.Contains("mira") && code.Contains("neve"))
                    { spawn = IceDistrictCenter + new Vector3(-29f, 0.34f, 10f); yaw = 118f; quote = "Quando a neve fica silenciosa, confie no instinto antes de confiar nos olhos."; miraReady = true; }
                    else continue;

                    character.gameObject.SetActive(true);
                    character.Teleport(spawn, Quaternion.Euler(0f, yaw, 0f));

                    if (character.GetComponent<NativePocketVisibility>() == null)
                        character.gameObject.AddComponent<NativePocketVisibility>().RoomCenter = RoomCenter;
                    if (character.GetComponent<NpcVisualLift>() == null)
                        character.gameObject.AddComponent<NpcVisualLift>().Height = 0.16f;

                    // Runs once per resident because its flag was already set in the branch above.
                    FrozenResidentDialogue.Attach(character, quote);
                    Logger.LogMessage("[SalaPreta] Habitante glacial posicionado: " + character.Name);
                }

                // Checked after a full scan, so the coroutine ends only once all three residents
                // have been placed, whichever scan found them.
                if (lyraReady && orenReady && miraReady) yield break;
                if (Time.realtimeSinceStartup >= nextWaitingLog)
                {
                    Logger.LogWarning("[SalaPreta] Habitantes glaciais ainda nao nasceram; mantendo a rotina de acabamento ativa.");
                    nextWaitingLog = Time.realtimeSinceStartup + waitingLogInterval;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Finds the native ground below ReturnPosition and copies its layer onto the non-trigger
        /// colliders under _roomRoot, inactive ones included. This gives room floors and walls the
        /// same collision layer as that ground.
        /// </summary>
        void ApplyNativeGroundLayer()
        {
            int mask = Global.GeneralEnvironmentMask;
            // A zero mask would hit nothing, so it falls back to every layer.
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            // Unlike the ground search for the Devota, room colliders are not excluded here, so
            // the nearest non-trigger hit inside the mask decides which layer is copied.
            if (!Physics.Raycast(ReturnPosition + Vector3.up * 15.0f, Vector3.down, out hit, 35.0f, mask, QueryTriggerInteraction.Ignore))
            {
                Logger.LogWarning("[SalaPreta] Chao nativo nao encontrado para copiar a camada de colisao.");
                return;
            }

            int groundLayer = hit.collider.gameObject.layer;
            Collider[] colliders = _roomRoot.GetComponentsInChildren<Collider>(true);
            int changed = 0;
            foreach (Collider collider in colliders)
            {
                // Trigger colliders keep their own layer; only solid colliders are changed and
                // counted.
                if (collider.isTrigger) continue;
                collider.gameObject.layer = groundLayer;
                changed++;
            }
            Logger.LogMessage("[SalaPreta] Camada de chao nativa aplicada: " + LayerMask.LayerToName(groundLayer) + " (" + groundLayer + "), " + changed + " colisores solidos.");
        }

        // NavMesh próprio para IA, junto da colisão física do cenário.
        IEnumerator BuildIceNavMesh() {
            // Destroy takes effect at the end of a frame, so waiting a frame and then 0.35 seconds
            // means colliders removed in CreateWalkablePlane are gone before sources are
            // collected.
            yield return null;
            yield return new WaitForSeconds(0.35f);
            // Drops any earlier build so repeated runs leave one registered instance.
            RemoveIceNavMesh();

            // The build below reads agent settings at index 0, so at least one must exist.
            if (NavMesh.GetSettingsCount() <= 0) {
                Logger.LogError("[SalaPreta] O jogo nao disponibilizou configuracao de agente para o NavMesh glacial.");
                yield break;
            }

            // Malha cobre a arena vizinha e o distrito próprio.
            Bounds bounds = new Bounds(RoomCenter + Vector3.up * 7.0f, new Vector3(WestFieldWidth, 22f, WestFieldWidth));
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
            List<NavMeshBuildMarkup> markups = new List<NavMeshBuildMarkup>();
            // Layer mask -1 and PhysicsColliders collect collider geometry from every layer, with
            // area 0 as the default; markups stay empty.
            NavMeshBuilder.CollectSources(bounds, -1, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
            // Keeps only sources under _roomRoot and drops those whose object name starts with
            // Campo_Oeste_. Null components are tested first so the later checks never dereference
            // them.
            sources.RemoveAll(source => source.component == null || !source.component.transform.IsChildOf(_roomRoot.transform) || source.component.name.StartsWith("Campo_Oeste_", StringComparison.Ordinal));

            NavMeshBuildSettings settings = NavMesh.GetSettingsByIndex(0);
            // Building at the origin with identity rotation keeps the bounds and sources in world
            // space.
            NavMeshData data = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
            if (data == null) {
                Logger.LogError("[SalaPreta] A construcao do NavMesh glacial retornou nulo.");
                yield break;
            }

            data.name = "Codex_NavMesh_Arena_E_Distrito_Glacial";
            // Both the instance handle and the data are kept so RemoveIceNavMesh can unregister
            // and destroy them later.
            _iceNavMeshInstance = NavMesh.AddNavMeshData(data);
            _iceNavMeshData = data;
            NavMeshHit sample;
            // Each check looks for a walkable point within 3 units; the results are only logged
            // and do not affect the build.
            bool iceWalkable = NavMesh.SamplePosition(IceDistrictCenter + Vector3.up * 0.5f, out sample, 3.0f, NavMesh.AllAreas);
            bool arenaWalkable = NavMesh.SamplePosition(new Vector3(1760.7f, 255.5f, 1775.4f), out sample, 3.0f, NavMesh.AllAreas);
            Logger.LogMessage("[SalaPreta] NavMesh 500x500 construido com " + sources.Count + " fontes. Gelo navegavel=" + iceWalkable + "; arena navegavel=" + arenaWalkable + ".");
        }

        /// <summary>
        /// Works when nothing was built: an invalid instance is skipped, a null asset is ignored,
        /// and both fields are reset.
        /// </summary>
        void RemoveIceNavMesh() {
            if (_iceNavMeshInstance.valid) _iceNavMeshInstance.Remove();
            _iceNavMeshInstance = new NavMeshDataInstance();
            if (_iceNavMeshData != null) Destroy(_iceNavMeshData);
            _iceNavMeshData = null;
        }

        /// <summary>
        /// Unity's plane primitive is 10 by 10 units, so the scale divides by 10; a 40 by 20
        /// request gives a scale of 4 by 2. The mesh collider is replaced by a separate 0.1-thick
        /// box whose top sits exactly at position.y, while the visual plane sits 0.035 lower.
        /// </summary>
        GameObject CreateWalkablePlane(string name, Vector3 position, float width, float depth, Material material)
        {
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Plane);
            visual.name = name;
            // worldPositionStays keeps the world pose while parenting under the room root.
            visual.transform.SetParent(_roomRoot.transform, true);
            visual.transform.position = position - Vector3.up * 0.035f;
            visual.transform.localScale = new Vector3(width / 10.0f, 1.0f, depth / 10.0f);

            Renderer renderer = visual.GetComponent<Renderer>();
            if (renderer != null) { renderer.material = material; renderer.shadowCastingMode = ShadowCastingMode.Off; }
            Collider ownCollider = visual.GetComponent<Collider>();
            // The plane is visual only; collision comes from the separate box created next.
            if (ownCollider != null) Destroy(ownCollider);

            GameObject ground = new GameObject(name + "_Colisor");
            ground.transform.SetParent(_roomRoot.transform, true);
            ground.transform.position = position - Vector3.up * 0.05f;
            BoxCollider collider = ground.AddComponent<BoxCollider>();
            collider.size = new Vector3(width, 0.1f, depth);
            // Returns the visual object; the collider lives on a sibling named with the _Colisor
            // suffix.
            return visual;
        }

        /// <summary>
        /// Adds a box collider with no renderer, so it blocks movement without being seen.
        /// </summary>
        void CreateInvisibleBoundary(string name, Vector3 position, Vector3 size)
        {
            GameObject wall = new GameObject(name);
            wall.transform.SetParent(_roomRoot.transform, true);
            wall.transform.position = position;
            BoxCollider collider = wall.AddComponent<BoxCollider>();
            collider.size = size;
        }

        /// <summary>
        /// Four thin strips centered 246 units from RoomCenter, each 492 long, outline a square 492
        /// units across.
        /// </summary>
        void CreateGroundBoundaryMarks(Material material)
        {
            CreateCube("Marca_Norte", RoomCenter + new Vector3(0f, 0.025f, 246f), new Vector3(492f, 0.03f, 0.18f), material, false);
            CreateCube("Marca_Sul", RoomCenter + new Vector3(0f, 0.025f, -246f), new Vector3(492f, 0.03f, 0.18f), material, false);
            CreateCube("Marca_Leste", RoomCenter + new Vector3(246f, 0.025f, 0f), new Vector3(0.18f, 0.03f, 492f), material, false);
            CreateCube("Marca_Oeste", RoomCenter + new Vector3(-246f, 0.025f, 0f), new Vector3(0.18f, 0.03f, 492f), material, false);
        }

        /// <summary>
        /// Builds the district in this order: paving, winter details, two stone rings of radius 19
        /// and 23, road borders, and then the ruins.
        /// </summary>
        void CreateStoneDistrict(
            Material stoneA,
            Material stoneB,
            Material stoneC,
            Material darkStone,
            Material cyan,
            Material amber,
            Material snow)
        {
            CreateUnifiedCityPaving(stoneB);
            CreateCityWinterDetails(snow, darkStone, amber);
            CreateStoneRing(19f, 56, stoneC);
            CreateStoneRing(23f, 68, darkStone);
            CreateRoadBorders(darkStone, cyan, amber);
            CreateLowRuins(darkStone, stoneB, amber, snow);
        }

        /// <summary>
        /// Walls in a square of half-size 60.4 around RoomCenter. There are five segments: south,
        /// north and west as full sides, and the east side split into z -60.4 to 37 and z 49 to
        /// 60.4. The gap between 37 and 49 is the single 12 m passage.
        /// </summary>
        void CreateDistrictBoundary(Material stoneA, Material stoneB, Material stoneC, Material snow, Material frost)
        {
            Material[] material = { stoneA, stoneB, stoneC };
            // O perímetro deixa uma passagem única de 12 m no lado leste.
            Vector3[] starts = {
                new Vector3(-60.4f, 0f, -60.4f), new Vector3(-60.4f, 0f, 60.4f),
                new Vector3(-60.4f, 0f, -60.4f), new Vector3(60.4f, 0f, -60.4f),
                new Vector3(60.4f, 0f, 49f)
            };
            Vector3[] ends = {
                new Vector3(60.4f, 0f, -60.4f), new Vector3(60.4f, 0f, 60.4f),
                new Vector3(-60.4f, 0f, 60.4f), new Vector3(60.4f, 0f, 37f),
                new Vector3(60.4f, 0f, 60.4f)
            };

            for (int segment = 0; segment < starts.Length; segment++)
            {
                // The segment pieces below are sized from this direction and length; the upper
                // east segment, for example, is 11.4 long.
                Vector3 direction = (ends[segment] - starts[segment]).normalized;
                float length = Vector3.Distance(starts[segment], ends[segment]);
                // LookRotation points local Z along the segment, so the collider's Z size and each
                // stone's Z scale follow the wall's length.
                Quaternion rotation = Quaternion.LookRotation(direction);

                // Um colisor contínuo bloqueia o território; os blocos visíveis por cima
                // preservam a silhueta da muralha sem depender de centenas de barreiras.
                GameObject wallCollider = new GameObject("Mureta_Colisao_" + segment);
                wallCollider.transform.SetParent(_roomRoot.transform, false);
                // Centered at the segment midpoint and raised 0.65, half of the 1.3 collider
                // height, so the collider rests on the floor.
                wallCollider.transform.position = RoomCenter + (starts[segment] + ends[segment]) * 0.5f + Vector3.up * 0.65f;
                wallCollider.transform.rotation = rotation;
                BoxCollider collider = wallCollider.AddComponent<BoxCollider>();
                collider.size = new Vector3(0.7f, 1.3f, length);

                // Splits each segment into sections of about 2 m; a full 120.8 side gives 61
                // sections of about 1.98.
                int sections = Mathf.CeilToInt(length / 2.0f);
                float sectionLength = length / sections;
                for (int section = 0; section < sections; section++)
                {
                    for (int course = 0; course < 3; course++)
                    {
                        Vector3 stonePosition = RoomCenter + Vector3.Lerp(starts[segment], ends[segment], (section + 0.5f) / sections);
                        // Three courses at heights 0.23, 0.58 and 0.93.
                        stonePosition.y += 0.23f + course * 0.35f;
                        // Width steps through 0.72, 0.755 and 0.79 with section % 3, and each
                        // stone is 0.025 shorter than its section, which leaves visible joints.
                        Vector3 stoneScale = new Vector3(0.72f + (section % 3) * 0.035f, 0.33f, sectionLength - 0.025f);
                        // Materials cycle through the three stones by section, course and segment,
                        // and yaw alternates between -1.4, 0 and +1.4 degrees for an uneven look.
                        CreateCube("Mureta_Pedra_" + segment + "_" + course + "_" + section, stonePosition, stoneScale,
                            material[(section + course + segment) % material.Length], false).transform.rotation =
                            rotation * Quaternion.Euler(0f, (section % 3 - 1) * 1.4f, 0f);
                    }

                    // The cap sits at 1.19, and the snow strip above it at 1.305.
                    Vector3 capPosition = RoomCenter + Vector3.Lerp(starts[segment], ends[segment], (section + 0.5f) / sections) + Vector3.up * 1.19f;
                    CreateCube("Mureta_Coroamento", capPosition, new Vector3(0.87f, 0.19f, sectionLength), stoneC, false).transform.rotation = rotation;
                    CreateCube("Mureta_Neve", capPosition + Vector3.up * 0.115f, new Vector3(0.82f, 0.055f, sectionLength - 0.035f), snow, false).transform.rotation = rotation;
                }
            }

            // The markers stand at the four corners and at both sides of the east gap.
            Vector3[] markers = {
                new Vector3(-60.4f, 0f, -60.4f), new Vector3(60.4f, 0f, -60.4f),
                new Vector3(-60.4f, 0f, 60.4f), new Vector3(60.4f, 0f, 60.4f),
                new Vector3(60.4f, 0f, 37f), new Vector3(60.4f, 0f, 49f)
            };
            foreach (Vector3 corner in markers)
            {
                CreateCylinder("Marco_Territorio_Pedra", RoomCenter + corner + Vector3.up * 0.91f,
                    new Vector3(1.05f, 0.91f, 1.05f), stoneB, true);
                CreateCylinder("Marco_Territorio_Capitel", RoomCenter + corner + Vector3.up * 1.76f,
                    new Vector3(1.28f, 0.10f, 1.28f), stoneC, false);
                // Coroamento de neve sobre cada marco.
                CreateSphere("Marco_Territorio_Neve", RoomCenter + corner + Vector3.up * 1.90f,
                    new Vector3(1.25f, 0.24f, 1.25f), snow, false);
            }

            // Faixa externa de neve sem colisão, com contorno externo irregular.
            const int shoulderSegments = 128;
            List<Vector3> shoulderVertices = new List<Vector3>();
            List<Vector2> shoulderUvs = new List<Vector2>();
            List<int> shoulderTriangles = new List<int>();
            // Builds a ribbon around the wall with one inner and one outer vertex per step, for
            // 129 steps.
            for (int segment = 0; segment <= shoulderSegments; segment++)
            {
                float angle = segment * Mathf.PI * 2.0f / shoulderSegments;
                Vector3 unitPerimeter = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Dividing by max(|x|,|z|) moves a circle direction onto a square. At 45 degrees
                // the direction is (0.707, 0.707), so the fit is 0.707 and the inner vertex lands
                // at the corner (60.05, 60.05).
                float unitFit = Mathf.Max(Mathf.Abs(unitPerimeter.x), Mathf.Abs(unitPerimeter.z));
                // Duas ondas leves mantêm o contorno de neve fora do esquadro.
                float outerRadius = 68.5f + Mathf.Sin(angle * 7.0f) * 1.6f + Mathf.Cos(angle * 11.0f) * 0.75f;
                // 60.05 puts the inner edge just inside the wall line at 60.4, so the ribbon runs
                // under the wall.
                Vector3 inner = unitPerimeter * (60.05f / unitFit);
                Vector3 outer = unitPerimeter * (outerRadius / unitFit);

                shoulderVertices.Add(inner);
                shoulderVertices.Add(outer);
                // UVs em metros evitam o alongamento que transformava a transição em faixas.
                shoulderUvs.Add(new Vector2(inner.x, inner.z) / 8.0f);
                shoulderUvs.Add(new Vector2(outer.x, outer.z) / 8.0f);
                // The final step, at 2π, repeats the first position to close the loop; it adds
                // vertices and UVs but no triangles.
                if (segment == shoulderSegments) continue;
                // a and c are inner vertices and b and d are outer ones for this step and the
                // next; the two triangles form a quad between them.
                int a = segment * 2, b = a + 1, c = a + 2, d = a + 3;
                shoulderTriangles.Add(a); shoulderTriangles.Add(b); shoulderTriangles.Add(c);
                shoulderTriangles.Add(b); shoulderTriangles.Add(d); shoulderTriangles.Add(c);
            }
            Mesh shoulderMesh = Own(new Mesh { name = "Neve_Borda_Territorio_Mesh" });
            shoulderMesh.SetVertices(shoulderVertices);
            shoulderMesh.SetUVs(0, shoulderUvs);
            shoulderMesh.SetTriangles(shoulderTriangles, 0);
            shoulderMesh.RecalculateNormals();
            shoulderMesh.RecalculateBounds();

            GameObject shoulder = new GameObject("Neve_Borda_Territorio");
            shoulder.transform.SetParent(_roomRoot.transform, false);
            // Raised 0.045 above RoomCenter.
            shoulder.transform.position = RoomCenter + Vector3.up * 0.045f;
            shoulder.AddComponent<MeshFilter>().sharedMesh = shoulderMesh;
            MeshRenderer shoulderRenderer = shoulder.AddComponent<MeshRenderer>();
            shoulderRenderer.material = snow;
            shoulderRenderer.shadowCastingMode = ShadowCastingMode.Off;
            // Placas de geada no meio da faixa externa cobrem a junção com a muralha.
            for (int crest = 0; crest < 32; crest++)
            {
                // Thirty-two frost patches on a square of half-size 65, which falls between the
                // ribbon's inner and outer edges. The seeds 8200 to 8231 are all different.
                float angle = crest * Mathf.PI * 2.0f / 32f;
                Vector3 unitPerimeter = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 ground = RoomCenter + unitPerimeter * (65.0f / Mathf.Max(Mathf.Abs(unitPerimeter.x), Mathf.Abs(unitPerimeter.z)));
                CreateIrregularGround("Geada_Borda_" + crest, ground + Vector3.up * 0.073f,
                    3.8f, 2.8f, frost, 8200 + crest, false, 13);
            }

            Logger.LogMessage("[SalaPreta] Territorio cercado; passagem unica de 12m para o gelo; faixa externa de neve criada.");
        }

        /// <summary>
        /// Places segments stones around a circle. Each piece is one arc length plus 0.08, so
        /// radius 19 with 56 pieces gives about 2.13 + 0.08 = 2.21.
        /// </summary>
        void CreateStoneRing(float radius, int segments, Material material)
        {
            float length = (2.0f * Mathf.PI * radius) / segments + 0.08f;
            for (int i = 0; i < segments; i++)
            {
                float degrees = i * 360.0f / segments;
                float radians = degrees * Mathf.Deg2Rad;
                Vector3 position = RoomCenter + new Vector3(
                    Mathf.Sin(radians) * radius,
                    0.015f,
                    Mathf.Cos(radians) * radius - 0.5f);
                GameObject stone = CreateCube("Aro_Pedra", position, new Vector3(0.55f, 0.05f, length), material, false);
                // The yaw uses the same angle that placed the stone.
                stone.transform.rotation = Quaternion.Euler(0f, degrees, 0f);
            }
        }

        void CreateRoadBorders(Material stone, Material cyan, Material amber)
        {
            // The curbs come in pairs mirrored across x = 0: the entrance pair at z -37 and the
            // final pair at z 38.
            CreateCube("Calcada_Entrada_E", RoomCenter + new Vector3(-6.2f, 0.04f, -37.0f), new Vector3(0.7f, 0.08f, 38f), stone, false);
            CreateCube("Calcada_Entrada_D", RoomCenter + new Vector3(6.2f, 0.04f, -37.0f), new Vector3(0.7f, 0.08f, 38f), stone, false);
            CreateCube("Luz_Caminho_E", RoomCenter + new Vector3(-5.8f, 0.09f, -37.0f), new Vector3(0.08f, 0.03f, 37f), cyan, false);
            CreateCube("Luz_Caminho_D", RoomCenter + new Vector3(MechanicalArenaWallHeight, 0.09f, -37.0f), new Vector3(0.08f, 0.03f, 37f), cyan, false);
            CreateCube("Calcada_Final_E", RoomCenter + new Vector3(-11.0f, 0.04f, 38.0f), new Vector3(0.8f, 0.08f, 33f), stone, false);
            CreateCube("Calcada_Final_D", RoomCenter + new Vector3(11.0f, 0.04f, 38.0f), new Vector3(0.8f, 0.08f, 33f), stone, false);
            CreateCube("Luz_Final_Caminho", RoomCenter + new Vector3(0f, 0.09f, 44.0f), new Vector3(20f, 0.03f, 0.1f), amber, false);
        }

        /// <summary>
        /// Builds four ruin sites at mirrored positions. Odd sites get a taller left wall and a
        /// shorter right one: i = 1 gives side 3.5 and low 3.4, while i = 0 gives 2.4 and 4.2.
        /// </summary>
        void CreateLowRuins(Material wall, Material stone, Material amber, Material snow)
        {
            Vector3[] bases = {
                new Vector3(-39.0f, 0f, -31.0f), new Vector3(39.0f, 0f, -31.0f),
                new Vector3(-43.0f, 0f, 25.0f), new Vector3(43.0f, 0f, 25.0f)
            };
            // Loaded once before the loop; when it succeeds, every site gets a residence instead
            // of eroded walls.
            bool hasResidence = TryLoadCentralResidenceAssets();
            for (int i = 0; i < bases.Length; i++)
            {
                Vector3 b = RoomCenter + bases[i];
                float side = 2.4f + (i % 2) * 1.1f;
                float low = 4.2f - (i % 2) * 0.8f;

                // Base larga para que a ruína pareça parte do gelo, não uma caixa solta.
                CreateCube("Ruina_Base", b + new Vector3(0f, 0.22f, 0f), new Vector3(13f, 0.44f, 9f), stone, true);
                if (hasResidence)
                {
                    // The residence sits on top of the 0.44 base, and continue skips the walls and
                    // trim for this site.
                    CreateCentralResidence(i, b + Vector3.up * 0.44f);
                    continue;
                }
                // Wall seeds are offset by site (20700+i, 20800+i, 20900+i), so each wall on each
                // site gets its own seed.
                CreateErodedWall("Ruina_Parede_E", b, new[] {
                    new Vector3(-5.4f, 0.44f, -3.8f), new Vector3(-5.9f, 0.44f, -2.2f),
                    new Vector3(-6.1f, 0.44f, 0f), new Vector3(-5.9f, 0.44f, 2f),
                    new Vector3(-5.4f, 0.44f, 3.8f)
                }, side, wall, snow, 20700 + i);
                CreateErodedWall("Ruina_Parede_D", b, new[] {
                    new Vector3(5.4f, 0.44f, -0.8f), new Vector3(5.9f, 0.44f, 0.6f),
                    new Vector3(6.1f, 0.44f, 2.2f), new Vector3(5.5f, 0.44f, 3.8f)
                }, low, wall, snow, 20800 + i);
                CreateErodedWall("Ruina_Fundo", b, new[] {
                    new Vector3(-5.4f, 0.44f, 3.8f), new Vector3(-3.5f, 0.44f, 4.2f),
                    new Vector3(-1.7f, 0.44f, 4.5f), new Vector3(0.4f, 0.44f, 4.3f),
                    new Vector3(2.7f, 0.44f, 4.5f), new Vector3(5.5f, 0.44f, 3.8f)
                }, 2.3f, wall, snow, 20900 + i);
                CreateCube("Ruina_Faixa", b + new Vector3(0f, 0.47f, -4.1f), new Vector3(11f, 0.05f, 0.12f), amber, false);
            }

            // The portico stands at z -55, inside the south wall at -60.4. Its 15.2-wide top spans
            // x -7.6 to 7.6, matching the outer faces of the 1.2-wide pillars at ±7.
            CreateCube("Portico_E", RoomCenter + new Vector3(-7.0f, 3.0f, -55.0f), new Vector3(1.2f, 6.0f, 1.2f), wall, true);
            CreateCube("Portico_D", RoomCenter + new Vector3(7.0f, 3.0f, -55.0f), new Vector3(1.2f, 6.0f, 1.2f), wall, true);
            CreateCube("Portico_Topo", RoomCenter + new Vector3(0f, 5.6f, -55.0f), new Vector3(15.2f, 1.0f, 1.2f), stone, true);
        }

        void CreateDistrictLights()
        {
            Vector3[] lampPositions = {
                new Vector3(-38f, 5f, -18f), new Vector3(38f, 5f, -18f),
                new Vector3(-38f, 5f, 28f), new Vector3(38f, 5f, 28f),
                new Vector3(0f, 5f, -48f), new Vector3(0f, 5f, 48f)
            };
            for (int i = 0; i < lampPositions.Length; i++)
            {
                // The first four lamps, at the side ruins, use a pale grey-blue, and the last two,
                // on the north–south axis, use a stronger blue.
                Color color = i < 4 ? new Color(0.620f, 0.720f, 0.780f) : new Color(0.250f, 0.620f, 0.860f);
                CreateLight("Luz_Distrito_" + i, RoomCenter + lampPositions[i], color, 32f, 0.95f);
            }
        }
    }
}
