// Replacement for NodeCanvas's statement node: says its statement, then follows its first link (none ends the dialogue).
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class StatementNode : DTNode
    {
        public Statement statement = new Statement("");

        protected override Status OnExecute(Component agent, IBlackboard blackboard)
        {
            DialogueTree tree = DLGTree;
            tree.Say(_actorName, statement == null ? "" : statement.text);
            tree.Continue(0);
            return Status.Success;
        }

        protected override void OnDuplicated() { if (statement != null) statement = statement.Clone(); }
    }
}
