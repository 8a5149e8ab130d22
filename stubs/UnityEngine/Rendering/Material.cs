// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: named properties and keywords kept in dictionaries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The engine's built-in shaders that the plug-ins ask for, with the properties each declares.
        private static readonly string[] StandardProps = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        private static readonly string[] ParticleProps = { "_TintColor", "_MainTex", "_InvFade" };
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Standard", StandardProps },
            { "Diffuse", new[] { "_Color", "_MainTex" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Legacy Shaders/Particles/Additive", ParticleProps },
            { "Legacy Shaders/Particles/Alpha Blended", ParticleProps },
            { "Legacy Shaders/Particles/Alpha Blended Premultiply", new[] { "_MainTex", "_InvFade" } },
            { "Particles/Additive", ParticleProps },
            { "Particles/Alpha Blended", ParticleProps },
            { "Mobile/Particles/Additive", new[] { "_MainTex" } },
            { "Particles/Standard Unlit", new[] { "_MainTex", "_Color", "_Cutoff", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "PixelSnap" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        internal readonly HashSet<string> properties;

        private Shader(string name, IEnumerable<string> props) { this.name = name; properties = new HashSet<string>(props); }

        /// <summary>
        /// This stub always reports true. Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported { get { return true; } }
        internal int passes = 1;

        // Null for a shader the engine does not hold, as in Unity.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (found.TryGetValue(name, out Shader s)) return s;
            if (!BuiltIn.TryGetValue(name, out string[] props)) return null;
            return found[name] = new Shader(name, props) { passes = name == "Standard" ? 5 : name.EndsWith("Diffuse") ? 4 : 1 };
        }

        // Stand-in hook: a shader that game content (a prefab, a bundle) brings with it.
        public static Shader Create(string name, params string[] properties)
        {
            if (found.TryGetValue(name, out Shader s)) return s;
            return found[name] = new Shader(name, properties);
        }
    }

    public class Material : Object
    {
        private Shader shaderRef;
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader.");
            shaderRef = shader;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderRef = source.shaderRef;
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get { return shaderRef; } set { if (value != null) shaderRef = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        /// <summary>
        /// An unset queue reads 2000 for every shader here. Unity instead returns the shader's own
        /// queue, such as 3000 for its transparent particle shaders.
        /// </summary>
        public int renderQueue { get { return queue >= 0 ? queue : 2000; } set { queue = value; } }
        public bool enableInstancing { get; set; }
        public int passCount { get { return shaderRef.passes; } }

        public bool HasProperty(string name)
        {
            return name != null && (shaderRef.properties.Contains(name) || floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name));
        }

        public void SetFloat(string name, float value) { floats = With(floats, name, value); }
        /// <summary>
        /// A float that was never set reads 0 here, even when the shader declares the property.
        /// Unity returns the default value the shader declares, so a Standard material reads
        /// _Glossiness as 0.5, not 0.
        /// </summary>
        public float GetFloat(string name) { return floats.TryGetValue(name, out float v) ? v : 0f; }
        public void SetInt(string name, int value) { floats = With(floats, name, (float)value); }
        public void SetColor(string name, Color value) { colors = With(colors, name, value); }
        public Color GetColor(string name) { return colors.TryGetValue(name, out Color c) ? c : shaderRef.properties.Contains(name) && name != "_TintColor" ? Color.white : name == "_TintColor" ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : Color.clear; }
        public void SetTexture(string name, Texture value) { textures = With(textures, name, value); }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTextureScale(string name, Vector2 value) { scales = With(scales, name, value); }
        private Vector2 GetTextureScale(string name) { return scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one; }
        public void SetTextureOffset(string name, Vector2 value) { offsets = With(offsets, name, value); }
        private Vector2 GetTextureOffset(string name) { return offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero; }

        public void EnableKeyword(string keyword) { keywords = new HashSet<string>(keywords) { keyword }; }
        public void DisableKeyword(string keyword) { var k = new HashSet<string>(keywords); k.Remove(keyword); keywords = k; }

        // Values are replaced, never changed in place, so a copy made by Instantiate keeps its own.
        private static Dictionary<string, V> With<V>(Dictionary<string, V> d, string key, V value)
        {
            var copy = new Dictionary<string, V>(d);
            copy[key] = value;
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Clear() { values.Clear(); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public float GetFloat(string name) { return values.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public Color GetColor(string name) { return values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear; }
        public Texture GetTexture(string name) { return values.TryGetValue(name, out object v) ? v as Texture : null; }

        // The values set, as name=value pairs (what a frame debugger would show).
        public override string ToString() { return string.Join(" ", values.Select(p => p.Key + "=" + (p.Value is float f ? f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : p.Value))); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var p in other.values) values[p.Key] = p.Value;
        }
    }
}
