/*
 * Drives one dash on the local player's humanoid. Bind captures the character and its avatar and
 * builds the override lease, Begin acquires the lease and resets per-dash state, and LateUpdate
 * then scans the animator each frame for the override clips. The highest normalized time seen on
 * those clips feeds a DashTimeline, which decides when SpellCast is sent, when DashMovement moves
 * the character and when the single strike is released. Cancel is the one teardown path for normal
 * blend-out, interruption, failure and shutdown. It releases the lease even when no dash is
 * active.
 */
using System;
using UnityEngine;

namespace CodexInvestidaCarmesim
{
    /// <summary>
    /// Owns one visible request: the native cast timing, its single velocity path,
    /// and a distinct appearance applied only to native humanoid clips.
    /// </summary>
    public sealed class DashMotion : MonoBehaviour
    {
        private Character player;
        /// <summary>
        /// Captured in Bind. If the animator later reports a different avatar, the running dash is
        /// cancelled and CanBegin refuses new ones.
        /// </summary>
        private Avatar avatar;
        private Skill skill;
        /// <summary>
        /// Built once in Bind and reused for every dash. Its callback toggles entry index of
        /// DashClip.Overrides for the current player.
        /// </summary>
        private CodexHumanoidExtras.OverrideLease lease;
        /// <summary>
        /// Per-dash tracker that LateUpdate feeds and queries for clip observation, native end,
        /// restoration and timeout. It is null while idle.
        /// </summary>
        private CodexHumanoidExtras.PlaybackTail tail;
        private DashTimeline clock;
        /// <summary>
        /// nativeCast becomes true once SpellCast has been sent for this dash. movementStopped
        /// latches after a blocked step, so no more travel is attempted.
        /// </summary>
        private bool nativeCast, movementStopped;
        /// <summary>
        /// normalized only rises during a dash and is reset in Begin. moved is the travel gained so
        /// far, compared against the timeline's desired distance.
        /// </summary>
        private float normalized, moved;
        /// <summary>
        /// Horizontal heading fixed at Begin, so turning during the dash does not bend its path.
        /// </summary>
        private Vector3 direction;
        private TrailRenderer trail;

        /// <summary>
        /// True only while LateUpdate's own SpellCast message is being dispatched.
        /// </summary>
        internal bool NativeInvocation { get; private set; }
        internal bool Active => skill != null;
        internal bool HasVisibleLease => lease != null && lease.Active;
        /// <summary>
        /// Checks that the player's cast receiver is still this skill's object. Losing it before
        /// the native end is treated as an interruption.
        /// </summary>
        internal bool OwnCast => Active && player != null &&
                                 player.CastReceiver == skill.gameObject;
        /// <summary>
        /// Refuses while a dash runs or a lease is still held, and for remote, dead, falling or
        /// sliding players. It also refuses when the controller is missing or disabled, or when the
        /// avatar differs from the bound one.
        /// </summary>
        internal bool CanBegin => DashClip.Ready && !Active && !HasVisibleLease &&
                                  player != null && player.IsLocalPlayer && player.Alive &&
                                  !player.Falling && !player.Sliding &&
                                  player.CharacterController != null &&
                                  player.CharacterController.enabled &&
                                  player.Animator.avatar == avatar;

        internal void Bind(Character value)
        {
            // Validation happens before any field is assigned, so a rejected character leaves
            // earlier bindings untouched.
            if (value.Animator == null || !value.Animator.isHuman ||
                value.Animator.avatar == null || !value.Animator.avatar.isValid)
                throw new InvalidOperationException("Native Human Avatar invalid");
            player = value;
            avatar = value.Animator.avatar;
            // The lambda reads the player field when invoked, not when created.
            lease = new CodexHumanoidExtras.OverrideLease(
                (index, active) => DashClip.Overrides[index].SetForCharacter(player, active));
        }

        internal bool Begin(Skill value)
        {
            // Only a skill with this ItemID can start a dash. Any other skill, or a failed
            // CanBegin, returns false with no side effects.
            if (value.ItemID != 9106920 || !CanBegin) return false;
            try
            {
                // The lease is taken before skill is set. If Acquire throws, Fail sees Active
                // false, so it releases the lease without forcing a cast cancel.
                lease.Acquire(DashClip.Overrides.Count);
                skill = value;
                tail = new CodexHumanoidExtras.PlaybackTail();
                clock = new DashTimeline();
                nativeCast = movementStopped = false;
                normalized = moved = 0f;
                // Projection removes any vertical tilt so the dash stays level.
                direction = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                Plugin.Log.LogMessage("[InvestidaCarmesim] CAST;Sword_Dash;nativeAvatar=" +
                                      avatar.name + ";24vigor/8s");
                return true;
            }
            catch (Exception e)
            {
                Fail("OVERRIDEFAILED:" + e);
                return false;
            }
        }

