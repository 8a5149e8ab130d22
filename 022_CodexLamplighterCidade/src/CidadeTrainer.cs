/*
 * Spawns a lantern trainer, a lantern merchant and a primitive market stall in one scene, and
 * stocks that merchant once. Awake patches the external trainer service and
 * Merchant.RefreshInventory with Harmony and prepares the merchant template. Update then polls
 * once per second: the stall comes first, the trainer spawns when a template is registered, and
 * the vendor spawns only once the stall exists. Spawn coroutines carry a generation token, so
 * Cleanup, which runs on every non-additive scene load, can invalidate spawns that are still
 * pending. LanternStock fills the merchant pouch with fixed items, counts and prices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexLamplighterCidade
{
    [BepInPlugin("codex.outward.lamplighter.cidade", "Codex - Lanternas da Cidade", "1.1.0")]
    [BepInDependency("com.lamplighter.outward", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only this scene name passes the gate in Update; RoomX and RoomZ are the world origin
        /// that World adds local offsets to.
        /// </summary>
        private const string Scene = "OCK_codexfendacitadel";
        private const string TrainerUid = "lamplighter-public-trainer";
        private const string MerchantUid = "codex.character.cidade.lanternas";
        private const float RoomX = 1783f;
        private const float RoomZ = 1796.7f;

        private HarmonyLib.Harmony harmony;
        private SL_Character merchantTemplate;
        private Character trainer, vendor;
        private GameObject stall;
        /// <summary>
        /// Times on the Time.unscaledTime clock before which each step may run again; Cleanup
        /// zeroes them so the next tick retries at once.
        /// </summary>
        private float nextTick, nextTrainer, nextVendor, nextStall;
        /// <summary>
        /// Spawn coroutines capture this value; Cleanup increments it so any coroutine started
        /// earlier stops before assigning an NPC.
        /// </summary>
        private int generation;
        private bool spawning;
        private List<Character> players = new List<Character>();
        private static Plugin instance;
        /// <summary>
        /// Candidate local offsets tried in order; the first one with open floor wins. For example
        /// (-28, 28) maps through World to (1755, 255, 1824.7).
        /// </summary>
        private static readonly Vector2[] TrainerSpots = { new Vector2(-28f, 28f), new Vector2(-27f, 27f), new Vector2(-29f, 27f) };
        private static readonly Vector2[] VendorSpots = { new Vector2(-51f, -9.3f), new Vector2(-50.5f, -9.3f) };

        private void Awake()
        {
            instance = this;
            Type trainerServiceType = AccessTools.TypeByName("Lamplighter.Runtime.TrainerService");
            MethodInfo tick = AccessTools.Method(trainerServiceType, "Tick");
            // Throwing here aborts Awake before any patch or event subscription, so the plugin
            // never half-installs.
            if (tick == null) throw new MissingMethodException("Lamplighter trainer Tick");
            harmony = new Harmony("codex.outward.lamplighter.cidade");
            // A Harmony prefix returning false skips the original, so TrainerService.Tick never
            // runs while this patch is active.
            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SkipOriginalTrainer", BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(AccessTools.Method(trainerServiceType, "IsTrainer"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("RecognizeCityTrainer", BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(AccessTools.Method(typeof(Merchant), "RefreshInventory"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("SkipLanternRefresh", BindingFlags.NonPublic | BindingFlags.Static)));
            SL.OnPacksLoaded += Prepare;
            // Subscribing first and then calling directly covers packs that finished loading
            // before Awake; the guard in Prepare keeps the template from being built twice.
            if (SL.PacksLoaded) Prepare();
            SceneManager.sceneLoaded += Loaded;
            Logger.LogMessage("[LanternasCidade] Treinador Lamplighter na praca; vendedor no mercado; Face of the Ancients desativada.");
        }

        private static bool SkipOriginalTrainer() { return false; }
        private static bool RecognizeCityTrainer(Character __0, ref bool __result)
        {
            // Returning true lets the original IsTrainer decide for every character except the one
            // this plugin spawned as trainer.
            if (instance == null || __0 == null || __0 != instance.trainer) return true;
            __result = true;
            return false;
        }
        private static bool SkipLanternRefresh(Merchant __instance)
        {
            // Returns false, skipping RefreshInventory, only for merchants under a LanternStock,
            // so the fixed stock is not replaced; all other merchants refresh normally.
            return __instance == null || __instance.GetComponentInParent<LanternStock>() == null;
        }
        /// <summary>
        /// The y of 255 is only a starting guess; Surface casts from y 280 to find the real floor.
        /// </summary>
        private static Vector3 World(Vector2 local) { return new Vector3(RoomX + local.x, 255f, RoomZ + local.y); }

        private void Prepare()
        {
            // The template is built only once per plugin instance; Update waits until it is
            // non-null.
            if (merchantTemplate != null) return;
            SL_Character template = new SL_Character
            {
                UID = MerchantUid,
                Name = "Liora, Mercadora de Lanternas",
                SaveType = CharSaveType.Temporary,
                SceneToSpawn = "",
                StartingPose = Character.SpellCastType.NONE,
                Scale = Vector3.one,
                StartSheathed = true,
                DestroyOnDeath = false,
                Faction = Character.Factions.NONE,
                Health = 500f,
                HealthRegen = 0f,
                Weapon_ID = -1,
                Shield_ID = -1,
                Helmet_ID = -1,
                Chest_ID = 3100080,
                Boots_ID = 3100082,
                Backpack_ID = -1,
                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Female,
                    SkinIndex = 2,
                    HeadVariationIndex = 3,
                    HairStyleIndex = 8,
                    HairColorIndex = 6
                },
                LootableOnDeath = false,
                DropWeapons = false,
                DropPouchContents = false,
                AutoTeleportWhenFar = false
            };
            // The template is applied before it is stored, so Update never spawns from an
            // unapplied template.
            template.ApplyTemplate();
            merchantTemplate = template;
        }

        private void Loaded(Scene scene, LoadSceneMode mode) { if (mode != LoadSceneMode.Additive) Cleanup(); }

        private void Update()
        {
            // Throttles the whole routine to one pass per real second, independent of time scale
            // and pause.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            Scene active = SceneManager.GetActiveScene();
            // Only the master client or a solo game spawns; non-master clients in a room skip
            // everything.
            if (active.name != Scene || loader == null || !loader.IsOverallLoadingDone || PhotonNetwork.isNonMasterClientInRoom ||
                CharacterManager.Instance == null || merchantTemplate == null) return;
            players.Clear();
            CharacterManager.Instance.FindCharactersInRange(World(new Vector2(-30f, 10f)), 150f, ref players);
            bool ready = false;
            foreach (Character player in players)
                if (player != null && player.IsLocalPlayer && player.Alive && player.transform.position.y > 220f) { ready = true; break; }
            if (!ready) return;

            if (stall == null && Time.unscaledTime >= nextStall)
            {
                nextStall = Time.unscaledTime + 8f;
                // BuildStall returns null when the floor is missing or the area is blocked; both
                // that and an exception leave stall null, so it is retried after 8 seconds.
                try { stall = BuildStall(); }
                catch (Exception e) { Logger.LogWarning("[LanternasCidade] Banca aguardando: " + e); }
            }

            if (!spawning && trainer == null && Time.unscaledTime >= nextTrainer)
            {
                nextTrainer = Time.unscaledTime + 8f;
                SL_Character template;
                if (CustomCharacters.Templates.TryGetValue(TrainerUid, out template) && template != null)
                    foreach (Vector2 point in TrainerSpots)
                    {
                        Vector3 floor; Collider support;
                        // StartCoroutine runs Spawn up to its first yield at once, so spawning is
                        // already true when the vendor check below runs, and at most one NPC
                        // spawns per pass.
                        if (Surface(World(point), out floor, out support) && Clear(floor, support)) { StartCoroutine(Spawn(template, floor, true, generation)); break; }
                    }
            }
            // The vendor waits for the stall, so the merchant never appears without its stall.
            if (!spawning && stall != null && vendor == null && Time.unscaledTime >= nextVendor)
            {
                nextVendor = Time.unscaledTime + 8f;
                foreach (Vector2 point in VendorSpots)
                {
                    Vector3 floor; Collider support;
                    if (Surface(World(point), out floor, out support) && Clear(floor, support)) { StartCoroutine(Spawn(merchantTemplate, floor, false, generation)); break; }
                }
            }
        }

        private static bool Surface(Vector3 guess, out Vector3 floor, out Collider support)
        {
            floor = guess; support = null;
            // Uses the scene object found by this exact name; if it is absent, disabled or
            // inactive, no spawn point is accepted.
            GameObject surface = GameObject.Find("Piso_Principal_Colisor");
            Collider collider = surface == null ? null : surface.GetComponent<Collider>();
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            RaycastHit hit;
            // The ray starts at y 280 and reaches 60 units, so it only hits between y 220 and 280.
            // Normals with y below 0.8, slopes steeper than about 37 degrees, are rejected.
            if (!collider.Raycast(new Ray(new Vector3(guess.x, 280f, guess.z), Vector3.down), out hit, 60f) ||
                hit.point.y < 220f || hit.normal.y < .8f) return false;
            floor = hit.point; support = collider;
            return true;
        }

        private static bool Clear(Vector3 floor, Collider support)
        {
            // Tests a capsule of radius 0.5 from 0.75 to 1.7 above the floor, ignoring triggers
            // and the floor collider itself; any other environment collider blocks the spot.
            foreach (Collider c in Physics.OverlapCapsule(floor + Vector3.up * .75f, floor + Vector3.up * 1.7f, .5f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                if (c != null && c != support) return false;
            return true;
        }

        private IEnumerator Spawn(SL_Character template, Vector3 floor, bool isTrainer, int token)
        {
            spawning = true;
            Character body = null;
            // The NPC spawns 0.12 above the floor, with the trainer turned 135 degrees and the
            // vendor facing 0, each under a freshly generated UID.
            try { body = template.Spawn(floor + Vector3.up * .12f, new Vector3(0f, isTrainer ? 135f : 0f, 0f), UID.Generate().ToString(), string.Empty); }
            catch (Exception e) { Logger.LogError("[LanternasCidade] Spawn: " + e); }
            float deadline = Time.unscaledTime + 25f;
            // Polls every 0.25 s for up to 25 s until the character is initialized and has an
            // animator and visuals, then waits one more second before finishing setup.
            while (body != null && token == generation && (!body.Initialized || body.Animator == null || body.GetComponentInChildren<CharacterVisuals>(true) == null) && Time.unscaledTime < deadline)
                yield return new WaitForSeconds(.25f);
            yield return new WaitForSeconds(1f);
            // A changed generation means Cleanup ran meanwhile; it already stopped coroutines and
            // reset spawning.
            if (token != generation) { yield break; }
            try
            {
                if (body == null || !body.Initialized || body.Animator == null) throw new InvalidOperationException("NPC nao inicializado");
                Vector3 safeFloor; Collider support;
                // The floor is sampled again because the scene can change during the wait, and the
                // body is teleported onto the fresh hit point.
                if (!Surface(floor, out safeFloor, out support)) throw new InvalidOperationException("piso indisponivel");
                body.Teleport(safeFloor + Vector3.up * .12f, Quaternion.Euler(0f, isTrainer ? 135f : 0f, 0f));
                body.Invincible = true;
                body.QuestInvicibility = true;
                body.QuestNonTargetable = true;
                // The field is only set after setup succeeds, so a failed NPC leaves trainer or
                // vendor null and Update retries it.
                if (isTrainer) trainer = body; else { AttachMerchant(body); vendor = body; }
                Logger.LogMessage("[LanternasCidade] " + (isTrainer ? "Treinador" : "Mercadora") + " pronto em " + safeFloor);
            }
            catch (Exception e)
            {
                Logger.LogWarning("[LanternasCidade] NPC aguardando: " + e);
                if (body != null) CustomCharacters.DestroyCharacterRPC(body);
                // After a failure the retry waits 10 seconds instead of the usual 8 set in Update.
                if (isTrainer) nextTrainer = Time.unscaledTime + 10f; else nextVendor = Time.unscaledTime + 10f;
            }
            // Reached on success and on handled failure, so the spawning flag is released for the
            // next NPC.
            spawning = false;
        }

        private GameObject BuildStall()
        {
            Vector3 floor; Collider support;
            // The stall sits at local (-51, -7), world (1732, 255, 1789.7) before the floor snap,
            // close to both vendor spots.
            if (!Surface(World(new Vector2(-51f, -7f)), out floor, out support)) return null;
            Vector3 center = floor + Vector3.up * 1.6f;
            // A box with half-extents 2.8 x 1.5 x 2.1 centered 1.6 above the floor covers heights
            // 0.1 to 3.1; any non-floor environment collider there cancels the build.
            foreach (Collider c in Physics.OverlapBox(center, new Vector3(2.8f, 1.5f, 2.1f), Quaternion.identity, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                if (c != null && c != support) return null;
            GameObject root = new GameObject("Codex_Lanternas_Banca");
            // The root goes into the floor's scene so it belongs to the same scene as the floor.
            SceneManager.MoveGameObjectToScene(root, support.gameObject.scene);
            root.transform.position = floor;
            Material wood = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")); wood.color = new Color(.4f, .28f, .19f); wood.enableInstancing = true;
            Material cloth = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")); cloth.color = new Color(.1f, .31f, .37f); cloth.enableInstancing = true;
            Material flame = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")); flame.color = new Color(1f, .72f, .28f); flame.enableInstancing = true;
            if (flame.HasProperty("_EmissionColor")) { flame.EnableKeyword("_EMISSION"); flame.SetColor("_EmissionColor", new Color(.55f, .29f, .07f)); }
            // Materials created at runtime are not destroyed along with the GameObject, so
            // StallAssets holds them and frees them with the stall.
            root.AddComponent<StallAssets>().Track(wood, cloth, flame);
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    Piece(root, "Poste", PrimitiveType.Cylinder, new Vector3(x * 2.2f, 1.45f, z * 1.55f), new Vector3(.14f, 1.45f, .14f), wood, true);
            Piece(root, "Balcao", PrimitiveType.Cube, new Vector3(0f, .95f, .35f), new Vector3(4.5f, .18f, 1f), wood, true);
            for (int side = -1; side <= 1; side += 2) Piece(root, "Pe", PrimitiveType.Cube, new Vector3(side * 1.8f, .48f, .35f), new Vector3(.2f, .96f, .8f), wood, true);
            Piece(root, "Toldo", PrimitiveType.Cube, new Vector3(0f, 2.9f, 0f), new Vector3(4.8f, .12f, 3.5f), cloth, false);
            // Three lanterns at x -1.25, 0 and 1.25, each a base, a glowing sphere and a cap
            // resting on the counter.
            for (int i = 0; i < 3; i++)
            {
                float x = -1.25f + 1.25f * i;
                Piece(root, "Lanterna_Base", PrimitiveType.Cylinder, new Vector3(x, 1.12f, .35f), new Vector3(.36f, .11f, .36f), wood, false);
                Piece(root, "Lanterna_Lume", PrimitiveType.Sphere, new Vector3(x, 1.36f, .35f), new Vector3(.26f, .32f, .26f), flame, false);
                Piece(root, "Lanterna_Topo", PrimitiveType.Cylinder, new Vector3(x, 1.62f, .35f), new Vector3(.42f, .05f, .42f), wood, false);
            }
            Logger.LogMessage("[LanternasCidade] Banca pronta em " + floor);
            return root;
        }

        private static void Piece(GameObject root, string name, PrimitiveType type, Vector3 local, Vector3 scale, Material material, bool solid)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = "Lanternas_" + name;
            // Passing false keeps the local position and scale set next relative to the stall
            // root.
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = local;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            Collider solidCollider = part.GetComponent<Collider>();
            // Decorative pieces lose their colliders so only posts, counter and legs block
            // movement.
            if (!solid && solidCollider != null) Destroy(solidCollider);
        }

        private void Cleanup()
        {
            // Increment first so any coroutine still mid-wait sees a stale token.
            generation++;
            StopAllCoroutines();
            spawning = false;
            if (trainer != null) CustomCharacters.DestroyCharacterRPC(trainer);
            if (vendor != null) CustomCharacters.DestroyCharacterRPC(vendor);
            trainer = vendor = null;
            if (stall != null) Destroy(stall);
            stall = null;
            players.Clear();
            // Zeroed timers let Update rebuild the stall and NPCs on the first eligible tick after
            // a reload.
            nextTick = nextTrainer = nextVendor = nextStall = 0f;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= Loaded;
            SL.OnPacksLoaded -= Prepare;
            Cleanup();
            if (harmony != null) harmony.UnpatchSelf();
            // Cleared only when it still points here, so a newer Plugin instance stays referenced.
            if (instance == this) instance = null;
        }
    }

    public sealed class StallAssets : MonoBehaviour
    {
        private readonly List<Material> materials = new List<Material>();
        public void Track(params Material[] values) { materials.AddRange(values); }
        private void OnDestroy() { foreach (Material material in materials) if (material != null) Destroy(material); }
    }

    public sealed class LanternStock : MonoBehaviour
    {
        /// <summary>
        /// Until this is assigned, Update returns early and the pouch stays untouched.
        /// </summary>
        public Merchant Merchant;
        private bool filled;
        /// <summary>
        /// Items, Quantities and Prices are parallel arrays read by the same index, so they must
        /// keep the same length and order.
        /// </summary>
        private static readonly int[] Items = { 5100010, 5100000, 5100100, 5100090, 5100080, 5100110, 5100070, 6600070, 6200150 };
        private static readonly int[] Quantities = { 2, 2, 2, 1, 1, 1, 2, 8, 2 };
        private static readonly int[] Prices = { 15, 25, 25, 300, 500, 250, 20, 6, 65 };

        private void Update()
        {
            if (filled || PhotonNetwork.isNonMasterClientInRoom || Merchant == null || Merchant.MerchantPouch == null ||
                ItemManager.Instance == null || ResourcesPrefabManager.Instance == null || !ResourcesPrefabManager.Instance.Loaded) return;
            ItemContainer stock = Merchant.MerchantPouch;
            for (int i = 0; i < Items.Length; i++)
            {
                // IDs whose prefab cannot be resolved are skipped rather than stopping the fill.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(Items[i]) == null) continue;
                for (int j = 0; j < Quantities[i]; j++)
                {
                    Item item = ItemManager.Instance.GenerateItem(Items[i]);
                    if (item == null) break;
                    item.ChangeParent(stock.transform);
                    // A stackable item becomes one stack of the full quantity, and setting j ends
                    // the inner loop; for example entry 7 yields one stack of 8 if stackable,
                    // otherwise eight separate items.
                    if (item.IsStackable) { item.RemainingAmount = Quantities[i]; j = Quantities[i]; }
                    ItemStats stats = item.Stats;
                    if (stats != null) At.SetField(stats, "m_baseValue", Prices[i]);
                    At.SetField(item, "m_overrideBuyModifier", 1f);
                }
            }
            stock.ContainedSilver = 1000;
            // Set only after a complete pass, so stocking happens once per component even though
            // Update keeps running.
            filled = true;
        }
    }
}
