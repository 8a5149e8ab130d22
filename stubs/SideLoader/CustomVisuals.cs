// Replacement for SideLoader's CustomItemVisuals and CustomTextures: item icons and PNG textures loaded from disk.
using System.IO;
using UnityEngine;

namespace SideLoader
{
    public static class CustomItemVisuals
    {
        // Sets the item's icon, or with skillTreeIcon its skill-tree icon (skills only).
        public static void SetSpriteLink(Item item, Sprite sprite, bool skillTreeIcon = false)
        {
            if (item == null) return;
            if (!skillTreeIcon) item.SetItemIcon(sprite);
            else if (item is Skill skill) skill.SkillTreeIcon = sprite;
        }
    }

    public static class CustomTextures
    {
        // Reads a PNG or JPG file into a new texture named after the file; null when the file is missing or unreadable.
        public static Texture2D LoadTexture(string filePath, bool mipmap, bool linear)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) { SL.LogWarning("CustomTextures: no file " + filePath); return null; }
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, mipmap, linear);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(filePath))) { Object.Destroy(texture); return null; }
            texture.name = Path.GetFileNameWithoutExtension(filePath);
            return texture;
        }
    }
}
