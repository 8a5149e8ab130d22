/*
 * Lazily builds and shares one ribbon mesh, two textures and two materials, and uses them to spawn
 * blade and impact effects. Ensure must succeed before Blade or Burst can draw, and each of those
 * calls it first. Each blade gets two mesh layers, looping sparks and a trail. Its RubroBladeFx
 * component animates the halo and pauses with the game. Release destroys every live blade and the
 * shared assets, after which Ensure will rebuild them.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexComboRubro
{
    internal static class RubroVisual
    {
        /// <summary>
        /// These shared static assets are referenced by every spawned effect and freed only by
        /// Release.
        /// </summary>
        private static Mesh ribbon;
        private static Material bladeMaterial, sparkMaterial;
        private static Texture2D bladeTexture, sparkTexture;
        internal static Func<bool> Paused;
        internal static void Ensure()
        {
            // ribbon is assigned last, so an exception partway through leaves it null and the next
            // call starts over.
            if (ribbon != null) return;
            var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (shader == null) throw new InvalidOperationException("Red blade particle shader unavailable");
            // Refuses to build when the GPU's maximum texture size is below the 2048-pixel texture
            // width.
            if (SystemInfo.maxTextureSize < RubroTexture.Width)
                throw new InvalidOperationException("2K red blade texture exceeds GPU texture limit:" + SystemInfo.maxTextureSize);
            var texture = new Texture2D(RubroTexture.Width, RubroTexture.Height, TextureFormat.RGBA32, true);
            texture.name = "Rubro_Estrias_Fissuras_2K"; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 2;
            bladeTexture = texture;
            var pixels = new Color32[RubroTexture.Width * RubroTexture.Height];
            for (int y = 0; y < RubroTexture.Height; y++)
            for (int x = 0; x < RubroTexture.Width; x++)
            {
                var sample = RubroTexture.Sample(x, y);
                pixels[y * RubroTexture.Width + x] = new Color(sample.R, sample.G, sample.B, sample.A);
            }
            // Apply(true, true) generates the mip chain that trilinear filtering uses and makes
            // the texture non-readable.
            bladeTexture.SetPixels32(pixels); bladeTexture.Apply(true, true);
            var spark = new Texture2D(64, 64, TextureFormat.RGBA32, false); spark.name = "Rubro_Faisca_Suave"; spark.wrapMode = TextureWrapMode.Clamp;
            sparkTexture = spark; pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // This gives a radial falloff: alpha is 1 at the center, falls to 0 at a radius of
                // 31.5 pixels, and stays 0 in the corners through the clamp.
                float distance = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 2f));
            }
            sparkTexture.SetPixels32(pixels); sparkTexture.Apply(false, true);
            bladeMaterial = Material(shader, bladeTexture, "Rubro_Lamina_Compartilhada");
            sparkMaterial = Material(shader, sparkTexture, "Rubro_Faiscas_Compartilhadas");
            var vertices = RubroRibbon.Vertices();
            var positions = new Vector3[vertices.Length]; var uvs = new Vector2[vertices.Length]; var colors = new Color[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var point = vertices[i];
                positions[i] = new Vector3(point.X, point.Y, 0f); uvs[i] = new Vector2(point.U, point.V);
                float edge = 1f - Mathf.Abs(point.V * 2f - 1f);
                // edge squared is 1 on the middle row and 0 on the outer rows, blending from dark
                // red at the rims to a brighter core. The 1.12 red component exceeds 1 in the
                // float color.
                colors[i] = Color.Lerp(new Color(0.65f, 0.025f, 0.12f, point.Alpha), new Color(1.12f, 0.21f, 0.25f, point.Alpha), edge * edge);
            }
            // Vertices are assigned before triangles because Unity validates triangle indexes
            // against the current vertex count.
            ribbon = new Mesh { name = "Rubro_Lamina_Reta_Afilada" }; ribbon.vertices = positions; ribbon.uv = uvs; ribbon.colors = colors; ribbon.triangles = RubroRibbon.Triangles(); ribbon.RecalculateBounds();
        }
        private static Material Material(Shader shader, Texture texture, string name)
        {
            var material = new Material(shader) { name = name, mainTexture = texture };
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            return material;
        }
        /// <summary>
        /// Each layer shares the ribbon mesh and blade material. A per-renderer
        /// MaterialPropertyBlock sets brightness on both _TintColor and _Color, so either shader is
        /// dimmed without creating a material instance.
        /// </summary>
        private static Transform Layer(Transform parent, string name, Vector3 scale, float depth, float brightness)
        {
            var holder = new GameObject(name).transform; holder.SetParent(parent, false); holder.localScale = scale; holder.localPosition = new Vector3(0f, 0f, depth);
            holder.gameObject.AddComponent<MeshFilter>().sharedMesh = ribbon; var renderer = holder.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = bladeMaterial;
            var block = new MaterialPropertyBlock(); block.SetColor("_TintColor", new Color(brightness, brightness, brightness, 1f)); block.SetColor("_Color", new Color(brightness, brightness, brightness, 1f)); renderer.SetPropertyBlock(block);
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; return holder;
        }
        internal static void Blade(Transform parent, int strike)
        {
            Ensure();
            // The root takes the strike's ±32-degree tilt. The halo sits behind at z = -0.02,
            // stretched 3.4 times vertically at 0.23 brightness, and the core sits in front at
            // full scale and 0.62.
            var root = new GameObject("Lamina_Rubra_Reta").transform; root.SetParent(parent, false); root.localRotation = Quaternion.Euler(0f, 0f, RubroRibbon.Angle(strike));
            var halo = Layer(root, "Borda_Rubra", new Vector3(1.04f, 3.4f, 1f), -0.02f, 0.23f);
            Layer(root, "Nucleo_Estriado", Vector3.one, 0.02f, 0.62f);
            var sparks = Particles(root, false);
            // The trail is parented to parent rather than to root, so RubroBladeFx destroys it
            // explicitly when the root goes away.
            var trailObject = new GameObject("Rastro_Curto").transform; trailObject.SetParent(parent, false);
            var trail = trailObject.gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = sparkMaterial; trail.time = 0.12f; trail.minVertexDistance = 0.08f; trail.widthMultiplier = 0.11f; trail.numCapVertices = 2; trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f); trail.colorGradient = Fade(); trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false;
            root.gameObject.AddComponent<RubroBladeFx>().Bind(halo, sparks, trail);
        }
        internal static void Burst(Vector3 point)
        {
            Ensure(); var root = new GameObject("Rubro_Impacto_Faiscas") { transform = { position = point } };
            // The 0.65-second lifetime outlasts the longest burst particle lifetime of 0.32
            // seconds.
            Particles(root.transform, true); GameObject.Destroy(root, 0.65f);
        }
        private static Gradient Fade()
        {
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.08f, 0.13f), 0f), new GradientColorKey(new Color(0.40f, 0f, 0.025f), 1f) }, new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }
        private static ParticleSystem Particles(Transform parent, bool burst)
        {
            var holder = new GameObject(burst ? "Estilhacos_Rubros" : "Faiscas_Alongadas"); holder.transform.SetParent(parent, false);
            // The system is stopped and cleared before setup, because Unity rejects changes to
            // main.duration while a system is playing.
            var particle = holder.AddComponent<ParticleSystem>(); particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation space leaves emitted sparks behind as the blade moves. Burst mode
            // differs in lifetime, size, speed and gravity.
            var main = particle.main; main.loop = !burst; main.duration = 0.5f; main.maxParticles = 48; main.startLifetime = new ParticleSystem.MinMaxCurve(0.13f, burst ? 0.32f : 0.23f); main.startSize = new ParticleSystem.MinMaxCurve(0.022f, burst ? 0.075f : 0.05f); main.startSpeed = new ParticleSystem.MinMaxCurve(burst ? 1.2f : 0.15f, burst ? 3.5f : 0.6f); main.startColor = new Color(1.2f, 0.035f, 0.08f, 0.9f); main.simulationSpace = ParticleSystemSimulationSpace.World; main.gravityModifier = burst ? 0.12f : 0f;
            // Blade sparks stream at 72 per second. Impacts emit a single burst of 18 particles at
            // time zero and nothing more.
            var emission = particle.emission; emission.rateOverTime = burst ? 0 : 72; if (burst) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });
            var shape = particle.shape; shape.shapeType = burst ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Box; shape.radius = 0.06f; shape.scale = burst ? Vector3.one : new Vector3(2.4f, 0.05f, 0.02f); if (!burst) shape.rotation = new Vector3(0f, 180f, 0f);
            var colors = particle.colorOverLifetime; colors.enabled = true; colors.color = Fade();
            var sizes = particle.sizeOverLifetime; sizes.enabled = true; sizes.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var render = particle.GetComponent<ParticleSystemRenderer>(); render.sharedMaterial = sparkMaterial; render.renderMode = ParticleSystemRenderMode.Stretch; render.lengthScale = 2f; render.velocityScale = 0.15f; render.shadowCastingMode = ShadowCastingMode.Off; render.receiveShadows = false; particle.Play(); return particle;
        }
        internal static void Release()
        {
            // Live blades are destroyed first, and their OnDestroy removes the detached trails
            // before the shared assets go.
            foreach (var effect in UnityEngine.Object.FindObjectsOfType<RubroBladeFx>()) UnityEngine.Object.Destroy(effect.gameObject);
            foreach (UnityEngine.Object item in new UnityEngine.Object[] { ribbon, bladeMaterial, sparkMaterial, bladeTexture, sparkTexture }) if (item != null) UnityEngine.Object.Destroy(item);
            // The fields are nulled so Ensure sees ribbon as null and rebuilds. Clearing Paused
            // makes remaining effects read as unpaused.
            ribbon = null; sparkMaterial = null; bladeMaterial = null; sparkTexture = null; bladeTexture = null; Paused = null;
        }
    }
    public sealed class RubroBladeFx : MonoBehaviour
    {
        private Transform glow; private ParticleSystem sparks; private TrailRenderer trail; private float age; private bool paused;
        internal void Bind(Transform halo, ParticleSystem particles, TrailRenderer tail) { glow = halo; sparks = particles; trail = tail; }
        private void OnDestroy() { if (trail != null) Destroy(trail.gameObject); }
        /// <summary>
        /// Sparks and trail emission are toggled only when the pause state changes. The age that
        /// drives the pulse stops advancing while paused.
        /// </summary>
        private void Update()
        {
            bool stopped = RubroVisual.Paused?.Invoke() == true;
            if (stopped != paused) { paused = stopped; if (stopped) sparks.Pause(); else sparks.Play(); trail.emitting = !stopped; }
            // The pulse swings the halo's height between 3.4 × 0.92 ≈ 3.13 and 3.4 × 1.08 ≈ 3.67,
            // at 31 radians per second, which is about 4.9 Hz.
            if (stopped) return; age += Time.deltaTime; float pulse = 1f + 0.08f * Mathf.Sin(age * 31f); glow.localScale = new Vector3(1.04f, 3.4f * pulse, 1f);
        }
    }
}
