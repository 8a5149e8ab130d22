// Stand-in for small UnityEngine statics: JsonUtility (public and [SerializeField] fields as JSON), SystemInfo, Gizmos (no drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            return t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null));
        }
        private static bool Plain(Type t) { return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal); }

        private static JsonNode ToNode(object value)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(value));
            if (Plain(t)) return JsonSerializer.SerializeToNode(value, t);
            if (value is System.Collections.IList list)
            {
                var arr = new JsonArray();
                foreach (object e in list) arr.Add(ToNode(e));
                return arr;
            }
            if (value is Object uo) return new JsonObject { ["instanceID"] = uo.GetInstanceID() };
            // Nested class and struct values are written here whether or not their type carries
            // [Serializable]. Unity skips fields whose custom type lacks that attribute.
            var obj = new JsonObject();
            foreach (FieldInfo f in Fields(t)) obj[f.Name] = ToNode(f.GetValue(value));
            return obj;
        }
        private static object FromNode(JsonNode node, Type t, object existing)
        {
            if (node == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsEnum) return Enum.ToObject(t, node.GetValue<long>());
            if (Plain(t)) return node.Deserialize(t);
            if (t.IsArray)
            {
                var arr = node.AsArray();
                Array a = Array.CreateInstance(t.GetElementType(), arr.Count);
                for (int i = 0; i < arr.Count; i++) a.SetValue(FromNode(arr[i], t.GetElementType(), null), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (JsonNode e in node.AsArray()) l.Add(FromNode(e, t.GetGenericArguments()[0], null));
                return l;
            }
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            object target = existing ?? Activator.CreateInstance(t, true);
            JsonObject o = node.AsObject();
            foreach (FieldInfo f in Fields(t))
                if (o.TryGetPropertyValue(f.Name, out JsonNode v)) f.SetValue(target, FromNode(v, f.FieldType, f.GetValue(target)));
            return target;
        }

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            JsonNode n = ToNode(obj);
            return n == null ? "{}" : n.ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return FromNode(JsonNode.Parse(json), type, null);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json) || objectToOverwrite == null) return;
            FromNode(JsonNode.Parse(json), objectToOverwrite.GetType(), objectToOverwrite);
        }
    }

    /// <summary>
    /// Every property except deviceName and processorCount returns a fixed value here. Unity
    /// reports the running device's real texture limit, memory sizes, identifier and compute shader
    /// support.
    /// </summary>
    public static class SystemInfo
    {
        public static int maxTextureSize { get { return 16384; } }
        public static int systemMemorySize { get { return 16384; } }
        public static int graphicsMemorySize { get { return 4096; } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceUniqueIdentifier { get { return "stand-in"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static bool supportsComputeShaders { get { return false; } }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// The draw calls have empty bodies, so nothing appears. Unity draws these shapes in the
        /// Scene view during gizmo callbacks.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }
}
