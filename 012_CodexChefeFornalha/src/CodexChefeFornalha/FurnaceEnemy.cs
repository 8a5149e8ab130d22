/*
 * Runs a furnace boss on top of a native Character. Initialize switches off the character's own
 * AI, navigation, physics and colliders, then adds a damage hitbox, a lock-on point and a
 * CharacterController on this object. Movement goes to FurnaceMotor, and FurnaceFx draws the glow,
 * light and slam warning ring. Each frame, health drops are passed to the motor as hurt, visuals
 * are shown only while a player is near, and LateUpdate copies this transform onto the body. The
 * motor calls Impact for blows and shots; death stops the motor, effects and fireballs, and
 * reports victory at most once.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.AI;

namespace CodexChefeFornalha
{
    internal sealed class FurnaceEnemy : MonoBehaviour
    {
        /// <summary>
        /// Live fireballs. Shoot allows at most two, and destroyed ones show up as null and are
        /// pruned.
        /// </summary>
        readonly List<FurnaceProjectile> _shots = new List<FurnaceProjectile>();
        /// <summary>
        /// Reused buffer for FindCharactersInRange. _hit keeps a character listed twice to one hit
        /// per blow.
        /// </summary>
        private List<Character> _targets=new List<Character>();
        readonly HashSet<Character> _hit=new HashSet<Character>();
        Character _body;
        FurnaceMotor _motor;
        FurnaceFx _fx;
        FurnaceRig _rig;
        Collider[] _nativeColliders;
        Rigidbody[] _rigidbodies;
        Renderer[] _visual;
        Hitbox _receiver;
        SphereCollider _locking;
        Collider _emitterCollider;
        /// <summary>
        /// _health is the last health seen, used to detect drops. _report and _visibility are
        /// Time.time deadlines.
        /// </summary>
        bool _victoryReported,_shuttingDown;float _health,_report,_visibility;
        /// <summary>
        /// Must run before Update or LateUpdate does anything, since both return while _body or
        /// _motor is null. Throws when the native hitbox or lock layers are absent.
        /// </summary>
        internal void Initialize(Character body)
        {
            _body=body;
            // The native AI, agent, controller and root motion are disabled so they don't move the
            // body against the motor.
            var ai=body.GetComponent<CharacterAI>(); if(ai!=null)ai.enabled=false;
            var agent=body.GetComponent<NavMeshAgent>(); if(agent!=null)agent.enabled=false;
            var legacyControl=body.GetComponent<CharacterControl>(); if(legacyControl!=null)legacyControl.enabled=false;
            body.Animator.applyRootMotion=false;
            if(body.CharacterController!=null)body.CharacterController.enabled=false;
            _nativeColliders=body.GetComponentsInChildren<Collider>(true);
            foreach(var collider in _nativeColliders)collider.enabled=false;
            _rigidbodies=body.GetComponentsInChildren<Rigidbody>(true);
            foreach(var rigidbody in _rigidbodies){rigidbody.isKinematic=true;rigidbody.useGravity=false;}
            var hitLayer=LayerMask.NameToLayer("Hitbox");var lockLayer=LayerMask.NameToLayer("LockingPoints");
            // The lock layer must also be in Global.LockingPointsMask, or the lock-on point added
            // below could never be found.
            if(hitLayer<0||lockLayer<0||(Global.LockingPointsMask&(1<<lockLayer))==0)throw new InvalidOperationException("Native damage/lock layers absent");
            var hbObj=new GameObject("Fornalha_ReceptorDano");hbObj.transform.SetParent(body.transform,false);hbObj.layer=hitLayer;
            // A radius of 1.55 with height 4.6 and centre 2.3 spans from the feet to 4.6 m up.
            var cap=hbObj.AddComponent<CapsuleCollider>();cap.radius=1.55f;cap.height=4.6f;cap.center=Vector3.up*2.3f;
            CodexCombat.SummonInterop.Solidify(body,cap);
            _receiver=hbObj.AddComponent<Hitbox>();
            _receiver.OwnerChar=body;_receiver.Melee=true;_receiver.Ranged=true;
            var hitField=typeof(Character).GetField("m_hitboxes",BindingFlags.Instance|BindingFlags.NonPublic);
            // The private hitbox array is replaced by reflection so that only the new receiver
            // takes hits. This throws if the field is not found.
            if(hitField==null)throw new MissingFieldException("Character.m_hitboxes");hitField.SetValue(body,new Hitbox[]{_receiver});
            var lockObj=new GameObject("Fornalha_MiraNativa");lockObj.transform.SetParent(body.transform,false);
            lockObj.transform.localPosition=Vector3.up*2.6f;lockObj.layer=lockLayer;
            _locking=lockObj.AddComponent<SphereCollider>();_locking.radius=.2f;_locking.isTrigger=true;
            var lockPoint=lockObj.AddComponent<LockingPoint>();lockPoint.OwnerChar=body;lockPoint.HideFlare=false;
            _emitterCollider=CodexCombat.SummonInterop.EnsureEmitter(body);
            gameObject.layer=body.gameObject.layer;
            var cc=gameObject.AddComponent<CharacterController>();cc.radius=1.15f;cc.height=4.3f;cc.center=Vector3.up*2.15f;
            cc.skinWidth=.025f;cc.stepOffset=.30f;cc.slopeLimit=45;cc.minMoveDistance=0;
            var rig=GetComponent<FurnaceRig>();_rig=rig;_fx=gameObject.AddComponent<FurnaceFx>();_fx.Initialize(rig);
            _visual=GetComponentsInChildren<MeshRenderer>();
            _motor=gameObject.AddComponent<FurnaceMotor>();_motor.Initialize(rig,cc);
            // The motor aims at the nearest opponent within 40 m, or at null when there is none.
            _motor.Target=()=>{var victim=Plugin.NearestOpponent(transform.position,40);return victim==null?(Vector3?)null:victim.transform.position;};
            _motor.Paused=Plugin.Paused;
            _motor.Impact=Impact;_motor.Warning=_fx.Warn;_motor.Charge=_fx.Charge;_motor.RageChanged=_fx.Rage;
            _motor.Trace=Plugin.Instance.Diagnostic;
            // Seeding _health stops the first Update from reading the full health as a drop.
            _health=body.Stats.CurrentHealth;body.OnDeath+=NativeDeath;
        }
        void Update()
        {
            if(_body==null||_motor==null)return;
            // Catches a death that came without OnDeath. NativeDeath's own checks keep a repeat
            // call from reporting twice.
            if(!_body.Alive)NativeDeath();
            float health=_body.Stats.CurrentHealth;
            // Example: _health 500 and health 470 gives Hurt(30). A heal is not reported, but it
            // still resets the baseline.
            if(health<_health&&!_motor.Dead)_motor.Hurt(_health-health);
            _health=health;_motor.SetHealth(health);
            // Every 0.25 s the boss is shown only when a player is within 150 m.
            if(Time.time>=_visibility)
            {
                bool show=Plugin.NearestPlayer(transform.position,150f,false)!=null;
                foreach(var item in _visual)if(item!=null&&item.enabled!=show)item.enabled=show;
                _rig.SetVisible(show);_fx.Visible(show);_visibility=Time.time+.25f;
            }
            _shots.RemoveAll(p=>p==null);
            // Diagnostic state line every 15 s, only in detailed mode.
            if(Plugin.Instance.Detailed&&Time.time>=_report)
            {
                Plugin.Instance.Message("ESTADO="+_motor.Phase+";pos="+transform.position+";andou="+_motor.DistanceWalked.ToString("F1")+"m;vida="+health);
                _report=Time.time+15f;
            }
        }
        /// <summary>
        /// Shot spawns a fireball. Slam hits all round within 6 m. Any other blow hits a frontal
        /// melee cone.
        /// </summary>
        void Impact(FurnaceBlow blow)
        {
            if(_body==null||!_body.Alive||_motor.Dead||CharacterManager.Instance==null)return;
            if(blow==FurnaceBlow.Shot){Shoot();return;}
            bool wave=blow==FurnaceBlow.Slam;
            if(wave)_fx.Blast();
            _targets.Clear();_hit.Clear();
                    // The search radius (6 or 4) is wider than the final melee check of 3.8 m,
                    // which the filters below apply.
                    CharacterManager.Instance.FindCharactersInRange(transform.position,wave?6:4,ref _targets);
                    foreach(var target in _targets)
                    {
                        if(!Valid(target)||!_hit.Add(target))continue;
                        // Targets more than 2.5 m above or below are skipped. The distance is then
                        // measured on the ground plane only.
                        Vector3 offset=target.transform.position-transform.position;if(Mathf.Abs(offset.y)>2.5f)continue;offset.y=0;if(offset.magnitude>(wave?6:3.8f))continue;
                        // 60 degrees to each side gives a 120-degree frontal arc.
                        if(!wave&&Vector3.Angle(transform.forward,offset)>60)continue;
                        // The line from chest height, 2.6 m, to the target's centre must not cross
                        // environment geometry, so walls block blows.
                        if(Physics.Linecast(transform.position+Vector3.up*2.6f,target.CenterPosition,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))continue;
                        if(wave)
                        {
                            // The slam deals 30 fire, pushed away from the boss, with 50 impact,
                            // as its log line states.
                            target.ReceiveHit(null,new DamageList(DamageType.Types.Fire,30),offset.normalized,target.CenterPosition,45,1,_body,50,true);
                            if(Plugin.Instance.Detailed)Plugin.Instance.Message("ABALO:30fogo/50impacto,nao bloqueavel,"+target.Name);
                        }
                        else
                        {
                            // Left gives 26 physical and 35 impact, Right 22 and 25, and any other
                            // blow 34 and 55.
                            float physicalDamage=blow==FurnaceBlow.Left?26:blow==FurnaceBlow.Right?22:34;
                            float impactDamage=blow==FurnaceBlow.Left?35:blow==FurnaceBlow.Right?25:55;
                            // The returned guard state is used only for the log line.
                            bool guarded=CodexCombat.ChefeFornalhaPhysicalContactHit.Apply(this,_body,target,physicalDamage,offset.normalized,impactDamage,true);
                            if(Plugin.Instance.Detailed)Plugin.Instance.Message("CONTATO:"+blow+" "+(guarded?"BLOQUEADO":"ACERTOU")+";"+physicalDamage+"fisico/"+impactDamage+"impacto;"+target.Name);
                        }
                    }
        }
        /// <summary>
        /// A valid target is not the boss, is on the player side, and stands inside the arena's
        /// combat area.
        /// </summary>
        bool Valid(Character target)
        {
            return target!=_body&&CodexCombat.SummonInterop.IsPlayerSide(target)&&CodexTorretaRunica.ArenaCatalog.IsCombatPosition(target.transform.position.x,target.transform.position.y,target.transform.position.z);
        }
        void Shoot()
        {
            _shots.RemoveAll(p=>p==null);
            // The cap counts only live shots, because the list was just pruned.
            if(_shots.Count>=2)return;
            var shot=new GameObject("Fornalha_Projetil").AddComponent<FurnaceProjectile>();
            shot.transform.position=_fx.LaunchPoint;_shots.Add(shot);
            shot.Victim=IsVictim;shot.Hit=ShotHit;shot.Paused=Plugin.Paused;shot.Visible=()=>Plugin.NearestPlayer(shot.transform.position,150f,false)!=null;
            // Shots collide with environment geometry and look for victims on the Hitbox layer.
            shot.Initialize(_motor.Aim,Global.GeneralEnvironmentMask,1<<LayerMask.NameToLayer("Hitbox"));
            if(Plugin.Instance.Detailed)Plugin.Instance.Message("BOLA_FOGO:26fogo/12impacto,14m/s,36m,nao teleguiada.");
        }
        bool IsVictim(Collider col)
        {
            // A null collider, or one with no Hitbox above it, is no victim.
            var hb=col==null?null:col.GetComponentInParent<Hitbox>();return hb!=null&&Valid(hb.OwnerChar);
        }
        void ShotHit(Collider col,Vector3 position)
        {
            // Checked again on contact, because the boss may have died while the shot was in
            // flight.
            if(_body==null||!_body.Alive||_motor.Dead||!IsVictim(col))return;
            var target=col.GetComponentInParent<Hitbox>().OwnerChar;
            target.ReceiveHit(null,new DamageList(DamageType.Types.Fire,26),(target.CenterPosition-transform.position).normalized,position,45,1,_body,12,true);
            if(Plugin.Instance.Detailed)Plugin.Instance.Message("BOLA_FOGO acertou "+target.Name+",nao bloqueavel.");
        }
        void Dead()
        {
            if(_motor!=null)_motor.Kill();if(_fx!=null)_fx.Stop();
            // Stops the motor and effects, then destroys every fireball still in flight. Safe to
            // repeat, since the list is empty after the first call.
            foreach(var s in _shots)if(s!=null)UnityEngine.Object.Destroy(s.gameObject);
            _shots.Clear();
        }
        void NativeDeath()
        {
            Dead();
            // Victory is reported once, and only when health has reached zero. The flag set by
            // Shutdown or OnDestroy keeps a teardown from counting.
            if(_shuttingDown||_victoryReported||_body==null||_body.Stats==null||_body.Stats.CurrentHealth>0)return;
            _victoryReported=true;Plugin.ReportVictory(_body);
        }
        internal void Shutdown(){_shuttingDown=true;Dead();if(_motor!=null)_motor.enabled=false;}
        /// <summary>
        /// Runs after the motor has moved this object. The body follows, and native rigidbodies and
        /// colliders are forced off again each frame. The emitter collider is left alone there.
        /// </summary>
        void LateUpdate()
        {
            if(_body==null||_motor==null)return;
            _body.transform.SetPositionAndRotation(transform.position,transform.rotation);
            foreach(var item in _rigidbodies)if(item!=null){if(!item.isKinematic)item.isKinematic=true;if(item.useGravity)item.useGravity=false;}
            foreach(var item in _nativeColliders)if(item!=null&&item!=_emitterCollider&&item.enabled)item.enabled=false;
            // The receiver, lock point and emitter stay active only while the motor is alive, so a
            // dead boss can't be hit or targeted.
            if(_receiver!=null&&_receiver.gameObject.activeSelf==_motor.Dead)_receiver.gameObject.SetActive(!_motor.Dead);
            if(_locking!=null&&_locking.enabled==_motor.Dead)_locking.enabled=!_motor.Dead;
            if(_emitterCollider!=null&&_emitterCollider.enabled==_motor.Dead)_emitterCollider.enabled=!_motor.Dead;
        }
        /// <summary>
        /// Unsubscribes from OnDeath so the body no longer calls into a destroyed component.
        /// </summary>
        void OnDestroy(){_shuttingDown=true;if(_body!=null)_body.OnDeath-=NativeDeath;Dead();}
    }

    /// <summary>
    /// Builds the boss's glowing core, copper joints, core light and a ground ring for the slam
    /// warning. FurnaceEnemy drives it through its methods and the motor's callbacks.
    /// </summary>
    internal sealed class FurnaceFx : MonoBehaviour
    {
        Material _metal,_ember,_warning;
        Transform _core;Light _light;LineRenderer _ring;bool _alive=true,_visible=true;
        float _remaining,_length,_blast;bool _rage,_charging;
        Vector3 _floor,_floorAt,_drawnFloor;bool _floorValid;float _drawnRadius=-1;
        /// <summary>
        /// A unit circle of 96 points is computed once. _ringPoints is the reused buffer of world
        /// positions.
        /// </summary>
        readonly Vector3[] _circle=new Vector3[96],_ringPoints=new Vector3[96];
        /// <summary>
        /// Fireballs spawn 0.45 m ahead of the core.
        /// </summary>
        internal Vector3 LaunchPoint{get{return _core.position+transform.forward*.45f;}}
        internal void Initialize(FurnaceRig rig)
        {
            _metal=new Material(Shader.Find("Standard")){color=new Color(.32f,.16f,.065f)};
            _metal.SetFloat("_Metallic",.8f);_metal.SetFloat("_Glossiness",.48f);
            _ember=new Material(Shader.Find("Standard")){color=new Color(1,.25f,.035f)};
            _ember.EnableKeyword("_EMISSION");_ember.SetColor("_EmissionColor",new Color(2,.35f,.025f));
            _warning=new Material(Shader.Find("Sprites/Default"));
            var spine=rig.Bone("Bone.002");
            // Positions are given relative to the root, then reparented to the spine bone keeping
            // the same world pose.
            _core=Part("Nucleo_Fornalha",PrimitiveType.Sphere,spine,new Vector3(0,2.75f,1.0f),new Vector3(.52f,.52f,.3f),_ember);
            Part("Aro_Nucleo",PrimitiveType.Cylinder,spine,new Vector3(0,2.75f,.89f),new Vector3(.72f,.065f,.72f),_metal).rotation=transform.rotation*Quaternion.Euler(90,0,0);
            foreach(var jointName in new[]{"Bone.001_L.003","Bone.001_R.003"})
            {
                var joint=rig.Bone(jointName);
                // Joints the rig doesn't have are skipped.
                if(joint!=null){var go=GameObject.CreatePrimitive(PrimitiveType.Sphere);go.name="Junta_Cobre";go.transform.SetParent(joint,false);go.transform.localScale=new Vector3(.42f,.25f,.42f);Finish(go,_metal);}
            }
            _light=_core.gameObject.AddComponent<Light>();_light.color=new Color(1,.31f,.065f);_light.range=5;_light.intensity=.7f;_light.shadows=LightShadows.None;
            var ringObj=new GameObject("Aviso_Abalo_6m");ringObj.transform.SetParent(transform,false);
            _ring=ringObj.AddComponent<LineRenderer>();_ring.sharedMaterial=_warning;_ring.useWorldSpace=true;_ring.loop=true;_ring.positionCount=96;
            _ring.widthMultiplier=.12f;_ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;_ring.enabled=false;
            for(int i=0;i<_circle.Length;i++){float a=i*Mathf.PI*2/_circle.Length;_circle[i]=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));}
        }
        Transform Part(string name,PrimitiveType shape,Transform parent,Vector3 rootPosition,Vector3 scale,Material material)
        {
            var go=GameObject.CreatePrimitive(shape);go.name=name;go.transform.position=transform.TransformPoint(rootPosition);go.transform.rotation=transform.rotation;go.transform.localScale=scale;go.transform.SetParent(parent,true);Finish(go,material);return go.transform;
        }
        /// <summary>
        /// The collider is disabled first because Destroy only takes effect at the end of the
        /// frame.
        /// </summary>
        static void Finish(GameObject go,Material material){var c=go.GetComponent<Collider>();c.enabled=false;Destroy(c);var r=go.GetComponent<Renderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
        /// <summary>
        /// A new warning re-samples the floor under the boss. _length keeps the full duration for
        /// the colour fade.
        /// </summary>
        internal void Warn(float duration){_remaining=_length=duration;if(duration>0)_floorValid=false;}
        internal void Charge(bool value){_charging=value;}
        internal void Rage(bool value){_rage=value;}
        /// <summary>
        /// Starts a 0.5 s ring that grows outward.
        /// </summary>
        internal void Blast(){_blast=.5f;_floorValid=false;}
        internal void Visible(bool value){_visible=value;}
        internal void Stop(){_alive=false;_remaining=0;_blast=0;if(_light!=null)_light.enabled=false;if(_ring!=null)_ring.enabled=false;}
        void Update()
        {
            if(_ring==null)return;
            // Timers count down only while unpaused. Each step is capped at 0.25 s, so one long
            // frame can't skip a warning.
            if(!Plugin.Paused()){_remaining=Mathf.Max(0,_remaining-Mathf.Min(Time.deltaTime,.25f));_blast=Mathf.Max(0,_blast-Mathf.Min(Time.deltaTime,.25f));}
            _light.enabled=_alive&&_visible;
            // Base intensity is 2.1 while charging, 1.1 in rage and 0.7 otherwise. The sine adds a
            // flicker of ±0.12.
            float baseIntensity=_charging?2.1f:_rage?1.1f:.7f;
            _light.intensity=baseIntensity+Mathf.Sin(Time.time*5)*.12f;
            _ring.enabled=_alive&&_visible&&(_remaining>0||_blast>0);if(!_ring.enabled)return;
            // The colour goes from orange to red as the warning runs out. The 0.01 floor avoids
            // dividing by a zero length.
            _ring.endColor=_ring.startColor=Color.Lerp(new Color(1,.55f,.1f,.7f),new Color(1,.12f,.02f,.95f),1-_remaining/Mathf.Max(.01f,_length));
            // During a blast, alpha is _blast×2, fading from 1 to 0 over the 0.5 s.
            if(_blast>0)_ring.startColor=_ring.endColor=new Color(1,.4f,.02f,_blast*2);
            // The floor is re-sampled only when the boss has moved more than 1 cm (0.0001
            // squared).
            if(!_floorValid||(transform.position-_floorAt).sqrMagnitude>.0001f)
            {
                // With no surface under the boss, the ring stays hidden this frame.
                if(!CodexTorretaRunica.ArenaPlacement.TrySurface(transform.position,out _floor,out _)){_ring.enabled=false;return;}
                _floorAt=transform.position;_floorValid=true;
            }
            // During a warning the radius is 6, matching the slam's reach. During a blast it
            // grows: _blast 0.5 gives 0, 0.25 gives 3, and near 0 gives 6.
            float radius=_blast>0?6*(1-_blast/.5f):6;
            // The points are rebuilt only when the radius or floor has changed.
            if(radius!=_drawnRadius||(_floor-_drawnFloor).sqrMagnitude>.000001f)
            {
                // Lifted 3.5 cm above the surface.
                for(int i=0;i<_circle.Length;i++)_ringPoints[i]=_floor+Vector3.up*.035f+_circle[i]*radius;
                _ring.SetPositions(_ringPoints);_drawnFloor=_floor;_drawnRadius=radius;
            }
        }
        /// <summary>
        /// Materials made with new Material are not freed with the object, so they are destroyed
        /// here.
        /// </summary>
        void OnDestroy(){if(_metal!=null)Destroy(_metal);if(_ember!=null)Destroy(_ember);if(_warning!=null)Destroy(_warning);}
    }
}
