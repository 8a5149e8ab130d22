/*
 * Builds and caches shared procedural assets for a water-like slash and spawns its visuals. Ensure
 * creates a soft round sprite, a material on it and a crescent mesh, once per release cycle. Wave
 * stacks three mesh layers plus a looping droplet trail under a parent, and Burst spawns a
 * short-lived splash at a world point, both reusing the static material and mesh. Release destroys
 * these shared assets and nulls every field, so the next Ensure or CreateIcon rebuilds them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexCorteCarmesim
{
    public static class InvestidaCarmVisual
    {
        static Material _material;
        static Texture2D _sprite;
        static Texture2D _icon;
        static Mesh _crescent;
        static Sprite _iconSprite;

        static void Ensure()
        {
            // Only _material is checked, so the sprite and mesh are rebuilt with it whenever it is
            // null.
            if (_material != null) return;

            _sprite = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Carm_GotaSuave" };
            var c = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // r is the distance from the texture center scaled so the inscribed circle's
                    // edge is 1; alpha is (1 - r)^2, e.g. 1 at the middle, 0.25 at r = 0.5 and 0
                    // from the edge outward.
                    float r = new Vector2((x - 63.5f) / 63.5f, (y - 63.5f) / 63.5f).magnitude;
                    c[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - r), 2f));
                }
            _sprite.SetPixels(c);
            // Uploads without mipmaps and makes the texture non-readable, dropping the CPU copy of
            // the pixels.
            _sprite.Apply(false, true);
            _sprite.wrapMode = TextureWrapMode.Clamp;

            // Falls back to the sprite shader when the additive particle shader is missing; with
            // neither, nothing could render.
            var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (shader == null) throw new System.InvalidOperationException("Shader de particulas ausente");
            _material = new Material(shader) { name = "Carm_VFX_Compartilhado" };
            _material.mainTexture = _sprite;
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", Color.white);

            // 65 columns of two vertices give 130 vertices, and 64 quads of two triangles give 128
            // triangles spanning -128 to 128 degrees.
            const int segments = 64;
            var vertices = new Vector3[(segments + 1) * 2];
            var uvs = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var triangles = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float a = Mathf.Lerp(-128f, 128f, t) * Mathf.Deg2Rad;
                // Curved water mass.  Both offsets collapse at the tips.
                float bulge = 0.12f * Mathf.Pow(Mathf.Sin(t * Mathf.PI), 0.6f);
                float ripple = 0.025f * Mathf.Sin(i * 1.9f) * Mathf.Sin(t * Mathf.PI);
                for (int side = 0; side < 2; side++)
                {
                    // Side 0 is the inner edge pulled in by the bulge and side 1 the outer edge
                    // pushed out, so the strip is widest mid-arc and closes to one radius at the
                    // tips where sin(t·π) is 0.
                    float radius = 1f + (side == 0 ? -bulge : bulge) + ripple;
                    int v = i * 2 + side;
                    vertices[v] = new Vector3((Mathf.Cos(a) * radius * .9f - .25f) * 2f, Mathf.Sin(a) * radius * .85f, 0f);
                    uvs[v] = new Vector2(.5f, side == 0 ? .32f : .68f);
                    colors[v] = side == 0 ? new Color(.06f, .62f, 1f, 1f) : new Color(.015f, .10f, .55f, .65f);
                }
                if (i < segments)
                {
                    int v = i * 2, q = i * 6;
                    triangles[q] = v; triangles[q + 1] = v + 1; triangles[q + 2] = v + 2;
                    triangles[q + 3] = v + 1; triangles[q + 4] = v + 3; triangles[q + 5] = v + 2;
                }
            }
            _crescent = new Mesh { name = "Carm_Arco_128tri" };
            _crescent.vertices = vertices; _crescent.uv = uvs; _crescent.colors = colors; _crescent.triangles = triangles;
            _crescent.RecalculateBounds();
        }

        public static void Wave(Transform parent)
        {
            Ensure();
            // Layers grow by 13% each (1, 1.13, 1.26) and step 0.035 back in local z so the
            // overlapping copies do not z-fight.
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("Arco_Camada_" + i); go.transform.SetParent(parent, false);
                go.transform.localScale = Vector3.one * (1f + i * .13f);
                go.transform.localPosition = new Vector3(0f, 0f, -.035f * i);
                go.AddComponent<MeshFilter>().sharedMesh = _crescent;
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = _material;
                mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            }
            Particles(parent, false);
        }

        public static void Burst(Vector3 point)
        {
            Ensure();
            var go = new GameObject("Carm_Impacto") { transform = { position = point } };
            Particles(go.transform, true);
            // The 28 droplets are emitted at time 0 and live at most 0.55 s, so the 1.1 s destroy
            // lets every one fade first.
            Object.Destroy(go, 1.1f);
        }

        static void Particles(Transform parent, bool burst)
        {
            var go = new GameObject(burst ? "Gotas_Impacto" : "Gotas_Rastro");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system starts playing; stopping and clearing it first lets main
            // settings such as duration be changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = !burst; main.duration = .6f; main.maxParticles = 80;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.22f, .55f);
            main.startSize = new ParticleSystem.MinMaxCurve(.04f, .17f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(burst ? 1.2f : .2f, burst ? 4f : .8f);
            main.startColor = new Color(.06f, .5f, 1f, .8f);
            // World space leaves emitted droplets where they spawned, so a moving parent trails
            // them behind.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(burst ? .25f : .02f);
            // Trail mode emits continuously at 72 per second; burst mode emits nothing over time
            // and releases 28 at once.
            var em = ps.emission; em.rateOverTime = burst ? 0 : 72;
            if (burst) em.SetBursts(new[] { new ParticleSystem.Burst(0f, 28) });
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = burst ? .12f : .52f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient(); grad.SetKeys(new[] { new GradientColorKey(new Color(.15f, .7f, 1f), 0f), new GradientColorKey(new Color(.015f, .06f, .3f), 1f) },
                new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _material; renderer.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        public static Sprite CreateIcon()
        {
            if (_iconSprite != null) return _iconSprite;
            _icon = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "CorteCarmesim_Icon" };
            var pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float dx = (x - 127.5f) / 127.5f, dy = (y - 127.5f) / 127.5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // crescent is a narrow Gaussian ring at radius 0.63 that fades linearly to
                    // zero at 2.35 radians either side of the +x axis; halo is the same ring,
                    // wider and reaching 2.7 radians.
                    float theta = Mathf.Atan2(dy, dx), crescent = Mathf.Exp(-Mathf.Pow((r - .63f) * 28f, 2f)) * Mathf.Clamp01(1f - Mathf.Abs(theta) / 2.35f);
                    float halo = Mathf.Exp(-Mathf.Pow((r - .63f) * 9f, 2f)) * Mathf.Clamp01(1f - Mathf.Abs(theta) / 2.7f);
                    float streak = Mathf.Exp(-Mathf.Pow((dy - dx) * 45f, 2f)) * (r < .72f ? 1f : 0f);
                    // Alpha is 1 inside r ≈ 0.93 and falls to 0 at r = 1, cutting off the square's
                    // corners.
                    float fade = Mathf.Clamp01((1f - r) * 14f);
                    pixels[y * 256 + x] = new Color(.06f + crescent * .94f + halo * .35f + streak * .65f,
                        .018f + streak * .38f + crescent * .07f, .03f + streak * .40f + crescent * .15f, fade);
                }
            _icon.SetPixels(pixels); _icon.Apply(false, true);
            _iconSprite = Sprite.Create(_icon, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 100f);
            Object.DontDestroyOnLoad(_icon); Object.DontDestroyOnLoad(_iconSprite);
            return _iconSprite;
        }

        public static void Release()
        {
            if (_material != null) Object.Destroy(_material);
            if (_sprite != null) Object.Destroy(_sprite);
            if (_crescent != null) Object.Destroy(_crescent);
            if (_icon != null) Object.Destroy(_icon);
            if (_iconSprite != null) Object.Destroy(_iconSprite);
            _material = null; _sprite = null; _crescent = null; _icon = null; _iconSprite = null;
        }
    }
}
