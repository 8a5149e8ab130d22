/*
 * Spawns and runs a custom three-form boss in a single region scene. The plugin registers a
 * SideLoader character template and patches two game methods through Harmony. Each second it polls
 * for a nearby local player in that scene, loads an asset bundle and raycasts for ground at the
 * home point. A spawn coroutine then waits for the native character to finish initializing before
 * it instantiates the visual prefab and attaches a BossReceiver and BossMotor. PhaseVisual shows
 * one of three form children and drives its legacy animations, muzzle positions and a shader
 * cutoff value. A generation counter lets scene changes cancel a pending spawn.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using SideLoader;
using CodexColiseumEnemies;

namespace CodexSteamBoss
{
    /// <summary>
    /// Owns the three form objects under the boss actor and keeps animation speed, pause state and
    /// the current clip consistent across calls.
    /// </summary>
    internal sealed class PhaseVisual
    {
        private readonly GameObject[] _roots;
        private readonly Animation[] _animations;
        private readonly Renderer[][] _skins;
        private readonly MaterialPropertyBlock _block;
        /// <summary>
        /// Indexed as [form, muzzle], with muzzle 0 or 1.
        /// </summary>
        private readonly Transform[,] _muzzles;
        private int _phase;
        private string _clip;
        private bool _paused;
        /// <summary>
        /// Stays 0 until WalkSpeed is first called, and Rate returns it for the Walk clip.
        /// </summary>
        private float _walkRate;

        /// <summary>
        /// The actor holds one child per form (LightAssault, Robot, Cyborg), each with its legacy
        /// Animation, its skin renderers and two muzzles, Muzzle0 and Muzzle1; form 0 starts alone.
        /// </summary>
        internal PhaseVisual(Transform actor)
        {
            // The order of these names fixes the form index used by Switch, Play, Muzzle and
            // Rebuild.
            string[] forms = { "LightAssault", "Robot", "Cyborg" };
            _roots = new GameObject[3]; _animations = new Animation[3]; _skins = new Renderer[3][]; _muzzles = new Transform[3, 2];
            _block = new MaterialPropertyBlock();
            for (int i = 0; i < 3; i++)
            {
                Transform form = actor.Find(forms[i]);
                if (form == null) throw new InvalidOperationException("Regent form missing:" + forms[i]);
                _roots[i] = form.gameObject;
                _animations[i] = form.GetComponentInChildren<Animation>(true);
                _skins[i] = form.GetComponentsInChildren<Renderer>(true);
                // Searches the whole subtree, inactive nodes included; if two nodes share a muzzle
                // name, the last one visited is kept.
                foreach (Transform node in form.GetComponentsInChildren<Transform>(true))
                    if (node.name == "Muzzle0") _muzzles[i, 0] = node; else if (node.name == "Muzzle1") _muzzles[i, 1] = node;
                // Failing here means Play, Muzzle and Pause can index these arrays without null
                // checks.
                if (_animations[i] == null || _muzzles[i, 0] == null || _muzzles[i, 1] == null) throw new InvalidOperationException("Regent form incomplete:" + forms[i]);
            }
            Switch(0);
        }

        internal void Switch(int phase)
        {
            _phase = phase;
            // Only the form at index phase stays active. Phase must be 0 to 2, because Play
            // indexes the arrays with it.
            for (int i = 0; i < 3; i++) _roots[i].SetActive(i == phase);
            _clip = null;
            Play("Idle", true);
        }

        internal void Play(string clip, bool restart = false)
        {
            // Repeated requests for the current clip are ignored unless restart is set, so callers
            // can request a clip every frame without restarting its blend.
            if (_clip == clip && !restart) return;
            _clip = clip;
            Animation a = _animations[_phase];
            // Speed is set before the crossfade so a paused boss starts the clip frozen; for
            // example "Attack1" gets 1.12 and "Walk" gets the stored walk rate.
            a[clip].speed = _paused ? 0f : Rate(clip);
            if (restart) a[clip].time = 0f;
            a.CrossFade(clip, clip.StartsWith("Attack", StringComparison.Ordinal) ? 0.1f : 0.18f);
        }

        internal Vector3 Muzzle(int index)
        {
            return _muzzles[_phase, index].position;
        }

        /// <summary>
        /// Writes to the active form's renderers only. Each existing block is read first so other
        /// per-renderer values survive. Hidden is clamped to 0..1 and mapped to -0.05..1.05, so 0
        /// gives -0.05, 0.5 gives 0.5 and 1 gives 1.05.
        /// </summary>
        internal void Rebuild(float hidden)
        {
            foreach (Renderer r in _skins[_phase])
            {
                r.GetPropertyBlock(_block);
                _block.SetFloat("_PhaseCutoff", Mathf.Lerp(-0.05f, 1.05f, Mathf.Clamp01(hidden)));
                r.SetPropertyBlock(_block);
            }
        }

        internal void Arrival()
        {
            Rebuild(1f);
            Play("Arrival", true);
        }

        private float Rate(string clip)
        {
            if (clip.StartsWith("Attack", StringComparison.Ordinal)) return 1.12f;
            if (clip == "Walk") return _walkRate;
            return 1f;
        }

        internal void WalkSpeed(float speed)
        {
            // For example, speed 1 gives 1.15, speed 2 gives 2.3 clamped to 1.65, and speed 0
            // gives 0.15. A Walk clip that is already playing takes the new rate at once.
            _walkRate = Mathf.Clamp(speed * 1.15f, 0.15f, 1.65f);
            if (_clip == "Walk") _animations[_phase]["Walk"].speed = _paused ? 0f : _walkRate;
        }

        internal void Pause(bool paused)
        {
            // Applies to every state of all three forms, not just the active one; unpausing
            // restores each speed through Rate.
            if (_paused == paused) return;
            _paused = paused;
            foreach (Animation a in _animations)
                foreach (AnimationState state in a)
                    state.speed = paused ? 0f : Rate(state.name);
        }
    }

    [BepInPlugin("codex.outward.steam.regent", "Codex - Regente da Fornalha", "0.2.1")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Region = "OCK_codexsteamdistrict";
        /// <summary>
        /// Centre for both the player proximity check and the ground raycast that places the boss.
        /// </summary>
        internal static readonly Vector3 Home = new Vector3(0f, 0.15f, 84f);
        internal static Plugin Instance;
        /// <summary>
        /// Native character that carries the stats and damage; the visual actor is a separate
        /// object.
        /// </summary>
        internal Character Body;
        internal BossMotor Motor;
        private SL_Character _template;
        /// <summary>
        /// Set by the template's spawn callback; Ready requires it to match Body.
        /// </summary>
        private Character _applied;
        private GameObject _actor;
        private AssetBundle _bundle;
        private Harmony _harmony;
        /// <summary>
        /// Incremented by Cleanup; a spawn coroutine stops once its captured value differs.
        /// </summary>
        private int _generation;
        private bool _creating;
        private bool _spawned;
        private float _retry;

        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony("codex.outward.steam.regent");
            _harmony.Patch(
                AccessTools.Method(typeof(Character), "StartCheckingAiHostility"),
                prefix: new HarmonyMethod(typeof(NativeCombatGuard), "Prefix"));
            // Targets the single-float ReceiveDamage overload so GateDamage can rewrite the
            // incoming amount.
            _harmony.Patch(
                AccessTools.Method(typeof(CharacterStats), "ReceiveDamage", new[] { typeof(float) }),
                prefix: new HarmonyMethod(typeof(Plugin), "GateDamage"));
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += Loaded;
            SceneManager.sceneUnloaded += Unloaded;
            // Covers packs that finished loading before this plugin; Prepare ignores a second
            // call.
            if (SL.PacksLoaded) Prepare();
            Report("Regente0.2.1:" + 3000f.ToString() + "HP totais;LightAssault -> Robot -> Cyborg. Somente " + Region);
        }

        /// <summary>
        /// Harmony passes the original's first argument as __0; because it is by ref, reassigning
        /// it changes the damage applied. The prefix returns void, so the original method still
        /// runs.
        /// </summary>
        private static void GateDamage(CharacterStats __instance, ref float __0)
        {
            Plugin p = Instance;
            // Leaves damage to every other character, and to the boss once its motor reports
            // death, unchanged.
            if (p == null || p.Motor == null || p.Body == null ||
                !ReferenceEquals(__instance, p.Body.Stats) ||
                p.Motor.Dead) return;
            __0 = p.Motor.Gate.Damage(__instance.CurrentHealth, __0);
        }

        private void Prepare()
        {
            if (_template != null) return;
            _template = new SL_Character
            {
                UID = "codex.character.steam.regent",
                Name = "Regente da Fornalha",
                SaveType = CharSaveType.None,
                SceneToSpawn = string.Empty,
                DestroyOnDeath = false,
                StartingPose = Character.SpellCastType.NONE,
                Scale = Vector3.one,
                StartSheathed = true,
                Faction = Character.Factions.Boss,
                CharacterVisualsData = new SL_Character.VisualData(),
                Weapon_ID = -1,
                Shield_ID = -1,
                Helmet_ID = -1,
                Chest_ID = -1,
                Boots_ID = -1,
                Backpack_ID = -1,
                Health = 3000f,
                HealthRegen = 0f,
                Protection = 0f,
                Barrier = 0f,
                ImpactResist = 100f,
                Damage_Resists = new float[9],
                LootableOnDeath = false,
                DropWeapons = false,
                DropPouchContents = false,
            };
            // Records the spawned character and registers it with NativeCombatGuard.
            _template.OnSpawn += (Character c, string data) =>
            {
                _applied = c;
                NativeCombatGuard.Register(c);
            };
            _template.ApplyTemplate();
        }

        private void Update()
        {
            // Clients that are not the room's master never spawn the boss, so only one copy is
            // created per room.
            if (_spawned || _creating || Time.realtimeSinceStartup < _retry ||
                SceneManager.GetActiveScene().name != Region ||
                PhotonNetwork.isNonMasterClientInRoom || Paused()) return;
            // The delay is set before the remaining checks, so a missing player or missing ground
            // is retried at most once per second.
            _retry = Time.realtimeSinceStartup + 1f;
            if (_template == null || LocalPlayer(Home, 44f) == null) return;
            try
            {
                // Loaded from the plugin's own folder once, then kept for later spawns until
                // OnDestroy.
                if (_bundle == null) _bundle = AssetBundle.LoadFromFile(
                    Path.Combine(Path.GetDirectoryName(Info.Location), "steamregent"));
                if (_bundle == null) throw new IOException("steamregent bundle missing");
                RaycastHit hit;
                // The ray runs from 3 units above Home down 6 units, so ground must lie between y
                // -2.85 and 3.15; a miss simply waits for the next retry.
                if (!Physics.Raycast(Home + Vector3.up * 3f, Vector3.down, out hit, 6f,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) return;
                StartCoroutine(Spawn(hit.point + Vector3.up * 0.025f, _generation));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                // Failures back off for 10 seconds instead of 1.
                _retry = Time.realtimeSinceStartup + 10f;
            }
        }

        private IEnumerator Spawn(Vector3 point, int generation)
        {
            // Stops Update from starting a second coroutine while this one runs.
            _creating = true;
            try
            {
                // If this throws, Body may stay null; the wait loop then exits and the Ready check
                // below sends the failure to Clear.
                Body = _template.Spawn(point);
                NativeCombatGuard.Register(Body);
                Body.gameObject.AddComponent<HideNativeBody>();
            }
            catch (Exception ex) { Logger.LogError(ex); }
            // Polls every 0.25 seconds for up to 25 seconds.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (generation == _generation && Body != null && !Ready() && Time.realtimeSinceStartup < deadline)
                yield return new WaitForSeconds(0.25f);
            // Each yield can span a scene change, so the generation is checked again after every
            // wait.
            if (generation != _generation) yield break;
            yield return new WaitForSeconds(0.5f);
            if (generation != _generation) yield break;
            try
            {
                if (!Ready()) throw new InvalidOperationException("Native boss receiver did not initialize");
                // Clears invincibility and targeting flags and resets health to the full 3000.
                Body.Invincible = false;
                Body.QuestInvicibility = false;
                Body.QuestNonTargetable = false;
                Body.Stats.BaseMaxHealth = 3000f;
                Body.Stats.SetHealth(3000f);
                GameObject prefab = _bundle.LoadAsset<GameObject>(
                    "Assets/Generated/SteamBoss/Regent.prefab");
                if (prefab == null) throw new IOException("Regent prefab missing");
                _actor = Instantiate(prefab, point, Quaternion.Euler(0f, 180f, 0f));
                _actor.name = "Codex_Regente_Fornalha";
                // The receiver is created before the motor because the motor is initialized with
                // it.
                BossReceiver receiver = _actor.AddComponent<BossReceiver>();
                receiver.Initialize(Body);
                Motor = _actor.AddComponent<BossMotor>();
                Motor.Initialize(Body, receiver);
                _spawned = true;
                Report("SPAWN_READY " + point.ToString() + ";" + 3000f.ToString() +
                    "HP;3formas;receiver=" + (string)Body.UID);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                Clear();
                _retry = Time.realtimeSinceStartup + 10f;
            }
            // Skipped when Cleanup stops the coroutine, which is why Cleanup also resets this
            // flag.
            _creating = false;
        }

        private bool Ready()
        {
            return Body != null && Body == _applied && Body.Initialized && Body.IsLateInitDone &&
                Body.gameObject.activeInHierarchy && Body.Visuals != null && Body.Stats != null &&
                Body.Animator != null && Body.Hitboxes != null && Body.Hitboxes.Length > 0;
        }

        internal static bool Paused()
        {
            return NetworkLevelLoader.Instance == null ||
                !NetworkLevelLoader.Instance.IsOverallLoadingDone ||
                NetworkLevelLoader.Instance.IsGameplayPaused;
        }

        internal static bool AllowsDamage(Vector3 point)
        {
            return SceneManager.GetActiveScene().name == Region &&
                BossRules.Inside(point.x, point.y, point.z);
        }

        /// <summary>
        /// Returns the nearest living local player strictly inside radius and within 10 units
        /// vertically, or null; with radius 44 the squared limit is 1936.
        /// </summary>
        internal static Character LocalPlayer(Vector3 point, float radius)
        {
            if (CharacterManager.Instance == null) return null;
            Character best = null;
            float bestSq = radius * radius;
            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                if (c == null || !c.Alive || !c.IsLocalPlayer) continue;
                if (Mathf.Abs(c.transform.position.y - point.y) > 10f) continue;
                float sq = (c.transform.position - point).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = c; }
            }
            return best;
        }

        internal static void Report(string message)
        {
            if (Instance != null) Instance.Logger.LogMessage("[SteamRegent] " + message);
        }

        /// <summary>
        /// Only a single-mode load tears the boss down; additive loads leave it in place.
        /// </summary>
        private void Loaded(Scene scene, LoadSceneMode mode)
        { if (mode == LoadSceneMode.Single) Cleanup(); }
        private void Unloaded(Scene scene)
        { if (scene.name == Region) Cleanup(); }

        /// <summary>
        /// Shuts the motor down before its actor is destroyed. The actor is deactivated first
        /// because Destroy is deferred to the end of the frame. Body and _applied are both
        /// unregistered since they can differ.
        /// </summary>
        private void Clear()
        {
            if (Motor != null) Motor.Shutdown();
            Motor = null;
            if (_actor != null) { _actor.SetActive(false); Destroy(_actor); }
            NativeCombatGuard.Unregister(Body);
            NativeCombatGuard.Unregister(_applied);
            if (Body != null) CustomCharacters.DestroyCharacterRPC(Body);
            Body = null;
            _applied = null;
            _actor = null;
            _spawned = false;
        }

        /// <summary>
        /// Bumping the generation invalidates any running spawn, and a zero retry lets Update try
        /// again at once.
        /// </summary>
        private void Cleanup()
        {
            _generation++;
            StopAllCoroutines();
            Clear();
            _creating = false;
            _retry = 0f;
        }

        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneUnloaded -= Unloaded;
            Cleanup();
            if (_harmony != null) _harmony.UnpatchSelf();
            if (_template != null) _template.Unregister();
            // Passing true also unloads every object loaded from the bundle.
            if (_bundle != null) _bundle.Unload(true);
            if (Instance == this) Instance = null;
        }
    }
}
