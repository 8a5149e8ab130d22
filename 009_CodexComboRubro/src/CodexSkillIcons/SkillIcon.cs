/*
 * Loads a 512×512 PNG from the UI folder as a sprite and falls back to a caller-supplied sprite on
 * any failure. Sprites it creates are recorded, so Release destroys only those along with their
 * textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CodexSkillIcons
{
    internal static class SkillIcon
    {
        private static readonly HashSet<Sprite> owned = new HashSet<Sprite>();

        internal static Sprite Load(
            string folder,
            Func<Sprite> fallback,
            Action<string> warning)
        {
            Texture2D texture = null;
            Sprite sprite = null;
            try
            {
                // The texture starts at 2×2 with mipmaps, and LoadImage replaces its size and
                // contents.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.name = "Codex_SkillIcon_Painted";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                // A missing file, an undecodable image or any size other than 512×512 throws into
                // the fallback path.
                if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(
                        Path.Combine(folder, "UI"), "skill-icon.png")), false)
                    || texture.width != 512 || texture.height != 512)
                {
                    throw new InvalidDataException("Expected512x512 skill-icon.png");
                }

                // Regenerates mipmaps and makes the texture non-readable, dropping its CPU-side
                // copy.
                texture.Apply(true, true);
                sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, 512, 512),
                    new Vector2(.5f, .5f),
                    100,
                    0,
                    SpriteMeshType.FullRect);
                if (sprite == null)
                {
                    throw new InvalidDataException("Icon Sprite unavailable");
                }

                owned.Add(sprite);
                return sprite;
            }
            catch (Exception failure)
            {
                // Partially created objects are destroyed before the fallback is returned; the
                // warning callback may be null.
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                if (warning != null) warning("ICON_FALLBACK:" + failure.Message);
                return fallback();
            }
        }

        internal static void Release(Sprite sprite)
        {
            // Sprites not created by Load, such as fallbacks, are left untouched.
            if (sprite == null || !owned.Remove(sprite)) return;
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
    }
}
