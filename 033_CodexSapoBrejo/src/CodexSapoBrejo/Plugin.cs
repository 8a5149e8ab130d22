/*
 * Keeps a fixed set of frog slots, one per FrogLot entry, and spawns a frog at each lot when a
 * local player comes near. Once SideLoader packs are ready, Prepare builds a character template
 * for every slot. Update polls four times a second in the lot's scene, except on a non-master
 * client in a room. When a slot's lot has a free floor, it starts the Create coroutine, which
 * spawns the character, waits for its components, then attaches the FrogVisual and FrogEnemy
 * actor. Every Cleanup raises the slot's Generation, which makes any running Create for that slot
 * stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexSapoBrejo
{
[BepInPlugin(Guid, "Codex - Sapo do Brejo Externo", "1.2.0")]
[BepInDependency(SL.GUID, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "codex.outward.sapo.brejo";
    internal static Plugin Instance;
    /// <summary>
    /// The first lot's position.
    /// </summary>
    internal static readonly Vector3 Position = FrogLot.All[0].Position;

    /// <summary>
    /// Per-lot state: Visited means a frog is already up in this scene, Retry is the earliest next
    /// attempt, Warning rate-limits log messages, and Generation is the token checked by Create.
    /// </summary>
    private sealed class Slot
    {
        internal readonly FrogLot Lot;
        internal SL_Character Template;
        internal Character Body;
        internal GameObject Actor;
        internal bool Creating;
        internal bool Visited;
        internal int Generation;
        internal float Retry;
        internal float Warning;
        internal Slot(FrogLot lot) { Lot = lot; }
    }

    /// <summary>
    /// One slot per FrogLot.All entry, in the same order.
    /// </summary>
    private readonly Slot[] slots = Array.ConvertAll(FrogLot.All, lot => new Slot(lot));
    private float nextScan;
    private ConfigEntry<KeyboardShortcut> reset;

    private void Awake()
    {
        Instance = this;
        reset = Config.Bind("Teste", "Recriar", new KeyboardShortcut(KeyCode.F10),
            "Ate15m de um lote,F10 recria SOMENTE o sapo mais proximo.");
        // Subscribing and also calling Prepare directly covers packs that load later as well as
        // packs already loaded; Prepare skips slots that already have a template.
        SL.OnPacksLoaded += Prepare;
        SceneManager.sceneLoaded += Loaded;
        if (SL.PacksLoaded) Prepare();
        Message("1.2.0:QUATRO sapos externos em "+FrogLot.All[0].Sector
            +";360HP/lingua12m bloqueavel/cuspe18m/Poisoned100%;sem drop.");
    }

    /// <summary>
    /// Builds a template with 360 health, no saving, no loot and nine zeroed damage resists for
    /// each slot without one, and applies it once.
    /// </summary>
    private void Prepare()
    {
        foreach (var slot in slots)
        if (slot.Template == null)
        {
            slot.Template = new SL_Character
            {
                UID = slot.Lot.UID,
                Name = "Sapo dos Esporos",
                SaveType = CharSaveType.NoSave,
                SceneToSpawn = "",
                DestroyOnDeath = false,
                StartingPose = Character.SpellCastType.NONE,
                Scale = Vector3.one,
                StartSheathed = true,
                Faction = Character.Factions.Animal,
                CharacterVisualsData = new SL_Character.VisualData(),
                Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1,
                Boots_ID = -1, Backpack_ID = -1, Health = 360f, HealthRegen = 0f,
                Protection = 0f, Barrier = 0f, ImpactResist = 100f,
                Damage_Resists = new float[9], LootableOnDeath = false,
                DropWeapons = false, DropPouchContents = false
            };
            slot.Template.ApplyTemplate();
        }
        Message("Quatro receptores temporarios preparados;modelo/animacao CC0,sem reativar arquivos antigos.");
    }

    /// <summary>
    /// Only full scene loads reset state; additive loads are ignored. Each slot is cleaned and may
    /// spawn again, and the mesh cache is dropped so the next Build rereads it.
    /// </summary>
    private void Loaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive) return;
        StopAllCoroutines();
        foreach (var slot in slots) { Cleanup(slot); slot.Visited = false; slot.Retry = 0f; }
        FrogVisual.ClearShared();
    }

    private void Update()
    {
        // Use the current visual scene as the authority.
        if (PhotonNetwork.isNonMasterClientInRoom ||
            SceneManager.GetActiveScene().name != FrogLot.All[0].Sector ||
            CharacterManager.Instance == null) return;
        if (reset.Value.IsDown()) ResetNearest();
        // Throttles the scan to once every 0.25 s of real time.
        if (Time.realtimeSinceStartup < nextScan) return;
        nextScan = Time.realtimeSinceStartup + 0.25f;
        // A creation in progress on any slot blocks the whole scan, so frogs are created one at a
        // time.
        foreach (var slot in slots) if (slot.Creating) return;
        foreach (var slot in slots)
        {
            // Skips slots with no template, slots already spawned, slots still waiting out their
            // retry time, and lots with no local player within 130 m.
            if (slot.Template == null || slot.Visited ||
                Time.realtimeSinceStartup < slot.Retry ||
                Nearest(slot.Lot.Position, 130f) == null) continue;
            Vector3 floor;
            Collider floorCollider;
            // With no floor found, the slot waits and retries.
            if (!FrogGround.Surface(slot.Lot.Position, out floor, out floorCollider))
            { Wait(slot, "Aguardando colliderreal "+slot.Lot.Sector);continue; }
            // Never call IgnoreLayerCollision(0,*): it mutates the game's global
            // collision matrix. Only check that the floor layer collides with Default.
            if (Physics.GetIgnoreLayerCollision(0, floorCollider.gameObject.layer))
            { Wait(slot, "Default nao colide com camada do piso;nenhuma matriz global alterada");continue; }
            // A capsule from 1.05 to 1.75 m above the floor, radius .95, must hold no non-trigger
            // environment collider other than the floor itself; blockers are only reported, never
            // moved.
            bool occupied=false;
            Collider[] found=Physics.OverlapCapsule(
                floor+Vector3.up*1.05f,floor+Vector3.up*1.75f,0.95f,
                Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore);
            foreach(Collider other in found)
                if (other!=null && other!=floorCollider)
                { Wait(slot,"Lote ocupado por "+other.name+";nao removido/deslocado");occupied=true;break; }
            if (occupied) continue;
            // The current Generation is passed as the token, and returning here starts at most one
            // creation per scan.
            StartCoroutine(Create(slot, floor, slot.Generation));
            return;
        }
    }

    /// <summary>
    /// Picks the slot whose nearest local player, within 15 m and with no menu focused, is closest;
    /// best starts at 225, which is 15 squared.
    /// </summary>
    private void ResetNearest()
    {
        Slot target = null;
        float best = 15f * 15f;
        foreach (var slot in slots)
        {
            Character player = Nearest(slot.Lot.Position, 15f);
            if (player == null || (player.CharacterUI != null && player.CharacterUI.IsMenuFocused)) continue;
            float d = (player.CenterPosition - slot.Lot.Position).sqrMagnitude;
            if (d < best) { best = d; target = slot; }
        }
        if (target == null) return;
        // Cleanup and the cleared Visited and Retry make the next scan respawn this slot only.
        Cleanup(target); target.Visited = false; target.Retry = 0f;
        Message("F10:recriando somente SAPO "+target.Lot.Number);
    }

    /// <summary>
    /// Logs at most once every 15 s per slot, and delays that slot's next attempt by 2 s.
    /// </summary>
    private void Wait(Slot slot,string why)
    {
        if (Time.realtimeSinceStartup >= slot.Warning)
        { Message("SAPO "+slot.Lot.Number+":"+why);slot.Warning=Time.realtimeSinceStartup+15f; }
        slot.Retry=Time.realtimeSinceStartup+2f;
    }

    /// <summary>
    /// Spawns 0.04 above the floor; a failed spawn releases the slot and retries after 5 s.
    /// </summary>
    private IEnumerator Create(Slot slot, Vector3 floor, int token)
    {
        slot.Creating = true;
        try { slot.Body = slot.Template.Spawn(floor + Vector3.up * 0.04f); }
        catch (Exception ex) { Logger.LogError(ex); }
        if (slot.Body == null) { slot.Creating = false; slot.Retry = Time.realtimeSinceStartup + 5f; yield break; }
        // Must be present before any hitbox callback.
        slot.Body.gameObject.AddComponent<HiddenFrogReceiver>();
        // Polls every 0.25 s for up to 25 s until stats, animator and hitboxes exist or the slot
        // is cleaned up, then waits a fixed 2 s more.
        float deadline = Time.realtimeSinceStartup + 25f;
        while (token == slot.Generation && slot.Body != null &&
               (slot.Body.Stats == null || slot.Body.Animator == null ||
                slot.Body.Hitboxes == null || slot.Body.Hitboxes.Length == 0) &&
               Time.realtimeSinceStartup < deadline)
            yield return new WaitForSeconds(0.25f);
        // Let the game wire its internal character/model systems first.
        yield return new WaitForSeconds(2f);
        // A Cleanup during the wait has already cleared Creating and Body, so the coroutine just
        // stops.
        if (token != slot.Generation) yield break;
        if (slot.Body == null) { slot.Creating = false; slot.Retry = Time.realtimeSinceStartup + 5f; yield break; }
        try
        {
            Character body = slot.Body;
            // Checked again because the wait loop also ends on timeout; the throw sends control to
            // the catch, which cleans the slot up.
            if (body.Stats == null || body.Animator == null ||
                body.Hitboxes == null || body.Hitboxes.Length == 0)
                throw new InvalidOperationException("Receptor incompleto");
            // Moves the body back onto the floor, clears its invulnerability and targeting flags
            // and resets health to 360.
            body.Teleport(floor + Vector3.up * 0.04f, Quaternion.identity);
            body.Invincible = false;
            body.QuestInvicibility = false;
            body.QuestNonTargetable = false;
            body.Stats.SetHealth(360f);
            // The actor is a separate scene object at the floor point, not a child of the
            // character.
            slot.Actor = new GameObject("Codex_Sapo_Brejo_Externo_"+slot.Lot.Number);
            slot.Actor.transform.position = floor + Vector3.up * 0.04f;
            var visual = slot.Actor.AddComponent<FrogVisual>();
            visual.Build();
            slot.Actor.AddComponent<FrogEnemy>().Initialize(body, visual);
            // Setting Visited keeps later scans from spawning this lot again.
            slot.Visited = true;
            Message("SAPO "+slot.Lot.Number+" PRONTO: "+floor+
                ";UID="+slot.Lot.UID+";apoio="+slot.Lot.Sector+
                ";360HP/lingua12m/miraTAB/cuspe18m;semNavMesh.");
        }
        catch (Exception ex) { Logger.LogError("[SapoBrejo] Setup SAPO "+slot.Lot.Number+":"+ex);Cleanup(slot);slot.Retry=Time.realtimeSinceStartup+5f; }
        slot.Creating = false;
    }

    /// <summary>
    /// Returns the closest living local player whose CenterPosition lies within radius and whose
    /// height is within 12 m of the point, or null. Distances are compared squared, e.g. radius 130
    /// gives a limit of 16900.
    /// </summary>
    internal static Character Nearest(Vector3 at, float radius)
    {
        if (CharacterManager.Instance == null || CharacterManager.Instance.Characters == null) return null;
        Character best = null; float limit = radius * radius;
        foreach (Character c in CharacterManager.Instance.Characters.Values)
            if (c != null && c.IsLocalPlayer && c.Alive && Mathf.Abs(c.transform.position.y - at.y) <= 12f)
            { float d = (c.CenterPosition - at).sqrMagnitude; if (d < limit) { limit = d; best = c; } }
        return best;
    }

    internal void Message(string text) { Logger.LogMessage("[SapoBrejo] " + text); }

    /// <summary>
    /// Raising Generation first makes a running Create for this slot stop at its next token check.
    /// </summary>
    private void Cleanup(Slot slot)
    {
        slot.Generation++;
        if (slot.Actor != null) Destroy(slot.Actor);
        if (slot.Body != null) CustomCharacters.DestroyCharacterRPC(slot.Body);
        slot.Actor = null;slot.Body = null;slot.Creating = false;
    }

    /// <summary>
    /// Unhooks the events, stops coroutines, removes every spawned frog, unregisters the templates
    /// and clears the shared cache; Instance is cleared only if it still points here.
    /// </summary>
    private void OnDestroy()
    {
        SL.OnPacksLoaded -= Prepare;
        SceneManager.sceneLoaded -= Loaded;
        StopAllCoroutines();
        foreach (var slot in slots) { Cleanup(slot); if (slot.Template != null) slot.Template.Unregister(); }
        FrogVisual.ClearShared();
        if (Instance == this) Instance = null;
    }

}
}
