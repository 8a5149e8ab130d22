// Replacement for NodeCanvas's multiple-choice node: offers its choices and waits; choice i follows link i.
using System;
using System.Collections.Generic;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class MultipleChoiceNode : DTNode
    {
        /// <summary>
        /// Choices here carry only a statement, while NodeCanvas's choices can also hold a
        /// condition that leaves the option out when it fails.
        /// </summary>
        public class Choice
        {
            public Statement statement;

            public Choice() { statement = new Statement(""); }
            public Choice(Statement statement) { this.statement = statement; }
        }

        public List<Choice> availableChoices = new List<Choice>();

        protected override Status OnExecute(Component agent, IBlackboard blackboard)
        {
            if (availableChoices.Count == 0) { Debug.LogError("Multiple choice node has no choices."); return Status.Error; }
            var texts = new List<string>();
            var indices = new List<int>();
            for (int i = 0; i < availableChoices.Count; i++)
            {
                Choice choice = availableChoices[i];
                if (choice == null) continue;
                texts.Add(choice.statement == null ? "" : choice.statement.text);
                indices.Add(i);
            }
            DLGTree.Offer(this, _actorName, texts.ToArray(), indices.ToArray());
            return Status.Running;
        }

        protected override void OnDuplicated()
        {
            var copies = new List<Choice>();
            foreach (Choice c in availableChoices)
                copies.Add(c == null ? null : new Choice(c.statement == null ? null : c.statement.Clone()));
            availableChoices = copies;
        }
    }
}
