/*
 * Tracks a cast's progress and builds its visuals from shared assets. TempestTimeline only moves
 * forward: it reports when the start threshold is crossed and grants a single strike.
 * TempestVisual.Ensure builds an additive material pair, a lightning texture, nineteen ring frames
 * and an annulus mesh, and Release destroys them. The Line, Aura, Burst and ChargedAura builders
 * reuse these assets. TempestEffect and TempestChargeVisual animate what the builders spawn from
 * elapsed time and stop advancing while Paused returns true.
 */
using System;using System.Collections.Generic;using System.IO;using UnityEngine;
namespace CodexSaltoTempestade{
/// <summary>Pure cast clock: cost occurs at 4 of 71 frames and damage/release at 41 of 71 frames.</summary>
internal sealed class TempestTimeline{
 /// <summary>
 /// StartAt equals the lift curve's Start, so the cost step and the lift begin together. StrikeAt
 /// is later than the lift's Land, so the strike comes after the visual landing.
 /// </summary>
 internal const float StartAt=0.056338027f,StrikeAt=0.57746476f;
 float progress;bool released,cancelled;
 internal bool Started{get{return !cancelled&&progress>=StartAt;}}
 /// <summary>
 /// Bad values throw instead of being ignored. After Cancel, new values are no longer recorded.
 /// </summary>
 internal void Observe(float value){if(float.IsNaN(value)||float.IsInfinity(value)||value<0)throw new ArgumentOutOfRangeException("value");if(!cancelled)progress=Math.Max(progress,value);}
 /// <summary>
 /// Returns true only the first time progress has reached StrikeAt.
 /// </summary>
 internal bool TryStrike(){if(cancelled||released||progress<StrikeAt)return false;released=true;return true;}
 internal void Cancel(){cancelled=true;}}
internal static class TempestVisual{
 internal static Func<bool> Paused;
 internal static Material Arc,Ring;internal static Texture2D[] Frames;internal static Mesh Annulus;static Texture2D lightning;
 /// <summary>
 /// Arc serves as the loaded flag. A failure partway through releases everything, so the next
 /// Ensure starts again from scratch.
 /// </summary>
 internal static void Ensure(string folder){if(Arc!=null)return;try{Shader shader=Shader.Find("Legacy Shaders/Particles/Additive");if(shader==null)throw new InvalidOperationException("Additive shader unavailable;opaque fallback forbidden");
  lightning=Load(Path.Combine(folder,"Assets","lightning.png"),TextureWrapMode.Repeat);if(lightning.width!=2048||lightning.height!=512)throw new InvalidDataException("Lightning texture must be 2K2048x512");
  Arc=new Material(shader){name="Tempestade_SharedLightning",mainTexture=lightning};Arc.SetColor("_TintColor",new Color(.35f,.7f,1,.8f));
  // Index i holds the file numbered i+1, from 1 to 19.
  Frames=new Texture2D[19];for(int i=0;i<Frames.Length;i++)Frames[i]=Load(Path.Combine(folder,"Assets","Blue Ring Explosion"+(i+1)+".png"),TextureWrapMode.Clamp);
  Ring=new Material(shader){name="Tempestade_SharedRing",mainTexture=Frames[0]};Ring.SetColor("_TintColor",new Color(.25f,.65f,1,.7f));
  // The annulus has 64 segments between radius 0.66 and 1, with one inner and one outer vertex per
  // angle. Angle 0 is repeated at index 64 so the last segment has its own closing vertices.
  const int segments=64;Vector3[] vertices=new Vector3[(segments+1)*2];Vector2[] uv=new Vector2[vertices.Length];int[] triangles=new int[segments*6];
  // UVs project the flat ring onto the square texture. For example, radius 1 at angle 0 maps to
  // (1, 0.5), and the centre would map to (0.5, 0.5).
  for(int i=0;i<=segments;i++)for(int side=0;side<2;side++){float angle=i*2*Mathf.PI/segments,radius=side==0?.66f:1;int v=i*2+side;vertices[v]=new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);uv[v]=new Vector2(.5f+vertices[v].x*.5f,.5f+vertices[v].z*.5f);} 
  // Each segment forms two triangles from inner v, outer v+1, next inner v+2 and next outer v+3.
  for(int i=0;i<segments;i++){int t=i*6,v=i*2;triangles[t]=v;triangles[t+1]=v+2;triangles[t+2]=v+1;triangles[t+3]=v+1;triangles[t+4]=v+2;triangles[t+5]=v+3;}
  Annulus=new Mesh{name="Tempestade_SharedAnnulus",vertices=vertices,uv=uv,triangles=triangles};Annulus.RecalculateBounds();}
 catch{Release();throw;}}
 static Texture2D Load(string path,TextureWrapMode wrap){Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true){name=Path.GetFileNameWithoutExtension(path),filterMode=FilterMode.Trilinear,wrapMode=wrap};
  // On a decode failure the texture is destroyed before rethrowing, so no half-loaded texture is
  // kept.
  try{if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(path),true))throw new InvalidDataException("PNG invalid:"+path);return texture;}catch{UnityEngine.Object.Destroy(texture);throw;}}
 /// <summary>
 /// All arcs share the Arc material, so per-line fading is done through start and end colours
 /// rather than by editing the material.
 /// </summary>
 internal static LineRenderer Line(Transform parent,Vector3[] points,float width){GameObject go=new GameObject("Tempestade_Arc");go.transform.SetParent(parent,false);var line=go.AddComponent<LineRenderer>();line.sharedMaterial=Arc;line.useWorldSpace=false;line.widthMultiplier=width;line.positionCount=points.Length;line.SetPositions(points);line.startColor=line.endColor=Color.white;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;line.textureMode=LineTextureMode.Stretch;return line;}
 /// <summary>
 /// Four three-point arcs at different rotations spin together in aura mode. TempestEffect destroys
 /// the aura after 4 s of unpaused time.
 /// </summary>
 internal static GameObject Aura(Transform parent){GameObject go=new GameObject("Tempestade_AirAura");go.transform.SetParent(parent,false);for(int i=0;i<4;i++){var line=Line(go.transform,new[]{new Vector3(-.45f,-.1f,0),new Vector3(0,.35f,.08f),new Vector3(.45f,.15f,0)},.24f);line.transform.localRotation=Quaternion.Euler(i*37,45+i*90,i*23);}go.AddComponent<TempestEffect>().Configure(true);return go;}

 /// <summary>
 /// The burst is placed in world space with no parent, so it stays at center while the character
 /// moves.
 /// </summary>
 internal static GameObject Burst(Vector3 center){GameObject go=new GameObject("Tempestade_LandingBurst");go.transform.position=center;var ringGo=new GameObject("Tempestade_Ring");ringGo.transform.SetParent(go.transform,false);ringGo.AddComponent<MeshFilter>().sharedMesh=Annulus;var renderer=ringGo.AddComponent<MeshRenderer>();renderer.sharedMaterial=Ring;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
  // Ten radial arcs in 36° steps run from 0.3 to 5.6 units out.
  for(int i=0;i<10;i++){float angle=i*2*Mathf.PI/10;Vector3 dir=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));Line(go.transform,new[]{dir*.3f+Vector3.up*.14f,dir*2.4f+Vector3.up*.2f,dir*5.6f+Vector3.up*.13f},.55f);}
  // SetTime(.1f) applies an initial fade and ring size before the first Update runs.
  Line(go.transform,new[]{Vector3.zero,Vector3.up*1.4f+Vector3.right*.1f,Vector3.up*3.8f},.8f);var effect=go.AddComponent<TempestEffect>();effect.Configure(false,renderer);effect.SetTime(.1f);return go;}


 internal static GameObject ChargedAura(Transform parent){GameObject go=new GameObject("Tempestade_ChargedAura");go.transform.SetParent(parent,false);for(int i=0;i<6;i++){var line=Line(go.transform,new[]{new Vector3(-.55f,-.38f,0),new Vector3(0,.15f,.14f),new Vector3(.55f,.62f,0)},.25f);line.transform.localRotation=Quaternion.Euler(i*21,i*60,i*17);}go.AddComponent<TempestChargeVisual>();return go;}
 /// <summary>
 /// Pixels outside the unit circle are transparent. The bolt covers rows 11 to 53, within 3 pixels
 /// of a slanted line that is shifted 8 pixels right below row 31.
 /// </summary>
 internal static Sprite CreateIcon(){Texture2D texture=new Texture2D(64,64,TextureFormat.RGBA32,false);Color[] pixels=new Color[64*64];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float nx=(x-31.5f)/30,ny=(y-31.5f)/30,r=Mathf.Sqrt(nx*nx+ny*ny);bool bolt=y>10&&y<54&&Mathf.Abs(x-(35-y*.18f+(y<31?8:0)))<3;pixels[y*64+x]=r>1?Color.clear:bolt?new Color(.8f,.95f,1,1):new Color(.02f,.1f,.2f,1);}texture.SetPixels(pixels);texture.Apply();return Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f),64);}

 /// <summary>
 /// Clearing Paused makes surviving effects act as unpaused. With Frames null, bursts stop swapping
 /// ring textures.
 /// </summary>
 internal static void Release(){if(Arc!=null)UnityEngine.Object.Destroy(Arc);if(Ring!=null)UnityEngine.Object.Destroy(Ring);if(Annulus!=null)UnityEngine.Object.Destroy(Annulus);if(lightning!=null)UnityEngine.Object.Destroy(lightning);if(Frames!=null)foreach(Texture2D frame in Frames)if(frame!=null)UnityEngine.Object.Destroy(frame);Ring=null;Arc=null;Annulus=null;Frames=null;lightning=null;Paused=null;}}
