/*
 * Draws a flat ground warning and impact effect around this object's position. Initialize must run
 * first: it builds two ring LineRenderers, one shared ring material, and a dust particle system
 * with its own generated texture and material. Warn starts an orange telegraph, and Impact
 * switches to a fading blue-white wave plus one dust burst. Update reads the shared timing fields
 * each frame and redraws both rings, snapping their points to the floor found by raycasts against
 * the environment mask. OnDestroy releases the runtime-created materials and texture.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexGolemExterno
{
    public enum StoneBlow
    {
        RightPunch,
        LeftPunch,
        GroundSlam
    }

    /// <summary>
    /// Reusable flat telegraph/impact. It warns on the floor and emits a
    /// small stone puff only at impact.
    /// </summary>
    public sealed class StoneShockwave : MonoBehaviour
    {
        /// <summary>
        /// World radius of the outer ring; the inner wave ring grows from 0.3 up to this value.
        /// </summary>
        public const float Radius = 4.5f;
        private LineRenderer _outer;
        private LineRenderer _wave;
        private ParticleSystem _dust;
        private ParticleSystemRenderer _dustRenderer;
        private Material _ringMaterial;
        private Material _dustMaterial;
        private Texture2D _dustTexture;
        private float _warningStart;
        private float _warningEnd;
        /// <summary>
        /// Starting far in the past keeps ImpactActive and the impact wave false until Impact is
        /// first called.
        /// </summary>
        private float _impactStart = -100f;
        private bool _warning;
        private bool _visible = true;
        /// <summary>
        /// Layer mask used by the floor raycasts in PositionRing.
        /// </summary>
        private int _environment;

        public bool WarningActive
        {
            get { return _warning; }
        }

        public bool ImpactActive
        {
            // True for 0.55 seconds after Impact, the same window Update uses to draw the fading
            // wave.
            get { return Time.time - _impactStart < .55f; }
        }

        /// <summary>
        /// Warn, Impact, Hide and SetVisible use objects created here, so this must run before
        /// them; Update simply skips frames until it has. It throws if the sprite shader cannot be
        /// found.
        /// </summary>
        public void Initialize(int environment)
        {
            _environment = environment;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
                throw new InvalidOperationException("Shockwave sprite shader missing");
            _ringMaterial = new Material(shader) { name = "Golem_Abalo_Anel_Privado" };

            _outer = Ring("Aviso_Abalo", .065f);
            _wave = Ring("Onda_Abalo", .10f);

            _dustTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            // Builds a soft round sprite whose alpha falls with normalized distance d from the
            // centre as (1-d)^1.6: 1 at the centre, 0 at the rim, and clamped to 0 in the corners
            // where d exceeds 1.
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                    pixels[y * 32 + x] = new Color(1, 1, 1,
                        Mathf.Pow(Mathf.Clamp01(1f - d), 1.6f));
                }
            }
            _dustTexture.SetPixels(pixels);
            _dustTexture.Apply();
            _dustMaterial = new Material(shader) { name = "Golem_Poeira_Privada" };
            _dustMaterial.mainTexture = _dustTexture;

            var obj = new GameObject("Poeira_Abalo");
            obj.transform.SetParent(transform, false);
            obj.transform.localPosition = Vector3.up * .08f;
            // Turns the cone's emission axis from local forward to world up, so dust rises off the
            // floor.
            obj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            _dust = obj.AddComponent<ParticleSystem>();
            // Stopped and cleared first so nothing emits during setup; Unity also requires a
            // stopped system before duration can be changed.
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _dust.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = .30f;
            main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.50f, .85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.8f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(.22f, .45f);
            main.startColor = new Color(.70f, .73f, .76f, .35f);
            main.gravityModifier = .08f;
            // World simulation keeps the dust where it spawned even if this object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _dust.emission;
            emission.rateOverTime = 0f;
            // The only emission is a single burst of 36 particles at time zero, which fits under
            // the 48-particle cap.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)36) });
            var shape = _dust.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 70f;
            shape.radius = 1.2f;
            var color = _dust.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
                },
                new[] {
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            _dustRenderer = obj.GetComponent<ParticleSystemRenderer>();
            _dustRenderer.sharedMaterial = _dustMaterial;
            _dustRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _dustRenderer.receiveShadows = false;
        }

        public void Warn(float duration)
        {
            // A zero or negative duration cancels the warning and hides both rings immediately.
            _warning = duration > 0f;
            _warningStart = Time.time;
            _warningEnd = Time.time + duration;
            if (!_warning) {
                _outer.enabled = false;
                _wave.enabled = false;
            }
        }

        public void Impact()
        {
            // Clearing the warning makes Update switch from the warning colour to the fading
            // impact wave. The dust is cleared and replayed so back-to-back impacts each get a
            // fresh burst.
            _warning = false;
            _impactStart = Time.time;
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _dust.Play();
        }

        public void Hide()
        {
            _warning = false;
            // Resetting the impact time stops any wave still running in Update.
            _impactStart = -100f;
            _outer.enabled = false;
            _wave.enabled = false;
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        public void SetVisible(bool visible)
        {
            // Only the flag changes here; timers keep running, so Update shows the rings again
            // once visibility returns.
            _visible = visible;
            _dustRenderer.enabled = visible;
            if (!visible) {
                _outer.enabled = false;
                _wave.enabled = false;
            }
        }

        private void Update()
        {
            if (_outer == null)
                return;
            float impact = Time.time - _impactStart;
            // The lower bound keeps the wave hidden while _impactStart is later than the current
            // time.
            bool waveActive = impact >= 0f && impact < .55f;
            _outer.enabled = _wave.enabled = _visible && (_warning || waveActive);
            if (!_outer.enabled)
                return;

            // k is progress from 0 to 1. For example, a 1 s warning that started at 10.0 gives k =
            // 0.25 at 10.25, so the wave radius is Lerp(0.3, 4.5, 0.25) = 1.35. During an impact,
            // k is 0.5 at 0.275 s, which also sets alpha to 0.5.
            float k = _warning
                ? Mathf.InverseLerp(_warningStart, _warningEnd, Time.time)
                : Mathf.Clamp01(impact / .55f);
            Color c = _warning
                ? new Color(1f, .68f, .22f, .85f)
                : new Color(.8f, .88f, 1f, 1f - k);
            _outer.startColor = _outer.endColor = c;
            _wave.startColor = _wave.endColor = c;
            PositionRing(_outer, Radius);
            PositionRing(_wave, Mathf.Lerp(.3f, Radius, k));
        }

        /// <summary>
        /// All rings share _ringMaterial and use world-space points, because PositionRing writes
        /// world coordinates.
        /// </summary>
        private LineRenderer Ring(string name, float width)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            var line = obj.AddComponent<LineRenderer>();
            line.sharedMaterial = _ringMaterial;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 64;
            line.widthMultiplier = width;
            line.enabled = false;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Places 64 evenly spaced points 0.08 above the origin. Each ray starts 1 unit above its
        /// point and travels 2.5 units down, so it finds floor from about 1.08 above to 1.42 below
        /// the base height. A hit lifts the point 0.035 above that floor; a miss leaves it at the
        /// default height.
        /// </summary>
        private void PositionRing(LineRenderer line, float radius)
        {
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64f;
                var p = transform.position + new Vector3(
                    Mathf.Sin(angle) * radius, .08f, Mathf.Cos(angle) * radius);
                RaycastHit hit;
                if (Physics.Raycast(p + Vector3.up, Vector3.down, out hit, 2.5f,
                    _environment, QueryTriggerInteraction.Ignore))
                {
                    p.y = hit.point.y + .035f;
                }
                line.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Materials and textures created at runtime are not freed with the GameObject, so they are
        /// destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_ringMaterial != null)
                Destroy(_ringMaterial);
            if (_dustMaterial != null)
                Destroy(_dustMaterial);
            if (_dustTexture != null)
                Destroy(_dustTexture);
        }
    }
}
