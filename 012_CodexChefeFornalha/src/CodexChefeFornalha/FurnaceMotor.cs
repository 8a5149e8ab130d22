/*
 * Drives a boss character each frame. It chooses between chasing a target, returning home,
 * starting attack combos or standing blocked, then moves a CharacterController and keeps a rig's
 * animation in step. Attack sequencing lives in a FurnaceTimeline. Its start, advance and cancel
 * calls return FurnaceEvent flags, which Apply turns into clip changes and Warning, Charge and
 * Impact callbacks. Initialize must run first, because Update does nothing while the controller is
 * null, and health and hits arrive through SetHealth, Hurt and Kill.
 */
using System; using UnityEngine;
namespace CodexChefeFornalha
{
    public sealed class FurnaceMotor : MonoBehaviour
    {
        /// <summary>
        /// These are detour headings tried in order when the way ahead is blocked: the heading
        /// turned -65 degrees, then +65 degrees, about the vertical axis.
        /// </summary>
        private static readonly float[] AvoidAngles = { -65f, 65f };
        private readonly FurnaceTimeline _timeline = new FurnaceTimeline();
        /// <summary>
        /// _clock advances only on unpaused frames, and _nextShot and _lastHurt are measured
        /// against it. _walk is the smoothed walk animation rate.
        /// </summary>
        private CharacterController _controller; private FurnaceRig _rig; private Vector3 _home; private Vector3 _velocity; private float _vertical, _clock, _nextShot = 1f, _lastHurt = -10f, _walk = 1f; private int _cycle;
        /// <summary>
        /// Leash caps the horizontal distance from the position recorded in Initialize.
        /// </summary>
        private const float Leash = 24f, MoveSpeed = 3f, RageMoveSpeed = 4f, WalkReferenceSpeed = 1.45f;
        public Func<Vector3?> Target; public Func<bool> Paused; public Action<FurnaceBlow> Impact; public Action<float> Warning; public Action<bool> Charge; public Action<bool> RageChanged; public Action<string> Trace;
        public bool Dead { get { return _timeline.Phase == FurnacePhase.Dead; } } public bool Enraged { get; private set; } public float DistanceWalked { get; private set; } public string Phase { get; private set; } = "Idle"; public Vector3 Aim { get; private set; }
        public void Initialize(FurnaceRig rig, CharacterController controller) { _rig = rig; _controller = controller; _home = transform.position; _rig.Paused = () => Paused != null && Paused(); }
        /// <summary>
        /// Rage holds only while alive with health in (0, 750]. For example, 800 clears it, 750
        /// sets it and 0 clears it. The early return means the rig and listeners hear only changes.
        /// </summary>
        public void SetHealth(float health) { bool rage = !Dead && health > 0f && health <= 750f; if (rage == Enraged) return; Enraged = rage; _rig.SetRage(rage); RageChanged?.Invoke(rage); Trace?.Invoke("FURIA=" + rage + ";vida=" + health); }
        /// <summary>
        /// Hits below 35 damage, or within 5 seconds of the last accepted hit on _clock, are
        /// ignored. An accepted hit cancels the timeline and plays Hurt.
        /// </summary>
        public void Hurt(float damage) { if (Dead || damage < 35f || _clock - _lastHurt < 5f) return; _lastHurt = _clock; Apply(_timeline.Cancel(_clock, 0.5f)); _rig.Play("Hurt", 2.5f, 0f, true); }
        /// <summary>
        /// Clears the warning and charge so a telegraph in progress ends with the death.
        /// </summary>
        public void Kill() { if (Dead) return; _timeline.Kill(); Phase = "Dead"; _velocity = Vector3.zero; Warning?.Invoke(0f); Charge?.Invoke(false); _rig.Play("Death", 1f, 0f, true); }
        private void Update()
        {
            if (_controller == null || !_controller.enabled || (Paused != null && Paused())) return;
            // Frame time is capped at 0.25 s, so a long stall moves the boss at most a quarter
            // second's worth.
            float dt = Mathf.Min(Time.deltaTime, 0.25f); _clock += dt; Vector3 input = Dead ? Vector3.zero : Think(dt);
            // Only the Chase and Return phases keep velocity, which eases toward the desired
            // velocity at 10 units per second squared. Every other phase stops the boss at once.
            _velocity = Phase == "Chase" || Phase == "Return" ? Vector3.MoveTowards(_velocity, input, 10f * dt) : Vector3.zero;
            // Movement is split into sub-steps of at most 0.025 s. For example, a 0.1 s frame
            // gives 4 steps of 0.025 s.
            Vector3 before = transform.position; int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.025f)); float part = dt / steps;
            // While grounded, a steady -2 downward speed keeps contact with the ground. In the
            // air, gravity of 22 accumulates down to a floor of -20.
            for (int i = 0; i < steps; i++) { _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * part, -20f); _controller.Move((_velocity + Vector3.up * _vertical) * part); }
            // Only horizontal displacement counts toward DistanceWalked and the walk rate.
            Vector3 delta = transform.position - before; delta.y = 0f; DistanceWalked += delta.magnitude;
            // Measured speed divided by 1.45 gives the target animation rate, clamped to 0.15 to
            // 3.2 and eased by 5 per second. For example, 2.9 units per second gives a target of
            // 2.
            if (Phase == "Chase" || Phase == "Return") { _walk = Mathf.MoveTowards(_walk, Mathf.Clamp((delta.magnitude / Mathf.Max(dt, 0.0001f)) / WalkReferenceSpeed, 0.15f, 3.2f), 5f * dt); _rig.SetWalkSpeed(_walk); }
        }
        /// <summary>
        /// Returns the desired horizontal velocity and sets Phase as it goes. An active combo takes
        /// over first. Otherwise it picks a goal, tries a melee then a shot, clamps the goal to the
        /// leash, and finally checks for obstacles and ground ahead.
        /// </summary>
        private Vector3 Think(float dt)
        {
            Vector3? target = Target == null ? null : Target();
            if (_timeline.Busy)
            {
                if (_timeline.Phase == FurnacePhase.Windup)
                {
                    // During windup, a lost target or one farther than 40 units cancels the combo.
                    if (!target.HasValue || (target.Value - transform.position).magnitude > 40f) { Apply(_timeline.Cancel(_clock, 0.6f)); return Vector3.zero; }
                    Turn(target.Value - transform.position, dt);
                }
                Apply(_timeline.Advance(_clock)); Phase = _timeline.Phase.ToString(); return Vector3.zero;
            }
            bool retreat = !target.HasValue; Vector3 goal = retreat ? _home : target.Value; Vector3 plane = goal - transform.position; plane.y = 0f; float distance = plane.magnitude;
            if (retreat && distance < 0.2f) { Phase = "Idle"; _rig.Play("Idle", 1f, 0f, false); return Vector3.zero; }
            Turn(plane, dt);
            // Line of sight runs from 2.6 units above the boss to 1 unit above the goal, tested
            // against environment layers only and ignoring triggers.
            bool visible = !Physics.Linecast(transform.position + Vector3.up * 2.6f, goal + Vector3.up, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
            // Either attack requires facing within 25 degrees of the goal.
            if (!retreat && visible && Vector3.Angle(transform.forward, plane) < 25f)
            {
                // _cycle increments on every melee start, so each start passes a new value to
                // FurnaceCombos.Select.
                if (distance <= 3.5f) { Begin(FurnaceCombos.Select(_cycle++, Enraged)); return Vector3.zero; }
                // A shot needs a range of 6 to 36 units and an elapsed cooldown, which is 6 s
                // normally and 4.2 s when enraged.
                if (distance >= 6f && distance <= 36f && _clock >= _nextShot) { Begin(Enraged ? FurnaceCombos.DoubleShot : FurnaceCombos.Shot); _nextShot = _clock + (Enraged ? 4.2f : 6f); return Vector3.zero; }
            }
            // The chase goal is pulled onto the leash circle, so a target 30 units from home
            // becomes a goal 24 units out in the same direction. Within 0.3 units of that goal the
            // boss idles.
            if (!retreat) { Vector3 offset = goal - _home; offset.y = 0f; if (offset.magnitude > Leash) goal = _home + offset.normalized * Leash; plane = goal - transform.position; plane.y = 0f; if (plane.magnitude < 0.3f) { Phase = "Idle"; _rig.Play("Idle", 1f, 0f, false); return Vector3.zero; } }
            Vector3 direction = plane.normalized;
            if (Physics.SphereCast(transform.position + Vector3.up * 1.5f, 1.1f, direction, out RaycastHit obstacle, 1.8f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                bool found = false;
                // Each detour is swept with the same sphere and range, and the first clear one
                // replaces the heading.
                foreach (float angle in AvoidAngles) { Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * direction; if (!Physics.SphereCast(transform.position + Vector3.up * 1.5f, 1.1f, candidate, out obstacle, 1.8f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) { direction = candidate; found = true; break; } }
                if (!found) { Phase = "Blocked"; _rig.Play("Idle", 1f, 0f, false); return Vector3.zero; }
            }
            // The limit of 24.1 gives a small margin past the Leash of 24 for this probe point 1.8
            // units ahead.
            Vector3 next = transform.position + direction * 1.8f, leash = next - _home; leash.y = 0f;
            // Stops at the leash edge, or where no ground lies within 1.4 units below a point 0.6
            // above the probe, so the boss does not walk off ledges.
            if (leash.magnitude > 24.1f || !Physics.Raycast(next + Vector3.up * 0.6f, Vector3.down, 1.4f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) { Phase = "Blocked"; _rig.Play("Idle", 1f, 0f, false); return Vector3.zero; }
            Turn(direction, dt); Phase = retreat ? "Return" : "Chase"; _rig.Play("Walk", _walk, 0f, false); return direction * (Enraged ? RageMoveSpeed : MoveSpeed);
        }
        /// <summary>
        /// Passes the length of the Right clip and the rage flag to the timeline.
        /// </summary>
        private void Begin(FurnaceBlow[] combo) { Apply(_timeline.Start(combo, _clock, _rig.Length("Right"), Enraged)); Phase = _timeline.Phase.ToString(); }
        /// <summary>
        /// The events value is a flag set, so one call can run several branches in order: windup,
        /// strike, impact, then recovery or idle.
        /// </summary>
        private void Apply(FurnaceEvent events)
        {
            // Charge is switched on only for Shot. Only Slam sends its warning duration, and every
            // other blow sends 0.
            if ((events & FurnaceEvent.Windup) != 0) { _rig.Play(_timeline.Clip, 0f, 0.18f, true); bool shot = _timeline.Blow == FurnaceBlow.Shot; Charge?.Invoke(shot); Warning?.Invoke(_timeline.Blow == FurnaceBlow.Slam ? _timeline.WarningDuration : 0f); Trace?.Invoke("PREPARO:" + _timeline.Blow + ";aviso=" + _timeline.Windup.ToString("F2") + "s"); }
            // Aim is fixed at the strike moment: 1 unit above the target, or 20 units straight
            // ahead when there is no target.
            if ((events & FurnaceEvent.Strike) != 0) { Vector3? target = Target == null ? null : Target(); Aim = target.HasValue ? target.Value + Vector3.up : transform.position + transform.forward * 20f + Vector3.up; _rig.Play(_timeline.Clip, _timeline.Speed, 0.18f, true); }
            if ((events & FurnaceEvent.Impact) != 0) { Warning?.Invoke(0f); Charge?.Invoke(false); Impact?.Invoke(_timeline.Blow); }
            if ((events & (FurnaceEvent.Recovery | FurnaceEvent.Idle)) != 0) { Warning?.Invoke(0f); Charge?.Invoke(false); _rig.Play("Idle", 1f, 0f, false); }
        }
        /// <summary>
        /// Turns at 180 degrees per second about the vertical axis, and a near-zero direction
        /// leaves the rotation unchanged.
        /// </summary>
        private void Turn(Vector3 direction, float dt) { direction.y = 0f; if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), 180f * dt); }
    }
}
