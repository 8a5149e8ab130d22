/*
 * Spawns and maintains eight turrets in an elevated arena of one scene, each backed by a temporary
 * SideLoader character. ArenaCatalog derives the specs and the combat cylinder, and ArenaPlacement
 * validates the floor under each spot. ArenaPlayerCandidates shares one character search per frame
 * across all proximity queries. Plugin.Update starts at most one Create coroutine at a time, for a
 * slot near a local player. Create spawns an invisible body, waits for it to initialise, then
 * attaches visuals and a TurretController. Cleanup bumps a slot's generation so a running Create
 * abandons its work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CodexCombat;
using SideLoader;
using SideLoader.Model;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace CodexTorretaRunica
{
    public static class ArenaCatalog
    {
        /// <summary>
        /// The centre and AttackRadius define the horizontal extent of the combat cylinder.
        /// BeamRange replaces each base spec's range.
        /// </summary>
        public const float CenterX = -17.0f;
        public const float CenterZ = 1874.7f;
        public const float AttackRadius = 40.0f;
        public const float BeamRange = 50.0f;

        /// <summary>
        /// Builds a side-0 and a side-1 column of four turrets from base specs 0, 2, 3 and 4,
        /// stored at index side*4+row. X is -1832 or -1768, and Z is 78 plus the depth: 57, 71, 85
        /// or 99. Only id, name, position and range differ from the base spec.
        /// </summary>
        private static TurretSpec[] Create()
        {
            TurretSpec[] specs = new TurretSpec[8];
            int[] baseSpecs = { 0, 2, 3, 4 };
            float[] depths = { -21f, -7f, 7f, 21f };
            for (int side = 0; side < 2; side++)
            {
                for (int row = 0; row < 4; row++)
                {
                    TurretSpec source = TurretCatalog.All[baseSpecs[row]];
                    string sideName = side == 0 ? "oeste" : "leste";
                    specs[side * 4 + row] = new TurretSpec(
                        source.Id + "_" + sideName,
                        source.Name + " - " + sideName,
                        -1800f + (side == 0 ? -32f : 32f), 78f + depths[row],
                        source.Health, BeamRange,
                        source.Damage, source.Impact, source.Warning, source.Fire, source.Cooldown,
                        source.Element, source.Status, source.Buildup, source.Shape, source.Scale,
                        source.Red, source.Green, source.Blue);
                }
            }
            return specs;
        }

        public static readonly TurretSpec[] All = Create();

        /// <summary>
        /// Heights 200 to 280 are inclusive and the horizontal distance may be at most 40. For
        /// x=-49, z=1853.7 the squared distance is 1024+441=1465, under 1600, so that point passes.
        /// </summary>
        public static bool IsCombatPosition(float x, float y, float z)
        {
            float dx = x - CenterX;
            float dz = z - CenterZ;
            return y >= 200f && y <= 280f && dx * dx + dz * dz <= AttackRadius * AttackRadius;
        }
    }

    static class ArenaPlacement
    {
        internal const string FloorName = "CampoMecanico_Arena_Piso";

        internal static bool TrySurface(Vector3 position, out Vector3 surface, out Collider support)
        { string reason; return TrySurface(position, out surface, out support, out reason); }

        /// <summary>
        /// Succeeds only when all of these hold: the named floor has an enabled, active collider; a
        /// downward ray from height 280 hits it within 35 units; the hit is above 200; and the
        /// floor layer is in the environment mask. The ray is tested against that collider alone,
        /// so other geometry cannot intercept it. On failure, surface keeps the input, support is
        /// null and reason names the failed check.
        /// </summary>
        internal static bool TrySurface(Vector3 position, out Vector3 surface, out Collider support, out string reason)
        {
            surface = position; support = null; reason = null;
            GameObject floor = GameObject.Find(FloorName);
            Collider collider = floor == null ? null : floor.GetComponent<Collider>();
            if (collider == null)
            {
                reason = "Piso da arena ausente";
                return false;
            }
            if (!collider.enabled || !collider.gameObject.activeInHierarchy)
            {
                reason = "Piso da arena inativo";
                return false;
            }
            Ray ray = new Ray(new Vector3(position.x, 280f, position.z), Vector3.down);
            RaycastHit hit;
            if (!collider.Raycast(ray, out hit, 35f)) { reason = "Ray sem contato com piso da arena em " + position; return false; }
            if (hit.point.y <= 200f)
            {
                reason = "Piso abaixo da area elevada";
                return false;
            }
            int layer = collider.gameObject.layer;
            if ((Global.GeneralEnvironmentMask & 1 << layer) == 0) { reason = "Camada piso=" + layer + " fora da mascara ambiente=" + Global.GeneralEnvironmentMask; return false; }
            surface = hit.point;
            support = collider;
            return true;
        }

        internal static bool SpotClear(Vector3 floor, Collider support)
        { string reason; return SpotClear(floor, support, out reason); }

        /// <summary>
        /// Checks a capsule with sphere centres 1.5 and 3.2 above the floor and radius 1.15, so it
        /// spans 0.35 to 4.35 above the floor. Triggers are ignored. Any environment collider other
        /// than the support blocks the spot.
        /// </summary>
        internal static bool SpotClear(Vector3 floor, Collider support, out string reason)
        {
            reason = null;
            if (support == null) { reason = "Sem apoio validado"; return false; }
            Vector3 bottom = floor + Vector3.up * 1.5f;
            Vector3 top = floor + Vector3.up * 3.2f;
            Collider[] blockers = Physics.OverlapCapsule(
                bottom, top, 1.15f, Global.GeneralEnvironmentMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < blockers.Length; i++)
            {
                Collider blocker = blockers[i];
                if (blocker == null || blocker == support) continue;
                reason = "Corpo bloqueado por " + blocker.gameObject.name +
                    " acima do pisoY=" + floor.y;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds characters found within 256 of a point at height 255 over the arena centre, refreshed
    /// once per frame. The returned list is reused, so callers must finish with it before the next
    /// query and still filter by their own radius.
    /// </summary>
    sealed class ArenaPlayerCandidates
    {
        static readonly Vector3 Center = new Vector3(ArenaCatalog.CenterX, 255f, ArenaCatalog.CenterZ);
        CharacterManager _manager;
        internal List<Character> Query(Vector3 point, float radius)
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) { Reset(); return _arena; }
            // A sphere reaching past the cached one gets its own search. A turret 38.3 from the
            // centre with radius 150 sums to 188.3 and uses the cache. A point 200 away with
            // radius 60 sums to 260 and falls back.
            if ((point - Center).magnitude + radius > 256f) { _fallback.Clear(); manager.FindCharactersInRange(point, radius, ref _fallback); return _fallback; }
            // Refilled on the first query of each frame, or whenever CharacterManager.Instance is
            // a different object than at the last fill.
            if (_frame != Time.frameCount || _manager != manager)
            {
                _arena.Clear();
                manager.FindCharactersInRange(Center, 256f, ref _arena);
                _manager = manager; _frame = Time.frameCount;
            }
            return _arena;
        }
        /// <summary>
        /// Frame -1 forces a refill on the next query.
        /// </summary>
        internal void Reset() { _frame = -1; _manager = null; _arena.Clear(); _fallback.Clear(); }
        List<Character> _arena = new List<Character>();
        List<Character> _fallback = new List<Character>();
        int _frame = -1;
    }

    [BepInPlugin("codex.outward.arena.torretas", "Codex - Oito Torretas da Arena", "1.1.0")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("codex.outward.sala.preto.teste", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.arena.torretas";
        internal const string Uid = "codex.character.arena.torreta";

        /// <summary>
        /// Per-turret state. Generation counts Cleanup calls so an older Create can tell it is
        /// stale. Creating marks an active Create. Visited means setup finished and the slot is not
        /// spawned again. NextAttempt and NextWarning are realtime thresholds for retries and
        /// throttled log lines.
        /// </summary>
        sealed class Slot
        {
            internal TurretSpec Spec;
            internal SL_Character Template;
            internal Character Body;
            internal GameObject Field;
            internal bool Creating;
            internal bool Visited;
            internal int Generation;
            internal float NextAttempt;
            internal float NextWarning;
            /// <summary>
            /// The spec offset is shifted by (1783, 1796.7) at height 255. Spec (-1832, 57) lands
            /// at (-49, 255, 1853.7), which is 32 along -x and 21 along -z from the arena centre.
            /// </summary>
            internal Vector3 Position { get { return new Vector3(1783f + Spec.X, 255f, 1796.7f + Spec.Z); } }
        }

        internal static Plugin Instance;
        static readonly ArenaPlayerCandidates Candidates = new ArenaPlayerCandidates();
        ConfigEntry<KeyboardShortcut> _reset;
        ConfigEntry<bool> _detailed;
        Slot[] _slots;
        internal bool Detailed
        {
            get { return _detailed != null && _detailed.Value; }
        }

        void Awake()
        {
            Instance = this;
            _detailed = Config.Bind("Diagnostico", "Detalhado", false, "Registra cada disparo/acerto; desligado reduz escrita de log. Spawn,destruicao e erros sempre registrados.");
            _slots = new Slot[ArenaCatalog.All.Length];
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] = new Slot { Spec = ArenaCatalog.All[i] };
            _reset = Config.Bind("Teste", "Recriar", new KeyboardShortcut(KeyCode.F10), "Recria apenas a torreta mais proxima (ate15m), sem alterar as outras.");
            // Templates are prepared now if packs are already loaded, or later when they load.
            // PrepareTemplates skips slots that already have a template, so each slot registers
            // once.
            SL.OnPacksLoaded += PrepareTemplates;
            SceneManager.sceneLoaded += SceneLoaded;
            if (SL.PacksLoaded) PrepareTemplates();
            Logger.LogMessage("[ArenaTorretas] 1.1.0: feixes NonAlloc com fallback seguro,busca compartilhada por frame,oito torretas,quatro por lateral;alcance50m. F10 recria a mais proxima ate15m.");
        }

        void PrepareTemplates()
        {
            foreach (Slot slot in _slots)
            {
                if (slot.Template != null) continue;
                TurretSpec spec = slot.Spec;
                // A temporary, unsaved character with a per-slot UID suffix, no equipment and no
                // loot. It has zero damage resistances and full impact resistance.
                SL_Character clone = new SL_Character
                {
                    UID = Uid + "." + spec.Id,
                    Name = spec.Name,
                    SaveType = CharSaveType.Temporary,
                    SceneToSpawn = "",
                    DestroyOnDeath = false,
                    StartingPose = Character.SpellCastType.NONE,
                    Scale = Vector3.one,
                    StartSheathed = true,
                    Faction = Character.Factions.CorruptionSpirit,
                    CharacterVisualsData = new SL_Character.VisualData(),
                    Weapon_ID = -1,
                    Shield_ID = -1,
                    Helmet_ID = -1,
                    Chest_ID = -1,
                    Boots_ID = -1,
                    Backpack_ID = -1,
                    Health = spec.Health,
                    HealthRegen = 0.0f,
                    Protection = 0.0f,
                    Barrier = 0.0f,
                    ImpactResist = 100.0f,
                    Damage_Resists = new float[9],
                    LootableOnDeath = false,
                    DropWeapons = false,
                    DropPouchContents = false
                };
                clone.ApplyTemplate();
                slot.Template = clone;
                Message(spec.Name, "Template temporario registrado: " + clone.UID + "; vida=" + spec.Health);
            }
        }

        void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored. A single-mode load stops every running Create, clears
            // the cache and tears down each slot, resetting Visited and NextAttempt so turrets are
            // rebuilt when a player comes near.
            if (mode != LoadSceneMode.Single)
                return;
            StopAllCoroutines();
            Candidates.Reset();
            foreach (Slot slot in _slots)
            {
                Cleanup(slot);
                slot.Visited = false;
                slot.NextAttempt = 0f;
            }
        }

        void Update()
        {
            // Non-master clients in a Photon room never spawn turrets.
            if (PhotonNetwork.isNonMasterClientInRoom) return;
            Scene scene = SceneManager.GetActiveScene();
            if (scene.name != "OCK_codexfendacitadel" || CharacterManager.Instance == null) return;
            if (_reset.Value.IsDown())
            {
                // F10 picks the slot whose nearest local player within 15 units is closest. A
                // player with a focused menu is skipped, and a slot mid-creation is left alone.
                Slot nearest = null;
                float closest = 15f * 15f;
                foreach (Slot candidate in _slots)
                {
                    Character character = NearestPlayer(candidate.Position, 15f);
                    if (character == null) continue;
                    if (character.CharacterUI != null && character.CharacterUI.IsMenuFocused) continue;
                    float distance = (character.CenterPosition - candidate.Position).sqrMagnitude;
                    if (distance < closest) { nearest = candidate; closest = distance; }
                }
                if (nearest != null && !nearest.Creating)
                {
                    Message(nearest.Spec.Name, "Recriacao solicitada por F10.");
                    Cleanup(nearest); nearest.Visited = false; nearest.NextAttempt = 0f;
                }
            }
            // While any slot is creating, nothing new starts. At most one slot starts per frame,
            // taken in catalogue order.
            foreach (Slot current in _slots)
                if (current.Creating) return;
            foreach (Slot slot in _slots)
            {
                // A slot is due when it has a template, is not built, its retry time has passed
                // and a local player is within 150 units.
                if (slot.Template == null || slot.Visited || Time.realtimeSinceStartup < slot.NextAttempt ||
                    NearestPlayer(slot.Position, 150f) == null) continue;
                StartCoroutine(Create(slot, slot.Generation));
                return;
            }
        }

        IEnumerator Create(Slot slot, int generation)
        {
            slot.Creating = true;
            Vector3 surface;
            Collider support;
            string localReason;
            // A missing floor or blocked spot retries after 2 seconds. The waiting message is
            // logged at most once per 15 seconds.
            if (!ArenaPlacement.TrySurface(slot.Position, out surface, out support, out localReason) ||
                !ArenaPlacement.SpotClear(surface, support, out localReason))
            {
                if (Time.realtimeSinceStartup >= slot.NextWarning)
                {
                    Message(slot.Spec.Name, "Aguardando em local(" + slot.Spec.X + "," + slot.Spec.Z + "): " + localReason);
                    slot.NextWarning = Time.realtimeSinceStartup + 15f;
                }
                slot.NextAttempt = Time.realtimeSinceStartup + 2f;
                slot.Creating = false;
                yield break;
            }
            // Spawn exceptions are logged and handled like a null body, retrying after 5 seconds.
            try { slot.Body = slot.Template.Spawn(surface + Vector3.up * 0.08f); }
            catch (Exception exception) { Logger.LogError("[Torreta:" + slot.Spec.Name + "] Spawn: " + exception); }
            if (slot.Body == null) { slot.NextAttempt = Time.realtimeSinceStartup + 5f; slot.Creating = false; yield break; }
            // Keeps the spawned body invisible; the turret is drawn by the separate Field object.
            slot.Body.gameObject.AddComponent<HiddenDamageReceiver>();
            // Polls every 0.25 seconds, for up to 25 seconds, until stats, animator and hitboxes
            // exist. It stops early if the generation changed or the body was destroyed. A body
            // still incomplete at the deadline is rejected by the throwing check below.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (generation == slot.Generation && slot.Body != null &&
                (slot.Body.Stats == null || slot.Body.Animator == null || slot.Body.Hitboxes == null || slot.Body.Hitboxes.Length == 0))
            {
                if (Time.realtimeSinceStartup > deadline) break;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(2.0f);
            // A changed generation means Cleanup already reset the slot, Creating included, so
            // this run must not touch it.
            if (generation != slot.Generation) yield break;
            if (slot.Body == null) { Cleanup(slot); slot.NextAttempt = Time.realtimeSinceStartup + 5f; yield break; }
            try
            {
                if (slot.Body.Stats == null || slot.Body.Animator == null || slot.Body.Hitboxes == null || slot.Body.Hitboxes.Length == 0)
                    throw new InvalidOperationException("Receptor nativo ainda nao inicializou visual/hitboxes.");
                // The body is moved back onto the checked surface, made damageable and given full
                // health.
                slot.Body.Teleport(surface + Vector3.up * 0.08f, Quaternion.identity);
                slot.Body.Invincible = false;
                slot.Body.QuestInvicibility = false;
                slot.Body.QuestNonTargetable = false;
                slot.Body.Stats.SetHealth(slot.Spec.Health);
                slot.Field = new GameObject("Codex_Arena_Torreta_" + slot.Spec.Id);
                slot.Field.transform.position = surface;
                slot.Field.transform.localScale = Vector3.one * slot.Spec.Scale;
                TurretVisual visual = slot.Field.AddComponent<TurretVisual>();
                visual.Build(support.gameObject.layer, slot.Spec);
                int markers = 0;
                // Places eight markers at 45-degree steps on a 3-unit circle. Each is added only
                // where the floor is found, stored in the Field's local space, and counted for the
                // log.
                for (int markerIndex = 0; markerIndex < 8; markerIndex++)
                {
                    float angle = markerIndex * Mathf.PI * 0.25f;
                    Vector3 marker;
                    if (TrySurface(surface + new Vector3(Mathf.Sin(angle) * 3f, 0, Mathf.Cos(angle) * 3f), out marker))
                    { visual.AddMarker(slot.Field.transform.InverseTransformPoint(marker), markerIndex); markers++; }
                }
                slot.Body.gameObject.AddComponent<TurretController>().Initialize(
                    slot.Body, visual, surface, slot.Spec);
                // Stops Update from rebuilding this slot until a scene load or F10 clears Visited.
                slot.Visited = true;
                Message(slot.Spec.Name, "PRONTA em " + surface + "; apoio=" + support.name + "; camada=" + LayerMask.LayerToName(support.gameObject.layer) + "; marcos=" + markers + "; vida=" + slot.Body.Stats.CurrentHealth + "; alcance=" + slot.Spec.Range + "m.");
            }
            catch (Exception exception) { Logger.LogError("[Torreta:" + slot.Spec.Name + "] Setup sera repetido: " + exception); Cleanup(slot); slot.NextAttempt = Time.realtimeSinceStartup + 5f; }
            slot.Creating = false;
        }

        /// <summary>
        /// Returns the closest alive local player strictly within radius and at height 200 or
        /// above. With combatOnly, the player must also be inside the combat cylinder. The squared
        /// radius bound also discards the extra characters the shared list can hold.
        /// </summary>
        internal static Character NearestPlayer(Vector3 point, float radius, bool combatOnly = false)
        {
            if (CharacterManager.Instance == null) return null;
            List<Character> candidates = Candidates.Query(point, radius);
            Character nearest = null; float closest = radius * radius;
            foreach (Character character in candidates)
            {
                if (character == null || !character.IsLocalPlayer || !character.Alive || character.transform.position.y < 200f) continue;
                if (combatOnly && !AllowsTarget(character)) continue;
                float distance = (character.CenterPosition - point).sqrMagnitude;
                if (distance < closest) { closest = distance; nearest = character; }
            }
            return nearest;
        }

        /// <summary>
        /// Like NearestPlayer, but accepts anything IsPlayerSide accepts, so Player-faction
        /// characters besides the local player qualify. AllowsTarget is always required.
        /// </summary>
        internal static Character NearestOpponent(Vector3 point, float radius)
        {
            if (CharacterManager.Instance == null)
                return null;

            List<Character> candidates = Candidates.Query(point, radius);
            Character nearest = null;
            float closest = radius * radius;
            foreach (Character character in candidates)
            {
                if (!SummonInterop.IsPlayerSide(character) || character.transform.position.y < 200f ||
                    !AllowsTarget(character))
                    continue;
                float distance = (character.CenterPosition - point).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    nearest = character;
                }
            }
            return nearest;
        }

        internal static bool TrySurface(Vector3 position, out Vector3 surface)
        { Collider support; return TrySurface(position, out surface, out support); }

        static bool TrySurface(Vector3 position, out Vector3 surface, out Collider support)
        { return ArenaPlacement.TrySurface(position, out surface, out support); }

        internal static bool AllowsTarget(Character character)
        {
            // Refuses targets outside the arena scene, on non-master clients and when no
            // CharacterManager exists.
            if (character == null || !CombatSceneReady) return false;
            Vector3 p = character.transform.position;
            return ArenaCatalog.IsCombatPosition(p.x, p.y, p.z);
        }

        internal static bool CombatSceneReady
        {
            get
            {
                return CharacterManager.Instance != null && !PhotonNetwork.isNonMasterClientInRoom &&
                    SceneManager.GetActiveScene().name == "OCK_codexfendacitadel";
            }
        }

        internal void Message(string name, string message)
        {
            Logger.LogMessage("[ArenaTorretas:" + name + "] " + message);
        }

        void Cleanup(Slot slot)
        {
            // Bumping Generation makes any running Create for this slot stop at its next check.
            // Visited and NextAttempt are left for callers to reset.
            slot.Generation++;
            if (slot.Body != null) CustomCharacters.DestroyCharacterRPC(slot.Body);
            if (slot.Field != null) Destroy(slot.Field);
            slot.Body = null; slot.Field = null; slot.Creating = false;
        }

        void OnDestroy()
        {
            StopAllCoroutines();
            Candidates.Reset();
            SL.OnPacksLoaded -= PrepareTemplates;
            SceneManager.sceneLoaded -= SceneLoaded;
            if (_slots != null)
                foreach (Slot slot in _slots)
                {
                    Cleanup(slot);
                    // Templates are unregistered only here; scene loads keep them for respawning.
                    if (slot.Template != null) slot.Template.Unregister();
                }
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// Hides every renderer under the spawned body. The child list, inactive renderers included, is
    /// refreshed every 0.1 seconds to catch new ones. Each LateUpdate disables any renderer that is
    /// enabled again.
    /// </summary>
    sealed class HiddenDamageReceiver : MonoBehaviour
    {
        readonly List<Renderer> _renderers = new List<Renderer>();
        float _nextRefresh;
        void LateUpdate()
        {
            if (Time.time >= _nextRefresh)
            {
                GetComponentsInChildren(true, _renderers);
                _nextRefresh = Time.time + 0.1f;
            }
            foreach (Renderer renderer in _renderers)
                if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
