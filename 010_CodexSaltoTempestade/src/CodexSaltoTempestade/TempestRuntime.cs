/*
 * Drives one cast through the external jump clip. Begin checks preconditions, takes the override
 * lease and starts a timeline. Each LateUpdate then scans the animator layers for clips with the
 * copy prefix and feeds their highest normalized time to the timeline and to the lift curve. The
 * visual container is raised in LateUpdate and lowered again in the next unpaused Update. When the
 * timeline starts, SpellCast is sent once and an aura appears; at the strike point the aura is
 * swapped for the attack release. Cancel undoes the lift, aura and lease, and Fail also
 * force-cancels an owned cast.
 */
using CodexHumanoidExtras;using System;using System.Collections.Generic;using System.Reflection;using UnityEngine;
namespace CodexSaltoTempestade{
/// <summary>Adds transient height without changing immutable avatar settings.</summary>
internal static class TempestLiftCurve{
internal const float Height=2.0f;internal const float Start=0.056338028f,Peak=0.19718310f,Descent=0.36619718f,Land=0.54929577f;
/// <summary>
/// Returns 0 for non-finite input or outside (Start, Land). Otherwise the value eases up to Height
/// by Peak, holds until Descent, then eases down. Example: halfway between Start and Peak, t=0.5
/// and Smooth(0.5)=0.5, giving a lift of 1.0.
/// </summary>
internal static float At(float progress){if(float.IsNaN(progress)||float.IsInfinity(progress)||progress<=Start||progress>=Land)return 0;
 if(progress<Peak)return Height*Smooth((progress-Start)/(Peak-Start));
 if(progress<=Descent)return Height;
 return Height*(1-Smooth((progress-Descent)/(Land-Descent)));}
/// <summary>
/// Smoothstep 3t²−2t³ has zero slope at t=0 and t=1, so the lift starts and stops without a jump in
/// speed.
/// </summary>
static float Smooth(float t){return t*t*(3-2*t);}}
/// <summary>Runtime-only, exactly reversible child lift. Avatar and local position are never changed permanently.</summary>
internal sealed class TempestLiftLease{ readonly Transform root,parent; Vector3 offset,written; bool applied;
/// <summary>
/// Records the parent at creation so that Apply and Remove can detect later reparenting.
/// </summary>
internal TempestLiftLease(Transform visual,Transform character){ if(visual==null||character==null||visual==character||!visual.IsChildOf(character)||visual.parent==null)throw new InvalidOperationException("Lift requires a separate child visual container");root=visual;parent=visual.parent;}
/// <summary>
/// The previous offset is undone first, so repeated calls never stack. NaN, out-of-range heights or
/// a changed parent return false. Zero succeeds without writing.
/// </summary>
internal bool Apply(float height){Remove(); if(root==null||root.parent!=parent||float.IsNaN(height)||float.IsInfinity(height)||height<0||height>TempestLiftCurve.Height)return false;if(height==0)return true;
 // Converting world up into parent space keeps the lift vertical under a rotated or scaled parent.
 // written stores the exact position set.
 offset=parent.InverseTransformVector(Vector3.up*height);written=root.localPosition+offset;root.localPosition=written;applied=true;return true;}
/// <summary>
/// The offset is subtracted only if nothing has moved the position along the offset direction since
/// it was written. The lease is dropped either way.
/// </summary>
internal void Remove(){if(!applied)return;if(root!=null&&root.parent==parent&&Math.Abs(Vector3.Dot(root.localPosition-written,offset))<0.000001f)root.localPosition-=offset;applied=false;offset=Vector3.zero;}}
/// <summary>
/// The high order runs these callbacks after components with lower order.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class TempestMotion:MonoBehaviour{
 Character player;Avatar avatar;Skill skill;OverrideLease lease;PlaybackTail tail;TempestTimeline clock;
 internal bool NativeInvocation{get;private set;}
 bool nativeCast;float normalized;GameObject aura;TempestLiftLease lift;
 internal bool Active{get{return skill!=null;}}
 internal bool HasVisibleLease{get{return lease!=null&&lease.Active;}}
 internal bool OwnCast{get{return Active&&player!=null&&player.CastReceiver==skill.gameObject;}}
 internal bool CanBegin{get{return TempestClip.Ready&&!Active&&!HasVisibleLease&&player!=null&&player.IsLocalPlayer&&player.Alive&&!player.Falling&&!player.Sliding&&player.CharacterController!=null&&player.CharacterController.enabled&&player.Animator.avatar==avatar&&ValidVisualRoot();}}
 /// <summary>
 /// The holder must be a separate descendant that contains the hips, so that moving it moves the
 /// whole skeleton.
 /// </summary>
 bool ValidVisualRoot(){Transform root=player.VisualHolderTrans,bone=player.Animator.GetBoneTransform(HumanBodyBones.Hips);return root!=null&&root!=player.transform&&root!=player.Animator.transform&&root.parent!=null&&root.IsChildOf(player.transform)&&bone!=null&&bone!=root&&bone.IsChildOf(root);}
 /// <summary>
 /// Must run before Begin. The lease callback switches override i on or off for this character.
 /// </summary>
 internal void Bind(Character value){if(value.Animator==null||!value.Animator.isHuman||value.Animator.avatar==null||!value.Animator.avatar.isValid)throw new InvalidOperationException("Native Human Avatar invalid");player=value;avatar=value.Animator.avatar;lease=new OverrideLease(delegate(int i,bool on){TempestClip.Overrides[i].SetForCharacter(player,on);});}
 /// <summary>
 /// On a throw, Fail reaches Cancel, which releases whatever was acquired. No force-cancel happens,
 /// because skill is not yet set.
 /// </summary>
 internal bool Begin(Skill value){if(value.ItemID!=9106930||!CanBegin)return false;try{lift=new TempestLiftLease(player.VisualHolderTrans,player.transform);lease.Acquire(TempestClip.Overrides.Count);skill=value;tail=new PlaybackTail();clock=new TempestTimeline();nativeCast=false;normalized=0;Plugin.Log.LogMessage("[SaltoTempestade] CAST;NinjaJump;30vigor/12s;visualLift2m;capsuleGrounded;AvatarUNCHANGED");return true;}catch(Exception ex){Fail("OVERRIDEFAILED:"+ex);return false;}}
 internal void EndNative(Skill value){if(Active&&value==skill&&!tail.NativeEnded)tail.EndNative();}
 /// <summary>
 /// Removes the last frame's lift. While paused, LateUpdate does not reapply the lift, so it is
 /// kept rather than dropped.
 /// </summary>
 void Update(){if(NetworkLevelLoader.Instance?.IsGameplayPaused!=true)lift?.Remove();}
 /// <summary>
 /// With no cast but a lease still active, restoration is retried every frame.
 /// </summary>
 void LateUpdate(){if(!Active){if(HasVisibleLease)Cancel("retry restoration");return;}
  NetworkLevelLoader loader=NetworkLevelLoader.Instance;if(player==null||!player.Alive||loader==null||!loader.IsOverallLoadingDone||player.Animator.avatar!=avatar){Cancel("death/loading/avatar");return;}
  // Losing the receiver is tolerated only once the tail reports that the native skill has ended.
  if(!OwnCast&&!tail.NativeEnded){Cancel("interrupted receiver");return;}
  if(loader.IsGameplayPaused)return;
  // Next-state clips are also checked during transitions. Because Sample keeps the maximum,
  // blending out cannot move progress backward.
  bool owns=false;for(int layer=0;layer<player.Animator.layerCount;layer++){owns|=Sample(player.Animator.GetCurrentAnimatorClipInfo(layer),player.Animator.GetCurrentAnimatorStateInfo(layer).normalizedTime);
   if(player.Animator.IsInTransition(layer))owns|=Sample(player.Animator.GetNextAnimatorClipInfo(layer),player.Animator.GetNextAnimatorStateInfo(layer).normalizedTime);}
  tail.Sample(Time.deltaTime,owns);
  if(owns){try{clock.Observe(normalized); if(!ValidVisualRoot()||!lift.Apply(TempestLiftCurve.At(normalized))){Fail("Visual container lost/reparented");return;}
    if(clock.Started&&!nativeCast){if(!OwnCast){Fail("Receiver lost before cost");return;}
     // NativeInvocation is true only during the SendMessage call. Because the message can end the
     // cast, activity is rechecked before the aura is spawned at the hips.
     NativeInvocation=true;nativeCast=true;player.gameObject.SendMessage("SpellCast",SendMessageOptions.DontRequireReceiver);NativeInvocation=false;if(!Active||!OwnCast)return;aura=TempestVisual.Aura(player.Animator.GetBoneTransform(HumanBodyBones.Hips)??player.transform);}
    // TryStrike succeeds once, so release happens at most once per cast, and only after the cost
    // step.
    if(clock.TryStrike()&&nativeCast){if(aura!=null){UnityEngine.Object.Destroy(aura);aura=null;}TempestAttack.Release(this,player);}
  }catch(Exception ex){Fail("RELEASEFAILED:"+ex);return;}finally{NativeInvocation=false;}}
  // Restoring here is the normal end of a cast. A tail that reaches neither restoration nor the
  // timeout within one clip duration keeps waiting; reaching the timeout fails the cast.
  if(tail.CanRestore)Cancel("native blend-out complete");
  else if(tail.TimedOut(TempestClip.Duration))Fail("External clip/transition timeout");}
 /// <summary>
 /// The weight floor stops a clip that has faded to near-zero weight from counting.
 /// </summary>
 bool Sample(AnimatorClipInfo[] clips,float progress){bool owns=false;foreach(AnimatorClipInfo clip in clips)if(clip.weight>0.0001f&&clip.clip!=null&&clip.clip.name.StartsWith(TempestClip.Prefix,StringComparison.Ordinal)){owns=true;normalized=Math.Max(normalized,progress);}return owns;}
 /// <summary>
 /// OwnCast is read before Cancel clears skill, because the force-cancel decision needs the value
 /// from before the cancel.
 /// </summary>
 void Fail(string reason){bool ownCast=OwnCast;Plugin.Log.LogError("[SaltoTempestade] FAILED:"+reason);Cancel("failure");if(ownCast&&player!=null&&player.Alive){player.ForceCancel(true,true);}}
 /// <summary>
 /// All state is cleared before the guarded lease release, so a throwing Release still leaves the
 /// cast ended.
 /// </summary>
 internal void Cancel(string reason="shutdown") { lift?.Remove();lift=null;clock?.Cancel();bool active=Active;skill=null;tail=null;clock=null;nativeCast=NativeInvocation=false;if(aura!=null){UnityEngine.Object.Destroy(aura);aura=null;}
  try{lease?.Release();if(active)Plugin.Log.LogMessage("[SaltoTempestade] RESTORED;"+reason);}catch(Exception ex){Plugin.Log.LogError("[SaltoTempestade] RESTOREFAILED:"+ex);}}
 void OnDisable(){Cancel("shutdown");}void OnDestroy(){Cancel("shutdown");}}
}