/// <summary>
/// Rotation follows accumulated unpaused age at 110° per second around the vertical axis.
/// </summary>
public sealed class TempestChargeVisual:MonoBehaviour{float age;internal void SetTime(float value){transform.localRotation=Quaternion.Euler(0,value*110,0);}void Update(){if(TempestVisual.Paused?.Invoke()==true)return;age+=Time.deltaTime;SetTime(age);}}
public sealed class TempestEffect:MonoBehaviour{bool aura;float age;LineRenderer[] arcs;MeshRenderer ring;MaterialPropertyBlock block;
 internal void Configure(bool inAir,MeshRenderer value=null){aura=inAir;ring=value;arcs=GetComponentsInChildren<LineRenderer>();block=new MaterialPropertyBlock();}
 internal void SetTime(float time){if(arcs==null)return;
  if(aura){transform.localRotation=Quaternion.Euler(0,time*180,0);return;}
  // Bursts fade linearly over 0.7 s. Example: at 0.35 s, p=0.5 and alpha=0.5.
  float p=Mathf.Clamp01(time/.7f),alpha=1-p;foreach(LineRenderer line in arcs){Color color=new Color(1,1,1,alpha);line.startColor=line.endColor=color;}
  // Scale follows the square root of p, so the ring expands quickly at first and then slows. The
  // frame index is p*19 clamped to 0..18, so p=0.5 picks index 9. The property block leaves the
  // shared Ring material untouched.
  if(ring!=null){ring.transform.localScale=Vector3.one*Mathf.Lerp(.8f,6,Mathf.Sqrt(p));if(TempestVisual.Frames!=null)block.SetTexture("_MainTex",TempestVisual.Frames[Mathf.Clamp((int)(p*19),0,18)]);block.SetColor("_TintColor",new Color(.25f,.65f,1,alpha*.7f));ring.SetPropertyBlock(block);}}
 /// <summary>
 /// Auras live 4 s and bursts 0.7 s, counting only unpaused time.
 /// </summary>
 void Update(){if(TempestVisual.Paused?.Invoke()==true)return;age+=Time.deltaTime;SetTime(age); if(age>(aura?4f:.7f))UnityEngine.Object.Destroy(gameObject);}}
}
