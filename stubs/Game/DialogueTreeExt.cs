// Stand-in for the game's dialogue tree subclass: remembers which character started the talk.
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class DialogueTreeExt : DialogueTree
    {
        // The character that started the dialogue (the player who talks), found from the graph's agent.
        public Character Instigator { get; set; }

        protected override void OnDialogueStarted()
        {
            Instigator = agent == null ? null : agent.GetComponentInParent<Character>();
        }

        protected override void OnDuplicated()
        {
            base.OnDuplicated();
            Instigator = null;
        }
    }
}
