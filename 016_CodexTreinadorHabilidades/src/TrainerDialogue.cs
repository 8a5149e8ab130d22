/*
 * Builds the trainer's conversation by cloning the TrainerTemplate prefab under the spawned
 * character, keeping its dialogue controller and actor but replacing every graph node. The
 * greeting line flows into a main menu with combat, magic and farewell choices. Each skill choice
 * runs a TrainerNode, which calls TrainerService.Learn for the conversation's instigator, writes
 * the returned message into a paired line and loops back to the same submenu. Skills are referred
 * to by index into the parallel Ids and Names arrays.
 */
using System;
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace CodexTreinadorHabilidades {
internal static class TrainerDialogue {
    internal static void Attach(Character body) {
        var template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
        // Exceptions thrown here reach the catch in Plugin.Create, which destroys the character.
        if (template == null) throw new InvalidOperationException("TrainerTemplate ausente");
        var clone = UnityEngine.Object.Instantiate(template);
        clone.name = "TreinadorHabilidades_Dialogo";
        // Passing false keeps the clone's local transform, so the dialogue object follows the
        // body.
        clone.transform.SetParent(body.transform, false);
        try {
            var owner = clone.GetComponentInChildren<DialogueTreeController>(true);
            var actor = clone.GetComponentInChildren<DialogueActor>(true);
            var graph = owner == null ? null : owner.graph;
            var tree = graph as DialogueTree;
            if (!(graph is DialogueTreeExt) || actor == null) throw new InvalidOperationException("dialogo nativo incompleto");
            // The first actor parameter is rebound to the prefab's actor and renamed so that lines
            // spoken under body.Name resolve to it.
            var parameters = At.GetField(tree, "_actorParameters") as List<DialogueTree.ActorParameter>;
            if (parameters == null || parameters.Count == 0) throw new InvalidOperationException("ator nativo ausente");
            // Clearing allNodes drops the template's own conversation before the new one is built.
            actor.SetName(body.Name); parameters[0].actor = actor; parameters[0].name = body.Name; graph.allNodes.Clear();
            var root = Line(graph, body.Name, "Lider, posso ensinar os golpes e rituais que reunimos em nossas jornadas. Qual deles voce quer praticar?");
            var main = graph.AddNode<MultipleChoiceNodeExt>(); graph.primeNode = root; graph.ConnectNodes(root, main);
            var combat = graph.AddNode<MultipleChoiceNodeExt>(); var magic = graph.AddNode<MultipleChoiceNodeExt>();
            main.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Tecnicas de combate.")));
            main.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Rituais e magia.")));
            main.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Volto depois.")));
            // The third argument is the choice index in the order the choices were added: 0 leads
            // to combat, 1 to magic and 2 to the farewell line. The farewell line gets no outgoing
            // connection.
            graph.ConnectNodes(main, combat, 0); graph.ConnectNodes(main, magic, 1);
            graph.ConnectNodes(main, Line(graph, body.Name, "Estarei aqui quando precisar treinar."), 2);
            // Every index from 0 to 7 appears exactly once across the two submenus.
            int[] combatSkills = { 0,1,2,5 }; int[] magicSkills = { 3,4,6,7 };
            BuildChoices(graph, body.Name, combat, combatSkills, main); BuildChoices(graph, body.Name, magic, magicSkills, main);
            clone.SetActive(true);
        } catch { UnityEngine.Object.Destroy(clone); throw; }
    }
    /// <summary>
    /// For choice i, the submenu links to a TrainerNode, which links to a result line, which links
    /// back to the submenu. The trailing Back choice uses index indices.Length. For example, in the
    /// magic submenu, i = 1 maps to skill index 4, which is Ids[4] = 9106960, and Back is choice 4.
    /// </summary>
    static void BuildChoices(Graph graph, string speaker, MultipleChoiceNodeExt submenu, int[] indices, MultipleChoiceNodeExt main) {
        for (int i = 0; i < indices.Length; i++) {
            int index = indices[i]; submenu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(TrainerService.Names[index])));
            var action = graph.AddNode<TrainerNode>(); action.SkillIndex = index;
            // The line stays empty until the TrainerNode fills it in at run time.
            var result = Line(graph, speaker, string.Empty); action.Output = result;
            graph.ConnectNodes(submenu, action, i);
            graph.ConnectNodes(action, result); graph.ConnectNodes(result, submenu);
        }
        submenu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Voltar.")));
        graph.ConnectNodes(submenu, main, indices.Length);
    }
    static StatementNodeExt Line(Graph graph, string speaker, string text) {
        var node = graph.AddNode<StatementNodeExt>(); node.SetActorName(speaker);
        node.statement = new Statement(text); node.ContinueOnStatementFinished = true; return node;
    }
}

