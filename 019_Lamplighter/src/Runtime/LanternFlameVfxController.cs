/*
 * Builds and runs short-lived elemental flame effects around a character's lantern. Initialize
 * prepares the textures and five materials from the supplied shaders, and Create does nothing
 * until it has succeeded. Create spawns a root object at the lantern anchor holding three looping
 * particle layers and a point light, and records it as an active cast. Tick, which the caller
 * drives with a clock on the Time.time scale, keeps each root on its anchor, stops emission, fades
 * the light and destroys expired casts and contact effects. Each particle helper creates a system
 * through CreateSystem, sets main and emission values, layers on shape, noise, size, color,
 * rotation and renderer settings, and only then calls Play.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime
{
    // Owns elemental lantern flame visuals: a body, outer turbulence and
    // mist wisps driven by Unity ParticleSystem, a point light that fades
    // after emission stops, and short-lived obstacle contact effects.
    // Element-specific reach, density and colors come from
    // ElementalVfxProfile.
    internal sealed class LanternFlameVfxController
    {
        /// <summary>
        /// Seconds a cast keeps emitting, and also the loop duration of each looping system. With
        /// FadeDuration added, a cast lives 2.5 + 1.05 = 3.55 seconds.
        /// </summary>
        private const float EmissionDuration = 2.5f;
        /// <summary>
        /// Seconds between the end of emission and destruction of the cast root. During this window
        /// the light fades and already emitted particles keep simulating.
        /// </summary>
        private const float FadeDuration = 1.05f;
        /// <summary>
        /// Cap on live contact effects: TryCreateContact returns before raycasting once the contact
        /// list holds four entries.
        /// </summary>
        private const int MaximumConcurrentContacts = 4;
        /// <summary>
        /// Chooses whether Create swaps the three-layer effect for the single billboard stream. The
        /// field is static, so the choice is shared by every controller instance.
        /// </summary>
        private static bool BillboardDiagnosticEnabled;

        /// <summary>
        /// May be null; every logging path checks it before writing.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// Casts in creation order. Tick walks it from the end so that RemoveAt does not shift
        /// entries it has not yet visited.
        /// </summary>
        private readonly List<ActiveCast> _casts = new List<ActiveCast>();
        /// <summary>
        /// Contact effects waiting for their DestroysAt time; pruned by the second loop in Tick.
        /// </summary>
        private readonly List<ContactEffect> _contacts = new List<ContactEffect>();
        /// <summary>
        /// The five materials below are built by Initialize, and IsReady reports true only when
        /// every one of them is non-null.
        /// </summary>
        private Material _bodyMaterial;
        private Material _mistMaterial;
        private Material _impactMaterial;
        private Material _coreMaterial;
        private Material _sparkMaterial;
        /// <summary>
        /// Per-instance flag that limits the hierarchy audit log to the first cast this controller
        /// creates.
        /// </summary>
        private bool _architectureLogged;

        internal LanternFlameVfxController(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns false without touching any state when an input is null or a shader is
        /// unsupported. On success it changes the sampling settings of the three passed textures
        /// themselves, so other users of those textures see the change too.
        /// </summary>
        internal bool Initialize(
            Texture2D bodyTexture,
            Texture2D mistTexture,
            Texture2D impactTexture,
            Shader additiveShader,
            Shader alphaShader)
        {
            // This check runs before any texture or material is changed, so a failed call leaves
            // earlier materials in place.
            if (bodyTexture == null || mistTexture == null || impactTexture == null || additiveShader == null || alphaShader == null)
            {
                if (_log != null)
                    _log.LogError("Lantern Flame VFX initialization stopped: one or more required textures/shaders resolved to null.");
                return false;
            }

            // isSupported reports whether the shader can run on the current graphics device; a
            // loaded but unsupported shader still stops initialization here.
            if (!additiveShader.isSupported || !alphaShader.isSupported)
            {
                if (_log != null)
                    _log.LogError("Lantern Flame VFX initialization stopped: runtime shader unsupported. additive='" + additiveShader.name + "' supported=" + additiveShader.isSupported + "; alpha='" + alphaShader.name + "' supported=" + alphaShader.isSupported + ".");
                return false;
            }
            if (_log != null)
            {
                // A name mismatch only produces a warning; initialization continues with whatever
                // shader was supplied.
                if (additiveShader.name != "Legacy Shaders/Particles/Additive")
                    _log.LogWarning("Lantern Flame additive shader used a fallback: '" + additiveShader.name + "'. This is diagnostic evidence, not a successful match to the intended shader.");
                if (alphaShader.name != "Legacy Shaders/Particles/Alpha Blended")
                    _log.LogWarning("Lantern Flame alpha shader used a fallback: '" + alphaShader.name + "'. This is diagnostic evidence, not a successful match to the intended shader.");
            }

            // Clamp wrap keeps the opposite edge of each texture from bleeding into the borders of
            // particle quads when bilinear filtering samples near the edge.
            ConfigureParticleTexture(bodyTexture);
            ConfigureParticleTexture(mistTexture);
            ConfigureParticleTexture(impactTexture);
            _bodyMaterial = CreateMaterial(additiveShader, bodyTexture, "Lamplighter Flame Body");
            _mistMaterial = CreateMaterial(alphaShader, mistTexture, "Lamplighter Flame Mist");
            _impactMaterial = CreateMaterial(additiveShader, impactTexture, "Lamplighter Flame Impact");
            // The core and spark materials use textures generated in code, so they do not depend
            // on the caller's inputs.
            _coreMaterial = CreateMaterial(additiveShader, CreateCoreTexture(), "Lamplighter Flame Core");
            _sparkMaterial = CreateMaterial(additiveShader, CreateSparkTexture(), "Lamplighter Flame Sparks");
            if (_log != null)
            {
                _log.LogInfo("Lantern Flame VFX architecture=" + (BillboardDiagnosticEnabled ? "single-billboard diagnostic" : "three-layer mist/wisp overlay") + ".");
                LogMaterial("body", _bodyMaterial);
                LogMaterial("mist", _mistMaterial);
                LogMaterial("impact", _impactMaterial);
                LogMaterial("core", _coreMaterial);
                LogMaterial("spark", _sparkMaterial);
            }
            // Reports success through IsReady rather than a literal true, so a null material from
            // CreateMaterial still turns into a false result.
            return IsReady;
        }

        internal bool IsReady
        {
            get
            {
                // Create checks this first, so an uninitialized or failed controller spawns
                // nothing.
                return _bodyMaterial != null
                    && _mistMaterial != null
                    && _impactMaterial != null
                    && _coreMaterial != null
                    && _sparkMaterial != null;
            }
        }

        /// <summary>
        /// Spawns one cast for the owner's lantern. A brilliant cast uses scale 1.3 for layer
        /// speeds and rates, a larger light and a longer visual reach.
        /// </summary>
        internal void Create(Character owner, LanternProfile lantern, bool brilliant)
        {
            // Any missing prerequisite makes this a silent no-op; the caller receives no error.
            if (!IsReady || owner == null || lantern == null)
                return;

            // The anchor is the transform the root follows every Tick; without one there is
            // nothing to place the effect on.
            Transform anchor = ResolveLanternAnchor(owner, lantern);
            if (anchor == null)
                return;

            // Element-specific colors, speeds, spreads, rates and noise amounts for all layers and
            // the light come from this profile.
            ElementalVfxProfile profile = ElementalVfxProfile.Resolve(lantern.Element);
            // Example: a BodyRate of 40 gives a body emission of 40 × 1.72 × 1.3 ≈ 89.4 particles
            // per second on a brilliant cast, against 68.8 on a normal one.
            float brilliantScale = brilliant ? 1.3f : 1f;
            GameObject root = new GameObject("Lamplighter Lantern Flame V2 - " + profile.Name);
            // Only the starting pose is set here; Tick moves and turns the root on each later
            // call.
            root.transform.position = anchor.position;
            root.transform.rotation = ResolveForwardRotation(owner);
            // Layer order is body, outer turbulence, then mist wisps. StopEmission later stops
            // whatever is held in this list.
            List<ParticleSystem> systems = new List<ParticleSystem>(3);
            systems.Add(CreateBody(root.transform, profile, brilliantScale));
            systems.Add(CreateOuterWisps(root.transform, profile, brilliantScale));
            systems.Add(CreateSecondary(root.transform, profile, brilliantScale));

            // The audit runs before the light is added, so its renderer counts cover only the
            // particle layers.
            if (!_architectureLogged)
            {
                _architectureLogged = true;
                LogRuntimeHierarchy(root, systems);
            }

            // The light sits on the root, so it follows the anchor and is destroyed together with
            // the particle layers.
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = profile.LightColor;
            // Normal casts light 3.6 units at 1.1 × the profile intensity; brilliant casts light
            // 4.25 units at 1.28 ×.
            light.range = brilliant ? 4.25f : 3.6f;
            light.intensity = profile.LightIntensity * (brilliant ? 1.28f : 1.1f);
            light.shadows = LightShadows.None;
            // In diagnostic mode the full tree built above is discarded and a separate
            // single-stream cast is registered instead.
            if (BillboardDiagnosticEnabled)
            {
                // Do not leave the old three-layer tree active behind it.
                root.SetActive(false);
                // Destroy takes effect at the end of the frame; the SetActive call above hides the
                // tree for the rest of the current frame.
                UnityEngine.Object.Destroy(root);

                CreateBillboardDiagnostic(owner, anchor, profile);
                return;
            }

            // Deadlines are on the Time.time scale, so the value passed to Tick must come from the
            // same clock.
            float now = Time.time;
            // Example: a cast created at time 10.0 stops emitting at 12.5 and is destroyed at
            // 13.55.
            _casts.Add(new ActiveCast
            {
                Owner = owner,
                Anchor = anchor,
                Root = root,
                Light = light,
                Systems = systems.ToArray(),
                Profile = profile,
                VisualReach = brilliant ? 6.5f : 5f,
                EmissionStopsAt = now + EmissionDuration,
                DestroysAt = now + EmissionDuration + FadeDuration,
                NextContactAt = float.MaxValue
            });
        }

        /// <summary>
        /// Builds a single looping billboard stream with the mist material and registers it as a
        /// cast with no light, so only the particle stream is on screen.
        /// </summary>
        private void CreateBillboardDiagnostic(Character owner, Transform anchor, ElementalVfxProfile profile)
        {
            GameObject root = new GameObject("Lamplighter Billboard Diagnostic - " + profile.Name);
            root.transform.position = anchor.position;
            root.transform.rotation = ResolveForwardRotation(owner);

            ParticleSystem wisps = CreateSystem("Single Billboard Alpha Test", root.transform);
            var main = wisps.main;
            main.loop = true;
            main.duration = EmissionDuration;
            // At 14 particles per second and lifetimes up to 0.96 s, about 14 × 0.96 ≈ 13.4
            // particles are alive at once, well under the cap of 36.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.68f, 0.96f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.6f, 6.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.44f, 0.76f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.CoreColor, profile.BodyColor);
            main.maxParticles = 36;
            var emission = wisps.emission;
            emission.rateOverTime = 14f;
            ConfigureCone(wisps, 15f, 0.04f);
            ConfigureNoise(wisps, 0.82f, 1.55f, 0.58f);
            ConfigureSize(wisps, 0.22f, 1f, 0.08f);
            ConfigureElementGradient(wisps, profile.CoreColor, profile.BodyColor, profile.EdgeColor, 0.68f);
            var rotation = wisps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-1.4f, 1.4f);
            // Disable every optional simulation family: this experiment only
            // answers whether a simple normal Billboard stream is visible.
            var trails = wisps.trails;
            // CreateSystem already disabled trails and the texture sheet; they are set again here
            // so this stream's settings are all stated in one place.
            trails.enabled = false;
            var sheet = wisps.textureSheetAnimation;
            sheet.enabled = false;
            // Velocity scale 0, length 1 and pivot 0 give plain camera-facing quads with no
            // stretching.
            ConfigureRenderer(wisps, _mistMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            ParticleSystemRenderer renderer = wisps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.alignment = ParticleSystemRenderSpace.View;
                renderer.cameraVelocityScale = 0f;
            }
            wisps.Play();

            float now = Time.time;
            // Light is null, so Tick skips the fade step for this cast; only the timing fields
            // drive its lifetime.
            _casts.Add(new ActiveCast
            {
                Owner = owner,
                Anchor = anchor,
                Root = root,
                Light = null,
                Systems = new[] { wisps },
                Profile = profile,
                VisualReach = 0f,
                EmissionStopsAt = now + EmissionDuration,
                DestroysAt = now + EmissionDuration + FadeDuration,
                NextContactAt = float.MaxValue,
                Diagnostic = true
            });
            if (_log != null)
            {
                _log.LogInfo("Lantern Flame minimal diagnostic spawned: one normal Billboard, custom mist texture, alpha blend, noise, size/color/rotation over lifetime, no trails, no flipbook and no contact effect.");
                LogParticleSystem(wisps);
            }
        }

        /// <summary>
        /// Updates all active casts and contact effects for one frame. now must be on the same
        /// clock as the deadlines set from Time.time.
        /// </summary>
        internal void Tick(float now)
        {
            for (int i = _casts.Count - 1; i >= 0; i--)
            {
                ActiveCast cast = _casts[i];
                // A destroyed root or anchor, a missing or dead owner, or a reached deadline each
                // end the cast immediately, before any fade completes.
                if (cast.Root == null || cast.Owner == null || cast.Owner.IsDead || cast.Anchor == null || now >= cast.DestroysAt)
                {
                    DestroyCast(i, cast);
                    continue;
                }
                // The root copies the anchor's position and the owner's facing every call;
                // particles are simulated in world space, so those already emitted stay where they
                // were.
                cast.Root.transform.position = cast.Anchor.position;
                cast.Root.transform.rotation = ResolveForwardRotation(cast.Owner);
                // Stopped makes this happen only once per cast.
                if (!cast.Stopped && now >= cast.EmissionStopsAt)
                    StopEmission(cast);
                if (cast.Stopped && cast.Light != null)
                {
                    // Glow fades after emission stops; the particles
                    // remain over their fade rather than vanishing at the
                    // emission boundary.
                    float progress = Mathf.InverseLerp(cast.DestroysAt, cast.EmissionStopsAt, now);
                    // The InverseLerp arguments are reversed, so progress runs from 1 at
                    // EmissionStopsAt to 0 at DestroysAt. Example: stop at 12.5, destroy at 13.55,
                    // now 13.025 gives (13.025 − 13.55) / (12.5 − 13.55) = 0.5, half the profile
                    // intensity.
                    cast.Light.intensity = cast.Profile.LightIntensity * Mathf.Clamp01(progress);
                }
            }

            // Walked from the end for the same reason as the cast loop, since entries are removed
            // while iterating.
            for (int i = _contacts.Count - 1; i >= 0; i--)
            {
                ContactEffect contact = _contacts[i];
                // An entry survives only while its root exists and its time has not come; a root
                // destroyed elsewhere is simply dropped from the list.
                if (contact.Root != null && now < contact.DestroysAt)
                    continue;
                if (contact.Root != null)
                    UnityEngine.Object.Destroy(contact.Root);
                _contacts.RemoveAt(i);
            }
        }

        /// <summary>
        /// One-shot hemisphere burst of stretched sparks. Emission rate is zero, so all particles
        /// come from the single burst at time 0.
        /// </summary>
        private ParticleSystem CreateIgnition(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem ignition = CreateSystem("Lantern Ignition", parent);
            var main = ignition.main;
            main.loop = false;
            main.duration = 0.18f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.30f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.095f * brilliantScale);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.CoreColor, profile.SecondaryColor);
            main.maxParticles = 44;
            var emission = ignition.emission;
            emission.rateOverTime = 0f;
            // 36 particles when brilliantScale exceeds 1, else 28; both fit the cap of 44 and the
            // short cast that Burst needs.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(brilliantScale > 1f ? 36 : 28)) });
            var shape = ignition.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.055f;
            ConfigureFade(ignition, 0.05f, 1f, 0f);
            // Stretch mode with velocity scale 0.12 and length 1.35 turns sparks into streaks, and
            // the negative pivot shifts each streak along its stretch axis.
            ConfigureRenderer(ignition, _sparkMaterial, ParticleSystemRenderMode.Stretch, 0.12f, 1.35f, -0.42f);
            ignition.Play();
            return ignition;
        }

        /// <summary>
        /// One-shot burst of 4 or 6 large rotating billboards with the impact material, within the
        /// cap of 8.
        /// </summary>
        private ParticleSystem CreateIgnitionBloom(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem bloom = CreateSystem("Lantern Pressure Bloom", parent);
            var main = bloom.main;
            main.loop = false;
            main.duration = 0.12f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.42f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.42f * brilliantScale, 0.78f * brilliantScale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.CoreColor, profile.BodyColor);
            main.maxParticles = 8;
            var emission = bloom.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(brilliantScale > 1f ? 6 : 4)) });
            // The cone angle never drops below 8 degrees, even when the profile's body spread is
            // narrower.
            ConfigureCone(bloom, Mathf.Max(8f, profile.BodySpread), 0.025f);
            ConfigureNoise(bloom, 0.24f + profile.BodyNoise * 0.5f, 1.8f, 0.65f);
            ConfigureSize(bloom, 0.18f, 1f, 0.04f);
            ConfigureElementGradient(bloom, Color.white, profile.CoreColor, profile.BodyColor, 0.92f);
            ConfigureRotation(bloom, -1.6f, 1.6f);
            ConfigureRenderer(bloom, _impactMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            bloom.Play();
            return bloom;
        }

        /// <summary>
        /// Looping fast stream of small billboards using the body material, colored from white
        /// toward the profile's core and body colors.
        /// </summary>
        private ParticleSystem CreateCore(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem core = CreateSystem("Luminous Billboard Core", parent);
            var main = core.main;
            main.loop = true;
            main.duration = EmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.38f, 0.58f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(7.8f * brilliantScale, 10.2f * brilliantScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.42f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, profile.CoreColor);
            main.maxParticles = 82;
            ConfigureCone(core, Mathf.Max(EmissionDuration, profile.BodySpread * 0.55f), 0.018f);
            var emission = core.emission;
            // Rate is 84% of the profile's core rate and is not scaled by brilliant.
            emission.rateOverTime = profile.CoreRate * 0.84f;
            ConfigureNoise(core, 0.16f + profile.BodyNoise * 0.58f, 1.85f, 0.58f);
            ConfigureSize(core, 0.24f, 1f, 0.12f);
            ConfigureElementGradient(core, Color.white, profile.CoreColor, profile.BodyColor, 0.9f);
            ConfigureRotation(core, -1.15f, 1.15f);
            ConfigureRenderer(core, _bodyMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            core.Play();
            return core;
        }

        /// <summary>
        /// Main flame body layer: dense mist billboards whose speed and rate come from the profile
        /// and are multiplied by brilliantScale.
        /// </summary>
        private ParticleSystem CreateBody(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem body = CreateSystem("Elemental Body", parent);
            var main = body.main;
            main.loop = true;
            main.duration = EmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.62f, 0.9f);
            // Speed spans ±16% around BodySpeed. Example: BodySpeed 5 gives 4.2 to 5.8, or 5.46 to
            // 7.54 when brilliant.
            main.startSpeed = new ParticleSystem.MinMaxCurve(profile.BodySpeed * 0.84f * brilliantScale, profile.BodySpeed * 1.16f * brilliantScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.46f, 0.94f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.CoreColor, profile.BodyColor);
            main.maxParticles = 176;
            // The cone is 15% wider than the profile's body spread.
            ConfigureCone(body, profile.BodySpread * 1.15f, 0.035f);
            var emission = body.emission;
            emission.rateOverTime = profile.BodyRate * 1.72f * brilliantScale;
            ConfigureNoise(body, 0.44f + profile.BodyNoise * 1.22f, 1.58f, 0.78f);
            ConfigureSize(body, 0.16f, 1f, 0.08f);
            ConfigureElementGradient(body, profile.CoreColor, profile.BodyColor, profile.EdgeColor, 0.9f);
            ConfigureRotation(body, -1.35f, 1.35f);
            ConfigureRenderer(body, _mistMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            body.Play();
            return body;
        }

        /// <summary>
        /// Outer turbulence layer: larger, longer-lived billboards colored from body toward edge
        /// color, with a wider speed range than the body.
        /// </summary>
        private ParticleSystem CreateOuterWisps(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem wisps = CreateSystem("Outer Turbulence", parent);
            var main = wisps.main;
            main.loop = true;
            main.duration = EmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.78f, 1.22f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(profile.OuterSpeed * 0.78f * brilliantScale, profile.OuterSpeed * 1.18f * brilliantScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.56f, 1.18f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.BodyColor, profile.EdgeColor);
            main.maxParticles = 132;
            ConfigureCone(wisps, profile.OuterSpread, 0.055f);
            var emission = wisps.emission;
            // Example: OuterRate 30 gives 30 × 1.34 = 40.2 per second, or about 52.3 when
            // brilliant.
            emission.rateOverTime = profile.OuterRate * 1.34f * brilliantScale;
            ConfigureNoise(wisps, 0.48f + profile.OuterNoise * 1.16f, 1.08f, 0.54f);
            // Particles start at 8% size, reach full size at 18% of their life, and end at 16%.
            ConfigureSize(wisps, 0.08f, 1f, 0.16f);
            ConfigureElementGradient(wisps, profile.BodyColor, profile.EdgeColor, profile.EdgeColor, 0.64f);
            ConfigureRotation(wisps, -0.95f, 0.95f);
            ConfigureRenderer(wisps, _mistMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            wisps.Play();
            return wisps;
        }

        /// <summary>
        /// Looping fan of fast, thin stretched sparks using the procedural spark material.
        /// </summary>
        private ParticleSystem CreateSparkFan(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem sparks = CreateSystem("Forward Spark Fan", parent);
            var main = sparks.main;
            main.loop = true;
            main.duration = EmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.4f);
            // Floors apply before scaling. Example: SecondarySpeed 6 gives max(8.5, 5.52) = 8.5 to
            // max(13.5, 8.7) = 13.5, then × 1.3 when brilliant.
            main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Max(8.5f, profile.SecondarySpeed * 0.92f) * brilliantScale, Mathf.Max(13.5f, profile.SecondarySpeed * 1.45f) * brilliantScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.046f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, profile.SecondaryColor);
            main.maxParticles = 96;
            ConfigureCone(sparks, Mathf.Max(5f, profile.OuterSpread * 0.66f), 0.035f);
            var emission = sparks.emission;
            // The rate has a floor of 22 per second before scaling.
            emission.rateOverTime = Mathf.Max(22f, profile.SecondaryRate * 0.82f) * brilliantScale;
            ConfigureNoise(sparks, 0.18f + profile.BodyNoise * 0.42f, 2.8f, 1.05f);
            ConfigureFade(sparks, 0.04f, 1f, 0f);
            ConfigureSize(sparks, 0.42f, 1f, 0.02f);
            // The Arcs style gets longer streaks (length 1.45 instead of 1.05).
            ConfigureRenderer(sparks, _sparkMaterial, ParticleSystemRenderMode.Stretch, 0.08f, profile.Style == ElementalVfxProfile.SecondaryStyle.Arcs ? 1.45f : 1.05f, -0.38f);
            sparks.Play();
            return sparks;
        }

        /// <summary>
        /// Third layer of small mist wisps, colored from core toward the secondary color and spread
        /// over 82% of the outer cone angle.
        /// </summary>
        private ParticleSystem CreateSecondary(Transform parent, ElementalVfxProfile profile, float brilliantScale)
        {
            ParticleSystem wisps = CreateSystem("Elemental Mist Wisps", parent);
            var main = wisps.main;
            main.loop = true;
            main.duration = EmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.72f, 1.18f);
            // Speeds have floors of 3.2 and 5.8 before the brilliant scale, so slow profiles still
            // throw wisps forward.
            main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Max(3.2f, profile.OuterSpeed * 0.78f) * brilliantScale, Mathf.Max(5.8f, profile.OuterSpeed * 1.18f) * brilliantScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.48f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.CoreColor, profile.SecondaryColor);
            main.maxParticles = 148;
            ConfigureCone(wisps, profile.OuterSpread * 0.82f, 0.045f);
            var emission = wisps.emission;
            // Example: SecondaryRate 10 gives max(32, 15.5) = 32 per second, or 41.6 when
            // brilliant.
            emission.rateOverTime = Mathf.Max(32f, profile.SecondaryRate * 1.55f) * brilliantScale;
            ConfigureNoise(wisps, 0.58f + profile.OuterNoise * 1.05f, 1.42f, 0.7f);
            ConfigureElementGradient(wisps, profile.CoreColor, profile.SecondaryColor, profile.EdgeColor, 0.78f);
            ConfigureSize(wisps, 0.16f, 1f, 0.08f);
            ConfigureRotation(wisps, -1.4f, 1.4f);
            ConfigureRenderer(wisps, _mistMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            wisps.Play();
            return wisps;
        }

        /// <summary>
        /// Casts a ray along the owner's facing for up to the cast's visual reach and, on a hit,
        /// spawns a short burst and fragment spray at the hit point.
        /// </summary>
        private void TryCreateContact(ActiveCast cast, float now)
        {
            if (_contacts.Count >= MaximumConcurrentContacts)
                return;
            // A near-zero facing vector would make Normalize and the ray meaningless, so the
            // method returns first.
            Vector3 direction = cast.Owner.transform.forward;
            if (direction.sqrMagnitude < 0.001f)
                return;
            direction.Normalize();
            Vector3 origin = cast.Anchor.position + direction * 0.38f;
            RaycastHit hit;
            // The ray starts 0.38 ahead of the anchor, so its length is reduced by the same
            // amount: reach 5 gives 4.62, and 0.1 is the minimum. The mask ~4 clears only bit 2,
            // so layer 2 is skipped; trigger colliders are ignored.
            if (!Physics.Raycast(origin, direction, out hit, Mathf.Max(0.1f, cast.VisualReach - 0.38f), ~4, QueryTriggerInteraction.Ignore) || hit.collider == null)
                return;
            // Hits on the owner's own colliders produce no contact.
            if (hit.collider.transform.IsChildOf(cast.Owner.transform))
                return;
            GameObject root = new GameObject("Lamplighter Flame Contact - " + cast.Profile.Name);
            // The root is lifted 0.035 along the surface normal and faces along it, so the
            // hemisphere emitters spray away from the surface.
            root.transform.position = hit.point + hit.normal * 0.035f;
            root.transform.rotation = Quaternion.LookRotation(hit.normal);
            ParticleSystem burst = CreateSystem("Contact Burst", root.transform);
            var main = burst.main;
            main.loop = false;
            main.duration = 0.12f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.48f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.34f, 0.62f);
            main.startColor = new ParticleSystem.MinMaxGradient(cast.Profile.CoreColor, cast.Profile.BodyColor);
            main.maxParticles = 8;
            var emission = burst.emission;
            emission.rateOverTime = 0f;
            // Exactly 3 impact billboards from one burst, within the cap of 8.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)3) });
            var shape = burst.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.04f;
            ConfigureFade(burst, 0.08f, 1f, 0f);
            ConfigureRenderer(burst, _impactMaterial, ParticleSystemRenderMode.Billboard, 0f, 1f, 0f);
            burst.Play();

            ParticleSystem sparks = CreateSystem("Contact Fragments", root.transform);
            main = sparks.main;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 4.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.055f);
            main.startColor = new ParticleSystem.MinMaxGradient(cast.Profile.CoreColor, cast.Profile.SecondaryColor);
            main.maxParticles = 18;
            emission = sparks.emission;
            emission.rateOverTime = 0f;
            // 11 fragments from one burst, within the cap of 18.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)11) });
            shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.045f;
            ConfigureFade(sparks, 0.02f, 1f, 0f);
            ConfigureRenderer(sparks, _sparkMaterial, ParticleSystemRenderMode.Stretch, 0.12f, 1.5f, -0.4f);
            sparks.Play();
            // Both bursts fire at time 0 and the longest lifetime is 0.48 s, so every particle has
            // expired before the 0.62 s removal.
            _contacts.Add(new ContactEffect { Root = root, DestroysAt = now + 0.62f });
        }

        /// <summary>
        /// Chooses in order: the lantern visual's particle system transform, then the loaded
        /// visual's own transform, then the owner's transform. Null only when the owner is null.
        /// </summary>
        private static Transform ResolveLanternAnchor(Character owner, LanternProfile lantern)
        {
            // The as cast yields null for a loaded visual of another type, which falls through to
            // the next choice.
            ItemLanternVisual visual = lantern.Equipment == null ? null : lantern.Equipment.LoadedVisual as ItemLanternVisual;
            if (visual != null && visual.ParticleSystem != null)
                return visual.ParticleSystem.transform;
            if (lantern.Equipment != null && lantern.Equipment.LoadedVisual != null)
                return lantern.Equipment.LoadedVisual.transform;
            return owner == null ? null : owner.transform;
        }

        /// <summary>
        /// Builds a rotation facing the owner's forward with the owner's up. Null owners or a
        /// near-zero forward fall back to world forward.
        /// </summary>
        private static Quaternion ResolveForwardRotation(Character owner)
        {
            Vector3 forward = owner == null ? Vector3.forward : owner.transform.forward;
            Vector3 up = owner == null ? Vector3.up : owner.transform.up;
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.forward;
            return Quaternion.LookRotation(forward, up);
        }

        /// <summary>
        /// Creates a child object with a ParticleSystem and the settings shared by every layer.
        /// Callers must finish configuring and then call Play themselves.
        /// </summary>
        private static ParticleSystem CreateSystem(string name, Transform parent)
        {
            GameObject game = new GameObject(name);
            game.transform.SetParent(parent, false);
            // Each layer sits 0.055 in front of its parent along the parent's forward axis.
            game.transform.localPosition = Vector3.forward * 0.055f;
            game.transform.localRotation = Quaternion.identity;
            ParticleSystem particles = game.AddComponent<ParticleSystem>();
            var main = particles.main;
            // playOnAwake is off so no particles emit before the layer is configured.
            main.playOnAwake = false;
            // World simulation space leaves emitted particles where they were born while the root
            // moves with the lantern.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling applies the transform scale to the emitter shape only, not to particle
            // size or speed.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            var trail = particles.trails;
            trail.enabled = false;
            var sheet = particles.textureSheetAnimation;
            sheet.enabled = false;
            return particles;
        }

        /// <summary>
        /// Cone emitter with a fixed length of 0.06; angle is in degrees and radius is the base
        /// radius.
        /// </summary>
        private static void ConfigureCone(ParticleSystem particles, float angle, float radius)
        {
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle;
            shape.radius = radius;
            shape.length = 0.06f;
        }

        /// <summary>
        /// Noise with high quality; scroll speed animates the noise field over time.
        /// </summary>
        private static void ConfigureNoise(ParticleSystem particles, float strength, float frequency, float scroll)
        {
            var noise = particles.noise;
            noise.enabled = true;
            noise.strength = strength;
            noise.frequency = frequency;
            noise.scrollSpeed = scroll;
            noise.quality = ParticleSystemNoiseQuality.High;
        }

        /// <summary>
        /// Size multiplier curve with keys at life 0 (start), 0.18 (peak) and 1 (end); the outer
        /// multiplier is 1, so the keys are the actual scale factors.
        /// </summary>
        private static void ConfigureSize(ParticleSystem particles, float start, float peak, float end)
        {
            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, start), new Keyframe(0.18f, peak), new Keyframe(1f, end)));
        }

        private static void ConfigureRotation(ParticleSystem particles, float minimumSpeed, float maximumSpeed)
        {
            var rotation = particles.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(minimumSpeed, maximumSpeed);
        }

        /// <summary>
        /// White color with alpha keys at life 0, 0.12 and 1, so particles fade in quickly and fade
        /// out over the rest of their life.
        /// </summary>
        private static void ConfigureFade(ParticleSystem particles, float startAlpha, float peakAlpha, float endAlpha)
        {
            var color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(startAlpha, 0f), new GradientAlphaKey(peakAlpha, 0.12f), new GradientAlphaKey(endAlpha, 1f) });
            color.color = gradient;
        }

        /// <summary>
        /// Three color keys at 0, 0.38 and 1. Alpha rises from 0 to 1 by 8% of life, eases to
        /// middleAlpha at 70%, and reaches 0 at death, so each particle starts and ends invisible.
        /// </summary>
        private static void ConfigureElementGradient(ParticleSystem particles, Color start, Color middle, Color end, float middleAlpha)
        {
            var color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(middle, 0.38f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(middleAlpha, 0.7f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
        }

        /// <summary>
        /// Applies the material and render mode, with no camera-velocity stretching, view alignment
        /// and distance sorting. If the system has no renderer component, nothing is changed.
        /// </summary>
        private static void ConfigureRenderer(ParticleSystem particles, Material material, ParticleSystemRenderMode mode, float velocityScale, float lengthScale, float pivotX)
        {
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer == null)
                return;
            // sharedMaterial assigns the controller's material instance itself, so every layer
            // using it shares one material object.
            renderer.sharedMaterial = material;
            renderer.renderMode = mode;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = lengthScale;
            renderer.cameraVelocityScale = 0f;
            renderer.alignment = ParticleSystemRenderSpace.View;
            // The pivot is offset only on X, which for stretched particles moves each streak
            // relative to its position.
            renderer.pivot = new Vector3(pivotX, 0f, 0f);
            renderer.sortMode = ParticleSystemSortMode.Distance;
        }

        /// <summary>
        /// True only for the ToxicMotes and SpiritWisps styles.
        /// </summary>
        private static bool IsWispStyle(ElementalVfxProfile.SecondaryStyle style)
        {
            return style == ElementalVfxProfile.SecondaryStyle.ToxicMotes || style == ElementalVfxProfile.SecondaryStyle.SpiritWisps;
        }

        /// <summary>
        /// Logs the count of layers passed in plus renderer counts found under the root, inactive
        /// children included, then one detail line per layer.
        /// </summary>
        private void LogRuntimeHierarchy(GameObject root, List<ParticleSystem> systems)
        {
            if (_log == null || root == null)
                return;
            _log.LogInfo("Lantern Flame mist-overlay runtime hierarchy audit: particleSystems=" + systems.Count + ", particleRenderers=" + root.GetComponentsInChildren<ParticleSystemRenderer>(true).Length + ", TrailRenderers=" + root.GetComponentsInChildren<TrailRenderer>(true).Length + ", LineRenderers=" + root.GetComponentsInChildren<LineRenderer>(true).Length + ", MeshRenderers=" + root.GetComponentsInChildren<MeshRenderer>(true).Length + ".");
            for (int i = 0; i < systems.Count; i++)
                LogParticleSystem(systems[i]);
        }

        /// <summary>
        /// One log line with the renderer, material, shader and module settings of a system. Curve
        /// values are read through constantMin and constantMax, which hold the range of the
        /// two-constant curves used here.
        /// </summary>
        private void LogParticleSystem(ParticleSystem particles)
        {
            if (_log == null || particles == null)
                return;
            var main = particles.main;
            var emission = particles.emission;
            var noise = particles.noise;
            var velocity = particles.velocityOverLifetime;
            var size = particles.sizeOverLifetime;
            var color = particles.colorOverLifetime;
            var rotation = particles.rotationOverLifetime;
            var trails = particles.trails;
            var sheet = particles.textureSheetAnimation;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            Material material = renderer == null ? null : renderer.sharedMaterial;
            Shader shader = material == null ? null : material.shader;
            Texture texture = material == null ? null : material.mainTexture;
            _log.LogInfo("Lantern Flame PS runtime: name='" + particles.gameObject.name + "'; renderMode=" + (renderer == null ? "<none>" : renderer.renderMode.ToString()) + "; alignment=" + (renderer == null ? "<none>" : renderer.alignment.ToString()) + "; velocityScale=" + (renderer == null ? "<none>" : renderer.velocityScale.ToString("0.###")) + "; lengthScale=" + (renderer == null ? "<none>" : renderer.lengthScale.ToString("0.###")) + "; cameraVelocityScale=" + (renderer == null ? "<none>" : renderer.cameraVelocityScale.ToString("0.###")) + "; sortMode=" + (renderer == null ? "<none>" : renderer.sortMode.ToString()) + "; material='" + (material == null ? "<null>" : material.name) + "'; shader='" + (shader == null ? "<null>" : shader.name) + "'; shaderSupported=" + (shader != null && shader.isSupported) + "; texture='" + (texture == null ? "<null>" : texture.name) + "'; simSpace=" + main.simulationSpace + "; scalingMode=" + main.scalingMode + "; loop=" + main.loop + "; lifetime=" + main.startLifetime.constantMin.ToString("0.###") + ".." + main.startLifetime.constantMax.ToString("0.###") + "; speed=" + main.startSpeed.constantMin.ToString("0.###") + ".." + main.startSpeed.constantMax.ToString("0.###") + "; size=" + main.startSize.constantMin.ToString("0.###") + ".." + main.startSize.constantMax.ToString("0.###") + "; emission=" + emission.rateOverTime.constantMin.ToString("0.###") + ".." + emission.rateOverTime.constantMax.ToString("0.###") + "; noise=" + noise.enabled + (noise.enabled ? "(" + noise.strength.constantMin.ToString("0.###") + ".." + noise.strength.constantMax.ToString("0.###") + ",freq=" + noise.frequency.ToString("0.###") + ")" : "") + "; velocityOverLifetime=" + velocity.enabled + "; sizeOverLifetime=" + size.enabled + "; colorOverLifetime=" + color.enabled + "; rotationOverLifetime=" + rotation.enabled + "; trails=" + trails.enabled + "; trailMaterial='" + (renderer == null || renderer.trailMaterial == null ? "<null>" : renderer.trailMaterial.name) + "'; textureSheet=" + sheet.enabled + (sheet.enabled ? "(" + sheet.numTilesX + "x" + sheet.numTilesY + "," + sheet.animation + ")" : "") + ".");
        }

        /// <summary>
        /// Logs a material's shader, texture and blend-related properties; -1 and placeholder text
        /// stand in where the material or texture is null or not a Texture2D.
        /// </summary>
        private void LogMaterial(string role, Material material)
        {
            if (_log == null)
                return;
            Shader shader = material == null ? null : material.shader;
            Texture texture = material == null ? null : material.mainTexture;
            Texture2D texture2D = texture as Texture2D;
            _log.LogInfo("Lantern Flame material runtime: role=" + role + "; material='" + (material == null ? "<null>" : material.name) + "'; shader='" + (shader == null ? "<null>" : shader.name) + "'; shaderSupported=" + (shader != null && shader.isSupported) + "; passes=" + (material == null ? -1 : material.passCount) + "; renderQueue=" + (material == null ? -1 : material.renderQueue) + "; texture='" + (texture == null ? "<null>" : texture.name) + "'; dimensions=" + (texture == null ? "<null>" : texture.width + "x" + texture.height) + "; format=" + (texture2D == null ? "<not Texture2D>" : texture2D.format.ToString()) + "; mipmaps=" + (texture2D == null ? -1 : texture2D.mipmapCount) + "; readable=" + (texture2D != null && texture2D.isReadable) + "; wrap=" + (texture == null ? "<null>" : texture.wrapMode.ToString()) + "; filter=" + (texture == null ? "<null>" : texture.filterMode.ToString()) + "; _MainTex=" + (material != null && material.HasProperty("_MainTex")) + "; _Color=" + (material != null && material.HasProperty("_Color")) + "; _TintColor=" + (material != null && material.HasProperty("_TintColor")) + "; _EmissionColor=" + (material != null && material.HasProperty("_EmissionColor")) + "; _SrcBlend=" + GetMaterialProperty(material, "_SrcBlend") + "; _DstBlend=" + GetMaterialProperty(material, "_DstBlend") + "; _ZWrite=" + GetMaterialProperty(material, "_ZWrite") + "; _Cull=" + GetMaterialProperty(material, "_Cull") + ".");
        }

        /// <summary>
        /// Returns the float formatted to three decimals, or placeholder text when the material is
        /// null or its shader lacks the property.
        /// </summary>
        private static string GetMaterialProperty(Material material, string property)
        {
            return material != null && material.HasProperty(property) ? material.GetFloat(property).ToString("0.###") : "<shader-defined/absent>";
        }

        /// <summary>
        /// Returns null when either input is null, which IsReady then reports as not ready.
        /// </summary>
        private static Material CreateMaterial(Shader shader, Texture2D texture, string name)
        {
            if (shader == null || texture == null)
                return null;
            Material material = new Material(shader);
            material.name = name;
            material.mainTexture = texture;
            // White color leaves the texture and particle colors unchanged by the material tint.
            material.color = Color.white;
            return material;
        }

        /// <summary>
        /// Changes sampling settings on the given texture itself: clamped edges, bilinear filtering
        /// and no anisotropic filtering.
        /// </summary>
        private static void ConfigureParticleTexture(Texture2D texture)
        {
            if (texture == null)
                return;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 0;
        }

        /// <summary>
        /// Generates a 128 × 32 white texture whose alpha is a soft horizontal glow: strongest
        /// along the middle row and fading toward the top, bottom and both ends.
        /// </summary>
        private static Texture2D CreateCoreTexture()
        {
            Texture2D texture = new Texture2D(128, 32, TextureFormat.RGBA32, false);
            texture.name = "Lamplighter Procedural Core";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[128 * 32];
            for (int y = 0; y < 32; y++)
            {
                // Triangle falloff across rows, sharpened by exponent 2.4. Example: row 15 gives 1
                // − |15.5 / 32 × 2 − 1| = 0.96875, and 0.96875^2.4 ≈ 0.927.
                float vertical = 1f - Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                vertical = Mathf.Pow(Mathf.Clamp01(vertical), 2.4f);
                for (int x = 0; x < 128; x++)
                {
                    // A sine across the width is 0 at both ends and near 1 in the middle; exponent
                    // 0.35 flattens it so most of the width stays bright.
                    float along = Mathf.Sin(Mathf.Clamp01(x / 127f) * Mathf.PI);
                    float alpha = Mathf.Clamp01(vertical * Mathf.Pow(along, 0.35f));
                    // The byte cast truncates. Example: row 15 at column 63 gives alpha ≈ 0.927 ×
                    // 1, which becomes 236.
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Apply uploads the pixels without rebuilding mipmaps and drops the CPU-side copy, so
            // the texture is no longer readable afterward.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Generates a 96 × 16 white streak texture. Its steeper exponent of 3.4 gives a thinner
        /// line than the core texture, and it tapers to zero at both ends.
        /// </summary>
        private static Texture2D CreateSparkTexture()
        {
            Texture2D texture = new Texture2D(96, 16, TextureFormat.RGBA32, false);
            texture.name = "Lamplighter Procedural Spark";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[96 * 16];
            for (int y = 0; y < 16; y++)
            {
                float vertical = 1f - Mathf.Abs((y + 0.5f) / 16f * 2f - 1f);
                vertical = Mathf.Pow(Mathf.Clamp01(vertical), 3.4f);
                for (int x = 0; x < 96; x++)
                {
                    // along runs from 0 at the first column to 1 at the last, so the sine taper is
                    // 0 at both ends and 1 in the middle.
                    float along = x / 95f;
                    float alpha = Mathf.Clamp01(vertical * Mathf.Sin(along * Mathf.PI));
                    pixels[y * 96 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Marks the cast stopped and halts emission on each stored layer and its children.
        /// Particles already alive keep simulating until their lifetime ends or the root is
        /// destroyed.
        /// </summary>
        private static void StopEmission(ActiveCast cast)
        {
            cast.Stopped = true;
            for (int i = 0; i < cast.Systems.Length; i++)
            {
                ParticleSystem particles = cast.Systems[i];
                if (particles != null)
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Destroying the root also removes its layers and light. index must be the cast's current
        /// position in the list, which the reverse loop in Tick provides.
        /// </summary>
        private void DestroyCast(int index, ActiveCast cast)
        {
            if (cast.Root != null)
                UnityEngine.Object.Destroy(cast.Root);
            _casts.RemoveAt(index);
        }

        /// <summary>
        /// Per-cast state read by Tick. Root owns every object of the cast, and the timing fields
        /// are on the Time.time scale.
        /// </summary>
        private sealed class ActiveCast
        {
            internal Character Owner;
            internal Transform Anchor;
            internal GameObject Root;
            internal Light Light;
            internal ParticleSystem[] Systems;
            internal ElementalVfxProfile Profile;
            internal float VisualReach;
            internal float EmissionStopsAt;
            internal float DestroysAt;
            /// <summary>
            /// Set to float.MaxValue by both cast builders.
            /// </summary>
            internal float NextContactAt;
            /// <summary>
            /// Set once by StopEmission; from then on Tick fades the light on each call.
            /// </summary>
            internal bool Stopped;
            internal bool Diagnostic;
        }

        /// <summary>
        /// A spawned contact effect and the time after which Tick destroys its root.
        /// </summary>
        private sealed class ContactEffect
        {
            internal GameObject Root;
            internal float DestroysAt;
        }
    }
}
