/*
 * Builds and animates the frog's on-screen model, tongue, throat and venom spit. The mesh file
 * with its baked idle and walk vertex clips is read once into static fields shared by every
 * instance. Each instance then builds its own texture, materials, body mesh, tongue tube, tongue
 * tip and throat as children. Build must run before Pose, Tongue, Seed or Muzzle are used. Pose
 * blends two baked frames into a per-instance buffer at most 24 times a second, and Tongue
 * rebuilds the tube through TongueMesh. Textures, meshes and materials created here go into owned
 * and are destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace CodexSapoBrejo
{
internal sealed class FrogVisual : MonoBehaviour
{
    /// <summary>
    /// One reusable vertex and triangle buffer per visual, copied into tongueMesh on each Tongue
    /// call.
    /// </summary>
    private readonly TongueMesh tube = new TongueMesh();
    /// <summary>
    /// Assets that Unity does not free along with the GameObject; OnDestroy destroys them.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    private Mesh skin, tongueMesh;
    private Transform model, tongueTip, throat;
    private MeshRenderer tongueRenderer;
    private Material venom;
    /// <summary>
    /// These reference the shared static frame arrays and are only read, never written.
    /// </summary>
    private Vector3[][] idle, walk;
    /// <summary>
    /// Per-instance output of the frame blend, sized to the vertex count, so the shared frames stay
    /// untouched.
    /// </summary>
    private Vector3[] interpolated;
    private Vector3 mouth;
    /// <summary>
    /// nextMesh is the clock value before which Pose skips the mesh refresh; walkTime advances only
    /// while walking, scaled by speed.
    /// </summary>
    private float idleFps, walkFps, nextMesh, walkTime;
    private bool visible = true, dead;
    private Renderer[] renderers;
    /// <summary>
    /// The static cache is filled by EnsureShared, and a non-null sharedTriangles marks it as
    /// loaded.
    /// </summary>
    private static int[] sharedTriangles;
    private static Vector2[] sharedUv;
    private static Vector3[][] sharedIdle, sharedWalk;
    private static Vector3 sharedMouth;
    private static float sharedIdleFps, sharedWalkFps;

    /// <summary>
    /// Turns the asset's mouth point from model space into world space.
    /// </summary>
    internal Vector3 Muzzle { get { return model.TransformPoint(mouth); } }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }

    /// <summary>
    /// Nulling sharedTriangles makes the next EnsureShared reread the file; visuals already built
    /// keep their references to the old arrays.
    /// </summary>
    internal static void ClearShared()
    {
        sharedTriangles = null;
        sharedUv = null;
        sharedIdle = null;
        sharedWalk = null;
    }

    private static void EnsureShared(string folder)
    {
        // One shared copy; never mutate the shared vertex source, each
        // visual owns its own interpolation output.
        if (sharedTriangles != null) return;
        // The vertex count is half the uv array length, e.g. 3000 uv floats give 1500 vertices, so
        // each frame must then hold 4500 floats.
        FrogAsset asset = FrogAssetReader.Read(Path.Combine(folder, "frog_mesh.json"));
        int count = asset.uv.Length / 2;
        Vector3[][] loadedIdle = null, loadedWalk = null;
        float loadedIdleFps = 0f, loadedWalkFps = 0f;
        foreach (FrogClip clip in asset.clips)
        {
            // Each clip needs 2 to 60 frames and a finite fps from 1 to 30; any throw here leaves
            // the cache empty.
            if (clip.frames == null || clip.frames.Length < 2 || clip.frames.Length > 60 ||
                !Finite(clip.fps) || clip.fps < 1f || clip.fps > 30f)
                throw new InvalidDataException("Clip invalido");
            Vector3[][] frames = new Vector3[clip.frames.Length][];
            for (int f = 0; f < frames.Length; f++)
            {
                float[] data = clip.frames[f].xyz;
                if (data == null || data.Length != count * 3) throw new InvalidDataException("Frame invalido");
                frames[f] = new Vector3[count];
                for (int v = 0; v < count; v++)
                {
                    float x=data[v*3],y=data[v*3+1],z=data[v*3+2];
                    // Every coordinate must be finite and no further than 5 from the origin on any
                    // axis.
                    if (!Finite(x) || !Finite(y) || !Finite(z) ||
                        Mathf.Abs(x) > 5f || Mathf.Abs(y) > 5f || Mathf.Abs(z) > 5f)
                        throw new InvalidDataException("Vertice fora do limite");
                    frames[f][v] = new Vector3(x, y, z);
                }
            }
            // Only one idle and one walk clip are accepted; any other name or a repeated one
            // aborts the load.
            if (clip.name == "idle" && loadedIdle == null) { loadedIdle = frames; loadedIdleFps = clip.fps; }
            else if (clip.name == "walk" && loadedWalk == null) { loadedWalk = frames; loadedWalkFps = clip.fps; }
            else throw new InvalidDataException("Clip desconhecido ou duplicado");
        }
        // Both clips are required even if every clip before this point passed.
        if (loadedIdle == null || loadedWalk == null) throw new InvalidDataException("Idle/walk ausentes");
        Vector2[] loadedUv = new Vector2[count];
        // The uv floats are read in pairs, one pair per vertex.
        for (int i = 0; i < count; i++) loadedUv[i] = new Vector2(asset.uv[2 * i], asset.uv[2 * i + 1]);
        // Publish cache fields last, so a partial load cannot satisfy the fast path.
        sharedIdle = loadedIdle; sharedWalk = loadedWalk;
        sharedIdleFps = loadedIdleFps; sharedWalkFps = loadedWalkFps;
        sharedUv = loadedUv;
        // The first three mouth values are read as x, y and z.
        sharedMouth = new Vector3(asset.mouth[0], asset.mouth[1], asset.mouth[2]);
        sharedTriangles = asset.triangles;
        Plugin.Instance.Message("ASSET LIDO:DataContractJson;vertices="+count+
            ";triangulos="+(asset.triangles.Length/3)+";clips="+asset.clips.Length+";idle/walk24frames.");
    }

    /// <summary>
    /// Loads the shared data, then builds the textured body, the tongue, the throat and the venom
    /// material in that order. renderers is gathered last, so Visible covers every piece, including
    /// inactive ones.
    /// </summary>
    internal void Build()
    {
        string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets");
        EnsureShared(folder);
        idle = sharedIdle;
        walk = sharedWalk;
        idleFps = sharedIdleFps;
        walkFps = sharedWalkFps;
        mouth = sharedMouth;
        int count = sharedUv.Length;
        // The 2x2 size is replaced by LoadImage. The texture is added to owned before the checks,
        // so a throw still leaves it for OnDestroy to free.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        owned.Add(texture);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, "frog_source.png"))) ||
            texture.width > 1024 || texture.height > 1024)
            throw new InvalidDataException("Textura ausente ou maior que1K");
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        Material body = Material(new Color(.72f,.88f,.65f), .17f);
        body.mainTexture = texture;
        skin = new Mesh { name = "SapoCC0_2592tris_AnimacaoBaked" };
        // Marked dynamic because Pose rewrites the vertices repeatedly; the mesh starts in the
        // first idle frame.
        owned.Add(skin); skin.MarkDynamic(); skin.vertices = idle[0];
        skin.triangles = sharedTriangles;
        skin.uv = sharedUv; skin.RecalculateNormals(); skin.RecalculateBounds();
        model = Piece("Sapo_Modelo_Externo", skin, body).transform;

        interpolated = new Vector3[count];
        Material tongue = Material(new Color(.57f,.13f,.25f), .48f);
        tongueMesh = new Mesh { name = "Lingua_Tubular_Fechada" };
        owned.Add(tongueMesh); tongueMesh.MarkDynamic();
        tongueRenderer = Piece("Sapo_Lingua", tongueMesh, tongue).GetComponent<MeshRenderer>();
        // The tongue stays hidden until Tongue is asked to show it.
        tongueRenderer.enabled = false;
        tongueTip = Sphere("Sapo_Ponta_Lingua", tongue, Vector3.one * .27f);
        tongueTip.gameObject.SetActive(false);
        throat = Sphere("Sapo_Garganta", Material(new Color(.08f,.035f,.045f), .25f), new Vector3(.35f,.24f,.15f));
        // Parented to the model so it follows the warning tilt, placed .04 below the mouth and .07
        // toward negative z.
        throat.SetParent(model, false); throat.localPosition = mouth - new Vector3(0f,.04f,.07f);
        throat.gameObject.SetActive(false);
        venom = Material(new Color(.22f,.73f,.07f), .55f);
        // The keyword makes the shader use the emission colour set beside it.
        venom.EnableKeyword("_EMISSION"); venom.SetColor("_EmissionColor", new Color(.07f,.24f,.005f));
        // The true argument includes inactive children such as the tongue tip and throat.
        renderers = GetComponentsInChildren<Renderer>(true);
    }

    /// <summary>
    /// Prefers Standard and falls back to Diffuse, throwing if neither exists. Gloss is set only
    /// when the shader exposes _Glossiness, and every material is recorded in owned.
    /// </summary>
    private Material Material(Color color, float gloss)
    {
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
        if (shader == null) throw new InvalidOperationException("Shaders Standard/Diffuse ausentes");
        var material = new Material(shader) { color = color };
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gloss);
        owned.Add(material); return material;
    }

    /// <summary>
    /// Creates a child holding the given mesh and material, with shadow casting and receiving
    /// turned off.
    /// </summary>
    private GameObject Piece(string name, Mesh mesh, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = material;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        return go;
    }

    /// <summary>
    /// Creates a primitive sphere without physics. The collider is disabled before Destroy because
    /// Unity destroys objects only at the end of the frame.
    /// </summary>
    private Transform Sphere(string name, Material material, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name; go.transform.SetParent(transform, false);
        Collider collider = go.GetComponent<Collider>();
        collider.enabled=false;UnityEngine.Object.Destroy(collider);
        go.transform.localScale = scale;
        var rend = go.GetComponent<MeshRenderer>();
        rend.sharedMaterial = material; rend.shadowCastingMode=ShadowCastingMode.Off;rend.receiveShadows=false;
        return go.transform;
    }

    /// <summary>
    /// Detaches the sphere from the frog while keeping its world position; it is not added to
    /// owned, so the caller manages its lifetime.
    /// </summary>
    internal GameObject Seed(Vector3 position)
    {
        Transform seed = Sphere("Sapo_Cuspe_Venenoso", venom, new Vector3(.25f,.25f,.4f));
        seed.SetParent(null, true); seed.position = position;
        return seed.gameObject;
    }

    /// <summary>
    /// A dead frog holds a fixed tipped-over pose. Walking counts only in the Idle phase above .1
    /// speed, and walk playback runs at speed/1.8 clamped to 0..1.4, e.g. speed 0.9 plays at half
    /// rate. The mesh refresh is skipped while hidden.
    /// </summary>
    internal void Pose(float clock, float speed, FrogPhase phase, float progress, FrogAttack attack)
    {
        if (model == null) return;
        if (dead) { model.localRotation = Quaternion.Euler(0f,0f,55f); model.localPosition = Vector3.up * .08f; return; }
        bool walking = speed > .1f && phase == FrogPhase.Idle;
        if (walking) walkTime += Time.deltaTime * Mathf.Clamp(speed / 1.8f, 0f, 1.4f);
        if (clock >= nextMesh && visible) {
            Vector3[][] source = walking ? walk : idle;
            // Example: idleFps 12 and clock 2.3 give 27.6 mod 24 frames, which is 3.6, so a=3,
            // b=4, t=.6; from the last frame, b wraps to frame 0.
            float timeline = (walking ? walkTime*walkFps : clock*idleFps) % source.Length;
            int a = (int)timeline;
            int b = (a + 1) % source.Length;
            float t = timeline - a;
            for (int i = 0; i < interpolated.Length; i++) interpolated[i] = Vector3.Lerp(source[a][i],source[b][i],t);
            skin.vertices=interpolated;skin.RecalculateNormals();skin.RecalculateBounds();
            // Limits the vertex rebuild to 24 times a second of the caller's clock.
            nextMesh=clock + 1f/24f;
        }
        // Eases from 0 to 1 across the warning phase, e.g. progress .5 gives about .707: a -3.5
        // degree pitch and .064 backward shift. Any other phase resets the tilt and shift to zero.
        float warn = phase == FrogPhase.Warning ? Mathf.Sin(progress * Mathf.PI * .5f) : 0f;
        model.localRotation = Quaternion.Euler(-5f * warn, 0f, 0f);
        model.localPosition = Vector3.back * (.09f * warn);
        // The throat shows in these four phases, and its height grows from .24 to .36 at full
        // warning.
        bool mouthOpen = phase == FrogPhase.Warning || phase == FrogPhase.Extend ||
                         phase == FrogPhase.Retract || phase == FrogPhase.Spit;
        throat.gameObject.SetActive(mouthOpen);
        throat.localScale = new Vector3(.35f, .24f + .12f * warn, .15f);
    }

    /// <summary>
    /// Takes world-space endpoints. The tongue renderer also needs visible, but the tip follows
    /// only show and dead, and Visible relies on that tip state.
    /// </summary>
    internal void Tongue(Vector3 start, Vector3 end, bool show)
    {
        bool active = show && !dead;
        tongueRenderer.enabled = active && visible;
        tongueTip.gameObject.SetActive(active);
        if (!active) return;
        // Converts to this object's local space, where the tongue mesh child sits with an identity
        // local transform.
        start=transform.InverseTransformPoint(start);
        end=transform.InverseTransformPoint(end);
        tube.Update(start, end);
        // Vertices and triangles are reassigned on every call, then normals and bounds are
        // recomputed.
        tongueMesh.vertices = tube.Vertices;
        tongueMesh.triangles = tube.Triangles;
        tongueMesh.RecalculateNormals(); tongueMesh.RecalculateBounds();
        tongueTip.localPosition = end;
    }

    /// <summary>
    /// Toggles every gathered renderer. The tongue renderer is then re-derived from the tip, so a
    /// retracted tongue stays hidden when the frog is shown again.
    /// </summary>
    internal void Visible(bool value)
    {
        visible = value;
        if (renderers != null) foreach (Renderer r in renderers) if (r != null) r.enabled = value;
        if (tongueRenderer != null) tongueRenderer.enabled = value && tongueTip.gameObject.activeSelf;
    }

    /// <summary>
    /// dead is set first, so the Tongue call hides the tongue and later Pose calls hold the dead
    /// pose.
    /// </summary>
    internal void Die()
    {
        dead = true;
        Tongue(Vector3.zero, Vector3.zero, false);
        if (throat != null) throat.gameObject.SetActive(false);
    }

    /// <summary>
    /// Frees only per-instance assets; the static shared arrays stay until ClearShared.
    /// </summary>
    private void OnDestroy()
    {
        foreach (UnityEngine.Object obj in owned) if (obj != null) Destroy(obj);
        owned.Clear();
    }
}
}
