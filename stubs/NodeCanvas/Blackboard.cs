// Replacement for NodeCanvas's blackboard: named variables a graph keeps.
using System.Collections.Generic;

namespace NodeCanvas.Framework
{
    public interface IBlackboard
    {
        /// <summary>
        /// Values are kept bare here, while NodeCanvas's blackboard keeps Variable objects in this
        /// dictionary.
        /// </summary>
        Dictionary<string, object> variables { get; }
        T GetVariableValue<T>(string name);
        void SetVariableValue(string name, object value);
    }

    public class Blackboard : IBlackboard
    {
        private Dictionary<string, object> _variables = new Dictionary<string, object>();

        public Dictionary<string, object> variables { get { return _variables; } }

        public T GetVariableValue<T>(string name)
        {
            return name != null && _variables.TryGetValue(name, out object value) && value is T typed ? typed : default(T);
        }

        public void SetVariableValue(string name, object value) { if (name != null) _variables[name] = value; }

        internal Blackboard Duplicate()
        {
            Blackboard copy = new Blackboard();
            foreach (var pair in _variables) copy._variables[pair.Key] = pair.Value;
            return copy;
        }
    }
}
