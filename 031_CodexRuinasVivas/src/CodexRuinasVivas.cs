/*
 * Populates one named scene with scripted resident characters and keeps them there. The plugin
 * builds one SideLoader character template per entry in Residents. While a living local player is
 * in range, it spawns at most one missing resident per scan, at a free, level ground spot near
 * that resident's anchor. Each spawn coroutine waits for the character to initialize, re-checks
 * the spot, makes the character invulnerable and gives it either a rebuilt NodeCanvas dialogue or,
 * for the resident keyed "maia", AttachMerchant. Residents with a Route also get ResidentWalk. A
 * Harmony prefix stops merchants under a PotionStock from refreshing, so the stock PotionStock
 * adds once stays, and a generation counter bumped by Cleanup invalidates spawns still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace CodexRuinasVivas
{
    /// <summary>
    /// Immutable description of one resident; Plugin keeps these in a static array whose indexes
    /// also address the templates, bodies and retryAt arrays.
    /// </summary>
    internal sealed class Resident
    {
        /// <summary>
        /// Suffix of the template UID, and the value Update and Spawn compare against "maia" to
        /// pick the hospital floor and the merchant setup.
        /// </summary>
        internal readonly string Key;
        internal readonly string Name;
        /// <summary>
        /// Anchor for spawning; only its x and z matter, because the ground raycast replaces the
        /// height.
        /// </summary>
        internal readonly Vector3 Position;
        internal readonly bool Female;
        internal readonly string Greeting;
        /// <summary>
        /// Parallel to Answers: AttachDialogue reads Answers[i] for each Questions[i], so Answers
        /// must be at least as long or the dialogue build throws and the spawn is retried.
        /// </summary>
        internal readonly string[] Questions;
        internal readonly string[] Answers;
        /// <summary>
        /// Item ids passed unchanged as the template's Chest_ID and Boots_ID.
        /// </summary>
        internal readonly int Chest;
        internal readonly int Boots;
        /// <summary>
        /// Optional waypoints for ResidentWalk; null leaves the resident standing, and ResidentWalk
        /// rejects a route with fewer than two points.
        /// </summary>
        internal readonly Vector3[] Route;

        internal Resident(string key, string name, Vector3 position, bool female, string greeting,
            string[] questions, string[] answers, int chest, int boots, Vector3[] route = null)
        {
            Key = key; Name = name; Position = position; Female = female; Greeting = greeting;
            Questions = questions; Answers = answers; Chest = chest; Boots = boots; Route = route;
        }
    }

    [BepInPlugin("codex.outward.ruinas.vivas", "Codex - Vozes do Sol Partido", "1.2.1")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Active scene name that gates all spawning; ResidentWalk compares against the same text
        /// written out literally.
        /// </summary>
        private const string Region = "OCK_codexgraytest";
        /// <summary>
        /// Candidate displacements tried in order around a resident's anchor: the anchor itself
        /// first, then 3 units along each of +x, -x, +z and -z.
        /// </summary>
        private static readonly Vector3[] Offsets = {
            Vector3.zero, new Vector3(3f, 0f, 0f), new Vector3(-3f, 0f, 0f),
            new Vector3(0f, 0f, 3f), new Vector3(0f, 0f, -3f) };
        private static readonly Resident[] Residents =
        {
            new Resident("senna", "Senna, Guardiã das Memórias", new Vector3(-16f, 0f, 34f), true,
                "Chegou às Ruínas do Sol Partido. O sino ainda está de pé, mas ninguém concorda sobre a última vez que tocou.",
                new[] {"O que aconteceu aqui?", "Por que ficaram nas ruínas?"},
                new[] {"Uma tempestade de areia cobriu a antiga estrada. Quando o vento passou, o poço ainda dava água, mas as caravanas tinham sumido. Uns chamam isso de desastre; outros, de recomeço.", "Porque alguém precisava lembrar os caminhos. Consertamos as casas ao redor do poço e deixamos uma luz acesa para quem ainda possa voltar."},
                3000120, 3000205),
            new Resident("iram", "Iram, Guardião das Brasas", new Vector3(17f, 0f, 33f), false,
                "A fogueira não afasta o deserto. Mas, à noite, ajuda a reconhecer um rosto do outro.",
                new[] {"Quem acendeu esta fogueira?", "Você viu a estrada antiga?"},
                new[] {"A primeira chama veio da ferraria. Desde então cada viajante deixa um graveto. Não é um ritual: é o jeito que encontramos de dizer que chegou em segurança.", "Só pedaços. As pedras do caminho apontam para além da crista. Senna diz que havia uma rota comercial; eu só encontrei marcas de rodas sob a areia."},
                3100150, 3100152),
            new Resident("orin", "Orin, Moleiro do Vento", new Vector3(43f, 0f, 34f), false,
                "O moinho range, mas ainda gira. Enquanto girar, esta vila tem o que fazer amanhã.",
                new[] {"O moinho ainda funciona?", "O que chega de fora?"},
                new[] {"Funciona quando o vento coopera. O resto do tempo, conserto engrenagens e escuto histórias de quem atravessa as ruínas.", "Pouca coisa: grão, ferramentas e notícias. Depois da tempestade, uma notícia confiável ficou mais rara que água."},
                3000030, 3000034),
            new Resident("lia", "Lia, Mensageira", new Vector3(35f, 0f, 72f), true,
                "Levo notícias entre as casas do norte. Há sempre alguém esperando uma carta.",
                new[] {"Como está a estrada?"},
                new[] {"O caminho está aberto. Só a areia muda de lugar."},
                3000200, 3000205, new[] { new Vector3(35,0,72), new Vector3(69,0,76),
                    new Vector3(105,0,76), new Vector3(135,0,75) }),
            new Resident("tarek", "Tarek, Caravaneiro", new Vector3(62f, 0f, 34f), false,
                "As carroças chegam devagar, mas chegam. Uma cidade vive de caminhos.",
                new[] {"Para onde vai?"}, new[] {"Até o posto das caravanas e de volta ao mercado."},
                3000010, 3000012, new[] { new Vector3(62,0,34), new Vector3(88,0,34),
                    new Vector3(120,0,35), new Vector3(145,0,37) }),
            new Resident("nara", "Nara, Moradora", new Vector3(23f, 0f, -29f), true,
                "As casas do sul estão quase prontas. Ainda falta muita madeira.",
                new[] {"Precisa de ajuda?"}, new[] {"Por enquanto, uma boa conversa já ajuda."},
                3000132, 3000136, new[] { new Vector3(23,0,-29), new Vector3(56,0,-34),
                    new Vector3(94,0,-37), new Vector3(133,0,-38) }),
            new Resident("bren", "Bren, Artesão", new Vector3(-32f, 0f, 31f), false,
                "Passeio pela feira para ver o que as caravanas trouxeram.",
                new[] {"O que procura?"}, new[] {"Ferramentas, tecido e boas histórias."},
                3000020, 3000012, new[] { new Vector3(-32,0,31), new Vector3(-22,0,30),
                    new Vector3(-9,0,30) }),
            new Resident("maia", "Maia, Boticária", new Vector3(105.4f, 0f, -56f), true,
                "Entre. Tenho remédios para a estrada.", Array.Empty<string>(),
                Array.Empty<string>(), 3000120, 3000205)
        };

        /// <summary>
        /// Built lazily by Prepare; a null entry means that resident is never spawned.
        /// </summary>
        private readonly SL_Character[] templates = new SL_Character[Residents.Length];
        /// <summary>
        /// Live character per resident, set as soon as the spawn call returns so Cleanup can
        /// destroy it even while Spawn is still waiting on it.
        /// </summary>
        private readonly Character[] bodies = new Character[Residents.Length];
        /// <summary>
        /// Unscaled time before which Update skips a resident: 8 s after no free spot was found, 10
        /// s after a failed spawn.
        /// </summary>
        private readonly float[] retryAt = new float[Residents.Length];
        private List<Character> nearby = new List<Character>();
        private Collider ground;
        private float nextScan;
        private bool spawning;
        /// <summary>
        /// Incremented by Cleanup; Spawn captures it as a token and stops if it has changed, so a
        /// coroutine from an earlier scene cannot configure a body.
        /// </summary>
        private int generation;

        private void Awake()
        {
            // A prefix returning false skips the original method, so RefreshInventory runs only
            // for merchants with no PotionStock on themselves or a parent.
            new Harmony("codex.outward.ruinas.vivas.potions").Patch(
                AccessTools.Method(typeof(Merchant), "RefreshInventory"),
                new HarmonyMethod(typeof(Plugin).GetMethod(nameof(SkipPotionRefresh),
                    BindingFlags.Static | BindingFlags.NonPublic)));
            // Templates are built either now, if packs are already loaded, or when the load event
            // fires; Prepare skips filled slots, so both paths together build each template once.
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += OnSceneLoaded;
            if (SL.PacksLoaded) Prepare();
            Logger.LogMessage("[RuinasVivas] Aguardando a região " + Region);
        }

        private static bool SkipPotionRefresh(Merchant __instance) =>
            __instance == null || __instance.GetComponentInParent<PotionStock>() == null;

        /// <summary>
        /// Creates and applies one SL_Character per resident that lacks one; entries built earlier
        /// are left alone, so repeated calls are harmless.
        /// </summary>
        private void Prepare()
        {
            for (int i = 0; i < Residents.Length; i++)
            {
                if (templates[i] != null) continue;
                Resident r = Residents[i];
                // The UID combines a fixed prefix with the resident key, so keys must be unique or
                // two templates share an id. The template is unsaved, has no weapon, shield,
                // helmet or backpack, cannot be looted and drops nothing.
                SL_Character t = new SL_Character
                {
                    UID = "codex.character.ruinas.solpartido." + r.Key, Name = r.Name,
                    SaveType = CharSaveType.None, SceneToSpawn = "", StartingPose = Character.SpellCastType.NONE,
                    Scale = Vector3.one, StartSheathed = true, DestroyOnDeath = false, Faction = Character.Factions.NONE,
                    Health = 500f, HealthRegen = 0f,
                    Weapon_ID = -1, Shield_ID = -1, Helmet_ID = -1,
                    Chest_ID = r.Chest, Boots_ID = r.Boots, Backpack_ID = -1,
                    CharacterVisualsData = new SL_Character.VisualData
                    {
                        Gender = r.Female ? Character.Gender.Female : Character.Gender.Male,
                        SkinIndex = r.Female ? 1 : 2,
                        HeadVariationIndex = r.Female ? 2 : 3,
                        HairStyleIndex = r.Female ? 8 : 3,
                        HairColorIndex = r.Female ? 6 : 7
                    },
                    LootableOnDeath = false, DropWeapons = false, DropPouchContents = false,
                    AutoTeleportWhenFar = false
                };
                // Applied before being stored, so a template that throws here leaves its slot null
                // and the loop stops there; the next Prepare call retries from that slot.
                t.ApplyTemplate();
                templates[i] = t;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A single-mode load replaces the scene and destroys or orphans the residents, while
            // an additive load keeps them, so only a single-mode load resets spawn state.
            if (mode != LoadSceneMode.Additive) Cleanup();
        }

        /// <summary>
        /// Spawns residents gradually while the player is in the region.
        /// </summary>
        private void Update()
        {
            // Both the scene check and the throttle come first, so outside the region this costs
            // one name comparison per frame, and scans run at most every 1.5 s of unscaled time.
            if (SceneManager.GetActiveScene().name != Region || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1.5f;
            // Spawning is also skipped while one spawn coroutine is pending, and on a network
            // client that is not the master.
            if (spawning || PhotonNetwork.isNonMasterClientInRoom) return;
            var loader = NetworkLevelLoader.Instance;
            var chars = CharacterManager.Instance;
            if (loader == null || !loader.IsOverallLoadingDone || loader.IsGameplayPaused || chars == null) return;
            // The walkable ground collider is looked up once per scene and cached; if the scene
            // does not contain it yet, the scan is abandoned until the next tick.
            if (ground == null)
            {
                GameObject g = GameObject.Find("OrganicWalkableGround");
                ground = g == null ? null : g.GetComponent<Collider>();
                if (ground == null) return;
            }
            nearby.Clear();
            // Finds characters within 205 units of a fixed point in the scene; residents spawn
            // only while a living local player is among them.
            chars.FindCharactersInRange(new Vector3(70f, 0f, 25f), 205f, ref nearby);
            bool playerNearby = false;
            foreach (Character c in nearby)
                if (c != null && c.IsLocalPlayer && c.Alive) { playerNearby = true; break; }
            if (!playerNearby) return;
            // The first resident with a template, no body and an expired retry time that yields a
            // free spot starts spawning, and the scan returns immediately, so at most one spawn
            // starts per scan.
            for (int i = 0; i < Residents.Length; i++)
            {
                if (templates[i] == null || bodies[i] != null || Time.unscaledTime < retryAt[i]) continue;
                foreach (Vector3 offset in Offsets)
                {
                    Vector3 point;
                    // Maia's offsets are scaled by 0.25, so her candidates are her anchor and
                    // points 0.75 units away, tested against the hospital floor instead of the
                    // open ground.
                    bool found = Residents[i].Key == "maia"
                        ? TryHospitalSpot(Residents[i].Position + offset * 0.25f, null, out point)
                        : TrySpot(Residents[i].Position + offset, null, out point);
                    if (found)
                    {
                        StartCoroutine(Spawn(i, point, generation));
                        return;
                    }
                }
                // All five candidates were blocked or off the ground, so this resident waits 8 s
                // while the loop goes on to the next one.
                retryAt[i] = Time.unscaledTime + 8f;
            }
        }

        /// <summary>
        /// Finds a standable point below or near guess on the cached ground collider; self is the
        /// character whose own colliders should be ignored, or null when none exists yet.
        /// </summary>
        private bool TrySpot(Vector3 guess, Character self, out Vector3 point)
        {
            point = guess;
            if (ground == null || !ground.enabled || !ground.gameObject.activeInHierarchy) return false;
            RaycastHit hit;
            // The ray starts 5 units above the guess and reaches 12, covering heights from +5 to
            // -7 relative to it, and a normal with y below 0.8 (steeper than about 37°) is
            // rejected.
            if (!ground.Raycast(new Ray(guess + Vector3.up * 5f, Vector3.down), out hit, 12f) || hit.normal.y < 0.8f) return false;
            point = hit.point;
            // The capsule's sphere centers sit 0.65 and 1.65 above the point with radius 0.48, so
            // it spans roughly 0.17 to 2.13 above the point. Any environment collider there other
            // than the ground, and not belonging to self, makes the spot occupied; with self null,
            // every such collider counts.
            foreach (Collider c in Physics.OverlapCapsule(point + Vector3.up * 0.65f,
                point + Vector3.up * 1.65f, 0.48f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                if (c != null && c != ground && (self == null || c.GetComponentInParent<Character>() != self)) return false;
            return true;
        }

        /// <summary>
        /// Same test as TrySpot against the "StoneFloor" collider, looked up on every call, with a
        /// slimmer 0.4 radius so the closer spacing used for Maia can still fit.
        /// </summary>
        private static bool TryHospitalSpot(Vector3 guess, Character self, out Vector3 point)
        {
            point = guess;
            GameObject floor = GameObject.Find("StoneFloor");
            Collider ground = floor == null ? null : floor.GetComponent<Collider>();
            RaycastHit hit;
            if (ground == null || !ground.Raycast(new Ray(guess + Vector3.up * 5f, Vector3.down), out hit, 12f) ||
                hit.normal.y < 0.8f) return false;
            point = hit.point;
            foreach (Collider c in Physics.OverlapCapsule(point + Vector3.up * 0.65f,
                point + Vector3.up * 1.65f, 0.4f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                if (c != null && c != ground && (self == null || c.GetComponentInParent<Character>() != self)) return false;
            return true;
        }

        /// <summary>
        /// Spawns resident index at point and finishes its setup once the character is ready; token
        /// is the generation at the time of the request.
        /// </summary>
        private IEnumerator Spawn(int index, Vector3 point, int token)
        {
            // Blocks Update from starting another spawn until this one ends; Cleanup also clears
            // it when coroutines are stopped.
            spawning = true;
            Character body = null;
            try
            {
                // The character is spawned 0.12 units above the ground point so it does not start
                // intersecting the floor.
                body = templates[index].Spawn(point + Vector3.up * 0.12f, null, null);
                bodies[index] = body;
            }
            catch (Exception e) { Logger.LogError("[RuinasVivas] Spawn: " + e); }
            // Polls every 0.25 s for up to 25 s of unscaled time until the character is
            // initialized and has an animator and visuals; a null body or a changed generation
            // ends the wait at once.
            float deadline = Time.unscaledTime + 25f;
            while (body != null && token == generation && (!body.Initialized || body.Animator == null ||
                body.GetComponentInChildren<CharacterVisuals>(true) == null) && Time.unscaledTime < deadline)
                yield return new WaitForSeconds(0.25f);
            if (token != generation) yield break;
            try
            {
                // Re-checked after the wait, because the loop also ends on the deadline; throwing
                // sends an incomplete character to the catch, which destroys it and schedules a
                // retry.
                if (body == null || !body.Initialized || body.Animator == null ||
                    body.GetComponentInChildren<CharacterVisuals>(true) == null)
                    throw new InvalidOperationException("Personagem incompleto");
                Vector3 target;
                // The spot is tested again with the new body as self, since something may have
                // moved in while it loaded; its own colliders do not count.
                bool found = Residents[index].Key == "maia"
                    ? TryHospitalSpot(point, body, out target)
                    : TrySpot(point, body, out target);
                if (!found)
                    throw new InvalidOperationException("Local ocupado");
                // Placed on the re-found point facing a fixed yaw of 160°.
                body.Teleport(target + Vector3.up * 0.12f, Quaternion.Euler(0f, 160f, 0f));
                body.Invincible = true;
                body.QuestInvicibility = true;
                body.QuestNonTargetable = true;
                if (Residents[index].Key == "maia") AttachMerchant(body); else AttachDialogue(body, Residents[index]);
                // Walking is added after the dialogue controller is attached, because
                // ResidentWalk.Setup looks for that controller to pause during conversations.
                if (Residents[index].Route != null)
                    body.gameObject.AddComponent<ResidentWalk>().Setup(body, Residents[index].Route, ground);
                Logger.LogMessage("[RuinasVivas] " + body.Name + " pronto em " + target);
            }
            catch (Exception e)
            {
                // Any setup failure, including one thrown by AttachDialogue or ResidentWalk.Setup,
                // lands here; the partly built character is destroyed and the slot reopens after
                // 10 s.
                Logger.LogWarning("[RuinasVivas] Tentará novamente: " + e);
                if (body != null) CustomCharacters.DestroyCharacterRPC(body);
                bodies[index] = null;
                retryAt[index] = Time.unscaledTime + 10f;
            }
            // Not reached when the token check exits early, but Cleanup, which changed the token,
            // has already reset the flag.
            spawning = false;
        }

        /// <summary>
        /// Gives the body a dialogue by cloning a trainer controller prefab from Resources and
        /// replacing its whole graph with the resident's lines.
        /// </summary>
        private static void AttachDialogue(Character body, Resident resident)
        {
            GameObject template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            if (template == null) throw new InvalidOperationException("TrainerTemplate indisponível");
            GameObject controller = UnityEngine.Object.Instantiate(template);
            controller.name = "RuinasVivas_Dialogo_" + resident.Key;
            // Parented with worldPositionStays false, so the clone keeps its prefab-local offset
            // relative to the body.
            controller.transform.SetParent(body.transform, false);
            try
            {
                DialogueTreeController treeController = controller.GetComponentInChildren<DialogueTreeController>(true);
                DialogueActor actor = controller.GetComponentInChildren<DialogueActor>(true);
                Graph graph = treeController == null ? null : treeController.graph;
                DialogueTree tree = graph as DialogueTree;
                // The graph must be a DialogueTreeExt and an actor must exist; otherwise the clone
                // is useless and this throws into the catch below.
                if (!(graph is DialogueTreeExt) || actor == null)
                    throw new InvalidOperationException("Diálogo nativo incompleto");
                System.Collections.Generic.List<DialogueTree.ActorParameter> parameters =
                    At.GetField<DialogueTree>(tree, "_actorParameters") as System.Collections.Generic.List<DialogueTree.ActorParameter>;
                // The tree's _actorParameters value must be a list with at least one entry; its
                // first entry is rebound to this actor under the resident's name.
                if (parameters == null || parameters.Count == 0)
                    throw new InvalidOperationException("Ator do diálogo ausente");
                actor.SetName(body.Name);
                parameters[0].actor = actor;
                parameters[0].name = body.Name;
                // All prefab nodes are dropped, so the rebuilt graph holds only the nodes added
                // below.
                graph.allNodes.Clear();
                StatementNodeExt greeting = Line(graph, body.Name, resident.Greeting);
                MultipleChoiceNodeExt choice = graph.AddNode<MultipleChoiceNodeExt>();
                graph.primeNode = greeting;
                // The greeting leads into the choice node. For each question i, choice output i
                // goes to answer i, which loops back to the choice. Senna's two questions use
                // outputs 0 and 1, and the farewell takes output 2.
                graph.ConnectNodes(greeting, choice, -1, -1);
                for (int i = 0; i < resident.Questions.Length; i++)
                {
                    choice.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(resident.Questions[i])));
                    StatementNodeExt answer = Line(graph, body.Name, resident.Answers[i]);
                    graph.ConnectNodes(choice, answer, i, -1);
                    graph.ConnectNodes(answer, choice, -1, -1);
                }
                // The farewell is always the last choice; its reply node has no outgoing
                // connection, so the conversation ends there.
                choice.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Até logo.")));
                StatementNodeExt goodbye = Line(graph, body.Name, "Que os caminhos tragam você de volta.");
                graph.ConnectNodes(choice, goodbye, resident.Questions.Length, -1);
                // Activated only after the graph is rebuilt.
                controller.SetActive(true);
            }
            catch
            {
                // The half-built controller is removed before rethrowing, so Spawn's catch can
                // destroy the body without stray children.
                UnityEngine.Object.Destroy(controller);
                throw;
            }
        }

        /// <summary>
        /// Adds a statement node spoken by speaker; the greeting, every answer and the farewell are
        /// all built here.
        /// </summary>
        private static StatementNodeExt Line(Graph graph, string speaker, string text)
        {
            StatementNodeExt node = graph.AddNode<StatementNodeExt>();
            node.SetActorName(speaker);
            node.statement = new Statement(text);
            node.ContinueOnStatementFinished = true;
            return node;
        }

        /// <summary>
        /// Discards every resident and resets scanning so a later visit spawns fresh. Called on
        /// single-mode scene loads and on plugin destruction.
        /// </summary>
        private void Cleanup()
        {
            // Bumped before the coroutines are stopped, so any Spawn that still runs sees a stale
            // token and exits before touching a body.
            generation++;
            StopAllCoroutines();
            spawning = false;
            ground = null;
            nearby.Clear();
            // Zero lets the next Update scan immediately instead of waiting out the 1.5 s
            // throttle.
            nextScan = 0f;
            for (int i = 0; i < Residents.Length; i++)
            {
                if (bodies[i] != null) CustomCharacters.DestroyCharacterRPC(bodies[i]);
                bodies[i] = null;
                retryAt[i] = 0f;
            }
        }

        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Cleanup();
            // Templates are unregistered but stay in the array, so a later Prepare call would skip
            // them.
            foreach (SL_Character template in templates) if (template != null) template.Unregister();
        }
    }

    /// <summary>
    /// Placed on or above a Merchant, it fills that merchant's pouch once with a fixed list of
    /// items and silver; the Harmony prefix keeps the merchant's own refresh from replacing it.
    /// </summary>
    public sealed class PotionStock : MonoBehaviour
    {
        private static readonly int[] Items = {
            4300010, 4300020, 4300030, 4300240, 4300250, 4300260,
            9301001, 9301002, 9301003, 9301004
        };
        /// <summary>
        /// Parallel to Items: Quantities[entry] is the amount for Items[entry], so both arrays must
        /// stay the same length.
        /// </summary>
        private static readonly int[] Quantities = { 5, 5, 5, 2, 2, 2, 2, 2, 2, 2 };
        public Merchant Merchant;
        private bool filled;

        private void Update()
        {
            // Waits, retrying each frame, until the merchant, its pouch and the item managers
            // exist and prefabs are loaded; a non-master network client never fills.
            if (filled || PhotonNetwork.isNonMasterClientInRoom ||
                Merchant == null || Merchant.MerchantPouch == null ||
                ItemManager.Instance == null || ResourcesPrefabManager.Instance == null ||
                !ResourcesPrefabManager.Instance.Loaded) return;
            ItemContainer container = Merchant.MerchantPouch;
            for (int entry = 0; entry < Items.Length; entry++)
            {
                // Unknown item ids are skipped, so a missing prefab leaves the rest of the stock
                // intact.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(Items[entry]) == null) continue;
                // A stackable item is made once and given the full amount; anything else is
                // generated once per unit. The first entry, 5, yields either one stack of 5 or
                // five separate items.
                for (int i = 0; i < Quantities[entry]; i++)
                {
                    Item item = ItemManager.Instance.GenerateItem(Items[entry]);
                    // A failed generation abandons only the current entry.
                    if (item == null) break;
                    item.ChangeParent(container.transform);
                    if (item.IsStackable) { item.RemainingAmount = Quantities[entry]; break; }
                }
            }
            container.ContainedSilver = 1000;
            // Set after one full pass, so the stock is added once per component even if items are
            // later sold.
            filled = true;
        }
    }

    /// <summary>
    /// The high execution order makes this LateUpdate run after lower-ordered scripts, so its
    /// movement and animation values are the last ones set each frame.
    /// </summary>
    [DefaultExecutionOrder(25000)]
    internal sealed class ResidentWalk : MonoBehaviour
    {
        private Character body;
        private CharacterController motor;
        private DialogueTreeController dialogue;
        private Collider ground;
        /// <summary>
        /// stops are the route waypoints; corners is the current leg's navmesh path, and null means
        /// no leg is in progress.
        /// </summary>
        private Vector3[] stops, corners;
        private Vector3 lastPosition;
        private readonly NavMeshPath path = new NavMeshPath();
        /// <summary>
        /// stop is the index last reached or targeted, and direction (+1 or -1) reverses at either
        /// end of the route.
        /// </summary>
        private int stop, direction = 1, corner;
        private float nextPath, waitUntil, stuckFor;

        /// <summary>
        /// Hands control of the body to this component and throws if the character controller is
        /// missing or the route has fewer than two points.
        /// </summary>
        internal void Setup(Character character, Vector3[] route, Collider floor)
        {
            body = character; stops = route; ground = floor;
            motor = body.CharacterController;
            dialogue = body.GetComponentInChildren<DialogueTreeController>(true);
            if (motor == null || route == null || route.Length < 2)
                throw new InvalidOperationException("Caminhante sem controle ou rota");
            // The body's own control component and any NavMeshAgent are switched off so they
            // cannot move the body while this component drives it.
            if (body.CharacterControl != null) body.CharacterControl.enabled = false;
            NavMeshAgent agent = body.GetComponent<NavMeshAgent>();
            if (agent != null) agent.enabled = false;
            // Root motion is off so the walk animation plays in place while motor.Move supplies
            // the actual motion.
            body.Animator.applyRootMotion = false;
            motor.enabled = true;
            body.ResetCastType();
            body.ForceBackToLocomotion();
            lastPosition = transform.position;
            // Waits 2 s before the first leg.
            waitUntil = Time.time + 2f;
        }

        private void LateUpdate()
        {
            // Does nothing outside the region scene, and stands still while loading, paused or in
            // a running conversation.
            if (body == null || motor == null || stops == null ||
                SceneManager.GetActiveScene().name != "OCK_codexgraytest") return;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (loader == null || !loader.IsOverallLoadingDone || loader.IsGameplayPaused ||
                (dialogue != null && dialogue.isRunning))
            { body.SetAnimMove(0f, 0f); return; }
            if (Time.time < waitUntil) { body.SetAnimMove(0f, 0f); return; }
            if (corners == null)
            {
                // Leg planning is attempted at most every 5 s of unscaled time, which also
                // throttles retries after a failed plan.
                if (Time.unscaledTime < nextPath) return;
                nextPath = Time.unscaledTime + 5f;
                int next = stop + direction;
                // Ping-pong order: with four stops, the targets run 1, 2, 3, 2, 1, 0, 1 and so on.
                if (next < 0 || next >= stops.Length) { direction = -direction; next = stop + direction; }
                Vector3 destination;
                NavMeshHit start, end;
                // A leg needs ground under the next stop, navmesh points within 2 units of both
                // ends and no more than 1.2 units above or below them, and a complete path; any
                // failure stands the body still and leaves stop unchanged, so the same target is
                // retried.
                if (!GroundAt(stops[next], out destination) ||
                    !NavMesh.SamplePosition(transform.position, out start, 2f, NavMesh.AllAreas) ||
                    !NavMesh.SamplePosition(destination, out end, 2f, NavMesh.AllAreas) ||
                    Mathf.Abs(start.position.y - transform.position.y) > 1.2f ||
                    Mathf.Abs(end.position.y - destination.y) > 1.2f ||
                    !NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete)
                { body.SetAnimMove(0f, 0f); return; }
                // stop advances when the leg is planned, not when it is reached.
                corners = path.corners; corner = 0; stop = next; stuckFor = 0f;
            }
            // Corners closer than about 0.55 units horizontally, a squared distance of 0.3, count
            // as reached.
            while (corner < corners.Length &&
                Flat(corners[corner] - transform.position).sqrMagnitude < 0.3f) corner++;
            if (corner >= corners.Length)
            {
                corners = null;
                // The pause at a stop grows with its index: 4 s at stop 0 and 8.5 s at stop 3.
                waitUntil = Time.time + 4f + stop * 1.5f;
                body.SetAnimMove(0f, 0f);
                return;
            }
            Vector3 toCorner = Flat(corners[corner] - transform.position).normalized;
            // The step is capped at 0.05 s, so a long frame cannot swing or push the body too far
            // at once.
            float delta = Mathf.Min(Time.deltaTime, 0.05f);
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(toCorner), 150f * delta);
            // Moves 1.1 units per second toward the corner plus 1 per second downward, which keeps
            // the controller pressed onto slopes and steps.
            motor.Move((toCorner * 1.1f + Vector3.down) * delta);
            float moved = Flat(transform.position - lastPosition).magnitude;
            lastPosition = transform.position;
            // The animation speed comes from the horizontal distance actually moved, capped at
            // 1.3, so a blocked body stops animating as walking.
            body.SetAnimMove(0f, delta > 0f ? Mathf.Min(1.3f, moved / delta) : 0f);
            // Below a tenth of a unit per second counts as stuck. After more than 2 s of it, the
            // leg is dropped and the body waits 5 s; because stop has already advanced, the next
            // plan heads to the stop after the unreached one.
            stuckFor = moved < delta * 0.1f ? stuckFor + delta : 0f;
            if (stuckFor > 2f)
            {
                corners = null;
                waitUntil = Time.time + 5f;
                body.SetAnimMove(0f, 0f);
            }
        }

        /// <summary>
        /// The same downward ray test as Plugin.TrySpot, without the space check, used to find the
        /// ground height at a route stop.
        /// </summary>
        private bool GroundAt(Vector3 guess, out Vector3 point)
        {
            point = guess;
            RaycastHit hit;
            if (ground == null || !ground.enabled ||
                !ground.Raycast(new Ray(guess + Vector3.up * 5f, Vector3.down), out hit, 12f) ||
                hit.normal.y < 0.8f) return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Drops the height so distances and directions are measured horizontally only.
        /// </summary>
        private static Vector3 Flat(Vector3 vector) { vector.y = 0f; return vector; }

        private void OnDisable()
        {
            // Clears the move values so a disabled walker is not left in a walking animation.
            if (body != null && body.Animator != null) body.SetAnimMove(0f, 0f);
        }
    }
}
