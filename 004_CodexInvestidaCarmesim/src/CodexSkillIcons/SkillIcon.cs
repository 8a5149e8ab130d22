/*
 * Loads a 512x512 painted PNG from the folder's UI directory as a sprite and records each sprite
 * it creates, so Release destroys only those and ignores fallback sprites. On any load failure the
 * partial texture and sprite are destroyed, the warning callback, when given, receives the error
 * message, and the fallback's sprite is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CodexSkillIcons
{
    internal static class InvestidaSkillIcon
    {
        static readonly HashSet<Sprite> owned = new HashSet<Sprite>();

        internal static Sprite Load(string folder, Func<Sprite> fallback, Action<string> warning)
        {
            Texture2D texture = null; Sprite sprite = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "Codex_SkillIcon_Painted",
                    wrapMode = TextureWrapMode.Clamp,
                    // Keep the 512 painted details crisp; bilinear on mips erases the remastered linework.
                    filterMode = FilterMode.Trilinear
                };
                // LoadImage resizes the texture to the image's own size, so the size check follows
                // it; false keeps the pixels readable until Apply.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, "UI", "skill-icon.png")), false) ||
                    texture.width != 512 || texture.height != 512)
                    throw new InvalidDataException("Expected512x512 skill-icon.png");
                // Builds the mipmaps, then drops the CPU copy of the pixels.
                texture.Apply(true, true); // once at load only, not during gameplay or UI
                sprite = Sprite.Create(texture, new Rect(0, 0, 512, 512), new Vector2(.5f, .5f), 100f);
                if (sprite == null) throw new InvalidDataException("Icon Sprite unavailable");
                owned.Add(sprite); return sprite;
            }
            catch (Exception error)
            {
                if (sprite != null) Object.Destroy(sprite);
                if (texture != null) Object.Destroy(texture);
                if (warning != null) warning("ICON_FALLBACK:" + error.Message);
                return fallback();
            }
        }

        internal static void Release(Sprite sprite)
        {
            if (sprite == null || !owned.Remove(sprite)) return;
            Object.Destroy(sprite.texture); Object.Destroy(sprite);
        }
    }
}