public sealed class TrainerNode : DTNode {
    public int SkillIndex;
    public StatementNodeExt Output;
    public override bool requireActorSelection { get { return false; } }
    protected override NodeCanvas.Framework.Status OnExecute(Component agent, IBlackboard blackboard) {
        // An unset Output or an out-of-range index ends the node with Error instead of indexing
        // the arrays.
        if (Output == null || SkillIndex < 0 || SkillIndex >= TrainerService.Ids.Length) return NodeCanvas.Framework.Status.Error;
        var dialogue = DLGTree as DialogueTreeExt;
        // Instigator is null when the tree is not a DialogueTreeExt, and Learn turns that case
        // into a message.
        Output.statement = new Statement(TrainerService.Learn(dialogue == null ? null : dialogue.Instigator, SkillIndex));
        // Continue(0) follows the node's single outgoing connection to Output.
        DLGTree.Continue(0); return NodeCanvas.Framework.Status.Success;
    }
}

internal static class TrainerService {
    /// <summary>
    /// Ids and Names must keep the same length and order, because position i in one array names the
    /// skill at position i in the other.
    /// </summary>
    internal static readonly int[] Ids = { 9106910,9106920,9106930,9106950,9106960,9106970,9106980,9106990 };
    internal static readonly string[] Names = {"Combo Rubro","Resvaldo Lunar","Salto da Tempestade","Lanca da Tempestade","Uivo da Loucura","Marca do Carrasco","Prisao de Gelo","Ritual das Cinzas"};
    /// <summary>
    /// Always returns player-facing text, never throws. It checks the player, then whether the
    /// skill is already learned, then the prefab lookup, then unlocks the skill.
    /// </summary>
    internal static string Learn(Character player, int index) {
        if (player == null || !player.IsLocalPlayer || !player.IsPhotonPlayerLocal || !player.Alive || !player.Initialized || player.Inventory?.SkillKnowledge == null)
            return "Nao consegui identificar quem esta treinando. Converse comigo novamente.";
        int id = Ids[index]; string name = Names[index];
        if (player.Inventory.SkillKnowledge.IsItemLearned(id)) return "Voce ja domina " + name + ".";
        var skill = ResourcesPrefabManager.Instance?.GetItemPrefab(id) as Skill;
        if (skill == null) return "Ainda nao tenho os ensinamentos de " + name + ". Confira se o mod da habilidade carregou.";
        try {
            player.Inventory.TryUnlockSkill(skill);
            // Success is judged by re-reading skill knowledge after TryUnlockSkill, not by a
            // return value from that call.
            if (!player.Inventory.SkillKnowledge.IsItemLearned(id)) return "O treinamento nao foi concluido. Tente novamente em um instante.";
            Plugin.Instance?.Log("APRENDIDA uid=" + player.UID + ";id=" + id + ";nome=" + name);
            return "Treinamento concluido: " + name + ". A habilidade agora esta disponivel no seu livro.";
        } catch (Exception e) { Plugin.Instance?.Log("FALHA id=" + id + ";erro=" + e); return "O treinamento falhou sem alterar sua habilidade. Tente novamente."; }
    }
}
}
