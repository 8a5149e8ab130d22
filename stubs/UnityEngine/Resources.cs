// Stand-in for UnityEngine.Resources: assets registered by the game stand-in, found by path or type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Func<Object>> paths = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Object> assets = new List<Object>();

        // Stand-in hook: the game registers what its Resources folder holds.
        public static void Register(string path, Func<Object> load) { paths[path] = load; }
        internal static void Track(Object asset) { if (!assets.Contains(asset)) assets.Add(asset); }
        internal static IEnumerable<Object> Loaded(Type type) { return assets.Where(a => a && type.IsInstanceOfType(a)).ToArray(); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type type)
        {
            if (!paths.TryGetValue(path, out Func<Object> load)) return null;
            Object o = load();
            return o != null && type.IsInstanceOfType(o) ? o : null;
        }
        public static T[] LoadAll<T>(string path) where T : Object { return paths.Where(p => p.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value() as T).Where(o => o != null).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Engine.Find(type, true).Distinct().ToArray(); }
        public static void UnloadUnusedAssets() { }
    }
}
