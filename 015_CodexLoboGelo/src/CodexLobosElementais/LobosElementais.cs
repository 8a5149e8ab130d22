/*
 * Fire-themed support code: a Plugin singleton that forwards lookups and messages to other
 * namespaces, and a straight-line FireBolt projectile. FireBolt looks for hits with an overlap at
 * its current position followed by a sweep along its step. FireVisual builds the soft round sprite
 * and the particle system the bolt uses, WolfCombat holds a geometric bite test, and
 * InvisibleReceiver keeps the renderers under it switched off. FireBolt.Initialize must run before
 * the first Update, which reads the renderer list built there.
 */
using SideLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
namespace CodexLobosElementais
{
    internal sealed class Plugin
    {
        internal static readonly Plugin Instance = new Plugin();
        internal static Character NearestPlayer(Vector3 p,float r) => CodexValePrismatico.Plugin.NearestPlayer(p,r,r<=40);
        internal static Character NearestOpponent(Vector3 p, float r) => CodexFendaHostil.SummonCombat.NearestOpponent(p, r);
        internal void Message(string s) => CodexValePrismatico.Plugin.Report("Brasas",s);
    }
    // As mecânicas do lobo ficam em classes próprias: uma falha local aqui não
    // pode invalidar SCT, arcos, explosão ou a câmera.
    public sealed class FireBolt : MonoBehaviour
    {
        public const float Speed = 12f;
        public const float Radius = .18f;
        public const float Range = 18f;
        /// <summary>
        /// Decides which colliders count as targets, and also lets FindCollision accept trigger
        /// colliders that it approves.
        /// </summary>
        public Func<Collider,bool> Victim;
        public Action<Collider,Vector3> Hit;
        public Func<bool> Paused;
        public Func<bool> Visible;
        public bool Finished { get; private set; }
        public float Travelled { get; private set; }
        public Vector3 Direction { get; private set; }
        private int _environment, _targets;
        private float _age;
        private Material _material;
        private Texture2D _texture;
        private Renderer[] _renderers;
        public void Initialize(Vector3 direction, int environment, int targets)
        {
            // A zero vector cannot be normalized into a heading.
            if (direction.sqrMagnitude < .001f) throw new ArgumentException("Projectile has no direction");
            Direction = direction.normalized; _environment = environment; _targets = targets;
            _texture = FireVisual.Sprite();
            _material = new Material(Shader.Find("Sprites/Default")); _material.mainTexture = _texture;
            FireVisual.Particles(transform,_material,42f,.32f,.2f,new Color(1,.35f,.04f,.9f));
            var trail = gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = _material;
            trail.time = .28f; trail.startWidth = .32f; trail.endWidth = .01f;
            trail.startColor = new Color(1f, .7f, .15f, .85f); trail.endColor = new Color(.9f, .08f, 0f, 0f);
            trail.minVertexDistance = .04f; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderers = GetComponentsInChildren<Renderer>();
        }
        private void Update()
        {
            if (Finished) return;
            // Visibility is applied even while paused; a null Visible means always shown.
            bool visible = Visible == null || Visible();
            foreach (var r in _renderers) r.enabled = visible;
            if (Paused != null && Paused()) return;
            float dt = Mathf.Min(Time.deltaTime, .05f); _age += dt;
            // The step is clipped so total travel never passes Range. With Travelled at 17.9 and
            // dt at 0.05, the step is min(0.6, 0.1) = 0.1.
            float step = Mathf.Min(Speed * dt, Range - Travelled);
            // A hit on solid environment only destroys the bolt; Hit runs only for colliders that
            // Victim accepts.
            if (FindCollision(transform.position, Direction, step, _environment, _targets, Victim, out Collider collider, out Vector3 point))
            { Finished = true; if (collider != null && Victim != null && Victim(collider)) Hit?.Invoke(collider, point); Destroy(gameObject); return; }
            transform.position += Direction * step; Travelled += step;
            if (Travelled >= Range - .001f || _age >= 3f) { Finished = true; Destroy(gameObject); }
        }
        public static bool FindCollision(Vector3 start,Vector3 direction,float length,int environment,int targets,Func<Collider,bool> victim,out Collider collider,out Vector3 point)
        {
            // Anything already overlapping the start counts as an immediate hit at the start
            // point. Otherwise the sweep keeps the nearest qualifying hit within the step length.
            collider = null; point = start; float best = length + .001f;
            foreach (var o in Physics.OverlapSphere(start, Radius, environment | targets, QueryTriggerInteraction.Collide))
                if (((!o.isTrigger && (environment & (1 << o.gameObject.layer)) != 0) || (victim != null && victim(o))))
                { collider = o; point = start; return true; }
            foreach (var h in Physics.SphereCastAll(start, Radius, direction, length, environment | targets, QueryTriggerInteraction.Collide))
                if (((!h.collider.isTrigger && (environment & (1 << h.collider.gameObject.layer)) != 0) || (victim != null && victim(h.collider))) && h.distance < best)
                {
                    best = h.distance;collider=h.collider;point=h.point;
                }
            return collider != null;
        }
        /// <summary>
        /// The bolt created this material and texture, so it frees them itself.
        /// </summary>
        private void OnDestroy() { if (_material != null) Destroy(_material); if (_texture != null) Destroy(_texture); }
    }
    public static class FireVisual
    {
        /// <summary>
        /// Builds a 64×64 white texture whose alpha is (1−d)^1.6, where d is the distance from the
        /// centre scaled so the edge midpoints sit at 1. At d = 0.5, alpha is about 0.33; the edges
        /// and corners are fully clear.
        /// </summary>
        public static Texture2D Sprite()
        {
            var t = new Texture2D(64,64,TextureFormat.RGBA32,false);
            var px=new Color[64*64];
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                float d=new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;
                float a=Mathf.Pow(Mathf.Clamp01(1-d),1.6f);
                px[y*64+x]=new Color(1,1,1,a);
            }
            t.SetPixels(px);t.Apply();return t;
        }
        public static ParticleSystem Particles(Transform parent,Material material,float rate,float lifetime,float size,Color color)
        {
            var go=new GameObject("Chamas");go.transform.SetParent(parent,false);
            // Emission is stopped and cleared while the settings are applied, then started at the
            // end.
            var ps=go.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main;main.startLifetime=lifetime;main.startSize=new ParticleSystem.MinMaxCurve(size*.4f,size);
            main.startSpeed=new ParticleSystem.MinMaxCurve(.3f,1.2f);main.startColor=color;main.maxParticles=48;
            // World space leaves emitted flames behind as the parent moves, and the negative
            // gravity makes them drift slightly upward.
            main.simulationSpace=ParticleSystemSimulationSpace.World;main.gravityModifier=-.05f;
            var em=ps.emission;em.rateOverTime=rate;
            var sh=ps.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=.09f;
            var col=ps.colorOverLifetime;col.enabled=true;
            // Particles fade from yellow to deep red while alpha drops from 0.95 to 0.
            var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(new Color(1,.8f,.25f),0),new GradientColorKey(new Color(.8f,.08f,.01f),1)},new[]{new GradientAlphaKey(.95f,0),new GradientAlphaKey(0,1)});
            col.color=g;var r=ps.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();return ps;
        }
    }
    public static class WolfCombat
    {
        /// <summary>
        /// True when the feet are within 1.8 units vertically, 2.3 horizontally and 50° of forward,
        /// and no environment blocks the line from 0.9 above the origin to the centre.
        /// </summary>
        public static bool CanBite(Vector3 origin,Vector3 forward,Vector3 feet,Vector3 center,int environment)
        {
            var d=feet-origin;d.y=0;
            return Mathf.Abs(feet.y-origin.y)<1.8f&&d.magnitude<=2.3f&&Vector3.Angle(forward,d)<=50f&&!Physics.Linecast(origin+Vector3.up*.9f,center,environment,QueryTriggerInteraction.Ignore);
        }
    }
    internal sealed class InvisibleReceiver:MonoBehaviour
    {
        private readonly List<Renderer> renderers=new List<Renderer>();
        private float started=-1,nextScan;
        private void LateUpdate()
        {
            if(started<0)started=Time.unscaledTime;
            // Inactive children are included. The scan repeats every 0.15 s for the first 4 s,
            // then every second, so later renderers are still caught.
            if(Time.unscaledTime>=nextScan){GetComponentsInChildren<Renderer>(true,renderers);nextScan=Time.unscaledTime+(Time.unscaledTime-started<4f?.15f:1f);}
            // Renderers are disabled again every frame, so anything that re-enables them is undone
            // within the same frame.
            foreach(var r in renderers)if(r!=null&&r.enabled)r.enabled=false;
        }
    }
}
