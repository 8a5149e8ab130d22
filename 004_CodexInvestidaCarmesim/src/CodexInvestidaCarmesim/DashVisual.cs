/*
 * DashTimeline turns the highest observed clip progress into dash phases: a start point, a
 * movement window ending at EndAt, and one strike release. Travel eases from 0 to 3 units and is
 * capped per frame. DashVisual builds its shared resources lazily on first use: blade texture,
 * spark texture, two materials and the ribbon mesh. Per-use objects reference them: blade layers
 * with sparks and a short trail, impact bursts, and the dash trail held by DashMotion. Release
 * destroys the blade objects and the shared assets, so the next Ensure rebuilds everything.
 */
using System;
using UnityEngine;

namespace CodexInvestidaCarmesim
{
    internal sealed class DashTimeline
    {
        /// <summary>
        /// These thresholds are animation normalized times. StrikeAt lies inside the movement
        /// window, just before EndAt.
        /// </summary>
        internal const float StartAt = 0.04255319f, EndAt = 0.23404256f, StrikeAt = 0.21276596f;
        internal const float Distance = 3f, MaxSpeed = 18f;
        private float progress;
        private bool released, cancelled;

        /// <summary>
        /// Once cancelled, the timeline reports neither started nor moving, whatever progress it
        /// holds.
        /// </summary>
        internal bool Started => !cancelled && progress >= StartAt;
        internal bool Moving => Started && progress <= EndAt;
        internal float DesiredDistance => TravelAt(progress);

        internal void Observe(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new ArgumentOutOfRangeException("value");
            // NaN, infinite or negative progress throws. Otherwise progress only grows, and stops
            // changing after Cancel.
            if (!cancelled) progress = Math.Max(progress, value);
        }

        internal bool TryStrike()
        {
            // Returns true on the first call at or after StrikeAt, then false forever.
            if (cancelled || released || progress < StrikeAt) return false;
            released = true;
            return true;
        }

        internal void Cancel() => cancelled = true;

        internal static float TravelAt(float value)
        {
            // Smoothstep of the window fraction. StartAt gives 0, EndAt gives 3, the midpoint
            // gives t 0.5 and 1.5 units, and values past EndAt stay at 3.
            float t = Math.Max(0f, Math.Min(1f, (value - StartAt) / (EndAt - StartAt)));
            return Distance * t * t * (3f - 2f * t);
        }

