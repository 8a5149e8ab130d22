// Replacement for BepInEx's chainloader: creates every plug-in on its own GameObject, in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Start(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (Type t in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (found.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID + " (" + t.FullName + ")"); continue; }
                found[meta.GUID] = t;
            }
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var loaded = new HashSet<string>();
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, loaded, visiting);
        }

        private static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> loaded, HashSet<string> visiting)
        {
            if (loaded.Contains(guid)) return true;
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool ok = Load(dep.DependencyGUID, found, loaded, visiting);
                if (!ok && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    log.LogError("Could not load [" + type.GetCustomAttribute<BepInPlugin>().Name + "] because it has missing dependencies: " + dep.DependencyGUID);
                    found.Remove(guid);
                    return false;
                }
            }
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            // Each plug-in gets its own child GameObject named by its GUID here, unlike BepInEx,
            // which adds every plug-in component to the single manager object.
            var go = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.transform.SetParent(ManagerObject.transform, false);
            var plugin = (BaseUnityPlugin)go.AddComponent(type);
            PluginInfos[guid] = plugin.Info;
            loaded.Add(guid);
            return true;
        }
    }
}
