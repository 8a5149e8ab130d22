/*
 * Loads a painted 512x512 PNG from a "UI" folder under the given folder and turns it into a
 * mipmapped, centred sprite. On any failure it falls back to a caller-supplied sprite and reports
 * the reason through the warning callback. Sprites it creates go into a static set, so Release
 * destroys only those sprites and their textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CodexSkillIcons
{
    internal static class SkillIcon
    {
        private static readonly HashSet<Sprite> owned = new HashSet<Sprite>();

        internal static Sprite Load(string folder, Func<Sprite> fallback, Action<string> warning)
        {
            Texture2D texture = null; Sprite sprite = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "Codex_SkillIcon_Painted",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                // Read errors, decode failures or any size other than exactly 512 by 512 all land
                // in the catch below and yield the fallback.
                if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, "UI", "skill-icon.png")), false) ||
                    texture.width != 512 || texture.height != 512)
                    throw new InvalidDataException("Expected512x512 skill-icon.png");
                texture.Apply(true, true);
                sprite = Sprite.Create(texture, new Rect(0f, 0f, 512f, 512f), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
                if (sprite == null) throw new InvalidDataException("Icon Sprite unavailable");
                owned.Add(sprite);
                return sprite;
            }
            catch (Exception exception)
            {
                // Partly built objects are destroyed here, and the fallback sprite is never added
                // to owned.
                if (sprite != null) Object.Destroy(sprite);
                if (texture != null) Object.Destroy(texture);
                if (warning != null) warning("ICON_FALLBACK:" + exception.Message);
                return fallback();
            }
        }

        internal static void Release(Sprite sprite)
        {
            // Remove returns false for fallback sprites and ones already released, so those are
            // left untouched.
            if (sprite == null || !owned.Remove(sprite)) return;
            Object.Destroy(sprite.texture); Object.Destroy(sprite);
        }
    }
}
