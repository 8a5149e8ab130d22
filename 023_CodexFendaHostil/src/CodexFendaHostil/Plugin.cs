/*
 * Spawns a custom monster at each encounter lot of one scene once a local player comes within 135
 * units, and tears all of them down on each non-additive scene load. Awake makes one slot per lot,
 * Prepare builds a character template for each, and Update polls every 0.75 s, loading the four
 * monster prefabs on first need and starting at most one Create coroutine at a time. Create spawns
 * a native body, waits for it to initialize, then attaches the monster prefab, its controller and
 * a death-loot component. A generation counter bumped by Cleanup keeps coroutines from an earlier
 * scene from finishing their work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SideLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace CodexFendaHostil
{
    [BepInPlugin("codex.outward.fenda.hostil", "Codex - Vila da Fenda Hostil", "1.2.1")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static helpers return null or skip logging
        /// while it is null.
        /// </summary>
        internal static Plugin Instance;
        private readonly List<Slot> _slots = new List<Slot>();
        private readonly Dictionary<MonsterKind, AssetBundle> _bundles = new Dictionary<MonsterKind, AssetBundle>();
        /// <summary>
        /// Only bundles this plug-in loaded from disk, so UnloadAssets never unloads a bundle
        /// another plug-in loaded.
        /// </summary>
        private readonly HashSet<AssetBundle> _ownedBundles = new HashSet<AssetBundle>();
        private readonly Dictionary<MonsterKind, GameObject> _prefabs = new Dictionary<MonsterKind, GameObject>();
        /// <summary>
        /// True while a Create coroutine runs; Update spawns nothing until it clears.
        /// </summary>
        private bool _creating;
        private bool _assetsReady;
        /// <summary>
        /// Bumped by each Cleanup; a Create coroutine compares it with the value it started with
        /// and stops if they differ.
        /// </summary>
        private int _generation;
        private float _scan;

        private sealed class Slot
        {
            internal EncounterLot Lot;
            internal SL_Character Template;
            internal Character Body;
            internal GameObject Actor;
            internal bool Complete;
            /// <summary>
            /// Real time before which Update will not try this slot again.
            /// </summary>
            internal float Retry;
            /// <summary>
            /// Real time before which the waiting-for-ground message is not logged again, so it
            /// appears at most once per 30 s per slot.
            /// </summary>
            internal float Warning;
            internal DeathLoot Loot;
        }

        private void Awake()
        {
            Instance = this;
            foreach (EncounterLot lot in EncounterLayout.Lots) _slots.Add(new Slot { Lot = lot });
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += SceneLoaded;
            // Packs may already be loaded before this plug-in wakes, so Prepare also runs
            // directly; it skips slots that already have a template, so a second call does
            // nothing.
            if (SL.PacksLoaded) Prepare();
            Report("Inicio", "v1.2.1;12 encontros na Fenda;spawn por proximidade135m.");
        }

        /// <summary>
        /// Reuses an already loaded bundle when one of its asset names matches the asset
        /// case-insensitively, since Unity will not load the same bundle file twice; otherwise
        /// loads the file from this plug-in's folder. Throws IOException when the bundle or prefab
        /// is missing, and the Add calls throw if a kind is loaded twice.
        /// </summary>
        private void Load(MonsterKind kind, string bundleName, string asset)
        {
            AssetBundle existing = null;
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                foreach (string name in bundle.GetAllAssetNames())
                {
                    if (string.Equals(name, asset, StringComparison.OrdinalIgnoreCase)) { existing = bundle; break; }
                }
                if (existing != null) break;
            }
            bool owned = existing == null;
            if (owned) existing = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), bundleName));
            if (existing == null) throw new IOException("Bundle ausente:" + bundleName);
            GameObject prefab = existing.LoadAsset<GameObject>(asset);
            // A bundle loaded here but lacking the prefab is unloaded before throwing, since it
            // never reaches _ownedBundles.
            if (prefab == null) { if (owned) existing.Unload(true); throw new IOException("Prefab ausente:" + asset); }
            _bundles.Add(kind, existing);
            if (owned) _ownedBundles.Add(existing);
            _prefabs.Add(kind, prefab);
        }

        /// <summary>
        /// Loads all four prefabs once; on any failure it logs, drops whatever was loaded and
        /// disables the component, which stops Update for good.
        /// </summary>
        private bool EnsureAssets()
        {
            if (_assetsReady) return true;
            try
            {
                Load(MonsterKind.Stone, "externalstonegolem", "Assets/Generated/ExternalStoneGolem.prefab");
                Load(MonsterKind.Fire, "externalelementalwolf", "Assets/Generated/ExternalFireWolf.prefab");
                Load(MonsterKind.Ice, "externalicewolf", "Assets/Generated/ExternalIceWolf.prefab");
                Load(MonsterKind.Forest, "externalforestcolossus", "Assets/Generated/ExternalForestColossus.prefab");
                _assetsReady = true;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex); UnloadAssets(); enabled = false; return false;
            }
        }

        private void UnloadAssets()
        {
            _prefabs.Clear();
            // Unload(true) also destroys every asset loaded from the bundle, so prefabs are
            // cleared first and only owned bundles are unloaded.
            foreach (AssetBundle bundle in _ownedBundles) if (bundle != null) bundle.Unload(true);
            _bundles.Clear();
            _ownedBundles.Clear();
            _assetsReady = false;
        }

        private void Prepare()
        {
            foreach (Slot slot in _slots)
            {
                if (slot.Template == null)
                {
                    EncounterLot lot = slot.Lot;
                    // Each template gets a UID built from the lot id, the lot's health, no
                    // regeneration or protection, 100 impact resistance, nine zero damage
                    // resistances, no equipment and no native loot.
                    SL_Character template = new SL_Character
                    {
                        UID = "codex.character.fenda.hostil." + lot.Id,
                        Name = lot.Kind == MonsterKind.Stone ? "Guardiao da Fenda" : lot.Kind == MonsterKind.Fire ? "Cao das Brasas" : lot.Kind == MonsterKind.Ice ? "Lobo da Geada" : "Colosso da Floresta",
                        SaveType = CharSaveType.Temporary, SceneToSpawn = "", DestroyOnDeath = false,
                        StartingPose = Character.SpellCastType.NONE, Scale = Vector3.one, StartSheathed = true,
                        Faction = Character.Factions.Golden,
                        CharacterVisualsData = new SL_Character.VisualData(),
                        Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1, Boots_ID = -1, Backpack_ID = -1,
                        Health = lot.Health, HealthRegen = 0f, Protection = 0f, Barrier = 0f,
                        ImpactResist = 100f, Damage_Resists = new float[9],
                        LootableOnDeath = false, DropWeapons = false, DropPouchContents = false
                    };
                    template.ApplyTemplate();
                    slot.Template = template;
                }
            }
        }

        private void Update()
        {
            // Only the master client or an offline game spawns; nothing happens outside the
            // encounter scene, during a spawn, before the next poll time, or while loading or
            // paused.
            if (PhotonNetwork.isNonMasterClientInRoom ||
                SceneManager.GetActiveScene().name != "OCK_codexfendacitadel" || _creating ||
                Time.realtimeSinceStartup < _scan ||
                CharacterManager.Instance == null || NetworkLevelLoader.Instance == null ||
                !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused) return;
            _scan = Time.realtimeSinceStartup + 0.75f;
            // Sem players nao inicializa assets, nao retenta e nao roda physics queries.
            bool anyPlayerInRadius = false;
            foreach (Slot p in _slots)
            {
                if (!p.Complete && NearestPlayer(p.Lot.Point, 135f, false) != null) { anyPlayerInRadius = true; break; }
            }
            if (!anyPlayerInRadius) return;
            if (!EnsureAssets()) return;
            foreach (Slot slot in _slots)
            {
                // A slot is skipped when it has no template, is already spawned or is still
                // waiting out a retry delay.
                if (slot.Template == null || slot.Complete || Time.realtimeSinceStartup < slot.Retry) continue;
                if (NearestPlayer(slot.Lot.Point, 135f, false) == null) continue;
                List<Vector3> occupied = new List<Vector3>();
                // Positions of every other spawned actor go to the ground search along with the
                // lot.
                foreach (Slot other in _slots) if (other != slot && other.Actor != null) occupied.Add(other.Actor.transform.position);
                Vector3 surface;
                if (!EncounterGround.Resolve(slot.Lot, Global.GeneralEnvironmentMask, occupied, out surface))
                {
                    // With no ground found, this slot waits 5 s before being tried again.
                    slot.Retry = Time.realtimeSinceStartup + 5f;
                    if (Time.realtimeSinceStartup >= slot.Warning)
                    {
                        Report(slot.Lot.Id, "AGUARDANDO piso/lote livre,sem deslocar props.");
                        slot.Warning = Time.realtimeSinceStartup + 30f;
                    }
                    continue;
                }
                StartCoroutine(Create(slot, surface, _generation));
                // Returning after one start means at most one slot begins spawning per poll.
                return;
            }
        }

        /// <summary>
        /// Spawns 0.04 above the surface, polls every 0.25 s for up to 25 s until Ready, then waits
        /// 2 s more before checking the body. A null body right after spawning retries after 5 s;
        /// any failure after the wait clears the slot and retries after 10 s.
        /// </summary>
        private IEnumerator Create(Slot slot, Vector3 surface, int generation)
        {
            _creating = true;
            try
            {
                slot.Body = slot.Template.Spawn(surface + Vector3.up * 0.04f);
                // The native body's renderers are hidden at once, so only the prefab is seen.
                HideNative(slot);
            }
            catch (Exception ex) { Logger.LogError(ex); }
            if (slot.Body == null) { slot.Retry = Time.realtimeSinceStartup + 5f; _creating = false; yield break; }
            float until = Time.realtimeSinceStartup + 25f;
            while (generation == _generation && slot.Body && !Ready(slot.Body) && Time.realtimeSinceStartup < until)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(2f);
            // A Cleanup during the waits has already cleared this slot and reset _creating, so the
            // coroutine leaves everything as it is.
            if (generation != _generation) yield break;
            try
            {
                if (slot.Body == null || !Ready(slot.Body)) throw new InvalidOperationException("Receptor nao inicializou:" + slot.Lot.Id);
                // Yaw comes from the position, so each lot keeps the same facing: surface (100, 5,
                // 300) gives (100 + 300) % 360 = 40 degrees.
                Quaternion rotation = Quaternion.Euler(0f, (surface.x + surface.z) % 360f, 0f);
                slot.Body.Teleport(surface + Vector3.up * 0.04f, rotation);
                // Clears the invincibility and untargetable flags so the body can take hits.
                slot.Body.Invincible = false;
                slot.Body.QuestInvicibility = false;
                slot.Body.QuestNonTargetable = false;
                slot.Body.Stats.SetHealth(slot.Lot.Health);
                slot.Actor = Instantiate(_prefabs[slot.Lot.Kind], surface + Vector3.up * 0.04f, rotation);
                slot.Actor.name = "FendaHostil_" + slot.Lot.Id;
                switch (slot.Lot.Kind)
                {
                    case MonsterKind.Stone:
                        // The golem runs on this plug-in's route: its players, opponents, safe zones and log.
                        CodexGolemExterno.StoneEnemy golem = slot.Actor.AddComponent<CodexGolemExterno.StoneEnemy>(); string id = slot.Lot.Id;
                        // The lambda passes r <= 40 as the combat flag, so short searches skip
                        // players in safe areas.
                        golem.NearestPlayer = (p, r) => NearestPlayer(p, r, r <= 40f); golem.NearestOpponent = SummonCombat.NearestOpponent; golem.CanDamage = SummonCombat.CanDamage; golem.Message = s => Report(id, s);
                        golem.Initialize(slot.Body);
                        break;
                    case MonsterKind.Fire:
                        slot.Actor.AddComponent<CodexLobosElementais.WolfEnemy>().Initialize(slot.Body);
                        break;
                    case MonsterKind.Ice:
                        slot.Actor.AddComponent<CodexLoboGelo.WolfEnemy>().Initialize(slot.Body);
                        break;
                    case MonsterKind.Forest:
                        // The colossus reaches players and reports through this plug-in, with this lot's health.
                        CodexColossoFloresta.ForestEnemy colossus = slot.Actor.AddComponent<CodexColossoFloresta.ForestEnemy>();
                        colossus.NearestPlayer = (p, r) => NearestPlayer(p, r, r <= 40f); colossus.Message = s => Report("Floresta", s); colossus.Health = slot.Lot.Health;
                        colossus.Initialize(slot.Body);
                        break;
                }
                slot.Loot = slot.Actor.AddComponent<DeathLoot>();
                slot.Loot.Initialize(slot.Body, slot.Lot.Kind, slot.Lot.Id);
                // Complete keeps Update from spawning this slot again until ClearSlot resets it.
                slot.Complete = true;
                Report(slot.Lot.Id, "PRONTO " + slot.Lot.Kind + " pos=" + surface + " vida=" + slot.Lot.Health + " roupa20%/arma20%.");
            }
            catch (Exception ex) { Logger.LogError(ex); ClearSlot(slot); slot.Retry = Time.realtimeSinceStartup + 10f; }
            // Reached after a caught failure too, so a failed spawn does not block later ones.
            _creating = false;
        }

        /// <summary>
        /// A body counts as ready once stats, an animator and at least one hitbox exist.
        /// </summary>
        private static bool Ready(Character body)
        {
            return body.Stats != null && body.Animator != null &&
                body.Hitboxes != null && body.Hitboxes.Length != 0;
        }

        private static void HideNative(Slot slot)
        {
            switch (slot.Lot.Kind)
            {
                case MonsterKind.Stone: slot.Body.gameObject.AddComponent<CodexGolemExterno.InvisibleReceiver>(); break;
                case MonsterKind.Fire: slot.Body.gameObject.AddComponent<CodexLobosElementais.InvisibleReceiver>(); break;
                case MonsterKind.Ice: slot.Body.gameObject.AddComponent<CodexLoboGelo.InvisibleReceiver>(); break;
                case MonsterKind.Forest: slot.Body.gameObject.AddComponent<CodexColossoFloresta.InvisibleReceiver>(); break;
            }
        }

        /// <summary>
        /// Returns the closest alive local player strictly inside the radius and within 12
        /// vertically; one exactly at the radius is excluded. With combat set, players in safe
        /// areas are skipped. Returns null when the plug-in or character manager is gone.
        /// </summary>
        internal static Character NearestPlayer(Vector3 point, float radius, bool combat)
        {
            if (Instance == null || CharacterManager.Instance == null) return null;
            Character best = null;
            float sqr = radius * radius;
            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                if (c == null || !c.IsLocalPlayer || !c.Alive ||
                    Mathf.Abs(c.transform.position.y - point.y) > 12f) continue;
                if (combat && EncounterLayout.Safe(c.transform.position)) continue;
                float d = (c.transform.position - point).sqrMagnitude;
                if (d < sqr) { sqr = d; best = c; }
            }
            return best;
        }
        internal static bool AllowsDamage(Vector3 point) { return !EncounterLayout.Safe(point); }
        internal static void Report(string id, string message) { if (Instance != null) Instance.Logger.LogMessage("[FendaHostil:" + id + "] " + message); }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Non-additive loads clear all encounters; assets stay loaded only when the encounter
            // scene itself loads again.
            if (mode != LoadSceneMode.Additive) { Cleanup(); if (scene.name != "OCK_codexfendacitadel") UnloadAssets(); }
        }

        private void ClearSlot(Slot slot)
        {
            if (slot.Loot != null) slot.Loot.Cancel();
            if (slot.Actor != null) Destroy(slot.Actor);
            if (slot.Body != null) CustomCharacters.DestroyCharacterRPC(slot.Body);
            // Resetting Complete lets Update spawn this lot again on a later poll.
            slot.Actor = null; slot.Body = null; slot.Loot = null; slot.Complete = false;
        }

        private void Cleanup()
        {
            // Bumping the generation makes any Create coroutine from before this point stop at its
            // next check.
            _generation++;
            StopAllCoroutines();
            foreach (Slot slot in _slots) { ClearSlot(slot); slot.Retry = 0f; slot.Warning = 0f; }
            _creating = false;
            // A zero scan time lets the next Update poll at once.
            _scan = 0f;
        }

        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= SceneLoaded;
            Cleanup();
            foreach (Slot slot in _slots) if (slot.Template != null) slot.Template.Unregister();
            UnloadAssets();
            // Clears Instance only if it still refers to this component.
            if (Instance == this) Instance = null;
        }
    }
}
