/*
 * Drives one cast of the skill for the local player. Begin picks a target and acquires the
 * override lease, so the three spellcast poses play the external clip. LateUpdate then scans every
 * Animator layer for clips named with MarkClip.Prefix and feeds their highest normalized time to
 * MarkTimeline. The timeline sends the native SpellCast message once and later spawns a MarkField
 * at the target's ground point. PlaybackTail decides when the blend-out is over, and Cancel then
 * clears all per-cast state and releases the lease.
 */
using System;
using CodexHumanoidExtras;
using SideLoader.Animation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexMarcaCarrasco
{
    /// <summary>Native cast/cost/cooldown with Animator lifetime limited to this one exact invocation.</summary>
    public sealed class MarkMotion : MonoBehaviour
    {
        private Character player, target; private Avatar avatar; private Skill skill; private OverrideLease lease; private PlaybackTail tail;
        private MarkTimeline timeline; private bool nativeCast; private float normalized;
        internal bool NativeInvocation { get; private set; }
        internal bool Active => skill != null;
        internal bool HasVisibleLease => lease != null && lease.Active;
        internal bool OwnCast => Active && player != null && player.CastReceiver == skill.gameObject;
        /// <summary>
        /// Beyond the state checks, a target must already be findable and the Animator must still
        /// use the Avatar captured in Bind.
        /// </summary>
        internal bool CanBegin => MarkClip.Ready && !Active && !HasVisibleLease && player != null && player.IsLocalPlayer && player.Alive && !player.Falling && !player.Sliding && player.Animator.avatar == avatar && MarkTarget.Find(player) != null;
        internal void Bind(Character value)
        {
            if (value.Animator == null || !value.Animator.isHuman || value.Animator.avatar == null || !value.Animator.avatar.isValid) throw new InvalidOperationException("Native Human Avatar invalid");
            player = value; avatar = value.Animator.avatar; lease = new OverrideLease((i, on) => MarkClip.Overrides[i].SetForCharacter(player, on));
        }
        internal bool Begin(Skill value)
        {
            if (value.ItemID != 9106970 || !CanBegin) return false;
            try
            {
                target = MarkTarget.Find(player); if (target == null) return false;
                // The lease is acquired before skill is set, so if Acquire throws, Active stays
                // false and Fail's Cancel releases again.
                lease.Acquire(MarkClip.Overrides.Count); skill = value; tail = new PlaybackTail(); timeline = new MarkTimeline(); nativeCast = false; normalized = 0f;
                Plugin.Log.LogMessage("[MarcaCarrasco] CAST;Sword_Regular_A+Rec;target=" + target.Name + ";nativeAvatar=" + avatar.name);
                return true;
            }
            catch (Exception ex) { Fail("OVERRIDEFAILED:" + ex); return false; }
        }
        internal void EndNative(Skill value)
        {
            if (Active && value == skill && !tail.NativeEnded) { tail.EndNative(); }
        }
        private void LateUpdate()
        {
            // With no cast active, a lease that is still Active means an earlier Release failed,
            // so restoration is retried every frame.
            if (!Active) { if (HasVisibleLease) Cancel("retry restoration"); return; }
            var loader = NetworkLevelLoader.Instance;
            if (player == null || !player.Alive || loader == null || !loader.IsOverallLoadingDone || player.Animator.avatar != avatar) { Cancel("death/loading/avatar"); return; }
            // After the native cast ends, the receiver may change freely. Before that, losing the
            // receiver counts as an interruption.
            if (!OwnCast && !tail.NativeEnded) { Cancel("interrupted receiver"); return; }
            if (loader.IsGameplayPaused) return;
            var foreign = false; var wasVisible = tail.Observed;
            for (var i = 0; i < player.Animator.layerCount; i++)
            {
                // Both the current state and, during a transition, the next state are sampled, so
                // the clip counts as visible while blending in or out.
                foreign |= Sample(player.Animator.GetCurrentAnimatorClipInfo(i), player.Animator.GetCurrentAnimatorStateInfo(i).normalizedTime);
                if (player.Animator.IsInTransition(i)) foreign |= Sample(player.Animator.GetNextAnimatorClipInfo(i), player.Animator.GetNextAnimatorStateInfo(i).normalizedTime);
            }
            tail.Sample(Time.deltaTime, foreign);
            if (!wasVisible && tail.Observed) Plugin.Log.LogMessage("[MarcaCarrasco] EXTERNALACTIVE;Human=True;AvatarUNCHANGED");
            if (foreign)
            {
                try
                {
                    timeline.Observe(normalized);
                    if (timeline.Started && !nativeCast)
                    {
                        if (!OwnCast) { Fail("Native receiver lost before cost"); return; }
                        // NativeInvocation is true only around this synchronous SendMessage call,
                        // and the finally block clears it if the call throws.
                        NativeInvocation = true; nativeCast = true; player.gameObject.SendMessage("SpellCast", SendMessageOptions.DontRequireReceiver); NativeInvocation = false;
                        if (!Active || !OwnCast) return;
                    }
                    // TryRelease succeeds once, so at most one field is spawned per cast, and only
                    // after SpellCast was sent.
                    if (timeline.TryRelease() && nativeCast) { if (MarkTarget.Valid(player, target)) new GameObject("MarcaCarrasco_TresLaminas").AddComponent<MarkField>().Bind(player, MarkTarget.Ground(target)); else Plugin.Log.LogMessage("[MarcaCarrasco] TARGET_LOST;no mark"); }
                }
                catch (Exception ex) { Fail("RELEASEFAILED:" + ex); return; }
                finally { NativeInvocation = false; }
            }
            // Restores once the native cast has ended, the clip has been seen and two empty
            // samples have followed in a row. Otherwise the cast fails after Duration * 4 + 2 =
            // 7.2 seconds of sampled time.
            if (tail.CanRestore) Cancel("native blend-out complete");
            else if (tail.TimedOut(MarkClip.Duration)) Fail("External clip/transition timeout");
        }
        private bool Sample(AnimatorClipInfo[] clips, float progress)
        {
            var found = false;
            // Weights of .0001 or less are ignored. normalized only grows, so a state that
            // restarts cannot move the timeline backwards.
            foreach (var info in clips) if (info.weight > .0001f && info.clip != null && info.clip.name.StartsWith(MarkClip.Prefix, StringComparison.Ordinal)) { found = true; normalized = Math.Max(normalized, progress); }
            return found;
        }
        private void Fail(string reason)
        {
            // OwnCast is read before Cancel clears skill, because it is false afterwards.
            var own = OwnCast;
            Plugin.Log.LogError("[MarcaCarrasco] FAILED:" + reason);
            Cancel("failure");
            if (own && player != null && player.Alive) player.ForceCancel(true, true);
        }
        internal void Cancel(string reason = "shutdown")
        {
            // Active is captured before skill is cleared, so the restored log is written only for
            // a real cast.
            timeline?.Cancel(); var was = Active; skill = null; target = null; tail = null; timeline = null; nativeCast = false;
            try { lease?.Release(); if (was) Plugin.Log.LogMessage("[MarcaCarrasco] RESTORED;reason=" + reason + ";AvatarUNCHANGED"); }
            catch (Exception ex) { Plugin.Log.LogError("[MarcaCarrasco] RESTOREFAILED:" + ex); }
        }
        private void OnDisable() => Cancel("shutdown");
        private void OnDestroy() => Cancel("shutdown");
    }
}