        internal void EndNative(Skill value)
        {
            // Ignores another skill's end, an idle state and repeated calls. The override stays in
            // place until the tail allows restoration.
            if (!Active || value != skill || tail.NativeEnded) return;
            tail.EndNative();
            Plugin.Log.LogMessage("[InvestidaCarmesim] NATIVEEND;retain override through blend-out");
        }

        private void LateUpdate()
        {
            if (!Active)
            {
                // While idle, a lease that still reports active is released again every frame
                // until it reports inactive.
                if (HasVisibleLease)
                    Cancel("retry restoration");
                return;
            }
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (player == null || !player.Alive ||
                loader == null || !loader.IsOverallLoadingDone ||
                player.Animator.avatar != avatar)
            {
                Cancel("death/loading/avatar");
                return;
            }
            // After the native cast has ended, a changed receiver is expected during blend-out and
            // is not an interruption.
            if (!OwnCast && !tail.NativeEnded)
            {
                Cancel("interrupted receiver");
                return;
            }
            // While paused nothing is sampled, so the tail receives no time and neither movement
            // nor the strike advances.
            if (loader.IsGameplayPaused)
            {
                if (trail != null) trail.emitting = false;
                return;
            }
            bool current = false;
            bool observedBefore = tail.Observed;
            // Every layer is checked, including the next state during a transition, so the
            // override is still detected while blending in or out.
            for (int layer = 0; layer < player.Animator.layerCount; layer++)
            {
                current |= Sample(player.Animator.GetCurrentAnimatorClipInfo(layer),
                    player.Animator.GetCurrentAnimatorStateInfo(layer).normalizedTime);
                if (player.Animator.IsInTransition(layer))
                    current |= Sample(player.Animator.GetNextAnimatorClipInfo(layer),
                        player.Animator.GetNextAnimatorStateInfo(layer).normalizedTime);
            }
            tail.Sample(Time.deltaTime, current);
            if (!observedBefore && tail.Observed)
                Plugin.Log.LogMessage("[InvestidaCarmesim] EXTERNALACTIVE;Human=True;AvatarUNCHANGED");
            if (current)
            {
                try
                {
                    // Observe keeps the maximum, so a dip in sampled progress never moves the
                    // timeline backwards.
                    clock.Observe(normalized);
                    if (clock.Started && !nativeCast)
                    {
                        if (!OwnCast) { Fail("Native receiver lost before cost"); return; }
                        // nativeCast is set before dispatch, so SpellCast is sent at most once per
                        // dash even if a handler re-enters.
                        NativeInvocation = true;
                        nativeCast = true;
                        player.gameObject.SendMessage("SpellCast", SendMessageOptions.DontRequireReceiver);
                        NativeInvocation = false;
                        // SendMessage handlers run synchronously and may cancel the dash or change
                        // the receiver, so state is rechecked before the trail is created.
                        if (!Active || !OwnCast) return;
                        trail = DashVisual.DashTrail(player.transform);
                    }
                    if (clock.Moving && nativeCast && !movementStopped)
                    {
                        // Example: at progress halfway between StartAt and EndAt, DesiredDistance
                        // is 1.5. With moved 1.0 and a frame of 1/60 s, the cap of 18 × 1/60 gives
                        // a step of 0.3.
                        float step = DashTimeline.Step(clock.DesiredDistance, moved, Time.deltaTime);
                        moved += DashMovement.Advance(player, direction, step, out movementStopped);
                        if (movementStopped)
                            Plugin.Log.LogMessage("[InvestidaCarmesim] DASHSTOP;wall/ledge/slope;travel=" + moved);
                    }
                    if (trail != null) trail.emitting = clock.Moving && !movementStopped;
                    // TryStrike returns true only once per timeline, and the release also requires
                    // that SpellCast was sent.
                    if (clock.TryStrike() && nativeCast) DashAttack.Release(this, player, direction);
                }
                catch (Exception e) { Fail("RELEASEFAILED:" + e); return; }
                finally { NativeInvocation = false; }
            }
            else if (trail != null) trail.emitting = false;

            // Restoration waits for the tail to report that blend-out is done. A dash whose tail
            // passes its timeout fails instead.
            if (tail.CanRestore)
                Cancel("native blend-out complete");
            else if (tail.TimedOut(1.5666667f))
                Fail("External clip/transition timeout");
        }

        // Matches clips by exact name prefix; never Contains(name).
        private bool Sample(AnimatorClipInfo[] clips, float progress)
        {
            bool active = false;
            foreach (var info in clips)
            {
                // Clips whose weight is effectively zero are ignored, so a finished blend does not
                // count as active.
                if (info.weight > 0.0001f && info.clip != null &&
                    info.clip.name.StartsWith("InvestidaCarmesimHumanoid_", StringComparison.Ordinal))
                { active = true; normalized = Math.Max(normalized, progress); }
            }
            return active;
        }

