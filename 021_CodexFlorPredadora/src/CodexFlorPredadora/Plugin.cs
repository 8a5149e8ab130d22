/*
 * Spawns the predator plants through SideLoader while the game runs and clears them away when
 * scenes change. Templates are registered once packs are loaded. Then Update, only on the master
 * and inside the lot's sector, checks every 0.25 s for a lot with a local player near it. It tests
 * that lot's floor and clearance and starts at most one Create coroutine at a time. Each Slot
 * carries the state shared between Update, Create and Cleanup: Creating blocks new spawns, Visited
 * stops respawning, and a Generation token lets Cleanup make a running Create give up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexFlorPredadora
{
    [BepInPlugin(Guid, "Codex - Flor Predadora do Brejo", "1.4.0")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.flor.predadora";
        internal static Plugin Instance;
        /// <summary>
        /// One slot per PlantLot, in the same order.
        /// </summary>
        private readonly Slot[] slots = Array.ConvertAll(PlantLot.All, lot => new Slot(lot));
        private float nextScan;
        private ConfigEntry<KeyboardShortcut> reset;
        internal ConfigEntry<bool> Detailed;
        internal static readonly Vector3 Position = PlantLot.All[0].Position;

        /// <summary>
        /// Spawn state for one lot: the body is the game character that takes damage, and Actor is
        /// the separate PlantVisual object.
        /// </summary>
        private sealed class Slot
        {
            internal readonly PlantLot Lot;
            internal SL_Character Template;
            internal Character Body;
            internal GameObject Actor;
            internal bool Creating;
            internal bool Visited;
            /// <summary>
            /// Raised by every Cleanup; Create remembers the value it started with and stops when
            /// it no longer matches.
            /// </summary>
            internal int Generation;
            internal float NextAttempt;
            internal float NextWarning;
            internal Slot(PlantLot lot) { Lot = lot; }
        }

        /// <summary>
        /// Registers the F10 recreate key and the detailed-logging option. If packs are already
        /// loaded it calls Prepare at once, otherwise it waits for the load event.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            reset = Config.Bind("Teste", "Recriar", new KeyboardShortcut(KeyCode.F10), "F10 perto da flor (ate15m) recria somente ela.");
            Detailed = Config.Bind("Diagnostico", "Detalhado", false, "Registra acertos/bloqueios individuais;spawn/morte/erros sempre registrados.");
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += SceneLoaded;
            if (SL.PacksLoaded) Prepare();
            Message("1.4.0:6 flores+Rainha em " + PlantLot.All[0].Sector + ";veneno100%;F10 recria a mais proxima ate15m.");
        }

        /// <summary>
        /// Builds one temporary Boss-faction template per lot with the variant's name and health,
        /// no regen, no loot and 100 impact resist. Slots that already have a template are skipped,
        /// so repeat calls change nothing.
        /// </summary>
        private void Prepare()
        {
            foreach (var slot in slots)
            {
                if (slot.Template != null) continue;
                slot.Template = new SL_Character
                {
                    UID = slot.Lot.UID, Name = slot.Lot.Variant.Name, SaveType = CharSaveType.Temporary, SceneToSpawn = "", DestroyOnDeath = false,
                    StartingPose = Character.SpellCastType.NONE, Scale = Vector3.one, StartSheathed = true, Faction = Character.Factions.Boss,
                    CharacterVisualsData = new SL_Character.VisualData(), Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1, Chest_ID = -1, Boots_ID = -1, Backpack_ID = -1,
                    Health = slot.Lot.Variant.Health, HealthRegen = 0f, Protection = 0f, Barrier = 0f, ImpactResist = 100f, Damage_Resists = new float[9],
                    LootableOnDeath = false, DropWeapons = false, DropPouchContents = false
                };
                slot.Template.ApplyTemplate();
            }
            Message("7templates temporarios preparados:6normais+1Rainha;UIDs exclusivos;sem loot/sem mob antigo reativado.");
        }

        /// <summary>
        /// Additive loads are ignored. A full scene change stops coroutines, destroys every plant
        /// and clears Visited so the lots can spawn again.
        /// </summary>
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Additive) return;
            StopAllCoroutines();
            foreach (Slot slot in slots) { Cleanup(slot); slot.Visited = false; slot.NextAttempt = 0f; }
            nextScan = 0f;
        }

        private void Update()
        {
            // Non-master clients and other scenes do nothing; spawning happens on the master only.
            if (PhotonNetwork.isNonMasterClientInRoom || SceneManager.GetActiveScene().name != PlantLot.All[0].Sector || CharacterManager.Instance == null) return;
            // Picks the lot closest to a local player within 15 m whose menu is not open. It
            // destroys that lot and resets it so the next scan rebuilds it.
            if (reset.Value.IsDown())
            {
                Slot slot = null; float best = 15f * 15f;
                foreach (Slot candidate in slots)
                {
                    Character player = Nearest(candidate.Lot.Position, 15f);
                    if (player == null || (player.CharacterUI != null && player.CharacterUI.IsMenuFocused)) continue;
                    float distance = (player.CenterPosition - candidate.Lot.Position).sqrMagnitude;
                    if (distance < best) { best = distance; slot = candidate; }
                }
                if (slot != null) { Cleanup(slot); slot.Visited = false; slot.NextAttempt = 0f; Message("F10 somente flor " + slot.Lot.Number); }
            }
            // The scan runs on real time every 0.25 s and waits while any Create is still running.
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 0.25f;
            foreach (Slot slot in slots) if (slot.Creating) return;
            foreach (Slot slot in slots)
            {
                // A lot needs a template, must not have been built yet, must be out of backoff and
                // must have a live local player within 150 m and 12 m of height.
                if (slot.Template == null || slot.Visited || Time.realtimeSinceStartup < slot.NextAttempt || Nearest(slot.Lot.Position, 150f) == null) continue;
                // A failed floor check retries after 2 s and logs why at most once every 15 s.
                if (!TryFloor(slot.Lot, out var floor, out var support, out var reason))
                {
                    if (Time.realtimeSinceStartup >= slot.NextWarning) { Message("FLOR " + slot.Lot.Number + " AGUARDANDO piso/espaco real: " + reason); slot.NextWarning = Time.realtimeSinceStartup + 15f; }
                    slot.NextAttempt = Time.realtimeSinceStartup + 2f;
                    continue;
                }
                // The current generation is passed as the token, and the return limits each scan
                // to one new spawn.
                StartCoroutine(Create(slot, floor, support, slot.Generation));
                return;
            }
        }

        /// <summary>
        /// Spawns the game character, waits for it to initialise, then attaches the visual and the
        /// enemy logic. Any failure ends with the slot free and a 5 s retry delay.
        /// </summary>
        private IEnumerator Create(Slot slot, Vector3 floor, Collider support, int token)
        {
            slot.Creating = true;
            // The character spawns 0.08 above the floor; if Spawn throws, the error is logged and
            // Body stays null.
            try { slot.Body = slot.Template.Spawn(floor + Vector3.up * 0.08f); }
            catch (Exception exception) { Logger.LogError("[FlorPredadora] Receptor nativo: " + exception); }
            Character body = slot.Body;
            if (body == null) { slot.Creating = false; slot.NextAttempt = Time.realtimeSinceStartup + 5f; yield break; }
            body.gameObject.AddComponent<HiddenPlantReceiver>();
            float deadline = Time.realtimeSinceStartup + 25f;
            while (token == slot.Generation && body != null && (body.Stats == null || body.Animator == null || body.Hitboxes == null || body.Hitboxes.Length == 0) && Time.realtimeSinceStartup < deadline) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(2f);
            // A Cleanup during the wait has already reset Creating and destroyed the body, so the
            // coroutine just ends.
            if (token != slot.Generation) yield break;
            if (body == null) { slot.Creating = false; slot.NextAttempt = Time.realtimeSinceStartup + 5f; yield break; }
            try
            {
                // A body that is still not ready is sent to the catch, which cleans up so a later
                // scan tries again.
                if (body.Stats == null || body.Animator == null || body.Hitboxes == null || body.Hitboxes.Length == 0) throw new InvalidOperationException("Receptor nativo nao inicializado;sera tentado novamente");
                body.Teleport(floor + Vector3.up * 0.08f, Quaternion.identity); body.Invincible = false; body.QuestInvicibility = false; body.QuestNonTargetable = false;
                body.Stats.SetHealth(slot.Lot.Variant.Health);
                slot.Actor = new GameObject("Codex_Flor_Predadora_Custom_" + slot.Lot.Number); slot.Actor.transform.position = floor;
                // The visual goes on the support's layer with the variant scale and is handed to
                // PlantEnemy together with the body.
                var visual = slot.Actor.AddComponent<PlantVisual>(); visual.Build(support.gameObject.layer, slot.Lot.Variant);
                body.gameObject.AddComponent<PlantEnemy>().Initialize(body, visual, floor);
                slot.Visited = true; Message("FLOR " + slot.Lot.Number + " PRONTA: " + floor + ";nome=" + slot.Lot.Variant.Name + ";UID=" + slot.Lot.UID + ";apoio=" + support.name + ";vida=" + slot.Lot.Variant.Health + ";escala=" + slot.Lot.Variant.Scale + ";receptor nativo/mira TAB;30m;sem gateNavMesh.");
            }
            catch (Exception exception) { Logger.LogError("[FlorPredadora] Flor " + slot.Lot.Number + " setup falhou;mapa preservado: " + exception); Cleanup(slot); slot.NextAttempt = Time.realtimeSinceStartup + 5f; }
            slot.Creating = false;
        }

        /// <summary>
        /// Finds the firm ground for a lot, then checks there is room above it for the plant.
        /// </summary>
        private static bool TryFloor(PlantLot lot, out Vector3 surface, out Collider support, out string reason)
        {
            surface = lot.Position; support = null; reason = "Piso firme ausente";
            // The ray starts 7 m above the lot and runs 17 m down, so it covers 10 m below the
            // lot's height.
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(lot.Position + Vector3.up * 7f, Vector3.down), 17f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                Collider candidate = hit.collider;
                // Hits are rejected if they are disabled or triggers, steeper than about 45
                // degrees (normal y under 0.7), more than 4 m from the lot height, or on a
                // collider whose name contains "water".
                if (candidate == null || !candidate.enabled || candidate.isTrigger || hit.normal.y < 0.7f || Mathf.Abs(hit.point.y - lot.Position.y) > 4f || candidate.name.ToLowerInvariant().Contains("water")) continue;
                // Of the accepted hits, the one closest in height to the lot wins.
                if (support == null || Mathf.Abs(hit.point.y - lot.Position.y) < Mathf.Abs(surface.y - lot.Position.y)) { surface = hit.point; support = candidate; }
            }
            if (support == null) return false;
            float scale = lot.Variant.Scale;
            // The clear space scales with the variant. For Normal the capsule runs from 1.4 to 3.2
            // m up with radius 1.2; for the queen, 4.48 to 10.24 m with radius 3.84. Any collider
            // other than the support blocks the lot.
            foreach (Collider blocker in Physics.OverlapCapsule(surface + Vector3.up * (1.4f * scale), surface + Vector3.up * (3.2f * scale), 1.2f * scale, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                if (blocker != null && blocker != support) { reason = "Lote bloqueado por " + blocker.name; return false; }
            reason = null; return true;
        }

        /// <summary>
        /// Nearest live local player within the radius and 12 m of height, compared by squared
        /// distance. Returns null if none qualify or the character list is missing.
        /// </summary>
        internal static Character Nearest(Vector3 point, float radius)
        {
            if (CharacterManager.Instance?.Characters == null) return null;
            Character best = null; float bestDistance = radius * radius;
            foreach (Character player in CharacterManager.Instance.Characters.Values)
            {
                if (player == null || !player.IsLocalPlayer || !player.Alive || Mathf.Abs(player.transform.position.y - point.y) > 12f) continue;
                float distance = (player.CenterPosition - point).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = player; }
            }
            return best;
        }
        internal void Message(string text) { Logger.LogMessage("[FlorPredadora] " + text); }

        /// <summary>
        /// Raises the generation first so any running Create for this slot stops. Then it destroys
        /// the body through the network call and the visual. Visited and the backoff are left for
        /// the caller to reset.
        /// </summary>
        private void Cleanup(Slot slot)
        {
            slot.Generation++;
            if (slot.Body != null) CustomCharacters.DestroyCharacterRPC(slot.Body);
            if (slot.Actor != null) Destroy(slot.Actor);
            slot.Body = null; slot.Actor = null; slot.Creating = false;
        }

        /// <summary>
        /// Unsubscribes and destroys every plant, then unregisters each template so the character
        /// UIDs are released.
        /// </summary>
        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= SceneLoaded;
            StopAllCoroutines();
            foreach (Slot slot in slots) { Cleanup(slot); if (slot.Template != null) slot.Template.Unregister(); }
            if (Instance == this) Instance = null;
        }
    }
}
