/*
 * Runs one local-player cast of the replaced Agony animation. Begin acquires the clip overrides
 * through an OverrideLease. LateUpdate then samples every animator layer for clips carrying
 * UivoClip.Prefix. Once the timeline passes StartAt, it sends SpellCast to the player object once
 * and attaches an aura. When PlaybackTail.CanRestore turns true, Cancel releases the overrides,
 * and UivoBuff.Apply grants the buff if the native cast happened. Death, loading, an avatar
 * change, a lost receiver or a timeout cancel the cast. Fail also force-cancels the action the
 * player owned. Bind must run first so the lease and avatar exist.
 */
using System;
using BepInEx.Logging;
using CodexHumanoidExtras;
using SideLoader.Animation;
using UnityEngine;
namespace CodexUivoLoucura
{
public sealed class UivoMotion:MonoBehaviour
{
Character player;Avatar avatar;Skill skill;OverrideLease lease;PlaybackTail tail;
UivoTimeline clock;bool nativeCast;float normalized;GameObject aura;
internal bool NativeInvocation{get;private set;}
internal bool Active{get{return skill!=null;}}
internal bool HasVisibleLease{get{return lease!=null&&lease.Active;}}
internal bool OwnCast{get{return Active&&player!=null&&player.CastReceiver==skill.gameObject;}}
/// <summary>
/// Compares against the avatar captured in Bind, so an avatar swap blocks new casts.
/// </summary>
internal bool CanBegin{get{return UivoClip.Ready&&!Active&&!HasVisibleLease&&player!=null&&player.IsLocalPlayer&&player.Alive&&!player.Falling&&!player.Sliding&&player.CharacterController!=null&&player.CharacterController.enabled&&player.Animator.avatar==avatar;}}
internal void Bind(Character value)
{
if(value.Animator==null||!value.Animator.isHuman||value.Animator.avatar==null||!value.Animator.avatar.isValid)throw new InvalidOperationException("Native Human Avatar invalid");
player=value;avatar=value.Animator.avatar;
// The callback switches override i for this player, reading player when it runs.
lease=new OverrideLease(delegate(int i,bool on){UivoClip.Overrides[i].SetForCharacter(player,on);});
}
internal bool Begin(Skill value)
{
// Any other ItemID, or a state where CanBegin is false, returns false with nothing changed.
if(value.ItemID!=9106960||!CanBegin)return false;
try
{
// Acquire runs before skill is set, so a throw leaves Active false.
lease.Acquire(UivoClip.Overrides.Count);skill=value;tail=new PlaybackTail();clock=new UivoTimeline();nativeCast=false;normalized=0;
Plugin.Log.LogMessage("[UivoLoucura] CAST;Agony;nativeAvatar="+avatar.name+";30vigor/50s");
return true;
}
catch(Exception exception){Fail("OVERRIDEFAILED:"+exception);return false;}
}
internal void EndNative(Skill value)
{
if(!Active||value!=skill||tail.NativeEnded)return;
tail.EndNative();Plugin.Log.LogMessage("[UivoLoucura] NATIVEEND;retain override through blend-out");
}
void LateUpdate()
{
// While no cast is running but the lease is still active, Cancel is retried every frame.
if(!Active){if(HasVisibleLease)Cancel("retry restoration");return;}
var loader=NetworkLevelLoader.Instance;
if(player==null||!player.Alive||loader==null||!loader.IsOverallLoadingDone||player.Animator.avatar!=avatar){Cancel("death/loading/avatar");return;}
// Losing the receiver cancels only before EndNative; after that the tail may finish without it.
if(!OwnCast&&!tail.NativeEnded){Cancel("interrupted receiver");return;}
if(loader.IsGameplayPaused)return;
var found=false;var wasDetected=tail.Observed;
for(var layer=0;layer<player.Animator.layerCount;layer++)
{
// During transitions the next state is sampled too, so the clip is seen while it blends in or out.
found|=Sample(player.Animator.GetCurrentAnimatorClipInfo(layer),player.Animator.GetCurrentAnimatorStateInfo(layer).normalizedTime);
if(player.Animator.IsInTransition(layer))found|=Sample(player.Animator.GetNextAnimatorClipInfo(layer),player.Animator.GetNextAnimatorStateInfo(layer).normalizedTime);
}
tail.Sample(Time.deltaTime,found);
if(!wasDetected&&tail.Observed)Plugin.Log.LogMessage("[UivoLoucura] EXTERNALACTIVE;Human=True;AvatarUNCHANGED");
if(found)
{
try
{
// Example: readings 0.004 then 0.012 leave 0.012, which passes StartAt (≈0.009).
clock.Observe(normalized);
if(clock.Started&&!nativeCast)
{
if(!OwnCast){Fail("Native receiver lost before cost");return;}
// NativeInvocation is raised only while SpellCast is sent; the finally below lowers it even if a
// receiver throws.
NativeInvocation=true;nativeCast=true;
player.gameObject.SendMessage("SpellCast",SendMessageOptions.DontRequireReceiver);
NativeInvocation=false;
// A receiver of SpellCast may have ended or moved the cast, so the aura is attached only if it
// still holds.
if(!Active||!OwnCast)return;
try{aura=UivoVisual.Attach(player.Animator,player.transform);}
catch(Exception visual){Plugin.Log.LogWarning("[UivoLoucura] AURAFX_FAILED:"+visual.Message);}
}
}
catch(Exception exception){Fail("RELEASEFAILED:"+exception);return;}
finally{NativeInvocation=false;}
}
if(tail.CanRestore)
{
// Eligibility is read before Cancel, because Cancel marks the clock cancelled and Started would
// turn false. Cancel also runs before Apply, so a throwing Apply still finds the overrides
// released.
var eligible=clock.CanGrant(nativeCast,tail.CanRestore);
Plugin.Log.LogMessage("[UivoLoucura] BUFF_FINISH;stateProgress="+normalized+";nativeCast="+nativeCast+";eligible="+eligible);Cancel("native blend-out complete");
if(eligible)try{UivoBuff.Apply(player);}catch(Exception exception){Plugin.Log.LogError("[UivoLoucura] BUFF_APPLY_FAILED:"+exception);}
return;
}
// Passes the 3.7 s Duration to the tail's timeout check.
if(tail.TimedOut(UivoClip.Duration))Fail("External clip/transition timeout");
}
bool Sample(AnimatorClipInfo[] clips,float progress)
{
var found=false;
// Weights of 0.0001 or less are ignored, so a faded-out clip does not count.
foreach(var clip in clips)if(clip.weight>.0001f&&clip.clip!=null&&clip.clip.name.StartsWith(UivoClip.Prefix,StringComparison.Ordinal))
{found=true;normalized=Math.Max(normalized,progress);}
return found;
}
void Fail(string reason)
{
// OwnCast is read before Cancel clears skill, which would make it false.
var cast=OwnCast;Plugin.Log.LogError("[UivoLoucura] FAILED:"+reason);Cancel("failure");
if(cast&&player!=null&&player.Alive)player.ForceCancel(true,true);
}
internal void Cancel(string reason="shutdown")
{
if(clock!=null)clock.Cancel();
var had=Active;skill=null;tail=null;clock=null;nativeCast=false;
if(aura!=null){Destroy(aura);aura=null;}
// If Release throws, the error is logged and LateUpdate retries while the lease reports active.
try{if(lease!=null)lease.Release();if(had)Plugin.Log.LogMessage("[UivoLoucura] RESTORED;reason="+reason+";AvatarUNCHANGED");}
catch(Exception exception){Plugin.Log.LogError("[UivoLoucura] RESTOREFAILED:"+exception);}
}
void OnDisable(){Cancel();}void OnDestroy(){Cancel();}
}
sealed class UivoTimeline
{
/// <summary>
/// Example: 1/111 ≈ 0.009 of normalized time, about 0.033 s of the 3.7 s clip.
/// </summary>
internal const float StartAt=1f/111f;
float progress;bool cancelled;
internal bool Started{get{return !cancelled&&progress>=StartAt;}}
internal bool CanGrant(bool nativeCast,bool recovered){return Started&&nativeCast&&recovered;}
internal void Observe(float value)
{
// Invalid readings throw, and LateUpdate turns that into Fail.
if(float.IsNaN(value)||float.IsInfinity(value)||value<0)throw new ArgumentOutOfRangeException("value");
// Progress only grows, so a drop in normalizedTime cannot undo Started. After Cancel, Started and
// CanGrant stay false.
if(!cancelled)progress=Math.Max(progress,value);
}
internal void Cancel(){cancelled=true;}
}
}
