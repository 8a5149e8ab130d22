// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: settings kept, emitted particles counted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    /// <summary>
    /// Nothing here moves particles by velocity, gravity or any module; only lifetimes count down,
    /// so module settings are stored but have no effect on particles.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private MainModule mainModule = new MainModule();
        private EmissionModule emissionModule = new EmissionModule();
        private ShapeModule shapeModule = new ShapeModule();
        private NoiseModule noiseModule = new NoiseModule();
        private TrailModule trailModule = new TrailModule();
        private ColorOverLifetimeModule colorModule = new ColorOverLifetimeModule();
        private SizeOverLifetimeModule sizeModule = new SizeOverLifetimeModule();
        private VelocityOverLifetimeModule velocityModule = new VelocityOverLifetimeModule();
        private RotationOverLifetimeModule rotationModule = new RotationOverLifetimeModule();
        private TextureSheetAnimationModule sheetModule = new TextureSheetAnimationModule();
        private Particle[] live = new Particle[0];
        private bool? playing;
        private bool paused;

        // A copy made by Instantiate takes its own modules the first time it reads one.
        private T Own<T>(ref T module) where T : Module
        {
            if (module.owner != this) { module = (T)module.CopyFor(this); }
            return module;
        }

        public MainModule main { get { return Own(ref mainModule); } }
        public EmissionModule emission { get { return Own(ref emissionModule); } }
        public ShapeModule shape { get { return Own(ref shapeModule); } }
        public NoiseModule noise { get { return Own(ref noiseModule); } }
        public TrailModule trails { get { return Own(ref trailModule); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return Own(ref colorModule); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return Own(ref sizeModule); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return Own(ref velocityModule); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return Own(ref rotationModule); } }
        public TextureSheetAnimationModule textureSheetAnimation { get { return Own(ref sheetModule); } }

        // Until Play or Stop is called, a system plays when its object is active and playOnAwake is set.
        public bool isPlaying { get { return !paused && (playing ?? (mainModule.playOnAwake && gameObject != null && gameObject.activeInHierarchy)); } }
        public bool isPaused { get { return paused; } }
        public int particleCount { get { return live.Length; } }
        public float time { get; set; }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren && gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play() { Play(true); }
        /// <summary>
        /// Play only sets flags and does not emit anything on its own; particles appear only
        /// through Emit or SetParticles.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) { p.playing = true; p.paused = false; } }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.playing = false; p.paused = false; p.time = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.live = new Particle[0];
            }
        }
        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) if (p.isPlaying) p.paused = true; }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) p.live = new Particle[0]; }

        // Advances the system's clock; particles older than their lifetime are gone.
        public void Simulate(float t) { Simulate(t, true, true, true); }
        public void Simulate(float t, bool withChildren) { Simulate(t, withChildren, true, true); }
        public void Simulate(float t, bool withChildren, bool restart) { Simulate(t, withChildren, restart, true); }
        /// <summary>
        /// Unlike Unity, this emits no particles by rate or burst; it only advances time, ages the
        /// particles already present and drops those whose remaining lifetime reaches zero.
        /// fixedTimeStep is ignored.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (restart) { p.time = 0f; p.live = new Particle[0]; }
                p.time += t;
                p.live = p.live.Select(x => { x.remainingLifetime -= t; return x; }).Where(x => x.remainingLifetime > 0f).ToArray();
                p.paused = true;
            }
        }

        /// <summary>
        /// Every particle starts at the transform's position or at zero, moving along
        /// transform.forward, unlike Unity, which places and aims particles by the shape module.
        /// </summary>
        public void Emit(int count)
        {
            var added = new List<Particle>();
            Vector3 origin = mainModule.simulationSpace == ParticleSystemSimulationSpace.World && transform != null ? transform.position : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                float life = mainModule.startLifetime.Pick();
                added.Add(new Particle
                {
                    position = origin,
                    velocity = (transform != null ? transform.forward : Vector3.forward) * mainModule.startSpeed.Pick(),
                    startSize = mainModule.startSize.Pick(),
                    startColor = mainModule.startColor.Pick(),
                    startLifetime = life,
                    remainingLifetime = life,
                    rotation = mainModule.startRotation.Pick() * Mathf.Rad2Deg,
                });
            }
            Add(added);
        }
        /// <summary>
        /// Unset velocity stays zero and unset position takes the transform's position, unlike
        /// Unity, which falls back to the start speed and shape; rotation is never set here.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            var added = new List<Particle>();
            for (int i = 0; i < count; i++)
            {
                float life = emitParams.startLifetimeSet ? emitParams.startLifetime : mainModule.startLifetime.Pick();
                added.Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : transform != null ? transform.position : Vector3.zero,
                    velocity = emitParams.velocitySet ? emitParams.velocity : Vector3.zero,
                    startSize = emitParams.startSizeSet ? emitParams.startSize : mainModule.startSize.Pick(),
                    startColor = emitParams.startColorSet ? emitParams.startColor : (Color32)mainModule.startColor.Pick(),
                    startLifetime = life,
                    remainingLifetime = life,
                });
            }
            Add(added);
        }
        private void Add(List<Particle> added)
        {
            List<Particle> all = live.Concat(added).ToList();
            if (all.Count > mainModule.maxParticles) all = all.Take(Math.Max(0, mainModule.maxParticles)).ToList();
            live = all.ToArray();
        }

        public void SetParticles(Particle[] particles) { SetParticles(particles, particles?.Length ?? 0); }
        public void SetParticles(Particle[] particles, int size)
        {
            if (particles == null) { live = new Particle[0]; return; }
            live = particles.Take(Math.Min(Math.Max(0, size), mainModule.maxParticles)).ToArray();
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            private Vector3 pos, vel;
            private float size, life;
            private Color32 col;
            internal bool positionSet, velocitySet, startSizeSet, startLifetimeSet, startColorSet;
            public Vector3 position { get { return pos; } set { pos = value; positionSet = true; } }
            public Vector3 velocity { get { return vel; } set { vel = value; velocitySet = true; } }
            public float startSize { get { return size; } set { size = value; startSizeSet = true; } }
            public float startLifetime { get { return life; } set { life = value; startLifetimeSet = true; } }
            public Color32 startColor { get { return col; } set { col = value; startColorSet = true; } }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) : this()
            {
                this.time = time; this.count = count;
            }
        }

        public struct MinMaxCurve
        {
            private AnimationCurve curveMin, curveMax;
            private float curveMultiplier;
            public ParticleSystemCurveMode mode { get; private set; }
            public float constant { get { return constantMax; } set { constantMax = value; constantMin = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }

            // The value at a normalised time t, with lerpFactor choosing between the two bounds.
            public float Evaluate(float t) { return Evaluate(t, 1f); }
            public float Evaluate(float t, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(t) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(t) ?? 0f, curveMax?.Evaluate(t) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }
            internal float Pick() { return Evaluate(0f, Random.value); }
        }

        public struct MinMaxGradient
        {
            private Color colorMin, colorMax;
            private Gradient gradientMin, gradientMax;
            public ParticleSystemGradientMode mode { get; private set; }
            public Color color { get { return colorMax; } set { colorMax = value; } }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }

            public Color Evaluate(float time) { return Evaluate(time, 1f); }
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax?.Evaluate(time) ?? Color.white;
                    default: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }
            internal Color Pick() { return Evaluate(Random.value, Random.value); }
        }

        // Base of the module classes: each belongs to one system.
        public abstract class Module
        {
            internal ParticleSystem owner;
            internal Module CopyFor(ParticleSystem system) { Module m = (Module)MemberwiseClone(); m.owner = system; m.Copied(); return m; }
            internal virtual void Copied() { }
        }

        public class MainModule : Module
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemCullingMode cullingMode { get; set; }
        }

        public class EmissionModule : Module
        {
            private Burst[] bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public void SetBursts(Burst[] bursts) { SetBursts(bursts, bursts?.Length ?? 0); }
            /// <summary>
            /// Bursts are stored but never read, so they cause no emission in this stub.
            /// </summary>
            public void SetBursts(Burst[] bursts, int size) { this.bursts = (bursts ?? new Burst[0]).Take(size).ToArray(); }
        }

        public class ShapeModule : Module
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public class NoiseModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public int octaveCount { get; set; } = 1;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }

        public class TrailModule : Module
        {
            public bool enabled { get; set; }
        }

        public class ColorOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public class SizeOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public class VelocityOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public MinMaxCurve orbitalY { get; set; } = 0f;
            public MinMaxCurve orbitalZ { get; set; } = 0f;
            public MinMaxCurve radial { get; set; } = 0f;
        }

        public class RotationOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }

        public class TextureSheetAnimationModule : Module
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public float fps { get; set; } = 30f;
            public ParticleSystemAnimationType animation { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }

        /// <summary>
        /// Bounds come only from the shape radius around the origin, unlike Unity, where renderer
        /// bounds follow the live particles.
        /// </summary>
        internal override Bounds LocalBox()
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            return new Bounds(Vector3.zero, Vector3.one * (ps != null ? ps.shape.radius * 2f : 0f));
        }
    }
}
