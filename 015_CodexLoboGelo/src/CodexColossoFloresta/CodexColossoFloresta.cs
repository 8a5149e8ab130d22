/*
 * Runs a forest boss. ForestMotor is a per-frame state machine that chases a target, walks back
 * home on a leash, and winds up slams, rock throws and a strike-strike-slam combo. ForestCombat
 * holds the damage numbers and the reach checks that hit handlers can use. Initialize must run
 * first, because Update does nothing while the controller is unset. The motor only decides timing
 * and movement: damage, projectiles and warnings happen in delegates that outside code assigns,
 * and phase names are plain strings compared in Think. SetHealth, Hurt and Kill feed health events
 * back in, while Plugin forwards player lookups and messages to other plugins.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using SideLoader;
using CodexValePrismatico;

namespace CodexColossoFloresta
{
    internal sealed class Plugin
    {
        internal static readonly Plugin Instance = new Plugin();
        /// <summary>
        /// Forwards to the shared lookup, passing as its third argument whether the radius is at
        /// most 40, the same value as ForestMotor.DetectRange.
        /// </summary>
        internal static Character NearestPlayer(Vector3 p, float r) { return CodexValePrismatico.Plugin.NearestPlayer(p, r, r <= 40f); }
        internal static Character NearestOpponent(Vector3 p, float r) { return CodexFendaHostil.SummonCombat.NearestOpponent(p, r); }
        internal void Message(string s) { CodexValePrismatico.Plugin.Report("Regente", s); }
    }

    public static class ForestCombat
    {
        public const float Health = 1400f;
        public const float SlamDamage = 36f;
        public const float SlamImpact = 70f;
        public const float RockDamage = 28f;
        public const float RockImpact = 32f;
        public const float StrikeRange = 3.8f;

        /// <summary>
        /// Combo step 1 deals 22 and any other step deals 26; the motor only ever passes 1 or 2.
        /// </summary>
        public static float StrikeDamage(int step) { return step == 1 ? 22f : 26f; }
        public static float StrikeImpact(int step) { return step == 1 ? 28f : 38f; }
        /// <summary>
        /// Caps healing at the 1400 maximum, so 1390 plus 25 gives 1400.
        /// </summary>
        public static float HealedHealth(float health, float amount) { return Mathf.Min(Health, health + amount); }

        /// <summary>
        /// Hits only when the target's feet are within 2.5 vertically and 3.8 horizontally, inside
        /// 60° either side of forward, with a clear line from 1.8 above the origin to the target's
        /// center; a target 3 ahead and 2 to the side is about 3.6 away at about 34°, so it is hit.
        /// </summary>
        public static bool CanStrike(Vector3 origin, Vector3 forward, Vector3 feet, Vector3 center, int environment)
        {
            Vector3 delta = feet - origin;
            if (Mathf.Abs(delta.y) > 2.5f) return false;
            delta.y = 0f;
            return delta.magnitude <= StrikeRange && Vector3.Angle(forward, delta) <= 60f &&
                !Physics.Linecast(origin + Vector3.up * 1.8f, center, environment, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Uses the same height and sight test as CanStrike, but with no facing cone and a radius
        /// of 5, so the slam reaches all around.
        /// </summary>
        public static bool CanSlam(Vector3 origin, Vector3 feet, Vector3 center, int environment)
        {
            Vector3 delta = feet - origin;
            if (Mathf.Abs(delta.y) > 2.5f) return false;
            delta.y = 0f;
            return delta.magnitude <= 5f &&
                !Physics.Linecast(origin + Vector3.up * 1.8f, center, environment, QueryTriggerInteraction.Ignore);
        }
    }

    public sealed class ForestMotor : MonoBehaviour
    {
        public const float DetectRange = 40f;
        public const float Leash = 24f;
        public const float Reach = 3.1f;
        public const float ShotRange = 22f;
        public const float Speed = 2.2f;
        /// <summary>
        /// Supplies the current target position or null; Think calls it several times per decision
        /// and treats null as having no target.
        /// </summary>
        public Func<Vector3?> Target;
        public Func<bool> Paused;
        /// <summary>
        /// Hooks called at the moment an attack lands: Strike receives the combo step, and Shoot
        /// receives the aim point fixed before the throw animation started.
        /// </summary>
        public Action Slam;
        public Action<int> Strike;
        public Action<Vector3> Shoot;
        /// <summary>
        /// Warning receives the seconds until a slam lands, or 0 to clear it; Heal receives the
        /// amount to restore.
        /// </summary>
        public Action<float> Warning, Heal;
        public Action<bool> RageChanged;
        public Action<string> Trace;
        public string Phase { get; private set; }
        public bool Dead { get; private set; }
        public Vector3 Home { get; private set; }
        public float DistanceWalked { get; private set; }
        public int Slams { get; private set; }
        public int Shots { get; private set; }
        public int Strikes { get; private set; }
        public int Combos { get; private set; }
        public bool Enraged { get; private set; }
        public int Staggers { get; private set; }
        private CharacterController _controller;
        private Animation _animation;
        private int _environment;
        private string _clip;
        private float _vertical;
        /// <summary>
        /// Game-time deadlines: _until ends the current phase, _strikeAt is when its hit fires,
        /// _nextShot gates throws, _lastActive marks the last movement or fight, and _nextHeal
        /// spaces heals one second apart.
        /// </summary>
        private float _until, _strikeAt, _nextShot, _lastActive, _nextHeal;
        private bool _struck, _throw;
        /// <summary>
        /// Counts close-range decisions so that they alternate between a single slam and the combo.
        /// </summary>
        private int _closeCycles;
        /// <summary>
        /// Starts at -10 so that the first hit after load passes the five-second stagger gap.
        /// </summary>
        private float _lastHurt = -10f;
        private int _comboStep;
        /// <summary>
        /// Extra throws still owed in the current ranged attack; this is set to 1 only when
        /// enraged.
        /// </summary>
        private int _burstRemaining;
        private float _walkSpeed = 1f;
        private Vector3 _aim, _velocity;

        public void Initialize(Animation animation, CharacterController controller, int environment)
        {
            _animation = animation; _controller = controller; _environment = environment; Home = transform.position;
            // Fails at once if any clip the motor plays is absent, since Play indexes clips by
            // name without checking.
            foreach (string name in new[] { "Idle", "Walk", "Attack", "Prepare", "Death" })
                if (animation[name] == null) throw new InvalidOperationException("Missing external clip:" + name);
            // The first throw can start no sooner than one second after spawning.
            _lastActive = Time.time; _nextShot = Time.time + 1f;
            Phase = "Idle"; Play("Idle");
        }

        public void SetHealth(float health)
        {
            // 560 is 40% of the 1400 maximum, so rage holds for health in (0, 560] and never while
            // dead.
            bool enraged = !Dead && health > 0f && health <= 560f;
            // Only a change fires RageChanged, so repeated calls within the same band stay silent.
            if (enraged == Enraged) return;
            Enraged = enraged; RageChanged?.Invoke(enraged);
            Trace?.Invoke(enraged ? "FURIA:vida<=40%,passo acelerado e duas pedradas." : "Furia encerrada.");
        }

        public void Hurt(float damage = 25f)
        {
            if (Dead) return;
            _lastActive = Time.time;
            // Any hit counts as activity and delays idle healing, but only hits of 8 or more cause
            // a stagger, and at most once every 5 seconds.
            if (damage < 8f || Time.time - _lastHurt < 5f) return;
            // A stagger cancels any owed second throw and freezes the motor for 0.28 s, after
            // which Think falls through to normal decisions.
            Staggers++; _lastHurt = Time.time; _burstRemaining = 0; Phase = "Hurt"; _until = Time.time + 0.28f;
            Warning?.Invoke(0f); Play("Idle", true); Trace?.Invoke("Cambaleio:golpe>=8,intervalo minimo5s.");
        }

        public void Kill()
        {
            if (Dead) return;
            // Setting Dead before SetHealth(0) ends rage and fires RageChanged(false) if rage was
            // on.
            Dead = true; _burstRemaining = 0; SetHealth(0f); Phase = "Dead"; Warning?.Invoke(0f);
            Play("Death", true); Trace?.Invoke("Morte com animacao externa CDmir.");
        }

        private void Update()
        {
            // Nothing moves before Initialize, while the controller is disabled, or while Paused
            // returns true.
            if (_controller == null || !_controller.enabled || (Paused != null && Paused())) return;
            // Clamps long frames to 0.25 s so that a hitch cannot throw the body far in a single
            // step.
            float delta = Mathf.Min(Time.deltaTime, 0.25f);
            Vector3 desired = Dead ? Vector3.zero : Think();
            bool walking = Phase == "Chase" || Phase == "Return";
            // Velocity eases toward the desired one at 6 units/s² only while chasing or returning;
            // every other phase stops at once.
            _velocity = walking ? Vector3.MoveTowards(_velocity, desired, 6f * delta) : Vector3.zero;
            Vector3 before = transform.position;
            // Splits the frame into moves of at most 0.025 s, so 0.1 s becomes 4 moves, keeping
            // gravity and collisions stable.
            int parts = Mathf.Max(1, Mathf.CeilToInt(delta / 0.025f));
            float part = delta / parts;
            for (int i = 0; i < parts; i++)
            {
                // A grounded body is pressed down at a constant 2 to keep contact; an airborne one
                // gains 22 per second downward, capped at 20.
                _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * part, -20f);
                _controller.Move((_velocity + Vector3.up * _vertical) * part);
            }
            Vector3 moved = transform.position - before;
            // Only horizontal travel counts toward DistanceWalked and activity.
            moved.y = 0f; DistanceWalked += moved.magnitude;
            if (moved.sqrMagnitude > 0.00001f) _lastActive = Time.time;
            if (_clip == "Walk")
            {
                // Matches the walk clip to real ground speed, with 1.2 units/s as rate 1, so
                // walking at 2.2 gives about 1.83; the result is clamped to 0.4–2.4 and eased at 3
                // per second.
                float target = Mathf.Clamp(moved.magnitude / Mathf.Max(delta, 0.0001f) / 1.2f, 0.4f, 2.4f);
                _walkSpeed = Mathf.MoveTowards(_walkSpeed, target, 3f * delta);
                _animation["Walk"].speed = _walkSpeed;
            }
        }

        /// <summary>
        /// Advances the phase machine once per frame and returns the desired horizontal velocity.
        /// Attack phases are handled first and return zero; only when none applies does it choose
        /// between going home, turning, attacking or walking.
        /// </summary>
        private Vector3 Think()
        {
            // Once the stagger time is over, a Hurt phase falls through to the general decision
            // code below.
            if (Phase == "Hurt" && Time.time < _until) return Vector3.zero;
            if (Phase == "BurstWindup")
            {
                if (Time.time < _until) return Vector3.zero;
                // The enraged second throw re-checks range and line of sight, and gives up into
                // Recovery if either fails; the aim is taken once here, so the rock does not
                // follow the target afterwards.
                Vector3? ready = Target == null ? null : Target();
                if (!ready.HasValue || (ready.Value - transform.position).magnitude > ShotRange ||
                    Physics.Linecast(transform.position + Vector3.up * 2f, ready.Value + Vector3.up, _environment,
                        QueryTriggerInteraction.Ignore))
                { Recover(); return Vector3.zero; }
                _aim = ready.Value + Vector3.up; Phase = "Throw"; Play("Attack", true);
                // The hit fires 43% of the way into the Attack clip, and the phase ends when the
                // clip does.
                _strikeAt = Time.time + _animation["Attack"].length * 0.43f; _until = Time.time + _animation["Attack"].length;
                _struck = false; Trace?.Invoke("Furia:segunda pedrada preparada,nao teleguiada."); return Vector3.zero;
            }
            if (Phase == "ComboWindup")
            {
                Vector3? turn = Target == null ? null : Target();
                // Keeps turning toward the target during the windup so that the strike lands in
                // front.
                if (turn.HasValue) { Vector3 step = turn.Value - transform.position; step.y = 0f; Turn(step); }
                if (Time.time < _until) return Vector3.zero;
                // Plays the attack 1.35 times faster, so the hit time and the phase length are
                // both scaled down to match.
                Phase = "ComboStrike"; Play("Attack", true); _animation["Attack"].speed = 1.35f;
                float length = _animation["Attack"].length / 1.35f; _strikeAt = Time.time + length * 0.43f;
                _until = Time.time + length; _struck = false; return Vector3.zero;
            }
            if (Phase == "ComboStrike")
            {
                if (!_struck && Time.time >= _strikeAt)
                {
                    _struck = true; Strikes++; _lastActive = Time.time; Strike?.Invoke(_comboStep);
                    // The Strike hook may call Kill or Hurt, which replace the phase, so stopping
                    // here keeps the combo from overwriting them.
                    if (Dead || Phase == "Hurt") return Vector3.zero;
                }
                if (Time.time < _until) return Vector3.zero;
                Phase = "ComboGap"; _until = Time.time + 0.30f; Play("Prepare", true); return Vector3.zero;
            }
            if (Phase == "ComboGap")
            {
                if (Time.time < _until) return Vector3.zero;
                Vector3? ready = Target == null ? null : Target();
                // Each follow-up needs the target still within slam distance and in sight;
                // otherwise the combo ends in Recovery.
                if (!ready.HasValue ||
                    !ForestCombat.CanSlam(transform.position, ready.Value, ready.Value + Vector3.up, _environment))
                { Recover(); return Vector3.zero; }
                Turn(ready.Value - transform.position);
                // After step 1 comes a shorter 0.20 s windup for the second strike; after step 2
                // the finisher is an ordinary slam with its own warning.
                if (_comboStep == 1)
                {
                    _comboStep = 2; Phase = "ComboWindup"; _until = Time.time + 0.20f; Play("Prepare", true);
                }
                else
                {
                    Begin(false, ready.Value); Trace?.Invoke("Combo:preparando abalo final5m.");
                }
                return Vector3.zero;
            }
            if (Phase == "Warning")
            {
                if (Time.time < _until) return Vector3.zero;
                // Begin set _throw, so a warning ends in either a throw or a slam, and both fire
                // at 43% of the Attack clip.
                Phase = _throw ? "Throw" : "Slam"; Play("Attack", true);
                _strikeAt = Time.time + _animation["Attack"].length * 0.43f; _until = Time.time + _animation["Attack"].length;
                _struck = false; return Vector3.zero;
            }
            if (Phase == "Throw" || Phase == "Slam")
            {
                if (!_struck && Time.time >= _strikeAt)
                {
                    _struck = true; Warning?.Invoke(0f);
                    if (_throw) { Shots++; Shoot?.Invoke(_aim); } else { Slams++; Slam?.Invoke(); }
                    // As in the combo, a hook that killed or staggered the motor now owns the
                    // phase.
                    if (Dead || Phase == "Hurt") return Vector3.zero;
                }
                if (Time.time < _until) return Vector3.zero;
                // An enraged throw is followed by one more after a 0.45 s windup, re-aimed in
                // BurstWindup.
                if (_throw && _burstRemaining > 0)
                {
                    _burstRemaining--; Phase = "BurstWindup"; _until = Time.time + 0.45f; Play("Prepare", true);
                    return Vector3.zero;
                }
                Recover(); return Vector3.zero;
            }
            // Recovery holds still for 1.6 s after an attack ends.
            if (Phase == "Recovery" && Time.time < _until) return Vector3.zero;
            Vector3? target = Target == null ? null : Target();
            Vector3 homeDelta = transform.position - Home; homeDelta.y = 0f;
            // Heads home when there is no target, when more than 24 from Home, when the target is
            // over 46 from Home, or when the target is more than 3 above or below.
            bool returning = !target.HasValue || homeDelta.magnitude > Leash;
            if (target.HasValue)
            {
                Vector3 distance = target.Value - Home; distance.y = 0f;
                if (distance.magnitude > 46f || Mathf.Abs(target.Value.y - transform.position.y) > 3f)
                    returning = true;
            }
            Vector3 goal = returning ? Home : target.Value;
            Vector3 delta = goal - transform.position; delta.y = 0f; float distanceToGoal = delta.magnitude;
            // Within 0.2 of home it idles; with no target and 5 s without activity, it restores 2
            // health each second through Heal.
            if (returning && distanceToGoal < 0.2f)
            {
                Phase = "Idle"; Play("Idle");
                if (!target.HasValue && Time.time - _lastActive >= 5f && Time.time >= _nextHeal)
                {
                    _nextHeal = Time.time + 1f; Heal?.Invoke(2f);
                }
                return Vector3.zero;
            }
            // A target within Reach but 25° or more off to the side makes the motor turn in place
            // rather than walk into it.
            if (!returning && distanceToGoal <= Reach && Vector3.Angle(transform.forward, delta) >= 25f)
            {
                Turn(delta); Phase = "Turn"; Play("Idle"); return Vector3.zero;
            }
            Turn(delta);
            bool los = !Physics.Linecast(transform.position + Vector3.up * 2f, goal + Vector3.up, _environment,
                QueryTriggerInteraction.Ignore);
            // Attacks need the target in sight and within 25° of forward.
            if (!returning && los && Vector3.Angle(transform.forward, delta) < 25f)
            {
                if (distanceToGoal <= Reach)
                {
                    // Close range alternates: the first pass slams (counter 1), the next starts
                    // the combo (counter 2), and so on.
                    if ((++_closeCycles % 2) == 0) BeginCombo(); else Begin(false, goal);
                    return Vector3.zero;
                }
                // Throws only happen between 6 and 22 away, and only after the 6 s cooldown that
                // every attack resets.
                if (distanceToGoal >= 6f && distanceToGoal <= ShotRange && Time.time >= _nextShot)
                { Begin(true, goal); return Vector3.zero; }
            }
            Vector3 direction = delta.normalized;
            RaycastHit hit;
            // Probes with a 0.8-radius sphere 1.8 ahead at chest height; if blocked, it tries 65°
            // left, then 65° right, and stops as Blocked if both are blocked.
            if (Physics.SphereCast(transform.position + Vector3.up * 1.4f, 0.8f, direction, out hit, 1.8f,
                _environment, QueryTriggerInteraction.Ignore))
            {
                Vector3 left = Quaternion.Euler(0f, -65f, 0f) * direction;
                Vector3 right = Quaternion.Euler(0f, 65f, 0f) * direction;
                if (!Physics.SphereCast(transform.position + Vector3.up * 1.4f, 0.8f, left, out hit, 1.8f, _environment,
                    QueryTriggerInteraction.Ignore)) direction = left;
                else if (!Physics.SphereCast(transform.position + Vector3.up * 1.4f, 0.8f, right, out hit, 1.8f,
                    _environment, QueryTriggerInteraction.Ignore)) direction = right;
                else { Phase = "Blocked"; Play("Idle"); return Vector3.zero; }
                Turn(direction);
            }
            // Stops at ledges: no step is taken if there is no ground within 1.4 below a point 1.5
            // ahead.
            if (!Physics.Raycast(transform.position + direction * 1.5f + Vector3.up * 0.6f, Vector3.down, 1.4f,
                _environment, QueryTriggerInteraction.Ignore))
            { Phase = "Blocked"; Play("Idle"); return Vector3.zero; }
            Phase = returning ? "Return" : "Chase"; Play("Walk");
            // Enraged movement speed is 2.7 instead of Speed.
            return direction * (Enraged ? 2.7f : Speed);
        }

        private void Begin(bool ranged, Vector3 goal)
        {
            _throw = ranged; _aim = goal + Vector3.up; _lastActive = Time.time;
            _burstRemaining = ranged && Enraged ? 1 : 0;
            // Ranged attacks warn for 1 s and melee attacks for 0.7 s; any attack pushes the next
            // throw back by 6 s.
            Phase = "Warning"; _until = Time.time + (ranged ? 1f : 0.7f); _nextShot = Time.time + 6f;
            Play("Prepare", true);
            // Tells the warning hook how long until the slam lands: the 0.7 s windup plus 43% of
            // the Attack clip.
            if (!ranged) Warning?.Invoke(0.7f + _animation["Attack"].length * 0.43f);
            Trace?.Invoke(ranged ? "Preparando pedrada externa." : "Preparando pancada de area5m.");
        }

        private void BeginCombo()
        {
            // Clears any shown warning and starts a 0.65 s windup for the first strike; Think then
            // carries the combo through ComboStrike and ComboGap.
            Combos++; _comboStep = 1; _lastActive = Time.time; _nextShot = Time.time + 6f;
            Warning?.Invoke(0f); Phase = "ComboWindup"; _until = Time.time + 0.65f; Play("Prepare", true);
            Trace?.Invoke("Combo externo:dois golpes frontais22/26 e abalo36;preparo visivel.");
        }

        private void Recover()
        {
            _lastActive = Time.time; Phase = "Recovery"; _until = Time.time + 1.6f; Warning?.Invoke(0f);
            Play("Idle");
        }

        private void Turn(Vector3 direction)
        {
            // Turns at most 140° per second, so large turns take several frames; near-zero
            // directions are skipped because LookRotation needs a length.
            if (direction.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction),
                    140f * Time.deltaTime);
        }

        private void Play(string clip, bool restart = false)
        {
            // Asking for the current clip does nothing unless restart is set, so the looping Idle
            // and Walk clips are not reset every frame.
            if (_clip == clip && !restart) return;
            // Walk keeps the ground-speed rate set in Update; every other clip plays at normal
            // speed, which resets the combo's 1.35.
            _clip = clip; _animation[clip].speed = clip == "Walk" ? _walkSpeed : 1f;
            if (clip == "Walk") _animation[clip].wrapMode = WrapMode.Loop;
            if (restart) _animation[clip].time = 0f;
            _animation.CrossFade(clip, 0.12f);
        }
    }
}
