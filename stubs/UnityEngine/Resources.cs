// Stand-in for UnityEngine.Resources: assets registered by the game stand-in, found by path or type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Func<Object>> paths = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Object> assets = new List<Object>();

        // Stand-in hook: the game registers what its Resources folder holds.
        public static void Register(string path, Func<Object> load) { paths[path] = load; }
        internal static void Track(Object asset) { if (!assets.Contains(asset)) assets.Add(asset); }
        internal static IEnumerable<Object> Loaded(Type type) { return assets.Where(a => a && type.IsInstanceOfType(a)).ToArray(); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type type)
        {
            Object o = Get(path);
            return o != null && type.IsInstanceOfType(o) ? o : null;
        }
        public static T[] LoadAll<T>(string path) where T : Object { return paths.Keys.Where(k => k.StartsWith(path, StringComparison.OrdinalIgnoreCase)).Select(k => Get(k) as T).Where(o => o != null).ToArray(); }

        // Each path is loaded once and the same asset handed out after, as the engine does; one destroyed since is loaded again.
        private static Object Get(string path)
        {
            if (loaded.TryGetValue(path, out Object o) && o) return o;
            if (!paths.TryGetValue(path, out Func<Object> load)) return null;
            return loaded[path] = load();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Engine.Find(type, true).Distinct().ToArray(); }
        public static void UnloadUnusedAssets() { }
    }
}
