/*
 * Spawns a non-player trainer character in the CierzoTutorial scene when a live local player comes
 * near, then hands it to TrainerDialogue for its conversation. Prepare registers the SideLoader
 * character template once packs are loaded. Update scans once a second and, when every condition
 * holds, probes the candidate spots for flat, dry, unobstructed ground and starts the Create
 * coroutine on the first spot that passes. Create spawns the character, waits for it to finish
 * initializing, checks the ground again, places it, makes it invincible and attaches the dialogue.
 * A non-additive scene load runs Cleanup, which destroys the character and bumps generation so
 * that any running Create stops at its next token check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CodexTreinadorHabilidades {
[BepInPlugin(Guid, "Codex - Treinadora das Muralhas", "1.1.1"), BepInDependency("com.sinai.SideLoader")]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "codex.outward.treinador.habilidades";
    const string Uid = "codex.character.cidade.treinador.habilidades";
    const string SceneName = "CierzoTutorial";
    internal static Plugin Instance;
    /// <summary>
    /// Candidate positions are tried in this order, and the first one is also the centre of the
    /// player proximity check.
    /// </summary>
    static readonly Vector3[] Spots = { new(1751f, 255f, 1818.7f), new(1748f, 255f, 1816.7f), new(1746f, 255f, 1819.7f) };
    SL_Character template;
    Character body;
    /// <summary>
    /// nextScan limits Update to one scan per second. nextRetry backs off 5 seconds when no spot
    /// passes and 10 seconds after a failed spawn.
    /// </summary>
    float nextScan, nextRetry;
    /// <summary>
    /// Create captures this value as its token, and Cleanup increments it so a coroutine started
    /// before a scene change stops at its next token check.
    /// </summary>
    int generation;
    bool spawning;
    List<Character> nearbyPlayers = new();
    void Awake() { Instance = this; SL.OnPacksLoaded += Prepare; if (SL.PacksLoaded) Prepare(); SceneManager.sceneLoaded += Loaded; Logger.LogMessage("[Treinador] Iria em CierzoTutorial;8 habilidades por dialogo;sem aprendizagem automatica;sem custo."); }
    /// <summary>
    /// The null check makes the second of the two possible calls from Awake (direct and via
    /// OnPacksLoaded) do nothing.
    /// </summary>
    void Prepare() { if (template != null) return; var trainer = new SL_Character { UID = Uid, Name = "Iria, Mestra de Armas", SaveType = CharSaveType.None, SceneToSpawn = "", StartingPose = Character.SpellCastType.NONE, Scale = Vector3.one, StartSheathed = true, DestroyOnDeath = false, Faction = Character.Factions.NONE, Health = 500f, HealthRegen = 0f, Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = 3100080, Boots_ID = 3100082, Backpack_ID = -1, CharacterVisualsData = new SL_Character.VisualData { Gender = Character.Gender.Female, SkinIndex = 2, HeadVariationIndex = 3, HairStyleIndex = 8, HairColorIndex = 6 }, LootableOnDeath = false, DropWeapons = false, DropPouchContents = false, AutoTeleportWhenFar = false };
        trainer.ApplyTemplate(); template = trainer; }
    /// <summary>
    /// Additive loads keep the current trainer. Any other load resets everything.
    /// </summary>
    void Loaded(Scene scene, LoadSceneMode mode) { if (mode != LoadSceneMode.Additive) Cleanup(); }
    void Update() {
        if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + 1f;
        var loader = NetworkLevelLoader.Instance;
        // Only a master client or an offline session spawns the trainer. The body check also
        // blocks rescans while a spawned character is still being validated.
        if (spawning || body != null || template == null || Time.unscaledTime < nextRetry || PhotonNetwork.isNonMasterClientInRoom || SceneManager.GetActiveScene().name != SceneName || loader == null || !loader.IsOverallLoadingDone || CharacterManager.Instance == null) return;
        // The list is reused across scans, so it is cleared before FindCharactersInRange fills it
        // by ref.
        nearbyPlayers.Clear(); CharacterManager.Instance.FindCharactersInRange(Spots[0], 140f, ref nearbyPlayers);
        // A player at y 270 fails the vertical test, because 270 − 255 = 15 exceeds 12, even when
        // inside the 140-unit radius.
        bool near = false; foreach (var p in nearbyPlayers) if (p != null && p.IsLocalPlayer && p.Alive && Mathf.Abs(p.transform.position.y - Spots[0].y) < 12f && (p.transform.position - Spots[0]).sqrMagnitude < 140f * 140f) { near = true; break; }
        if (!near) return;
        // The first spot that passes both tests wins, and returning early skips the 5-second retry
        // delay.
        foreach (var guess in Spots) { Vector3 floor; Collider support; if (Surface(guess, out floor, out support) && Clear(floor, support)) { StartCoroutine(Create(floor, generation)); return; } }
        nextRetry = Time.unscaledTime + 5f;
    }
    /// <summary>
    /// The ray starts 7 units above the guess and travels 17, covering 7 above to 10 below it. Hits
    /// are rejected if they are steeper than normal.y 0.8, more than 3 units off in height, or on
    /// colliders named like water. Of the remaining hits, the one closest in height wins: for a
    /// guess at 255, hits at 254.5 and 257 give 254.5.
    /// </summary>
    static bool Surface(Vector3 guess, out Vector3 floor, out Collider support) {
        floor = guess; support = null; int mask = Global.GeneralEnvironmentMask;
        foreach (var hit in Physics.RaycastAll(new Ray(guess + Vector3.up * 7f, Vector3.down), 17f, mask, QueryTriggerInteraction.Ignore)) {
            var c = hit.collider; if (c == null || !c.enabled || c.isTrigger || hit.normal.y < 0.8f || Mathf.Abs(hit.point.y - guess.y) > 3f) continue;
            var n = c.name; if (n.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("agua", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (support == null || Mathf.Abs(hit.point.y - guess.y) < Mathf.Abs(floor.y - guess.y)) { floor = hit.point; support = c; }
        }
        return support != null;
    }
    /// <summary>
    /// The capsule spheres sit 0.75 and 1.7 above the floor with radius 0.55, so the test spans
    /// about 0.2 to 2.25 above it. Any environment collider other than the supporting floor blocks
    /// the spot.
    /// </summary>
    static bool Clear(Vector3 at, Collider floor) {
        foreach (var c in Physics.OverlapCapsule(at + Vector3.up * .75f, at + Vector3.up * 1.7f, .55f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
            if (c != null && c != floor) return false;
        return true;
    }
    IEnumerator Create(Vector3 floor, int token) {
        spawning = true; Character spawned = null;
        // body is set immediately so Update stops scanning while this coroutine waits.
        try { spawned = template.Spawn(floor + Vector3.up * .12f); body = spawned; }
        catch (Exception e) { Logger.LogError("[Treinador] SPAWN:" + e); }
        // Polls every 0.25 s for up to 25 s, and stops early if Cleanup changes generation.
        float deadline = Time.unscaledTime + 25f;
        while (spawned != null && token == generation && (!spawned.Initialized || spawned.Animator == null || spawned.GetComponentInChildren<CharacterVisuals>(true) == null) && Time.unscaledTime < deadline) yield return new WaitForSeconds(.25f);
        yield return new WaitForSeconds(2f);
        // After Cleanup the character has already been destroyed, so nothing more may touch it.
        if (token != generation) yield break;
        try {
            if (spawned == null || !spawned.Initialized || spawned.Animator == null || spawned.GetComponentInChildren<CharacterVisuals>(true) == null) throw new InvalidOperationException("corpo ainda incompleto");
            // The ground is probed again around the original floor point, because the spot may
            // have become blocked during the wait.
            Vector3 floor2; Collider support; if (!Surface(floor, out floor2, out support) || !Clear(floor2, support)) throw new InvalidOperationException("piso ou lote indisponivel");
            spawned.Teleport(floor2 + Vector3.up * .12f, Quaternion.Euler(0f, 135f, 0f)); spawned.Invincible = true;
            var v = spawned.GetComponentInChildren<CharacterVisuals>(true); if (v.transform != spawned.transform) v.transform.localPosition += Vector3.up * .08f;
            TrainerDialogue.Attach(spawned);
            Logger.LogMessage("[Treinador] NPC PRONTO uid=" + Uid + ";pos=" + floor2 + ";dialogo=8 habilidades");
        } catch (Exception e) {
            // Destroying the character and clearing body lets Update try again after 10 seconds.
            Logger.LogWarning("[Treinador] NPC WAIT:" + e); if (spawned != null) CustomCharacters.DestroyCharacterRPC(spawned); body = null;
            nextRetry = Time.unscaledTime + 10f;
        }
        spawning = false;
    }
    /// <summary>
    /// The timers are zeroed so the first Update in the new scene scans at once.
    /// </summary>
    void Cleanup() { generation++; StopAllCoroutines(); spawning = false; if (body != null) CustomCharacters.DestroyCharacterRPC(body); body = null; nextRetry = nextScan = 0f; }
    void OnDestroy() { SL.OnPacksLoaded -= Prepare; SceneManager.sceneLoaded -= Loaded; Cleanup(); if (Instance == this) Instance = null; }
    internal void Log(string message) { Logger.LogMessage("[Treinador] " + message); }
}}
