using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using CodexSwamp;

namespace CodexSapoBrejo {
/// <summary>
/// Drives a native Character from a separate GameObject. Initialize turns off the body's own AI,
/// navigation, control, colliders and physics. This component's CharacterController moves the
/// object, and LateUpdate copies that pose back onto the body.
/// </summary>
internal sealed class FrogEnemy : MonoBehaviour {
 /// <summary>
 /// The hit set holds characters already struck by the current tongue cast and is cleared on
 /// entering Warning, so each target takes at most one tongue hit per cast; receivers collects
 /// every collider that Die disables.
 /// </summary>
 readonly FrogBrain brain=new FrogBrain(); Character body; FrogVisual visual; CharacterController motor; readonly HashSet<Character> hit=new HashSet<Character>(); readonly List<Collider> receivers=new List<Collider>();
 /// <summary>
 /// Until Extend or Spit starts, aim holds the locked world point; after that it holds the unit
 /// cast direction. clock only advances while gameplay is loaded and unpaused.
 /// </summary>
 Vector3 home, aim, castStart, previousTip; List<Character> targets=new List<Character>(); readonly List<Shot> shots=new List<Shot>(); StatusEffect poison; float clock, vertical, nextTargets, nextVisibility; bool ready, dead;
 /// <summary>
 /// Update does nothing until the last statement sets ready, so a throw anywhere in here leaves the
 /// frog inert.
 /// </summary>
 internal void Initialize(Character native, FrogVisual model){ body=native; visual=model; home=transform.position; var ai=body.GetComponent<CharacterAI>(); if(ai!=null)ai.enabled=false; var agent=body.GetComponent<UnityEngine.AI.NavMeshAgent>(); if(agent!=null)agent.enabled=false; var control=body.GetComponent<CharacterControl>(); if(control!=null)control.enabled=false; body.Animator.applyRootMotion=false; if(body.CharacterController!=null)body.CharacterController.enabled=false; foreach(Collider c in body.GetComponentsInChildren<Collider>(true))c.enabled=false; foreach(Rigidbody r in body.GetComponentsInChildren<Rigidbody>(true)){r.isKinematic=true;r.useGravity=false;}
 // Center is half the height, so the capsule's bottom sits at the transform origin.
 motor=gameObject.AddComponent<CharacterController>(); motor.radius=.95f; motor.height=2.65f; motor.center=Vector3.up*1.325f; motor.skinWidth=.025f; motor.stepOffset=.25f; motor.slopeLimit=50f; motor.minMoveDistance=0f;
 int layer=LayerMask.NameToLayer("Hitbox"); if(layer<0)throw new InvalidOperationException("Hitbox layer ausente"); var boxes=new List<Hitbox>();
 // Adds two hurt volumes under the body: a capsule for the torso and a sphere 0.8 forward at head
 // height. Each volume's Hitbox accepts both melee and ranged hits and is owned by the native
 // Character.
 for(int i=0;i<2;i++){var obj=new GameObject("Sapo_Receptor_"+i);obj.transform.SetParent(body.transform,false);obj.layer=layer;Hitbox box;if(i==0){var c=obj.AddComponent<CapsuleCollider>();c.center=Vector3.up*1.12f;c.radius=.95f;c.height=2.25f;CodexCombat.SummonInterop.Solidify(body,c);receivers.Add(c);}else{var s=obj.AddComponent<SphereCollider>();s.center=new Vector3(0f,1.45f,.8f);s.radius=.75f;CodexCombat.SummonInterop.Solidify(body,s);receivers.Add(s);}box=obj.AddComponent<Hitbox>();box.OwnerChar=body;box.Melee=true;box.Ranged=true;boxes.Add(box);}
 // Replaces the Character's private hitbox array with the two new boxes through reflection, so
 // hits on them count against this body.
 FieldInfo f=typeof(Character).GetField("m_hitboxes",BindingFlags.Instance|BindingFlags.NonPublic);if(f==null)throw new MissingFieldException("Character.m_hitboxes");f.SetValue(body,boxes.ToArray());
 // The layer must both exist and be part of Global.LockingPointsMask; otherwise the lock-on marker
 // below would be unreachable.
 int lockLayer=LayerMask.NameToLayer("LockingPoints"); if(lockLayer<0||(Global.LockingPointsMask&(1<<lockLayer))==0)throw new InvalidOperationException("LockingPoints layer ausente");
 var mark=new GameObject("Sapo_Mira_TAB");mark.transform.SetParent(body.transform,false);mark.transform.localPosition=new Vector3(0f,1.65f,.2f);mark.layer=lockLayer;var lockZone=mark.AddComponent<SphereCollider>();lockZone.radius=.2f;lockZone.isTrigger=true;receivers.Add(lockZone);var lockTarget=mark.AddComponent<LockingPoint>();lockTarget.OwnerChar=body;lockTarget.HideFlare=false;
 receivers.Add(CodexCombat.SummonInterop.EnsureEmitter(body));
 // A missing prefab only produces a warning, and the null is then passed on to PoisonOnHit.
 poison=ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Poisoned"); if(poison==null)Plugin.Instance.Message("AVISO:Poisoned ausente;ataques causam dano mas sem veneno.");
 body.OnDeath+=Die; ready=true; }
 /// <summary>
 /// Visibility is refreshed every 0.25 unscaled seconds before the pause check, so it still updates
 /// while paused. dt is capped at 0.05 for motion, but clock uses the raw delta.
 /// </summary>
 static bool Valid(Character c){return CodexCombat.SummonInterop.IsPlayerSide(c);}void Update(){if(!ready||body==null||visual==null)return;if(!body.Alive)Die();if(Time.unscaledTime>=nextVisibility){visual.Visible(Plugin.Nearest(transform.position,150f)!=null);nextVisibility=Time.unscaledTime+.25f;}if(NetworkLevelLoader.Instance==null||!NetworkLevelLoader.Instance.IsOverallLoadingDone||NetworkLevelLoader.Instance.IsGameplayPaused)return;float dt=Mathf.Min(Time.deltaTime,.05f);clock+=Time.deltaTime;
 if(dead){visual.Pose(clock,0f,FrogPhase.Dead,0f,brain.Attack);return;}
 // Targets are rescanned every 0.1 s within 26 units, and prey is the nearest valid one whose
 // center is under 24 units from the muzzle.
 if(clock>=nextTargets){targets.Clear();CharacterManager.Instance.FindCharactersInRange(transform.position,26f,ref targets);nextTargets=clock+.10f;}Character prey=null;float near=24f;foreach(Character c in targets)if(Valid(c)){float d=(c.CenterPosition-visual.Muzzle).magnitude;if(d<near){prey=c;near=d;}}
 // Line of sight needs a height gap under 4 and a 0.14-radius sweep that reaches within 0.03 of
 // the prey's center. While Idle, the frog must also face within 20° horizontally.
 bool line=prey!=null&&Mathf.Abs(prey.transform.position.y-transform.position.y)<4f&&Clip(visual.Muzzle,prey.CenterPosition-visual.Muzzle,.14f)>=(prey.CenterPosition-visual.Muzzle).magnitude-.03f; if(prey!=null&&brain.Phase==FrogPhase.Idle)Turn(prey.CenterPosition-transform.position,dt);if(prey!=null&&brain.Phase==FrogPhase.Idle){Vector3 flatToPrey=prey.CenterPosition-transform.position;flatToPrey.y=0f;line&=flatToPrey.sqrMagnitude<.001f||Vector3.Angle(transform.forward,flatToPrey)<20f;}
 // Extend is sampled before Step, so a frame in which the brain leaves Extend still sweeps the
 // tongue up to the current progress.
 FrogPhase old=brain.Phase;if(old==FrogPhase.Extend)Extend(brain.Progress(clock));FrogPhase now=brain.Step(clock,true,line,near);
 // On entering Extend or Spit, the locked point becomes a direction from the muzzle. If that point
 // lies on the muzzle, the direction falls back to forward.
 if(now!=old){if(now==FrogPhase.Warning&&prey!=null){aim=prey.CenterPosition;hit.Clear();}if(now==FrogPhase.Extend||now==FrogPhase.Spit){castStart=visual.Muzzle;Vector3 dir=aim-castStart;if(dir.sqrMagnitude<.001f)dir=transform.forward;aim=dir.normalized;previousTip=castStart;if(now==FrogPhase.Spit)shots.Add(new Shot(){Position=castStart,Direction=aim,Visual=visual.Seed(castStart)});}}
 // While retracting, the tongue shrinks from its clipped length toward zero: a clipped length of 8
 // at progress 0.25 draws 6.
 float progress=brain.Progress(clock);float moving=Move(prey,dt);visual.Pose(clock,moving,now,progress,brain.Attack);if(now==FrogPhase.Extend)Extend(progress);else if(now==FrogPhase.Retract){float len=Clip(castStart,aim*12f,.14f);visual.Tongue(castStart,castStart+aim*len*(1f-progress),true);}else visual.Tongue(Vector3.zero,Vector3.zero,false);Projectiles(dt);}
 /// <summary>
 /// Turns at 200°/s, so a capped 0.05 s frame turns at most 10°.
 /// </summary>
 void Turn(Vector3 direction,float dt){direction.y=0f;if(direction.sqrMagnitude>.001f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(direction),200f*dt);}
 /// <summary>
 /// Moves only while Idle, at 1.8 units/s. It retreats home when there is no prey or it is over
 /// 7.75 from home, and it chases only when the prey is over 10 from the muzzle. A blocked probe
 /// (1.65 ahead, radius 0.85, clear under 1.6) tries ±65° and otherwise stops. A step is refused
 /// past 8 from home unless retreating, or when the ground one unit further on is missing or
 /// differs by 0.6 or more in height.
 /// </summary>
 float Move(Character target,float dt){Vector3 next=Vector3.zero;if(brain.Phase==FrogPhase.Idle){Vector3 g=((target==null?home:target.transform.position)-transform.position);g.y=0f;Vector3 d=transform.position-home;d.y=0f;bool retreat=target==null||d.magnitude>7.75f;if(retreat){g=home-transform.position;g.y=0f;}bool farFromPrey=target!=null&&(target.CenterPosition-visual.Muzzle).magnitude>10f;if(g.magnitude>.2f&&(retreat||farFromPrey)){Vector3 go=g.normalized;Vector3 center=transform.position+Vector3.up*1.4f;if(Clip(center,go*1.65f,.85f)<1.6f){Vector3 left=Quaternion.Euler(0f,-65f,0f)*go,right=Quaternion.Euler(0f,65f,0f)*go;if(Clip(center,left*1.65f,.85f)>=1.6f)go=left;else if(Clip(center,right*1.65f,.85f)>=1.6f)go=right;else go=Vector3.zero;}Vector3 after=transform.position+go*1.8f*dt;Vector3 homeDistance=after-home;homeDistance.y=0f;if(retreat||homeDistance.magnitude<=8f){Vector3 floor;Collider support;if(FrogGround.Surface(after+go,out floor,out support)&&Mathf.Abs(floor.y-transform.position.y)<.6f){next=go*1.8f;Turn(go,dt);}}}}
 // Grounded keeps a -2 downward push; airborne accelerates at 22 down to a cap of -20. Returns the
 // horizontal speed actually achieved, which feeds the pose.
 vertical=motor.isGrounded?-2f:Mathf.Max(vertical-22f*dt,-20f);Vector3 beforeMove=transform.position;motor.Move((next+Vector3.up*vertical)*dt);Vector3 distance=transform.position-beforeMove;distance.y=0f;return distance.magnitude/Mathf.Max(dt,.001f);}
 /// <summary>
 /// The tongue reaches up to 12 units times progress, clipped by geometry. Each frame tests the
 /// swept segment from previousTip to tip: a target counts if that segment passes within 0.65 of
 /// its center and the straight path from castStart to the target is clear.
 /// </summary>
 void Extend(float progress){float len=Clip(castStart,aim*12f*progress,.14f);Vector3 tip=castStart+aim*len;foreach(Character c in targets)if(Valid(c)&&!hit.Contains(c)){Vector3 p=c.CenterPosition;float f=FrogBrain.SegmentFraction(p.x,p.y,p.z,previousTip.x,previousTip.y,previousTip.z,tip.x,tip.y,tip.z);Vector3 direct=p-castStart;if((p-Vector3.Lerp(previousTip,tip,f)).sqrMagnitude<=.65f*.65f&&Clip(castStart,direct,.14f)>=direct.magnitude-.03f){hit.Add(c);bool blocked=CodexCombat.PhysicalContactHit.Apply(this,body,c,36f,aim,28f,true);CodexSwamp.PoisonOnHit.Apply(body,c,poison,blocked);Plugin.Instance.Message("Lingua "+(blocked?"BLOQUEADA":"ACERTO")+";um acerto;Physical36/impact28.");}}previousTip=tip;visual.Tongue(castStart,tip,true);}
 /// <summary>
 /// Walks the list backward so that RemoveAt(i) leaves unvisited entries in place. The per-frame
 /// step is 14·dt, capped at the remaining range of 18: at dt 0.05 that is 0.7, or 0.5 once 17.5
 /// has been travelled. The victim is the nearest candidate along the step. A shot ends on a hit,
 /// when geometry shortens its step, or when it reaches full range.
 /// </summary>
 void Projectiles(float dt){for(int i=shots.Count-1;i>=0;i--){Shot spit=shots[i];float limit=Mathf.Min(14f*dt,18f-spit.Travel);float len=Clip(spit.Position,spit.Direction*limit,.12f);Vector3 end=spit.Position+spit.Direction*len;Character victim=null;float first=2f;foreach(Character c in targets)if(Valid(c)){Vector3 p=c.CenterPosition;float fr=FrogBrain.SegmentFraction(p.x,p.y,p.z,spit.Position.x,spit.Position.y,spit.Position.z,end.x,end.y,end.z);Vector3 d=p-spit.Position;if((p-Vector3.Lerp(spit.Position,end,fr)).sqrMagnitude<.55f*.55f&&fr<first&&Clip(spit.Position,d,.12f)>=d.magnitude-.02f){victim=c;first=fr;}}if(victim!=null){victim.ReceiveHit(null,new DamageList(DamageType.Types.Decay,16f),spit.Direction,victim.CenterPosition,45f,1f,body,8f,true);CodexSwamp.PoisonOnHit.Apply(body,victim,poison,false);}spit.Travel+=len;spit.Position=end;bool done=victim!=null||len<limit-.001f||spit.Travel>=18f-.001f;if(done){if(spit.Visual!=null)Destroy(spit.Visual);shots.RemoveAt(i);}else if(spit.Visual!=null){spit.Visual.transform.position=end;spit.Visual.transform.rotation=Quaternion.LookRotation(spit.Direction);}}}
 /// <summary>
 /// Returns how far the sphere gets along the segment before hitting environment geometry, skipping
 /// the frog's own children and any Character collider. With no hit it returns the full length.
 /// </summary>
 float Clip(Vector3 start,Vector3 segment,float radius){float first=segment.magnitude;if(first<.00001f)return first;RaycastHit[] hits=Physics.SphereCastAll(start,radius,segment/first,first,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore);foreach(RaycastHit hit in hits){if(hit.collider==null||hit.collider.transform.IsChildOf(transform))continue;if(hit.collider.GetComponentInParent<Character>()!=null)continue;first=Mathf.Min(first,hit.distance);}return first;}
 /// <summary>
 /// The dead flag makes repeated calls, from OnDeath and from Update's Alive check, run only once.
 /// </summary>
 void Die(){if(dead)return;dead=true;brain.Step(clock,false,false,0f);visual.Die();foreach(Collider c in receivers)if(c!=null)c.enabled=false;if(motor!=null)motor.enabled=false;ClearShots();Plugin.Instance.Message("MORTO:ataques/mira cancelados,sem drop;F10 perto do lote recria SOMENTE o sapo.");}
 void ClearShots(){foreach(Shot spit in shots)if(spit.Visual!=null)Destroy(spit.Visual);shots.Clear();}
 /// <summary>
 /// Runs after Update every frame, so the native body follows the motor-driven transform.
 /// </summary>
 void LateUpdate(){if(ready&&body!=null){body.transform.position=transform.position;body.transform.rotation=transform.rotation;}}void OnDestroy(){if(body!=null)body.OnDeath-=Die;ClearShots();}
 /// <summary>
 /// A class, so changing a Shot taken from the list changes the entry itself.
 /// </summary>
 sealed class Shot{internal Vector3 Position,Direction;internal float Travel;internal GameObject Visual;}
}
/// <summary>
/// Casts from 7 above down 17 units and accepts only enabled, non-trigger colliders with normal.y
/// of at least 0.7 and within 4 units in height. Colliders whose name contains "water" are skipped.
/// Of the rest, the hit closest in height wins, and false means none was found.
/// </summary>
internal static class FrogGround{internal static bool Surface(Vector3 world,out Vector3 floor,out Collider support){floor=world;support=null;Vector3 start=world+Vector3.up*7f;RaycastHit[] hits=Physics.RaycastAll(new Ray(start,Vector3.down),17f,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore);foreach(RaycastHit hit in hits){Collider c=hit.collider;if(c==null||!c.enabled||c.isTrigger||hit.normal.y<.7f||Mathf.Abs(hit.point.y-world.y)>4f)continue;string name=c.name.ToLowerInvariant();if(name.Contains("water"))continue;if(support==null||Mathf.Abs(hit.point.y-world.y)<Mathf.Abs(floor.y-world.y)){floor=hit.point;support=c;}}return support!=null;}}
internal sealed class FrogLot {
 internal readonly int Number;internal readonly string UID,Sector;internal readonly Vector3 Position;
 /// <summary>
 /// The y argument is ignored and height is fixed at 255. Lot 1 gives (243, 255, 1666.7) with no
 /// UID suffix, and the other lots append their number.
 /// </summary>
 internal FrogLot(int number,float x,float y,float z){Number=number;UID="codex.character.sapo.brejo.receiver"+(number==1?"":"."+number);Position=new Vector3(1783f+x,255f,1796.7f+z);Sector="OCK_codexfendacitadel";}
 internal static readonly FrogLot[] All=new FrogLot[]{new FrogLot(1,-1540f,255f,-130f),new FrogLot(2,-1400f,255f,-149f),new FrogLot(3,-1480f,255f,-219f),new FrogLot(4,-1494f,255f,-39f)};
}
}
