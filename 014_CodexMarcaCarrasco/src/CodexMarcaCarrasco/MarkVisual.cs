/*
 * Builds the procedural visuals and sound for the mark. Ensure lazily creates two shared
 * alpha-blended materials, and line-renderer children form the ground ring, runes and slashes. A
 * 64x64 icon sprite is drawn pixel by pixel and cached, and sounds play at a point. MarkSlash
 * animates each slash over its short life, and Release destroys the cached assets so later calls
 * rebuild them.
 */
using System.IO; using BepInEx.Logging; using UnityEngine;
namespace CodexMarcaCarrasco
{
    internal static class MarkVisual
    {
        private static Material glyph, blade; private static Texture2D iconTexture; private static Sprite icon;
        internal static void Ensure()
        {
            // Only glyph is checked because both materials are created together, so the pair is
            // built once until Release.
            if (glyph != null) return; var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); if (shader == null) throw new System.InvalidOperationException("Alpha-blended mark shader unavailable");
            glyph = new Material(shader) { name = "Carrasco_Glifo" }; glyph.SetColor("_TintColor", Color.white);
            blade = new Material(shader) { name = "Carrasco_Lamina" }; blade.SetColor("_TintColor", Color.white);
        }
        private static LineRenderer Line(Transform parent, string name, Material material, float width)
        {
            // Points are local to the parent, so moving the parent moves the whole shape.
            var go = new GameObject(name); go.transform.SetParent(parent, false); var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.useWorldSpace = false;
            line.widthMultiplier = width; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.endColor = line.startColor = new Color(.48f, .27f, .85f, .78f); line.numCornerVertices = 2; line.numCapVertices = 2; return line;
        }
        internal static void Ring(Transform root)
        {
            // Moves the caller's root up 0.12 units so the ring draws above the ground.
            Ensure(); root.position += Vector3.up * .12f;
            for (int arc = 0; arc < 3; arc++)
            {
                var line = Line(root, "Carrasco_AnelExterno", glyph, .03f); var points = new Vector3[25];
                // Each outer arc spans 106 degrees in 24 steps, starting at arc*120+7, which
                // leaves 14-degree gaps. Arc 1 covers 127 to 233 degrees.
                for (int i = 0; i < points.Length; i++) { var a = (arc * 120f + 7f + i * 106f / 24f) * Mathf.Deg2Rad; points[i] = new Vector3(Mathf.Cos(a) * 1.19f, 0f, Mathf.Sin(a) * 1.19f); }
                line.positionCount = points.Length; line.SetPositions(points);
            }
            var inner = Line(root, "Carrasco_AnelInterno", glyph, .017f); var innerPoints = new Vector3[65];
            // 65 points over 64 steps close the inner circle by repeating the start point.
            for (int i = 0; i < innerPoints.Length; i++) { float a = i * 2f * Mathf.PI / 64f; innerPoints[i] = new Vector3(Mathf.Cos(a) * .71f, .008f, Mathf.Sin(a) * .71f); }
            inner.positionCount = innerPoints.Length; inner.SetPositions(innerPoints);
            for (int rune = 0; rune < 3; rune++)
            {
                // Runes sit at 30, 150 and 270 degrees, and their first and last points match,
                // closing a triangle.
                var a = (rune * 120f + 30f) * Mathf.Deg2Rad; var r = Line(root, "Carrasco_Runa", glyph, .025f); r.positionCount = 4;
                r.SetPositions(new[] { new Vector3(Mathf.Cos(a) * .82f, .012f, Mathf.Sin(a) * .82f), new Vector3(Mathf.Cos(a - .18f) * 1.02f, .012f, Mathf.Sin(a - .18f) * 1.02f), new Vector3(Mathf.Cos(a + .18f) * 1.02f, .012f, Mathf.Sin(a + .18f) * 1.02f), new Vector3(Mathf.Cos(a) * .82f, .012f, Mathf.Sin(a) * .82f) });
            }
        }
        internal static void Slash(Vector3 point, int index)
        {
            Ensure(); var go = new GameObject("Carrasco_Corte_" + (index + 1)); go.transform.position = point + Vector3.up * 1.05f;
            // Only the point count is set here; MarkSlash.Sample writes the points every frame.
            var line = Line(go.transform, "Lamina_Espectral", blade, .36f); line.positionCount = 4; line.widthCurve = new AnimationCurve(new Keyframe(0, .25f), new Keyframe(.14f, .9f), new Keyframe(.7f, .55f), new Keyframe(1, 0));
            line.startColor = new Color(.36f, .5f, .92f, .78f); line.endColor = new Color(.77f, .88f, 1f, .92f);
            go.AddComponent<MarkSlash>().Bind(line, index);
        }
        internal static Sprite Icon()
        {
            if (icon != null) return icon;
            iconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false); var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Coordinates are offset by 31.5 so the pattern is centred on the texture. The
                // ring is a band within 1.6 of radius 23, so pixel (54,31), at distance 22.5, is
                // ring.
                float px = x - 31.5f, py = y - 31.5f; bool ring = Mathf.Abs(Mathf.Sqrt(px * px + py * py) - 23f) < 1.6f; bool upper = Mathf.Abs(px + py * .4f) < 2.2f && py > -13f && py < 18f; bool lower = Mathf.Abs(px + py * .4f) < (18f - py) * .15f && py >= 14f && py < 27f; bool crossguard = Mathf.Abs(py + 14f) < 1.5f && Mathf.Abs(px) < 10f;
                // Where shapes overlap, the ring colour wins, and all other pixels stay
                // transparent.
                pixels[y * 64 + x] = ring ? new Color(.55f, .30f, .85f, 1f) : (upper || lower || crossguard) ? new Color(.94f, .79f, 1f, 1f) : Color.clear;
            }
            // Apply with makeNoLongerReadable set frees the CPU copy of the pixels.
            iconTexture.SetPixels(pixels); iconTexture.Apply(false, true); icon = Sprite.Create(iconTexture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)); return icon;
        }
        /// <summary>
        /// Audio errors are logged as warnings and never reach the caller.
        /// </summary>
        internal static void Sound(GlobalAudioManager.Sounds sound, Vector3 point) { try { Global.AudioManager?.PlaySoundAtPosition(sound, point, 0f, 1f, 1, 1, 1); } catch (System.Exception ex) { Plugin.Log.LogWarning("[MarcaCarrasco] AUDIO:" + ex.Message); } }
        internal static void Release()
        {
            if (icon != null) Object.Destroy(icon); icon = null;
            if (iconTexture != null) Object.Destroy(iconTexture); iconTexture = null;
            if (glyph != null) Object.Destroy(glyph); glyph = null;
            if (blade != null) Object.Destroy(blade); blade = null;
        }
    }
    /// <summary>
    /// A slash sweeps over 0.27 seconds of unpaused time and is destroyed after 0.33.
    /// </summary>
    public sealed class MarkSlash : MonoBehaviour
    {
        private LineRenderer line; private int index; private float age;
        internal void Bind(LineRenderer value, int number) { line = value; index = number; }
        private void Update()
        {
            if (NetworkLevelLoader.Instance?.IsGameplayPaused ?? false) return; age += Time.deltaTime; Sample(age); if (age > .33f) Destroy(gameObject);
        }
        internal void Sample(float elapsed)
        {
            var t = Mathf.Clamp01(elapsed / .27f); var angle = (index * 120f + 30f) * Mathf.Deg2Rad;
            var radial = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)); var tangent = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle));
            // The angle matches the rune at the same index. The start lies 2.05 out and 0.95 up,
            // and the end moves toward 0.55 past the centre and 0.48 down, reaching it at t = 1.
            var start = radial * 2.05f + Vector3.up * .95f; var end = Vector3.Lerp(start, -radial * .55f + Vector3.down * .48f, t);
            line.SetPositions(new[] { start, Vector3.Lerp(start, end, .16f) + tangent * .11f, Vector3.Lerp(start, end, .65f) + tangent * .16f, end });
            // Width narrows from 0.4 to 0.168 as t goes from 0 to 1.
            line.widthMultiplier = .4f * (1 - t * .58f);
        }
    }
}
