/*
 * BepInEx plugin that spawns one ice golem boss in the arena of one scene when a local player
 * comes near. Once SideLoader packs load, it builds a character template. Update polls about once
 * a second on the host and, after the asset bundle is loaded and ground is found by raycast,
 * starts Spawn. Spawn creates the SideLoader body and waits until it is ready. It then places the
 * visual prefab and attaches StoneEnemy, IceDeathDissolve and SurpriseDeathLoot to it. Cleanup,
 * run on scene changes and destroy, bumps a generation counter so stale spawns stop.
 */
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using CodexSharedLoot;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexIceGolemBoss
{
    [BepInPlugin("codex.outward.icegolemboss", "Codex - Guardiao do Coliseu", "0.2.1")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string SceneName = "OCK_codexfrostoutskirts";
        private const string Asset = "Assets/Generated/AnimatedIceGolem/IceGolemBoss.prefab";
        /// <summary>
        /// Arena centre: a player must be within 85 units of it to trigger a spawn, and damage is
        /// allowed only within 33 horizontal units (AllowsDamage).
        /// </summary>
        internal static readonly Vector3 Arena = new Vector3(0f, 0f, 120f);
        internal static Plugin Instance;
        private SL_Character _template;
        private AssetBundle _bundle;
        private GameObject _prefab, _actor;
        private SurpriseDeathLoot _loot;
        private Character _body, _appliedBody;
        private bool _creating, _spawned;
        /// <summary>
        /// Spawn captures this value; Cleanup increments it so a coroutine started earlier sees the
        /// mismatch and exits.
        /// </summary>
        private int _generation;
        private float _nextScan;

        private void Awake()
        {
            Instance = this;
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += SceneLoaded;
            SceneManager.sceneUnloaded += SceneUnloaded;
            if (SL.PacksLoaded) Prepare();
        }

        private void Prepare()
        {
            // Prepare can run from both Awake and OnPacksLoaded, so only the first call builds the
            // template.
            if (_template != null) return;
            _template = new SL_Character
            {
                UID = "codex.character.frost.icegolemboss",
                Name = "Guardiao do Coliseu",
                SaveType = CharSaveType.None,
                SceneToSpawn = "",
                DestroyOnDeath = false,
                StartingPose = Character.SpellCastType.NONE,
                Scale = Vector3.one,
                StartSheathed = true,
                Faction = Character.Factions.Custom1,
                CharacterVisualsData = new SL_Character.VisualData(),
                Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1, Boots_ID = -1, Backpack_ID = -1,
                Health = 350, HealthRegen = 0, Protection = 0, Barrier = 0, ImpactResist = 100,
                Damage_Resists = new float[9], LootableOnDeath = false,
                DropWeapons = false, DropPouchContents = false
            };
            // Records the body that this template actually produced, which Ready compares against
            // before treating a spawn as usable.
            _template.OnSpawn += (body, _) => { _appliedBody = body; };
            _template.ApplyTemplate();
            Logger.LogMessage("Ice Golem template ready; player summons are valid targets.");
        }

        private void Update()
        {
            // Non-master clients never spawn, and nothing runs outside the boss scene or while
            // loading or paused.
            if (_spawned || _creating || _template == null || PhotonNetwork.isNonMasterClientInRoom ||
                SceneManager.GetActiveScene().name != SceneName || Time.realtimeSinceStartup < _nextScan ||
                CharacterManager.Instance == null || NetworkLevelLoader.Instance == null ||
                !NetworkLevelLoader.Instance.IsOverallLoadingDone ||
                NetworkLevelLoader.Instance.IsGameplayPaused) return;
            _nextScan = Time.realtimeSinceStartup + 1f;
            if (NearestPlayer(Arena, 85f) == null) return;
            try
            {
                if (_bundle == null)
                {
                    // The bundle file sits beside the plugin assembly. It is loaded once and kept
                    // until OnDestroy.
                    var path = Path.Combine(Path.GetDirectoryName(Info.Location), "codexicegolemboss");
                    _bundle = AssetBundle.LoadFromFile(path);
                    if (_bundle == null) throw new IOException("Bundle unavailable: " + path);
                    _prefab = _bundle.LoadAsset<GameObject>(Asset);
                    if (_prefab == null) throw new IOException("Prefab unavailable: " + Asset);
                }
                RaycastHit hit;
                // Casts from height 20 down 40 units, covering heights 20 to -20 at the arena; a
                // miss retries after 5 seconds.
                if (!Physics.Raycast(new Vector3(Arena.x, 20f, Arena.z), Vector3.down, out hit,
                    40f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                {
                    _nextScan = Time.realtimeSinceStartup + 5f;
                    return;
                }
                // The point is raised 0.04 above the hit, and the current generation is passed in
                // so Cleanup can invalidate this spawn.
                StartCoroutine(Spawn(hit.point + Vector3.up * 0.04f, _generation));
            }
            catch (System.Exception error)
            {
                Logger.LogError(error);
                // A load or spawn-start error turns off this component's Update for the rest of
                // the session.
                enabled = false;
            }
        }

        private IEnumerator Spawn(Vector3 point, int generation)
        {
            // Keeps Update from starting a second spawn while this one is in progress.
            _creating = true;
            _appliedBody = null;
            try
            {
                _body = _template.Spawn(point);
                _body.gameObject.AddComponent<CodexGolemExterno.InvisibleReceiver>();
            }
            catch (System.Exception error) { Logger.LogError(error); }
            if (_body == null)
            {
                _creating = false;
                yield break;
            }
            // Polls every 0.25 s for up to 25 s. The loop also exits if the body disappears or
            // Cleanup changes the generation.
            var deadline = Time.realtimeSinceStartup + 25f;
            while (generation == _generation && _body != null && !Ready(_body) &&
                Time.realtimeSinceStartup < deadline) yield return new WaitForSeconds(0.25f);
            if (generation != _generation) yield break;
            yield return new WaitForSeconds(0.75f);
            if (generation != _generation) yield break;
            try
            {
                // A timeout leaves the body not ready, so this throws, Cleanup removes the body,
                // and the next scan waits 10 seconds.
                if (_body == null || !Ready(_body)) throw new System.InvalidOperationException("Ice Golem receiver not ready");
                // Clears every invincibility and targeting flag and sets health to 350, the
                // template's value.
                _body.Invincible = false;
                _body.QuestInvicibility = false;
                _body.QuestNonTargetable = false;
                _body.Stats.SetHealth(350f);
                _actor = Instantiate(_prefab, point, Quaternion.identity);
                _actor.name = "Codex_IceGolem_Coliseu";
                _actor.AddComponent<CodexGolemExterno.StoneEnemy>().Initialize(_body);
                _actor.AddComponent<IceDeathDissolve>().Initialize(_body);
                _loot = _actor.AddComponent<SurpriseDeathLoot>();
                _loot.Initialize(_body, SceneName, Report);
                _spawned = true;
                Logger.LogMessage("Ice Golem spawned in frost coliseum at " + point);
            }
            catch (System.Exception error)
            {
                Logger.LogError(error);
                Cleanup();
                _nextScan = Time.realtimeSinceStartup + 10f;
            }
            _creating = false;
        }

        /// <summary>
        /// Ready needs the body to be the one from OnSpawn, to be fully initialized and active, and
        /// to have visuals, stats, animator and at least one hitbox.
        /// </summary>
        private bool Ready(Character c)
        {
            return c == _appliedBody && c.Initialized && c.IsLateInitDone &&
                c.gameObject.activeInHierarchy && c.Visuals != null && c.Stats != null &&
                c.Animator != null && c.Hitboxes != null && c.Hitboxes.Length > 0;
        }

        /// <summary>
        /// Considers only living local players within 12 units of height. The radius shrinks to
        /// each match, so the nearest one strictly inside wins.
        /// </summary>
        internal static Character NearestPlayer(Vector3 point, float radius)
        {
            if (CharacterManager.Instance == null) return null;
            Character nearest = null;
            var maximum = radius * radius;
            foreach (var candidate in CharacterManager.Instance.Characters.Values)
            {
                if (candidate == null || !candidate.IsLocalPlayer || !candidate.Alive ||
                    Mathf.Abs(candidate.transform.position.y - point.y) > 12f) continue;
                var distance = (candidate.transform.position - point).sqrMagnitude;
                if (distance >= maximum) continue;
                nearest = candidate;
                maximum = distance;
            }
            return nearest;
        }
        /// <summary>
        /// 1089 is 33 squared, so only horizontal distance counts; for example, a point at x 20, z
        /// 145 gives 400 + 625 = 1025 and is allowed.
        /// </summary>
        internal static bool AllowsDamage(Vector3 point)
        {
            return SceneManager.GetActiveScene().name == SceneName &&
                new Vector2(point.x - Arena.x, point.z - Arena.z).sqrMagnitude < 1089f;
        }

        internal static void Report(string message)
        {
            if (Instance != null) Instance.Logger.LogMessage("[IceGolem] " + message);
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a single-mode load clears the boss; additive loads leave it in place.
            if (mode == LoadSceneMode.Single) Cleanup();
        }

        private void SceneUnloaded(Scene scene)
        {
            if (scene.name == SceneName) Cleanup();
        }

        /// <summary>
        /// Stops coroutines and cancels the loot before destroying the actor and body, then resets
        /// the flags so a later scan can spawn again.
        /// </summary>
        private void Cleanup()
        {
            _generation++;
            StopAllCoroutines();
            if (_loot != null) _loot.Cancel();
            if (_actor != null) Destroy(_actor);
            if (_body != null) CustomCharacters.DestroyCharacterRPC(_body);
            _actor = null;
            _body = null;
            _appliedBody = null;
            _loot = null;
            _spawned = false;
            _creating = false;
        }

        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneUnloaded -= SceneUnloaded;
            Cleanup();
            if (_template != null) _template.Unregister();
            // Unloading with true also destroys assets loaded from the bundle, including the
            // prefab.
            if (_bundle != null) _bundle.Unload(true);
            if (Instance == this) Instance = null;
        }
    }
}
