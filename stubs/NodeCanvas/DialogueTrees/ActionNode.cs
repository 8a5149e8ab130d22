// Replacement for NodeCanvas's action node: runs its step (OnExecute); success moves on along its first link, failure ends the dialogue.
namespace NodeCanvas.DialogueTrees
{
    public class ActionNode : DTNode
    {
    }
}
