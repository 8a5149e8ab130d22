/*
 * Swaps chosen renderer material slots for private recoloured copies, purple for skin and
 * near-white for hair, and puts the originals back later. Each pass is BeginRefresh, then one
 * Apply per slot, then EndRefresh. BeginRefresh clears the Seen marks and counters, and Apply
 * marks existing slot records or creates new ones. EndRefresh restores unseen slots and destroys
 * copies that no remaining slot uses. One Paint, a copied material plus an optional recoloured
 * texture, is shared by every slot with the same original material and surface kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CodexUivoLoucura
{
    internal sealed class UivoAppearance : IDisposable
    {
        private readonly List<Slot> slots = new List<Slot>();
        private readonly List<Paint> paints = new List<Paint>();
        internal int SkinSlots { get; private set; }
        internal int HairSlots { get; private set; }

        internal void BeginRefresh()
        {
            SkinSlots = HairSlots = 0;
            foreach (Slot slot in slots) slot.Seen = false;
        }

        /// <summary>
        /// Names containing "eye", "teeth" or "hair" are rejected even when nativeSkin is true.
        /// Otherwise a slot qualifies if it is native, has "_skin" in its name, or is index 0 of a
        /// default face. For example "Body_Skin" gives true and "Hair_Skin" gives false.
        /// </summary>
        internal static bool SkinSlot(string name, bool nativeSkin, bool defaultFace, int index)
        {
            string lowerName = (name ?? "").ToLowerInvariant();
            if (lowerName.Contains("eye") || lowerName.Contains("teeth") || lowerName.Contains("hair")) return false;
            return nativeSkin || lowerName.Contains("_skin") || (defaultFace && index == 0);
        }

        internal void Apply(UnityEngine.Renderer renderer, int index, UivoSurface kind)
        {
            if (renderer == null) return;
            Material[] current = renderer.sharedMaterials;
            // Out-of-range indices and empty slots are skipped and not counted.
            if (index < 0 || index >= current.Length || current[index] == null) return;
            // A record whose owned material is still on the renderer is simply re-marked. If
            // something else replaced it, the stale record is dropped and the current material
            // becomes the new original.
            for (int i = slots.Count - 1; i >= 0; i--)
                if (slots[i].Renderer == renderer && slots[i].Index == index)
                {
                    if (current[index] == slots[i].Owned) { slots[i].Seen = true; Count(kind); return; }
                    slots.RemoveAt(i);
                }
            Material original = current[index];
            Paint paint = null;
            foreach (Paint candidate in paints)
                if (candidate.Original == original && candidate.Kind == kind) { paint = candidate; break; }
            if (paint == null)
            {
                paint = new Paint { Original = original, Owned = new Material(original), Kind = kind };
                paint.Owned.name = "Loucura_Private_" + kind;
                paints.Add(paint);
                Color color = kind == UivoSurface.Hair ? new Color(.95f, .97f, 1f) : new Color(.64f, .14f, .88f);
                string property = paint.Owned.HasProperty("_MainTex") ? "_MainTex" : paint.Owned.HasProperty("_BaseMap") ? "_BaseMap" : null;
                Texture texture = property != null ? paint.Owned.GetTexture(property) : null;
                // With a main texture, the tint is baked into a recoloured copy and the colour
                // properties are then set to white, so the tint is not applied twice. In either
                // case each colour property keeps its own alpha.
                if (texture != null)
                {
                    paint.Texture = Recolor(texture, kind, color);
                    paint.Owned.SetTexture(property, paint.Texture); color = Color.white;
                }
                foreach (string colorProperty in new[] { "_Color", "_BaseColor", "_TintColor" })
                    if (paint.Owned.HasProperty(colorProperty)) { color.a = paint.Owned.GetColor(colorProperty).a; paint.Owned.SetColor(colorProperty, color); }
            }
            // The edited array is assigned back because changing the array returned by
            // sharedMaterials does not change the renderer.
            current[index] = paint.Owned; renderer.sharedMaterials = current;
            slots.Add(new Slot { Renderer = renderer, Index = index, Original = original, Owned = paint.Owned, Seen = true });
            Count(kind);
        }

        private void Count(UivoSurface kind)
        {
            if (kind == UivoSurface.Hair) HairSlots++; else SkinSlots++;
        }

        private static Texture2D Recolor(Texture source, UivoSurface kind, Color color)
        {
            // Each side is capped at 1024, so a 2048x512 source is blitted and read back at
            // 1024x512.
            int width = Math.Min(1024, source.width), height = Math.Min(1024, source.height);
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Texture2D texture = null;
            try
            {
                Graphics.Blit(source, temporary); RenderTexture.active = temporary;
                texture = new Texture2D(width, height, TextureFormat.RGBA32, true, true)
                    {
                        name = "Loucura_PrivateTexture_" + kind,
                        wrapMode = source.wrapMode, filterMode = FilterMode.Trilinear
                    };
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0); texture.Apply(false, false);
                Color[] pixels = texture.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    float luminance = Mathf.Clamp01(pixels[i].grayscale);
                    // Dark pixels keep some colour: at luminance 0 hair gets 0.65 and skin 0.35,
                    // and both reach 1 at full luminance. A skin pixel at 0.5 gets shade 0.675,
                    // giving (0.432, 0.0945, 0.594).
                    float shade = kind == UivoSurface.Hair ? 0.65f + 0.35f * luminance : 0.35f + 0.65f * luminance;
                    pixels[i] = new Color(color.r * shade, color.g * shade, color.b * shade, pixels[i].a);
                }
                texture.SetPixels(pixels); texture.Apply(true, true); return texture;
            }
            catch
            {
                // Caller owns no reference yet — nothing stores it unless this method returns.
                if (texture != null) UnityEngine.Object.Destroy(texture);
                throw;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); }
        }

        internal void EndRefresh()
        {
            // Unseen slots are restored first, so the paint pass that follows counts only slots
            // still in use.
            for (int i = slots.Count - 1; i >= 0; i--)
                if (!slots[i].Seen) { Restore(slots[i]); slots.RemoveAt(i); }
            for (int i = paints.Count - 1; i >= 0; i--)
            {
                bool used = false; foreach (Slot slot in slots) used |= slot.Owned == paints[i].Owned;
                if (!used) { Destroy(paints[i]); paints.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Nothing is written if the renderer is gone or the slot now holds a different material.
        /// </summary>
        private static void Restore(Slot slot)
        {
            if (slot.Renderer == null) return;
            Material[] current = slot.Renderer.sharedMaterials;
            if (slot.Index < current.Length && current[slot.Index] == slot.Owned)
            { current[slot.Index] = slot.Original; slot.Renderer.sharedMaterials = current; }
        }

        private static void Destroy(Paint paint)
        {
            if (paint.Owned != null) UnityEngine.Object.Destroy(paint.Owned);
            if (paint.Texture != null) UnityEngine.Object.Destroy(paint.Texture);
        }

        public void Dispose()
        {
            // Unlike EndRefresh, this restores every tracked slot whatever its Seen flag, then
            // destroys every paint and resets the counters.
            foreach (Slot slot in slots) Restore(slot);
            slots.Clear();
            foreach (Paint paint in paints) Destroy(paint);
            paints.Clear(); SkinSlots = HairSlots = 0;
        }

        private sealed class Slot
        { internal UnityEngine.Renderer Renderer; internal int Index; internal Material Original, Owned; internal bool Seen; }
        private sealed class Paint { internal Material Original, Owned; internal Texture2D Texture; internal UivoSurface Kind; }
    }
}
