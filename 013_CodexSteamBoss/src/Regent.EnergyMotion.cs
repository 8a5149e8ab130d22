/*
 * Builds a flat-shaded crystal mesh and animates short-lived effect objects. EnergyMotion scales
 * each object from a start to an end size, spins it, drifts it by Velocity and fades each child
 * renderer's alpha through that renderer's own property block. It does nothing until Initialize
 * has run.
 */
using UnityEngine;
using CodexFendaHostil;

namespace CodexSteamBoss
{
    internal static class EnergyGeometry
    {
        // A compact eight-face crystal.
        internal static Mesh Diamond()
        {
            var p=new[]{new Vector3(0,0,1),new Vector3(1,0,0),new Vector3(0,1,0),new Vector3(-1,0,0),new Vector3(0,-1,0),new Vector3(0,0,-1)};
            var t=new[]{0,1,2,0,2,3,0,3,4,0,4,1,5,2,1,5,3,2,5,4,3,5,1,4};
            var v=new Vector3[t.Length]; var u=new Vector2[t.Length]; var c=new Color[t.Length]; var i=new int[t.Length];
            // Each triangle gets its own three vertices, so RecalculateNormals gives one flat
            // normal per face.
            for(var n=0;n<t.Length;n++) { v[n]=p[t[n]]; u[n]=Vector2.one*.5f; c[n]=Color.white; i[n]=n; }
            var m=new Mesh(); m.name="Regent_EnergyCrystal"; m. vertices=v; m.uv=u; m.colors=c; m.triangles=i;
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
    }

    // Mutating one shared material for expansion/fade would change every projectile at once.
    internal sealed class EnergyMotion : MonoBehaviour
    {
        internal Vector3 Velocity;
        Renderer[] _renderers;
        Color[] _tints;
        MaterialPropertyBlock _block;
        float _age,_duration;
        Vector3 _start,_end,_spin;

        internal void Initialize(float duration,Vector3 start,Vector3 end,Vector3 rotation)
        {
            _block=new MaterialPropertyBlock(); _duration=duration; _start=start;_end=end;_spin=rotation; transform.localScale=start;
            _renderers=GetComponentsInChildren<Renderer>(true); _tints=new Color[_renderers.Length];
            // A renderer with no _Tint in its block reads as all zero and is treated as white.
            for(var index=0;index<_renderers.Length;index++) { _renderers[index].GetPropertyBlock(_block); var tint=_block.GetColor("_Tint"); _tints[index]=tint==default(Color)?Color.white:tint; }
        }

        void Update()
        {
            Tick(Mathf.Min(Time.deltaTime,.05f),Plugin.Paused());
        }

        /// <summary>
        /// Does nothing while paused or before Initialize, and dt is clamped again because callers
        /// may pass any value.
        /// </summary>
        internal void Tick(float dt,bool paused)
        {
            if(paused||_renderers==null)return;
            dt=Mathf.Clamp(dt,0f,.05f);
            // Scale eases with SmoothStep and alpha scales by 1 − n², so halfway the alpha is 75%
            // of the starting tint.
            _age+=dt; var normalized=Mathf.Clamp01(_age/_duration);
            transform.localScale=Vector3.Lerp(_start,_end,Mathf.SmoothStep(0,1,normalized));
            transform.Rotate(_spin*dt,Space.Self);
            transform.position+=Velocity*dt;
            // Only alpha changes.
            for(var index=0;index<_renderers.Length;index++)
                if(_renderers[index] != null)
                {
                    _renderers[index].GetPropertyBlock(_block);
                    var tint=_tints[index]; tint.a*=1-normalized*normalized;
                    _block.SetColor("_Tint",tint); _renderers[index].SetPropertyBlock(_block);
                }
        }
    }
}
