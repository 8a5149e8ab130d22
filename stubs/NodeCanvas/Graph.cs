// Replacement for NodeCanvas's graph base.
namespace NodeCanvas.Framework
{
    public abstract class Graph : UnityEngine.Object
    {
    }
}
