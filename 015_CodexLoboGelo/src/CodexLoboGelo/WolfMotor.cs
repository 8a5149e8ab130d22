/*
 * A Unity component that moves a wolf each frame through a state machine with string-named phases.
 * Update applies gravity and moves the CharacterController by the horizontal velocity that Think
 * returns, then adds up the horizontal distance walked and scales the run clip to match. Think
 * either holds still during timed phases or picks a goal, the target or Home, and then chases,
 * bites, prepares a shot, or steers around obstacles. Initialize must run first, since Update does
 * nothing while the controller is unset. The delegates connect the wolf to the rest of the game,
 * and outside code calls Hurt and Kill.
 */
using UnityEngine;
using System;

namespace CodexLoboGelo
{
    // Máquina de estados específica do lobo. Não usa destino de kid,
    // helper, prisioneiro ou deployment zone.
    public sealed class WolfMotor : MonoBehaviour
    {
        public const float Reach = 2f;
        public const float Speed = 2.1f;
        public const float DetectRange = 25f;
        /// <summary>
        /// Horizontal distance from Home beyond which the wolf gives up the chase and walks back.
        /// </summary>
        public const float Leash = 12f;
        public const float ShotRange = 18f;
        /// <summary>
        /// A null result means there is no target, which sends the wolf home.
        /// </summary>
        public Func<Vector3?> Target;
        public Func<bool> Paused;
        public Action Bite;
        public Action<Vector3> Shoot;
        public Action<bool> Charge;
        public Action<string> Trace;
        public bool Dead { get; private set; }
        public string Phase { get; private set; }
        public Vector3 Home { get; private set; }
        public float DistanceWalked { get; private set; }
        public int Bites { get; private set; }
        public int Shots { get; private set; }
        private CharacterController _controller;
        private Animation _animation;
        private int _environment;
        /// <summary>
        /// _until is the deadline of the current timed phase, _strikeAt is when a bite or cast
        /// takes effect, and _nextShot is the cast cooldown. _lastHurt starts at -10 so the first
        /// Hurt always passes its 0.45 s gate.
        /// </summary>
        private float _vertical, _until, _strikeAt, _nextShot, _lastHurt = -10f;
        private bool _struck;
        private Vector3 _aim;
        private string _clip;
        /// <summary>
        /// Every clip is checked here so that later name lookups never return null. Home becomes
        /// the spawn position, and the first cast can come no earlier than 0.8 s after this call.
        /// </summary>
        public void Initialize(Animation animation, CharacterController controller, int environment)
        {
            _animation = animation; _controller = controller; _environment = environment;
            Home = transform.position;
            foreach (string c in new[] { "Idle", "Run", "Bite", "Cast", "Death" })
                if (animation[c] == null) throw new InvalidOperationException("Missing wolf clip:" + c);
            Phase = "Idle"; Play("Idle", false); _nextShot = Time.time + .8f;
        }
        public void Hurt()
        {
            // Hits closer together than 0.45 s are ignored. Otherwise any phase, even a pending
            // strike, becomes a 0.4 s stagger, and the charge effect is cancelled.
            if (Dead || Time.time - _lastHurt < .45f) return;
            _lastHurt = Time.time; Charge?.Invoke(false); Phase = "Hurt"; _until = Time.time + .4f; Play("Idle", false);
        }
        public void Kill()
        {
            // Update keeps applying gravity after death but no longer calls Think.
            if (Dead) return; Dead = true; Phase = "Dead"; Charge?.Invoke(false); Play("Death", true);
        }
        private void Update()
        {
            // A true Paused result freezes everything, gravity included.
            if (_controller == null || !_controller.enabled || (Paused != null && Paused())) return;
            // Long frames are capped, so one step moves at most 2.1 × 0.05 = 0.105 units
            // horizontally.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            // While grounded a small -2 push keeps the controller on slopes; in the air the fall
            // speeds up by 22 per second, down to -20.
            _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * dt, -20f);
            Vector3 before = transform.position;
            _controller.Move((Vector3.up * _vertical + (Dead ? Vector3.zero : Think())) * dt);
            // Only movement actually achieved after collisions counts, and height changes are
            // ignored.
            Vector3 move = transform.position - before; move.y = 0; DistanceWalked += move.magnitude;
            if (_clip == "Run")
                _animation["Run"].speed = Mathf.Clamp(move.magnitude / Mathf.Max(dt, .0001f) / Speed, .1f, 1.4f);
        }
        private Vector3 Think()
        {
            if ((Phase == "Hurt" || Phase == "Recovery") && Time.time < _until) return Vector3.zero;
            if (Phase == "BiteWarning" || Phase == "CastWarning")
            {
                if (Time.time < _until) return Vector3.zero;
                bool cast = Phase == "CastWarning";
                Phase = cast ? "Cast" : "Bite"; Play(cast ? "Cast" : "Bite", true);
                // The effect lands at 60% of the clip. With a 1 s clip it hits at 0.6 s and the
                // phase ends at 1 s.
                float d = _animation[cast ? "Cast" : "Bite"].length; _strikeAt = Time.time + d * .6f;
                _until = Time.time + d; _struck = false; return Vector3.zero;
            }
            if (Phase == "Cast" || Phase == "Bite")
            {
                if (!_struck && Time.time >= _strikeAt)
                {
                    _struck = true;
                    if (Phase == "Cast") { Shots++; Charge?.Invoke(false); Shoot?.Invoke(_aim); }
                    else { Bites++; Bite?.Invoke(); }
                    // The Shoot or Bite callback may have called Kill or Hurt; returning here
                    // keeps that phase from being replaced by Recovery.
                    if (Dead || Phase == "Hurt") return Vector3.zero;
                }
                if (Time.time >= _until)
                { Phase = "Recovery"; _until = Time.time + 1.05f; Play("Idle", false); }
                return Vector3.zero;
            }
            Vector3? found = Target?.Invoke();
            Vector3 away = transform.position - Home; away.y = 0;
            bool returning = found == null || away.magnitude > Leash;
            // Perseguição só entre a mesma mesa/andar. Queda ou degrau alto
            // acima do limite da CharacterController recua em vez de subir.
            if (found != null)
            {
                Vector3 targetOffset = found.Value - Home; targetOffset.y = 0;
                // The chase is dropped if the target is more than 30 units from Home horizontally
                // or more than 3 units above or below the wolf.
                if (targetOffset.magnitude > 30f ||
                    Mathf.Abs(found.Value.y - transform.position.y) > 3f) returning = true;
            }
            // found is non-null whenever returning is false, so reading Value is valid here.
            Vector3 goal = returning ? Home : found.Value;
            Vector3 flat = goal - transform.position; flat.y = 0; float distance = flat.magnitude;
            if (returning && distance < .2f) { Phase = "Idle"; Play("Idle", false); return Vector3.zero; }
            Turn(flat);
            // Attacks need the wolf to face within 20° of the goal. Turn rotates at 240°/s, so a
            // wide turn takes several frames.
            bool facing = Vector3.Angle(transform.forward, flat) < 20f;
            if (!returning && facing && CanSee(goal))
            {
                if (distance <= Reach)
                {
                    Phase = "BiteWarning"; _until = Time.time + .4f; Play("Idle", false);
                    return Vector3.zero;
                }
                // A cast needs a distance of 4 to 18 units and waits 4.2 s from the start of the
                // previous warning. The aim is locked now at the target's position plus 1 unit up.
                if (distance >= 4f && distance <= ShotRange && Time.time >= _nextShot)
                {
                    Phase = "CastWarning"; _until = Time.time + .9f; _nextShot = Time.time + 4.2f;
                    _aim = goal + Vector3.up; Play("Cast", true); Charge?.Invoke(true);
                    Trace?.Invoke("Preparando cristal de gelo;alvo travado,sem teleguiar.");
                    return Vector3.zero;
                }
            }
            // Desvio lateral sem alterar velocidade.
            Vector3 heading = flat.normalized;
            Vector3 hip = transform.position + Vector3.up * .65f;
            // The direct path is probed 1.35 units ahead, then at 65° left and right; if all three
            // are blocked the wolf stands still.
            if (Physics.SphereCast(hip, .45f, heading, out RaycastHit hit, 1.35f, _environment, QueryTriggerInteraction.Ignore))
            {
                Vector3 left = Quaternion.Euler(0, -65, 0) * heading;
                Vector3 right = Quaternion.Euler(0, 65, 0) * heading;
                if (!Physics.SphereCast(hip, .45f, left, out hit, 1.35f, _environment, QueryTriggerInteraction.Ignore)) heading = left;
                else if (!Physics.SphereCast(hip, .45f, right, out hit, 1.35f, _environment, QueryTriggerInteraction.Ignore)) heading = right;
                else { Phase = "Blocked"; Play("Idle", false); return Vector3.zero; }
                Turn(heading);
            }
            // Só anda se existir terra sob o próximo passo. Sem drop manual de personagem.
            if (!Physics.Raycast(transform.position + heading * 1.3f + Vector3.up * .6f, Vector3.down, 1.4f, _environment, QueryTriggerInteraction.Ignore))
            { Phase = "Blocked"; Play("Idle", false); return Vector3.zero; }
            Phase = returning ? "Return" : "Chase"; Play("Run", false); return heading * Speed;
        }
        /// <summary>
        /// Sight is tested from 0.9 above the wolf to 1 unit above the feet, against environment
        /// layers only.
        /// </summary>
        public bool CanSee(Vector3 feet) => !Physics.Linecast(transform.position + Vector3.up * .9f, feet + Vector3.up, _environment, QueryTriggerInteraction.Ignore);
        private void Turn(Vector3 direction)
        {
            // Near-zero directions are skipped because LookRotation has no valid result for them.
            if (direction.sqrMagnitude > .001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(direction), 240f * Time.deltaTime);
        }
        private void Play(string name, bool restart = false)
        {
            // Any clip change resets speed to 1, which undoes the run scaling from Update.
            if (_clip == name && !restart) return; _clip = name;
            _animation[name].speed = 1f; if (restart) _animation[name].time = 0f;
            _animation.CrossFade(name, .08f);
        }
    }
}
