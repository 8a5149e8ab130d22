// Replacement for NodeCanvas's dialogue node base: the tree it belongs to and the actor it speaks for.
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public abstract class DTNode : Node
    {
        // Empty means the tree's instigator acts and the first actor parameter speaks.
        protected string _actorName;

        public DialogueTree DLGTree { get { return graph as DialogueTree; } }
        public string actorName { get { return _actorName; } }
        public virtual bool requireActorSelection { get { return true; } }

        internal Component ResolveAgent()
        {
            DialogueTree tree = DLGTree;
            return tree == null ? null : tree.ActorFor(_actorName);
        }
    }
}
