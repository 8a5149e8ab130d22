/*
 * Builds a walled-off valley of scenery and spawns one guardian per fixed lot in the scene
 * "OCK_codexfendacitadel". Awake makes one Slot per lot and creates SideLoader character templates
 * once packs are loaded. Update polls every half second: it starts the Build coroutine once the
 * ground is ready, then spawns at most one lot per poll when a local player comes near and the
 * ground there is free. Create spawns the character, waits for it to be ready, places it, then
 * adds the external model and its combat component. Every coroutine captures _generation, and
 * Cleanup increments it, so work from an earlier scene stops touching current state; RegionPlan
 * and RoadGeometry hold the static layout and placement maths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexValePrismatico
{
    [BepInPlugin("codex.outward.vale.prismatico", "Codex - Vale Prismatico e Estradas", "1.0.0")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("codex.outward.sala.preto.teste", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("codex.outward.fenda.hostil", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this plugin; static
        /// Report reaches the logger through it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// One Slot per RegionPlan.Lots entry, in the same order; created once and reused across
        /// scene reloads, with Cleanup resetting the spawned state.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// A cached prefab that Unity has destroyed compares equal to null, so Prefab reloads it
        /// instead of returning it.
        /// </summary>
        private readonly Dictionary<Kind, GameObject> _prefabs = new Dictionary<Kind, GameObject>();
        /// <summary>
        /// Only bundles that Prefab loaded from disk go here; bundles found already loaded are used
        /// but never unloaded by this plugin.
        /// </summary>
        private readonly List<AssetBundle> _ownedBundles = new List<AssetBundle>();
        private readonly WorldGround _ground = new WorldGround();
        private EnvironmentBuilder _environment;
        private GameObject _root;
        /// <summary>
        /// While true, Update starts neither another build nor any spawn.
        /// </summary>
        private bool _building;
        /// <summary>
        /// Keeps spawning serial: Update starts no new Create while one is still waiting for its
        /// character to become ready.
        /// </summary>
        private bool _creating;
        /// <summary>
        /// Incremented only by Cleanup; coroutines compare their captured copy to this and stop
        /// when it differs.
        /// </summary>
        private int _generation;
        private float _scan;
        /// <summary>
        /// Earliest realtime for the next build attempt: set 10 s ahead on every attempt and 30 s
        /// ahead after a failed build.
        /// </summary>
        private float _retryBuild;
        private void Awake()
        {
            Instance = this;
            foreach (Lot lot in RegionPlan.Lots) _slots.Add(new Slot { Lot = lot });
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += SceneLoaded;
            // Covers packs that finished loading before this plugin subscribed; Prepare skips
            // slots that already have a template, so running it from both paths creates each
            // template once.
            if (SL.PacksLoaded)
            {
                Prepare();
            }
            Report("Inicio", "1.0.0;320x420m;9 guardioes/3variantes+Regente1400HP;estradas5ramos;cenario independente,pisos existentes preservados.");
        }

        private void Prepare()
        {
            foreach (Slot slot in _slots)
            {
                if (slot.Template != null) continue;
                Lot lot = slot.Lot;
                // Each guardian has no save, no equipment (IDs of -1), no regeneration, protection
                // or barrier, impact resist 100 and nine zero damage resistances; health comes
                // from the lot, for example 1400 for the regent.
                SL_Character template = new SL_Character
                {
                    UID = "codex.character.vale.prismatico.v1." + lot.Id,
                    Name = lot.Name,
                    SaveType = CharSaveType.None,
                    SceneToSpawn = "",
                    DestroyOnDeath = false,
                    StartingPose = Character.SpellCastType.NONE,
                    Scale = Vector3.one, // escala 1 aprovada
                    StartSheathed = true,
                    Faction = Character.Factions.CorruptionSpirit,
                    CharacterVisualsData = new SL_Character.VisualData(), // sem visual nativo
                    Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1,
                    Boots_ID = -1, Backpack_ID = -1, Health = lot.Health,
                    HealthRegen = 0, Protection = 0, Barrier = 0, ImpactResist = 100,
                    Damage_Resists = new float[9], LootableOnDeath = false, DropWeapons = false, DropPouchContents = false
                };
                // Update spawns nothing for a slot whose Template is still null, so the template
                // is stored only after it has been applied.
                template.ApplyTemplate();
                slot.Template = template;
            }
        }

        /// <summary>
        /// Gates both Update and NearestPlayer: nothing runs outside this scene, before the
        /// managers exist, while loading or while gameplay is paused.
        /// </summary>
        private static bool Playable()
        {
            return SceneManager.GetActiveScene().name == "OCK_codexfendacitadel"
                && (UnityEngine.Object)CharacterManager.Instance != null
                && (UnityEngine.Object)NetworkLevelLoader.Instance != null
                && NetworkLevelLoader.Instance.IsOverallLoadingDone
                && !NetworkLevelLoader.Instance.IsGameplayPaused;
        }

        private void Update()
        {
            if (!Playable() || Time.realtimeSinceStartup < _scan) return;
            // Limits the work below to one pass every 0.5 s of real time.
            _scan = Time.realtimeSinceStartup + 0.5f;
            if ((UnityEngine.Object)_root == null && !_building && Time.realtimeSinceStartup >= _retryBuild)
            {
                // Pushing the retry time before calling Refresh means a failed Refresh waits 10 s
                // before trying again.
                _retryBuild = Time.realtimeSinceStartup + 10f;
                if (_ground.Refresh()) StartCoroutine(Build(_generation));
                else Report("Piso", "Aguardando cidade completa/64setores;nao cria piso substituto.");
            }
            // Ticks once the builder exists, including while Build is still stepping through it.
            if ((UnityEngine.Object)_environment != null) _environment.Tick();
            // Spawning waits for a finished build and an idle Create, and is skipped on a client
            // that is in a room but is not the master.
            if ((UnityEngine.Object)_root == null || _building || _creating || PhotonNetwork.isNonMasterClientInRoom) return;
            foreach (Slot slot in _slots)
            {
                // Lot coordinates are offsets from WorldGround.Origin; a slot activates only when
                // a local player is within 155 units of this point.
                Vector3 reservationCenter = WorldGround.Origin + new Vector3(slot.Lot.Point.X, 0, slot.Lot.Point.Z);
                if (slot.Template == null || slot.Complete || Time.realtimeSinceStartup < slot.Retry || (UnityEngine.Object)NearestPlayer(reservationCenter, 155, false) == null) continue;
                Vector3 point; Collider collider;
                // Clearance and needed space by kind: regent 1 and 3.8, stone 0.7 and 2.65, both
                // wolf kinds 0.65 and 1.4.
                float clearance = slot.Lot.Kind == Kind.Regent ? 1f : slot.Lot.Kind == Kind.Stone ? 0.7f : 0.65f;
                float need = slot.Lot.Kind == Kind.Regent ? 3.8f : slot.Lot.Kind == Kind.Stone ? 2.65f : 1.4f;
                if (!_ground.Free(slot.Lot.Point, clearance, need, out point, out collider))
                {
                    // A lot without free ground is skipped for 15 s, and the loop moves on to the
                    // next lot.
                    slot.Retry = Time.realtimeSinceStartup + 15f;
                    Report(slot.Lot.Id, "AGUARDANDO lote livre/apoio real;sem teleport de locomocao.");
                    continue;
                }
                StartCoroutine(Create(slot, point, _generation));
                break; // um spawn por varredura evita picos de carga e NavMesh
            }
        }

        /// <summary>
        /// The builder's steps are advanced by hand because C# forbids yield return inside a try
        /// that has a catch; each MoveNext is wrapped on its own so a throwing step is logged and
        /// stops the build.
        /// </summary>
        private IEnumerator Build(int generation)
        {
            _building = true;
            try
            {
                // The root owns all scenery and the EnvironmentBuilder, so destroying it in
                // Cleanup removes the whole build at once.
                _root = new GameObject("Codex_Vale_Prismatico_Root");
                SceneManager.MoveGameObjectToScene(_root, SceneManager.GetActiveScene());
                _environment = _root.AddComponent<EnvironmentBuilder>();
                _environment.Initialize(_ground);
            }
            catch (Exception exception) { Logger.LogError(exception); Cleanup(); yield break; }
            IEnumerator<object> steps = _environment.Build().GetEnumerator();
            bool failed = false;
            // Stops stepping as soon as Cleanup has changed the generation.
            while (generation == _generation)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception exception) { Logger.LogError("[ValePrisma] Cenario isolado falhou:" + exception); failed = true; break; }
                if (!more) break;
                yield return steps.Current;
            }
            steps.Dispose();
            // After a Cleanup, the flags are already reset, so this coroutine must not write them
            // again.
            if (generation != _generation) yield break;
            _building = false;
            // Cleanup leaves _retryBuild alone, so the 30 s delay set after it holds.
            if (failed) { Cleanup(); _retryBuild = Time.realtimeSinceStartup + 30f; yield break; }
            Report("Cenario", "PRONTO;" + _environment.Summary + ";sem alterar cidade/nav/portais/saves. Combate aguardando aproximacao.");
        }

        /// <summary>
        /// Lookup order: this plugin's cache, then any loaded bundle holding the asset path
        /// (compared ignoring case), then a bundle file beside the plugin DLL. Regent, the last
        /// branch, uses the forest colossus model; failures throw IOException, which Create
        /// catches.
        /// </summary>
        private GameObject Prefab(Kind kind)
        {
            GameObject cached; if (_prefabs.TryGetValue(kind, out cached) && cached != null) return cached;
            string model = kind == Kind.Stone ? "ExternalStoneGolem" : kind == Kind.Ember ? "ExternalFireWolf" : kind == Kind.Tide ? "ExternalIceWolf" : "ExternalForestColossus";
            string asset = "Assets/Generated/" + model + ".prefab";
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                string found = null; foreach (string name in bundle.GetAllAssetNames()) if (string.Equals(name, asset, StringComparison.OrdinalIgnoreCase)) { found = name; break; }
                if (found == null) continue;
                cached = bundle.LoadAsset<GameObject>(found); if (cached != null) { _prefabs[kind] = cached; return cached; }
            }
            string bundleFile = kind == Kind.Stone ? "externalstonegolem" : kind == Kind.Ember ? "externalelementalwolf" : kind == Kind.Tide ? "externalicewolf" : "externalforestcolossus";
            string directory = Path.GetDirectoryName(Info.Location); string bundlePath = Path.Combine(directory, bundleFile);
            AssetBundle own = AssetBundle.LoadFromFile(bundlePath); if (own == null) throw new IOException("Modelo aprovado indisponivel:" + bundleFile);
            // A bundle loaded here is recorded before its asset is checked, so it is still
            // unloaded on destroy if the prefab is missing.
            _ownedBundles.Add(own); cached = own.LoadAsset<GameObject>(asset); if (cached == null) throw new IOException("Prefab indisponivel:" + asset); _prefabs[kind] = cached; return cached;
        }

        /// <summary>
        /// Spawns at 0.04 units above the surface, polls Ready every 0.25 s for up to 25 s, waits 2
        /// s more, then finishes setup. Any exception clears the slot and delays it 15 s; after a
        /// generation change it just stops, since Cleanup has already reset _creating.
        /// </summary>
        private IEnumerator Create(Slot slot, Vector3 surface, int generation)
        {
            _creating = true;
            try
            {
                // Loading the model first makes a missing prefab fail before any character is
                // spawned.
                Prefab(slot.Lot.Kind);
                slot.Body = slot.Template.Spawn(surface + Vector3.up * 0.04f);
                if (slot.Lot.Kind == Kind.Stone) slot.Body.gameObject.AddComponent<CodexGolemExterno.InvisibleReceiver>();
                else if (slot.Lot.Kind == Kind.Ember) slot.Body.gameObject.AddComponent<CodexLobosElementais.InvisibleReceiver>();
                else if (slot.Lot.Kind == Kind.Tide) slot.Body.gameObject.AddComponent<CodexLoboGelo.InvisibleReceiver>();
                else slot.Body.gameObject.AddComponent<CodexColossoFloresta.InvisibleReceiver>();
            }
            catch (Exception exception) { Logger.LogError(exception); Clear(slot); slot.Retry = Time.realtimeSinceStartup + 15f; _creating = false; yield break; }
            float until = Time.realtimeSinceStartup + 25f; // contrato plugin->animator->hitboxes->vida
            while (generation == _generation && slot.Body != null && !Ready(slot.Body) && Time.realtimeSinceStartup < until) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(2f);
            if (generation != _generation) yield break;
            try
            {
                if (slot.Body == null || !Ready(slot.Body)) throw new InvalidOperationException("Receptor nao inicializou");
                // Wolves and golems get yaw (X + Z) % 360, which keeps the sign in C#: quartzo_sul
                // gives -2140 + -135 = -2275, and -2275 % 360 = -115 degrees. The regent always
                // faces 90.
                Quaternion rotation = Quaternion.Euler(0, slot.Lot.Kind == Kind.Regent ? 90 : (slot.Lot.Point.X + slot.Lot.Point.Z) % 360, 0);
                slot.Body.Teleport(surface + Vector3.up * 0.04f, rotation); // unica posicao de criacao; combate nao teleporta
                slot.Body.Invincible = false; slot.Body.QuestInvicibility = false; slot.Body.QuestNonTargetable = false; // bloqueavel
                slot.Body.Stats.SetHealth(slot.Lot.Health); // estatistica aprovada obrigatoria
                // The body and the model are separate objects: the model is instantiated at the
                // same position and rotation and painted by the scenery builder.
                slot.Actor = UnityEngine.Object.Instantiate(Prefab(slot.Lot.Kind), surface + Vector3.up * 0.04f, rotation); slot.Actor.name = "ValePrisma_" + slot.Lot.Id; _environment.Paint(slot.Actor, slot.Lot.Kind);
                // The golem runs on the Vale's route: its players, opponents, damage zone and log.
                if (slot.Lot.Kind == Kind.Stone) { CodexGolemExterno.StoneEnemy golem = slot.Actor.AddComponent<CodexGolemExterno.StoneEnemy>(); golem.NearestPlayer = (p, r) => NearestPlayer(p, r, r <= 40f); golem.NearestOpponent = CodexFendaHostil.SummonCombat.NearestOpponent; golem.CanDamage = CodexFendaHostil.SummonCombat.CanDamage; golem.Message = s => Report("Quartzo", s); golem.Initialize(slot.Body); }
                else if (slot.Lot.Kind == Kind.Ember) slot.Actor.AddComponent<CodexLobosElementais.WolfEnemy>().Initialize(slot.Body);
                else if (slot.Lot.Kind == Kind.Tide) slot.Actor.AddComponent<CodexLoboGelo.WolfEnemy>().Initialize(slot.Body);
                else slot.Actor.AddComponent<CodexColossoFloresta.ForestEnemy>().Initialize(slot.Body);
                // Set only after every step succeeded; Update skips complete slots, so each lot
                // spawns once per build.
                slot.Complete = true;
                Report(slot.Lot.Id, "PRONTO " + slot.Lot.Name + ";vida=" + slot.Lot.Health + ";pos=" + surface + ";TAB nativo;contato bloqueavel;sem drops.");
            }
            catch (Exception exception) { Logger.LogError(exception); Clear(slot); slot.Retry = Time.realtimeSinceStartup + 15f; }
            _creating = false;
        }

        /// <summary>
        /// A character counts as ready once stats and animator exist and it has at least one
        /// hitbox.
        /// </summary>
        private static bool Ready(Character body)
        {
            return body.Stats != null && body.Animator != null && body.Hitboxes != null && body.Hitboxes.Length > 0;
        }

        /// <summary>
        /// Static cache shared by all callers, including the golem callbacks; it is refilled at
        /// most every 0.1 s.
        /// </summary>
        private static List<Character> _players = new List<Character>(); private static float _playerScan = -1;
        internal static Character NearestPlayer(Vector3 point, float radius, bool combat = false)
        {
            if (!Playable()) return null;
            // One wide search, 1500 units around a point 1000 units west of the origin, stands in
            // for every query made in the next 0.1 s.
            if (Time.realtimeSinceStartup >= _playerScan) { _playerScan = Time.realtimeSinceStartup + 0.1f; _players.Clear(); CharacterManager.Instance.FindCharactersInRange(WorldGround.Origin + new Vector3(-1000f, 0, 0), 1500f, ref _players); }
            // Squared distances avoid square roots; starting at radius squared with <= returns the
            // nearest player within the radius, or null.
            Character nearest = null; float distance = radius * radius;
            foreach (Character character in _players)
            {
                // Only living local players above y 220 count.
                if (character == null || !character.IsLocalPlayer || !character.Alive || character.transform.position.y < 220f) continue;
                // In combat mode the player must also be where AllowsDamage holds; the golem
                // callback sets this for radii up to 40.
                if (combat && !AllowsDamage(character.transform.position)) continue;
                float candidate = (character.transform.position - point).sqrMagnitude;
                if (candidate <= distance) { distance = candidate; nearest = character; }
            }
            return nearest;
        }
        internal static bool AllowsDamage(Vector3 point)
        {
            // The point must be above y 220 and inside the region widened by 25 units: a local x
            // of -2230 passes, since MinX - 25 is -2235.
            return point.y > 220f && RegionPlan.InRegion(point.x - WorldGround.Origin.x, point.z - WorldGround.Origin.z, 25f);
        }

        internal static void Report(string id, string text)
        {
            // Any message starting with "ATIVO:" is replaced by one fixed text.
            if (text.StartsWith("ATIVO:", StringComparison.Ordinal)) text = "ATIVO:rig/IA externos aprovados;vida e posicao autoritativas no PRONTO do lote.";
            if ((UnityEngine.Object)Instance != null) Instance.Logger.LogMessage("[ValePrisma:" + id + "] " + text);
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a single-mode load tears everything down; additive loads keep the current
            // build.
            if (mode == LoadSceneMode.Single) Cleanup();
        }

        private void Clear(Slot slot)
        {
            if (slot.Actor != null) UnityEngine.Object.Destroy(slot.Actor);
            if (slot.Body != null) CustomCharacters.DestroyCharacterRPC(slot.Body);
            // Retry is left unchanged, so callers set the delay they want.
            slot.Actor = null; slot.Body = null; slot.Complete = false;
        }

        private void Cleanup()
        {
            // Incrementing first invalidates every captured generation, even for coroutines that
            // StopAllCoroutines does not reach.
            _generation++;
            StopAllCoroutines();
            // Retry 0 lets every lot spawn as soon as the next build finishes.
            foreach (Slot slot in _slots) { Clear(slot); slot.Retry = 0; }
            // Deactivating first hides the scenery at once, because Destroy only takes effect at
            // the end of the frame.
            if ((UnityEngine.Object)_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            // _scan = 0 lets the next Update run its body immediately.
            _root = null; _environment = null; _ground.Clear(); _building = false; _creating = false; _scan = 0;
            _playerScan = -1; _players.Clear();
        }

        /// <summary>
        /// Unhooks the events before Cleanup, then unregisters templates and unloads only bundles
        /// this plugin loaded, including objects loaded from them.
        /// </summary>
        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= SceneLoaded;
            Cleanup();
            foreach (Slot slot in _slots) if (slot.Template != null) slot.Template.Unregister();
            foreach (AssetBundle bundle in _ownedBundles) if (bundle != null) bundle.Unload(true);
            _ownedBundles.Clear(); _prefabs.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Per-lot runtime state: Body is the SideLoader character that holds stats and hitboxes,
        /// Actor is the external model with its combat component, and Retry is the realtime before
        /// which Update skips the lot.
        /// </summary>
        private sealed class Slot
        {
            internal Lot Lot;
            internal SL_Character Template;
            internal Character Body;
            internal GameObject Actor;
            internal bool Complete;
            internal float Retry;
        }
    }

    /// <summary>
    /// A position on the ground plane, as x and z relative to WorldGround.Origin.
    /// </summary>
    internal struct Point
    {
        internal readonly float X, Z;
        internal Point(float x, float z) { X = x; Z = z; }
    }

    internal enum Kind { Stone, Ember, Tide, Regent }

    /// <summary>
    /// Health by kind: regent 1400, stone 360, ember 260, tide 300. Reservation is the keep-out
    /// radius used by the placement tests: 52 for regent and stone, 42 for both wolf kinds.
    /// </summary>
    internal sealed class Lot
    {
        internal readonly string Id, Name;
        internal readonly Kind Kind;
        internal readonly Point Point;
        internal Lot(string id, string name, Kind kind, float x, float z) { Id = id; Name = name; Kind = kind; Point = new Point(x, z); }
        internal float Health { get { return Kind == Kind.Regent ? 1400 : Kind == Kind.Stone ? 360 : Kind == Kind.Ember ? 260 : 300; } } // HP autoritativo unico
        internal float Reservation { get { return Kind == Kind.Regent ? 52 : Kind == Kind.Stone ? 52 : 42; } }
    }

    internal static class RegionPlan
    {
        /// <summary>
        /// The region is the rectangle x -2210 to -1890 by z -210 to 210, 320 by 420 units, centred
        /// on (-2050, 0).
        /// </summary>
        internal const float MinX = -2210f, MaxX = -1890f, MinZ = -210f, MaxZ = 210f, CenterX = -2050f, CenterZ = 0f, ArenaRadius = 34f, RoadWidth = 4.6f;
        internal const int LightBudget = 8;
        /// <summary>
        /// Ten lots: three each of stone, ember and tide, plus the regent at the region centre.
        /// </summary>
        internal static readonly Lot[] Lots = new[]
        {
            new Lot("quartzo_sul", "Sentinela de Quartzo", Kind.Stone, -2140f,-135f),
            new Lot("quartzo_oeste", "Sentinela de Quartzo", Kind.Stone, -2140f,-55f),
            new Lot("quartzo_norte", "Sentinela de Quartzo", Kind.Stone, -2150f,120f),
            new Lot("brasa_sul", "Sabueso das Brasas", Kind.Ember, -2010f,-145f),
            new Lot("brasa_leste", "Sabueso das Brasas", Kind.Ember, -1945f,-120f),
            new Lot("brasa_ruinas", "Sabueso das Brasas", Kind.Ember, -1955f,-35f),
            new Lot("mare_norte", "Lobo da Mare Mineral", Kind.Tide, -2110f,155f),
            new Lot("mare_cristal", "Lobo da Mare Mineral", Kind.Tide, -2025f,150f),
            new Lot("mare_leste", "Lobo da Mare Mineral", Kind.Tide, -1940f,125f),
            new Lot("regente", "Regente do Prisma", Kind.Regent, -2050f,0f)
        };
        internal static float Distance(Point a, Point b) { float x = a.X - b.X, z = a.Z - b.Z; return (float)Math.Sqrt(x * x + z * z); }
        internal static float SegmentDistance(Point p, Point a, Point b)
        {
            // Projects p onto segment a-b and clamps t to [0, 1]; a segment with squared length
            // under 0.001 is treated as point a. Example: p (5,3), a (0,0), b (10,0) gives l =
            // 100, t = 0.5, closest point (5,0), distance 3.
            float x = b.X - a.X, z = b.Z - a.Z, l = x * x + z * z, t = l < 0.001f ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * x + (p.Z - a.Z) * z) / l));
            return Distance(p, new Point(a.X + t * x, a.Z + t * z));
        }
        /// <summary>
        /// A positive margin widens the rectangle and a negative one shrinks it.
        /// </summary>
        internal static bool InRegion(float x, float z, float margin = 0f) { return x >= MinX - margin && x <= MaxX + margin && z >= MinZ - margin && z <= MaxZ + margin; }
        internal static bool PropAllowed(Point p, float radius)
        {
            // Shrinking by radius + 3 keeps the whole prop inside: with radius 6, x must lie in
            // [-2201, -1899].
            if (!InRegion(p.X, p.Z, -radius - 3f)) return false;
            // The prop's radius is added to each lot's reservation and to the 6-unit road
            // clearance.
            foreach (Lot lot in Lots) if (Distance(p, lot.Point) < lot.Reservation + radius) return false;
            foreach (Point[] road in Roads) for (int i = 1; i < road.Length; i++) if (SegmentDistance(p, road[i - 1], road[i]) < 6f + radius) return false;
            return true;
        }
        /// <summary>
        /// Rejects points inside fixed keep-out zones: two boxes, a circle, then circles with their
        /// own radii, then anything within 4.2 of the first road and, inside the region, within a
        /// lot's reservation plus 2.
        /// </summary>
        internal static bool RoadPostAllowed(Point p)
        {
            if (Math.Abs(p.X + 450f) < 51f && Math.Abs(p.Z - 45f) < 40f) return false;
            if (Math.Abs(p.X + 850f) < 70f && Math.Abs(p.Z + 76f) < 75f) return false;
            if (Distance(p, new Point(-1800f, 78f)) < 46f) return false;
            Point[] nodes = { new Point(-888f, -90f), new Point(-845f, -68f), new Point(-869f, -27f), new Point(-760f, -146f), new Point(-950f, -111f), new Point(-945f, -4f), new Point(-765f, 16f), new Point(-675f, -61f), new Point(-1060f, -54f), new Point(-1050f, -176f), new Point(-1160f, 24f), new Point(-585f, -151f) };
            for (int i = 0; i < nodes.Length; i++)
            {
                // Node indices 1, 3 and 8 use 53, indices 6 and 10 use 45, and the rest use 43.
                float clearance = i == 1 || i == 3 || i == 8 ? 53f : i == 6 || i == 10 ? 45f : 43f;
                if (Distance(p, nodes[i]) < clearance) return false;
            }
            Point[] elevation = { new Point(-1465f, -168f), new Point(-1572f, -86f), new Point(-1468f, -58f), new Point(-1562f, -184f), new Point(-1420f, -112f), new Point(-1508f, -206f), new Point(-1582f, -144f) };
            foreach (Point node in elevation) if (Distance(p, node) < 32f) return false;
            Point[] islands = { new Point(-1540f, -130f), new Point(-1400f, -149f), new Point(-1480f, -219f), new Point(-1494f, -39f) };
            foreach (Point node in islands) if (Distance(p, node) < 18f) return false;
            Point[] ramps = { new Point(52f, 43f), new Point(-28f, 38f), new Point(-43f, -5.1f), new Point(-15f, 38f), new Point(108f, 54f), new Point(129f, 57f), new Point(93f, 72f), new Point(97f, 72f), new Point(101f, 68f) };
            foreach (Point node in ramps) if (Distance(p, node) < 7f) return false;
            Point[] certificationTraffic = { new Point(-1529f, -94f), new Point(-1487f, -94f), new Point(-1510f, -77f), new Point(-1505f, -116f) };
            foreach (Point node in certificationTraffic) if (Distance(p, node) < 3f) return false;
            Point[] environmentReturn = { new Point(-1800f, 100f), new Point(-80f, 17f), new Point(-400f, 55f) };
            foreach (Point node in environmentReturn) if (Distance(p, node) < 3f) return false;
            Point[] start = Roads[0]; for (int i = 1; i < start.Length; i++) if (SegmentDistance(p, start[i - 1], start[i]) < 4.2f) return false;
            if (InRegion(p.X, p.Z)) foreach (Lot lot in Lots) if (Distance(p, lot.Point) < lot.Reservation + 2f) return false;
            return true;
        }
        /// <summary>
        /// Five polylines in origin-relative coordinates; roads two to five begin at a vertex of an
        /// earlier road, and the third one ends at the regent's lot (-2050, 0).
        /// </summary>
        internal static readonly Point[][] Roads = new[]
        {
            new[] { new Point(45,43), new Point(66,43), new Point(68,66), new Point(-75,66), new Point(-165,66), new Point(-198,43), new Point(-218,43), new Point(-248,43), new Point(-280,45), new Point(-340,45), new Point(-390,45), new Point(-405,49.5f), new Point(-432,49.5f), new Point(-440,45) },
            new[] { new Point(-400,45), new Point(-400,105), new Point(-525,105), new Point(-680,90), new Point(-790,45), new Point(-850,-38) },
            new[] { new Point(-790,45), new Point(-880,135), new Point(-1110,170), new Point(-1250,170), new Point(-1640,170), new Point(-1800,160), new Point(-1870,135), new Point(-1895,50), new Point(-1930,12), new Point(-1990,0), new Point(-2050,0) },
            new[] { new Point(-1250,170), new Point(-1335,75), new Point(-1360,-85), new Point(-1440,-124), new Point(-1493,-124) },
            new[] { new Point(-1640,170), new Point(-1650,125), new Point(-1725,-5), new Point(-1800,-5), new Point(-1800,25) }
        };
        internal static Point[] NatureSites()
        {
            // The fixed seed makes the sites identical on every run and for every player.
            List<Point> sites = new List<Point>(); System.Random rng = new System.Random(20261010);
            for (int attempts = 0; attempts < 12000 && sites.Count < 32; attempts++)
            {
                // Candidates fall in x -2200 to -1900 and z -200 to 200, 10 units inside each
                // edge.
                Point candidate = new Point(MinX + 10 + (float)rng.NextDouble() * 300, MinZ + 10 + (float)rng.NextDouble() * 400);
                if (!PropAllowed(candidate, 6f)) continue;
                bool separated = true; foreach (Point old in sites) if (Distance(candidate, old) < 15f) { separated = false; break; }
                if (separated) sites.Add(candidate);
            }
            // Exactly 32 sites are needed; if 12000 attempts do not yield them, this throws.
            if (sites.Count != 32) throw new InvalidOperationException("Insufficient reserved scenery lots");
            return sites.ToArray();
        }
    }

    internal struct SurfacePoint
    {
        internal float X, Y, Z;
        internal SurfacePoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    internal static class RoadGeometry
    {
        /// <summary>
        /// Cross product of a-b with a-p: positive when p lies to the left of the edge seen from a.
        /// </summary>
        private static float Side(Point a, Point b, SurfacePoint p) { return (b.X - a.X) * (p.Z - a.Z) - (b.Z - a.Z) * (p.X - a.X); }
        /// <summary>
        /// Clips triangle a-b-c to the rectangle of the strip from-to with the given width, one
        /// edge at a time, interpolating Y as well. The result may be empty, including for a
        /// zero-length strip. Example: from (0,0), to (10,0), width 4 gives the rectangle x 0..10,
        /// z -2..2.
        /// </summary>
        internal static List<SurfacePoint> Clip(SurfacePoint a, SurfacePoint b, SurfacePoint c, Point from, Point to, float width)
        {
            float x = to.X - from.X, z = to.Z - from.Z, length = (float)Math.Sqrt(x * x + z * z);
            if (length < 0.0001f) return new List<SurfacePoint>();
            // Half-width normal to the left of the direction; the corners are listed so the inside
            // lies on the positive side of each edge.
            float nx = -z / length * width / 2f, nz = x / length * width / 2f;
            Point[] faces = { new Point(from.X - nx, from.Z - nz), new Point(to.X - nx, to.Z - nz), new Point(to.X + nx, to.Z + nz), new Point(from.X + nx, from.Z + nz) };
            List<SurfacePoint> area = new List<SurfacePoint> { a, b, c };
            for (int face = 0; face < 4 && area.Count > 0; face++)
            {
                List<SurfacePoint> next = new List<SurfacePoint>(); Point pa = faces[face], pb = faces[(face + 1) % 4];
                SurfacePoint previous = area[area.Count - 1]; float previousSide = Side(pa, pb, previous);
                foreach (SurfacePoint current in area)
                {
                    float currentSide = Side(pa, pb, current);
                    // The small tolerance keeps vertices lying on an edge inside.
                    bool previousInside = previousSide >= -0.00001f, currentInside = currentSide >= -0.00001f;
                    if (previousInside != currentInside)
                    {
                        // Fraction where the side value crosses zero: previousSide 2 and
                        // currentSide -6 give t = 2 / 8 = 0.25, clamped to [0, 1].
                        float t = Math.Max(0, Math.Min(1, previousSide / (previousSide - currentSide)));
                        next.Add(new SurfacePoint(previous.X + (current.X - previous.X) * t, previous.Y + (current.Y - previous.Y) * t, previous.Z + (current.Z - previous.Z) * t));
                    }
                    if (currentInside) next.Add(current);
                    previous = current; previousSide = currentSide;
                }
                area = next;
            }
            return area;
        }
    }
}
