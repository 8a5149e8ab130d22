using System;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace CodexMecanismoDuplo
{
    internal static partial class MechanismShop
    {
        /// <summary>
        /// Replaces the template's own nodes with Breno's talk: a greeting, then a menu that opens
        /// the shop, explains the mechanisms or says goodbye. Throws when a part is missing, so
        /// Attach destroys the clone.
        /// </summary>
        private static void Populate(Graph graph, string speakerName, Merchant merchant)
        {
            if (graph == null || merchant == null || string.IsNullOrEmpty(speakerName))
                throw new InvalidOperationException("Dialogo da loja incompleto");
            graph.allNodes.Clear();
            StatementNodeExt opening = Line(graph, speakerName,
                "Bem-vindo a oficina. Cada mecanismo une dois elementos na sua lamina por um minuto.");
            MultipleChoiceNodeExt menu = graph.AddNode<MultipleChoiceNodeExt>();
            graph.primeNode = opening;
            graph.ConnectNodes(opening, menu);
            ShopNode shop = graph.AddNode<ShopNode>();
            shop.Merchant = merchant;
            Choice(graph, menu, "Quero ver os mecanismos.", shop);
            StatementNodeExt how = Line(graph, speakerName,
                "Aplique na arma como um verniz: por 60 segundos cada golpe leva os dois elementos.");
            Choice(graph, menu, "Como funcionam?", how);
            graph.ConnectNodes(how, menu);
            Choice(graph, menu, "Ate mais.", Line(graph, speakerName, "Que suas engrenagens nunca travem."));
        }

        /// <summary>Choice N is wired to output port N, so the index is read before the choice is added.</summary>
        private static void Choice(Graph graph, MultipleChoiceNodeExt menu, string text, Node target)
        {
            int index = menu.availableChoices.Count;
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(text)));
            graph.ConnectNodes(menu, target, index);
        }

        private static StatementNodeExt Line(Graph graph, string speaker, string text)
        {
            StatementNodeExt node = graph.AddNode<StatementNodeExt>();
            node.SetActorName(speaker);
            node.statement = new Statement(text);
            node.ContinueOnStatementFinished = true;
            return node;
        }
    }

    /// <summary>
    /// Opens Breno's shop for the character who started the talk; the talk ends there, as the
    /// shop window takes over.
    /// </summary>
    public sealed class ShopNode : DTNode
    {
        public Merchant Merchant;

        public override bool requireActorSelection { get { return false; } }

        protected override Status OnExecute(Component agent, IBlackboard bb)
        {
            DialogueTreeExt tree = DLGTree as DialogueTreeExt;
            Character customer = tree == null ? null : tree.Instigator;
            if (Merchant == null || customer == null) return Status.Failure;
            Merchant.ShowMerchantMenu(customer);
            DLGTree.Stop(true);
            return Status.Success;
        }
    }
}
