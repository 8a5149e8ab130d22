// SideLoader's link to the game's prefab tables: finds native prefabs and registers new ones where the game's lookups read.
using System;
using UnityEngine;

namespace SideLoader
{
    internal static class GameTables
    {
        internal static Item GetItemPrefab(int id) { return ResourcesPrefabManager.Instance.GetItemPrefab(id); }
        internal static StatusEffect GetStatusEffectPrefab(string identifier) { return ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier); }
        internal static EffectPreset GetEffectPreset(int id) { return ResourcesPrefabManager.Instance.GetEffectPreset(id); }

        internal static void RegisterItem(int id, Item prefab) { ResourcesPrefabManager.Instance.AddItemPrefab(id, prefab); }
        internal static void RegisterStatus(string identifier, StatusEffect prefab) { ResourcesPrefabManager.Instance.AddStatusEffectPrefab(identifier, prefab); }
        internal static void RegisterPreset(int id, EffectPreset prefab) { ResourcesPrefabManager.Instance.AddEffectPreset(id, prefab); }

        // Where template prefabs live: an inactive holder kept across scenes, so prefabs never run but their copies do.
        private static GameObject holder;
        internal static Transform Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("SL_Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        internal static T Clone<T>(T prefab, string name) where T : Component
        {
            T copy = UnityEngine.Object.Instantiate(prefab, Holder, false);
            copy.gameObject.name = name;
            return copy;
        }

        // The game type of that name (effects, blasts...), or null when the game has none.
        internal static Type GameType(string name) { return typeof(Item).Assembly.GetType(name); }
    }
}