        private void Fail(string reason)
        {
            // OwnCast is read before Cancel clears skill, since afterwards it would always be
            // false. Only a dash that still owned the cast forces the player to cancel it.
            bool cast = OwnCast;
            Plugin.Log.LogError("[InvestidaCarmesim] FAILED:" + reason);
            Cancel("failure");
            if (cast && player != null && player.Alive) player.ForceCancel(true, true);
        }

        internal void Cancel(string reason = "shutdown")
        {
            clock?.Cancel();
            bool had = Active;
            // Clearing skill makes Active false at once, so repeated Cancel calls are harmless.
            // moved is kept for the log below and is reset in Begin.
            skill = null; tail = null; clock = null; nativeCast = false;
            if (trail != null)
            {
                trail.emitting = false;
                // The trail is detached so its last segment stays in the world and fades out over
                // 0.2 seconds.
                trail.transform.SetParent(null, true);
                Destroy(trail.gameObject, 0.2f);
                trail = null;
            }
            try
            {
                // Release runs whether or not a dash was active. An exception is logged rather
                // than rethrown, so OnDisable and OnDestroy complete.
                lease?.Release();
                if (had)
                    Plugin.Log.LogMessage("[InvestidaCarmesim] RESTORED;reason=" + reason + ";travel=" + moved);
            }
            catch (Exception e)
            { Plugin.Log.LogError("[InvestidaCarmesim] RESTOREFAILED:" + e); }
        }

        private void OnDisable() { Cancel("shutdown"); }
        private void OnDestroy() { Cancel("shutdown"); }
    }

    internal static class DashMovement
    {
        /// <summary>
        /// Moves the controller along direction in sub-steps of at most 0.2 units, up to 10 of
        /// them, and returns only the distance actually gained along direction. Example: a request
        /// of 0.5 is split into 0.2, 0.2 and 0.1.
        /// </summary>
        internal static float Advance(Character player, Vector3 direction, float requested, out bool stopped)
        {
            stopped = false;
            CharacterController controller = player.CharacterController;
            // A missing or disabled controller, falling or sliding stops the dash without moving.
            if (controller == null || !controller.enabled || player.Falling || player.Sliding)
            { stopped = true; return 0f; }
            float advanced = 0f;
            int steps = 0;
            while (requested > 0.001f && steps++ < 10)
            {
                float step = Mathf.Min(requested, 0.2f);
                Vector3 offset = direction * step;
                Bounds b = controller.bounds;
                // Probe radius follows the controller's radius, shrunk by 10% and scaled by the
                // transform, with a floor of 0.05.
                float r = Mathf.Max(0.05f, controller.radius * 0.9f * Mathf.Abs(player.transform.lossyScale.x));
                // The probe starts 0.65 above the feet at the spot this sub-step would reach.
                Vector3 ahead = new Vector3(b.center.x + offset.x, b.min.y + 0.65f, b.center.z + offset.z);
                // Stops when there is no ground within reach ahead. It also stops for ground more
                // than 0.45 below the feet, ground higher than the step offset plus 0.08, or
                // ground steeper than the slope limit.
                if (!Physics.SphereCast(ahead, r * 0.6f, Vector3.down, out RaycastHit ground,
                        1.15f + r, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore) ||
                    ground.point.y < b.min.y - 0.45f ||
                    ground.point.y > b.min.y + controller.stepOffset + 0.08f ||
                    Vector3.Angle(ground.normal, Vector3.up) > controller.slopeLimit)
                { stopped = true; break; }
                Vector3 foot = new Vector3(b.center.x, b.min.y + r, b.center.z);
                // Max keeps the capsule top from dropping below its bottom on a short controller.
                Vector3 head = new Vector3(b.center.x, Mathf.Max(foot.y, b.max.y - r), b.center.z);
                foreach (RaycastHit h in Physics.CapsuleCastAll(foot, head, r, direction, step + 0.04f,
                             Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                {
                    // Hits on the player's own colliders and on floor-like surfaces (normal.y
                    // above 0.5) do not block.
                    if (h.collider.transform.IsChildOf(player.transform) || h.normal.y > 0.5f) continue;
                    // Shortens the step to stop 0.04 before the obstacle, and ends the dash after
                    // this step.
                    step = Mathf.Min(step, Mathf.Max(0f, h.distance - 0.04f));
                    stopped = true;
                }
                if (step <= 0.001f) break;
                Vector3 before = player.transform.position;
                controller.Move(direction * step);
                // Only motion along direction counts, so sideways sliding from Move adds nothing.
                float actual = Mathf.Max(0f, Vector3.Dot(player.transform.position - before, direction));
                // requested is reduced by the intended step, so a shortfall is not retried.
                advanced += actual; requested -= step;
                // Gaining less than half the step means the controller was blocked.
                if (actual < step * 0.5f) { stopped = true; break; }
                if (stopped) break;
            }
            return advanced;
        }
    }
}
