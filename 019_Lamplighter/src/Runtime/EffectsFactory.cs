/*
 * Builds lantern visual effects out of Unity GameObjects, particle systems, lights and trail
 * renderers, and keeps the short-lived ones moving until they expire. The texture setters must run
 * first, because they turn textures into the particle materials that most create methods need. A
 * method whose material is still null either falls back to another material or skips its
 * particles. Flashes, flames, sparks, auras and guiding visuals are registered in lists that Tick
 * walks every frame to follow anchors, spin objects, fade pulse lights and destroy whatever has
 * expired or lost its owner. Beacons and bolts are returned to the caller and never tracked here.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime;

/// <summary>
/// Effects created with a Character owner are tied to that owner: Tick removes them once the owner
/// is null or dead, whatever their remaining time.
/// </summary>
internal sealed class EffectsFactory
{
    /// <summary>
    /// Second flame effect path; CreateLanternFlame prefers it once it reports ready, and Tick
    /// advances it before the local lists.
    /// </summary>
    private readonly LanternFlameVfxController _lanternFlameVfx;
    /// <summary>
    /// Particle system from an item prefab, found lazily by ResolveNativeBurstSource. It serves as
    /// the template for bursts and as the last source of a particle shader.
    /// </summary>
    private ParticleSystem _nativeBurstSource;
    /// <summary>
    /// These materials stay null until the matching setter succeeds. The create methods choose
    /// among them with ?? chains, so one material can stand in for another.
    /// </summary>
    private Material _etherealParticleMaterial;
    private Material _etherealTrailMaterial;
    private Material _flameParticleMaterial;
    private Material _boltParticleMaterial;
    /// <summary>
    /// Entries are removed only inside Tick or RemoveGuidingVisual.
    /// </summary>
    private readonly List<TimedAttachment> _attachments = new();
    private readonly List<PulseEffect> _pulses = new();
    private readonly List<GuidingVisual> _guidingVisuals = new();

    internal EffectsFactory(ManualLogSource log) =>
        _lanternFlameVfx = new LanternFlameVfxController(log);

    /// <summary>
    /// Builds two separate materials from the same texture: one for particles and one, tinted
    /// violet, for bolt trails. A null texture leaves both fields as they were. When no shader is
    /// found, a field keeps any material from an earlier call. The result is true only when both
    /// fields hold a material.
    /// </summary>
    internal bool SetEtherealTexture(Texture2D texture)
    {
        if (texture == null)
            return false;

        Shader shader = ResolveParticleShader();
        if (shader != null)
        {
            _etherealParticleMaterial = new Material(shader);
            _etherealParticleMaterial.mainTexture = texture;
        }

        Shader trailShader = ResolveParticleShader();
        if (trailShader != null)
        {
            _etherealTrailMaterial = new Material(trailShader);
            _etherealTrailMaterial.mainTexture = texture;
            _etherealTrailMaterial.color = new Color(0.55f, 0.3f, 1f, 0.9f);
        }

        return _etherealParticleMaterial != null && _etherealTrailMaterial != null;
    }

    /// <summary>
    /// A failure leaves any earlier flame material in place and reports false. The flame material
    /// drives the beams, sparks, kindling and fallback lantern flame, and it backs up the eye and
    /// guiding visuals.
    /// </summary>
    internal bool SetFlameTexture(Texture2D texture)
    {
        Shader shader = ResolveParticleShader();
        if (texture == null || shader == null)
            return false;
        _flameParticleMaterial = new Material(shader);
        _flameParticleMaterial.mainTexture = texture;
        return true;
    }

    /// <summary>
    /// The bolt material is used for bolt particles and is the first choice for the beacon eye.
    /// </summary>
    internal bool SetBoltTexture(Texture2D texture)
    {
        Shader shader = ResolveParticleShader();
        if (texture == null || shader == null)
            return false;
        _boltParticleMaterial = new Material(shader);
        _boltParticleMaterial.mainTexture = texture;
        return true;
    }

    /// <summary>
    /// Gives the controller both an additive and an alpha-blended shader, and returns whatever its
    /// Initialize reports. CreateLanternFlame checks the controller's IsReady, not this result,
    /// before choosing a path.
    /// </summary>
    internal bool SetLanternFlameV2Textures(
        Texture2D bodyTexture,
        Texture2D mistTexture,
        Texture2D impactTexture) =>
        _lanternFlameVfx.Initialize(
            bodyTexture,
            mistTexture,
            impactTexture,
            ResolveParticleShader(),
            ResolveAlphaParticleShader()
        );

    /// <summary>
    /// Returns an untracked root 2.25 units above position; the caller owns it and must destroy it.
    /// It holds a copy of the lantern's own particle system when the equipped visual has one, a
    /// glowing eye and beams for every element except Ethereal, and a point light.
    /// </summary>
    internal GameObject CreateBeacon(Vector3 position, LanternProfile profile)
    {
        GameObject root = new("Lamplighter Beacon");
        root.transform.position = position + Vector3.up * 2.25f;
        // A profile with no equipment, or equipment whose loaded visual is not an
        // ItemLanternVisual, gets no copied corona.
        var visual = profile.Equipment == null ? null : profile.Equipment.LoadedVisual as ItemLanternVisual;
        ParticleSystem nativeParticle = visual == null ? null : visual.ParticleSystem;
        if (nativeParticle != null)
        {
            var duplicate = UnityEngine.Object.Instantiate(nativeParticle.gameObject);
            duplicate.name = "Lamplighter Native Lantern Corona";
            duplicate.transform.SetParent(root.transform, false);
            duplicate.transform.localPosition = Vector3.zero;
            duplicate.transform.localRotation = Quaternion.identity;
            // Scaled 14 times. The Hierarchy scaling mode set below is what makes each particle
            // system in the copy follow this scale.
            duplicate.transform.localScale = Vector3.one * 14f;
            // The copy is a clone of live equipment, so its colliders and scripts are removed, and
            // only particle renderers are kept so that solid lantern parts do not appear.
            StripCollisionAndLogic(duplicate);
            KeepOnlyParticleRenderers(duplicate);
            foreach (ParticleSystem particle in duplicate.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Each particle's start color is picked between the light color moved 35% toward
                // white and the plain light color; for red (1,0,0) that range is (1,0.35,0.35) to
                // (1,0,0).
                main.startColor = new ParticleSystem.MinMaxGradient(
                    Color.Lerp(profile.LightColor, Color.white, 0.35f),
                    profile.LightColor
                );
                // Each system and its object is switched on and played explicitly, since the clone
                // keeps whatever active and playing state its source had.
                particle.gameObject.SetActive(true);
                particle.Play(true);
            }
            duplicate.SetActive(true);
        }
        if (profile.Element != LanternElement.Ethereal)
        {
            CreateBeaconEye(root.transform, profile.LightColor);
            CreateBeaconBeams(root.transform, profile.LightColor);
        }

        var light = root.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = profile.LightColor;
        light.range = 15f;
        // Ethereal beacons lack the eye and beams, and their light is slightly dimmer.
        light.intensity = profile.Element == LanternElement.Ethereal ? 1.9f : 2.1f;
        light.shadows = LightShadows.None;
        return root;
    }

    /// <summary>
    /// Stacks two stationary billboard layers on the beacon: a larger, paler halo and a smaller
    /// core pushed 82% toward white. The material is taken from the bolt, flame or ethereal field,
    /// in that order. With none set, no eye is drawn.
    /// </summary>
    private void CreateBeaconEye(Transform parent, Color color)
    {
        Material material = _boltParticleMaterial ?? _flameParticleMaterial ?? _etherealParticleMaterial;
        if (parent == null || material == null)
            return;

        // For orange (1,0.5,0) the halo color is (1,0.64,0.28) and the core color is
        // (1,0.91,0.82).
        CreateBeaconEyeLayer(
            parent,
            "Lamplighter Beacon Eye Halo",
            material,
            Color.Lerp(color, Color.white, 0.28f),
            3.2f,
            4.2f,
            0.72f
        );
        CreateBeaconEyeLayer(
            parent,
            "Lamplighter Beacon Eye Core",
            material,
            Color.Lerp(color, Color.white, 0.82f),
            1.25f,
            1.8f,
            0.95f
        );
    }

    /// <summary>
    /// Creates one looping, motionless particle layer under parent. With the shape disabled and a
    /// start speed of 0, every particle sits at the parent's origin. Emitting 1.8 per second with
    /// lifetimes of 1.1 to 1.45 s keeps about two or three particles alive, and maxParticles of 3
    /// caps the overlap. peakAlpha serves as both the start alpha and the top of the fade gradient.
    /// </summary>
    private static void CreateBeaconEyeLayer(
        Transform parent,
        string name,
        Material material,
        Color color,
        float minimumSize,
        float maximumSize,
        float peakAlpha)
    {
        GameObject eyeObject = new(name);
        eyeObject.transform.SetParent(parent, false);
        var particle = eyeObject.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.45f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(minimumSize, maximumSize);
        main.startColor = new Color(color.r, color.g, color.b, peakAlpha);
        main.maxParticles = 3;
        // Local simulation keeps the particles on the beacon if the root moves.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = particle.emission;
        emission.rateOverTime = 1.8f;

        var shape = particle.shape;
        shape.enabled = false;

        var size = particle.sizeOverLifetime;
        size.enabled = true;
        // Size swells from 78% to full size at 42% of the lifetime and settles back to 82%.
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.78f),
                new Keyframe(0.42f, 1f),
                new Keyframe(1f, 0.82f)
            )
        );

        var colorOverLifetime = particle.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new();
        // Alpha rises from 0 to peakAlpha in the first 18% of life and eases to 82% of it by 72%.
        // It then falls back to 0, so each particle appears and disappears gradually.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(color, 0f),
                new GradientColorKey(Color.Lerp(color, Color.white, 0.35f), 0.5f),
                new GradientColorKey(color, 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(peakAlpha, 0.18f),
                new GradientAlphaKey(peakAlpha * 0.82f, 0.72f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        colorOverLifetime.color = gradient;
        var renderer = eyeObject.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            // A new Material copy per renderer keeps later changes to this renderer from touching
            // the shared field.
            renderer.material = new Material(material);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
        }
        particle.Play();
    }

    /// <summary>
    /// Returns an untracked projectile visual at position. It gets stretched particles when a bolt
    /// material exists, a trail when the ethereal trail material exists, and always a short-range
    /// light. The caller moves and destroys it; Tick never sees it.
    /// </summary>
    internal GameObject CreateBolt(Vector3 position, Color color)
    {
        GameObject bolt = new("Lamplighter Beacon Bolt");
        bolt.transform.position = position;
        if (_boltParticleMaterial != null)
        {
            var particle = bolt.AddComponent<ParticleSystem>();
            var main = particle.main;
            main.loop = true;
            // A 0.18 s lifetime at 18 per second keeps about three particles alive, under the cap
            // of 5, so the bolt stays a tight core.
            main.startLifetime = 0.18f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(4.25f, 6f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(color, Color.white, 0.55f),
                new Color(color.r, color.g, color.b, 0.55f)
            );
            main.maxParticles = 5;
            // Local simulation locks the particles to the bolt as the caller moves it; the trail
            // below is what shows the path.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = particle.emission;
            emission.rateOverTime = 18f;
            var colorOverLifetime = particle.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.Lerp(color, Color.white, 0.45f), 0f),
                    new GradientColorKey(color, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            colorOverLifetime.color = gradient;
            var renderer = bolt.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = new Material(_boltParticleMaterial);
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.05f;
                renderer.lengthScale = 1.8f;
            }
            particle.Play();
        }

        var light = bolt.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 4.8f;
        light.intensity = 1.65f;
        // The trail depends only on the ethereal trail material, so a bolt can have a trail
        // without particles or particles without a trail.
        if (_etherealTrailMaterial != null)
        {
            var trail = bolt.AddComponent<TrailRenderer>();
            trail.time = 0.3f;
            trail.minVertexDistance = 0.045f;
            trail.startWidth = 0.6f;
            trail.endWidth = 0.045f;
            trail.startColor = Color.Lerp(color, Color.white, 0.3f);
            // An end alpha of 0 fades the tail fully out over the 0.3 s trail time.
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.material = new Material(_etherealTrailMaterial);
        }

        return bolt;
    }

    /// <summary>
    /// Sprays stretched streaks outward from a small sphere on the beacon, using the flame material
    /// or else the ethereal one. With neither set, nothing is added.
    /// </summary>
    private void CreateBeaconBeams(Transform parent, Color color)
    {
        Material material = _flameParticleMaterial ?? _etherealParticleMaterial;
        if (parent == null || material == null)
            return;

        GameObject beams = new("Lamplighter Elemental Beacon Beams");
        beams.transform.SetParent(parent, false);
        var particle = beams.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.55f, 1.35f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.35f, 2.2f);
        // The first bound is the color moved 82% toward white and the second is the plain color.
        // Both have alpha forced to 1, so only the alpha gradient below controls fading.
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(Color.Lerp(color, Color.white, 0.82f).r, Color.Lerp(color, Color.white, 0.82f).g, Color.Lerp(color, Color.white, 0.82f).b, 1f),
            new Color(color.r, color.g, color.b, 1f)
        );
        // At 50 per second with lifetimes up to 1.3 s, up to 65 particles live at once, which fits
        // under the cap of 68.
        main.maxParticles = 68;
        var emission = particle.emission;
        emission.rateOverTime = 50f;
        var shape = particle.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.22f;
        var velocity = particle.velocityOverLifetime;
        velocity.enabled = true;
        // Radial velocity of 2 to 4.4 adds outward speed on top of the start speed. Together with
        // the stretch renderer, this makes the particles read as beams.
        velocity.radial = new ParticleSystem.MinMaxCurve(2f, 4.4f);
        var size = particle.sizeOverLifetime;
        size.enabled = true;
        // Each streak grows from 20% to full size in the first 18% of life and shrinks to nothing
        // by the end.
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.2f),
                new Keyframe(0.18f, 1f),
                new Keyframe(1f, 0f)
            )
        );
        var colorOverLifetime = particle.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(color, 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.82f, 0.12f),
                new GradientAlphaKey(0.58f, 0.58f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        colorOverLifetime.color = gradient;
        var renderer = beams.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.material = new Material(material);
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.18f;
            renderer.lengthScale = 3.15f;
        }
        particle.Play();
    }


    /// <summary>
    /// Keeps at most one guiding visual per owner through this method. It extends the expiry when
    /// the same lantern's visual still exists, tears the visual down when the profile has no
    /// equipment, and otherwise rebuilds it. The caller must call again before refreshDuration runs
    /// out, or Tick removes the visual.
    /// </summary>
    internal void RefreshGuidingLightVisual(Character owner, LanternProfile profile, float refreshDuration)
    {
        if (owner == null)
            return;

        // Only the first entry for this owner is considered.
        GuidingVisual existing = null;
        foreach (GuidingVisual visual in _guidingVisuals)
        {
            if (visual.Owner == owner)
            {
                existing = visual;
                break;
            }
        }

        Equipment lantern = profile?.Equipment;
        if (lantern == null)
        {
            RemoveGuidingVisual(existing);
            return;
        }

        // Root uses Unity's overloaded null check, so a root destroyed elsewhere counts as gone
        // and leads to a rebuild.
        if (existing != null && existing.Lantern == lantern && existing.Root != null)
        {
            existing.ExpiresAt = Time.time + refreshDuration;
            return;
        }

        // A changed lantern or a destroyed root lands here; the old entry is destroyed before the
        // new one is built.
        RemoveGuidingVisual(existing);
        GuidingVisual created = CreateGuidingVisual(owner, profile);
        // Creation returns null when neither the ethereal nor the flame material is set. Nothing
        // is tracked in that case, and the next refresh tries again.
        if (created != null)
        {
            created.ExpiresAt = Time.time + refreshDuration;
            _guidingVisuals.Add(created);
        }
    }

    /// <summary>
    /// Builds a root under the owner holding two particle systems: warm dust rising in a ring just
    /// above the owner's origin, and small blue-tinted wisps circling the lantern. It expects
    /// profile.Equipment to be non-null, which RefreshGuidingLightVisual checks. The caller sets
    /// the returned entry's ExpiresAt.
    /// </summary>
    private GuidingVisual CreateGuidingVisual(Character owner, LanternProfile profile)
    {
        // Both systems use the same material: ethereal if set, else flame.
        Material dustMaterial = _etherealParticleMaterial ?? _flameParticleMaterial;
        Material wispMaterial = _etherealParticleMaterial ?? _flameParticleMaterial;
        if (dustMaterial == null || wispMaterial == null)
            return null;

        var visual = profile.Equipment.LoadedVisual as ItemLanternVisual;
        // The anchor is chosen in this order: the lantern's particle system, then the loaded
        // visual, then the owner itself.
        Transform anchor = visual != null && visual.ParticleSystem != null
            ? visual.ParticleSystem.transform
            : profile.Equipment.LoadedVisual != null
                ? profile.Equipment.LoadedVisual.transform
                : owner.transform;

        GameObject root = new("Lamplighter Guiding Light VFX");
        root.transform.SetParent(owner.transform, false);

        GameObject dust = new("Lamplighter Guiding Dust");
        dust.transform.SetParent(root.transform, false);
        dust.transform.localPosition = Vector3.up * 0.16f;
        var dustSystem = dust.AddComponent<ParticleSystem>();
        var dustMain = dustSystem.main;
        dustMain.loop = true;
        dustMain.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.55f);
        dustMain.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.62f);
        dustMain.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.38f);
        dustMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.92f, 0.76f, 0.48f, 0.72f),
            new Color(0.56f, 0.39f, 0.2f, 0.46f)
        );
        dustMain.maxParticles = 48;

        var dustEmission = dustSystem.emission;
        dustEmission.rateOverTime = 27f;

        var dustShape = dustSystem.shape;
        dustShape.shapeType = ParticleSystemShapeType.Circle;
        dustShape.radius = 0.74f;
        dustShape.rotation = new Vector3(90f, 0f, 0f);

        var dustVelocity = dustSystem.velocityOverLifetime;
        dustVelocity.enabled = true;
        // An upward speed of 0.28 to 0.72 and a small random orbit about Y make the dust drift up
        // and swirl either way.
        dustVelocity.y = new ParticleSystem.MinMaxCurve(0.28f, 0.72f);
        dustVelocity.orbitalY = new ParticleSystem.MinMaxCurve(-0.32f, 0.32f);

        var dustColor = dustSystem.colorOverLifetime;
        dustColor.enabled = true;
        Gradient dustGradient = new();
        dustGradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.72f, 0.61f, 0.43f), 0f),
                new GradientColorKey(new Color(0.38f, 0.3f, 0.22f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.72f, 0.2f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        dustColor.color = dustGradient;
        var dustRenderer = dust.GetComponent<ParticleSystemRenderer>();
        if (dustRenderer != null)
        {
            dustRenderer.material = new Material(dustMaterial);
            dustRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        }
        dustSystem.Play();

        GameObject wisps = new("Lamplighter Guiding Wisps");
        wisps.transform.SetParent(root.transform, false);
        // Under the owner-parented root the wisps would only follow the owner. Tick therefore
        // finds this child by its exact name and moves it to the anchor every frame, so renaming
        // it stops the wisps from following the lantern.
        wisps.transform.position = anchor.position;
        var wispSystem = wisps.AddComponent<ParticleSystem>();
        var wispMain = wispSystem.main;
        wispMain.loop = true;
        wispMain.startLifetime = new ParticleSystem.MinMaxCurve(1.15f, 1.85f);
        wispMain.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.06f);
        wispMain.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.15f);
        wispMain.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        // Start colors range from pale blue to the light color blended 58% toward a sky blue,
        // which keeps every lantern color bluish here.
        wispMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.76f, 0.9f, 1f, 0.9f),
            Color.Lerp(profile.LightColor, new Color(0.42f, 0.7f, 1f, 0.9f), 0.58f)
        );
        // Nine per second with lifetimes up to 1.85 s gives about 17 live wisps, just under the
        // cap of 18.
        wispMain.maxParticles = 18;
        wispMain.simulationSpace = ParticleSystemSimulationSpace.Local;

        var wispEmission = wispSystem.emission;
        wispEmission.rateOverTime = 9f;

        var wispShape = wispSystem.shape;
        wispShape.shapeType = ParticleSystemShapeType.Circle;
        wispShape.radius = 0.21f;
        wispShape.rotation = new Vector3(90f, 0f, 0f);

        var wispVelocity = wispSystem.velocityOverLifetime;
        wispVelocity.enabled = true;
        wispVelocity.y = new ParticleSystem.MinMaxCurve(-0.035f, 0.055f);
        // An orbital speed of 1.1 to 1.7 about Y makes the wisps circle. The tiny vertical, radial
        // and noise terms only add wobble.
        wispVelocity.orbitalY = new ParticleSystem.MinMaxCurve(1.1f, 1.7f);
        wispVelocity.radial = new ParticleSystem.MinMaxCurve(-0.025f, 0.025f);

        var wispNoise = wispSystem.noise;
        wispNoise.enabled = true;
        wispNoise.strength = 0.055f;
        wispNoise.frequency = 0.9f;

        var wispColor = wispSystem.colorOverLifetime;
        wispColor.enabled = true;
        Gradient wispGradient = new();
        wispGradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(
                    Color.Lerp(profile.LightColor, new Color(0.36f, 0.62f, 1f), 0.48f),
                    1f
                )
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.9f, 0.18f),
                new GradientAlphaKey(0.72f, 0.72f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        wispColor.color = wispGradient;
        var wispRenderer = wisps.GetComponent<ParticleSystemRenderer>();
        if (wispRenderer != null)
        {
            wispRenderer.material = new Material(wispMaterial);
            wispRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        }
        wispSystem.Play();

        return new GuidingVisual
        {
            Owner = owner,
            Lantern = profile.Equipment,
            Root = root,
            LanternAnchor = anchor
        };
    }

    /// <summary>
    /// Destroys the visual's root and drops the entry from the list. Null is ignored, so callers
    /// can pass a lookup result directly. Tick calls this while walking the list backward, which
    /// keeps its index valid.
    /// </summary>
    private void RemoveGuidingVisual(GuidingVisual visual)
    {
        if (visual == null)
            return;
        if (visual.Root != null)
            UnityEngine.Object.Destroy(visual.Root);
        _guidingVisuals.Remove(visual);
    }

    /// <summary>
    /// Places a warm burst at the lantern when possible, else at the owner's center, or at the
    /// world origin when owner is null, then adds sparks there. The burst is tracked as a pulse and
    /// does not depend on the owner, while the sparks need one.
    /// </summary>
    internal void CreateFlash(Character owner, LanternProfile profile)
    {
        Vector3 position = owner == null ? Vector3.zero : owner.CenterPosition;
        var visual = profile?.Equipment == null ? null : profile.Equipment.LoadedVisual as ItemLanternVisual;
        if (visual != null && visual.ParticleSystem != null)
            position = visual.ParticleSystem.transform.position;
        else if (profile?.Equipment != null && profile.Equipment.LoadedVisual != null)
            position = profile.Equipment.LoadedVisual.transform.position;
        // Scale 2.4 gives a light range of max(3, 2.4 × 3.4) = 8.16. Without the native template,
        // it gives a sphere that grows to 2.4 × 2.2 = 5.28.
        CreateNativeBurst(
            position,
            2.4f,
            new Color(1f, 0.92f, 0.72f),
            "Lamplighter Dazzling Flash",
            12f
        );
        CreateDazzlingSparks(owner, position);
    }

    /// <summary>
    /// Fires one burst of 46 fast, stretched sparks in world space, so they do not follow the
    /// owner. The object is tracked as an attachment with no anchor or spin. It is destroyed after
    /// 1.1 s, well after the longest 0.58 s spark has died, or sooner if the owner dies.
    /// </summary>
    private void CreateDazzlingSparks(Character owner, Vector3 position)
    {
        Material sparkMaterial = _flameParticleMaterial ?? _etherealParticleMaterial;
        if (owner == null || sparkMaterial == null)
            return;

        GameObject sparks = new("Lamplighter Dazzling Ethereal Sparks");
        sparks.transform.position = position;
        var particle = sparks.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = false;
        main.duration = 0.28f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.58f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3.2f, 7.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.11f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.white,
            new Color(0.62f, 0.82f, 1f, 0.9f)
        );
        main.maxParticles = 52;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = particle.emission;
        // Continuous emission is off, so the burst below is the only source of particles.
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)46) });
        var shape = particle.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.075f;
        var noise = particle.noise;
        noise.enabled = true;
        noise.strength = 0.22f;
        noise.frequency = 2.2f;
        var colorOverLifetime = particle.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(0.5f, 0.72f, 1f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.8f, 0.45f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        colorOverLifetime.color = gradient;
        var renderer = sparks.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.material = new Material(sparkMaterial);
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.12f;
            renderer.lengthScale = 2.1f;
        }
        particle.Play();
        _attachments.Add(
            new TimedAttachment
            {
                Object = sparks,
                Owner = owner,
                ExpiresAt = Time.time + 1.1f
            }
        );
    }

    /// <summary>
    /// A small burst: scale 0.2 gives a light range of max(3, 0.68) = 3 and a fallback sphere
    /// growing to max(1, 0.44) = 1, with a peak light intensity of 1.5.
    /// </summary>
    internal void CreateImpact(Vector3 position, Color color) =>
        CreateNativeBurst(position, 0.2f, color, "Lamplighter Beacon Impact", 1.5f);

    /// <summary>
    /// Hands off to the second flame controller whenever it is ready. Otherwise it builds a
    /// fallback jet of stretched flame particles shot forward from the lantern, and the brilliant
    /// flag raises speed, emission, cone angle and streak length. Without an owner, a profile and
    /// the flame material, nothing is created.
    /// </summary>
    internal void CreateLanternFlame(Character owner, LanternProfile profile, bool brilliant)
    {
        if (_lanternFlameVfx.IsReady)
        {
            _lanternFlameVfx.Create(owner, profile, brilliant);
            return;
        }

        if (owner == null || profile == null || _flameParticleMaterial == null)
            return;

        GameObject flame = new("Lamplighter Lantern Flame VFX");
        var flameVisual = profile.Equipment == null
            ? null
            : profile.Equipment.LoadedVisual as ItemLanternVisual;
        Transform anchor = flameVisual != null && flameVisual.ParticleSystem != null
            ? flameVisual.ParticleSystem.transform
            : profile.Equipment != null && profile.Equipment.LoadedVisual != null
                ? profile.Equipment.LoadedVisual.transform
                : owner.transform;
        flame.transform.position = anchor.position;
        // Pointing the emitter along the owner's forward makes the cone jet forward, and Tick
        // keeps it aimed that way while the effect lives.
        flame.transform.rotation = Quaternion.LookRotation(owner.transform.forward, owner.transform.up);
        var particle = flame.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = true;
        main.duration = 2.5f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.52f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(
            brilliant ? 9.5f : 7.2f,
            brilliant ? 12f : 9.5f
        );
        main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.34f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.Lerp(profile.LightColor, Color.white, 0.72f),
            Color.Lerp(profile.LightColor, new Color(1f, 0.32f, 0.04f), 0.28f)
        );
        // At up to 54 per second with a 0.7 s lifetime, about 38 particles live at once, far below
        // the cap of 130.
        main.maxParticles = 130;
        // World simulation leaves emitted flame behind as the emitter moves, so turning sweeps a
        // visible arc.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = particle.emission;
        emission.rateOverTime = brilliant ? 54f : 42f;
        var shape = particle.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = brilliant ? 8f : 6f;
        shape.radius = 0.025f;
        shape.length = 0.08f;
        var size = particle.sizeOverLifetime;
        size.enabled = true;
        AnimationCurve flameCurve = new(
            new Keyframe(0f, 0.25f),
            new Keyframe(0.18f, 1f),
            new Keyframe(1f, 0.1f)
        );
        size.size = new ParticleSystem.MinMaxCurve(1f, flameCurve);
        var color = particle.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(profile.LightColor, 0.35f),
                new GradientColorKey(Color.Lerp(profile.LightColor, Color.black, 0.45f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(0.8f, 0.7f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        color.color = gradient;
        var renderer = flame.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.material = new Material(_flameParticleMaterial);
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = brilliant ? 0.1f : 0.08f;
            renderer.lengthScale = brilliant ? 2.4f : 2f;
            renderer.pivot = new Vector3(-0.46f, 0f, 0f);
        }
        particle.Play();
        // The entry carries the anchor and FaceOwnerForward, so Tick moves the flame to the
        // lantern and re-aims it each frame. It is destroyed 2.65 s later, or at once when the
        // owner dies.
        _attachments.Add(
            new TimedAttachment
            {
                Object = flame,
                Owner = owner,
                Anchor = anchor,
                ExpiresAt = Time.time + 2.65f,
                RotationSpeed = 0f,
                FaceOwnerForward = true
            }
        );
    }

    /// <summary>
    /// Puts a soft rising flame on the lantern's particle system, or on the owner when there is
    /// none, for 2.5 s. Unlike CreateLanternFlame, it skips the loaded-visual fallback and the
    /// second flame controller. It is parented to the anchor rather than tracked through Anchor. If
    /// the anchor is destroyed the child goes with it, and Tick then drops the entry.
    /// </summary>
    internal void CreateKindlingFlame(Character owner, LanternProfile profile)
    {
        if (owner == null || profile == null || _flameParticleMaterial == null)
            return;

        var kindlingVisual = profile.Equipment == null
            ? null
            : profile.Equipment.LoadedVisual as ItemLanternVisual;
        Transform anchor = kindlingVisual != null && kindlingVisual.ParticleSystem != null
            ? kindlingVisual.ParticleSystem.transform
            : owner.transform;
        GameObject root = new("Lamplighter Arcane Kindling VFX");
        root.transform.SetParent(anchor, false);

        var particle = root.AddComponent<ParticleSystem>();
        var main = particle.main;
        main.loop = true;
        main.duration = 2.4f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.85f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.32f);
        main.startColor = new ParticleSystem.MinMaxGradient(Color.white, profile.LightColor);
        main.maxParticles = 34;

        var emission = particle.emission;
        // Eighteen per second at lifetimes up to 0.9 s keeps about 16 particles, well under 34.
        emission.rateOverTime = 18f;

        var shape = particle.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 14f;
        shape.radius = 0.12f;

        var velocity = particle.velocityOverLifetime;
        velocity.enabled = true;
        // Extra upward velocity on top of the cone's start speed makes the sparks climb.
        velocity.y = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);

        var renderer = root.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.material = new Material(_flameParticleMaterial);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
        }
        particle.Play();
        _attachments.Add(
            new TimedAttachment
            {
                Object = root,
                Owner = owner,
                ExpiresAt = Time.time + 2.5f
            }
        );
    }

    /// <summary>
    /// Puts a swirling violet aura and a dim purple light 0.9 units up on the owner for duration
    /// seconds. Particles appear only when the ethereal material is set, but the light is always
    /// added. A duration of zero or less expires on the next Tick.
    /// </summary>
    internal void CreateShadowAura(Character owner, float duration)
    {
        if (owner == null)
            return;

        GameObject aura = new("Lamplighter Shadow Essence Aura");
        aura.transform.SetParent(owner.transform, false);
        aura.transform.localPosition = Vector3.up * 0.9f;

        if (_etherealParticleMaterial != null)
        {
            var particle = aura.AddComponent<ParticleSystem>();
            var main = particle.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.18f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.34f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.9f, 1f, 0.9f),
                new Color(0.45f, 0.16f, 0.9f, 0.65f)
            );
            main.maxParticles = 42;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = particle.emission;
            emission.rateOverTime = 24f;

            var shape = particle.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.78f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var velocity = particle.velocityOverLifetime;
            velocity.enabled = true;
            // An orbit about Y plus a slight inward radial pull keeps the ring turning and drawing
            // in.
            velocity.orbitalY = 0.9f;
            velocity.radial = -0.08f;

            var color = particle.colorOverLifetime;
            color.enabled = true;
            Gradient shadow = new();
            shadow.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.65f, 0.9f, 1f), 0f),
                    new GradientColorKey(new Color(0.45f, 0.1f, 0.9f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.2f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            color.color = shadow;
            var renderer = aura.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = new Material(_etherealParticleMaterial);
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            particle.Play();
        }

        var light = aura.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.33f, 0.08f, 0.55f);
        light.range = 2.8f;
        light.intensity = 0.8f;
        // RotationSpeed 35 makes Tick spin the whole aura about its local up at 35 degrees per
        // second.
        _attachments.Add(
            new TimedAttachment
            {
                Object = aura,
                Owner = owner,
                ExpiresAt = Time.time + duration,
                RotationSpeed = 35f
            }
        );
    }

    /// <summary>
    /// Recolors a character into a near-black silhouette with a violet glow, changing its materials
    /// and particle start colors and adding a point light. Nothing is tracked, and each call adds
    /// another Light.
    /// </summary>
    internal void StyleBoundShadow(Character shadow)
    {
        if (shadow == null)
            return;

        Color wraith = new(0.025f, 0.008f, 0.045f, 1f);
        foreach (Renderer renderer in shadow.GetComponentsInChildren<Renderer>(true))
        {
            // Reading renderer.materials yields per-renderer instances, so the recolor affects
            // only this character and not other users of the same material assets.
            foreach (Material material in renderer.materials)
            {
                if (material == null)
                    continue;
                if (material.HasProperty("_Color")) material.color = wraith;
                if (material.HasProperty("_EmissionColor"))
                {
                    // The _EMISSION keyword has to be on for the emission color to show on shaders
                    // that use it.
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.08f, 0.01f, 0.14f));
                }
            }
        }
        foreach (ParticleSystem particle in shadow.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.03f, 0f, 0.05f, 0.75f),
                new Color(0.24f, 0.02f, 0.38f, 0.9f)
            );
        }
        var light = shadow.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.25f, 0.03f, 0.42f);
        light.range = 3.5f;
        light.intensity = 0.65f;
    }

    /// <summary>
    /// Call once per frame with the current Time.time, since every ExpiresAt was set from
    /// Time.time. The controller is advanced first, then guiding visuals, attachments and pulses in
    /// that order. Each list is walked from the end, so removing the current entry does not skip
    /// the next one.
    /// </summary>
    internal void Tick(float now)
    {
        _lanternFlameVfx.Tick(now);

        for (int i = _guidingVisuals.Count - 1; i >= 0; i--)
        {
            GuidingVisual visual = _guidingVisuals[i];
            // A visual is dropped when its owner is gone or dead, its root or lantern anchor has
            // been destroyed, or its time is up.
            bool shouldRemove =
                visual.Owner == null ||
                visual.Owner.IsDead ||
                visual.Root == null ||
                visual.LanternAnchor == null ||
                now >= visual.ExpiresAt;

            if (shouldRemove)
            {
                RemoveGuidingVisual(visual);
                continue;
            }

            // The child is looked up by name each frame because GuidingVisual keeps no reference
            // to the wisps.
            Transform wisps = visual.Root.transform.Find("Lamplighter Guiding Wisps");
            if (wisps != null)
                wisps.position = visual.LanternAnchor.position;
        }

        for (int i = _attachments.Count - 1; i >= 0; i--)
        {
            var attachment = _attachments[i];
            // Expired, orphaned or dead-owner attachments are removed here, and Destroy is skipped
            // when the object is already gone.
            if (attachment.Object == null || attachment.Owner == null || attachment.Owner.IsDead ||
                now >= attachment.ExpiresAt)
            {
                if (attachment.Object != null) UnityEngine.Object.Destroy(attachment.Object);
                _attachments.RemoveAt(i);
                continue;
            }
            // Only attachments given an Anchor are snapped to it; parented ones move with their
            // parent.
            if (attachment.Anchor != null)
                attachment.Object.transform.position = attachment.Anchor.position;
            if (attachment.FaceOwnerForward)
            {
                Vector3 facing = attachment.Owner.transform.forward;
                // The square-magnitude check avoids building a look rotation from a zero vector.
                if (facing.sqrMagnitude > 0.001f)
                    attachment.Object.transform.rotation = Quaternion.LookRotation(
                        facing,
                        attachment.Owner.transform.up
                    );
            }
            // Spin runs for every attachment and does nothing when RotationSpeed is 0. It is timed
            // by Time.deltaTime, not by now.
            attachment.Object.transform.Rotate(
                Vector3.up,
                attachment.RotationSpeed * Time.deltaTime,
                Space.Self
            );
        }

        for (int i = _pulses.Count - 1; i >= 0; i--)
        {
            PulseEffect pulse = _pulses[i];
            if (pulse.Object == null || now >= pulse.ExpiresAt)
            {
                if (pulse.Object != null) UnityEngine.Object.Destroy(pulse.Object);
                _pulses.RemoveAt(i);
                continue;
            }
            // Progress is clamped to 0..1. For a pulse started at 10.00 that expires at 10.35, a
            // now of 10.175 gives 0.5, so the scale is halfway and the light is at half its peak.
            float progress = Mathf.InverseLerp(pulse.StartedAt, pulse.ExpiresAt, now);
            pulse.Object.transform.localScale = Vector3.Lerp(
                pulse.StartScale,
                pulse.EndScale,
                progress
            );
            // Pulses without a light only scale.
            if (pulse.Light != null)
                pulse.Light.intensity = Mathf.Lerp(pulse.PeakIntensity, 0f, progress);
        }
    }

    /// <summary>
    /// Makes a one-shot burst at position: a copy of the native explosion particles when the
    /// template is found, else an emissive sphere that swells over 0.35 s. Either way, a point
    /// light on the root fades from peakIntensity to zero. The root is tracked as a pulse, so Tick
    /// destroys it along with its children.
    /// </summary>
    private void CreateNativeBurst(
        Vector3 position,
        float scale,
        Color tint,
        string name,
        float peakIntensity)
    {
        GameObject root = new(name);
        root.transform.position = position;
        ParticleSystem source = ResolveNativeBurstSource();
        // Duration starts at 1.25 s and grows to the longest child's duration plus its longest
        // start lifetime, and the pulse then clamps it to 0.5..2.5 s. A child with duration 1 and
        // lifetime up to 2 gives 3, which is clamped to 2.5.
        float duration = 1.25f;
        if (source != null)
        {
            GameObject duplicate = UnityEngine.Object.Instantiate(source.gameObject);
            duplicate.name = name + " Native VFX";
            duplicate.transform.SetParent(root.transform, false);
            duplicate.transform.localPosition = Vector3.zero;
            duplicate.transform.localRotation = Quaternion.identity;
            duplicate.transform.localScale = Vector3.one * scale;
            StripCollisionAndLogic(duplicate);
            // The copy keeps the template's active state, so it is switched on explicitly after
            // its scripts and colliders are stripped.
            duplicate.SetActive(true);
            foreach (ParticleSystem particle in duplicate.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                // Looping is turned off so each system plays once.
                main.loop = false;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    Color.Lerp(tint, Color.white, 0.35f),
                    tint
                );
                // constantMax is the upper bound of the start lifetime, used as the worst case.
                duration = Mathf.Max(duration, main.duration + main.startLifetime.constantMax);
                particle.gameObject.SetActive(true);
                particle.Play(true);
            }
        }
        else
        {
            // The sphere gets its own pulse entry with no light. Because it is a child of root, it
            // is also destroyed if the root's pulse ends first.
            GameObject pulse = CreateEmissiveSphere(root.transform, name + " Pulse", tint, 0.2f);
            pulse.transform.localScale = Vector3.one * 0.2f;
            _pulses.Add(new PulseEffect
            {
                Object = pulse,
                Light = null,
                StartedAt = Time.time,
                ExpiresAt = Time.time + 0.35f,
                StartScale = Vector3.one * 0.2f,
                EndScale = Vector3.one * Mathf.Max(1f, scale * 2.2f),
                PeakIntensity = 0f
            });
        }

        var point = root.AddComponent<Light>();
        point.type = LightType.Point;
        point.color = tint;
        // Range grows with scale but never falls below 3.
        point.range = Mathf.Max(3f, scale * 3.4f);
        point.intensity = peakIntensity;
        point.shadows = LightShadows.None;
        _pulses.Add(new PulseEffect
        {
            Object = root,
            Light = point,
            StartedAt = Time.time,
            ExpiresAt = Time.time + Mathf.Clamp(duration, 0.5f, 2.5f),
            StartScale = Vector3.one,
            EndScale = Vector3.one,
            PeakIntensity = peakIntensity
        });
    }

    /// <summary>
    /// Searches the ShootBlast components of the item prefab with id 8100130 and caches the first
    /// particle system found on an ExplosionFX child of a base blast. It returns null when the
    /// prefab manager, the prefab or such a child is missing. A null result is not cached, so later
    /// calls search again.
    /// </summary>
    private ParticleSystem ResolveNativeBurstSource()
    {
        if (_nativeBurstSource != null)
            return _nativeBurstSource;

        ResourcesPrefabManager manager = ResourcesPrefabManager.Instance;
        Item prefab = manager == null ? null : manager.GetItemPrefab(8100130);
        if (prefab == null)
            return null;
        foreach (ShootBlast blast in prefab.GetComponentsInChildren<ShootBlast>(true))
        {
            Blast baseBlast = blast == null ? null : blast.BaseBlast;
            if (baseBlast == null)
                continue;
            Transform explosion = baseBlast.transform.Find("ExplosionFX");
            ParticleSystem particle = explosion == null
                ? null
                : explosion.GetComponent<ParticleSystem>();
            if (particle != null)
            {
                _nativeBurstSource = particle;
                break;
            }
        }
        return _nativeBurstSource;
    }

    /// <summary>
    /// Creates a collider-free sphere primitive under parent with a Standard material. Its albedo
    /// is the color darkened to 35% and its emission is the color times 2.4; for (1, 0.92, 0.72)
    /// the albedo is about (0.35, 0.32, 0.25). If the Standard shader is not found, the sphere
    /// keeps its default material.
    /// </summary>
    private static GameObject CreateEmissiveSphere(
        Transform parent,
        string name,
        Color color,
        float diameter)
    {
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere.name = name;
        sphere.transform.SetParent(parent, false);
        sphere.transform.localScale = Vector3.one * diameter;
        Collider collider = sphere.GetComponent<Collider>();
        // Removing the collider keeps the effect out of physics.
        if (collider != null) UnityEngine.Object.Destroy(collider);
        Renderer renderer = sphere.GetComponent<Renderer>();
        Shader shader = Shader.Find("Standard");
        if (renderer != null && shader != null)
        {
            Material material = new(shader);
            Color ambientColor = Color.Lerp(color, Color.black, 0.65f);
            material.color = ambientColor;
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 2.4f);
            }
            renderer.material = material;
        }
        return sphere;
    }

    /// <summary>
    /// Returns the first additive-style particle shader that Shader.Find locates, trying the names
    /// in this order. Failing that, it uses the shader on the native burst template's material, and
    /// returns null when neither exists. Every texture setter calls this, so with no shader they
    /// build no new material.
    /// </summary>
    private Shader ResolveParticleShader()
    {
        Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Additive")
            ?? Shader.Find("Mobile/Particles/Additive")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Unlit/Transparent");
        if (shader != null)
            return shader;
        ParticleSystem source = ResolveNativeBurstSource();
        ParticleSystemRenderer renderer = source == null
            ? null
            : source.GetComponent<ParticleSystemRenderer>();
        return renderer == null || renderer.sharedMaterial == null
            ? null
            : renderer.sharedMaterial.shader;
    }

    /// <summary>
    /// Prefers alpha-blended particle shaders and falls back to the additive chain, so it returns
    /// null only when ResolveParticleShader does.
    /// </summary>
    private Shader ResolveAlphaParticleShader() =>
        Shader.Find("Legacy Shaders/Particles/Alpha Blended")
        ?? Shader.Find("Particles/Standard Unlit")
        ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")
        ?? ResolveParticleShader();

    /// <summary>
    /// Removes colliders and every script component from a cloned hierarchy. Destroy takes effect
    /// at the end of the frame, so the components still exist for the rest of this one.
    /// ParticleSystem is not a MonoBehaviour and survives.
    /// </summary>
    private static void StripCollisionAndLogic(GameObject root)
    {
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(collider);
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.Destroy(behaviour);
    }

    /// <summary>
    /// Destroys every renderer except particle renderers, so only the particles of a cloned lantern
    /// stay visible.
    /// </summary>
    private static void KeepOnlyParticleRenderers(GameObject root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!(renderer is ParticleSystemRenderer))
                UnityEngine.Object.Destroy(renderer);
        }
    }

    /// <summary>
    /// An effect object bound to its owner's life and a Time.time deadline. Anchor, when set, is
    /// the transform whose position Tick copies each frame. RotationSpeed is in degrees per second
    /// about the local up. FaceOwnerForward makes Tick aim the object along the owner's forward.
    /// </summary>
    private sealed class TimedAttachment
    {
        internal GameObject Object;
        internal Character Owner;
        internal Transform Anchor;
        internal float ExpiresAt;
        internal float RotationSpeed;
        internal bool FaceOwnerForward;
    }

    /// <summary>
    /// An object that Tick scales from StartScale to EndScale between StartedAt and ExpiresAt,
    /// fading its optional Light from PeakIntensity to 0, and then destroys.
    /// </summary>
    private sealed class PulseEffect
    {
        internal GameObject Object;
        internal Light Light;
        internal float StartedAt;
        internal float ExpiresAt;
        internal Vector3 StartScale;
        internal Vector3 EndScale;
        internal float PeakIntensity;
    }

    /// <summary>
    /// One owner's guiding light. Lantern is compared with the current equipment to decide between
    /// extending and rebuilding, and LanternAnchor is where Tick puts the wisps.
    /// </summary>
    private sealed class GuidingVisual
    {
        internal Character Owner;
        internal Equipment Lantern;
        internal GameObject Root;
        internal Transform LanternAnchor;
        internal float ExpiresAt;
    }
}
