/*
 * Loads a painted 512x512 PNG from the UI folder as a sprite and records each sprite it creates.
 * On any failure it destroys the partial texture and sprite, reports the warning and returns the
 * fallback's sprite. Release frees only recorded sprites and their textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace CodexSkillIcons
{
    internal static class SkillIcon
    {
        private static readonly HashSet<Sprite> owned=new HashSet<Sprite>();
        internal static Sprite Load(string folder,Func<Sprite> fallback,Action<string> warning)
        {
            Texture2D texture=null; Sprite sprite=null;
            try
            {
                texture=new Texture2D(2,2,TextureFormat.RGBA32,true){name="Codex_SkillIcon_Painted",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear};
                // LoadImage resizes the 2x2 placeholder to the file's size, and any size other
                // than 512x512 is rejected.
                if(!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder,"UI","skill-icon.png")),false)||texture.width!=512||texture.height!=512)
                    throw new InvalidDataException("Expected512x512 skill-icon.png");
                // Builds mipmaps and then makes the texture non-readable.
                texture.Apply(true,true);
                sprite=Sprite.Create(texture,new Rect(0f,0f,512f,512f),new Vector2(0.5f,0.5f),100f,0u,SpriteMeshType.FullRect);
                if(sprite==null)throw new InvalidDataException("Icon Sprite unavailable");
                owned.Add(sprite);
                return sprite;
            }
            catch(Exception ex)
            {
                if(sprite!=null)UnityEngine.Object.Destroy(sprite);
                if(texture!=null)UnityEngine.Object.Destroy(texture);
                warning?.Invoke("ICON_FALLBACK:"+ex.Message);
                return fallback();
            }
        }
        internal static void Release(Sprite sprite)
        {
            // Null sprites and sprites not created here, such as fallback icons, are left alone.
            if(sprite==null||!owned.Remove(sprite))return;
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
    }
}
