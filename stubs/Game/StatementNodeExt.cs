// Stand-in for the game's statement node: a statement with a chosen speaker name.
namespace NodeCanvas.DialogueTrees
{
    public class StatementNodeExt : StatementNode
    {
        // Kept as state; the stand-in always moves on once the line is said (there is no click to wait for).
        public bool ContinueOnStatementFinished;

        public void SetActorName(string name) { _actorName = name; }
    }
}
