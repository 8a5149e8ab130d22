/*
 * Moves one arena enemy with a CharacterController as a small state machine keyed by strings, and
 * plays its clips through EnemyVisual. On each Update it applies gravity. Unless the enemy is
 * Dead, it then asks Think for a horizontal velocity. That velocity chases the point from the
 * Target delegate or walks back to the spawn point, and it is zero while a hit, a swing chain or a
 * recovery runs. A swing chain plays Attack0 up to AttackN-1, one clip per Damage entry, and calls
 * Strike once per swing. Update does nothing until Initialize has supplied the controller.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CodexColiseumEnemies
{
    internal sealed class EnemyMotor : MonoBehaviour
    {
        /// <summary>
        /// _until ends the current timed phase and _contact is when the current swing lands.
        /// _struck stops Strike from firing twice in one swing, _attack is the index of that swing,
        /// and _clip is the last clip asked for, so Play can skip repeats.
        /// </summary>
        internal Func<Vector3?> Target; internal Action<int> Strike; internal bool Dead { get; private set; } private string _phase = "Idle"; private EnemySpec _spec; private EnemyVisual _animation; private CharacterController _controller; private Vector3 _home; private float _vertical, _until, _contact, _lastHit; private bool _struck; private int _attack; private string _clip;
        /// <summary>
        /// Any missing Idle, Walk, Hit, Death or Attack&lt;i&gt; clip (for i below Damage.Length)
        /// throws here at setup rather than during combat. The home point is the position at this
        /// call, so call it after the enemy is placed.
        /// </summary>
        internal void Initialize(EnemySpec spec, EnemyVisual animation, CharacterController controller)
        { _spec = spec; _animation = animation; _controller = controller; _home = transform.position; foreach (string name in new[] { "Idle", "Walk", "Hit", "Death" }) if (!animation.Has(name)) throw new Exception("Missing animation " + name); for (int i = 0; i < spec.Damage.Length; i++) if (!animation.Has("Attack" + i)) throw new Exception("Missing attack " + i); Play("Idle"); }

        /// <summary>
        /// Calls that arrive within 0.7 s of the last accepted hit are dropped. An accepted hit
        /// freezes movement for the length of the Hit clip and replaces any Attack phase, so a
        /// swing it interrupts never strikes.
        /// </summary>
        internal void Hurt()
        { if (Dead || Time.time - _lastHit < 0.7f) return; _lastHit = Time.time; _phase = "Hit"; _until = Time.time + _animation.Length("Hit"); Play("Hit", true); }

        /// <summary>
        /// Death is one-way: Dead is never cleared. After it, Update still applies gravity but
        /// skips Think.
        /// </summary>
        internal void Kill()
        { if (Dead) return; Dead = true; _phase = "Death"; Play("Death", true); }

        private void Update()
        {
            // The enemy is frozen completely, without gravity, while the level loads, while
            // gameplay is paused, or when the controller is missing or disabled.
            if (_controller == null || !_controller.enabled || NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused) return;
            // The step is capped at 0.05 s so a frame hitch cannot cause one big move. On the
            // ground, -2 keeps contact; in the air, speed drops by 22 per second down to -20.
            // Example: -2 after a 0.05 s step becomes -3.1.
            float delta = Mathf.Min(Time.deltaTime, 0.05f); _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * delta, -20f);
            Vector3 velocity = Vector3.up * _vertical; if (!Dead) velocity += Think();
            Vector3 before = transform.position; _controller.Move(velocity * delta);
            // Walk speed follows the distance actually covered after Move, so a wall slows the
            // clip. Example: Speed 4 and 0.1 moved in 0.05 s gives 2/4*1.5 = 0.75, clamped to the
            // range 0.05 to 1.8.
            Vector3 travel = transform.position - before; travel.y = 0f; if (_clip == "Walk") _animation.Speed("Walk", Mathf.Clamp(travel.magnitude / Mathf.Max(delta, .0001f) / _spec.Speed * 1.5f, .05f, 1.8f));
        }

        private Vector3 Think()
        {
            // A swing strikes once at _contact and holds still until its clip ends. If Damage
            // entries remain, a 0.2 s Gap follows; after the last swing comes a 1.6 s Recovery in
            // Idle. Example: 3 entries give swings 0, 1 and 2, then Recovery.
            if (_phase == "Hit" && Time.time < _until) return Vector3.zero; if (_phase == "Attack") { if (!_struck && Time.time >= _contact) { _struck = true; Strike?.Invoke(_attack); } if (Time.time < _until) return Vector3.zero; if (_attack < _spec.Damage.Length - 1) { _phase = "Gap"; _until = Time.time + .2f; } else { _phase = "Recovery"; _until = Time.time + 1.6f; Play("Idle"); } return Vector3.zero; }
            if (_phase == "Gap") { if (Time.time >= _until) BeginSwing(_attack + 1); return Vector3.zero; }
            if (_phase == "Recovery" && Time.time < _until) return Vector3.zero;
            // The enemy retreats home when there is no target, when it stands more than 15 from
            // home, or when the target is more than 17 from home (horizontal distances only).
            // value.Value is read only when the enemy is not retreating, which implies a target
            // exists.
            Vector3? value = Target == null ? null : Target(); Vector3 away = transform.position - _home; away.y = 0; bool retreat = !value.HasValue || away.magnitude > 15f; if (value.HasValue) { Vector3 toTarget = value.Value - _home; toTarget.y = 0f; if (toTarget.magnitude > 17f) retreat = true; } Vector3 aim = retreat ? _home : value.Value; Vector3 delta = aim - transform.position; delta.y = 0f;
            // && binds before ||. A retreat stops within 0.2 of home. A chase stops inside Reach
            // only if the line of sight is clear, and it swings only when facing within 25°;
            // otherwise it turns in place in Idle.
            if (retreat && delta.magnitude < .2f || !retreat && delta.magnitude < _spec.Reach && CanSee(aim)) { if (!retreat && delta.sqrMagnitude > 0.001f && Vector3.Angle(transform.forward, delta) < 25f) BeginSwing(0); else { _phase = "Idle"; Play("Idle"); Turn(delta); } return Vector3.zero; }
            Turn(delta);
            // The obstacle probe is a sphere of 70% radius cast at mid-height, 1.15 ahead.
            Vector3 direction = delta.normalized; Vector3 start = transform.position + Vector3.up * _spec.Height * 0.5f; int mask = Global.GeneralEnvironmentMask; RaycastHit hit;
            if (Physics.SphereCast(start, _spec.Radius * 0.7f, direction, out hit, 1.15f, mask, QueryTriggerInteraction.Ignore))
            {
                // The left detour at 65° is tried before the right one. If both are blocked, the
                // enemy stands still this frame and Think runs again on the next.
                Vector3 left = Quaternion.Euler(0, -65, 0) * direction; Vector3 right = Quaternion.Euler(0, 65, 0) * direction;
                if (!Physics.SphereCast(start, _spec.Radius * 0.7f, left, out hit, 1.15f, mask, QueryTriggerInteraction.Ignore)) direction = left;
                else if (!Physics.SphereCast(start, _spec.Radius*.7f, right, out hit, 1.15f, mask, QueryTriggerInteraction.Ignore)) direction = right;
                else { _phase = "Blocked"; Play("Idle"); return Vector3.zero; }
                Turn(direction);
            }
            // Never step off the authored floor merely to approach the visible coliseum target.
            if (!Physics.Raycast(transform.position + direction * 0.9f + Vector3.up * 0.6f, Vector3.down, 1.4f, mask, QueryTriggerInteraction.Ignore))
            { Play("Idle"); return Vector3.zero; }
            // The result is in units per second; Update scales it by the step.
            _phase = retreat ? "Return" : "Chase"; Play("Walk"); return direction * _spec.Speed;
        }

        /// <summary>
        /// A swing lands halfway through its clip. Example: a 1.2 s clip strikes at 0.6 s and ends
        /// at 1.2 s.
        /// </summary>
        private void BeginSwing(int index)
        { _attack = index; _phase = "Attack"; string name = "Attack" + index; Play(name, true); _contact = Time.time + _animation.Length(name) * .5f; _until = Time.time + _animation.Length(name); _struck = false; }
        /// <summary>
        /// Only environment geometry blocks the line, which runs from mid-height to one unit above
        /// the point.
        /// </summary>
        private bool CanSee(Vector3 point) { return !Physics.Linecast(transform.position + Vector3.up * _spec.Height * .5f, point + Vector3.up, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore); }
        /// <summary>
        /// Turning runs at 160° per second using the raw frame time, not the capped step.
        /// </summary>
        private void Turn(Vector3 delta) { if (delta.sqrMagnitude > .001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 160f * Time.deltaTime); }
        /// <summary>
        /// Skipping the same clip keeps Walk from restarting every frame.
        /// </summary>
        private void Play(string clip, bool restart = false)
        { if (_clip == clip && !restart) return; _clip = clip; _animation.Play(clip, restart); }
    }

    /// <summary>
    /// Uses one of two layouts. If the root has no Mode_Idle child, one Animation plays every clip
    /// with crossfades. Otherwise each clip lives on its own Mode_&lt;name&gt; child, and only that
    /// child stays active.
    /// </summary>
    internal sealed class EnemyVisual
    {
        private readonly Transform _root; private readonly Animation _single; private Animation _active; private string _mode;
        internal EnemyVisual(GameObject root) { _root = root.transform; if (_root.Find("Mode_Idle") == null) _single = root.GetComponentInChildren<Animation>(); }
        private Animation For(string name) { if (_single != null) return _single; return _root.Find("Mode_" + name).GetComponentInChildren<Animation>(true); }
        /// <summary>
        /// True only when the Animation exists and holds a state named after the clip.
        /// </summary>
        internal bool Has(string name) { return For(name) != null && For(name)[name] != null; }
        internal float Length(string name) { return For(name)[name].length; }
        internal void Play(string name, bool restart)
        {
            Animation selected = For(name);
            if (_single == null && _mode != name)
            {
                foreach (Transform child in _root) if (child.name.StartsWith("Mode_")) child.gameObject.SetActive(child.name == "Mode_" + name);
                _mode = name;
            }
            // Speed is reset to 1 on each Play so a scaled Walk speed does not carry over. The
            // selected Animation is kept for Speed.
            _active = selected; selected[name].speed = 1f; if (restart) selected[name].time = 0f;
            if (_single != null) selected.CrossFade(name, 0.12f);
            else selected.Play(name);
        }
        internal void Speed(string name, float value) { if (_active != null) _active[name].speed = value; }
    }
}
