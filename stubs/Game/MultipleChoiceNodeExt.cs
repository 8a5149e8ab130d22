// Stand-in for the game's multiple-choice node (choices and their links come from the NodeCanvas base).
namespace NodeCanvas.DialogueTrees
{
    public class MultipleChoiceNodeExt : MultipleChoiceNode
    {
    }
}
