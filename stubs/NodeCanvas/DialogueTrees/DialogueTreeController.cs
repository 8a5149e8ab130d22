// Replacement for NodeCanvas's DialogueTreeController: owns a dialogue graph (its own copy when the object was cloned) and starts it.
using System;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class DialogueTreeController : MonoBehaviour
    {
        [SerializeField] private Graph _graph;

        // A controller copied by Instantiate still points at the original's graph; it takes its own copy on first use, as a bound graph does.
        public Graph graph
        {
            get
            {
                if (_graph != null && _graph.ownerId != GetInstanceID())
                {
                    if (_graph.ownerId != 0) _graph = _graph.Duplicate();
                    _graph.ownerId = GetInstanceID();
                }
                return _graph;
            }
            set
            {
                _graph = value;
                if (value != null) value.ownerId = GetInstanceID();
            }
        }

        public IBlackboard blackboard { get { Graph g = graph; return g == null ? null : g.blackboard; } }
        public bool isRunning { get { return _graph != null && _graph.isRunning && _graph.ownerId == GetInstanceID(); } }

        // Starts the dialogue with this object's DialogueActor (or the controller itself) as the instigator.
        public void StartDialogue() { StartDialogue(null, null); }

        // Starts the dialogue; the instigator (e.g. the player's character) is the graph's agent. The callback gets success on the end.
        public void StartDialogue(Component instigator, Action<bool> callback = null)
        {
            Graph g = graph;
            if (g == null) { Debug.LogError("DialogueTreeController on '" + name + "' has no graph."); callback?.Invoke(false); return; }
            if (instigator == null) instigator = (Component)GetComponent<DialogueActor>() ?? this;
            g.StartGraph(instigator, blackboard, callback);
        }

        public void StopDialogue() { if (_graph != null) _graph.Stop(true); }
    }
}
