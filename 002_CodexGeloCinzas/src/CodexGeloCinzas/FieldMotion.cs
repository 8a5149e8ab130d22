/*
 * Drives the local player's casting of two field skills by playing external clips over the
 * unchanged native humanoid avatar. Bind records the player and avatar, Begin acquires the clip's
 * overrides through a lease, and LateUpdate then scans the Animator each frame for the clip's name
 * prefix. As the clip progresses it fires the native SpellCast once, spawns a FieldArea at a
 * ground point, and restores the overrides once the playback tail allows it. Every exit goes
 * through Cancel.
 */
using System;
using BepInEx.Logging;
using CodexHumanoidExtras;
using UnityEngine;
namespace CodexGeloCinzas { public sealed class FieldMotion : MonoBehaviour { private const int IceId = 9106980, AshId = 9106990; internal static bool Our(int id) => id == IceId || id == AshId; internal bool NativeInvocation { get; private set; } internal bool Active => skill != null; internal bool HasVisibleLease => lease != null && lease.Active; internal bool OwnCast => Active && player != null && player.CastReceiver == skill.gameObject; private Character player, target; private Avatar avatar; private Skill skill; private ExternalClip clip; private OverrideLease lease; private PlaybackTail tail; private float normalized; private bool nativeCast, released;
 /// <summary>
 /// Ice also needs a target from FieldTarget.Find, while ash only needs its clip ready. A lease
 /// that is still active blocks a new cast even when no skill is set.
 /// </summary>
 internal bool CanBegin(int id) { if (!Our(id) || Active || HasVisibleLease || player == null || !player.IsLocalPlayer || !player.Alive || player.Falling || player.Sliding || player.Animator.avatar != avatar) return false; return id == IceId ? Plugin.IceClip.Ready && FieldTarget.Find(player) != null : Plugin.AshClip.Ready; }
 internal void Bind(Character value) { if (value.Animator == null || !value.Animator.isHuman || value.Animator.avatar == null || !value.Animator.avatar.isValid) throw new InvalidOperationException("Native Human Avatar invalid"); player = value; avatar = value.Animator.avatar; }
 /// <summary>
 /// The lease callback reads the clip field each time it runs, so clip has to stay set for as long
 /// as the lease is active. An exception during setup goes to Fail, whose Cancel releases the lease
 /// if it was assigned.
 /// </summary>
 internal bool Begin(Skill value) { if (!CanBegin(value.ItemID)) return false; try { target = FieldTarget.Find(player); clip = value.ItemID == IceId ? Plugin.IceClip : Plugin.AshClip; lease = new OverrideLease((i, on) => clip.Overrides[i].SetForCharacter(player, on)); lease.Acquire(clip.Overrides.Count); skill = value; tail = new PlaybackTail(); normalized = 0f; released = nativeCast = false; Plugin.Log.LogMessage("[GeloCinzas] CAST:" + value.ItemID + ";Human=True;nativeAvatar=" + avatar.name); return true; } catch (Exception error) { Fail("OVERRIDEFAILED:" + error); return false; } }
 internal void EndNative(Skill value) { if (Active && value == skill && !tail.NativeEnded) tail.EndNative(); }
 /// <summary>
 /// When no skill is set but the lease is still active, restoration is retried. Death, loading or
 /// an avatar swap cancels, and a pause skips the frame. SpellCast is sent once, when the clip is
 /// playing and has reached 0.025 progress. NativeInvocation stays true during that call so
 /// handlers can tell it apart. If the receiver changes during the message, the frame stops there.
 /// The field is released at 0.34 progress, or earlier if the tail already allows restore.
 /// </summary>
 private void LateUpdate() { if (!Active) { if (HasVisibleLease) Cancel("retry restoration"); return; } var loader = NetworkLevelLoader.Instance; if (player == null || !player.Alive || loader == null || !loader.IsOverallLoadingDone || player.Animator.avatar != avatar) { Cancel("death/loading/avatar"); return; } if (!OwnCast && !tail.NativeEnded) { Cancel("interrupted receiver"); return; } if (loader.IsGameplayPaused) return; var active = false; var wasObserved = tail.Observed; var prefix = skill.ItemID == IceId ? ExternalClip.IcePrefix : ExternalClip.AshPrefix; for (var layer = 0; layer < player.Animator.layerCount; layer++) { active |= Sample(player.Animator.GetCurrentAnimatorClipInfo(layer), player.Animator.GetCurrentAnimatorStateInfo(layer).normalizedTime, prefix); if (player.Animator.IsInTransition(layer)) active |= Sample(player.Animator.GetNextAnimatorClipInfo(layer), player.Animator.GetNextAnimatorStateInfo(layer).normalizedTime, prefix); } tail.Sample(Time.deltaTime, active); if (!wasObserved && tail.Observed) Plugin.Log.LogMessage("[GeloCinzas] EXTERNALACTIVE:" + skill.ItemID + ";AvatarUNCHANGED"); try { if (active && normalized >= .025f && !nativeCast) { if (!OwnCast) { Fail("Native receiver lost before cost"); return; } NativeInvocation = true; nativeCast = true; player.gameObject.SendMessage("SpellCast", SendMessageOptions.DontRequireReceiver); NativeInvocation = false; if (!Active || !OwnCast) return; } if (nativeCast && !released && ((active && normalized >= .34f) || tail.CanRestore)) ReleaseField(); } catch (Exception error) { Fail("RELEASEFAILED:" + error); return; } finally { NativeInvocation = false; } if (tail.CanRestore) Cancel("native blend-out complete"); else if (tail.TimedOut(clip.Duration)) Fail("External clip/transition timeout"); }
 /// <summary>
 /// normalized keeps the highest progress seen on any layer since Begin, so a blend-out never
 /// lowers it. Clips with a weight of 0.0001 or less are ignored.
 /// </summary>
 private bool Sample(AnimatorClipInfo[] clips, float progress, string prefix) { var ours = false; foreach (var info in clips) if (info.weight > .0001f && info.clip != null && info.clip.name.StartsWith(prefix, StringComparison.Ordinal)) { ours = true; normalized = Math.Max(normalized, progress); } return ours; }
 /// <summary>
 /// released is set first, so a lost ice target still uses up the release and later frames do not
 /// retry it.
 /// </summary>
 private void ReleaseField() { released = true; var ice = skill.ItemID == IceId; if (ice && !FieldTarget.Valid(player, target)) { Plugin.Log.LogMessage("[GeloCinzas] TARGET_LOST;no prison"); return; } var point = ice ? FieldTarget.Ground(target) : FieldTarget.AshGround(player, target); new GameObject(ice ? "Codex_Prisao_Gelo" : "Codex_Ritual_Cinzas").AddComponent<FieldArea>().Bind(player, point, ice); Plugin.Log.LogMessage("[GeloCinzas] RELEASE:" + skill.ItemID + ";point=" + point); }
 /// <summary>
 /// OwnCast is read before Cancel because Cancel clears skill, which turns OwnCast false.
 /// </summary>
 private void Fail(string reason) { var cancel = OwnCast; Plugin.Log.LogError("[GeloCinzas] FAILED:" + reason); Cancel("failure"); if (cancel && player != null && player.Alive) player.ForceCancel(true, true); }
 /// <summary>
 /// If Release throws or leaves the lease active, lease and clip are kept so that the next
 /// LateUpdate retries through HasVisibleLease.
 /// </summary>
 internal void Cancel(string reason = "shutdown") { var restoring = Active; skill = null; target = null; tail = null; nativeCast = released = false; try { lease?.Release(); if (restoring) Plugin.Log.LogMessage("[GeloCinzas] RESTORED;reason=" + reason + ";AvatarUNCHANGED"); } catch (Exception error) { Plugin.Log.LogError("[GeloCinzas] RESTOREFAILED:" + error); } if (lease == null || !lease.Active) { lease = null; clip = null; } }
 private void OnDisable() => Cancel();
 private void OnDestroy() => Cancel();
 }
}
