/*
 * Loads one humanoid animation clip from a SHA-256-checked asset bundle and makes three renamed
 * copies that override the stock area, self and single spell-cast clips. SpearMotion then drives a
 * local player's cast through those overrides. Bind stores the player and avatar and builds a
 * lease whose callback switches `SpearClip.Overrides` entries by index. Begin acquires that lease
 * and resets the per-cast state. Each LateUpdate aborts on bad state, samples the animator for
 * clips carrying the prefix, and advances a SpearTimeline: it sends `SpellCast` once at the start
 * point and releases the attack once at the strike point. Cancel releases the lease, which
 * restores the stock clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SideLoader;
using SideLoader.Animation;
using UnityEngine;

namespace CodexLancaTempestade
{
    /// <summary>
    /// Holds the built overrides as static state shared by every SpearMotion. Build does nothing
    /// once Ready, and after a failure it leaves everything cleared so a later call can try again.
    /// </summary>
    internal static class SpearClip
    {
        /// <summary>
        /// SpearMotion.Sample recognises an override clip only by this name prefix, so every copy's
        /// name must start with it.
        /// </summary>
        internal const string Prefix = "LancaTempestadeHumanoid_";
        /// <summary>
        /// The bundle clip must have this length to within 0.001 s, and the same value bounds how
        /// long the playback tail may wait before failing.
        /// </summary>
        internal const float Duration = 1.3333334f;
        /// <summary>
        /// Compared with `BitConverter.ToString` output after its dashes are removed, which is
        /// uppercase hex, so this constant must stay uppercase with no separators.
        /// </summary>
        internal const string Hash =
            "B87804C44B057CDB8A4272C68BFA3B45437A619C052D70C41B0BEEE23CDD0D31";
        /// <summary>
        /// Filled in the order area, self, single, and the lease callback indexes into this list,
        /// so that order is the index order.
        /// </summary>
        internal static readonly List<AnimationOverride> Overrides = new List<AnimationOverride>();
        /// <summary>
        /// Clips instantiated here and owned here; Dispose destroys them.
        /// </summary>
        static readonly List<AnimationClip> copies = new List<AnimationClip>();
        static AssetBundle bundle;

        /// <summary>
        /// Becomes true only after all three loop passes succeed, because any failure part-way runs
        /// Dispose, which empties the list again.
        /// </summary>
        internal static bool Ready => Overrides.Count == 3;

        internal static void Build(string folder)
        {
            if (Ready) return;
            try {
                var resource = Path.Combine(folder, "Assets", "codex_lanca_tempestade");
                // The checksum is checked before `AssetBundle.LoadFromFile`, so a file with a
                // different hash is never loaded.
                using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(resource))).Replace("-", "") != Hash)
                        throw new InvalidDataException("Compiled punch SHA256 mismatch");
                bundle = AssetBundle.LoadFromFile(resource);
                if (bundle == null) throw new InvalidDataException("Compiled punch bundle unavailable");
                // `Single` throws when there is no clip of that name or more than one; the catch
                // below then disposes and rethrows.
                var clip = bundle.LoadAllAssets<AnimationClip>().Single(c => c.name ==
                    "CodexTempestade_OverhandThrow");
                // Requires a Mecanim (non-legacy) humanoid clip, since the overrides replace clips
                // on a humanoid Animator.
                if (clip.legacy || !clip.isHumanMotion || Math.Abs(clip.length - Duration) > 0.001f)
                    throw new InvalidDataException("Expected official external Humanoid OverhandThrow");
                foreach (var original in new[] {
                    PlayerAnimationClip.SpellCastArea,
                    PlayerAnimationClip.SpellCastSelf,
                    PlayerAnimationClip.SpellCastSingle })
                {
                    // Each stock clip gets its own copy so its name can carry the original's suffix
                    // and its own copied events.
                    var copy = UnityEngine.Object.Instantiate(clip);
                    copies.Add(copy);
                    copy.name = Prefix + original;
                    // Drops the events inherited from the bundle clip before the stock clip's
                    // events are copied in.
                    copy.events = new AnimationEvent[0];
                    CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(original), copy);
                    Overrides.Add(new AnimationOverride(original, copy, false));
                }
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Clears the override list first, then destroys the copies, then unloads the bundle with
        /// `Unload(true)`, which also unloads the assets loaded from it.
        /// </summary>
        internal static void Dispose()
        {
            Overrides.Clear();
            foreach (var clip in copies)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            copies.Clear();
            if (bundle != null) bundle.Unload(true);
            bundle = null;
        }
    }

    /// <summary>
    /// Per-player driver of one throw at a time; the skill field marks an active cast, and every
    /// end path goes through Cancel.
    /// </summary>
    public sealed class SpearMotion : MonoBehaviour
    {
        Character player;
        Avatar avatar;
        Skill skill;
        CodexHumanoidExtras.OverrideLease lease;
        CodexHumanoidExtras.PlaybackTail tail;
        GameObject heldSpear;
        GameObject castFx;
        SpearTimeline clock;
        /// <summary>
        /// Set once `SpellCast` has been sent for this cast; it keeps the send to one per cast and
        /// gates the strike.
        /// </summary>
        bool nativeCast;
        /// <summary>
        /// Highest normalized time seen this cast among matching clips; Begin resets it to 0, and
        /// Sample only raises it.
        /// </summary>
        float normalized;
        /// <summary>
        /// True only while the `SpellCast` message is being delivered, so code reached during that
        /// call can tell it came from here.
        /// </summary>
        internal bool NativeInvocation { get; private set; }
        internal bool Active => skill != null;
        internal bool HasVisibleLease => lease != null && lease.Active;
        internal bool OwnCast => Active && player != null &&
            player.CastReceiver == skill.gameObject;
        /// <summary>
        /// Also refuses while the lease is still active without a cast, which is the state where an
        /// earlier restore has not yet succeeded, and when the avatar differs from the one captured
        /// in Bind.
        /// </summary>
        internal bool CanBegin => SpearClip.Ready && !Active && !HasVisibleLease && player != null &&
            player.IsLocalPlayer && player.Alive && !player.Falling && !player.Sliding &&
            player.CharacterController != null && player.CharacterController.enabled &&
            player.Animator.avatar == avatar;

        /// <summary>
        /// Must run before Begin. The lease callback reads `SpearClip.Overrides` at call time, so a
        /// rebuilt list is picked up without calling Bind again.
        /// </summary>
        internal void Bind(Character value)
        {
            if (value.Animator == null || !value.Animator.isHuman || value.Animator.avatar == null ||
                !value.Animator.avatar.isValid)
                throw new InvalidOperationException("Native Human Avatar invalid");
            player = value;
            avatar = value.Animator.avatar;
            lease = new CodexHumanoidExtras.OverrideLease((index, on) =>
                SpearClip.Overrides[index].SetForCharacter(player, on));
        }

        internal bool Begin(Skill value)
        {
            // Any other item ID, or a CanBegin failure, returns false without touching state.
            if (value.ItemID != 9106950 || !CanBegin) return false;
            try {
                lease.Acquire(SpearClip.Overrides.Count);
                skill = value; tail = new CodexHumanoidExtras.PlaybackTail();
                clock = new SpearTimeline(); nativeCast = false; normalized = 0;
                Plugin.Log.LogMessage("[LancaTempestade] CAST;OverhandThrow;nativeAvatar=" +
                    avatar.name + ";25vigor/40s");
                return true;
            } catch (Exception error) { Fail("OVERRIDEFAILED:" + error); return false; }
        }

        internal void EndNative(Skill value)
        {
            // Ignored for another skill, when no cast is active, or when the end was already
            // recorded.
            if (!Active || value != skill || tail.NativeEnded) return;
            tail.EndNative();
            Plugin.Log.LogMessage("[LancaTempestade] NATIVEEND;retain override through blend-out");
        }

        void LateUpdate()
        {
            // With no cast but a lease still active, Cancel runs every frame to retry the release.
            if (!Active) { if (HasVisibleLease) Cancel("retry restoration"); return; }
            var loader = NetworkLevelLoader.Instance;
            if (player == null || !player.Alive || loader == null || !loader.IsOverallLoadingDone ||
                player.Animator.avatar != avatar) { Cancel("death/loading/avatar"); return; }
            // Before the native end, losing the cast receiver means something else interrupted the
            // cast; after it, the receiver may change freely during blend-out.
            if (!OwnCast && !tail.NativeEnded) { Cancel("interrupted receiver"); return; }
            // While paused, nothing is sampled, so progress and tail timing do not advance.
            if (loader.IsGameplayPaused) return;
            bool matched = false;
            bool observedBefore = tail.Observed;
            // The next state is also sampled during transitions, so the clip is matched while
            // blending in as well as while it is current.
            for (int i = 0; i < player.Animator.layerCount; i++) {
                matched |= Sample(player.Animator.GetCurrentAnimatorClipInfo(i),
                    player.Animator.GetCurrentAnimatorStateInfo(i).normalizedTime);
                if (player.Animator.IsInTransition(i))
                    matched |= Sample(player.Animator.GetNextAnimatorClipInfo(i),
                        player.Animator.GetNextAnimatorStateInfo(i).normalizedTime);
            }
            tail.Sample(Time.deltaTime, matched);
            if (!observedBefore && tail.Observed)
                Plugin.Log.LogMessage("[LancaTempestade] EXTERNALACTIVE;Human=True;AvatarUNCHANGED");
            if (matched) try {
                // Observe throws on NaN or negative progress, which ends in the RELEASEFAILED
                // path.
                clock.Observe(normalized);
                // Fires on the first frame progress reaches `SpearTimeline.StartAt` (0.025), and
                // only once per cast because nativeCast is set here.
                if (clock.Started && !nativeCast) {
                    if (!OwnCast) { Fail("Native receiver lost before cost"); return; }
                    NativeInvocation = true; nativeCast = true;
                    player.gameObject.SendMessage("SpellCast", SendMessageOptions.DontRequireReceiver);
                    NativeInvocation = false;
                    // Checked again because handlers of the message can change the cast state or
                    // the receiver.
                    if (!Active || !OwnCast) return;
                    var anchor = player.Animator.GetBoneTransform(HumanBodyBones.RightHand);
                    if (anchor != null) heldSpear = SpearVisual.Held(anchor, player.transform.forward);
                    // A failure of the cast effect only logs a warning, and the throw goes on
                    // without it.
                    try { castFx = SpearCastFx.Attach(player.Animator, player.transform); }
                    catch (Exception error) { Plugin.Log.LogWarning("[LancaTempestade] CASTFX_FAILED:" + error.Message); }
                }
                // Reset each frame to the player's forward so the held spear does not follow the
                // hand bone's rotation.
                if (heldSpear != null)
                    heldSpear.transform.rotation = Quaternion.LookRotation(
                        player.transform.forward, Vector3.up);
                // TryStrike returns true once, at progress 0.25, and the release also requires
                // that `SpellCast` was already sent.
                if (clock.TryStrike() && nativeCast) {
                    if (heldSpear != null) { UnityEngine.Object.Destroy(heldSpear); heldSpear = null; }
                    SpearAttack.Release(player);
                }
            } catch (Exception error) { Fail("RELEASEFAILED:" + error); return; }
            finally { NativeInvocation = false; }
            // Restoration waits for the tail to report that blend-out is done; otherwise the tail
            // is checked against the clip duration for a timeout.
            if (tail.CanRestore) Cancel("native blend-out complete");
            else if (tail.TimedOut(SpearClip.Duration)) Fail("External clip/transition timeout");
        }

        /// <summary>
        /// Example: clips with weights 0.7 (stock) and 0.3 (prefixed) at progress 0.4 and
        /// normalized 0.1 give true and normalized 0.4. Clips at or below 0.0001 weight are treated
        /// as blended out.
        /// </summary>
        bool Sample(AnimatorClipInfo[] clips, float progress)
        {
            bool match = false;
            foreach (var info in clips)
                if (info.weight > 0.0001f && info.clip != null && info.clip.name.StartsWith(
                    SpearClip.Prefix, StringComparison.Ordinal)) {
                    match = true; normalized = Math.Max(normalized, progress);
                }
            return match;
        }

        void Fail(string reason)
        {
            // Read before Cancel, because Cancel clears skill and OwnCast would then be false.
            bool ownCast = OwnCast;
            Plugin.Log.LogError("[LancaTempestade] FAILED:" + reason);
            Cancel("failure");
            if (ownCast && player != null && player.Alive) player.ForceCancel(true, true);
        }

        internal void Cancel(string reason = "shutdown")
        {
            if (clock != null) clock.Cancel();
            // Records whether a cast was active, so the restore message is logged only then.
            bool had = Active;
            skill = null; tail = null; clock = null; nativeCast = false;
            if (heldSpear != null) { UnityEngine.Object.Destroy(heldSpear); heldSpear = null; }
            if (castFx != null) { UnityEngine.Object.Destroy(castFx); castFx = null; }
            // A failed release is logged rather than thrown, and leaves the lease active, so
            // LateUpdate retries it.
            try {
                if (lease != null) lease.Release();
                if (had) Plugin.Log.LogMessage("[LancaTempestade] RESTORED;reason=" + reason +
                    ";AvatarUNCHANGED");
            } catch (Exception error) { Plugin.Log.LogError("[LancaTempestade] RESTOREFAILED:" + error); }
        }
        void OnDisable() { Cancel(); }
        void OnDestroy() { Cancel(); }
    }
}
