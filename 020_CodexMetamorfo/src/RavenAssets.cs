/*
 * Finds or loads the asset bundle holding the raven prefab and checks that it carries only
 * visuals: no scripts, no colliders, and a "Fly" animation clip of at least 0.2 s with no events.
 * An already-loaded bundle that contains the asset path is reused. Otherwise the bundle is read
 * from the plugin folder and marked owned, so Release unloads only a bundle this class loaded
 * itself. Prefab is set only after every check passes.
 */
using System;
using System.IO;
using UnityEngine;

namespace CodexMetamorfo
{
    internal static class RavenAssets
    {
        internal const string AssetPath = "Assets/Generated/Metamorph/Raven.prefab";
        static AssetBundle bundle;
        static bool owned;
        internal static GameObject Prefab { get; private set; }

        internal static void Load(string folder)
        {
            // Once Prefab is set, repeated calls do nothing.
            if (Prefab != null) return;
            foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                foreach (string name in loaded.GetAllAssetNames())
                    if (string.Equals(name, AssetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        bundle = loaded;
                        break;
                    }
            if (bundle == null)
            {
                bundle = AssetBundle.LoadFromFile(Path.Combine(folder, "morph_raven"));
                owned = true;
            }
            if (bundle == null) throw new IOException("Raven bundle unavailable");
            GameObject prefab = bundle.LoadAsset<GameObject>(AssetPath);
            // Includes inactive children, so a disabled script or collider anywhere in the
            // hierarchy also fails the check.
            if (prefab == null || prefab.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 ||
                prefab.GetComponentsInChildren<Collider>(true).Length != 0)
                throw new InvalidOperationException("Raven prefab contains gameplay components");
            Animation animation = prefab.GetComponentInChildren<Animation>(true);
            if (animation == null || animation["Fly"] == null || animation["Fly"].length < .2f ||
                animation["Fly"].clip.events.Length != 0)
                throw new InvalidOperationException("Original raven flight clip unavailable");
            Prefab = prefab;
        }

        internal static void Release()
        {
            Prefab = null;
            // Unload(false) keeps objects already instantiated from the bundle alive.
            if (owned && bundle != null) bundle.Unload(false);
            bundle = null;
            owned = false;
        }
    }
}
