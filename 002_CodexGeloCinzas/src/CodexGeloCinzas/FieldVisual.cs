/*
 * Builds and caches the Unity assets for two skill effects. IceWall places a ring of 14 opaque ice
 * shards on the ground, each with a box collider. NativeFire clones native fire VFX under a root
 * transform and switches off their gameplay components. Icon loads each PNG into a sprite only
 * once, and Sound plays a positional clip and logs any audio error. All cached objects sit in
 * static fields: Ensure must run before shards get their material, and Release destroys the cache
 * and nulls the fields so that later calls rebuild it.
 */
using System;
using System.IO;
using SideLoader;
using UnityEngine;

namespace CodexGeloCinzas
{
    internal static class FieldVisual
    {
        internal static void Ensure()
        {
            // The material is built once, and later calls return here until Release clears frost.
            if (frost != null) return;
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            // Throwing here reaches Build in Plugin, which catches and logs it as an init failure.
            if (shader == null) throw new InvalidOperationException("Ice shader unavailable");
            var material = new Material(shader); material.name = "Codex_Gelo_Opaco";
            material.color = new Color(.48f, .77f, .86f, 1f);
            frost = material;
        }

        internal static void IceWall(Transform root, Vector3 center)
        {
            Ensure(); var meshes = iceMeshes;
            // The 14 shards are evenly spaced, one per slot of iceMeshes.
            for (var index = 0; index < 14; index++)
            {
                var angle = index * Mathf.PI * 2f / 14f;
                // The radius jitter depends only on the index, within ±0.13, so each shard sits
                // between 2.02 and 2.28 from the center.
                var radial = Mathf.Sin(index * 13.29f) * 0.13f;
                var point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (2.15f + radial);
                Vector3 surface;
                // Casts from 2 units above the ring point down 5 units, so ground between 2 above
                // and 3 below is snapped to; otherwise the flat ring point is used.
                if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 5f,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                    surface = hit.point;
                else surface = point;
                // The sine term maps into 0..1, so height ranges 1.8–2.85; index 0 gives sin 0 =
                // 0, so 1.8 + 0.5 × 1.05 = 2.325.
                var height = 1.8f + (0.5f + 0.5f * Mathf.Sin(index * 4.9f)) * 1.05f;
                var shard = new GameObject("Gelo_Estalagmite_" + index); shard.transform.SetParent(root, true);
                shard.transform.position = surface;
                // Each shard's yaw follows its ring angle; index 0 (angle 0) gets −90°.
                shard.transform.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg - 90f, 0f);
                // Height depends only on index, so each mesh is built on first use and reused by
                // every later wall.
                shard.AddComponent<MeshFilter>().sharedMesh = meshes[index] ?? (meshes[index] = ShardMesh(0.58f, height, index));
                shard.AddComponent<MeshRenderer>().sharedMaterial = frost;
                var shape = shard.AddComponent<BoxCollider>();
                // The box spans from the ground up to 92% of the shard height, and its 1.08 × 0.62
                // footprint roughly matches the elliptical base.
                shape.center = new Vector3(0f, height * 0.46f, 0f);
                shape.size = new Vector3(1.08f, height * 0.92f, 0.62f);
            }
        }

