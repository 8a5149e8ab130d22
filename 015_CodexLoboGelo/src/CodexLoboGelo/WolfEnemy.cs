/*
 * Drives a game Character through a separate model object, which carries its own
 * CharacterController and WolfMotor. Initialize turns off the body's native AI, navigation,
 * control, colliders and physics, then adds a damage receiver, a lock point and the motor
 * callbacks. Update detects damage from health drops, toggles visuals and the motor based on
 * player proximity, and reports status. LateUpdate copies this object's pose onto the body and
 * keeps the native physics off. Bite and Shoot are called by the motor, and ice bolts report back
 * through IsVictim and ProjectileHit.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace CodexLoboGelo {
internal sealed class WolfEnemy:MonoBehaviour{
 /// <summary>
 /// _health stores the last seen health, used to detect drops. _report holds the next time a status
 /// message is due.
 /// </summary>
 private Character _body;private WolfMotor _motor;private Transform _mouth;private Collider[] _nativeColliders;private Rigidbody[] _rigidbodies;private Renderer[] _visual;private Hitbox _hitbox;private SphereCollider _locking;private Collider _emitterCollider;private ParticleSystem _charge;private Material _fx;private Texture2D _sprite;private float _health,_report;
private List<Character> _targets=new List<Character>();
/// <summary>
/// _hit ensures each character is bitten at most once per Bite call, even if the range search lists
/// it twice.
/// </summary>
private readonly HashSet<Character> _hit=new HashSet<Character>();
/// <summary>
/// Live bolts are tracked here so Shoot can cap them at two and Dead can remove them.
/// </summary>
private readonly List<IceBolt> _bolts=new List<IceBolt>();
private float _nextVisibility;
/// <summary>
/// Initialize must run once before Update or LateUpdate do anything, since both return early while
/// _body or _motor is null.
/// </summary>
internal void Initialize(Character body){_body=body;var ai=body.GetComponent<CharacterAI>();if(ai!=null)ai.enabled=false;var agent=body.GetComponent<UnityEngine.AI.NavMeshAgent>();if(agent!=null)agent.enabled=false;var control=body.GetComponent<CharacterControl>();if(control!=null)control.enabled=false;body.Animator.applyRootMotion=false;if(body.CharacterController!=null)body.CharacterController.enabled=false;
 // The native colliders and rigidbodies are shut off so they cannot push the body. LateUpdate
 // reapplies this every frame.
 _nativeColliders=body.GetComponentsInChildren<Collider>(true);foreach(var collider in _nativeColliders)collider.enabled=false;_rigidbodies=body.GetComponentsInChildren<Rigidbody>(true);foreach(var nativeBody in _rigidbodies){nativeBody.isKinematic=true;nativeBody.useGravity=false;}
 // Both layers must exist, and the lock layer must be included in Global.LockingPointsMask.
 int hitboxLayer=LayerMask.NameToLayer("Hitbox"),lockingLayer=LayerMask.NameToLayer("LockingPoints");if(hitboxLayer<0||lockingLayer<0||(Global.LockingPointsMask&(1<<lockingLayer))==0)throw new InvalidOperationException("Native hitbox/lock layers missing");
 // direction=2 lays the capsule along the local Z axis, so it spans the quadruped's length: 2.45
 // long, radius .46, centred .62 up.
 var receptorGo=new GameObject("Lobo_ReceptorDano");receptorGo.transform.SetParent(body.transform,false);receptorGo.layer=hitboxLayer;var receiver=receptorGo.AddComponent<CapsuleCollider>();receiver.direction=2;receiver.radius=.46f;receiver.height=2.45f;receiver.center=new Vector3(0,.62f,0);receiver.isTrigger=false;var receiverBody=receptorGo.AddComponent<Rigidbody>();receiverBody.isKinematic=true;receiverBody.useGravity=false;
 _hitbox=receptorGo.AddComponent<Hitbox>();_hitbox.OwnerChar=body;_hitbox.Melee=true;_hitbox.Ranged=true;CodexFendaHostil.SummonCombat.IgnoreOwnColliders(body,receiver);
 // The private hitbox array is replaced with one holding only the new receiver. A renamed field
 // throws here instead of failing silently.
 var hitboxes=typeof(Character).GetField("m_hitboxes",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);if(hitboxes==null)throw new System.MissingFieldException("Character.m_hitboxes");hitboxes.SetValue(body,new[]{_hitbox});
 var lockGo=new GameObject("Lobo_MiraNativa");lockGo.transform.SetParent(body.transform,false);lockGo.transform.localPosition=Vector3.up*.85f;lockGo.layer=lockingLayer;_locking=lockGo.AddComponent<SphereCollider>();_locking.radius=.18f;_locking.isTrigger=true;var lockPoint=lockGo.AddComponent<LockingPoint>();lockPoint.OwnerChar=body;lockPoint.HideFlare=false;
 // The emitter collider is kept apart so that LateUpdate leaves it out of the native-collider
 // shutoff.
 _emitterCollider=CodexFendaHostil.SummonCombat.EnsureEmitter(body);gameObject.layer=body.gameObject.layer;var cc=gameObject.AddComponent<CharacterController>();ConfigureController(cc);
 // Shoot reads _mouth without a null check, so an absent anchor is treated as fatal here.
 _mouth=Find("MouthAnchor");if(_mouth==null)throw new InvalidOperationException("External mouth anchor missing");
 _visual=GetComponentsInChildren<Renderer>();foreach(var visual in _visual)visual.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
 // Charge particles start stopped and play only through the motor's Charge callback. _fx and
 // _sprite are destroyed in OnDestroy.
 _sprite=IceVisual.Sprite();_fx=new Material(Shader.Find("Sprites/Default"));_fx.mainTexture=_sprite;_charge=IceVisual.Particles(_mouth,_fx,26,.4f,.22f,new Color(.5f,.85f,1,.8f));_charge.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
 _motor=gameObject.AddComponent<WolfMotor>();_motor.Initialize(GetComponentInChildren<Animation>(),cc,Global.GeneralEnvironmentMask);_motor.Target=()=>{var target=Plugin.NearestOpponent(transform.position,25);return target==null?(Vector3?)null:target.transform.position;};_motor.Paused=Paused;_motor.Bite=Bite;_motor.Shoot=Shoot;
 _motor.Charge=active=>{if(_charge==null)return;if(active)_charge.Play();else _charge.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);};_motor.Trace=Plugin.Instance.Message;
 // Seeding _health with the current value keeps the first Update from reading a drop as damage.
 _health=body.Stats.CurrentHealth;body.OnDeath+=Dead;Plugin.Instance.Message("ATIVO:modelo/rig externos32ossos;IA propria;receptor quadrupede,mira nativa camada"+lockingLayer+";210HP.");}
 /// <summary>
 /// Centre .675 equals half of the 1.35 height, so the capsule bottom sits at the local origin.
 /// minMoveDistance 0 keeps very small moves from being dropped.
 /// </summary>
 internal static void ConfigureController(CharacterController cc){cc.radius=.62f;cc.height=1.35f;cc.center=Vector3.up*.675f;cc.skinWidth=.025f;cc.stepOffset=.2f;cc.slopeLimit=45;cc.minMoveDistance=0;}
 static bool Paused()=>NetworkLevelLoader.Instance==null||!NetworkLevelLoader.Instance.IsOverallLoadingDone||NetworkLevelLoader.Instance.IsGameplayPaused;
 Transform Find(string name){foreach(var t in GetComponentsInChildren<Transform>(true))if(t.name==name)return t;return null;}
 /// <summary>
 /// Any health drop triggers Hurt, for example 210 to 184, while healing only raises the stored
 /// value. Dead also runs on every frame the body is not alive, in addition to the OnDeath event.
 /// </summary>
 void Update(){if(_body==null||_motor==null)return;if(!_body.Alive)Dead();float hp=_body.Stats.CurrentHealth;if(hp<_health&&!_motor.Dead)_motor.Hurt();_health=hp;
  if(Time.time>=_nextVisibility){bool nearPlayer=Plugin.NearestPlayer(transform.position,150)!=null;foreach(var visual in _visual)if(visual!=null&&visual.enabled!=nearPlayer)visual.enabled=nearPlayer;if(_charge!=null){var chargeRenderer=_charge.GetComponent<Renderer>();if(chargeRenderer!=null&&chargeRenderer.enabled!=nearPlayer)chargeRenderer.enabled=nearPlayer;}
   // The motor stays enabled away from players while its Phase is not "Idle", so an action in
   // progress can finish.
   bool motorNeeded=nearPlayer||_motor.Phase!="Idle";if(_motor.enabled!=motorNeeded)_motor.enabled=motorNeeded;_nextVisibility=Time.time+.25f;}
  // Destroyed bolts compare equal to null and are pruned, which frees slots under Shoot's two-bolt
  // cap.
  _bolts.RemoveAll(b=>b==null);if(Time.time>=_report){Plugin.Instance.Message("Estado="+_motor.Phase+";pos="+transform.position+";andou="+_motor.DistanceWalked.ToString("F1")+"m;vida="+hp);_report=Time.time+15;}}
 /// <summary>
 /// The 4 m search radius is wider than the 2.3 m bite reach, and CanBite narrows the result.
 /// </summary>
 void Bite(){if(_body==null||!_body.Alive||CharacterManager.Instance==null)return;_targets.Clear();_hit.Clear();CharacterManager.Instance.FindCharactersInRange(transform.position,4,ref _targets);
  // A target that fails CanBite is still added to _hit, but the set is cleared at the start of
  // every Bite call.
  foreach(Character target in _targets)if(CodexFendaHostil.SummonCombat.CanDamage(_body,target,transform.position)&&_hit.Add(target)&&WolfCombat.CanBite(transform.position,transform.forward,target.transform.position,target.CenterPosition,Global.GeneralEnvironmentMask)){bool blocked=CodexCombat.PhysicalContactHit.Apply(this,_body,target,45,(target.transform.position-transform.position).normalized,38,true);Plugin.Instance.Message("MORDIDA:45fisico/38impacto em "+target.Name+(blocked?",BLOQUEADA.":",um acerto."));}}
 /// <summary>
 /// Each shot fixes its direction at launch. An aim point equal to the origin makes Initialize
 /// throw.
 /// </summary>
 void Shoot(Vector3 aim){if(_body==null||!_body.Alive||_motor.Dead||_bolts.Count>=2)return;Vector3 origin=_mouth.position+transform.forward*.18f;var bolt=new GameObject("Lobo_Gelo_Projetil").AddComponent<IceBolt>();bolt.transform.position=origin;_bolts.Add(bolt);bolt.Victim=IsVictim;bolt.Hit=ProjectileHit;bolt.Paused=Paused;bolt.Visible=()=>Plugin.NearestPlayer(bolt.transform.position,150)!=null;bolt.Initialize(aim-origin,Global.GeneralEnvironmentMask,1<<LayerMask.NameToLayer("Hitbox"));Plugin.Instance.Message("PROJETIL lancado:26Frost/20impacto,10m/s,18m,sem homing.");}
 /// <summary>
 /// Colliders without a Hitbox pass a null owner to CanDamage.
 /// </summary>
 bool IsVictim(Collider col){Hitbox hit=col.GetComponentInParent<Hitbox>();Character owner=hit==null?null:hit.OwnerChar;return CodexFendaHostil.SummonCombat.CanDamage(_body,owner,transform.position);}
 /// <summary>
 /// The checks are repeated at impact because the wolf may have died during the bolt's flight. The
 /// hit deals 26 Frost damage with 20 impact, pushing from the wolf towards the target's centre.
 /// </summary>
 void ProjectileHit(Collider col,Vector3 point){if(_body==null||!_body.Alive||_motor.Dead||!IsVictim(col))return;Character target=col.GetComponentInParent<Hitbox>().OwnerChar;target.ReceiveHit(null,new DamageList(DamageType.Types.Frost,26),(target.CenterPosition-transform.position).normalized,point,45,1,_body,20,true);Plugin.Instance.Message("PROJETIL acertou "+target.Name+":26Frost/20impacto,um acerto.");}
 /// <summary>
 /// LateUpdate moves the body to follow this object, not the other way round.
 /// </summary>
 void Dead(){if(_motor!=null)_motor.Kill();foreach(IceBolt bolt in _bolts)if(bolt!=null)Destroy(bolt.gameObject);_bolts.Clear();}void LateUpdate(){if(_body==null||_motor==null)return;_body.transform.SetPositionAndRotation(transform.position,transform.rotation);
  // The native settings are forced again every frame in case other code turns them back on.
  foreach(var body in _rigidbodies){if(body!=null){body.isKinematic=true;body.useGravity=false;}}foreach(var col in _nativeColliders)if(col!=null&&col!=_emitterCollider)col.enabled=false;
  // After death, the hitbox, lock point and emitter are switched off.
  if(_hitbox!=null)_hitbox.gameObject.SetActive(!_motor.Dead);if(_locking!=null)_locking.enabled=!_motor.Dead;if(_emitterCollider!=null)_emitterCollider.enabled=!_motor.Dead;}
 /// <summary>
 /// Unsubscribing first keeps a later OnDeath from reaching this destroyed component.
 /// </summary>
 void OnDestroy(){if(_body!=null)_body.OnDeath-=Dead;Dead();if(_fx!=null)Destroy(_fx);if(_sprite!=null)Destroy(_sprite);}
}}
