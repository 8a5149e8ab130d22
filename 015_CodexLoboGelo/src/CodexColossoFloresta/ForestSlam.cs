/*
 * Draws a ground-hugging shockwave warning and impact flash around its object, with dust and a
 * looping particle aura, and hides every renderer under an object each frame. Initialize must run
 * first: it builds the private materials, a procedural dust texture, two line-renderer rings and
 * two particle systems. Warn starts the charging ring, Impact ends the warning and starts a
 * 0.55-second expanding flash, and Hide clears it all. Update reads the shared timing fields every
 * frame to decide whether the rings show and how far the inner ring has spread. SetVisible gates
 * all drawing and emission while keeping the rage state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;

namespace CodexColossoFloresta
{
    public sealed class ForestSlam : MonoBehaviour
    {
        /// <summary>
        /// Fixed world radius of the outer ring; the inner wave grows from 0.3 up to this value.
        /// </summary>
        public const float Radius = 5f;
        LineRenderer _outer;
        LineRenderer _wave;
        ParticleSystem _dust;
        ParticleSystemRenderer _dustRenderer;
        ParticleSystem _rage;
        ParticleSystemRenderer _rageRenderer;
        bool _enraged;
        Material _ringMaterial;
        Material _dustMaterial;
        Texture2D _dustTexture;
        float _warningStart;
        float _warningEnd;
        bool _warning;
        int _environment;
        /// <summary>
        /// Starts far in the past so elapsed time is large and no flash plays before the first
        /// Impact.
        /// </summary>
        float _impactStart = -100f;
        bool _visible = true;
        public bool WarningActive { get { return _warning; } }
        /// <summary>
        /// Uses the same 0.55-second window that Update uses for the impact flash.
        /// </summary>
        public bool ImpactActive { get { return Time.time - _impactStart < 0.55f; } }

        /// <summary>
        /// The environment value is the layer mask for the ground raycasts in PositionRing. A
        /// missing shader throws before any object is built.
        /// </summary>
        public void Initialize(int environment)
        {
            _environment = environment;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                throw new InvalidOperationException("Shockwave sprite shader missing");
            }
            _ringMaterial = new Material(shader) { name = "Colosso_Abalo_Anel_Privado" };
            _outer = Ring("Aviso_Abalo", 0.065f);
            _wave = Ring("Onda_Abalo", 0.1f);
            _dustTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var colors = new Color[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Normalised distance from the texture centre. Pixel (15,15) gives about 0.046
                    // and alpha near 0.93. A corner gives about 1.41, which clamps to alpha 0, so
                    // the result is a soft round disc.
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                    colors[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 1.6f));
                }
            _dustTexture.SetPixels(colors);
            _dustTexture.Apply();
            _dustMaterial = new Material(shader) { name = "Golem_Poeira_Privada", mainTexture = _dustTexture };
            var dust = new GameObject("Poeira_Abalo");
            dust.transform.SetParent(transform, false);
            dust.transform.localPosition = Vector3.up * 0.08f;
            // Turning -90 degrees about X points the cone's local Z axis up, so the dust sprays
            // upward from the ground.
            dust.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            _dust = dust.AddComponent<ParticleSystem>();
            // Cleared right after creation so nothing emits before the settings below are applied.
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _dust.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.3f; main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.45f);
            main.startColor = new Color(0.7f, 0.73f, 0.76f, 0.35f);
            main.gravityModifier = 0.08f; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _dust.emission; emission.rateOverTime = 0f;
            // Each Play fires one burst of 36. The cap of 48 also limits the particles that Chips
            // and Regenerate emit into this system.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 36) });
            var shape = _dust.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 70f; shape.radius = 1.2f;
            var fade = _dust.colorOverLifetime; fade.enabled = true;
            // Alpha falls from 1 to 0 over each particle's life. The rage aura reuses this
            // gradient.
            var fadeGradient = new Gradient();
            fadeGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(fadeGradient);
            _dustRenderer = dust.GetComponent<ParticleSystemRenderer>();
            _dustRenderer.sharedMaterial = _dustMaterial;
            _dustRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _dustRenderer.receiveShadows = false;
            // Looping aura 1.5 units above the object. It reuses the dust material and stays
            // stopped until SetRage turns it on.
            var rage = new GameObject("Furia_Prismatica");
            rage.transform.SetParent(transform, false);
            rage.transform.localPosition = Vector3.up * 1.5f;
            _rage = rage.AddComponent<ParticleSystem>();
            _rage.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var rageMain = _rage.main;
            rageMain.playOnAwake = false; rageMain.loop = true; rageMain.maxParticles = 32;
            rageMain.startLifetime = 1.2f; rageMain.startSpeed = 0.35f;
            rageMain.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            rageMain.startColor = new Color(0.35f, 0.8f, 1f, 0.55f);
            rageMain.simulationSpace = ParticleSystemSimulationSpace.World;
            var rageEmission = _rage.emission; rageEmission.rateOverTime = 8f;
            var rageShape = _rage.shape; rageShape.shapeType = ParticleSystemShapeType.Sphere; rageShape.radius = 1.1f;
            var rageFade = _rage.colorOverLifetime; rageFade.enabled = true; rageFade.color = new ParticleSystem.MinMaxGradient(fadeGradient);
            _rageRenderer = rage.GetComponent<ParticleSystemRenderer>(); _rageRenderer.sharedMaterial = _dustMaterial;
            _rageRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _rageRenderer.receiveShadows = false;
        }
        /// <summary>
        /// A duration of zero or less cancels the warning and hides the rings at once. Update
        /// re-enables them on the next frame if an impact flash is still running.
        /// </summary>
        public void Warn(float duration)
        {
            _warning = duration > 0f; _warningStart = Time.time; _warningEnd = Time.time + duration;
            if (!_warning) { _outer.enabled = false; _wave.enabled = false; }
        }
        /// <summary>
        /// Clearing the warning switches Update into flash mode. Stopping with clear before Play
        /// restarts the burst even while earlier dust is still alive.
        /// </summary>
        public void Impact()
        {
            _warning = false; _impactStart = Time.time;
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _dust.Play();
        }
        /// <summary>
        /// Resetting the impact time ends any running flash immediately.
        /// </summary>
        public void Hide()
        {
            _warning = false; _impactStart = -100f;
            _outer.enabled = false; _wave.enabled = false; _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            SetRage(false);
        }
        /// <summary>
        /// Returning early on an unchanged state avoids restarting the loop on every call. While
        /// the effect is invisible, the state is only recorded, and SetVisible starts the aura
        /// later.
        /// </summary>
        public void SetRage(bool active)
        {
            if (_enraged == active) return;
            _enraged = active;
            if (active && _visible) _rage.Play(); else _rage.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        /// <summary>
        /// Emits 12 small particles at the given point, outside the cone shape. Each one moves
        /// along forward at 0.5 to 1.6 speed, plus a random offset of up to 0.6.
        /// </summary>
        public void Chips(Vector3 point, Vector3 forward)
        {
            if (!_visible) return;
            for (int i = 0; i < 12; i++)
                _dust.Emit(new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = forward * UnityEngine.Random.Range(0.5f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.6f,
                    startColor = new Color(0.35f, 0.45f, 0.12f, 0.7f),
                    startSize = UnityEngine.Random.Range(0.06f, 0.13f), startLifetime = 0.5f
                }, 1);
        }
        /// <summary>
        /// Emits 8 particles 1.5 units above the object that drift slowly upward for one second.
        /// </summary>
        public void Regenerate()
        {
            if (!_visible) return;
            _dust.Emit(new ParticleSystem.EmitParams
            {
                position = transform.position + Vector3.up * 1.5f,
                velocity = Vector3.up * 0.6f,
                startColor = new Color(0.3f, 0.8f, 0.15f, 0.6f),
                startSize = 0.16f,
                startLifetime = 1f
            }, 8);
        }
        public void SetVisible(bool visible)
        {
            _visible = visible;
            _dustRenderer.enabled = visible;
            _rageRenderer.enabled = visible;
            // Stops or resumes the aura to match the stored rage state, so hiding the effect does
            // not lose it.
            if (!visible && _rage.isPlaying) _rage.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            else if (visible && _enraged && !_rage.isPlaying) _rage.Play();
            if (!visible) { _outer.enabled = false; _wave.enabled = false; }
        }
        void Update()
        {
            // Returns until Initialize has created the rings.
            if (_outer == null) return;
            float elapsed = Time.time - _impactStart; bool flash = elapsed >= 0f && elapsed < 0.55f;
            _outer.enabled = _wave.enabled = _visible && (_warning || flash); if (!_outer.enabled) return;
            // During a warning, t is the fraction of the warning that has passed. For a warning
            // from 10 s to 12 s, at 11 s t is 0.5 and the wave radius is Lerp(0.3, 5, 0.5) = 2.65.
            // InverseLerp clamps, so t stays at 1 after the warning ends until Impact. During a
            // flash, t drives the alpha down to 0.
            float t = _warning ? Mathf.InverseLerp(_warningStart, _warningEnd, Time.time) : Mathf.Clamp01(elapsed / 0.55f);
            Color color = _warning ? new Color(0.65f, 0.85f, 0.2f, 0.85f) : new Color(0.85f, 0.9f, 0.55f, 1f - t);
            _outer.startColor = _outer.endColor = color; _wave.startColor = _wave.endColor = color;
            PositionRing(_outer, Radius); PositionRing(_wave, Mathf.Lerp(0.3f, Radius, t));
        }
        /// <summary>
        /// World-space positions let PositionRing write absolute points. With loop set, the last of
        /// the 64 points joins back to the first.
        /// </summary>
        LineRenderer Ring(string name, float width)
        {
            var ring = new GameObject(name); ring.transform.SetParent(transform, false);
            var line = ring.AddComponent<LineRenderer>(); line.sharedMaterial = _ringMaterial;
            line.useWorldSpace = true; line.loop = true; line.positionCount = 64; line.widthMultiplier = width;
            line.enabled = false; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; return line;
        }
        /// <summary>
        /// Places 64 points evenly around the object. For example, point 16 lies at angle pi/2,
        /// straight along +X. Each point casts down from about 1.08 above the base over 2.5 units
        /// and sits 0.035 above any hit. A point with no hit keeps a height of 0.08.
        /// </summary>
        void PositionRing(LineRenderer line, float radius)
        {
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64f;
                var point = transform.position + new Vector3(Mathf.Sin(angle) * radius, 0.08f, Mathf.Cos(angle) * radius);
                RaycastHit hit;
                if (Physics.Raycast(point + Vector3.up, Vector3.down, out hit, 2.5f, _environment, QueryTriggerInteraction.Ignore)) point.y = hit.point.y + 0.035f;
                line.SetPosition(i, point);
            }
        }
        /// <summary>
        /// The materials and texture were created at runtime and are not freed with the GameObject,
        /// so they are destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (_ringMaterial != null) Destroy(_ringMaterial);
            if (_dustMaterial != null) Destroy(_dustMaterial);
            if (_dustTexture != null) Destroy(_dustTexture);
        }
    }

    /// <summary>
    /// Turns off every enabled renderer under the object after each frame, including renderers on
    /// inactive children. It rescans every 0.15 s for the first 4 unscaled seconds, then every
    /// second, to catch renderers added later. Unscaled time keeps the rescans going when the time
    /// scale is zero.
    /// </summary>
    internal sealed class InvisibleReceiver : MonoBehaviour
    {
        readonly List<Renderer> renderers = new List<Renderer>(); float nextScan; float started = -1f;
        void LateUpdate()
        {
            if (started < 0f) started = Time.unscaledTime;
            if (Time.unscaledTime >= nextScan)
            {
                // This list overload clears the list and refills it, so destroyed renderers drop
                // out after each scan.
                GetComponentsInChildren(true, renderers);
                nextScan = Time.unscaledTime + (Time.unscaledTime - started < 4f ? 0.15f : 1f);
            }
            foreach (var renderer in renderers)
                if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
