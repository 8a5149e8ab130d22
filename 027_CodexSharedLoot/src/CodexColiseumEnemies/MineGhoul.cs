/*
 * Spawns ghoul enemies at fixed points in two scenes once a local player comes near, and pairs
 * each one with two objects. An invisible SideLoader character body carries stats, hitboxes and
 * death, and a visible prefab actor comes from an asset bundle. Prepare builds one character
 * template per spec after SideLoader packs load. Update checks once per second and starts a Spawn
 * coroutine, and _creating keeps it to one coroutine at a time. Spawn waits for the body to finish
 * initializing, then attaches the NativeEnemy brain and a SurpriseDeathLoot drop to the actor.
 * Cleanup bumps a generation counter on scene changes so that coroutines started earlier stop
 * without finishing their spec.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexColiseumEnemies {
    [BepInPlugin("codex.outward.mine.ghoul", "Codex - Ghouls da Mina e dos Iglus", "0.2.1")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MineGhoulPlugin : BaseUnityPlugin {
        internal const string Region = "OCK_codexfrozenmine";
        internal const string FrostRegion = "OCK_codexfrostoutskirts";
        /// <summary>
        /// Per-enemy spawn data plus live state. An entry spawns at most once until Clear resets
        /// its Spawned flag.
        /// </summary>
        readonly EnemySpec[] _enemies = {
            new EnemySpec(),
            new EnemySpec { Key = "IglooNorth", Name = "Ghoul da Neve",
                Scene = FrostRegion, UID = "codex.character.frost.ghoul.north",
                Point = new Vector3(133f, .45f, 115f) },
            new EnemySpec { Key = "IglooEast", Name = "Ghoul dos Iglus",
                Scene = FrostRegion, UID = "codex.character.frost.ghoul.east",
                Point = new Vector3(178f, .45f, 65f) } };
        /// <summary>
        /// The static Report reads Instance so that static helpers can log through this plugin's
        /// logger. _bundle is loaded on the first spawn attempt and then reused.
        /// </summary>
        internal static MineGhoulPlugin Instance; AssetBundle _bundle;
        /// <summary>
        /// _creating blocks a second spawn while one coroutine runs. _generation invalidates
        /// coroutines started before the last Cleanup. _next is the real time before which Update
        /// does nothing.
        /// </summary>
        bool _creating; int _generation; float _next;

        void Awake() {
            // Prepare is hooked to pack loading and also called directly when packs are already
            // loaded, so templates get built in either order.
            Instance = this; SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += SceneLoaded;
            SceneManager.sceneUnloaded += SceneUnloaded;
            if (SL.PacksLoaded) Prepare();
        }
        void Prepare() {
            // Only specs without a template get one, so a repeated call does not register
            // duplicates.
            foreach (EnemySpec spec in _enemies) if (spec.Template == null) {
                // The body gets no equipment, a temporary save type, the Corrupted faction, nine
                // zero damage resistances and no loot or drops. SceneToSpawn is empty because
                // Spawn places the body by code.
                spec.Template = new SL_Character {
                    UID = spec.UID, Name = spec.Name,
                    SaveType = CharSaveType.Temporary, SceneToSpawn = "",
                    DestroyOnDeath = false, StartingPose = Character.SpellCastType.NONE,
                    Scale = Vector3.one, StartSheathed = true, Faction = Character.Factions.Corrupted,
                    CharacterVisualsData = new SL_Character.VisualData(),
                    Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1,
                    Boots_ID = -1, Backpack_ID = -1, Health = spec.Health,
                    HealthRegen = 0f, Protection = 0f, Barrier = 0f, ImpactResist = 100f,
                    Damage_Resists = new float[9], LootableOnDeath = false, DropWeapons = false,
                    DropPouchContents = false };
                // OnSpawn records which Character the template was applied to. Ready compares this
                // with Body, so a spawn only completes after this template has reached that same
                // body.
                spec.Template.OnSpawn += delegate(Character body, string d) { spec.AppliedBody = body; };
                spec.Template.ApplyTemplate();
            }
        }
        void Update() {
            string scene = SceneManager.GetActiveScene().name;
            // Only the master client (or an offline game) spawns, and only in the two owned scenes
            // after loading has finished and while gameplay is not paused. Failing any of these
            // returns before _next moves, so the check repeats on the next frame.
            if (_creating || Time.realtimeSinceStartup < _next ||
                PhotonNetwork.isNonMasterClientInRoom || !OwnsScene(scene) ||
                CharacterManager.Instance == null || NetworkLevelLoader.Instance == null ||
                !NetworkLevelLoader.Instance.IsOverallLoadingDone ||
                NetworkLevelLoader.Instance.IsGameplayPaused) return;
            // Limits the per-spec scan to once per second of real time, unaffected by time scale.
            _next = Time.realtimeSinceStartup + 1f;
            foreach (EnemySpec spec in _enemies) {
                // A spec is eligible only in its own scene, with a built template, not yet
                // spawned, and with a living local player within 55 units (and 12 units of height)
                // of its point.
                if (spec.Scene != scene || spec.Template == null || spec.Spawned ||
                    NearestPlayer(spec.Point, 55f) == null) continue;
                try {
                    // The bundle file "mineghoul" sits next to the plugin assembly. A failed load
                    // throws, and the catch below logs it and disables this component, which stops
                    // all later spawning.
                    if (_bundle == null) {
                        _bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(Info.Location), "mineghoul"));
                        if (_bundle == null) throw new System.IO.IOException("Ghoul bundle unavailable");
                    }
                    RaycastHit floor;
                    // The cast starts 3 units above the point and reaches 8 units down, so the
                    // floor must lie between 3 above and 5 below. A miss skips this spec until the
                    // next one-second tick.
                    if (!Physics.Raycast(spec.Point + Vector3.up * 3f, Vector3.down, out floor, 8f,
                            Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) continue;
                    // The spawn point sits 0.04 above the hit floor. The current generation is
                    // passed so that Cleanup can invalidate this coroutine.
                    StartCoroutine(Spawn(spec, floor.point + Vector3.up * .04f, _generation));
                } catch (Exception e) { Logger.LogError(e); enabled = false; }
                // Reached only after a coroutine starts or an error is logged, so each tick starts
                // at most one spawn. The earlier continues let the scan move past specs with no
                // floor.
                break;
            }
        }
        System.Collections.IEnumerator Spawn(EnemySpec spec, Vector3 point, int token) {
            // Clearing AppliedBody first means Ready can only succeed after this spawn's own
            // OnSpawn callback.
            _creating = true; spec.AppliedBody = null;
            // The receiver hides every renderer of the native body, so only the prefab actor is
            // seen. If Spawn throws, Body stays null, the wait loop below ends at once and Ready
            // fails afterwards.
            try { spec.Body = spec.Template.Spawn(point); spec.Body.gameObject.AddComponent<MineGhoulInvisibleReceiver>(); }
            catch (Exception e) { Logger.LogError(e); }
            // Polls every 0.25 s, for up to 25 s of real time, until the body is Ready. The loop
            // also stops if Cleanup changes the generation.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (spec.Body != null && token == _generation && !Ready(spec) &&
                   Time.realtimeSinceStartup < deadline) yield return new WaitForSeconds(.25f);
            // A changed generation means Cleanup has already cleared this spec and reset
            // _creating, so the coroutine leaves without touching it.
            if (token != _generation) yield break;
            yield return new WaitForSeconds(.75f);
            if (token != _generation) yield break;
            try {
                if (!Ready(spec)) throw new InvalidOperationException("Ghoul receiver not ready");
                // Clears invincibility and non-targetable flags and sets health back to
                // spec.Health before the actor takes over.
                spec.Body.Invincible = false; spec.Body.QuestInvicibility = false;
                spec.Body.QuestNonTargetable = false; spec.Body.Stats.SetHealth(spec.Health);
                var prefab = _bundle.LoadAsset<GameObject>("Assets/Generated/MineGhoul/Ghoul.prefab");
                if (prefab == null) throw new System.IO.IOException("Ghoul prefab missing");
                // The actor appears at the body's point, turned 180 degrees about the vertical
                // axis.
                spec.Actor = Instantiate(prefab, point, Quaternion.Euler(0f, 180f, 0f));
                spec.Actor.name = "Codex_MineGhoul_" + spec.Key;
                // spec.AllowsDamage is set to the static zone test before brain.Initialize
                // receives the spec.
                NativeEnemy brain = spec.Actor.AddComponent<NativeEnemy>(); spec.AllowsDamage = AllowsDamage; brain.Initialize(spec);
                // The loot component lives on the actor but watches the body for death. Spawned is
                // set only after every step above has succeeded.
                spec.Loot = spec.Actor.AddComponent<CodexSharedLoot.SurpriseDeathLoot>();
                spec.Loot.Initialize(spec.Body, spec.Scene, Report); spec.Spawned = true;
                Report(spec.Name + " pronto em " + point);
            } catch (Exception e) { Logger.LogError(e); Clear(spec); _next = Time.realtimeSinceStartup + 10f; }
            // Reached on both success and failure. The early generation exits skip it because
            // Cleanup has already reset the flag.
            _creating = false;
        }
        /// <summary>
        /// The body must be the one OnSpawn reported, be fully initialized and active in the
        /// hierarchy, and have visuals, stats, an animator and at least one hitbox.
        /// </summary>
        static bool Ready(EnemySpec s) {
            return s.Body != null && s.Body == s.AppliedBody && s.Body.Initialized &&
                s.Body.IsLateInitDone && s.Body.gameObject.activeInHierarchy &&
                s.Body.Visuals != null && s.Body.Stats != null && s.Body.Animator != null &&
                s.Body.Hitboxes != null && s.Body.Hitboxes.Length != 0;
        }
        /// <summary>
        /// Compares squared distances, starting the best at radius squared so nothing beyond radius
        /// is chosen (radius 55 gives 3025). Candidates more than 12 units above or below the point
        /// are skipped. Returns null when none qualifies or the character manager is absent.
        /// </summary>
        internal static Character NearestPlayer(Vector3 point, float radius) {
            if (CharacterManager.Instance == null) return null; Character best = null; float bestDistance = radius * radius;
            foreach (Character candidate in CharacterManager.Instance.Characters.Values)
                if (candidate != null && candidate.IsLocalPlayer && candidate.Alive &&
                    Mathf.Abs(candidate.transform.position.y - point.y) <= 12f) {
                    float distance = (candidate.transform.position - point).sqrMagnitude;
                    if (distance < bestDistance) { best = candidate; bestDistance = distance; } }
            return best;
        }
        static bool OwnsScene(string scene) { return scene == Region || scene == FrostRegion; }
        /// <summary>
        /// Height is ignored. In the mine scene the zone is the rectangle -2 &lt; x &lt; 38, 207
        /// &lt;= z &lt; 254. In the frost scene the zones are circles of radius 22 around the two
        /// igloo points, compared squared against 484. For example, point (150, y, 120) is offset
        /// (17, 5) from the north point, 314 &lt; 484, so it is true. Any other scene returns
        /// false.
        /// </summary>
        internal static bool AllowsDamage(Vector3 point) {
            string scene = SceneManager.GetActiveScene().name;
            if (scene == Region)
                return point.z >= 207f && point.z < 254f &&
                    point.x > -2f && point.x < 38f;
            if (scene != FrostRegion) return false;
            Vector2 north = new Vector2(point.x - 133f, point.z - 115f);
            if (north.sqrMagnitude < 22f * 22f) return true;
            Vector2 east = new Vector2(point.x - 178f, point.z - 65f);
            return east.sqrMagnitude < 22f * 22f;
        }
        /// <summary>
        /// Does nothing when no plugin instance is live.
        /// </summary>
        internal static void Report(string text) { if (Instance != null) Instance.Logger.LogMessage("[MineGhoul] " + text); }
        /// <summary>
        /// A single-mode load replaces every scene, so all enemies are cleared. Additive loads
        /// leave them alone.
        /// </summary>
        void SceneLoaded(Scene scene, LoadSceneMode mode) { if (mode == LoadSceneMode.Single) Cleanup(); }
        void SceneUnloaded(Scene scene) { if (OwnsScene(scene.name)) Cleanup(); }
        /// <summary>
        /// Cancels the loot first so a pending drop stops before the body goes. The actor is
        /// destroyed locally and the body through SideLoader's networked destroy. All live fields
        /// are then reset so the spec can spawn again.
        /// </summary>
        void Clear(EnemySpec s) {
            if (s.Loot != null) s.Loot.Cancel();
            if (s.Actor != null) Destroy(s.Actor);
            if (s.Body != null) SideLoader.CustomCharacters.DestroyCharacterRPC(s.Body);
            s.Actor = null; s.Body = null; s.AppliedBody = null; s.Loot = null; s.Spawned = false;
        }
        void Cleanup() {
            // Raising the generation stops stale coroutines from finishing a spec. Setting _next
            // to 0 lets the next scan run at once.
            _generation++; StopAllCoroutines();
            foreach (EnemySpec spec in _enemies) Clear(spec);
            _creating = false; _next = 0f;
        }
        void OnDestroy() {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= SceneLoaded; SceneManager.sceneUnloaded -= SceneUnloaded;
            // Unhooks events before cleanup. After clearing the specs, each registered template is
            // unregistered. The bundle is unloaded together with the assets loaded from it.
            Cleanup(); foreach (EnemySpec spec in _enemies) if (spec.Template != null) spec.Template.Unregister();
            if (_bundle != null) _bundle.Unload(true); if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// Keeps every renderer under the native body switched off. LateUpdate runs after the frame's
    /// Update calls, so renderers turned back on during Update are off again before drawing.
    /// </summary>
    sealed class MineGhoulInvisibleReceiver : MonoBehaviour {
        readonly List<Renderer> _renderers = new List<Renderer>();
        float _next, _started = -1f;
        void LateUpdate() {
            if (_started < 0f) _started = Time.unscaledTime;
            // Refreshes the renderer list, including inactive children, every 0.15 s during the
            // first 4 seconds and then every second. Renderers added while the body finishes
            // spawning are caught quickly.
            if (Time.unscaledTime >= _next) { GetComponentsInChildren(true, _renderers); _next = Time.unscaledTime + (Time.unscaledTime - _started < 4f ? .15f : 1f); }
            foreach (Renderer renderer in _renderers) if (renderer != null) renderer.enabled = false;
        }
    }
}
