/*
 * Shares Unity objects among plants of the same PlantVariant, one reference-counted group per
 * variant. Acquire finds or creates the group and counts a reference, Get builds an asset once per
 * id, Own marks objects for destruction, and the last Release destroys them and drops the group.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace CodexFlorPredadora
{
    internal sealed class SharedPlantAssets
    {
        /// <summary>
        /// Static, so every plant of a variant reaches the same group.
        /// </summary>
        private static readonly Dictionary<PlantVariant, SharedPlantAssets> groups = new Dictionary<PlantVariant, SharedPlantAssets>();
        private readonly PlantVariant key;
        private int references;
        private readonly HashSet<UnityEngine.Object> owned = new HashSet<UnityEngine.Object>();
        private readonly Dictionary<string, UnityEngine.Object> cached = new Dictionary<string, UnityEngine.Object>();
        private SharedPlantAssets(PlantVariant variant) { key = variant; }
        internal static SharedPlantAssets Acquire(PlantVariant variant)
        {
            if (!groups.TryGetValue(variant, out var group)) { group = new SharedPlantAssets(variant); groups.Add(variant, group); }
            group.references++; return group;
        }
        internal T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }
        /// <summary>
        /// Cached objects are destroyed on release only if also passed to Own.
        /// </summary>
        internal T Get<T>(string id, Func<T> create) where T : UnityEngine.Object
        {
            if (cached.TryGetValue(id, out var value)) return (T)value;
            T created = create(); cached.Add(id, created); return created;
        }
        internal void Release()
        {
            // Two Acquire calls need two Release calls before cleanup. Releases past zero do
            // nothing.
            if (references <= 0) return; if (--references > 0) return;
            // Unity's null comparison also skips objects already destroyed elsewhere.
            foreach (var value in owned) if (value != null) UnityEngine.Object.Destroy(value);
            owned.Clear(); cached.Clear(); groups.Remove(key);
        }
        public static string Summary
        {
            get { int refs = 0, total = 0; foreach (var group in groups.Values) { refs += group.references; total += group.owned.Count; } return "paletas=" + groups.Count + ";flores=" + refs + ";recursosCompartilhados=" + total + ";tentaculosDinamicosIndividuais"; }
        }
    }

}
