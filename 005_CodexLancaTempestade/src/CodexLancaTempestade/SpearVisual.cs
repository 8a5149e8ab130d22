/*
 * Builds shared procedural assets lazily in Ensure and spawns objects that use them: a plasma
 * streak texture and material, a soft round spark texture and material, a spear mesh, and an icon
 * sprite. The objects are held or flying spears with flickering line arcs, and impact bursts with
 * radial arcs and particles. SpearFx animates those arcs each frame, follows the optional Paused
 * callback, and registers itself in Live. Release destroys every live effect before destroying the
 * shared assets, and it nulls their fields so the next Ensure or CreateIcon rebuilds them.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
namespace CodexLancaTempestade
{
    internal static class SpearVisual
    {
        /// <summary>
        /// Every SpearFx adds itself when bound and removes itself in OnDestroy.
        /// </summary>
        internal static readonly HashSet<SpearFx> Live = new HashSet<SpearFx>();
        /// <summary>
        /// When null, the effects are never paused, because the result is compared with `== true`.
        /// </summary>
        internal static Func<bool> Paused;
        static Texture2D streak, soft, iconTexture;
        static Material glow, spark; static Mesh mesh; static Sprite fallback;
        /// <summary>
        /// Builds the assets only when streak is null. A missing shader throws before anything is
        /// created, so a later call tries again.
        /// </summary>
        internal static void Ensure()
        {
            if (streak != null) return;
            var shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null) throw new InvalidOperationException("Lightning shader unavailable");
            // Pixels below map u from 0 to 1 along the length and v from -1 to 1 across the width.
            streak = new Texture2D(2048,256,TextureFormat.RGBA32,true){name="Tempestade_Plasma2K",filterMode=FilterMode.Trilinear,wrapMode=TextureWrapMode.Clamp};
            var texels=new Color32[2048*256];
            for(int y=0;y<256;y++)for(int x=0;x<2048;x++){float u=x/2047f,v=(y-127.5f)/127.5f;
                // Bright core across the width: 1 at v = 0, 0.25 at |v| = 0.5, and 0 at the edges.
                float knot=Mathf.Pow(Mathf.Max(0,1-Mathf.Abs(v)),2);
                // Raising the cosine to the 7th power narrows its stripes into thin veins, which
                // bend along u through the sine term.
                float branch=Mathf.Pow(Mathf.Max(0,Mathf.Cos(v*24+u*35+Mathf.Sin(u*40)*.6f)),7);
                // The factor `1 - v*v` forces alpha to 0 at both edges. Example: at the centre
                // with no vein, colour is (0.7, 0.92, 1) and alpha 0.65.
                texels[y*2048+x]=new Color(.15f+knot*.55f,.42f+knot*.5f,1,Mathf.Clamp01((knot*.65f+branch*.25f)*(1-v*v)));}
            // `Apply(true, true)` generates mipmaps and drops the CPU-side pixel copy, so the
            // texture cannot be read or edited afterwards.
            streak.SetPixels32(texels);streak.Apply(true,true);
            glow=new Material(shader){name="Tempestade_SharedPlasma",mainTexture=streak}; glow.SetColor("_TintColor",new Color(.3f,.65f,1f,.6f));
            soft=new Texture2D(256,256,TextureFormat.RGBA32,true){name="Tempestade_SoftRound",filterMode=FilterMode.Trilinear,wrapMode=TextureWrapMode.Clamp};
            // Round falloff, alpha `(1 - r²)³`: 1 at the centre, about 0.42 at r = 0.5, and 0 at
            // the corners.
            texels=new Color32[65536];for(int y=0;y<256;y++)for(int x=0;x<256;x++){float u=(x-127.5f)/127.5f,v=(y-127.5f)/127.5f;
                texels[y*256+x]=new Color(1,1,1,Mathf.Pow(Mathf.Max(0,1-u*u-v*v),3));}
            soft.SetPixels32(texels);soft.Apply(true,true);
            spark=new Material(shader){name="Tempestade_SharedSpark",mainTexture=soft}; spark.SetColor("_TintColor",new Color(.2f,.65f,1f,.55f));
            // 6 rings of 7 vertices. The seventh vertex repeats the first one's position at angle
            // 2π but has uv.y 1, so the texture wraps without a seam.
            var points=new Vector3[42];var uvs=new Vector2[42];var col=new Color[42];var t=new List<int>();
            // Rings run from tail z -0.95 to tip z 1.18. Zero radius at both ends closes them to
            // points, and the widest ring (0.12 at z 0.72) forms the head.
            float[] z={-.95f,-.75f,.55f,.72f,.86f,1.18f}, r={0,.035f,.035f,.12f,.07f,0};
            for(int ring=0;ring<6;ring++)for(int i=0;i<7;i++){int k=ring*7+i;float a=i*Mathf.PI*2/6;
                // uv.x maps z from -0.95 to 1.18 onto 0 to 1, since 2.13 is that span.
                points[k]=new Vector3(Mathf.Cos(a)*r[ring],Mathf.Sin(a)*r[ring],z[ring]); uvs[k]=new Vector2((z[ring]+.95f)/2.13f,i/6f); col[k]=new Color(.25f,.7f,1,.8f);
                // Each quad joins vertices k and k+1 with k+7 and k+8 on the next ring, giving 5 ×
                // 6 quads, or 60 triangles.
                if(ring<5&&i<6)t.AddRange(new[]{k,k+8,k+7,k,k+1,k+8});}
            mesh=new Mesh{name="Tempestade_SharedSpearMesh",vertices=points,uv=uvs,colors=col,triangles=t.ToArray()}; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }
        internal static GameObject Held(Transform hand,Vector3 direction)
        {
            // Parented with `worldPositionStays` false so the spear sits at the hand origin; the
            // world rotation is then set to face the given direction.
            var h=new GameObject("Tempestade_LancaNaMao"); h.transform.SetParent(hand,false);
            h.transform.rotation=Quaternion.LookRotation(direction,Vector3.up); Spear(h.transform,false); return h;
        }
        /// <summary>
        /// Uses the shared mesh and glow material through `sharedMesh`/`sharedMaterial`, so no
        /// per-object copies are made; the trail is added only when requested, after BindSpear.
        /// </summary>
        internal static void Spear(Transform parent,bool trail)
        {
            Ensure();
            var obj=new GameObject("LancaEletrica"); obj.transform.SetParent(parent,false);
            var filter=obj.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
            var render=obj.AddComponent<MeshRenderer>(); render.sharedMaterial=glow; render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; render.receiveShadows=false;
            obj.AddComponent<SpearFx>().BindSpear();
            if(trail){var trailRenderer=obj.AddComponent<TrailRenderer>();trailRenderer.sharedMaterial=glow;trailRenderer.time=.13f;trailRenderer.minVertexDistance=.12f;trailRenderer.startWidth=.08f;trailRenderer.endWidth=0;trailRenderer.startColor=new Color(.3f,.75f,1,.5f);trailRenderer.endColor=new Color(0,.1f,1,0);trailRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
        }
        internal static LineRenderer Line(Transform parent,string name,int count,float width)
        {
            var go=new GameObject(name); go.transform.SetParent(parent,false);
            // Positions are in the parent's local space, so the arcs move with the spear or burst
            // they belong to.
            var line=go.AddComponent<LineRenderer>(); line.useWorldSpace=false; line.positionCount=count; line.widthMultiplier=width; line.sharedMaterial=glow;
            line.startColor=new Color(.3f,.75f,1,.7f); line.endColor=new Color(.08f,.3f,1,.4f);
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows=false;
            return line;
        }
        internal static void Burst(Vector3 position)
        {
            Ensure();
            // Placed at a world position with no parent; its SpearFx destroys it after 0.7 s of
            // unpaused age.
            var burst=new GameObject("Tempestade_ImpactoEletrico"){transform={position=position}};
            burst.AddComponent<SpearFx>().BindBurst();
            // Stopped and cleared right after being added, because the main module's duration
            // cannot be changed while the system is playing.
            var system=burst.AddComponent<ParticleSystem>(); system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var main=system.main;
            main.loop=false;main.playOnAwake=false;main.duration=.5f;main.startLifetime=new ParticleSystem.MinMaxCurve(.2f,.55f);
            main.startSize=new ParticleSystem.MinMaxCurve(.035f,.09f);main.startSpeed=new ParticleSystem.MinMaxCurve(2,5);main.maxParticles=20;
            // Emission is off, so the only particles are the 18 emitted once below, within the cap
            // of 20.
            main.startColor=new Color(.3f,.8f,1,.7f);main.simulationSpace=ParticleSystemSimulationSpace.World;var emit=system.emission;emit.enabled=false;
            var shape=system.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.05f;
            var fade=system.colorOverLifetime;fade.enabled=true;var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.1f,.3f,1),1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});fade.color=g;
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial=spark;system.Play();system.Emit(18);
        }
        /// <summary>
        /// Built once and cached. It draws a thin diagonal stroke where |u - v| &lt; 0.04, and the
        /// stroke fades out where |u| is above 0.75.
        /// </summary>
        internal static Sprite CreateIcon()
        {
            if(fallback!=null)return fallback;
            iconTexture=new Texture2D(128,128,TextureFormat.RGBA32,true);var p=new Color32[128*128];
            for(int y=0;y<128;y++)for(int x=0;x<128;x++){float u=(x-63.5f)/63.5f,v=(y-63.5f)/63.5f;
                float raio=Mathf.Abs(u-v);
                p[y*128+x]=new Color(.2f,.7f,1,Mathf.Clamp01(1-raio*25)*Mathf.Clamp01((1-Mathf.Abs(u))*4));}
            iconTexture.SetPixels32(p);iconTexture.Apply(true,true);
            fallback=Sprite.Create(iconTexture,new Rect(0,0,128,128),new Vector2(.5f,.5f),128);return fallback;
        }
        internal static void Release()
        {
            // Iterates over copies of the sets so they can be cleared or changed while objects are
            // being destroyed.
            foreach(var aura in new List<SpearCastFx>(SpearCastFx.Live)) if(aura!=null)UnityEngine.Object.Destroy(aura.gameObject);
            SpearCastFx.Live.Clear();
            foreach(var fx in new List<SpearFx>(Live))if(fx!=null)UnityEngine.Object.Destroy(fx.gameObject);
            Live.Clear();
            // The effect objects are destroyed before the shared assets they reference. The nulled
            // fields then make Ensure and CreateIcon rebuild everything on their next call.
            foreach(var o in new UnityEngine.Object[]{streak,soft,glow,spark,mesh,fallback,iconTexture})if(o!=null)UnityEngine.Object.Destroy(o);
            iconTexture=null;soft=null;streak=null;spark=null;glow=null;mesh=null;fallback=null;
        }
    }

    public sealed class SpearFx : MonoBehaviour
    {
        LineRenderer[] arcs; float age; bool burst,paused;
        ParticleSystem particles; TrailRenderer trail;
        internal void BindSpear()
        {
            arcs=new LineRenderer[4];
            // Four arcs of 13 points each, drawn along the spear.
            for(int i=0;i<4;i++)arcs[i]=SpearVisual.Line(transform,"FioDeRaio",13,.018f);
            SpearVisual.Live.Add(this); Sample(0);
        }
        internal void BindBurst()
        {
            burst=true;arcs=new LineRenderer[8];
            // Eight radial arcs of 7 points, first sampled at 0.05 s so they start with visible
            // length.
            for(int i=0;i<8;i++)arcs[i]=SpearVisual.Line(transform,"RaioDoImpacto",7,.023f);
            SpearVisual.Live.Add(this);Sample(.05f);
        }
        internal void Sample(float time)
        {
            for(int line=0;line<arcs.Length;line++){
                var arc=arcs[line];
                // The phase advances 38 radians per second, and each line and point is offset so
                // the arcs flicker out of step.
                for(int i=0;i<arc.positionCount;i++){float t=i/(float)(arc.positionCount-1);float p=line*1.77f+i*2.63f+time*38;
                    // Spear arcs run from z -0.85 to 1.1, with sideways offset scaled by `sin(tπ)`
                    // so both ends stay on the axis.
                    if(!burst){float taper=Mathf.Sin(t*Mathf.PI);arc.SetPosition(i,new Vector3(Mathf.Sin(p)*.075f*taper,Mathf.Cos(p*1.17f)*.075f*taper,-.85f+t*1.95f));}
                    else{float f=line*Mathf.PI*2/arcs.Length;float radius=t*Mathf.Min(1.15f,time*4);arc.SetPosition(i,new Vector3(Mathf.Cos(f)*radius,Mathf.Sin(f)*radius,Mathf.Sin(p)*.07f*t));}}
                // Alpha falls linearly from full at age 0 to zero at 0.6 s.
                if(burst){float fade=Mathf.Clamp01(1-time/.6f);arc.startColor=new Color(.4f,.8f,1,fade*.6f);arc.endColor=new Color(.1f,.4f,1,fade*.2f);}
            }
        }
        void Update()
        {
            // Looked up lazily because the particle system and trail are added after BindBurst or
            // BindSpear has already run.
            if(particles==null)particles=GetComponent<ParticleSystem>();
            if(trail==null)trail=GetComponent<TrailRenderer>();
            bool pausedNow=SpearVisual.Paused?.Invoke()==true;
            // Acts only when the pause state changes: particles are paused or resumed, and trail
            // emission is switched off or on.
            if(pausedNow!=paused)
            {
                if(particles!=null){if(pausedNow)particles.Pause();else particles.Play();}
                if(trail!=null)trail.emitting=!pausedNow;
                paused=pausedNow;
            }
            // Age does not advance while paused, so a burst's 0.7 s lifetime counts only unpaused
            // time.
            if(pausedNow)return;
            age+=Time.deltaTime;Sample(age);
            if(burst&&age>.7f)Destroy(gameObject);
        }
        void OnDestroy(){SpearVisual.Live.Remove(this);}
    }
}
