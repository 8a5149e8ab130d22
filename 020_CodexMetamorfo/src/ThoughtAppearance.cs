/*
 * Builds a replacement look for a character: its mesh renderers are copied into two GiantMirror
 * copies, one moving with the owner and one detached in world space as the resting body, while the
 * originals are hidden. On the moving copy it adds three swaying rings near the head, two filigree
 * plaques at the torso and a spark particle system. Tick refreshes the copies, hides the originals
 * again, plays a rising entrance and shows as many rings as its count. Dispose restores each
 * original's forceRenderingOff. ThoughtArt loads four materials from an asset bundle and builds
 * the lines, arcs and particles; Load must run first for them to get materials.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static CodexMetamorfo.ThoughtArt;

namespace CodexMetamorfo;

internal sealed class ThoughtAppearance : IDisposable
{
    /// <summary>
    /// Private CharacterVisuals fields read by reflection; each lookup uses ?. so a missing field
    /// only disables that protection.
    /// </summary>
    static readonly System.Reflection.FieldInfo Skin = AccessTools.Field(typeof(CharacterVisuals), "m_skinMat");
    static readonly System.Reflection.FieldInfo Head = AccessTools.Field(typeof(CharacterVisuals), "m_defaultHeadVisuals");
    static readonly System.Reflection.FieldInfo Hair = AccessTools.Field(typeof(CharacterVisuals), "m_defaultHairVisuals");
    internal readonly GameObject BodyVisual;
    readonly GiantMirror moving, resting;
    readonly ThoughtPose seatedPose;
    readonly ParticleSystem dust;
    readonly Transform owner, torso;
    readonly Dictionary<Renderer, bool> masks = new Dictionary<Renderer, bool>();
    readonly ThoughtPalette palette = new ThoughtPalette();
    readonly List<ThoughtOrnament> ornaments = new List<ThoughtOrnament>();
    readonly GameObject[] marks = new GameObject[3];
    Transform inscription; bool paused; float age;

    /// <summary>
    /// The main constructor runs first with the player's renderers and bones; this body then
    /// recolours material slots on the moving copies. A null body root bone means no seated pose.
    /// </summary>
    internal ThoughtAppearance(Character player, Character body)
        : this(player.transform, Collect(player),
            player.Visuals.RootBone, body.Visuals?.RootBone,
            player.Visuals.HeadTrans, player.Visuals.TorsoTrans)
    {
        var protectedSkin = Skin?.GetValue(player.Visuals) as Material;
        var protectedHead = Head?.GetValue(player.Visuals) as ArmorVisuals;
        var protectedHair = Hair?.GetValue(player.Visuals) as ArmorVisuals;
        int whiteSkin = 0, blueHair = 0;
        // masks holds every renderer the main constructor accepted.
        foreach (var source in masks.Keys)
        {
            var copy = moving.CopyRenderer(source); if (copy == null) continue;
            // A renderer belongs to the head or hair if it is that ArmorVisuals' renderer or sits
            // under its transform.
            bool protectedHeadRenderer = protectedHead != null && (source == protectedHead.Renderer ||
                source.transform.IsChildOf(protectedHead.transform));
            bool protectedHairRenderer = protectedHair != null && (source == protectedHair.Renderer ||
                source.transform.IsChildOf(protectedHair.transform));
            var materials = source.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) continue;
                // KindFor decides per material slot; null leaves that slot as copied.
                var kind = ThoughtPalette.KindFor(materials[i].name, materials[i] == protectedSkin,
                    protectedHeadRenderer, i, protectedHairRenderer);
                if (kind == null) continue;
                palette.Apply(copy, i, kind.Value);
                // KindFor returns only Skin or a hair kind here, so every slot that is not
                // skin is counted as hair.
                if (kind.Value == ThoughtSurface.Skin) whiteSkin++; else blueHair++;
            }
        }
        Plugin.Log?.LogMessage("[PensamentoVivo] COLORS;whiteSkinSlots=" + whiteSkin +
            ";blueHairSlots=" + blueHair + ";equipment retained");
    }

    /// <summary>
    /// Without skeletons, head or chest, there is no seated pose and the halo and plaques use fixed
    /// heights above the owner.
    /// </summary>
    internal ThoughtAppearance(Transform owner, Renderer[] native)
        : this(owner, native, null, null, null, null) { }

    internal ThoughtAppearance(Transform owner, Renderer[] dressed,
        Transform realSkeleton, Transform sittingSkeleton,
        Transform head, Transform chest)
    {
        this.owner = owner;
        moving = new GiantMirror(owner, 1f);
        resting = new GiantMirror(owner, 1f);
        BodyVisual = resting.Root;
        try
        {
            moving.Root.name = "PensamentoVivo_Manifestacao";
            resting.Root.name = "PensamentoVivo_Corpo";
            foreach (var r in dressed)
            {
                if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // The original forceRenderingOff is kept so Dispose can restore it; a duplicate
                // renderer makes Add throw, which the catch turns into Dispose and rethrow.
                masks.Add(r, r.forceRenderingOff);
                moving.Add(r, r.forceRenderingOff);
                // Only enabled, active renderers go into the resting body, so hidden parts are not
                // left in the detached copy.
                if (r.enabled && r.gameObject.activeInHierarchy) resting.Add(r, r.forceRenderingOff);
            }
            // An empty copy throws; the catch below disposes what was built.
            if (moving.RendererCount == 0 || resting.RendererCount == 0)
                throw new InvalidOperationException("Native body appearance unavailable");
            moving.Tick(); resting.Tick();
            // The moving copy follows the owner with its local pose kept, while the resting copy
            // is detached but keeps its world position.
            moving.Root.transform.SetParent(owner, false);
            resting.Root.transform.SetParent(null, true);
            if (realSkeleton != null && sittingSkeleton != null)
            {
                // A seated pose that fails is logged and the static body kept; every other failure
                // aborts construction.
                try
                {
                    seatedPose = new ThoughtPose(resting, realSkeleton, sittingSkeleton);
                    seatedPose.Tick();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[PensamentoVivo] Sitting pose unavailable;static body retained: "
                        + ex.Message);
                }
            }
            var headCopy = moving.CopyTransform(head);
            torso = moving.CopyTransform(chest);

            var seal = new GameObject("AureolaSolarDeElatt");
            seal.transform.SetParent(headCopy != null ? headCopy : moving.Root.transform, false);
            // Without a head copy the halo sits 1.72 units up and 0.15 back from the owner.
            seal.transform.position = headCopy != null
                ? headCopy.position + owner.up * 0.06f - owner.forward * 0.15f
                : owner.position + owner.up * 1.72f - owner.forward * 0.15f;
            seal.transform.rotation = owner.rotation;
            for (int ring = 0; ring < 3; ring++)
            {
                var strokes = new List<Vector3[]>();
                // Radii are 0.26, 0.345 and 0.43. Each ring has two 148° arcs; for ring 1 they
                // cover 72–220° and 252–400°, leaving two 32° gaps.
                float radius = 0.26f + ring * 0.085f;
                strokes.Add(Arc(radius, ring * 60 + 12, 148, 40, false));
                strokes.Add(Arc(radius, ring * 60 + 192, 148, 40, false));
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    // Eight spokes 45° apart, turned 15° more per ring; each starts 0.018 beyond
                    // the radius and even spokes reach 0.07 out, odd ones 0.045.
                    float angle = (spoke * 45 + ring * 15) * Mathf.Deg2Rad;
                    var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                    strokes.Add(new[]{direction * (radius + 0.018f),
                        direction * (radius + (spoke % 2 == 0 ? 0.07f : 0.045f))});
                }
                var ornament = new ThoughtOrnament(seal.transform,
                    "MarcaDoPensamento_" + (ring + 1), strokes, 0.008f,
                    new Color(1, 0.8f, 0.32f, 0.9f));
                // marks keeps each ring's root so Tick can show, hide and sway it.
                ornaments.Add(ornament); marks[ring] = ornament.Root;
            }

            var insc = new GameObject("InscricoesVivas");
            insc.transform.SetParent(moving.Root.transform, false);
            inscription = insc.transform;
            foreach (float side in new[] { -1f, 1f })
            {
                var plaque = new GameObject("Inscricao_" + side);
                plaque.transform.SetParent(inscription, false);
                // The two plaques sit 0.18 units ahead of and behind the inscription centre.
                plaque.transform.localPosition = Vector3.forward * 0.18f * side;
                var strokes = new List<Vector3[]>{Arc(0.12f, 0, 360, 40, false),
                    Arc(0.16f, 30, 120, 20, false), Arc(0.16f, 210, 120, 20, false)};
                strokes.Add(new[]{new Vector3(0, 0.29f, 0), new Vector3(0.06f, 0.2f, 0),
                    new Vector3(0, 0.1f, 0), new Vector3(-0.06f, 0.2f, 0),
                    new Vector3(0, 0.29f, 0)});
                strokes.Add(new[]{new Vector3(0, -0.12f, 0), new Vector3(0, -0.3f, 0),
                    new Vector3(0.045f, -0.25f, 0)});
                foreach (float sw in new[] { -1f, 1f })
                    strokes.Add(new[]{new Vector3(sw * 0.13f, 0.06f, 0), new Vector3(sw * 0.24f, 0.13f, 0),
                        new Vector3(sw * 0.31f, 0.1f, 0)});
                var ornament = new ThoughtOrnament(plaque.transform, "Filigrana", strokes, 0.006f,
                    new Color(1, 0.77f, 0.27f, 0.85f));
                ornaments.Add(ornament);
            }
            // Eight sparks per second from a 0.4-radius sphere, living up to 1.4 s, raised 1.1
            // units.
            dust = Dust(moving.Root.transform, 8, 0.4f, 1.4f, 0.14f);
            dust.transform.localPosition = Vector3.up * 1.1f;
            // Tick(3) shows all three rings and sets first positions before construction returns.
            Tick(3);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Includes inactive children, but keeps only mesh and skinned renderers whose nearest
    /// Character is this owner and that are not under a Canvas.
    /// </summary>
    static Renderer[] Collect(Character owner)
    {
        var result = new List<Renderer>();
        foreach (var candidate in owner.GetComponentsInChildren<Renderer>(true))
            if ((candidate is MeshRenderer || candidate is SkinnedMeshRenderer) &&
                candidate.GetComponentInParent<Character>() == owner &&
                candidate.GetComponentInParent<Canvas>() == null) result.Add(candidate);
        return result.ToArray();
    }

    internal void SetPaused(bool value)
    {
        // A repeated value returns early, so the particles are not paused or restarted again.
        if (paused == value) return; paused = value;
        if (dust != null) { if (value) dust.Pause(); else dust.Play(); }
    }

    internal void Tick(int count)
    {
        moving.Tick(); seatedPose?.Tick();
        // Originals are hidden again on every tick, not only once.
        foreach (var state in masks)
            if (state.Key != null) state.Key.forceRenderingOff = true;
        // Age stops while paused, so the entrance and ring sway freeze too.
        if (!paused) age += Time.deltaTime;
        // The copy starts 0.38 units low and rises with a smoothstep over 0.65 s: at age 0.325 the
        // step is 0.5 and the offset −0.19; from 0.65 s on it is 0.
        moving.Root.transform.localPosition = Vector3.up * (-0.38f *
            (1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / 0.65f))));
        for (int i = 0; i < marks.Length; i++)
            if (marks[i] != null)
            {
                // A count of 0 hides every ring; 3 or more shows all of them.
                marks[i].SetActive(i < count);
                // Each ring sways up to 4° about its Z axis, its phase shifted by its index.
                marks[i].transform.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(age * 0.45f + i) * 4);
            }
        if (inscription != null)
        {
            // The plaques follow the torso copy, or 1.28 units above the owner without one.
            inscription.position = torso != null ? torso.position : owner.position + owner.up * 1.28f;
            inscription.rotation = owner.rotation;
        }
    }

    public void Dispose()
    {
        // Dispose also handles a partly built state, as the constructors call it from their catch
        // blocks.
        foreach (var o in ornaments) o.Dispose();
        ornaments.Clear(); moving?.Dispose(); resting?.Dispose(); palette.Dispose();
        foreach (var state in masks)
            if (state.Key != null) state.Key.forceRenderingOff = state.Value;
        masks.Clear();
    }
}

internal static class ThoughtArt
{
    private static UnityEngine.AssetBundle bundle;
    internal static Material Ribbon, Soft, Spark, Core;
    internal static void Load(string folder)
    {
        // Load does nothing once the bundle is loaded.
        if (bundle != null) return;
        bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(folder, "thought_visuals"));
        if (bundle == null) throw new System.IO.IOException("Pensamento Vivo visual bundle missing");
        // A missing material releases the bundle and clears all four fields, so a later Load
        // starts over.
        try { Ribbon = Material("Ribbon"); Soft = Material("Soft"); Spark = Material("Spark"); Core = Material("Core"); }
        catch { Release(); throw; }
    }
    static Material Material(string name)
    {
        var material = bundle.LoadAsset<Material>("Assets/Generated/LivingThought/" + name + ".mat");
        // A material whose shader is missing or unsupported on this platform is rejected.
        if (material == null || material.shader == null || !material.shader.isSupported)
            throw new System.IO.IOException("Pensamento Vivo material unavailable: " + name);
        return material;
    }
    internal static void Release()
    {
        // Unload(true) also destroys assets loaded from the bundle, including these materials.
        if (bundle != null) bundle.Unload(true); bundle = null;
        Core = Spark = Soft = Ribbon = null;
    }
    internal static UnityEngine.LineRenderer Line(UnityEngine.Transform parent, string name,
        UnityEngine.Vector3[] points, float width, UnityEngine.Color color, bool soft = false)
    {
        var go = new UnityEngine.GameObject(name);
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<UnityEngine.LineRenderer>();
        // Points are local to the parent, so lines move with it.
        line.useWorldSpace = false;
        line.sharedMaterial = soft ? Soft : Ribbon;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.widthMultiplier = width;
        line.numCornerVertices = 3;
        line.numCapVertices = 3;
        line.startColor = line.endColor = color;
        return line;
    }
    internal static void Stroke(UnityEngine.Transform parent, string name, UnityEngine.Vector3[] points,
        float width, UnityEngine.Color color)
    {
        // The bloom line is made first, with the same points, four times the width, 23% of the
        // alpha and the Soft material.
        Line(parent, name + "_Bloom", points, width * 4, new UnityEngine.Color(color.r, color.g, color.b,
            color.a * 0.23f), true);
        Line(parent, name, points, width, color);
    }
    internal static UnityEngine.Vector3[] Arc(float radius, float start, float sweep, int count,
        bool horizontal = false)
    {
        // count segments give count + 1 points with both ends included; Arc(0.12, 0, 360, 40)
        // returns 41 points that close the circle.
        var result = new UnityEngine.Vector3[count + 1];
        for (int i = 0; i <= count; i++)
        {
            float angle = (start + sweep * i / count) * UnityEngine.Mathf.Deg2Rad;
            // Horizontal arcs lie in the XZ plane, others in XY.
            result[i] = horizontal
                ? new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0, UnityEngine.Mathf.Sin(angle)) * radius
                : new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle), 0) * radius;
        }
        return result;
    }
    internal static UnityEngine.ParticleSystem Dust(UnityEngine.Transform parent, float rate,
        float radius, float life, float speed)
    {
        var holder = new UnityEngine.GameObject("CentelhasDeElatt");
        holder.transform.SetParent(parent, false);
        var particles = holder.AddComponent<UnityEngine.ParticleSystem>();
        // The system is stopped and cleared before setup, as Unity rejects changing duration while
        // it plays.
        particles.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.duration = 3f;
        main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(life * 0.5f, life);
        main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
        main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.018f, 0.055f);
        main.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(
            new UnityEngine.Color(1, 0.72f, 0.2f, 0.7f),
            new UnityEngine.Color(1, 0.98f, 0.8f, 1));
        // World simulation space leaves emitted sparks behind when the parent moves.
        main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
        main.maxParticles = 160;
        // Slight negative gravity makes sparks drift upward.
        main.gravityModifier = -0.04f;
        var emission = particles.emission;
        emission.rateOverTime = rate;
        var shape = particles.shape;
        shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        var color = particles.colorOverLifetime;
        color.enabled = true;
        var gradient = new UnityEngine.Gradient();
        // Sparks fade in over the first 12% of their life and out by its end, turning from white
        // to orange.
        gradient.SetKeys(new[]{ new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0),
            new UnityEngine.GradientColorKey(new UnityEngine.Color(1, 0.7f, 0.2f), 1)},
            new[]{ new UnityEngine.GradientAlphaKey(0, 0), new UnityEngine.GradientAlphaKey(1, 0.12f),
            new UnityEngine.GradientAlphaKey(0, 1)});
        color.color = gradient;
        particles.GetComponent<UnityEngine.ParticleSystemRenderer>().sharedMaterial = Spark;
        particles.Play();
        return particles;
    }
}
