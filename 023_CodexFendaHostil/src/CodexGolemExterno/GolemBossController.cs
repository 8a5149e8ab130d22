/*
 * Draws a golem's ground-slam telegraph and picks a place to drop loot after it dies.
 * StoneShockwave builds its rings, dust particles and private materials in Initialize, which must
 * run before Warn, Impact, Hide or SetVisible, because those methods use the objects it creates.
 * Each frame, Update turns the warning and impact timers into a ring's colour and size.
 * DeathDropGate lets a drop begin once and then be committed once. DropGround finds a floor within
 * reach of the death spot and checks that the spot there is not blocked.
 */
using System;
using BepInEx;
using UnityEngine;

namespace CodexGolemExterno {
    public sealed class StoneShockwave : MonoBehaviour {
        public const float Radius = 4.5f;
        /// <summary>
        /// Starts far in the past so ImpactActive is false and Update shows no wave until Impact is
        /// called.
        /// </summary>
        float _impactStart = -100f;
        LineRenderer _outer, _wave;
        ParticleSystem _dust;
        ParticleSystemRenderer _dustRenderer;
        Material _ringMaterial,_dustMaterial;
        Texture2D _dustTexture;
        float _warningStart,_warningEnd;
        bool _warning,_visible=true;
        /// <summary>
        /// Used as the layer mask when the rings are raycast onto the ground.
        /// </summary>
        int _environment;
        public bool WarningActive{get{return _warning;}}
        public bool ImpactActive{get{return Time.time-_impactStart<0.55f;}}
        public void Initialize(int environment){
            _environment=environment;
            // If the shader is missing this throws before anything is created, so later calls
            // would hit null fields.
            Shader shader=Shader.Find("Sprites/Default"); if(shader==null) throw new InvalidOperationException("Shockwave sprite shader missing");
            _ringMaterial=new Material(shader) {name="Golem_Abalo_Anel_Privado"};
            _outer=Ring("Aviso_Abalo",0.065f); _wave=Ring("Onda_Abalo",0.1f);
            _dustTexture=new Texture2D(32,32,TextureFormat.RGBA32,false); var pixels=new Color[1024];
            // Each pixel's alpha falls off with its distance from the centre, giving a soft round
            // dot; a pixel 7.75 from the centre has d=0.5 and alpha 0.5^1.6, about 0.33, and the
            // corners get alpha 0.
            for(int z=0;z<32;z++) for(int x=0;x<32;x++){ float d=Vector2.Distance(new Vector2(x,z),new Vector2(15.5f,15.5f))/15.5f; pixels[z*32+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-d),1.6f)); }
            _dustTexture.SetPixels(pixels); _dustTexture.Apply();
            _dustMaterial=new Material(shader) {name="Golem_Poeira_Privada",mainTexture=_dustTexture};
            // The -90 degree turn about X points the cone's axis straight up, so the dust rises
            // off the ground.
            var obj=new GameObject("Poeira_Abalo"); obj.transform.SetParent(transform,false); obj.transform.localPosition=Vector3.up*0.08f; obj.transform.localRotation=Quaternion.Euler(-90,0,0);
            // Stopped and cleared right away so nothing shows until Impact plays it.
            _dust=obj.AddComponent<ParticleSystem>(); _dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var main=_dust.main; main.playOnAwake=false; main.loop=false; main.duration=0.3f; main.maxParticles=48;
            main.startLifetime=new ParticleSystem.MinMaxCurve(0.5f,0.85f); main.startSpeed=new ParticleSystem.MinMaxCurve(0.8f,1.8f); main.startSize=new ParticleSystem.MinMaxCurve(0.22f,0.45f); main.startColor=new Color(0.7f,0.73f,0.76f,0.35f); main.gravityModifier=0.08f; main.simulationSpace=ParticleSystemSimulationSpace.World;
            // Only a single burst of 36 particles at time zero and no steady emission, which stays
            // under the 48-particle cap.
            var emission=_dust.emission; emission.rateOverTime=0; emission.SetBursts(new[]{new ParticleSystem.Burst(0,36)});
            var shape=_dust.shape; shape.shapeType=ParticleSystemShapeType.Cone; shape.angle=70; shape.radius=1.2f;
            var fade=_dust.colorOverLifetime; fade.enabled=true; Gradient gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)}); fade.color=new ParticleSystem.MinMaxGradient(gradient);
            _dustRenderer=obj.GetComponent<ParticleSystemRenderer>(); _dustRenderer.sharedMaterial=_dustMaterial; _dustRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; _dustRenderer.receiveShadows=false;
        }
        /// <summary>
        /// A duration of zero or less cancels any warning and hides both rings at once.
        /// </summary>
        public void Warn(float duration){ _warning=duration>0; _warningStart=Time.time; _warningEnd=Time.time+duration; if(!_warning){_outer.enabled=false;_wave.enabled=false;} }
        /// <summary>
        /// Stopping before Play clears the previous burst, so back-to-back impacts each replay from
        /// the start.
        /// </summary>
        public void Impact(){ _warning=false; _impactStart=Time.time; _dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); _dust.Play(); }
        public void Hide(){ _warning=false; _impactStart=-100; _outer.enabled=false; _wave.enabled=false; _dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); }
        /// <summary>
        /// Only the renderers are hidden, and the timers keep running, so the rings come back on
        /// the next Update if a warning or impact is still active.
        /// </summary>
        public void SetVisible(bool visible){ _visible=visible; _dustRenderer.enabled=visible; if(!visible){_outer.enabled=false;_wave.enabled=false;} }
        void Update(){
            if(_outer==null) return;
            float impact=Time.time-_impactStart;
            bool active=impact>=0 && impact<0.55f;
            _outer.enabled=_wave.enabled=_visible && (_warning || active);
            if(!_outer.enabled) return;
            // With a 2 s warning and 1 s elapsed, progress is 0.5 and the inner ring's radius is
            // Lerp(0.3,4.5,0.5)=2.4. Update never clears _warning, so once the time is up the ring
            // stays at full size until Impact or Hide. During an impact, progress runs 0 to 1 over
            // 0.55 s, and the colour's alpha fades as 1-progress.
            float progress=_warning?Mathf.InverseLerp(_warningStart,_warningEnd,Time.time):Mathf.Clamp01(impact/0.55f);
            Color color=_warning?new Color(1f,0.68f,0.22f,0.85f):new Color(0.8f,0.88f,1f,1f-progress);
            _outer.startColor=_outer.endColor=color; _wave.startColor=_wave.endColor=color;
            PositionRing(_outer,Radius); PositionRing(_wave,Mathf.Lerp(0.3f,Radius,progress));
        }
        /// <summary>
        /// Uses _ringMaterial, so it can run only after that material exists. World-space points
        /// let PositionRing place each point on the terrain every frame.
        /// </summary>
        LineRenderer Ring(string name,float width){
            var obj=new GameObject(name); obj.transform.SetParent(transform,false); var line=obj.AddComponent<LineRenderer>();
            line.sharedMaterial=_ringMaterial; line.useWorldSpace=true; line.loop=true; line.positionCount=64; line.widthMultiplier=width; line.enabled=false;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows=false;
            return line;
        }
        void PositionRing(LineRenderer line,float radius){
            for(int i=0;i<64;i++){ float a=i*Mathf.PI*2f/64f; var p=transform.position+new Vector3(Mathf.Sin(a)*radius,0.08f,Mathf.Cos(a)*radius);
                // Casts from 1 unit above the point down 2.5 units to lay the ring just above the
                // ground. On a miss the point stays 0.08 above the golem's height.
                if(Physics.Raycast(p+Vector3.up,Vector3.down,out RaycastHit hit,2.5f,_environment,QueryTriggerInteraction.Ignore)) p.y=hit.point.y+0.035f;
                line.SetPosition(i,p);
            }
        }
        /// <summary>
        /// Frees the assets made in Initialize, which are not destroyed along with their
        /// GameObjects.
        /// </summary>
        void OnDestroy(){ if(_ringMaterial!=null) Destroy(_ringMaterial); if(_dustMaterial!=null) Destroy(_dustMaterial); if(_dustTexture!=null) Destroy(_dustTexture); }
    }
    /// <summary>
    /// Each flag only ever goes from false to true except _armed, so once a drop has begun or been
    /// cancelled it can never start again.
    /// </summary>
    public sealed class DeathDropGate {
        bool _armed,_started,_cancelled,_attempted;
        public bool Pending { get { return _started && !_cancelled && !_attempted; } }
        /// <summary>
        /// Records whether the monster was alive when armed; arming while dead leaves the gate
        /// unable to begin.
        /// </summary>
        public void Arm(bool alive) { if (!_cancelled && !_started) _armed = alive; }
        public bool TryBegin(bool dead, bool authority, bool ready) {
            if (!_armed || _started || _cancelled || !dead || !authority || !ready) return false;
            _started = true;
            return true;
        }
        /// <summary>
        /// Succeeds at most once, and only after TryBegin has succeeded and nothing has cancelled.
        /// </summary>
        public bool TryCommit(bool dead, bool authority, bool ready) {
            if (!Pending || !dead || !authority || !ready) return false;
            _attempted = true;
            return true;
        }
        public void Cancel() { _cancelled = true; }
    }
    public static class DropGround {
        public static bool TryFloor(Vector3 hint,int mask,out Vector3 surface,out Collider support) {
            surface=hint; support=null;
            // The ray starts at height 280 and travels 60 units, so only surfaces between 220 and
            // 280 can be hit.
            RaycastHit[] hits=Physics.RaycastAll(new Ray(new Vector3(hint.x,280,hint.z),Vector3.down),60f,mask,QueryTriggerInteraction.Ignore);
            for(int i=0;i<hits.Length;i++){
                Collider collider=hits[i].collider;
                // Skips disabled colliders, triggers and any slope whose normal's y is below 0.65.
                if(collider==null || !collider.enabled || collider.isTrigger || hits[i].point.y<220 || hits[i].normal.y<0.65f) continue;
                string name=collider.name;
                if(name!="Piso_Principal_Colisor" && name!="Campo_Branco_Cidade" && !name.StartsWith("Campo_Oeste_Setor_",StringComparison.Ordinal)) continue;
                // Of the accepted hits, keeps the highest. With none, it returns false and the
                // surface stays at the hint.
                if(support==null || hits[i].point.y>surface.y){ support=collider; surface=hits[i].point; }
            }
            return support!=null;
        }
        public static bool TryLootPoint(Vector3 deathPosition,Vector3 forward,int mask,out Vector3 position) {
            // Flattens the facing. A facing that is almost vertical or zero falls back to world
            // forward.
            forward.y=0; forward=forward.sqrMagnitude<0.01f?Vector3.forward:forward.normalized;
            Vector3 right=Vector3.Cross(Vector3.up,forward);
            // Tries 1.5 units to the right, left, front and back, and finally the death spot
            // itself.
            Vector3[] offsets=new Vector3[]{right*1.5f,-right*1.5f,forward*1.5f,-forward*1.5f,Vector3.zero};
            for(int attempt=0;attempt<offsets.Length;attempt++){
                Vector3 surface; Collider support;
                // Rejects floors more than 4 units above or below where the monster died.
                if(!TryFloor(deathPosition+offsets[attempt],mask,out surface,out support) || Mathf.Abs(surface.y-deathPosition.y)>4) continue;
                Collider[] overlaps=Physics.OverlapSphere(surface+Vector3.up*0.4f,0.35f,mask,QueryTriggerInteraction.Ignore);
                bool blocked=false;
                // A spot is blocked if any collider other than the floor, within 0.35 of a point
                // 0.4 above the surface, reaches more than 0.12 above it.
                for(int i=0;i<overlaps.Length;i++) if(overlaps[i]!=support && overlaps[i].bounds.max.y>surface.y+0.12f){ blocked=true; break; }
                if(blocked) continue;
                position=surface+Vector3.up*0.2f;
                return true;
            }
            // When every candidate fails, the death position is returned unchanged along with
            // false.
            position=deathPosition; return false;
        }
    }
    public enum StoneBlow { RightPunch,LeftPunch,GroundSlam }
}
