/*
 * Creates purple procedural auras on a humanoid Animator and animates them from its bones. Ensure
 * lazily builds one soft round texture and two shared particle materials. Each aura component then
 * spawns smoke particle systems and line-renderer arcs and moves them every LateUpdate. Live auras
 * register in static sets, so Release can destroy them together with the shared textures,
 * materials and icon sprite. Smoke and Line read the shared materials, so Ensure must run before
 * them; Attach and AttachBuff call it first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CodexUivoLoucura;

internal static class UivoVisual
{
    /// <summary>
    /// Each aura adds itself here in Bind and removes itself in OnDestroy, so Release can reach
    /// every live instance.
    /// </summary>
    internal static readonly HashSet<UivoAura> Auras = new HashSet<UivoAura>();
    internal static readonly HashSet<UivoBuffAura> BuffAuras = new HashSet<UivoBuffAura>();
    private static Texture2D soft, iconTexture;
    private static Material mist, energy;
    private static Sprite icon;
    /// <summary>
    /// Both aura types treat a null callback as not paused; only a true result freezes their
    /// particles and their age counter.
    /// </summary>
    internal static Func<bool> Paused;
    internal static void Ensure()
    {
        // soft is the first asset built and is nulled in Release, so it marks whether the shared
        // assets need building.
        if (soft != null) return;
        var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); if (shader == null) throw new InvalidOperationException("Aura shader unavailable");
        soft = new Texture2D(512,512,TextureFormat.RGBA32,true){name="Loucura_SoftRound",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp}; var pixels=new Color32[512*512];
        // Alpha is (1 - r²)³ clamped at zero, where r is the distance from the centre in texture
        // radii: about 1 at the centre, (0.75)³ ≈ 0.42 at r = 0.5, and 0 at the edge and corners.
        for(int y=0;y<512;y++)for(int x=0;x<512;x++){float dx=(x-255.5f)/255.5f,dy=(y-255.5f)/255.5f,a=Mathf.Pow(Mathf.Max(0,1-dx*dx-dy*dy),3);pixels[y*512+x]=new Color(1,1,1,a);}
        // Apply(true, true) builds the mipmaps and drops the CPU-side pixel copy, so the texture
        // can't be written again after this.
        soft.SetPixels32(pixels); soft.Apply(true,true); mist=new Material(shader){name="Loucura_SharedMist",mainTexture=soft}; mist.SetColor("_TintColor",new Color(.8f,.45f,1f,.40f));
        var add=Shader.Find("Legacy Shaders/Particles/Additive"); if(add==null)throw new InvalidOperationException("Pulse shader unavailable"); energy=new Material(add){name="Loucura_SharedPulse",mainTexture=soft}; energy.SetColor("_TintColor",new Color(.85f,.10f,1f,.60f));
    }
    internal static GameObject Attach(Animator source,Transform owner){Ensure(); var go=new GameObject("Loucura_AuraDuranteCast"); go.transform.SetParent(owner,false); go.AddComponent<UivoAura>().Bind(source); return go;}
    /// <summary>
    /// Emits in world space, so puffs stay behind as the bone moves. The system is stopped and
    /// cleared before it is configured and played only at the end. It takes the mist material,
    /// which is null until Ensure has run.
    /// </summary>
    internal static ParticleSystem Smoke(Transform parent){var go=new GameObject("VaporRoxo"); go.transform.SetParent(parent,false); var ps=go.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var main=ps.main; main.loop=true;main.playOnAwake=false;main.startLifetime=new ParticleSystem.MinMaxCurve(.25f,.6f);main.startSize=new ParticleSystem.MinMaxCurve(.12f,.3f);main.startSpeed=new ParticleSystem.MinMaxCurve(.05f,.25f);main.maxParticles=16;main.simulationSpace=ParticleSystemSimulationSpace.World; main.startColor=new Color(.55f,.12f,.8f,.32f);var emission=ps.emission;emission.rateOverTime=new ParticleSystem.MinMaxCurve(12f); var shape=ps.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.055f;var vel=ps.velocityOverLifetime;vel.enabled=true;vel.y=new ParticleSystem.MinMaxCurve(.22f);var col=ps.colorOverLifetime;col.enabled=true;var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(new Color(.9f,.5f,1),0),new GradientColorKey(new Color(.3f,.02f,.7f),1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.6f,.2f),new GradientAlphaKey(0,1)});col.color=new ParticleSystem.MinMaxGradient(g);ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=mist;ps.Play();return ps;}
    /// <summary>
    /// Lines use the additive energy material in local space by default; both aura types switch
    /// them to world space after creation.
    /// </summary>
    internal static LineRenderer Line(Transform parent,string name,int points){var go=new GameObject(name);go.transform.SetParent(parent,false);var ln=go.AddComponent<LineRenderer>();ln.positionCount=points;ln.useWorldSpace=false;ln.sharedMaterial=energy;ln.widthMultiplier=.038f;ln.startColor=new Color(.9f,.3f,1,.65f);ln.endColor=new Color(.4f,.05f,1,.35f);ln.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;ln.receiveShadows=false;return ln;}
    internal static GameObject AttachBuff(Animator source,Transform owner){Ensure();var go=new GameObject("Loucura_Transfiguracao30s");go.transform.SetParent(owner,false);go.AddComponent<UivoBuffAura>().Bind(source);return go;}
    /// <summary>
    /// Draws a thin ring whose alpha is 1 - |r - 0.6| × 25: fully opaque at r = 0.6 and fading to
    /// zero at r = 0.56 and 0.64. The sprite is cached and doesn't depend on Ensure.
    /// </summary>
    internal static Sprite CreateIcon(){if(icon!=null)return icon;iconTexture=new Texture2D(128,128,TextureFormat.RGBA32,true);var pixels=new Color32[16384];for(int y=0;y<128;y++)for(int x=0;x<128;x++){float dx=(x-63.5f)/63.5f,dy=(y-63.5f)/63.5f;float r=Mathf.Sqrt(dx*dx+dy*dy);pixels[y*128+x]=new Color(.8f,.2f,1,Mathf.Clamp01(1-Mathf.Abs(r-.6f)*25));}iconTexture.SetPixels32(pixels);iconTexture.Apply(true,true);icon=Sprite.Create(iconTexture,new Rect(0,0,128,128),new Vector2(.5f,.5f),128);return icon;}
    /// <summary>
    /// Loops over copies of the sets, then clears them. Nulling every field lets a later Ensure or
    /// CreateIcon rebuild from scratch.
    /// </summary>
    internal static void Release(){foreach(var a in new List<UivoAura>(Auras))if(a!=null)UnityEngine.Object.Destroy(a.gameObject);foreach(var b in new List<UivoBuffAura>(BuffAuras))if(b!=null)UnityEngine.Object.Destroy(b.gameObject);Auras.Clear();BuffAuras.Clear();foreach(UnityEngine.Object o in new UnityEngine.Object[]{soft,mist,energy,iconTexture,icon})if(o!=null)UnityEngine.Object.Destroy(o);iconTexture=null;soft=null;energy=null;mist=null;icon=null;}
}
/// <summary>
/// Three smoke emitters are placed at the face and both hands, plus six 9-point arcs around the
/// head. Without a Head bone, Sample returns at once and nothing follows the body.
/// </summary>
public sealed class UivoAura:MonoBehaviour {private Animator source;private Transform head,left,right;private ParticleSystem[] smoke;private LineRenderer[] arcs;private float age;private bool paused;internal void Bind(Animator animator){source=animator;head=source.GetBoneTransform(HumanBodyBones.Head);left=source.GetBoneTransform(HumanBodyBones.LeftHand);right=source.GetBoneTransform(HumanBodyBones.RightHand);smoke=new[]{UivoVisual.Smoke(transform),UivoVisual.Smoke(transform),UivoVisual.Smoke(transform)};arcs=new LineRenderer[6];for(int i=0;i<6;i++){arcs[i]=UivoVisual.Line(transform,"FaiscaRoxa",9);arcs[i].useWorldSpace=true;}UivoVisual.Auras.Add(this);Sample(0);}
 /// <summary>
 /// Each arc is a 9-point helix. a·π/3 spaces the six arcs 60° apart, t·2.3 twists each one, and
 /// time·2 spins the set. The radius wobbles 0.16 ± 0.025, and the height runs from -0.175 to
 /// +0.175. Example: a = 1, i = 0, time = 0 gives angle ≈ 1.047 and radius 0.16.
 /// </summary>
 internal void Sample(float time){if(head==null)return;var face=transform.parent!=null?transform.parent.forward:transform.forward;smoke[0].transform.position=head.position+face*.13f;smoke[1].transform.position=left!=null?left.position:head.position;smoke[2].transform.position=right!=null?right.position:head.position;for(int a=0;a<arcs.Length;a++)for(int i=0;i<9;i++){float t=i/8f;float angle=a*Mathf.PI/3+t*2.3f+time*2f;float radius=.16f+.025f*Mathf.Sin(i*2.8f+time*30);arcs[a].SetPosition(i,head.position+new Vector3(Mathf.Cos(angle)*radius,(t-.5f)*.35f,Mathf.Sin(angle)*radius)+face*.10f);}}
 /// <summary>
 /// Runs in LateUpdate, after animation, so bone positions are current. Pause and Play are called
 /// only when the paused state changes, and the aura destroys itself once its Animator is gone.
 /// </summary>
 private void LateUpdate(){if(source==null){Destroy(gameObject);return;}bool now=UivoVisual.Paused?.Invoke()==true;if(now!=paused){foreach(var p in smoke){if(now)p.Pause();else p.Play();}paused=now;}if(now)return;age+=Time.deltaTime;Sample(age);}private void OnDestroy(){UivoVisual.Auras.Remove(this);}}
public sealed class UivoBuffAura:MonoBehaviour {private Animator source;private Transform chest,head,left,right;private ParticleSystem[] wisps;private LineRenderer[] sparks;private float age;private bool paused;
 /// <summary>
 /// Chest falls back to Hips. The four wisps are retuned smoke: longer-lived, smaller and slower,
 /// placed at the chest, above the head and at both hands. The four sparks are thinner 7-point
 /// filaments.
 /// </summary>
 internal void Bind(Animator animator){source=animator;chest=source.GetBoneTransform(HumanBodyBones.Chest)??source.GetBoneTransform(HumanBodyBones.Hips);head=source.GetBoneTransform(HumanBodyBones.Head);left=source.GetBoneTransform(HumanBodyBones.LeftHand);right=source.GetBoneTransform(HumanBodyBones.RightHand);wisps=new[]{UivoVisual.Smoke(transform),UivoVisual.Smoke(transform),UivoVisual.Smoke(transform),UivoVisual.Smoke(transform)};foreach(var w in wisps){var main=w.main;main.startLifetime=new ParticleSystem.MinMaxCurve(.5f,1.2f);main.startSize=new ParticleSystem.MinMaxCurve(.06f,.16f);main.maxParticles=18;var em=w.emission;em.rateOverTime=new ParticleSystem.MinMaxCurve(8);var shape=w.shape;shape.radius=.09f;}sparks=new LineRenderer[4];for(int i=0;i<4;i++){sparks[i]=UivoVisual.Line(transform,"FilamentoVioleta",7);sparks[i].useWorldSpace=true;sparks[i].widthMultiplier=.012f;}UivoVisual.BuffAuras.Add(this);Sample(0);}
 /// <summary>
 /// Sparks sit 90° apart (a·π/2), with radius 0.23 ± 0.015 and a vertical span of 0.42 centred on
 /// the chest. Missing hand bones put those wisps at the chest.
 /// </summary>
 internal void Sample(float time){if(chest==null||head==null)return;Vector3 c=chest.position;wisps[0].transform.position=c;wisps[1].transform.position=head.position+Vector3.up*.10f;wisps[2].transform.position=left!=null?left.position:c;wisps[3].transform.position=right!=null?right.position:c;for(int a=0;a<sparks.Length;a++)for(int i=0;i<7;i++){float t=i/6f;float angle=time*1.8f+a*Mathf.PI*.5f+t*1.9f;float r=.23f+.015f*Mathf.Sin(time*27+i*5+a);sparks[a].SetPosition(i,c+new Vector3(Mathf.Cos(angle)*r,(t-.5f)*.42f,Mathf.Sin(angle)*r));}}
 /// <summary>
 /// Uses the same pause and self-destroy handling as UivoAura, applied to the wisps.
 /// </summary>
 private void LateUpdate(){if(source==null){Destroy(gameObject);return;}bool now=UivoVisual.Paused?.Invoke()==true;if(now!=paused){foreach(var p in wisps){if(now)p.Pause();else p.Play();}paused=now;}if(now)return;age+=Time.deltaTime;Sample(age);}private void OnDestroy(){UivoVisual.BuffAuras.Remove(this);}}
enum UivoSurface{Skin,Hair}
