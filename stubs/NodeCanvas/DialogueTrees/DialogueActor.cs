// Replacement for NodeCanvas's DialogueActor: the component that speaks in a dialogue, with a settable display name.
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class DialogueActor : MonoBehaviour
    {
        [SerializeField] private string _name;

        public string actorName { get { return string.IsNullOrEmpty(_name) ? gameObject.name : _name; } }

        public void SetName(string name) { _name = name; }
    }
}
