// Replacement for NodeCanvas's graph base: nodes, connections, the prime node, a local blackboard, and a walk that can be started and stopped.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public enum Status { Failure = 0, Success = 1, Running = 2, Resting = 3, Error = 4, Optional = 5 }

    /// <summary>
    /// Derives straight from UnityEngine.Object here, while NodeCanvas's Graph is a
    /// ScriptableObject.
    /// </summary>
    public abstract class Graph : UnityEngine.Object
    {
        private List<Node> _nodes = new List<Node>();
        private Node _primeNode;
        private Blackboard _blackboard = new Blackboard();
        // Instance id of the owner component that holds this graph; a copied owner clones the graph on first use.
        internal int ownerId;

        public List<Node> allNodes { get { return _nodes; } }
        public Node primeNode { get { return _primeNode; } set { _primeNode = value; } }
        public IBlackboard blackboard { get { return _blackboard; } }
        public Component agent { get; protected set; }
        public bool isRunning { get; protected set; }

        public T AddNode<T>() where T : Node, new() { return (T)AddNode(typeof(T)); }

        public Node AddNode(Type type)
        {
            Node node = (Node)Activator.CreateInstance(type);
            node.graph = this;
            _nodes.Add(node);
            if (_primeNode == null) _primeNode = node;
            return node;
        }

        // indexToInsert places the link among the source's outputs (-1 appends); targetIndex among the target's inputs.
        public Connection ConnectNodes(Node sourceNode, Node targetNode, int indexToInsert = -1, int targetIndex = -1)
        {
            if (sourceNode == null || targetNode == null) return null;
            // No check is made here that the source accepts another link, while NodeCanvas's
            // ConnectNodes refuses a link a node does not allow and returns null.
            Connection connection = new Connection(sourceNode, targetNode);
            Insert(sourceNode.outConnections, connection, indexToInsert);
            Insert(targetNode.inConnections, connection, targetIndex);
            return connection;
        }

        private static void Insert(List<Connection> list, Connection connection, int index)
        {
            if (index < 0 || index > list.Count) list.Add(connection);
            else list.Insert(index, connection);
        }

        /// <summary>
        /// recordUndo and force are ignored here, while in NodeCanvas recordUndo records an editor
        /// undo step.
        /// </summary>
        public void RemoveNode(Node node, bool recordUndo = true, bool force = false)
        {
            if (node == null || !_nodes.Remove(node)) return;
            foreach (Connection c in node.inConnections.ToArray()) c.sourceNode.outConnections.Remove(c);
            foreach (Connection c in node.outConnections.ToArray()) c.targetNode.inConnections.Remove(c);
            node.inConnections.Clear();
            node.outConnections.Clear();
            if (_primeNode == node) _primeNode = _nodes.Count > 0 ? _nodes[0] : null;
        }

        /// <summary>
        /// The base only stores the agent and sets the running flag: parentBlackboard and callback
        /// go unused here, while NodeCanvas's graph calls the callback when it stops.
        /// </summary>
        public virtual void StartGraph(Component agent, IBlackboard parentBlackboard, Action<bool> callback)
        {
            this.agent = agent;
            isRunning = true;
        }

        public virtual void Stop(bool success = true)
        {
            isRunning = false;
        }

        // A copy with its own nodes, links, statements and blackboard, for an owner that was cloned.
        internal Graph Duplicate()
        {
            Graph copy = UnityEngine.Object.Instantiate(this);
            copy.name = name;
            copy.isRunning = false;
            copy.agent = null;
            copy._blackboard = _blackboard.Duplicate();
            var map = new Dictionary<Node, Node>();
            copy._nodes = new List<Node>();
            foreach (Node n in _nodes)
            {
                Node c = n.Duplicate(copy);
                map[n] = c;
                copy._nodes.Add(c);
            }
            foreach (Node n in _nodes)
                foreach (Connection link in n.outConnections)
                {
                    if (!map.TryGetValue(link.targetNode, out Node target)) continue;
                    Connection c = new Connection(map[n], target);
                    map[n].outConnections.Add(c);
                    target.inConnections.Add(c);
                }
            foreach (Node c in copy._nodes) c.RemapNodes(map);
            copy._primeNode = _primeNode != null && map.TryGetValue(_primeNode, out Node prime) ? prime : null;
            copy.OnDuplicated();
            return copy;
        }

        protected virtual void OnDuplicated() { }
    }

    /// <summary>
    /// A plain class made with its constructor here, while NodeCanvas's Connection is abstract and
    /// is made through Connection.Create.
    /// </summary>
    public class Connection
    {
        public Node sourceNode { get; private set; }
        public Node targetNode { get; private set; }

        public Connection(Node source, Node target) { sourceNode = source; targetNode = target; }
    }
}
