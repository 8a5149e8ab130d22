/*
 * Builds every visual for the crimson-cut effect procedurally at runtime: a soft radial particle
 * texture, one additive material and a thin crescent mesh, all created together by Ensure and
 * shared through static fields. Wave stacks three crescent copies under a caller's transform and
 * adds a looping droplet trail, while Burst spawns a short-lived one-shot droplet spray at a world
 * point. CreateIcon paints and caches a separate 256-pixel sprite. Release destroys all shared
 * resources and clears the fields, so the next Wave, Burst or CreateIcon call rebuilds them.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Material = UnityEngine.Material;
using Texture2D = UnityEngine.Texture2D;
using TextureFormat = UnityEngine.TextureFormat;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using Transform = UnityEngine.Transform;
using GameObject = UnityEngine.GameObject;
using ParticleSystem = UnityEngine.ParticleSystem;
using MinMaxCurve = UnityEngine.ParticleSystem.MinMaxCurve;
using MinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;
using MainModule = UnityEngine.ParticleSystem.MainModule;
using EmissionModule = UnityEngine.ParticleSystem.EmissionModule;
using ShapeModule = UnityEngine.ParticleSystem.ShapeModule;
using ColorOverLifetimeModule = UnityEngine.ParticleSystem.ColorOverLifetimeModule;
using SizeOverLifetimeModule = UnityEngine.ParticleSystem.SizeOverLifetimeModule;
using Burst = UnityEngine.ParticleSystem.Burst;

namespace CodexCorteCarmesim
{
    // Malha e textura radial geradas em runtime no primeiro uso; Release destroi os recursos compartilhados.
    public static class CarmVisual
    {
        /// <summary>
        /// Acts as the initialized flag for Ensure; _sprite and _crescent are built in the same
        /// pass.
        /// </summary>
        private static Material _material;
        private static Texture2D _sprite;
        private static Texture2D _icon;
        private static Mesh _crescent;
        /// <summary>
        /// Cached by CreateIcon independently of Ensure, so the icon can exist without the particle
        /// resources.
        /// </summary>
        private static Sprite _iconSprite;

        private static void Ensure()
        {
            // Runs once until Release clears the fields.
            if (_material != null) return;

            // textura radial original em runtime; sem assets externos
            const int size = 128;
            _sprite = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Carm_GotaSuave" };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the texture centre normalised to 1 at the edge midpoints;
                    // pixel (95,63) gives d ≈ 0.50.
                    float d = new Vector2((x - 63.5f) / 63.5f, (y - 63.5f) / 63.5f).magnitude;
                    // Squared falloff gives alpha (1 − 0.50)² ≈ 0.25 for that pixel, 1 near the
                    // centre and 0 at and beyond the inscribed circle, so corners are fully
                    // transparent.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f));
                }
            }
            _sprite.SetPixels(pixels);
            // Second argument marks the texture non-readable after upload, so SetPixels cannot be
            // used on it again.
            _sprite.Apply(false, true);
            _sprite.wrapMode = TextureWrapMode.Clamp;

            // Tries the additive particle shader first and falls back to the sprite shader.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (shader == null) throw new InvalidOperationException("Shader de particulas ausente");
            _material = new Material(shader) { name = "Carm_VFX_Compartilhado", mainTexture = _sprite };
            // Only the legacy particle shaders expose _TintColor; white keeps texture and vertex
            // colours unchanged.
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", Color.white);

            // malha gerada em codigo: arco vermelho fino, 64 segmentos e 128 triangulos
            Vector3[] vertices = new Vector3[130];
            // 65 rings of two vertices each give 130; 64 quads of two triangles give 384 indices.
            Vector2[] uvs = new Vector2[vertices.Length];
            Color[] colors = new Color[vertices.Length];
            int[] triangles = new int[384];
            for (int i = 0; i <= 64; i++)
            {
                float t = i / 64f;
                // Sweeps the arc from −128° to +128°, opening towards −x once drawn.
                float angle = Mathf.Lerp(-128f, 128f, t) * Mathf.Deg2Rad;
                // Half-width is zero at both ends and 0.12 at t = 0.5, so the crescent tapers to
                // points.
                float curve = 0.12f * Mathf.Pow(Mathf.Sin(t * Mathf.PI), 0.6f);
                // Small wobble in radius, also scaled to zero at the tips.
                float trembling = 0.025f * Mathf.Sin(i * 1.9f) * Mathf.Sin(t * Mathf.PI);
                for (int side = 0; side < 2; side++)
                {
                    // Side 0 is the inner edge (1 − curve) and side 1 the outer edge (1 + curve).
                    float radius = 1f + (side == 0 ? -curve : curve) + trembling;
                    int index = i * 2 + side;
                    // Squashes the ring to an ellipse (0.9 by 0.85) and shifts it 0.25 left.
                    vertices[index] = new Vector3(Mathf.Cos(angle) * radius * 0.9f - 0.25f, Mathf.Sin(angle) * radius * 0.85f, 0f);
                    // v runs 0.32 to 0.68 across the width; both edges sample alpha ≈ 0.42 from
                    // the radial texture while the interpolated middle near v = 0.5 reaches ≈
                    // 0.98, giving a bright core.
                    uvs[index] = new Vector2(0.5f, side == 0 ? 0.32f : 0.68f);
                    // Inner edge opaque bright red, outer edge darker and 65% alpha.
                    colors[index] = side == 0 ? new Color(1f, 0.1f, 0.2f, 1f) : new Color(0.5f, 0f, 0.03f, 0.65f);
                }
                if (i < 64)
                {
                    int v0 = i * 2;
                    int t0 = i * 6;
                    // For i = 0 this emits (0,1,2) and (1,3,2), joining ring i to ring i+1.
                    triangles[t0] = v0; triangles[t0 + 1] = v0 + 1; triangles[t0 + 2] = v0 + 2;
                    triangles[t0 + 3] = v0 + 1; triangles[t0 + 4] = v0 + 3; triangles[t0 + 5] = v0 + 2;
                }
            }
            _crescent = new Mesh { name = "Carm_Arco_128tri" };
            _crescent.vertices = vertices; _crescent.uv = uvs; _crescent.colors = colors; _crescent.triangles = triangles;
            // Bounds are recomputed after the vertex data is assigned so culling uses the final
            // shape.
            _crescent.RecalculateBounds();
        }

        public static void Wave(Transform parent)
        {
            Ensure();
            for (int layer = 0; layer < 3; layer++)
            {
                GameObject go = new GameObject("Arco_Camada_" + layer);
                go.transform.SetParent(parent, false);
                // Layers scale 1, 1.13 and 1.26 and step back 0.035 in z, so each copy sits
                // slightly behind and outside the previous.
                go.transform.localScale = Vector3.one * (1f + layer * 0.13f);
                go.transform.localPosition = new Vector3(0f, 0f, -0.035f * layer);
                // All layers share one mesh and material; no per-instance copies are made.
                go.AddComponent<MeshFilter>().sharedMesh = _crescent;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // Adds the looping trail under the same parent.
            Particles(parent, false);
        }

        public static void Burst(Vector3 point)
        {
            Ensure();
            GameObject go = new GameObject("Carm_Impacto") { transform = { position = point } };
            Particles(go.transform, true);
            // The spray emits at time 0 and particles live at most 0.55 s, so they are gone well
            // before the 1.1 s teardown.
            Object.Destroy(go, 1.1f);
        }

        private static void Particles(Transform parent, bool burst)
        {
            GameObject go = new GameObject(burst ? "Gotas_Impacto" : "Gotas_Rastro");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system playing, and main.duration can only be set while it
            // is stopped, so it is halted first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            MainModule main = ps.main;
            // Trail loops continuously; impact plays once.
            main.loop = !burst;
            main.duration = 0.6f;
            // At 72 per second and at most 0.55 s lifetime, about 40 trail particles live at once,
            // within the cap of 80.
            main.maxParticles = 80;
            main.startLifetime = new MinMaxCurve(0.22f, 0.55f);
            main.startSize = new MinMaxCurve(0.04f, 0.17f);
            main.startSpeed = new MinMaxCurve(burst ? 1.2f : 0.2f, burst ? 4f : 0.8f);
            main.startColor = new Color(1f, 0.04f, 0.12f, 0.8f);
            // World space leaves emitted droplets behind as the parent moves, which produces the
            // trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = burst ? 0.25f : 0.02f;
            EmissionModule emission = ps.emission;
            emission.rateOverTime = burst ? 0 : 72;
            // Impact emits all 28 droplets at time 0 instead of a steady rate.
            if (burst) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 28) });
            ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = burst ? 0.12f : 0.52f;
            ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.15f, 0.3f), 0f), new GradientColorKey(new Color(0.3f, 0f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks linearly from full size to zero over its life.
            size.size = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Uses the same additive material and radial texture as the crescent.
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        // icone radial escuro com faca vermelha em runtime; nenhum arquivo Unity e usado
        public static Sprite CreateIcon()
        {
            // Later calls return the same sprite instance.
            if (_iconSprite != null) return _iconSprite;
            const int size = 256;
            _icon = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "CorteCarmesim_Icon" };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel coordinates to −1..1 with the origin at the centre.
                    float px = (x - 127.5f) / 127.5f;
                    float py = (y - 127.5f) / 127.5f;
                    float radius = Mathf.Sqrt(px * px + py * py);
                    float angle = Mathf.Atan2(py, px);
                    // Narrow bright ring at radius 0.63, strongest at angle 0 (the right side) and
                    // fading to nothing beyond 2.35 rad.
                    float glow = Mathf.Exp(-Mathf.Pow((radius - 0.63f) * 28f, 2f)) * Mathf.Clamp01(1f - Mathf.Abs(angle) / 2.35f);
                    // Wider, dimmer ring at the same radius reaching further round, to 2.7 rad.
                    float trail = Mathf.Exp(-Mathf.Pow((radius - 0.63f) * 9f, 2f)) * Mathf.Clamp01(1f - Mathf.Abs(angle) / 2.7f);
                    // Thin diagonal stripe along py = px, cut off outside radius 0.72.
                    float blade = Mathf.Exp(-Mathf.Pow((py - px) * 45f, 2f)) * (radius < 0.72f ? 1 : 0);
                    // Opaque up to r ≈ 0.93, fading to zero at r = 1, which gives a soft round
                    // edge.
                    float alpha = Mathf.Clamp01((1f - radius) * 14f);
                    pixels[y * size + x] = new Color(0.06f + glow * 0.94f + trail * 0.35f + blade * 0.65f,
                        0.018f + blade * 0.38f + glow * 0.07f,
                        0.03f + blade * 0.4f + glow * 0.15f, alpha);
                }
            }
            _icon.SetPixels(pixels);
            _icon.Apply(false, true);
            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit.
            _iconSprite = Sprite.Create(_icon, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            // Both the texture and the sprite are marked to persist across scene loads.
            Object.DontDestroyOnLoad(_icon);
            Object.DontDestroyOnLoad(_iconSprite);
            return _iconSprite;
        }

        public static void Release()
        {
            if (_material != null) Object.Destroy(_material);
            if (_sprite != null) Object.Destroy(_sprite);
            if (_crescent != null) Object.Destroy(_crescent);
            if (_icon != null) Object.Destroy(_icon);
            if (_iconSprite != null) Object.Destroy(_iconSprite);
            // Clearing the fields makes Ensure and CreateIcon rebuild on their next call.
            _material = null; _sprite = null; _crescent = null; _icon = null; _iconSprite = null;
        }
    }
}
