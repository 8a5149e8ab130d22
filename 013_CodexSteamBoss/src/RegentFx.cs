/*
 * Creates the boss's energy visuals and its procedurally built sounds. BossFx owns one copied
 * material, a sprite, a diamond mesh, an audio source and four synthesized clips. From these it
 * spawns short-lived GameObjects for warnings, beams, shock waves, bursts and phase transitions.
 * Each spawned effect destroys itself after its lifetime, and up to 80 are tracked so Dispose can
 * remove any that remain along with the shared assets. RegentBolt is a projectile that builds its
 * look from BossFx helpers and then moves forward each unpaused frame until it hits something, its
 * owner dies, or it runs out of time or range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CodexSteamBoss
{
    /// <summary>
    /// Destroys its GameObject once Seconds have passed, so a one-shot effect cleans itself up.
    /// </summary>
    internal sealed class EffectLifetime : MonoBehaviour
    {
        /// <summary>
        /// Effect sets this right after AddComponent, before Start runs, so Destroy is scheduled
        /// with the intended lifetime.
        /// </summary>
        internal float Seconds;
        private void Start() { Destroy(gameObject, Seconds); }
    }

    /// <summary>
    /// Each instance owns the assets it creates, so Dispose must be called to release them.
    /// </summary>
    internal sealed class BossFx : IDisposable
    {
        private readonly Transform _owner;
        private readonly Material _material;
        private readonly Texture2D _sprite;
        private readonly Mesh _shard;
        private readonly AudioSource _source;
        /// <summary>
        /// Holds at most one wind-up telegraph. It has no EffectLifetime, so it stays until
        /// ClearWarning removes it.
        /// </summary>
        private GameObject _warning;

        /// <summary>
        /// Phase 0 gives orange, phase 1 gives cyan, and every other value, including negatives and
        /// phases above 2, gives violet.
        /// </summary>
        internal static Color ColorFor(int phase) { return phase == 0 ? new Color(1f, .59f, .16f) : phase == 1 ? new Color(.2f, .85f, 1f) : new Color(.77f, .4f, 1f); }

        internal Material Material { get { return _material; } }

        /// <summary>
        /// Requires a child named "FxAssets" whose renderer has a material with a shader, and
        /// throws otherwise. The material is copied so that replacing mainTexture leaves the
        /// bundled asset unchanged.
        /// </summary>
        internal BossFx(Transform owner)
        {
            _owner = owner;
            _sprite = CodexLoboGelo.IceVisual.Sprite();
            var bundled = owner.Find("FxAssets")?.GetComponent<Renderer>()?.sharedMaterial;
            if (bundled == null || bundled.shader == null) throw new InvalidOperationException("Missing bundled energy material");
            _material = new Material(bundled); _material.mainTexture = _sprite;
            _shard = EnergyGeometry.Diamond();
            _source = owner.gameObject.AddComponent<AudioSource>();
            _source.spatialBlend = 1f; _source.minDistance = 4; _source.maxDistance = 38; _source.rolloffMode = AudioRolloffMode.Logarithmic; _source.volume = .32f; _source.playOnAwake = false;
            // Builds clips 0 to 3 for Audio. Beam plays 0, Wave plays 1, Warning plays 2 and
            // Transition plays 3.
            for (int i = 0; i < 4; i++) _audio.Add(Sound(i));
        }

        private readonly List<GameObject> _effects = new List<GameObject>();
        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when the
        /// constructor fills it.
        /// </summary>
        private readonly List<AudioClip> _audio = new List<AudioClip>();

        private AudioClip Sound(int kind)
        {
            // Mono clip at 16 kHz. Kind 3 lasts 2.4 s, kind 2 lasts 0.9 s and all others last 0.3
            // s, so kind 2 gives 14400 samples. The seed is fixed per kind, so the noise is the
            // same every run.
            float duration = kind == 3 ? 2.4f : kind == 2 ? .9f : .3f; int frames = (int)(16000 * duration); var data = new float[frames]; var rng = new System.Random(411246 + kind); float filtered = 0f;
            for (int i = 0; i < frames; i++)
            {
                // The envelope rises linearly to 1 over 8 ms, then decays with a time constant of
                // 35% of the duration. For kind 0 that constant is 0.105 s, so at 0.105 s the gain
                // is about 0.37.
                float t = i / 16000f; float envelope = Mathf.Min(1f, t / .008f) * Mathf.Exp(-t / (duration * .35f));
                // One-pole low-pass on white noise: each sample moves 20% of the way toward a new
                // random value in [-1, 1), which softens the hiss.
                filtered = Mathf.Lerp(filtered, (float)rng.NextDouble() * 2f - 1f, .2f);
                // Kind 0 falls from 760 Hz toward 110 Hz. Kind 1 holds at 70 Hz. Kind 2 starts at
                // 160 Hz and rises 120 Hz per second. Kind 3 wobbles between 55 and 95 Hz.
                float sweep = kind == 0 ? 110f + 650f * Mathf.Exp(-t * 22f) : kind == 1 ? 70f : kind == 2 ? 160f + 120f * t : 75f + 20f * Mathf.Sin(t * 8f);
                // Mixes 35% tone with 65% noise, applies the envelope and a 0.65 gain, then clamps
                // to ±0.8.
                data[i] = Mathf.Clamp((Mathf.Sin(6.28318530718f * sweep * t) * .35f + filtered * .65f) * envelope * .65f, -.8f, .8f);
            }
            var clip = AudioClip.Create("RegentTech" + kind, frames, 1, 16000, false); clip.SetData(data, 0); return clip;
        }

        /// <summary>
        /// An out-of-range index plays nothing. The 0.8 one-shot scale multiplies the source volume
        /// of 0.32.
        /// </summary>
        internal void Audio(int sound) { if (_source != null && sound >= 0 && sound < _audio.Count) _source.PlayOneShot(_audio[sound], .8f); }

        /// <summary>
        /// RemoveAll drops entries that Unity has already destroyed, since those compare equal to
        /// null. If 80 entries remain, the oldest is destroyed first, which caps the tracked
        /// effects at 80. Child objects are not tracked separately and are destroyed with their
        /// parent.
        /// </summary>
        private GameObject Effect(string name, float lifetime)
        {
            _effects.RemoveAll(o => o == null);
            if (_effects.Count >= 80) { UnityEngine.Object.Destroy(_effects[0]); _effects.RemoveAt(0); }
            var go = new GameObject(name); go.AddComponent<EffectLifetime>().Seconds = lifetime; _effects.Add(go); return go;
        }
        private LineRenderer Line(GameObject o, Color color, float width)
        {
            // Every line shares the single material and gets its colour from the renderer's start
            // and end colours.
            var line = o.AddComponent<LineRenderer>(); line.sharedMaterial = _material; line.useWorldSpace = true; line.widthMultiplier = width; line.startColor = color; line.endColor = color;
            line.numCapVertices = 5; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; return line;
        }

        internal void Warning(Vector3 center, float radius, Vector3 origin, Vector3 aim, int phase, bool circle)
        {
            // Any earlier telegraph is removed first, so repeated wind-ups never stack.
            ClearWarning(); _warning = new GameObject("Regent_Windup_Warning");
            var color = ColorFor(phase); color.a = .65f; var line = Line(_warning, color, circle ? .12f : .07f);
            if (circle)
            {
                line.loop = true; line.positionCount = 80;
                // Draws an 80-point loop lifted 0.12 above center. For example, i = 20 gives a =
                // π/2, which places the point at center + (radius, 0.12, 0).
                for (int i = 0; i < 80; i++) { float a = i * Mathf.PI * 2f / 80f; line.SetPosition(i, center + new Vector3(Mathf.Sin(a) * radius, .12f, Mathf.Cos(a) * radius)); }
            }
            else { line.positionCount = 2; line.SetPosition(0, origin); line.SetPosition(1, aim); }
            Audio(2);
        }
        internal void ClearWarning() { if (_warning != null) UnityEngine.Object.Destroy(_warning); _warning = null; }

        internal void Burst(Vector3 point, int phase, int count = 28, float radius = .7f)
        {
            // Each burst is its own tracked effect that lives 1.8 s.
            var go = Effect("Regent_Sparks", 1.8f); go.transform.position = point; var p = CodexLoboGelo.IceVisual.Particles(go.transform, _material, 0f, .8f, .24f, ColorFor(phase));
            // Stopping and clearing first leaves only the particles produced by the Emit call
            // below.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main; main.loop = false; main.maxParticles = 70; main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 3.5f); main.gravityModifier = .18f;
            var shape = p.shape; shape.radius = radius; p.Emit(count);
            // Particles start white, reach the phase colour by 25% of their life, and fade from
            // full alpha to zero.
            var color = p.colorOverLifetime; var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(ColorFor(phase), .25f), new GradientColorKey(ColorFor(phase), 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) }); color.color = g;
        }

        internal void Beam(Vector3 start, Vector3 end, int phase)
        {
            // The outer line is the phase colour scaled by 1.5. A thin white core child and three
            // helical strands share the same 0.38 s parent, so all of them die together.
            var go = Effect("Regent_Laser", .38f); var ring = Line(go, ColorFor(phase) * 1.5f, .28f); ring.positionCount = 2; ring.SetPosition(0, start); ring.SetPosition(1, end);
            var core = new GameObject("LaserCore"); core.transform.SetParent(go.transform, false); var coreLine = Line(core, Color.white, .055f); coreLine.positionCount = 2; coreLine.SetPosition(0, start); coreLine.SetPosition(1, end);
            // When the beam is nearly vertical, the cross product with up is close to zero, so
            // world right is used instead. The up vector then completes a frame perpendicular to
            // the beam.
            var dir = (end - start).normalized; var side = Vector3.Cross(dir, Vector3.up).normalized; if (side.sqrMagnitude < .1f) side = Vector3.right; var up = Vector3.Cross(dir, side);
            for (int strand = 0; strand < 3; strand++)
            {
                var helix = new GameObject("Laser_HelicalFilament"); helix.transform.SetParent(go.transform, false); var line = Line(helix, ColorFor(phase), .045f); line.positionCount = 42;
                for (int i = 0; i < 42; i++)
                {
                    // Each strand makes six turns over the beam's length, offset 120° from the
                    // others. The radius is 0.14·sin(πt), so strands pinch to zero at both ends
                    // and reach 0.14 at t = 0.5.
                    float t = i / 41f; float a = t * Mathf.PI * 12f + strand * Mathf.PI * 2f / 3f;
                    line.SetPosition(i, Vector3.Lerp(start, end, t) + (side * Mathf.Sin(a) + up * Mathf.Cos(a)) * .14f * Mathf.Sin(t * Mathf.PI));
                }
            }
            Animate(go, .38f, Vector3.one, Vector3.one, Vector3.zero); Impact(end, dir, phase); MuzzleFlash(start, dir, phase); Audio(0);
        }

        internal void Wave(Vector3 center, float radius, int phase)
        {
            for (int ring = 0; ring < 3; ring++)
            {
                var go = Effect("Regent_DischargeRing", .55f + ring * .12f); go.transform.position = center;
                // Ring widths are 0.18, 0.145 and 0.11. Local-space points let Animate's scaling
                // and spin act on the whole ring.
                var line = Line(go, ColorFor(phase), .18f - ring * .035f); line.useWorldSpace = false; line.loop = true; line.positionCount = 96;
                // The wobble adds 12 bumps of ±0.045 around the circle. Each inner ring is 0.22
                // smaller and 0.18 higher than the one before.
                for (int i = 0; i < 96; i++) { float a = i * Mathf.PI * 2f / 96f; float wobble = Mathf.Sin(a * 12f) * .045f; float r = radius - ring * .22f + wobble; line.SetPosition(i, new Vector3(Mathf.Sin(a) * r, .16f + ring * .18f, Mathf.Cos(a) * r)); }
                // Rings grow from 0.12 to full scale. Even-numbered rings spin one way and
                // odd-numbered rings spin the other.
                Animate(go, .55f + ring * .12f, Vector3.one * .12f, Vector3.one, new Vector3(0f, ring % 2 == 0 ? 45f : -45f, 0f));
            }
            Burst(center + Vector3.up, phase, 45, 1f); Audio(1);
        }

        internal void Transition(Vector3 position, int phase)
        {
            // Clears any pending telegraph, then layers a large burst 2 units up, a radius 3.8
            // wave and the long transition sound.
            ClearWarning(); Burst(position + Vector3.up * 2f, phase, 65, 1.1f); Wave(position, 3.8f, phase); Audio(3);
            var cage = Effect("Regent_ReconstructionCage", 1.4f); cage.transform.position = position;
            // Five rings shrink by 0.17 and rise by 0.66 each. They alternate their tilt and are
            // each turned 24° further around the vertical axis.
            for (int i = 0; i < 5; i++) Ring(cage.transform, 2.4f - i * .17f, ColorFor(phase), new Vector3(0f, .35f + i * .66f, 0f), new Vector3(i % 2 == 0 ? 18f : -18f, i * 24f, 0f), .055f);
            for (int s = 0; s < 4; s++)
            {
                var scan = new GameObject("Reconstruction_Scan"); scan.transform.SetParent(cage.transform, false); var line = Line(scan, ColorFor(phase) * 1.4f, .045f); line.useWorldSpace = false; line.positionCount = 60;
                // Each scan line climbs 4 units in 1.5 turns at radius 1.4, and the four lines are
                // offset by a quarter turn.
                for (int i = 0; i < 60; i++) { float t = i / 59f; float a = t * Mathf.PI * 3f + s * Mathf.PI * .5f; line.SetPosition(i, new Vector3(Mathf.Sin(a) * 1.4f, t * 4f, Mathf.Cos(a) * 1.4f)); }
            }
            Animate(cage, 1.4f, new Vector3(.75f, .7f, .75f), new Vector3(1.1f, 1.05f, 1.1f), new Vector3(0, 95, 0));
            for (int i = 0; i < 10; i++)
            {
                // Ten fragments are spaced 36° apart on a 0.8 circle, and their heights cycle
                // through three levels 0.55 apart.
                float a = i * Mathf.PI * 2f / 10f; var fragment = Effect("Regent_ReconstructionFragment", 1.2f); fragment.transform.position = position + new Vector3(Mathf.Sin(a) * .8f, 1f + (i % 3) * .55f, Mathf.Cos(a) * .8f);
                // Each fragment shrinks to 0.15 scale. Its Velocity points outward along its angle
                // with 1.2 upward, scaled by 1.6.
                MeshPart(fragment.transform, "Fragment", new Vector3(.07f, .07f, .21f), ColorFor(phase) * 1.8f); Animate(fragment, 1.2f, Vector3.one, Vector3.one * .15f, new Vector3(90, 120, 40)).Velocity = new Vector3(Mathf.Sin(a), 1.2f, Mathf.Cos(a)) * 1.6f;
            }
        }

        internal void MuzzleFlash(Vector3 point, Vector3 forward, int phase)
        {
            // LookRotation points the flash's local z along the firing direction, which is the
            // axis the core is stretched along.
            var go = Effect("Regent_MuzzleCorona", .24f); go.transform.position = point; go.transform.rotation = Quaternion.LookRotation(forward);
            MeshPart(go.transform, "WhiteHotCore", new Vector3(.12f, .12f, .65f), Color.white * 2f);
            Ring(go.transform, .34f, ColorFor(phase) * 1.8f, Vector3.zero, new Vector3(90, 0, 0), .07f);
            Animate(go, .24f, new Vector3(.35f, .35f, .2f), new Vector3(1.6f, 1.6f, 1.1f), Vector3.zero);
        }

        internal void Impact(Vector3 point, Vector3 forward, int phase)
        {
            // Impacts get a tight 0.18 radius spark burst on top of the corona.
            Burst(point, phase, 30, .18f);
            var go = Effect("Regent_ImpactCorona", .46f); go.transform.position = point; go.transform.rotation = Quaternion.LookRotation(forward);
            MeshPart(go.transform, "ImpactStar", new Vector3(.28f, .28f, .45f), Color.white * 1.8f); Ring(go.transform, .65f, ColorFor(phase) * 1.5f, Vector3.zero, new Vector3(90, 0, 0), .08f);
            // Five petals sit 72° apart around the local z axis, and each is tipped 60° outward.
            for (int i = 0; i < 5; i++) MeshPart(go.transform, "ImpactPetal", new Vector3(.035f, .035f, .55f), ColorFor(phase) * 1.6f).localRotation = Quaternion.Euler(0, 0, i * 72) * Quaternion.Euler(60, 0, 0);
            Animate(go, .46f, Vector3.one * .1f, Vector3.one * 1.45f, new Vector3(0, 0, 55));
        }

        /// <summary>
        /// Every part shares one mesh and one material. The per-object colour goes through a
        /// MaterialPropertyBlock "_Tint", so no material copies are made. The transform is returned
        /// so callers can place the part.
        /// </summary>
        internal Transform MeshPart(Transform parent, string name, Vector3 scale, Color tint)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localScale = scale; go.AddComponent<MeshFilter>().sharedMesh = _shard;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = _material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            var block = new MaterialPropertyBlock(); block.SetColor("_Tint", tint); r.SetPropertyBlock(block); return go.transform;
        }
        /// <summary>
        /// Draws a 48-point loop in the local XZ plane, offset and rotated relative to its parent.
        /// </summary>
        internal Transform Ring(Transform parent, float radius, Color tint, Vector3 position, Vector3 rotation, float width)
        {
            var go = new GameObject("EnergyOrbit"); go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localRotation = Quaternion.Euler(rotation);
            var line = Line(go, tint, width); line.useWorldSpace = false; line.loop = true; line.positionCount = 48;
            for (int i = 0; i < 48; i++) { float a = i * Mathf.PI * 2f / 48f; line.SetPosition(i, new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius)); }
            return go.transform;
        }
        /// <summary>
        /// Runs 40 points from z = 0.25 back to z = −1 in a spiral whose radius peaks at 0.16
        /// midway. Phase 0 makes 1.5 turns and other phases make 3. Index adds a half-turn, so
        /// filaments 0 and 1 sit opposite each other.
        /// </summary>
        internal Transform Filament(Transform parent, int phase, int index)
        {
            var go = new GameObject("PlasmaFilament"); go.transform.SetParent(parent, false); var line = Line(go, ColorFor(phase), .035f); line.useWorldSpace = false; line.positionCount = 40;
            for (int i = 0; i < 40; i++) { float t = i / 39f; float a = t * Mathf.PI * (phase == 0 ? 3f : 6f) + index * Mathf.PI; float r = Mathf.Sin(t * Mathf.PI) * .16f; line.SetPosition(i, new Vector3(Mathf.Sin(a) * r, Mathf.Cos(a) * r, .25f - t * 1.25f)); }
            return go.transform;
        }
        internal void ProjectileGlow(Transform parent, int phase)
        {
            var color = ColorFor(phase); color.a = .75f;
            // The halo is a single motionless particle in local space, so it follows the
            // projectile.
            var halo = CodexLoboGelo.IceVisual.Particles(parent, _material, 0f, 3.6f, .85f, color); halo.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var main = halo.main; main.loop = false; main.startSpeed = 0f; main.startSize = .85f; main.gravityModifier = 0f; main.simulationSpace = ParticleSystemSimulationSpace.Local; var shape = halo.shape; shape.enabled = false; var c = halo.colorOverLifetime; c.enabled = false; halo.Emit(1); halo.Play();
            // Ember particles start white, shift to the phase colour by 30% of their life, and
            // fade from 0.8 alpha to zero.
            var embers = CodexLoboGelo.IceVisual.Particles(parent, _material, 24f, .34f, .11f, color); main = embers.main; main.startSpeed = .15f; main.gravityModifier = 0f; main.maxParticles = 24; c = embers.colorOverLifetime; var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(ColorFor(phase), .3f) }, new[] { new GradientAlphaKey(.8f, 0), new GradientAlphaKey(0, 1) }); c.color = g;
        }

        /// <summary>
        /// The motion is returned so callers can set further fields, such as Velocity on
        /// reconstruction fragments.
        /// </summary>
        internal static EnergyMotion Animate(GameObject o, float duration, Vector3 start, Vector3 end, Vector3 rotation)
        {
            var motion = o.AddComponent<EnergyMotion>(); motion.Initialize(duration, start, end, rotation); return motion;
        }

        public void Dispose()
        {
            ClearWarning();
            // Only objects created through Effect are tracked. Parts attached to bolts belong to
            // the bolt's own object.
            foreach (var o in _effects) if (o != null) UnityEngine.Object.Destroy(o); _effects.Clear();
            if (_source != null) UnityEngine.Object.Destroy(_source);
            foreach (var o in _audio) if (o != null) UnityEngine.Object.Destroy(o);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_sprite != null) UnityEngine.Object.Destroy(_sprite);
            if (_shard != null) UnityEngine.Object.Destroy(_shard);
        }
    }

    /// <summary>
    /// The projectile owns no assets. Its renderers and parts use the material and mesh of the
    /// BossFx passed to Initialize.
    /// </summary>
    internal sealed class RegentBolt : MonoBehaviour
    {
        private BossMotor _owner;
        private Vector3 _direction;
        /// <summary>
        /// Time alive and distance flown are accumulated separately, and each can expire the bolt.
        /// </summary>
        private float _damage, _impact, _speed, _age, _travel;
        private int _phase;
        private LineRenderer _line;
        private Transform _art;
        private readonly List<Transform> _orbits = new List<Transform>();
        private readonly List<Transform> _filaments = new List<Transform>();

        /// <summary>
        /// Must be called right after AddComponent, because Update uses the line and art created
        /// here. Phase 0 builds a slim rocket with fins, and other phases get a shorter core with
        /// three orbiting rings.
        /// </summary>
        internal void Initialize(BossMotor owner, Vector3 direction, float damage, float impact, float speed, int phase, BossFx fx)
        {
            _owner = owner; _direction = direction.normalized; _damage = damage; _impact = impact; _speed = speed; _phase = phase;
            var material = fx.Material;
            _line = gameObject.AddComponent<LineRenderer>(); _line.sharedMaterial = material; _line.positionCount = 2; _line.widthMultiplier = .15f; _line.startColor = Color.white * 1.8f; _line.endColor = BossFx.ColorFor(phase); _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The tail runs 0.8 units behind the head, white-hot at the front and fading to the
            // phase colour.
            _line.SetPosition(0, transform.position); _line.SetPosition(1, transform.position - _direction * .8f);
            var trail = gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = material; trail.time = .24f; trail.startWidth = .22f; trail.endWidth = 0f; trail.startColor = BossFx.ColorFor(phase) * 1.5f; trail.endColor = new Color(0, 0, 0, 0); trail.minVertexDistance = .06f;
            _art = new GameObject("Regent_ProjectileSculpture").transform; _art.SetParent(transform, false); _art.rotation = Quaternion.LookRotation(_direction);
            fx.MeshPart(_art, "LuminousCore", phase == 0 ? new Vector3(.05f, .05f, .65f) : new Vector3(.07f, .07f, .3f), Color.white * 1.3f);
            var color = BossFx.ColorFor(phase) * 1f; color.a = .35f;
            fx.MeshPart(_art, "EnergyMantle", phase == 0 ? new Vector3(.17f, .17f, .5f) : new Vector3(.22f, .22f, .25f), color);
            fx.ProjectileGlow(_art, phase);
            for (int i = 0; i < 2; i++) _filaments.Add(fx.Filament(_art, phase, i));
            for (int i = 0; i < 3; i++)
            {
                if (phase == 0)
                {
                    var fin = fx.MeshPart(_art, "RocketFin", new Vector3(.025f, .09f, .32f), BossFx.ColorFor(phase) * 1.5f);
                    // Fins sit 120° apart, 0.17 out from the axis and 0.18 behind the centre, each
                    // rolled to face outward.
                    fin.localPosition = Quaternion.Euler(0, 0, i * 120) * new Vector3(.17f, 0, -.18f); fin.localRotation = Quaternion.Euler(0, 0, i * 120);
                }
                else _orbits.Add(fx.Ring(_art, .25f + i * .04f, BossFx.ColorFor(phase), new Vector3(0, 0, (i - 1) * .12f), phase == 1 ? new Vector3(90f, i * 60f, 0f) : new Vector3(30f + i * 50f, 0f, i * 50f), .035f));
            }
        }

        private void Update()
        {
            // This is checked before the pause test, so bolts vanish with a dead owner even while
            // the game is paused.
            if (_owner == null || _owner.Dead) { Destroy(gameObject); return; }
            if (Plugin.Paused()) return;
            // Clamping to 0.05 s limits one frame's step. At speed 20 the step is at most 1 unit.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            float move = _speed * dt; _age += dt;
            Collider victim; Vector3 point;
            int mask = Global.GeneralEnvironmentMask;
            // The step is tested for a hit before the bolt moves, using the environment mask, the
            // Hitbox layer bit and the owner's IsVictim filter. A hit is reported to the owner and
            // the bolt is destroyed without advancing.
            if (CodexLoboGelo.IceBolt.FindCollision(transform.position, _direction, move, mask, 1 << LayerMask.NameToLayer("Hitbox"), _owner.IsVictim, out victim, out point))
            {
                _owner.BoltImpact(victim, point, _direction, _damage, _impact, _phase); Destroy(gameObject); return;
            }
            // The tail length flickers between 0.7 and 0.9 units as _age advances.
            transform.position += _direction * move; _travel += move; _line.SetPosition(0, transform.position); _line.SetPosition(1, transform.position - _direction * (.8f + .1f * Mathf.Sin(_age * 32f)));
            AnimateArt(dt);
            // Expires after 3.5 s or 32 units, whichever comes first.
            if (_age > 3.5f || _travel > 32f) Destroy(gameObject);
        }

        internal void AnimateArt(float dt)
        {
            // The whole sculpture rolls at 160°/s for phase 0 and 320°/s otherwise. Orbit rings
            // tumble and filaments twist on top of that roll.
            _art.Rotate(0, 0, dt * (_phase == 0 ? 160f : 320f), Space.Self);
            foreach (var orbit in _orbits) orbit.Rotate(dt * 140, dt * 100, 0, Space.Self);
            foreach (var filament in _filaments) filament.Rotate(0, 0, dt * 120, Space.Self);
        }
    }
}
