/*
 * Boots the mod under BepInEx. Awake builds each service once, passing the same world query,
 * status service, effects factory and lantern resolver into every one of them. It also applies
 * Harmony patches from this namespace tree and hooks asset loading to the SideLoader pack-loaded
 * event. Update then drives everything each frame from Time.time, refreshing a character snapshot
 * at most every 0.1 seconds and handing that cached list to the beacon, shadow, aura and trainer
 * ticks. OnDestroy removes the patches and the event hook.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Lamplighter.Core;
using Lamplighter.Runtime;
using SideLoader;
using UnityEngine;

namespace Lamplighter
{
    /// <summary>
    /// The Harmony id set in Awake repeats this GUID, so both should change together.
    /// </summary>
    [BepInPlugin("com.lamplighter.outward", "Lamplighter", "0.9.30")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class LamplighterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this plugin, so
        /// readers see null after teardown.
        /// </summary>
        internal static LamplighterPlugin Instance { get; private set; }
        internal SkillService Skills { get; private set; }
        internal ShadowService Shadows { get { return _shadows; } }
        internal TrainerService Trainer { get { return _trainer; } }
        internal AssetService Assets { get { return _assets; } }

        HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Replaced as a whole on each snapshot rather than edited, so between snapshots every
        /// service receives the same list and may see characters up to 0.1 seconds stale.
        /// </summary>
        List<Character> _characters = new List<Character>();
        WorldQuery _world;
        EffectsFactory _effects;
        BeaconService _beacons;
        ShadowService _shadows;
        AuraService _auras;
        TrainerService _trainer;
        AssetService _assets;
        /// <summary>
        /// Starts at zero, so the first Update takes a snapshot before any service ticks.
        /// </summary>
        float _nextSnapshotAt;

        void Awake()
        {
            Instance = this;
            // The only ordering need is that each constructor receives instances built above it,
            // e.g. beacons before auras and shadows before skills.
            var lanterns = new LanternResolver();
            _world = new WorldQuery();
            var statuses = new StatusService();
            _effects = new EffectsFactory(Logger);
            _assets = new AssetService(_effects, Logger);
            _beacons = new BeaconService(_world, statuses, _effects);
            _shadows = new ShadowService(_world, statuses, _effects, Logger);
            _auras = new AuraService(_world, lanterns, statuses, _beacons, _effects);
            _trainer = new TrainerService(Logger);
            Skills = new SkillService(lanterns, _world, statuses, _effects, _beacons, _shadows, Logger);
            _harmony = new HarmonyLib.Harmony("com.lamplighter.outward");
            // Matches the plugin's exact namespace or a child of it; the trailing dot keeps a
            // sibling such as "LamplighterX" out, and a null namespace becomes "" so global types
            // are skipped.
            foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(LamplighterPlugin).Assembly)) if (type.Namespace == typeof(LamplighterPlugin).Namespace || (type.Namespace ?? "").StartsWith(typeof(LamplighterPlugin).Namespace + ".")) _harmony.CreateClassProcessor(type).Patch();
            // Subscribing and then checking PacksLoaded loads assets whether SideLoader finishes
            // before or after this plugin wakes; a double run is absorbed because TryLoad skips
            // cached icons and latched textures.
            SL.OnPacksLoaded += _assets.Load;
            if (SL.PacksLoaded) _assets.Load();
            Logger.LogInfo("Lamplighter 0.9.30 initialized.");
        }

        void Update()
        {
            float now = Time.time;
            // Asset polling sits outside the snapshot gate and keeps its own retry timer.
            _assets.Tick(now);
            if (now >= _nextSnapshotAt)
            {
                // Example: a snapshot at now=5.03 schedules the next for 5.13, and frames in
                // between reuse the old list.
                _nextSnapshotAt = now + 0.1f;
                _characters = _world.Snapshot();
            }
            // Effects and skills tick before the character-driven services; Skills.Tick takes no
            // character list.
            _effects.Tick(now);
            Skills.Tick(now);
            _beacons.Tick(_characters, now);
            _shadows.Tick(_characters, now);
            _auras.Tick(_characters, now);
            _trainer.Tick(_characters, now);
        }

        void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
            // Unsubscribes the same method group so SideLoader stops calling into this service
            // after teardown.
            if (_assets != null) SL.OnPacksLoaded -= _assets.Load;
            if (Instance == this) Instance = null;
        }
    }
}
