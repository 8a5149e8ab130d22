/*
 * Gives an existing character a NodeCanvas dialogue by cloning the game's TrainerTemplate prefab
 * under it, binding the clone's actor to the arena speaker name and replacing the tree's nodes
 * with a fixed three-option menu. An ArenaDialogueHost component on the character keeps the clone
 * and a Ready flag, so repeated Attach calls reuse the clone and stop early once setup has
 * finished. The first option leads to a summon action node, the second to a dismiss action node
 * and the third to a closing line. Action nodes look for a TestSummoner at run time and call it.
 */
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using System.Collections.Generic;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    // Diálogo nativo, anexado ao GameObject já existente do NPC Ardan.
    internal static class ArenaDialogue
    {
        private const string SpeakerName = "Ardan, Invocador da Arena";

        /// <summary>
        /// Returns true when the dialogue is ready, whether built now or earlier. Returns false for
        /// null inputs, a missing template resource, or a clone that lacks a controller, an actor
        /// or a graph. A false result leaves the host and any clone in place, so the next call
        /// skips instantiation and retries the setup.
        /// </summary>
        internal static bool Attach(Character character, TestSummoner summoner)
        {
            if (character == null || summoner == null)
            {
                return false;
            }

            ArenaDialogueHost host = character.GetComponent<ArenaDialogueHost>();
            // Ready is set only after the whole build succeeds, so a host from an earlier failed
            // attempt falls through and is rebuilt here.
            if (host != null && host.Ready)
            {
                return true;
            }
            if (host == null)
            {
                host = character.gameObject.AddComponent<ArenaDialogueHost>();
            }

            GameObject template = host.Template;
            DialogueTreeController controller;
            DialogueActor town;
            Graph graph;
            if (template == null)
            {
                GameObject nativeTemplate = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
                if (nativeTemplate == null)
                {
                    Debug.LogError("[SalaPreta] O molde nativo TrainerTemplate nao foi encontrado.");
                    return false;
                }

                template = Object.Instantiate(nativeTemplate);
                template.name = "Ardan_Arena_Dialogue";
                // Passing false to SetParent keeps the clone's local transform instead of its
                // world one. The next two lines then place it at the character's origin.
                template.transform.SetParent(character.transform, false);
                template.transform.localPosition = Vector3.zero;
                template.transform.localRotation = Quaternion.identity;
                host.Template = template;
            }

            // The true argument includes inactive children, so these components are found even if
            // the clone's children start disabled.
            controller = template.GetComponentInChildren<DialogueTreeController>(true);
            town = template.GetComponentInChildren<DialogueActor>(true);
            if (controller == null || town == null)
            {
                return false;
            }

            graph = controller.graph;
            if (graph == null)
            {
                return false;
            }

            SetupActor(graph, town);
            BuildGraph(graph);
            template.SetActive(true);
            character.gameObject.SetActive(true);
            host.Ready = true;
            return true;
        }

        /// <summary>
        /// Reads the private _actorParameters list by reflection and rebinds only its first entry.
        /// If the graph is not a DialogueTree or the list is empty, only the actor's own name
        /// changes.
        /// </summary>
        private static void SetupActor(Graph graph, DialogueActor actor)
        {
            actor.SetName(SpeakerName);
            DialogueTree tree = graph as DialogueTree;
            List<DialogueTree.ActorParameter> parameters = tree == null ? null : At.GetField(tree, "_actorParameters") as List<DialogueTree.ActorParameter>;
            if (parameters != null && parameters.Count > 0)
            {
                parameters[0].actor = actor;
                parameters[0].name = SpeakerName;
            }
        }

        /// <summary>
        /// Every statement node uses SpeakerName, which is the same name given to the actor
        /// parameter in SetupActor.
        /// </summary>
        private static void BuildGraph(Graph graph)
        {
            // O molde nativo pode carregar sentenças de NPC comum na mesma árvore; a Arena deve ter o menu limpo.
            graph.allNodes.Clear();

            StatementNodeExt greeting = MakeStatement(graph, "O posto de testes esta pronto. Qual comando deseja executar?");
            MultipleChoiceNodeExt choices = MakeChoices(graph, "Invocar o Desafiante Hostil salvo.", "Remover o especime atual.", "Nada por enquanto.");
            StatementNodeExt prepare = MakeStatement(graph, "Espaco liberado. O especime sera materializado adiante; prepare-se.");
            ArenaDialogueActionNode summon = graph.AddNode<ArenaDialogueActionNode>();
            summon.Command = ArenaDialogueCommand.Summon;
            StatementNodeExt goodbye = MakeStatement(graph, "Teste encerrado. O especime atual sera removido.");
            ArenaDialogueActionNode dismiss = graph.AddNode<ArenaDialogueActionNode>();
            dismiss.Command = ArenaDialogueCommand.Dismiss;
            StatementNodeExt close = MakeStatement(graph, "Volte quando trouxermos outro monstro para o arquivo.");

            // The choice output indices 0, 1 and 2 follow the label order passed to MakeChoices:
            // summon, dismiss, then close.
            graph.primeNode = greeting;
            graph.ConnectNodes(greeting, choices, -1, -1);
            graph.ConnectNodes(choices, prepare, 0, -1);
            graph.ConnectNodes(prepare, summon, -1, -1);
            graph.ConnectNodes(choices, goodbye, 1, -1);
            graph.ConnectNodes(goodbye, dismiss, -1, -1);
            graph.ConnectNodes(choices, close, 2, -1);
        }

        private static StatementNodeExt MakeStatement(Graph graph, string text)
        {
            StatementNodeExt node = graph.AddNode<StatementNodeExt>();
            node.statement = new Statement(text);
            node.SetActorName(SpeakerName);
            return node;
        }

        /// <summary>
        /// Adds one choice per label in the order given, and that position is the output index that
        /// ConnectNodes refers to.
        /// </summary>
        private static MultipleChoiceNodeExt MakeChoices(Graph graph, params string[] labels)
        {
            MultipleChoiceNodeExt node = graph.AddNode<MultipleChoiceNodeExt>();
            foreach (string label in labels)
            {
                node.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(label)));
            }
            return node;
        }
    }

    // Nó explícito para que criar/remover sejam intenções claras do diálogo.
    internal sealed class ArenaDialogueActionNode : ActionNode
    {
        /// <summary>
        /// Only Summon triggers a summon; every other value runs the dismiss branch.
        /// </summary>
        internal ArenaDialogueCommand Command;

        protected override Status OnExecute(Component agent, IBlackboard blackboard)
        {
            // Tries the dialogue agent's parents first and then falls back to a scene-wide search.
            // If both find nothing, the node logs an error and reports Failure.
            TestSummoner summoner = agent == null ? null : agent.GetComponentInParent<TestSummoner>();
            if (summoner == null)
            {
                summoner = Object.FindObjectOfType<TestSummoner>();
            }
            if (summoner == null)
            {
                Debug.LogError("[SalaPreta] O dialogo de Ardan nao encontrou o invocador.");
                return Status.Failure;
            }

            if (Command == ArenaDialogueCommand.Summon)
            {
                summoner.RequestSummon();
            }
            else
            {
                summoner.DismissEnemy();
            }
            return Status.Success;
        }
    }

    /// <summary>
    /// Template holds the cloned prefab so a retry reuses it, and Ready is set only after Attach
    /// has finished building the dialogue.
    /// </summary>
    internal sealed class ArenaDialogueHost : MonoBehaviour
    {
        internal GameObject Template;
        internal bool Ready;
    }
}
