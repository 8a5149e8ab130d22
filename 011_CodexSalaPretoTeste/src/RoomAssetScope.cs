/*
 * Owns Unity objects created for a room and destroys them together when its GameObject is
 * destroyed. It also caches snow meshes and per-tiling snow material copies, so repeated requests
 * share one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using SideLoader;

namespace CodexSalaPretoTeste
{
    internal sealed class RoomAssetScope : MonoBehaviour
    {
        private readonly HashSet<UnityEngine.Object> _owned = new HashSet<UnityEngine.Object>();
        internal readonly Dictionary<Tuple<Mesh, float>, Mesh> SnowMeshes = new Dictionary<Tuple<Mesh, float>, Mesh>();
        private readonly Dictionary<Tuple<Material, Vector2, Vector2>, Material> _snowMaterials =
            new Dictionary<Tuple<Material, Vector2, Vector2>, Material>();
        internal Material SupplyWood, SupplyIron, PortalGlow, PortalWisp;

        /// <summary>
        /// Null is ignored, materials get GPU instancing turned on, and the value is returned for
        /// inline use.
        /// </summary>
        internal T Own<T>(T value) where T : UnityEngine.Object
        {
            if (value != null) _owned.Add(value);
            Material material = value as Material;
            if (material != null) material.enableInstancing = true;
            return value;
        }

        internal Material SnowMaterial(Material snow, Material original)
        {
            // Keeps one copy per snow material and per main tiling and offset of the original; the
            // copy is owned, and its normal map gets the same tiling.
            Tuple<Material, Vector2, Vector2> key = Tuple.Create(snow, original.mainTextureScale, original.mainTextureOffset);
            Material material;
            if (_snowMaterials.TryGetValue(key, out material)) return material;
            material = Own(new Material(snow));
            material.mainTextureScale = original.mainTextureScale;
            material.mainTextureOffset = original.mainTextureOffset;
            if (material.HasProperty("_BumpMap")) material.SetTextureScale("_BumpMap", original.mainTextureScale);
            _snowMaterials.Add(key, material);
            return material;
        }

        private void OnDestroy()
        {
            // Only objects passed to Own are destroyed; the caches are just cleared.
            foreach (UnityEngine.Object value in _owned) if (value != null) Destroy(value);
            _owned.Clear();
            SnowMeshes.Clear();
            _snowMaterials.Clear();
        }
    }
}
