/*
 * Loads a checksum-verified humanoid combo clip from an asset bundle and installs copies as
 * overrides for three heavy-attack animations, then drives one skill cast through that clip.
 * ComboClip builds the overrides once. ComboMotion, bound to one player, acquires them through an
 * OverrideLease when a matching skill begins. Each LateUpdate it watches the Animator for clips
 * with the override prefix and feeds the furthest normalized time into a ComboTimeline, where each
 * threshold crossed releases one hit. The first release also sends the native SpellCast message.
 * Overrides are released after the native cast ends and the clip blends out, or on failure, cancel
 * or disable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SideLoader;
using SideLoader.Animation;
using UnityEngine;

namespace CodexComboRubro
{
    internal static class ComboClip
    {
        internal const string Prefix = "ComboRubroHumanoid_";
        internal const float Duration = 4.3333335f;
        internal const string Hash = "D66993D848512EBC2B10BB6EA52AE2C60F12994E54D0D2E2F223EE25F6C7B31B";
        private static AssetBundle bundle;
        internal static readonly List<AnimationOverride> Overrides = new List<AnimationOverride>();
        private static readonly List<AnimationClip> copies = new List<AnimationClip>();

        /// <summary>
        /// Ready means all three override entries exist. Build either adds all three or disposes
        /// everything and throws.
        /// </summary>
        internal static bool Ready { get { return Overrides.Count == 3; } }

        internal static void Build(string folder)
        {
            if (Ready) return;
            try
            {
                string path = Path.Combine(Path.Combine(folder, "Assets"), "codex_combo_rubro");
                using (SHA256 sha = SHA256.Create())
                {
                    // The file's SHA-256, as uppercase hex without dashes, must equal Hash before
                    // the bundle is loaded. A mismatch, a missing file or a load failure all end
                    // in the catch.
                    if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "") != Hash)
                        throw new InvalidDataException("Compiled combo SHA256 mismatch");
                }
                bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null) throw new InvalidDataException("Compiled combo bundle unavailable");
                AnimationClip source = bundle.LoadAllAssets<AnimationClip>()
                    .Single(c => c.name == "CodexComboRubro_Heavy4");
                // The clip must be non-legacy humanoid motion whose length is within 0.001 of
                // Duration, because Duration also sizes the playback timeout.
                if (source.legacy || !source.isHumanMotion || Math.Abs(source.length - Duration) > .001f)
                    throw new InvalidDataException("Expected official external Humanoid four-hit combo");

                foreach (PlayerAnimationClip activity in new[] {
                    PlayerAnimationClip.HeavyAttackUnsheathed2,
                    PlayerAnimationClip.HeavyAttackInAir,
                    PlayerAnimationClip.HeavyAttackInAirFall })
                {
                    AnimationClip copy = UnityEngine.Object.Instantiate(source);
                    copies.Add(copy);
                    copy.name = Prefix + activity;
                    // Bundle events are cleared and replaced with the original game clip's events,
                    // so each copy keeps that activity's native animation events.
                    copy.events = new AnimationEvent[0];
                    CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(activity), copy);
                    Overrides.Add(new AnimationOverride(activity, copy, false));
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Destroys the clip copies and unloads the bundle together with its loaded assets.
        /// </summary>
        internal static void Dispose()
        {
            Overrides.Clear();
            foreach (AnimationClip clip in copies) if (clip != null) UnityEngine.Object.Destroy(clip);
            copies.Clear();
            if (bundle != null) bundle.Unload(true);
            bundle = null;
        }
    }

    public sealed class ComboMotion : MonoBehaviour
    {
        private Character player;
        private Avatar avatar;
        private Skill skill;
        private CodexHumanoidExtras.OverrideLease lease;
        private CodexHumanoidExtras.PlaybackTail tail;
        private ComboTimeline clock;
        private bool nativeCast;
        private float normalized;
        /// <summary>
        /// True only while LateUpdate is sending the SpellCast message.
        /// </summary>
        internal bool NativeInvocation { get; private set; }
        internal bool Active { get { return skill != null; } }
        internal bool HasVisibleLease { get { return lease != null && lease.Active; } }
        /// <summary>
        /// Holds only while the player's cast receiver is still this skill's object.
        /// </summary>
        internal bool OwnCast { get { return Active && player != null && player.CastReceiver == skill.gameObject; } }
        internal bool CanBegin
        {
            get
            {
                // A cast can begin only while the Animator still uses the avatar captured at Bind.
                return ComboClip.Ready && !Active && !HasVisibleLease && player != null
                    && player.IsLocalPlayer && player.Alive && !player.Falling && !player.Sliding
                    && player.Animator.avatar == avatar;
            }
        }

        internal void Bind(Character value)
        {
            if (value.Animator == null || !value.Animator.isHuman || value.Animator.avatar == null
                || !value.Animator.avatar.isValid)
            {
                throw new InvalidOperationException("Native Human Avatar invalid");
            }
            player = value;
            avatar = value.Animator.avatar;
            // The callback toggles override i for this player; Acquire applies indices 0 to
            // count-1 in order.
            lease = new CodexHumanoidExtras.OverrideLease(delegate(int i, bool on)
            {
                ComboClip.Overrides[i].SetForCharacter(player, on);
            });
        }

        internal bool Begin(Skill value)
        {
            // Any other item ID returns false without touching state.
            if (value.ItemID != 9106910 || !CanBegin) return false;
            try
            {
                // Acquire runs before any field is set, so a failing acquire leaves the motion
                // inactive.
                lease.Acquire(ComboClip.Overrides.Count);
                skill = value; tail = new CodexHumanoidExtras.PlaybackTail();
                clock = new ComboTimeline(); nativeCast = false; normalized = 0f;
                Plugin.Log.LogMessage("[ComboRubro] CAST;externalHeavy4;nativeAvatar=" + avatar.name + ";28vigor/10s");
                return true;
            }
            catch (Exception failure) { Fail("OVERRIDEFAILED:" + failure); return false; }
        }

        internal void EndNative(Skill value)
        {
            // Ignores endings for other skills and any repeated ending.
            if (!Active || value != skill || tail.NativeEnded) return;
            tail.EndNative();
            Plugin.Log.LogMessage("[ComboRubro] NATIVEEND;hits=" + clock.Released
                + ";retain override through blend-out");
        }

        private void LateUpdate()
        {
            if (!Active)
            {
                // If an earlier release failed partway, the lease stays active with no skill, and
                // each frame retries restoration.
                if (HasVisibleLease) Cancel("retry restoration");
                return;
            }
            NetworkLevelLoader level = NetworkLevelLoader.Instance;
            if (player == null || !player.Alive || level == null || !level.IsOverallLoadingDone
                || player.Animator.avatar != avatar)
            { Cancel("death/loading/avatar"); return; }
            // Losing the cast receiver before the native end counts as an interruption. After the
            // native end, the blend-out tail is tolerated.
            if (!OwnCast && !tail.NativeEnded) { Cancel("interrupted receiver"); return; }
            if (level.IsGameplayPaused)
            {
                return;
            }

            bool visible = false;
            bool wasVisible = tail.Observed;
            // Both the current state and, during a transition, the next state of every layer are
            // sampled. This keeps the clip visible while it blends in or out.
            for (int i = 0; i < player.Animator.layerCount; i++)
            {
                visible |= Sample(player.Animator.GetCurrentAnimatorClipInfo(i),
                    player.Animator.GetCurrentAnimatorStateInfo(i).normalizedTime);
                if (player.Animator.IsInTransition(i))
                {
                    visible |= Sample(player.Animator.GetNextAnimatorClipInfo(i),
                        player.Animator.GetNextAnimatorStateInfo(i).normalizedTime);
                }
            }
            tail.Sample(Time.deltaTime, visible);
            if (!wasVisible && tail.Observed)
            {
                Plugin.Log.LogMessage("[ComboRubro] EXTERNALACTIVE;Human=True;AvatarUNCHANGED");
            }
            if (visible)
            {
                clock.Observe(normalized);
                int hit;
                // A frame that jumps past several thresholds releases several hits, in order.
                while (clock.TryRelease(out hit))
                {
                    try
                    {
                        if (!nativeCast)
                        {
                            if (!OwnCast) { Fail("Native receiver lost before cost"); return; }
                            // The recheck after SendMessage stops releasing if handling the
                            // message cancelled this motion or changed the cast receiver.
                            NativeInvocation = true;
                            nativeCast = true;
                            player.gameObject.SendMessage("SpellCast", SendMessageOptions.DontRequireReceiver);
                            NativeInvocation = false;
                            if (!Active || !OwnCast) return;
                        }
                        ComboAttack.Release(this, player, hit);
                    }
                    catch (Exception failure) { Fail("RELEASEFAILED:" + failure); return; }
                    finally { NativeInvocation = false; }
                }
            }

            // Restores once the native cast has ended, the clip was seen, and two consecutive
            // samples found it absent.
            if (tail.CanRestore) { Cancel("native blend-out complete"); return; }
            // The timeout triggers once accumulated time exceeds 4 × 4.333 + 2 ≈ 19.33 seconds.
            if (tail.TimedOut(ComboClip.Duration)) Fail("External clip/transition timeout");
        }

        private bool Sample(AnimatorClipInfo[] clips, float progress)
        {
            bool owned = false;
            foreach (AnimatorClipInfo clip in clips)
            {
                if (clip.weight > .0001f && clip.clip != null
                    && clip.clip.name.StartsWith(ComboClip.Prefix, StringComparison.Ordinal))
                {
                    owned = true;
                    // Within a cast, normalized only grows; Begin resets it to 0.
                    normalized = Math.Max(normalized, progress);
                }
            }
            return owned;
        }

        private void Fail(string reason)
        {
            // OwnCast is read before Cancel clears skill, because afterwards it would always be
            // false.
            bool ownCast = OwnCast;
            Plugin.Log.LogError("[ComboRubro] FAILED:" + reason);
            Cancel("failure");
            if (ownCast && player != null && player.Alive) player.ForceCancel(true, true);
        }

        internal void Cancel(string reason = "shutdown")
        {
            if (clock != null) clock.Cancel();
            // Active state and hit count are captured before the fields are cleared, for the log
            // line.
            bool was = Active; int released = clock == null ? 0 : clock.Released;
            // Fields are cleared before the lease is released, so a release failure still leaves
            // the motion inactive. LateUpdate then retries through HasVisibleLease.
            skill = null; tail = null; clock = null; nativeCast = false;
            try
            {
                lease?.Release();
                if (was) Plugin.Log.LogMessage("[ComboRubro] RESTORED;reason=" + reason + ";hits=" + released);
            }
            catch (Exception failure) { Plugin.Log.LogError("[ComboRubro] RESTOREFAILED:" + failure); }
        }

        private void OnDisable() { Cancel("shutdown"); }
        private void OnDestroy() { Cancel("shutdown"); }
    }

    internal sealed class ComboTimeline
    {
        /// <summary>
        /// These are normalized times within the clip; for example, hit 2 fires at 0.423 × 4.333 ≈
        /// 1.83 seconds in.
        /// </summary>
        internal static float StrikeAt(int hit)
        {
            switch (hit)
            {
                case 0: return .092307694f;
                case 1: return .26923078f;
                case 2: return .42307693f;
                case 3: return .5923077f;
                default: throw new ArgumentOutOfRangeException("hit");
            }
        }

        private float progress;
        private int next;
        private bool cancelled;

        internal int Released { get { return next; } }
        internal void Observe(float normalized)
        {
            if (float.IsNaN(normalized) || float.IsInfinity(normalized) || normalized < 0f)
            {
                throw new ArgumentOutOfRangeException("normalized");
            }
            // Progress is clamped to 1 and never decreases, and it freezes after Cancel.
            if (!cancelled) progress = Math.Max(progress, Math.Min(normalized, 1f));
        }

        internal bool TryRelease(out int hit)
        {
            hit = -1;
            // Strikes release strictly in order. After four strikes, or once cancelled, none are
            // released.
            if (cancelled || next >= 4 || progress < StrikeAt(next)) return false;
            hit = next++;
            return true;
        }

        internal void Cancel() { cancelled = true; }
    }
}
