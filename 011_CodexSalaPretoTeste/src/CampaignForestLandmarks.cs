/*
 * Serializable scenery placement data: a layout holds an array of entries, each with a kind,
 * surface, ground position, size and yaw.
 */
using System;
using UnityEngine;
using SideLoader;
using SideLoader.Model;

namespace CodexSalaPretoTeste {
    [Serializable]
    internal sealed class SceneryLayout {
        public SceneryEntry[] items = new SceneryEntry[0];
    }

    [Serializable]
    internal sealed class SceneryEntry {
        public string kind = string.Empty;
        public string surface = string.Empty;
        public float x;
        public float z;
        public float size;
        public float yaw;
        /// <summary>
        /// The kind picks the radius: gnarled_tree gives 3.5, crate or barrel 1.2, and any other
        /// kind 2.5.
        /// </summary>
        internal float Radius {
            get { return kind == "gnarled_tree" ? 3.5f : kind == "crate" || kind == "barrel" ? 1.2f : 2.5f; }
        }
    }
}