        /// <summary>
        /// The mesh has 15 vertices: a 7-point base ring at y 0, a narrower 7-point ring at 54%
        /// height, and one tip. There are 21 triangles: per side, two join base and middle, and one
        /// fans to the tip. The base is left uncapped.
        /// </summary>
        static Mesh ShardMesh(float width, float height, int index)
        {
            var vertices = new Vector3[15];
            for (var side = 0; side < 7; side++)
            {
                var angle = side * Mathf.PI * 2f / 7f;
                // The factor stays within 0.68–1.0, roughening the base outline per shard and
                // side.
                var factor = 0.84f + 0.16f * Mathf.Sin(index * 3.1f + side * 5.3f);
                // The base ring is an ellipse, with z squeezed to 72% of x.
                vertices[side] = new Vector3(Mathf.Cos(angle) * width * factor, 0f, Mathf.Sin(angle) * width * 0.72f * factor);
                vertices[7 + side] = new Vector3(Mathf.Cos(angle) * width * 0.43f, height * 0.54f, Mathf.Sin(angle) * width * 0.31f);
            }
            // The tip leans by up to 0.22 in x and 0.15 in z, varied by index.
            vertices[14] = new Vector3(Mathf.Sin(index * 2.7f) * 0.22f, height, Mathf.Cos(index * 3.5f) * 0.15f);
            var triangles = new int[63]; var offset = 0;
            for (var side = 0; side < 7; side++)
            {
                // The last side wraps back to vertex 0 to close the ring.
                var next = (side + 1) % 7;
                triangles[offset++] = side; triangles[offset++] = 7 + side; triangles[offset++] = next;
                triangles[offset++] = next; triangles[offset++] = 7 + side; triangles[offset++] = 7 + next;
                triangles[offset++] = 7 + side; triangles[offset++] = 14; triangles[offset++] = 7 + next;
            }
            var mesh = new Mesh { name = "Gelo_Irregular", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals(); return mesh;
        }

        /// <summary>
        /// Tries FireLinger first by scene search, then the flamethrower and boon-fire prefabs
        /// through SideLoader. It gives up with an error if none exists. Only the flamethrower
        /// fallback spawns tilted upward.
        /// </summary>
        internal static void NativeFire(Transform root)
        {
            var prefab = FindNativeVfx("FireLinger"); var upward = false; var prefabName = "FireLinger";
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[GeloCinzas] FIRE_VFX_MISSING:FireLinger;using native Flamethrower_FXFire");
                prefab = SL_PlayVFX.GetVfxSystem(SL_PlayVFX.VFXPrefabs.Flamethrower_FXFire);
                upward = prefab != null; prefabName = "Flamethrower_FXFire";
            }
            if (prefab == null)
            {
                prefab = SL_PlayVFX.GetVfxSystem(SL_PlayVFX.VFXPrefabs.VFXBoonFire);
                prefabName = "VFXBoonFire"; Plugin.Log.LogWarning("[GeloCinzas] FIRE_VFX_MISSING:Flamethrower_FXFire;using native VFXBoonFire");
            }
            if (prefab == null) { Plugin.Log.LogError("[GeloCinzas] FIRE_VFX_MISSING:all native fire prefabs"); return; }
            // Three looping copies are placed: the center one at scale 1.05 and two offset ones at
            // 0.78, and only the center one keeps its lights on.
            var offsets = new[] { Vector3.zero, new Vector3(1.30f, 0f, 0.65f), new Vector3(-1.15f, 0f, -0.95f) };
            for (var index = 0; index < offsets.Length; index++)
                SpawnNative(prefab, root, prefabName + "_" + index, offsets[index], index == 0 ? 1.05f : 0.78f, true, index == 0, 0f, upward);
            var blast = FindNativeVfx("BurningBlast");
            // The opening blast does not loop and is destroyed after 1.7 s.
            if (blast != null) SpawnNative(blast, root, "BurningBlast_Opening", Vector3.zero, 0.75f, false, false, 1.7f, false);
            else Plugin.Log.LogWarning("[GeloCinzas] FIRE_VFX_MISSING:BurningBlast");
            Plugin.Log.LogMessage("[GeloCinzas] NATIVE_FIRE;prefab=" + prefabName + ";instances=3;BurningBlast=" + (blast != null));
        }

        /// <summary>
        /// Searches every loaded VFXSystem, including inactive ones. Names are compared
        /// case-insensitively after stripping "(Clone)", spaces and underscores, so
        /// "Fire_Linger(Clone)" matches "FireLinger". The first match is returned.
        /// </summary>
        static GameObject FindNativeVfx(string name)
        {
            foreach (var system in Resources.FindObjectsOfTypeAll<VFXSystem>())
                if (system != null && string.Equals(system.gameObject.name.Replace("(Clone)", "")
                    .Replace(" ", "").Replace("_", ""), name, StringComparison.OrdinalIgnoreCase))
                    return system.gameObject;
            return null;
        }

