// Replacement for NodeCanvas's node base: links in and out, the owning graph, and an overridable execute step.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public abstract class Node
    {
        private List<Connection> _inConnections = new List<Connection>();
        private List<Connection> _outConnections = new List<Connection>();

        public Graph graph { get; internal set; }
        public List<Connection> inConnections { get { return _inConnections; } }
        public List<Connection> outConnections { get { return _outConnections; } }
        public Status status { get; protected set; } = Status.Resting;

        public Status Execute(Component agent, IBlackboard blackboard)
        {
            status = Status.Running;
            status = OnExecute(agent, blackboard);
            return status;
        }

        protected virtual Status OnExecute(Component agent, IBlackboard blackboard) { return Status.Success; }

        internal Node Duplicate(Graph owner)
        {
            Node copy = (Node)MemberwiseClone();
            copy.graph = owner;
            copy._inConnections = new List<Connection>();
            copy._outConnections = new List<Connection>();
            copy.status = Status.Resting;
            copy.OnDuplicated();
            return copy;
        }

        // Fields of derived nodes that point at other nodes of the graph (e.g. an output line) follow the copy.
        internal void RemapNodes(Dictionary<Node, Node> map)
        {
            for (System.Type t = GetType(); t != null && t != typeof(Node); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && f.GetValue(this) is Node n && map.TryGetValue(n, out Node m)) f.SetValue(this, m);
        }

        // Lets a node give its copy its own mutable parts (statements, choice lists).
        protected virtual void OnDuplicated() { }
    }
}
