/*
 * Loads a 512 by 512 skill icon from the plugin folder into a Sprite, falling back to a
 * caller-supplied sprite on any failure. Only sprites it created itself are later destroyed by
 * Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CodexSkillIcons
{
    internal static class SkillIcon
    {
        /// <summary>
        /// Sprites made by Load; Release ignores anything not in this set, such as fallback
        /// sprites.
        /// </summary>
        static readonly HashSet<Sprite> owned = new HashSet<Sprite>();

        internal static Sprite Load(string folder, Func<Sprite> fallback, Action<string> warning)
        {
            Texture2D texture = null;
            Sprite sprite = null;
            try
            {
                var painted = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                painted.name = "Codex_SkillIcon_Painted";
                painted.wrapMode = TextureWrapMode.Clamp;
                painted.filterMode = FilterMode.Trilinear;
                texture = painted;
                if (!ImageConversion.LoadImage(texture,
                        File.ReadAllBytes(Path.Combine(folder, "UI", "skill-icon.png")), false) ||
                    texture.width != 512 || texture.height != 512)
                    throw new InvalidDataException("Expected512x512 skill-icon.png");
                // Builds mipmaps and drops the CPU-side copy of the pixels.
                texture.Apply(true, true);
                sprite = Sprite.Create(texture, new Rect(0f, 0f, 512f, 512f), new Vector2(.5f, .5f),
                    100f, 0, SpriteMeshType.FullRect);
                if (sprite == null) throw new InvalidDataException("Icon Sprite unavailable");
                owned.Add(sprite);
                return sprite;
            }
            catch (Exception error)
            {
                // Any failure, including a missing file or a wrong size, destroys the partial
                // objects before returning fallback().
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                warning?.Invoke("ICON_FALLBACK:" + error.Message);
                return fallback();
            }
        }

        internal static void Release(Sprite sprite)
        {
            if (sprite == null || !owned.Remove(sprite)) return;
            // The texture is destroyed too, since Load created it together with the sprite.
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
    }
}