        static void SpawnNative(GameObject prefab, Transform root, string name, Vector3 offset, float scale,
            bool loop, bool lightAllowed, float lifetime, bool upward)
        {
            var rotation = upward ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            // The clone is raised 0.06 above the root plus its offset.
            var instance = UnityEngine.Object.Instantiate(prefab, root.position + offset + Vector3.up * 0.06f, rotation);
            // The scale multiplies the prefab's own local scale instead of replacing it.
            instance.name = "Codex_" + name; instance.transform.SetParent(root, true); instance.transform.localScale *= scale;
            // Colliders, projectiles and blasts are disabled, so the clone only displays.
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var projectile in instance.GetComponentsInChildren<Projectile>(true)) projectile.enabled = false;
            foreach (var blast in instance.GetComponentsInChildren<Blast>(true)) blast.enabled = false;
            // Lights lose shadows and are capped at range 5.5 and intensity 1.4, and stay on only
            // when lightAllowed.
            foreach (var light in instance.GetComponentsInChildren<Light>(true))
            { light.enabled = lightAllowed; light.shadows = LightShadows.None;
              light.range = Mathf.Min(light.range, 5.5f); light.intensity = Mathf.Min(light.intensity, 1.4f); }
            // Activation comes before Play, and components are gathered with inactive ones
            // included.
            instance.SetActive(true);
            foreach (var system in instance.GetComponentsInChildren<VFXSystem>(true))
                try { system.Play((Character)null, (Character)null); }
                catch (Exception exception) { Plugin.Log.LogWarning("[GeloCinzas] FIRE_VFX_PLAY:" + name + ":" + exception.Message); }
            var count = 0;
            foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
            { var main = particle.main; main.loop = loop; particle.Play(true); count++; }
            Plugin.Log.LogMessage("[GeloCinzas] FIRE_VFX_SPAWN:" + name + ";particles=" + count);
            // A lifetime of 0 keeps the clone, which stays parented under root.
            if (lifetime > 0f) UnityEngine.Object.Destroy(instance, lifetime);
        }

        /// <summary>
        /// Caches one sprite per kind, loaded from folder/Assets. A missing file or undecodable
        /// image throws.
        /// </summary>
        internal static Sprite Icon(bool ash, string folder)
        {
            if (ash && ashIcon != null) return ashIcon;
            if (!ash && iceIcon != null) return iceIcon;
            var path = Path.Combine(folder, "Assets", ash ? "ritual_cinzas_icon_v2.png" : "prisao_gelo_icon_v2.png");
            // The 2×2 size is replaced by LoadImage; mipmaps are requested so trilinear filtering
            // has levels to blend.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) throw new InvalidDataException("Invalid skill icon: " + path);
            texture.name = ash ? "RitualCinzas_IconV2" : "PrisaoGelo_IconV2"; texture.filterMode = FilterMode.Trilinear;
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f,.5f));
            // The texture is kept alongside the sprite so Release can destroy both.
            if (ash) { ashIcon = sprite; ashTexture = texture; } else { iceIcon = sprite; iceTexture = texture; }
            return sprite;
        }

        internal static void Sound(GlobalAudioManager.Sounds sound, Vector3 point)
        {
            // Skips silently when there is no audio manager.
            try { Global.AudioManager?.PlaySoundAtPosition(sound, point, 0f, 1f, 1f, 1f, 1f); }
            catch (Exception exception) { Plugin.Log.LogWarning("[GeloCinzas] AUDIO:" + exception.Message); }
        }

        internal static void Release()
        {
            if (iceIcon != null) UnityEngine.Object.Destroy(iceIcon);
            if (ashIcon != null) UnityEngine.Object.Destroy(ashIcon);
            if (iceTexture != null) UnityEngine.Object.Destroy(iceTexture);
            if (ashTexture != null) UnityEngine.Object.Destroy(ashTexture);
            if (frost != null) UnityEngine.Object.Destroy(frost);
            foreach (var mesh in iceMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            // The readonly array is cleared in place so shard meshes rebuild on the next IceWall.
            Array.Clear(iceMeshes, 0, iceMeshes.Length);
            ashIcon = null; iceIcon = null; ashTexture = null; iceTexture = null; frost = null;
        }
        static Material frost; static Sprite iceIcon, ashIcon; static Texture2D iceTexture, ashTexture;
        static readonly Mesh[] iceMeshes = new Mesh[14];
    }
}
