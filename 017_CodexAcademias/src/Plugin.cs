/*
 * Spawns non-combat residents into four scenes and gives each a dialogue tree built from the
 * catalog. Once content packs load, the plugin builds one character template per catalog entry. On
 * each load of a scene that has residents, a coroutine tagged with the current generation waits
 * for loading to finish, then for each entry finds clear ground, spawns the body, waits for its
 * visuals and attaches a cloned dialogue object whose graph is rebuilt from the entry. Entries
 * with two skills become trainers, whose lesson choices call the learning check when picked;
 * entries with none only give directions. Leaving or unloading the scene raises the generation,
 * stops coroutines and destroys every spawned body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexAcademias
{
    internal static class AcademyDialogue
    {
        /// <summary>
        /// Clones the trainer template under the body, binds the template's speaker and first actor
        /// slot to the body's name, rebuilds the graph and enables the clone. It throws if the
        /// template, the extended dialogue graph, the speaker or the actor list is missing. On any
        /// failure the clone is destroyed and the exception is rethrown, so SpawnOne's catch
        /// discards the whole body.
        /// </summary>
        internal static void Attach(Character body, ResidentSpec spec)
        {
            GameObject template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            if (template == null) throw new InvalidOperationException("TrainerTemplate ausente");
            GameObject clone = UnityEngine.Object.Instantiate(template);
            clone.name = "Academia_Dialogo_" + spec.Key;
            // Passing false keeps the clone at the body's local origin, so it follows the body
            // instead of keeping its world position.
            clone.transform.SetParent(body.transform, false);
            try
            {
                NodeCanvas.DialogueTrees.DialogueTreeController controller = clone.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>(true);
                NodeCanvas.DialogueTrees.DialogueActor speaker = clone.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>(true);
                NodeCanvas.Framework.Graph graph = controller == null ? null : controller.graph;
                NodeCanvas.DialogueTrees.DialogueTree tree = graph as NodeCanvas.DialogueTrees.DialogueTree;
                if (!(graph is NodeCanvas.DialogueTrees.DialogueTreeExt) || speaker == null)
                    throw new InvalidOperationException("Diálogo nativo incompleto");
                // The actor list is private and is read by reflection; only entry 0 is rebound, so
                // the template must provide at least one actor slot.
                System.Collections.Generic.List<NodeCanvas.DialogueTrees.DialogueTree.ActorParameter> actors = SideLoader.At.GetField<NodeCanvas.DialogueTrees.DialogueTree>(tree, "_actorParameters") as System.Collections.Generic.List<NodeCanvas.DialogueTrees.DialogueTree.ActorParameter>;
                if (actors == null || actors.Count == 0) throw new InvalidOperationException("Ator nativo ausente");
                speaker.SetName(body.Name);
                actors[0].actor = speaker;
                actors[0].name = body.Name;
                Populate(graph, spec);
                clone.SetActive(true); // The vanilla asset behind this clone starts disabled.
            }
            catch { UnityEngine.Object.Destroy(clone); throw; }
        }

        internal static void Populate(NodeCanvas.Framework.Graph graph, ResidentSpec spec)
        {
            // Clearing first leaves none of the template's own nodes reachable; the greeting
            // becomes the new start node.
            graph.allNodes.Clear();
            NodeCanvas.DialogueTrees.StatementNodeExt opening = Line(graph, spec.Name, spec.Greeting);
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt menu = graph.AddNode<NodeCanvas.DialogueTrees.MultipleChoiceNodeExt>();
            graph.primeNode = opening;
            graph.ConnectNodes(opening, menu);
            // Choice order matters to the player: lessons first, then direction replies, and the
            // farewell always last.
            if (spec.Trainer)
            {
                foreach (int id in spec.Skills)
                {
                    LessonNode lesson = graph.AddNode<LessonNode>();
                    lesson.TeacherKey = spec.Key;
                    lesson.SkillId = id;
                    // The result line starts empty; LessonNode writes Learn's message into it each
                    // time the lesson is picked, and it then loops back to the menu.
                    NodeCanvas.DialogueTrees.StatementNodeExt output = Line(graph, spec.Name, "");
                    lesson.Output = output;
                    Choice(graph, menu, "Aprender " + Catalog.Name(id) + ". (Grátis)", lesson);
                    graph.ConnectNodes(lesson, output);
                    graph.ConnectNodes(output, menu);
                }
                // Directions lists every trainer in the scene, so this reply includes the speaking
                // trainer as well.
                Reply(graph, menu, spec.Name, "Onde estão os outros mestres daqui?", Catalog.Directions(spec.Scene));
            }
            else
            {
                Reply(graph, menu, spec.Name, "Onde estão os mestres daqui?", Catalog.Directions(spec.Scene));
                // Each scene other than the resident's own gets a choice; an informant in the
                // Citadel gets three, in the order Sun, Frost, Steam.
                string[] scenes = { Catalog.Sun, Catalog.Citadel, Catalog.Frost, Catalog.Steam };
                foreach (string scene in scenes)
                    if (scene != spec.Scene) Reply(graph, menu, spec.Name, "Mestres: " + Catalog.SceneName(scene) + ".", Catalog.Directions(scene));
                Reply(graph, menu, spec.Name, "Como chego às outras regiões?", "As Ruínas do Sol Partido ligam os caminhos. O portão norte leva à Cidadela da Fenda, o portão leste à Passagem da Geada e o oeste ao Distrito das Engrenagens. Na Geada, siga a estrada até antes do coliseu e vire à direita pelos marcos para alcançar os iglus. Os caminhos de retorno levam de volta às Ruínas.");
            }
            // The farewell line gets no edge back to the menu, unlike every other branch.
            Choice(graph, menu, "Até mais.", Line(graph, spec.Name, "Que seu caminho seja seguro."));
        }

        /// <summary>
        /// The index is read before the choice is added, so the connection's port matches the new
        /// choice's position; with two choices present, the third uses index 2.
        /// </summary>
        private static void Choice(NodeCanvas.Framework.Graph graph, NodeCanvas.DialogueTrees.MultipleChoiceNodeExt menu, string text, NodeCanvas.Framework.Node target)
        {
            int index = menu.availableChoices.Count;
            menu.availableChoices.Add(new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(new NodeCanvas.DialogueTrees.Statement(text)));
            graph.ConnectNodes(menu, target, index);
        }

        /// <summary>
        /// The answer line connects back to the menu, so the player can choose again after hearing
        /// it.
        /// </summary>
        private static void Reply(NodeCanvas.Framework.Graph graph, NodeCanvas.DialogueTrees.MultipleChoiceNodeExt menu, string speaker, string prompt, string answer)
        {
            NodeCanvas.DialogueTrees.StatementNodeExt reply = Line(graph, speaker, answer);
            Choice(graph, menu, prompt, reply);
            graph.ConnectNodes(reply, menu);
        }

        private static NodeCanvas.DialogueTrees.StatementNodeExt Line(NodeCanvas.Framework.Graph graph, string speaker, string text)
        {
            NodeCanvas.DialogueTrees.StatementNodeExt node = graph.AddNode<NodeCanvas.DialogueTrees.StatementNodeExt>();
            node.SetActorName(speaker);
            node.statement = new NodeCanvas.DialogueTrees.Statement(text);
            // Set on every generated line, so each one moves on to its child without further
            // input.
            node.ContinueOnStatementFinished = true;
            return node;
        }
    }

    // Graph objects are cloned; keep every value in the node itself.
    public sealed class LessonNode : NodeCanvas.DialogueTrees.DTNode
    {
        /// <summary>
        /// Looked up again by Learn at talk time to find the catalog entry and the spawned teacher
        /// body.
        /// </summary>
        public string TeacherKey;
        public int SkillId;
        /// <summary>
        /// The node's only child; its statement is overwritten on every run.
        /// </summary>
        public NodeCanvas.DialogueTrees.StatementNodeExt Output;

        public override bool requireActorSelection { get { return false; } }

        /// <summary>
        /// Returns Error when no output node is set. Otherwise it computes the message with the
        /// tree's instigator as the player, writes it into Output, and continues along child 0,
        /// which Populate connected to Output.
        /// </summary>
        protected override NodeCanvas.Framework.Status OnExecute(Component agent, NodeCanvas.Framework.IBlackboard bb)
        {
            if (Output == null) return NodeCanvas.Framework.Status.Error;
            NodeCanvas.DialogueTrees.DialogueTreeExt tree = DLGTree as NodeCanvas.DialogueTrees.DialogueTreeExt;
            Output.statement = new NodeCanvas.DialogueTrees.Statement(Training.Learn(
                tree == null ? null : tree.Instigator, TeacherKey, SkillId));
            DLGTree.Continue(0);
            return NodeCanvas.Framework.Status.Success;
        }
    }

    internal static class Training
    {
        /// <summary>
        /// Always returns a player-facing message; exceptions from the unlock are caught. Example:
        /// standing 7 m from a valid teacher gives a squared distance of 49, which is not below 36,
        /// so nearby is false and the reply asks the player to come closer.
        /// </summary>
        internal static string Learn(Character player, string key, int id)
        {
            ResidentSpec spec = Catalog.Find(key);
            // Body gives null when this resident is not spawned or was cleaned up, which makes
            // nearby false.
            Character teacher = Plugin.Instance?.Body(key);
            bool nearby = spec != null && player != null && teacher != null && player.IsLocalPlayer && player.IsPhotonPlayerLocal &&
                player.Alive && player.Initialized && player.Inventory?.SkillKnowledge != null &&
                SceneManager.GetActiveScene().name == spec.Scene &&
                (player.transform.position - teacher.transform.position).sqrMagnitude < 36f; // 6 metres.
            // This flag reports whether the skill is already learned. It is only queried when the
            // player passes every proximity check, so it is always false for an invalid player.
            // nearby goes into Decide's valid parameter.
            bool learned = nearby && player.Inventory.SkillKnowledge.IsItemLearned(id);
            // Null when the id has no prefab or the prefab is not a Skill; Decide turns that into
            // Unavailable.
            Skill prefab = ResourcesPrefabManager.Instance?.GetItemPrefab(id) as Skill;
            // Only the Teach decision falls through past this switch.
            switch (Catalog.Decide(key, id, nearby, learned, prefab != null))
            {
                case LessonDecision.InvalidTeacher: case LessonDecision.InvalidLesson:
                    return "Esse ensinamento não faz parte da minha escola.";
                case LessonDecision.InvalidPlayer:
                    return "Aproxime-se e converse comigo novamente para começarmos o treino.";
                case LessonDecision.AlreadyLearned:
                    return "Você já domina " + Catalog.Name(id) + ".";
                case LessonDecision.Unavailable:
                    return "Esse ensinamento ainda não ficou pronto. Tente novamente quando a preparação das habilidades terminar.";
            }
            try
            {
                player.Inventory.TryUnlockSkill(prefab);
                // Success is confirmed by asking the skill knowledge again instead of trusting the
                // unlock call.
                if (!player.Inventory.SkillKnowledge.IsItemLearned(id))
                    return "O treino não foi concluído. Converse comigo novamente.";
                Plugin.Instance?.Log("LEARNED teacher=" + key + ";id=" + id + ";player=" + player.UID);
                return "Você aprendeu " + Catalog.Name(id) + ". A habilidade está no seu livro. O treino não consumiu prata.";
            }
            catch (Exception ex) { Plugin.Instance?.Log("LEARN_FAILED " + key + " id=" + id + " " + ex); }
            return "O treino falhou. Nenhuma habilidade foi removida; tente novamente.";
        }
    }

    /// <summary>
    /// Immutable description of one resident: identity, spawn position and facing, appearance, the
    /// texts it speaks and the skills it teaches.
    /// </summary>
    internal sealed class ResidentSpec
    {
        internal readonly string Key, Name, Scene, Greeting, Location;
        internal readonly float X, Y, Z, Yaw;
        internal readonly bool Female;
        internal readonly int Chest, Boots;
        internal readonly int[] Skills;
        /// <summary>
        /// The constructor allows only zero or two skills, so this separates trainers from
        /// informants.
        /// </summary>
        internal bool Trainer { get { return Skills.Length == 2; } }
        internal ResidentSpec(string key, string name, string scene, float x, float y, float z, float yaw, bool female, int chest, int boots, string greeting, string location, params int[] skills)
        {
            if (skills.Length != 0 && skills.Length != 2) throw new ArgumentException("Cada mestre deve ensinar exatamente duas habilidades.");
            Key = key; Name = name; Scene = scene; X = x; Y = y; Z = z; Yaw = yaw; Female = female;
            // The skills array is copied, so later changes to the caller's array do not reach the
            // spec.
            Chest = chest; Boots = boots; Greeting = greeting; Location = location; Skills = (int[])skills.Clone();
        }
    }

    /// <summary>
    /// Listed in the order Decide checks them, with Teach as the fallthrough.
    /// </summary>
    internal enum LessonDecision { InvalidTeacher, InvalidLesson, InvalidPlayer, AlreadyLearned, Unavailable, Teach }

    internal static class Catalog
    {
        /// <summary>
        /// Compared directly with active scene names to decide where residents spawn.
        /// </summary>
        internal const string Sun = "OCK_codexgraytest", Citadel = "OCK_codexfendacitadel", Frost = "OCK_codexfrostoutskirts", Steam = "OCK_codexsteamdistrict";

        /// <summary>
        /// SkillIds and SkillNames are parallel; a name is found by its id's index.
        /// </summary>
        internal static readonly int[] SkillIds = {
            9106910, 9106920, 9106930, 9106950, 9106960, 9106970, 9106980, 9106990,
            9107100, 9107110, 9107120, 9107130, 9107140 };
        internal static readonly string[] SkillNames = {
            "Combo Rubro", "Resvaldo Lunar", "Salto da Tempestade", "Lança da Tempestade", "Uivo da Loucura",
            "Marca do Carrasco", "Prisão de Gelo", "Ritual das Cinzas", "Metamorfose: Troll", "Metamorfose: Gigante",
            "Metamorfose: Lobo", "Metamorfose: Corvo", "Pensamento Vivo" };
        /// <summary>
        /// Order sets spawn order within a scene and the order in Directions. The first seven pass
        /// two skills and are trainers; the last four pass none and are informants.
        /// </summary>
        internal static readonly ResidentSpec[] Residents =
        {
            new ResidentSpec("branna", "Branna, Mestra dos Colossos", Sun, -12f, 0f, 14f, 145f, true,
                3000030, 3000034,
                "Força não é apenas peso. Aprenda a sustentar um corpo maior sem esquecer quem o conduz.",
                "Branna fica no lado esquerdo da praça do poço, para quem chega pela entrada.", 9107100, 9107110),
            new ResidentSpec("silas", "Silas, Mestre dos Caminhos", Sun, 12f, 0f, 14f, 215f, false,
                3000132, 3000136,
                "Um caminho pode ser percorrido com patas ou com asas. A escolha muda a maneira de enxergar o mundo.",
                "Silas fica do outro lado da praça do poço, em frente a Branna.", 9107120, 9107130),
            new ResidentSpec("iria", "Iria, Mestra de Armas", Citadel, 1751f, 255f, 1818.7f, 135f, true,
                3100080, 3100082,
                "Duas técnicas, bem praticadas, valem mais que uma dúzia esquecida. Mostre-me sua lâmina.",
                "Na Cidadela, procure Iria no lado oeste da praça, perto das muralhas.", 9106910, 9106920),
            new ResidentSpec("elian", "Elian, Vigia da Vontade", Citadel, 1770f, 255f, 1818f, 180f, false,
                3000120, 3000205,
                "A vontade pode iluminar ou consumir. Elatt nos lembra que um pensamento também pode ganhar forma.",
                "Elian espera na mesma praça da Cidadela, a leste de Iria, junto à passagem central.", 9106960, 9107140),
            new ResidentSpec("neris", "Neris, Mestra dos Extremos", Frost, 127f, 0.45f, 75f, 180f, true,
                3000200, 3000205,
                "Gelo conserva. Cinzas encerram. Entre os dois, há muito que um viajante precisa aprender.",
                "Na Geada, siga a estrada até antes do coliseu e vire à direita pelos marcos altos. Neris fica na praça dos iglus, perto da trilha para o iglu do norte.", 9106980, 9106990),
            new ResidentSpec("varo", "Varo, Condutor da Tempestade", Steam, -18f, 0f, 9f, 120f, false,
                3100150, 3100152,
                "A tempestade tem ritmo. Aprenda a ouvir o intervalo entre um raio e o próximo.",
                "Varo fica à esquerda da avenida do Distrito das Engrenagens, na travessa das oficinas e antes das caldeiras.", 9106930, 9106950),
            new ResidentSpec("dagan", "Dagan, Mestre do Julgamento", Steam, 18f, 0f, 9f, 240f, false,
                3000010, 3000012,
                "Máquinas executam ordens. Uma vontade viva escolhe seu propósito. Posso ensinar a diferença.",
                "Dagan está no lado direito da mesma travessa, em frente a Varo e longe do pátio do Regente.", 9106970, 9107140),
            new ResidentSpec("talia", "Tália, Informante das Ruínas", Sun, 5f, 0f, 6f, 180f, true,
                3000020, 3000012,
                "Está procurando os mestres? Posso indicar os que vivem aqui e os caminhos para as outras regiões.", "Tália fica junto à entrada das Ruínas do Sol Partido."),
            new ResidentSpec("caio", "Caio, Informante da Cidadela", Citadel, 1787f, 255f, 1772f, 180f, false,
                3000132, 3000136,
                "Bem-vindo à Cidadela. Os mestres esperam na praça; não precisa procurar pela arena.", "Caio fica perto da chegada e do caminho de retorno da Cidadela."),
            new ResidentSpec("tessa", "Tessa, Guia da Geada", Frost, 8f, 0f, 5f, 210f, true,
                3000030, 3000034,
                "Se veio aprender com Neris, siga os marcos até os iglus. Posso explicar o caminho.", "Tessa espera perto da chegada à Passagem da Geada."),
            new ResidentSpec("oren", "Oren, Informante das Engrenagens", Steam, 3f, 0f, -55f, 210f, false,
                3000020, 3000012,
                "Os dois mestres ficam na travessa das oficinas, antes das caldeiras. O pátio adiante pertence ao Regente; treino e combate são assuntos separados.", "Oren fica junto à entrada do Distrito das Engrenagens.")
        };

        /// <summary>
        /// Returns null for an unknown key.
        /// </summary>
        internal static ResidentSpec Find(string key) { return Array.Find(Residents, r => r.Key == key); }
        internal static string Name(int id)
        {
            // An id missing from SkillIds yields the fallback name instead of throwing.
            int index = Array.IndexOf(SkillIds, id);
            return index < 0 ? "Habilidade indisponível" : SkillNames[index];
        }
        internal static string SceneName(string scene)
        {
            return scene == Sun ? "Ruínas do Sol Partido" : scene == Citadel ? "Cidadela da Fenda" : scene == Frost ? "Vila dos Iglus" : scene == Steam ? "Distrito das Engrenagens" : "Outra região";
        }
        internal static string Directions(string scene)
        {
            // Builds one paragraph per trainer in the scene, in the form "name: location Ensina A
            // e B.", with a blank line between paragraphs; gives an empty string when the scene
            // has no trainer.
            IEnumerable<string> lines = Residents.Where(r => r.Trainer && r.Scene == scene)
                .Select(r => r.Name + ": " + r.Location + " Ensina " + string.Join(" e ", r.Skills.Select(Name)) + ".");
            return string.Join("\n\n", lines);
        }

        /// <summary>
        /// Pure check. Teacher and lesson are tested before the player state, so a wrong pairing
        /// gets the school reply at any distance.
        /// </summary>
        internal static LessonDecision Decide(string key, int id, bool valid, bool learned, bool available)
        {
            ResidentSpec spec = Find(key);
            if (spec == null || !spec.Trainer) return LessonDecision.InvalidTeacher;
            if (Array.IndexOf(spec.Skills, id) < 0) return LessonDecision.InvalidLesson;
            if (!valid) return LessonDecision.InvalidPlayer;
            if (learned) return LessonDecision.AlreadyLearned;
            if (!available) return LessonDecision.Unavailable;
            return LessonDecision.Teach;
        }
    }

    [BepInPlugin("codex.outward.academias", "Codex - Academias das Quatro Regiões", "1.0.0")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here; Training reaches the
        /// plugin through it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// One template per resident key, built once and kept across scene changes.
        /// </summary>
        private readonly Dictionary<string, SL_Character> _templates = new Dictionary<string, SL_Character>();
        /// <summary>
        /// Bodies in the current scene, added as soon as Spawn returns so that Cleanup and Body see
        /// them while they are still initialising.
        /// </summary>
        private readonly Dictionary<string, Character> _bodies = new Dictionary<string, Character>();
        /// <summary>
        /// Coroutines compare their token with _generation and stop once Cleanup raises it; _scene
        /// and _queued stop a second queue for the same scene.
        /// </summary>
        private int _generation; private string _scene; private bool _queued;

        /// <summary>
        /// If packs are already loaded, Prepare runs at once; the key check in Prepare keeps a
        /// later OnPacksLoaded from building duplicates.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            SL.OnPacksLoaded += Prepare;
            SceneManager.sceneLoaded += Loaded; SceneManager.sceneUnloaded += Unloaded;
            if (SL.PacksLoaded) Prepare();
        }

        /// <summary>
        /// Builds any missing templates, then queues the active scene; Queue ignores scenes with no
        /// residents.
        /// </summary>
        private void Prepare()
        {
            foreach (ResidentSpec r in Catalog.Residents)
            {
                if (!_templates.ContainsKey(r.Key))
                {
                    var t = new SL_Character();
                    t.UID = "codex.character.academias." + r.Key; t.Name = r.Name;
                    t.SaveType = CharSaveType.Temporary; t.SceneToSpawn = "";
                    t.StartingPose = global::Character.SpellCastType.NONE;
                    t.Scale = Vector3.one; t.StartSheathed = true; t.DestroyOnDeath = false;
                    t.Faction = global::Character.Factions.NONE; t.Health = 500; t.HealthRegen = 0f;
                    t.Weapon_ID = -1; t.Shield_ID = -1; t.Helmet_ID = -1;
                    t.Chest_ID = r.Chest; t.Boots_ID = r.Boots; t.Backpack_ID = -1;
                    t.LootableOnDeath = false; t.DropWeapons = false; t.DropPouchContents = false; t.AutoTeleportWhenFar = false;
                    // Appearance indices depend only on the Female flag, so all female residents
                    // share one set of values and all male residents another.
                    t.CharacterVisualsData = new SL_Character.VisualData { Gender = r.Female ? global::Character.Gender.Female : global::Character.Gender.Male,
                        SkinIndex = r.Female ? 1 : 2, HeadVariationIndex = r.Female ? 2 : 3, HairStyleIndex = r.Female ? 8 : 3, HairColorIndex = r.Female ? 6 : 7 };
                    t.ApplyTemplate(); _templates.Add(r.Key, t);
                }
            }
            Queue(SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Additive loads of scenes without residents leave current bodies alone; only a
        /// single-mode load of such a scene clears them.
        /// </summary>
        private void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (Catalog.Residents.Any(r => r.Scene == scene.name)) Queue(scene.name);
            else if (mode == LoadSceneMode.Single) Cleanup();
        }
        /// <summary>
        /// Clears only when the scene being unloaded is the one that was populated.
        /// </summary>
        private void Unloaded(Scene scene) { if (scene.name == _scene) Cleanup(); }

        /// <summary>
        /// Returns early when the scene has no residents or is already queued. Cleanup runs before
        /// the coroutine starts, so the token passed is the freshly raised generation.
        /// </summary>
        private void Queue(string scene)
        {
            if (!Catalog.Residents.Any(r => r.Scene == scene) || (_scene == scene && _queued)) return;
            Cleanup(); _scene = scene; _queued = true; StartCoroutine(SpawnResidents(scene, _generation));
        }

        /// <summary>
        /// Polls every 0.5 s until the scene is active, loading is done, gameplay is not paused and
        /// the character manager exists, then spawns this scene's residents one by one.
        /// </summary>
        private IEnumerator SpawnResidents(string scene, int token)
        {
            while (token == _generation)
            {
                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                if (SceneManager.GetActiveScene().name == scene && loader != null && loader.IsOverallLoadingDone &&
                    !loader.IsGameplayPaused && CharacterManager.Instance != null) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (token != _generation) yield break;
            // A non-master client in a room spawns nothing.
            if (PhotonNetwork.isNonMasterClientInRoom) yield break;
            yield return new WaitForSeconds(1f);
            foreach (ResidentSpec r in Catalog.Residents.Where(r => r.Scene == scene))
            {
                if (token != _generation) yield break;

                // Up to three attempts per resident, ending early once it is registered; SpawnOne
                // removes a failed body so the next attempt can run.
                for (int attempt = 0; attempt < 3 && !_bodies.ContainsKey(r.Key); attempt++)
                {
                    Vector3 point;
                    // A failed ground search is only logged; the 2 s wait below still runs before
                    // the next attempt.
                    if (!Ground.TrySpot(r, out point)) { Log("LOT_WAIT key=" + r.Key + " attempt=" + attempt); }
                    else yield return SpawnOne(r, point, token);
                    if (!_bodies.ContainsKey(r.Key)) yield return new WaitForSeconds(2f); // try another nearby clear point
                }
            }
            Log("SCENE_READY " + scene + ";npc=" + _bodies.Count + ";two skills per trainer;no auto-learning");
        }

        /// <summary>
        /// Spawns one body, waits up to 25 real seconds for it to initialise, then 1.5 s more. It
        /// checks again, places and protects the body and attaches the dialogue. On failure it
        /// destroys the body and unregisters it.
        /// </summary>
        private IEnumerator SpawnOne(ResidentSpec r, Vector3 point, int token)
        {
            Character body = null;
            try
            {
                // Spawned 0.12 m above the chosen floor point; the same lift is used again for the
                // teleport.
                body = _templates[r.Key].Spawn(point + Vector3.up * 0.12f, null, null);
                if (body != null) _bodies.Add(r.Key, body);
            }
            catch (Exception ex) { Log("SPAWN_FAILED " + r.Key + " " + ex.Message); }
            if (body == null) yield break;
            // Unscaled time keeps the 25 s limit in real seconds whatever the time scale.
            float started = Time.unscaledTime;
            // Wait for native appearance and equipment to actually establish the body.
            while (token == _generation && body != null && (!body.Initialized || body.Animator == null ||
                body.GetComponentInChildren<CharacterVisuals>(true) == null) && Time.unscaledTime - started < 25f) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(1.5f);
            if (token != _generation) yield break;
            try
            {
                // Checked again because the wait can end on timeout, on a generation change or
                // with the body gone.
                if (body == null || !body.Initialized || body.Animator == null ||
                    body.GetComponentInChildren<CharacterVisuals>(true) == null)
                    throw new InvalidOperationException("Visual nativo incompleto");
                // The teleport also applies the entry's yaw, which the spawn call did not set.
                body.Teleport(point + Vector3.up * 0.12f, Quaternion.Euler(0f, r.Yaw, 0f));
                body.Invincible = true; body.QuestInvicibility = true; body.QuestNonTargetable = true;
                AcademyDialogue.Attach(body, r);
                Log("NPC_READY key=" + r.Key + ";scene=" + r.Scene + ";pos=" + point + ";skills=" + string.Join(",", r.Skills.Select(i => i.ToString()).ToArray()));
            }
            catch (Exception ex)
            {
                Log("NPC_FAILED " + r.Key + " " + ex);
                // Removing the key lets SpawnResidents try this resident again.
                if (body != null) CustomCharacters.DestroyCharacterRPC(body);
                _bodies.Remove(r.Key);
            }
        }
        /// <summary>
        /// Returns null for a resident that is not spawned.
        /// </summary>
        internal Character Body(string key) { Character body; return _bodies.TryGetValue(key, out body) ? body : null; }
        internal void Log(string text) { Logger.LogMessage("[Academias] " + text); }
        /// <summary>
        /// Raising the generation stops any coroutine still holding an older token, and every
        /// registered body is destroyed.
        /// </summary>
        private void Cleanup()
        {
            _generation++; StopAllCoroutines();
            foreach (Character body in _bodies.Values) if (body != null) CustomCharacters.DestroyCharacterRPC(body);
            _bodies.Clear(); _queued = false; _scene = null;
        }
        /// <summary>
        /// Unsubscribes the three handlers and clears spawned bodies before releasing Instance.
        /// </summary>
        private void OnDestroy()
        {
            SL.OnPacksLoaded -= Prepare; SceneManager.sceneLoaded -= Loaded; SceneManager.sceneUnloaded -= Unloaded; Cleanup();
            if (Instance == this) Instance = null;
        }
    }

    internal static class Ground
    {
        /// <summary>
        /// Shared buffers, reused by every call; their sizes cap how many hits and overlaps one
        /// query can report.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private static readonly Collider[] Colliders = new Collider[32];
        /// <summary>
        /// The exact spot is tried first, then 1.2 m steps along +x, -x, +z and -z.
        /// </summary>
        private static readonly Vector3[] Offsets = { Vector3.zero, new Vector3(1.2f,0f,0f), new Vector3(-1.2f,0f,0f), new Vector3(0f,0f,1.2f), new Vector3(0f,0f,-1.2f) };

        /// <summary>
        /// Returns the first offset whose floor passes TryFloor, using the general environment
        /// mask.
        /// </summary>
        internal static bool TrySpot(ResidentSpec r, out Vector3 point)
        {
            foreach (Vector3 offset in Offsets)
                if (TryFloor(new Vector3(r.X, r.Y, r.Z) + offset, Global.GeneralEnvironmentMask, out point))
                    return true;
            point = default(Vector3);
            return false;
        }

        /// <summary>
        /// Picks the usable floor hit nearest in height to the guess, then requires a clear
        /// standing capsule above it. Example: with the guess at y 0 and hits at 0.3 and -2, the
        /// lower hit is more than 1.5 m off and is rejected, so 0.3 is chosen.
        /// </summary>
        internal static bool TryFloor(Vector3 guess, int mask, out Vector3 point)
        {
            point = guess;
            Collider best = null;
            float bestDistance = float.MaxValue;
            // The ray starts 3 m above the guess and runs 7 m down, so it covers heights from 3 m
            // above to 4 m below.
            int count = Physics.RaycastNonAlloc(guess + Vector3.up * 3f, Vector3.down, Hits, 7f, mask,
                QueryTriggerInteraction.Ignore);
            if (count == Hits.Length) return false; // an incomplete scan must not choose a hidden floor
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                float distance = Mathf.Abs(hit.point.y - guess.y);
                // Rejects hits steeper than a normal y of 0.80 (about 37 degrees from flat), more
                // than 1.5 m from the guessed height, no nearer than the current best, or on a
                // collider whose name contains "water".
                if (hit.collider == null || hit.normal.y < 0.80f || distance > 1.5f ||
                    distance >= bestDistance || hit.collider.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                best = hit.collider; point = hit.point; bestDistance = distance;
            }
            if (best == null) return false;
            // The capsule's sphere centres sit 0.65 m and 1.7 m above the point with a 0.42 m
            // radius, so it spans about 0.23 m to 2.12 m of height.
            count = Physics.OverlapCapsuleNonAlloc(point + Vector3.up * 0.65f, point + Vector3.up * 1.7f,
                0.42f, Colliders, mask, QueryTriggerInteraction.Ignore);
            // A full buffer means overlaps may have been missed, so the spot counts as blocked.
            if (count == Colliders.Length) return false;
            for (int i = 0; i < count; i++)
                if (Colliders[i] != null && Colliders[i] != best) return false;
            return true;
        }
    }
}