        internal static float Step(float desired, float moved, float dt)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return 0f;
            // dt is capped at 0.1 s, so a step never exceeds 1.8 units. A negative remainder
            // yields 0.
            return Math.Max(0f, Math.Min(desired - moved, MaxSpeed * Math.Min(dt, 0.1f)));
        }
    }

    /// <summary>
    /// A shared straight blade mesh plus short-lived spark emissions and trails.
    /// </summary>
    internal static class DashVisual
    {
        private static Mesh ribbon;
        private static Material bladeMaterial;
        private static Material sparkMaterial;
        private static Texture2D bladeTexture, sparkTexture;
        internal static Func<bool> Paused;

        internal static void Ensure()
        {
            // ribbon is assigned last, so Ensure counts as done only after every resource was
            // created.
            if (ribbon != null) return;
            // Falls back to the sprite shader when the additive particle shader is not found.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (shader == null) throw new InvalidOperationException("Red blade particle shader unavailable");
            // The full-width texture must fit the GPU's maximum texture size.
            if (SystemInfo.maxTextureSize < DashTexture.Width)
                throw new InvalidOperationException("2K red blade texture exceeds GPU texture limit:" +
                                                   SystemInfo.maxTextureSize);
            bladeTexture = new Texture2D(DashTexture.Width, DashTexture.Height, TextureFormat.RGBA32, true)
            { name = "Rubro_Estrias_Fissuras_2K", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
            Color32[] pixels = new Color32[DashTexture.Width * DashTexture.Height];
            for (int y = 0; y < DashTexture.Height; y++)
                for (int x = 0; x < DashTexture.Width; x++)
                {
                    DashTexture.Pixel p = DashTexture.Sample(x, y);
                    // Row-major fill in which row y starts at y × Width. The Color-to-Color32
                    // conversion quantizes each channel to a byte.
                    pixels[y * DashTexture.Width + x] = new Color(p.R, p.G, p.B, p.A);
                }
            bladeTexture.SetPixels32(pixels);
            // Generates mipmaps, then drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            bladeTexture.Apply(true, true);
            sparkTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "Rubro_Faisca_Suave", wrapMode = TextureWrapMode.Clamp };
            pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // d is distance from the centre in radius units. Alpha (1 − d)² is 1 at the
                    // centre and 0 at and beyond the rim, including the corners.
                    float d = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f));
                }
            sparkTexture.SetPixels32(pixels);
            sparkTexture.Apply(false, true);

            bladeMaterial = Material(shader, bladeTexture, "Rubro_Lamina_Compartilhada");
            sparkMaterial = Material(shader, sparkTexture, "Rubro_Faiscas_Compartilhadas");
            DashRibbon.Vertex[] source = DashRibbon.Vertices();
            Vector3[] vertices = new Vector3[source.Length];
            Vector2[] uv = new Vector2[source.Length];
            Color[] colors = new Color[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                vertices[i] = new Vector3(source[i].X, source[i].Y, 0f);
                uv[i] = new Vector2(source[i].U, source[i].V);
                // core is 1 on the middle row and 0 at the edges. Squaring it keeps the bright
                // cyan to a narrow centre.
                float core = 1f - Mathf.Abs(source[i].V * 2f - 1f);
                colors[i] = Color.Lerp(new Color(0.015f, 0.2f, 0.75f, source[i].Alpha),
                                       new Color(0.25f, 0.9f, 1.12f, source[i].Alpha), core * core);
            }
            ribbon = new Mesh { name = "Rubro_Lamina_Reta_Afilada" };
            ribbon.vertices = vertices; ribbon.uv = uv; ribbon.colors = colors;
            ribbon.triangles = DashRibbon.Triangles(); ribbon.RecalculateBounds();
        }

        private static Material Material(Shader shader, Texture texture, string name)
        {
            Material m = new Material(shader) { name = name, mainTexture = texture };
            // The tint is set to white so it leaves the texture colours unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
            return m;
        }

        /// <summary>
        /// Each layer shares the ribbon mesh and blade material. Brightness comes from a property
        /// block, so the shared material is never modified, and both tint names are set to cover
        /// either shader.
        /// </summary>
        private static Transform Layer(Transform parent, string name, Vector3 scale,
            float depth, float brightness)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = scale; go.transform.localPosition = new Vector3(0f, 0f, depth);
            go.AddComponent<MeshFilter>().sharedMesh = ribbon;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = bladeMaterial;
            var block = new MaterialPropertyBlock();
            block.SetColor("_TintColor", new Color(brightness, brightness, brightness, 1f));
            block.SetColor("_Color", new Color(brightness, brightness, brightness, 1f));
            r.SetPropertyBlock(block);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// DashRibbon.Angle throws for a strike outside 0 to 3. The wider, taller edge layer sits
        /// behind the core at a lower brightness.
        /// </summary>
        internal static void Blade(Transform parent, int strike)
        {
            Ensure();
            GameObject root = new GameObject("Lamina_Rubra_Reta");
            root.transform.SetParent(parent, false);
            root.transform.localRotation = Quaternion.Euler(0f, 0f, DashRibbon.Angle(strike));
            Transform edge = Layer(root.transform, "Borda_Rubra", new Vector3(1.04f, 3.4f, 1f), -0.02f, 0.23f);
            Layer(root.transform, "Nucleo_Estriado", Vector3.one, 0.02f, 0.62f);
            ParticleSystem sparks = Particles(root.transform, false);

            GameObject trailGo = new GameObject("Rastro_Curto");
            // The trail is parented to parent, not to the rotated root, so it follows the parent
            // without the strike roll.
            trailGo.transform.SetParent(parent, false);
            TrailRenderer trail = trailGo.AddComponent<TrailRenderer>();
            trail.sharedMaterial = sparkMaterial; trail.time = 0.12f; trail.minVertexDistance = 0.08f;
            trail.widthMultiplier = 0.11f; trail.numCapVertices = 2;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f); trail.colorGradient = Fade();
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows = false;
            root.AddComponent<DashBladeFx>().Bind(edge, sparks, trail);
        }

        internal static void Burst(Vector3 point)
        {
            Ensure();
            // The object outlives the longest burst particle lifetime of 0.32 s before it is
            // destroyed.
            var go = new GameObject("Rubro_Impacto_Faiscas") { transform = { position = point } };
            Particles(go.transform, true);
            UnityEngine.Object.Destroy(go, 0.65f);
        }

        /// <summary>
        /// The caller owns the returned trail. DashMotion stops, detaches and destroys it in
        /// Cancel.
        /// </summary>
        internal static TrailRenderer DashTrail(Transform parent)
        {
            Ensure();
            GameObject trailGo = new GameObject("Investida_Rastro_Avanco");
            trailGo.transform.SetParent(parent, false);
            trailGo.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            TrailRenderer trail = trailGo.AddComponent<TrailRenderer>();
            trail.sharedMaterial = sparkMaterial; trail.time = 0.16f; trail.widthMultiplier = 0.25f;
            trail.minVertexDistance = 0.06f; trail.numCapVertices = 2;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f); trail.colorGradient = Fade();
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows = false;
            return trail;
        }

        /// <summary>
        /// Both trails and the particle colour-over-lifetime share this fade from light to dark
        /// blue and from 0.8 alpha to transparent.
        /// </summary>
        private static Gradient Fade()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.12f, 0.65f, 1f), 0f),
                        new GradientColorKey(new Color(0.015f, 0.08f, 0.4f), 1f) },
                new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        private static ParticleSystem Particles(Transform parent, bool burst)
        {
            GameObject go = new GameObject(burst ? "Estilhacos_Rubros" : "Faiscas_Alongadas");
            go.transform.SetParent(parent, false);
            ParticleSystem p = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first because a new system starts playing, and its duration
            // can't be changed while it plays.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            // Bursts play once, while blade sparks loop, both capped at 48 particles.
            main.loop = !burst; main.duration = 0.5f; main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.13f, burst ? 0.32f : 0.23f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.022f, burst ? 0.075f : 0.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(burst ? 1.2f : 0.15f, burst ? 3.5f : 0.6f);
            main.startColor = new Color(0.12f, 0.65f, 1.2f, 0.9f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = burst ? 0.12f : 0f;
            var emission = p.emission;
            emission.rateOverTime = burst ? 0f : 72f;
            // A single burst of 18 particles at time 0, since burst mode has no continuous rate.
            if (burst) emission.SetBursts(new ParticleSystem.Burst[] {
                new ParticleSystem.Burst(0f, (short)18) });
            var shape = p.shape;
            shape.shapeType = burst ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Box;
            shape.radius = 0.06f;
            // Blade sparks spawn in a long flat box along the blade, and bursts in a small sphere.
            shape.scale = burst ? Vector3.one : new Vector3(4.8f, 0.05f, 0.02f);
            if (!burst) shape.rotation = new Vector3(0f, 180f, 0f);
            var color = p.colorOverLifetime; color.enabled = true; color.color = Fade();
            var size = p.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var r = p.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = sparkMaterial;
            // Particles are stretched along their velocity.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 2f; r.velocityScale = 0.15f; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            p.Play(); return p;
        }

        internal static void Release()
        {
            // Blade objects are found through their DashBladeFx component and destroyed along with
            // their sparks.
            foreach (DashBladeFx fx in UnityEngine.Object.FindObjectsOfType<DashBladeFx>())
                UnityEngine.Object.Destroy(fx.gameObject);
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { ribbon, bladeMaterial, sparkMaterial, bladeTexture, sparkTexture })
                if (o != null) UnityEngine.Object.Destroy(o);
            // Nulling ribbon lets the next Ensure rebuild all shared resources.
            ribbon = null; sparkMaterial = null; bladeMaterial = null; sparkTexture = null; bladeTexture = null;
            Paused = null;
        }
    }
}
