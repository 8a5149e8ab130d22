/*
 * Shared ice effects: a procedurally drawn soft round sprite, and a particle mist built around a
 * caller-supplied material. The bolt and the wolf both use them for trails, glow and charge
 * effects. Callers own the returned texture and any material they build from it.
 */
using UnityEngine;

namespace CodexLoboGelo {
 public static class IceVisual {
  public static Texture2D Sprite() {
   var tex=new Texture2D(64,64,TextureFormat.RGBA32,false);
   var pixels=new Color[64*64];
   for(int y=0;y<64;y++)for(int x=0;x<64;x++){
    // Centering on 31.5 keeps the grid symmetric and maps pixels to roughly -1..1.
    Vector2 p=new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f);
    // The alpha falls off from the centre to zero at radius 1, so the corners stay clear. At r=.5
    // it is .5^1.6, about .33.
    float a = Mathf.Pow(Mathf.Clamp01(1-p.magnitude),1.6f);
    pixels[y*64+x]=new Color(1,1,1,a);
   }
   tex.SetPixels(pixels);tex.Apply();return tex;}
  public static ParticleSystem Particles(Transform parent,Material material,float rate,float lifetime,float size,Color color){
   // The freshly added system is stopped and cleared, so it starts empty and only plays once it
   // has been configured.
   var go=new GameObject("Nevoa");go.transform.SetParent(parent,false);var ps=go.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
   // World simulation leaves particles behind as the parent moves, and the small negative gravity
   // makes them drift upward. With rate 42 and lifetime .4, about 17 particles are alive at once,
   // which stays under the cap of 48.
   var main=ps.main;main.startLifetime=lifetime;main.startSize=new ParticleSystem.MinMaxCurve(size*.4f,size);main.startSpeed=new ParticleSystem.MinMaxCurve(.3f,1.2f);main.startColor=color;main.maxParticles=48;main.simulationSpace=ParticleSystemSimulationSpace.World;main.gravityModifier=-.02f;
   var emission=ps.emission;emission.rateOverTime=rate;var shape=ps.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.09f;
   var fade=ps.colorOverLifetime;fade.enabled=true;var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(new Color(.9f,.98f,1),0),new GradientColorKey(new Color(.16f,.5f,1),1)},new[]{new GradientAlphaKey(.95f,0),new GradientAlphaKey(0,1)});fade.color=gradient;
   var renderer=ps.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;ps.Play();return ps;}
 }
}
