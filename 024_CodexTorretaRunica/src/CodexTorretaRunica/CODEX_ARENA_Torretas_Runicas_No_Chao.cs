/*
 * Turns a spawned character body into a stationary beam turret by pinning it to a floor anchor,
 * switching off its movement and hitboxes, and giving it a single capsule hit receiver. Each
 * frame, TurretController aims the head at the nearest opponent and feeds line of sight into a
 * BeamCycle. During the firing phase it damages each player-side character inside the beam at most
 * once. When the body dies, the turret is kept as an inert carcass. TurretCatalog holds the fixed
 * TurretSpec values that drive the damage, timing, status build-up and size.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using SideLoader;
using CombatInterop = CodexCombat.SummonInterop;

namespace CodexTorretaRunica {
    internal sealed class TurretController : MonoBehaviour {
        /// <summary>
        /// _hit records who the current beam has already struck, and _targets is a reused buffer
        /// that FindCharactersInRange fills.
        /// </summary>
        readonly HashSet<Character> _hit=new HashSet<Character>(); List<Character> _targets=new List<Character>();
        readonly RaycastHit[] _beamHits=new RaycastHit[32];
        Character _body; TurretVisual _visual; Vector3 _anchor,_direction; BeamCycle _cycle; TurretSpec _spec; StatusEffect _status; bool _ready,_broken; BeamPhase _previous; float _nextVisibility;
        Collider[] _brokenColliders; Collider _emitterCollider; SphereCollider _lockingCollider;
        internal void Initialize(Character body,TurretVisual visual,Vector3 floor,TurretSpec spec) {
            _spec=spec; _cycle=new BeamCycle(spec.Warning,spec.Fire,spec.Cooldown);
            if(spec.Status!=null){_status=ResourcesPrefabManager.Instance.GetStatusEffectPrefab(spec.Status);
                Plugin.Instance.Message(spec.Name,_status!=null?"Status nativo encontrado: "+_status.IdentifierName:"AVISO: status nativo ausente: "+spec.Status+"; dano elemental permanece, status nao aplicado.");}
            _body=body;_visual=visual;_anchor=floor+Vector3.up*0.08f;
            // The AI, navigation agent, character control, root motion and character controller
            // are all disabled, so that only this component moves the body.
            var ai=body.GetComponent<CharacterAI>(); if(ai!=null)ai.enabled=false; var agent=body.GetComponent<UnityEngine.AI.NavMeshAgent>(); if(agent!=null)agent.enabled=false; var control=body.GetComponent<CharacterControl>(); if(control!=null)control.enabled=false;
            body.Animator.applyRootMotion=false; if(body.CharacterController!=null)body.CharacterController.enabled=false;
            foreach(var hitbox in body.GetComponentsInChildren<Hitbox>(true))foreach(var c in hitbox.GetComponents<Collider>())c.enabled=false;
            // NameToLayer returns -1 when the layer is missing, so the following check throws
            // instead of leaving the receiver on an invalid layer.
            var receiverGo=new GameObject("Torreta_Receptor_Nativo_"+spec.Id); receiverGo.transform.SetParent(body.transform,false); receiverGo.layer=LayerMask.NameToLayer("Hitbox");
            if(receiverGo.layer<0)throw new InvalidOperationException("Camada Hitbox nativa nao encontrada.");
            // The capsule scales with the spec; at Scale 1.2 it has radius 0.792, height 2.136 and
            // a centre 1.008 up.
            var col=receiverGo.AddComponent<CapsuleCollider>(); col.radius=0.66f*spec.Scale; col.height=1.78f*spec.Scale; col.center=Vector3.up*0.84f*spec.Scale;
            CombatInterop.Solidify(body,col); var hb=receiverGo.AddComponent<Hitbox>(); hb.OwnerChar=body; hb.Melee=hb.Ranged=true;
            _lockingCollider=CombatInterop.EnsureLockingPoint(body,Vector3.up*1.2f*spec.Scale);
            _emitterCollider=CombatInterop.EnsureEmitter(body);
            // The private hitbox array is replaced through reflection so the character lists only
            // the new receiver.
            var field=typeof(Character).GetField("m_hitboxes",BindingFlags.Instance|BindingFlags.NonPublic);
            if(field==null)throw new MissingFieldException("Character.m_hitboxes"); field.SetValue(body,new[]{hb});
            // _ready is set last, so Update and LateUpdate stay idle until every step above has
            // succeeded.
            body.OnDeath=(UnityEngine.Events.UnityAction)Delegate.Combine(body.OnDeath,new UnityEngine.Events.UnityAction(OnBroken)); _ready=true;
        }
        void Update(){ if(!_ready || _body==null || _visual==null)return;
            if(!Plugin.CombatSceneReady){ _visual.HideBeam(); return; }
            if(!_body.Alive)OnBroken();
            // Visibility is rechecked only every 0.25 seconds and depends on whether any player is
            // within 150 units of the anchor.
            if(Time.time>=_nextVisibility){ _visual.SetVisible(Plugin.NearestPlayer(_anchor,150f,false)!=null); _nextVisibility=Time.time+0.25f; }
            if(_broken)return;
            var target=Plugin.NearestOpponent(_visual.Muzzle,_spec.Range);
            // Line of sight counts only if the environment raycast reaches to within 0.03 of the
            // target's centre.
            bool sees=false; if(target!=null){ var wanted=(target.CenterPosition-_visual.Muzzle).normalized; float distance=Vector3.Distance(_visual.Muzzle,target.CenterPosition); sees=ClipBeam(_visual.Muzzle,wanted,distance)>=distance-0.03f;
                // The head turns at up to 180 degrees per second and stays locked while firing.
                // The cycle receives "sees" only when the head is within 8 degrees of the target.
                if(_cycle.Phase!=BeamPhase.Firing)_visual.Head.rotation=Quaternion.RotateTowards(_visual.Head.rotation,Quaternion.LookRotation(wanted),180f*Time.deltaTime); sees=sees&&Vector3.Angle(_visual.Head.forward,wanted)<8f; }
            var phase=_cycle.Step(Time.time,_body.Alive,sees);
            if(phase!=_previous){ if(phase==BeamPhase.Warning)_visual.SetCharge(true);
                // The beam direction is frozen when firing starts and _hit is cleared, so a target
                // is hit once per beam even if it stays inside the beam.
                if(phase==BeamPhase.Firing){_direction=_visual.Head.forward;_hit.Clear(); if(Plugin.Instance.Detailed)Plugin.Instance.Message(_spec.Name,"Disparo: "+_spec.Damage+" "+_spec.Element+"/"+_spec.Impact+" impacto; um acerto por alvo neste feixe.");}
                if(phase==BeamPhase.Idle||phase==BeamPhase.Cooldown){_visual.SetCharge(false);_visual.HideBeam();}
                _previous=phase;}
            if(phase!=BeamPhase.Firing)return;
            var start=_visual.Muzzle; float length=ClipBeam(start,_direction,_spec.Range); _visual.ShowBeam(start,start+_direction*length);
            // Decay, Fire and Frost map to their damage types, and any other element falls back to
            // Electric.
            _targets.Clear(); CharacterManager.Instance.FindCharactersInRange(start,_spec.Range+1f,ref _targets); DamageType.Types damageType=_spec.Element==TurretElement.Decay?DamageType.Types.Decay:_spec.Element==TurretElement.Fire?DamageType.Types.Fire:_spec.Element==TurretElement.Frost?DamageType.Types.Frost:DamageType.Types.Electric;
            foreach(Character other in _targets){ if(!CombatInterop.IsPlayerSide(other)||_hit.Contains(other)||!Plugin.AllowsTarget(other))continue;
                // along is the target's projection onto the beam; anything behind the muzzle or
                // past the clipped length is skipped.
                Vector3 relative=other.CenterPosition-start; float along=Vector3.Dot(relative,_direction); if(along<0f||along>length)continue;
                // The target must lie within 0.55 of the beam axis; for example, 0.4 off-axis
                // gives 0.16, which is under 0.3025 and counts as a hit.
                if(BeamCycle.DistanceToSegmentSquared(relative.x,relative.y,relative.z,_direction.x,_direction.y,_direction.z,length)>0.55f*0.55f)continue;
                // A second raycast runs from the nearest beam point to the target centre so walls
                // between them block the hit. Near-zero offsets skip the raycast to avoid
                // normalizing a zero vector.
                Vector3 point=start+_direction*along; Vector3 toTarget=other.CenterPosition-point; if(toTarget.sqrMagnitude>0.001f&&ClipBeam(point,toTarget.normalized,toTarget.magnitude)<toTarget.magnitude-0.01f)continue;
                _hit.Add(other); other.ReceiveHit(null,new DamageList(damageType,_spec.Damage),_direction,other.CenterPosition,45f,1f,_body,_spec.Impact,true);
                // Build-up is applied only when the spec names a status and a prefab for it was
                // found.
                if(_status!=null && other.Alive && other.StatusEffectMngr!=null)other.StatusEffectMngr.AddStatusEffectBuildUp(_status,_spec.Buildup,_body);
                if(Plugin.Instance.Detailed)Plugin.Instance.Message(_spec.Name,"Acerto confirmado em "+other.Name+(_status==null?".":"; acumulo nativo "+_spec.Status+"="+_spec.Buildup+"%."));}
        }
        /// <summary>
        /// Returns the beam length shortened to the nearest environment hit, or the full length
        /// when nothing is hit.
        /// </summary>
        float ClipBeam(Vector3 start,Vector3 direction,float length){
            int hits=Physics.RaycastNonAlloc(start,direction,_beamHits,length,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore);
            // A full 32-slot buffer may have dropped hits, so the query is repeated with
            // RaycastAll to see every collider.
            var selected=_beamHits; if(hits==_beamHits.Length){selected=Physics.RaycastAll(start,direction,length,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore);hits=selected.Length;}
            // Colliders belonging to the turret body or its visual are ignored so the turret never
            // blocks its own beam.
            for(int i=0;i<hits;i++){var raycastHit=selected[i];if(raycastHit.collider!=null&&!raycastHit.collider.transform.IsChildOf(transform)&&!raycastHit.collider.transform.IsChildOf(_visual.transform))length=Mathf.Min(length,raycastHit.distance);}
            return length; }
        /// <summary>
        /// The _broken guard makes this safe to call from both the OnDeath event and the Alive
        /// check in Update.
        /// </summary>
        void OnBroken(){ if(_broken)return; _broken=true; _cycle.Step(Time.time,false,false); _visual.Break();
            if(_emitterCollider!=null)_emitterCollider.enabled=false; if(_lockingCollider!=null)_lockingCollider.enabled=false;
            // The body's colliders are cached here so LateUpdate can keep them switched off.
            _brokenColliders=GetComponentsInChildren<Collider>(true);
            Plugin.Instance.Message(_spec.Name,"DESATIVADA por dano nativo; vida="+_body.Stats.CurrentHealth+". Carcaca mantida; F10 perto dela recria somente esta."); }
        void LateUpdate() {
            // The position is reset to the anchor every frame because nothing else holds the body
            // in place.
            if(!_ready||_body==null)return; transform.position=_anchor;
            if(_broken)foreach(var collider in _brokenColliders)if(collider!=null&&collider.enabled)collider.enabled=false;
        }
        /// <summary>
        /// Delegate equality is by target and method, so this removes the handler added in
        /// Initialize.
        /// </summary>
        void OnDestroy(){ if(_body!=null)_body.OnDeath=(UnityEngine.Events.UnityAction)Delegate.Remove(_body.OnDeath,new UnityEngine.Events.UnityAction(OnBroken)); if(_visual!=null)_visual.HideBeam(); }
    }
    /// <summary>
    /// An immutable record of one turret; Warning, Fire and Cooldown feed BeamCycle, and a null
    /// Status means elemental damage only.
    /// </summary>
    public sealed class TurretSpec { public readonly string Id,Name,Status; public readonly TurretElement Element; public readonly TurretShape Shape; public readonly float X,Z,Health,Range,Damage,Impact,Warning,Fire,Cooldown,Buildup,Scale,Red,Green,Blue;
        public TurretSpec(string id,string name,float x,float z,float health,float range,float damage,float impact,float warning,float fire,float cooldown,TurretElement element,string status,float buildup,TurretShape shape,float scale,float red,float green,float blue){Id=id;Name=name;X=x;Z=z;Health=health;Range=range;Damage=damage;Impact=impact;Warning=warning;Fire=fire;Cooldown=cooldown;Element=element;Status=status;Buildup=buildup;Shape=shape;Scale=scale;Red=red;Green=green;Blue=blue;} }
    /// <summary>
    /// Arguments follow constructor order: position X and Z, health, range, damage, impact, the
    /// three cycle times, element, status, build-up, shape, scale and RGB colour.
    /// </summary>
    public static class TurretCatalog { public static readonly TurretSpec[] All=new[]{
        new TurretSpec("azul","Sentinela Runica de Treino",-18,-40,1,12,12,8,1.1f,.45f,3.2f,TurretElement.Electric,null,0,TurretShape.Original,1,.15f,.65f,1), new TurretSpec("vibora","Vibora",18,-44,24,8,6,0,.25f,.16f,.55f,TurretElement.Decay,"Poisoned",35,TurretShape.Viper,1.1f,.38f,1,.08f),
        new TurretSpec("esmeralda","Esmeralda",46,-9,32,16,8,0,.55f,.22f,1.1f,TurretElement.Decay,"Poisoned",100,TurretShape.Emerald,1.15f,.04f,.86f,.34f), new TurretSpec("brasa","Brasa",-46,8,45,18,14,6,.8f,.35f,2.2f,TurretElement.Fire,"Burning",100,TurretShape.Ember,1.2f,1,.12f,.04f),
        new TurretSpec("aurora","Aurora",22,39,60,28,22,14,1.4f,.45f,4.2f,TurretElement.Frost,null,0f,TurretShape.Aurora,1.35f,.8f,.94f,1) }; }
}
