/*
 * Drives a boss Character through three health phases with its own per-frame state machine, moving
 * it by a CharacterController that BossReceiver supplies. Update applies gravity, asks Think for a
 * horizontal velocity and feeds the measured walk speed to PhaseVisual. Think plays a phase
 * transition armed by the shared PhaseGate, advances a timed attack, or retargets, chases,
 * retreats or returns home inside a leash. Attacks fire at release times taken from BossRules
 * through Release, which picks a melee strike, pulse, laser or bolt volley by phase and action.
 * Initialize must run before Update does anything, and death, transition and shutdown destroy all
 * live bolts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using CodexFendaHostil;
using CodexCombat;
using CodexLoboGelo;

namespace CodexSteamBoss
{
    internal sealed class BossMotor : MonoBehaviour
    {
        Character _body;
        Character _target;
        BossReceiver _receiver;
        PhaseVisual _visual;
        BossFx _fx;
        CharacterController _move;
        Vector3 _home, _aim;
        /// <summary>
        /// _clock accumulates capped, unpaused frame time, and _nextTarget, _stateAt and _available
        /// are absolute points on that clock, so pausing freezes every timer.
        /// </summary>
        float _clock, _nextTarget, _stateAt, _available, _vertical;
        int _sequence;
        int _action;
        int _released;
        /// <summary>
        /// _releases holds the seconds into the current attack at which each hit fires, and
        /// _released indexes the next one not yet fired.
        /// </summary>
        float[] _releases;
        bool _swapped;
        string _state = "Idle";
        /// <summary>
        /// A maximum of 3000 puts the phase boundaries at 2000 and 1000 health.
        /// </summary>
        internal readonly PhaseGate Gate = new PhaseGate(3000f);
        readonly List<RegentBolt> _bolts = new List<RegentBolt>();
        /// <summary>
        /// _victims and _hit are scratch buffers shared by Melee and Pulse, and each clears both
        /// before searching.
        /// </summary>
        List<Character> _victims = new List<Character>();
        readonly HashSet<Character> _hit = new HashSet<Character>();
        internal bool Dead { get; private set; }

        internal void Initialize(Character body, BossReceiver receiver)
        {
            _body = body;
            _receiver = receiver;
            _move = receiver.Movement;
            _visual = new PhaseVisual(transform);
            _fx = new BossFx(transform);
            _home = transform.position;
            // No attack or movement can start before the clock reaches 1.5 seconds.
            _available = 1.5f;
            // Shutdown removes the same Kill method from this callback.
            body.OnDeath = (UnityAction)Delegate.Combine(body.OnDeath, (UnityAction)Kill);
        }

        void Update()
        {
            // Nothing runs until Initialize has set the body and the movement controller.
            if (_body == null || _move == null)
                return;

            var paused = Plugin.Paused();
            _visual.Pause(paused);
            // While paused no time accrues, so timers and attacks hold where they are.
            if (paused)
                return;

            // Kill returns early once Dead is set, so reaching it both here and from OnDeath has
            // no further effect.
            if (!_body.Alive && !Dead)
                Kill();

            // A long frame advances timers and movement by at most 50 ms.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            _clock += dt;
            // When grounded, a constant -2 keeps the controller moving down into the ground; when
            // airborne it accelerates down at 22 per second squared to a limit of 20.
            _vertical = _move.isGrounded ? -2f : Mathf.Max(_vertical - 22f * dt, -20f);
            var before = transform.position;
            // A dead boss still falls but gets no horizontal intent.
            var move = Dead ? Vector3.zero : Think(dt);
            _move.Move((move + Vector3.up * _vertical) * dt);

            // Only walking states report speed, as actual horizontal speed over the phase's
            // nominal speed; for example 1.5 per second in phase 0 (nominal about 2.99) gives
            // about 0.5.
            if (_state == "Chase" || _state == "Retreat" || _state == "Return")
            {
                var moved = transform.position - before;
                moved.y = 0f;
                _visual.WalkSpeed(moved.magnitude / Mathf.Max(dt, .001f) / BossRules.Speeds[Gate.Phase]);
            }
        }

        /// <summary>
        /// Returns the wanted horizontal velocity and updates the state string, checking in
        /// priority order: pending transition, attack in progress, recovery wait, then navigation.
        /// </summary>
        Vector3 Think(float dt)
        {
            if (Gate.Pending)
            {
                // Only the first frame of a pending transition enters this block: it stamps the
                // start, clears the swap flag and destroys live bolts.
                if (_state != "Transition")
                {
                    _state = "Transition";
                    _stateAt = _clock;
                    _swapped = false;
                    CancelBolts();
                    _fx.Transition(transform.position, Gate.Phase);
                    _visual.Play("Transition", true);
                    Plugin.Report("TRANSITION_BEGIN phase=" + Gate.Phase + " hp=" + _body.Stats.CurrentHealth + " sameReceiver=" + (string)_body.UID);
                }

                // Timeline in seconds: the rebuild effect rises from 0 to 1 between 0.35 and 1.32,
                // the visual and receiver switch at 1.4, the effect falls back between 1.48 and
                // 2.68, and the gate completes at TransitionSeconds (2.8).
                var elapsed = _clock - _stateAt;
                if (!_swapped)
                    _visual.Rebuild(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.32f, elapsed)));

                if (!_swapped && elapsed >= 1.4f)
                {
                    _swapped = true;
                    // Gate.Phase keeps the old phase until Complete, so the next phase is computed
                    // as Phase + 1.
                    var next = Gate.Phase + 1;
                    _visual.Switch(next);
                    _visual.Arrival();
                    _receiver.Resize(next);
                    _fx.Transition(transform.position, next);
                }

                if (_swapped)
                    _visual.Rebuild(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.48f, 2.68f, elapsed)));

                if (elapsed >= BossRules.TransitionSeconds)
                {
                    // After Complete the sequence restarts at the new phase's first action, and
                    // the boss waits one second.
                    Gate.Complete();
                    _sequence = 0;
                    _state = "Recovery";
                    _available = _clock + 1f;
                    _fx.ClearWarning();
                    _visual.Rebuild(0f);
                    _visual.Play("Idle", true);
                    Plugin.Report("PHASE_ACTIVE " + Gate.Phase + " hp=" + _body.Stats.CurrentHealth + "/" + Gate.Maximum + " sameReceiver=" + (string)_body.UID);
                }
                return Vector3.zero;
            }

            if (_state == "Attack")
            {
                var elapsed = _clock - _stateAt;
                // A loop, so several release times crossed within one frame all fire in order.
                while (_released < _releases.Length && elapsed >= _releases[_released])
                {
                    Release(_released);
                    _released++;
                }
                // Action 0 lasts 1.8 / 1.12, about 1.61 s, and recovery follows; in phase 0 that
                // is 1.65 × 0.85, about 1.40 s.
                if (elapsed >= BossRules.Duration(_action))
                {
                    _fx.ClearWarning();
                    _state = "Recovery";
                    _available = _clock + BossRules.Recovery(Gate.Phase);
                    _visual.Play("Idle", false);
                    return Vector3.zero;
                }
                // In phase 1, action 1 lunges toward the stored aim at 6.72 per second from about
                // 0.49 to 0.94 s into the attack, stopping within about 0.55 of the aim or when
                // the step is blocked.
                if (Gate.Phase == 1 && _action == 1 && elapsed > 0.55f / BossRules.AttackTempo && elapsed < 1.05f / BossRules.AttackTempo)
                {
                    var pull = _aim - transform.position;
                    pull.y = 0f;
                    if (pull.sqrMagnitude > 0.3f && CanStep(pull.normalized))
                        return pull.normalized * 6f * BossRules.AttackTempo;
                }
                return Vector3.zero;
            }

            if (_clock < _available)
                return Vector3.zero;
            // Retargets every 0.4 s, or sooner when the current target fails
            // SummonCombat.CanTarget at 10; the nearest opponent within 28 may be null.
            if (_clock >= _nextTarget || _target != null && !SummonCombat.CanTarget(_target, transform.position, 10f))
            {
                _target = SummonCombat.NearestOpponent(transform.position, 28f);
                _nextTarget = _clock + 0.4f;
            }

            // The boss heads home when it has no target, when Plugin.AllowsDamage refuses the
            // target's position, or when it is farther than 18 from its spawn point.
            var outside = _target == null || !Plugin.AllowsDamage(_target.transform.position) || (transform.position - _home).sqrMagnitude > BossRules.Leash * BossRules.Leash;
            var destination = outside ? _home : _target.transform.position;
            var toward = destination - transform.position;
            toward.y = 0f;
            if (outside && toward.magnitude < .25f)
            {
                _state = "Idle";
                _visual.Play("Idle", false);
                return Vector3.zero;
            }

            var distance = toward.magnitude;
            Turn(toward, dt);
            // The action is picked before the range check, so the range used below belongs to that
            // action.
            var action = BossRules.Action(Gate.Phase, _sequence, distance);
            var clear = !Physics.Linecast(transform.position + Vector3.up * 2f, destination + Vector3.up, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
            // Phase 0 attacks within 14 and phase 2 within 18; phase 1 uses 3.7 for action 0, 6
            // for action 1 and 11 for action 2.
            var range = Gate.Phase == 0 ? 14f : Gate.Phase == 1 ? (action == 0 ? 3.7f : action == 1 ? 6f : 11f) : 18f;
            // An attack also needs a clear line from 2 above the boss and a heading within 25° of
            // the target, which Turn closes over several frames.
            if (!outside && clear && distance <= range && Vector3.Angle(transform.forward, toward) < 25f)
            {
                Begin(action, destination + Vector3.up * 1.1f);
                return Vector3.zero;
            }

            var direction = toward.sqrMagnitude > .01f ? toward.normalized : transform.forward;
            // Outside phase 1 the boss backs away when closer than 4.5, while phase 1 keeps
            // closing in.
            if (!outside && Gate.Phase != 1 && distance < 4.5f)
                direction = -direction;
            // A blocked step tries 55° left, then 55° right, and otherwise the boss stands idle
            // for this frame.
            if (!CanStep(direction))
            {
                var left = Quaternion.Euler(0, -55, 0) * direction;
                var right = Quaternion.Euler(0, 55, 0) * direction;
                if (CanStep(left)) direction = left;
                else if (CanStep(right)) direction = right;
                else
                {
                    _visual.Play("Idle", false);
                    return Vector3.zero;
                }
            }

            // Any chosen direction that points away from the destination is reported as Retreat.
            _state = outside ? "Return" : Vector3.Dot(direction, toward) < 0f ? "Retreat" : "Chase";
            _visual.Play("Walk", false);
            return direction * BossRules.Speeds[Gate.Phase];
        }

        /// <summary>
        /// Probes a point 1.1 ahead. It must lie within the leash of home and where
        /// Plugin.AllowsDamage accepts, the current phase's body capsule must sweep 1.1 without
        /// touching environment, and ground must lie within 1.5 below a spot 0.65 above the probe,
        /// which stops walls and drops.
        /// </summary>
        bool CanStep(Vector3 direction)
        {
            var point = transform.position + direction * 1.1f;
            var local = point - _home;
            local.y = 0f;
            if (local.sqrMagnitude > BossRules.Leash * BossRules.Leash || !Plugin.AllowsDamage(point))
                return false;
            var height = BossRules.Heights[Gate.Phase];
            var radius = _move.radius;
            return !Physics.CapsuleCast(
                transform.position + Vector3.up * (radius + .12f),
                transform.position + Vector3.up * (height - radius),
                radius * .88f,
                direction,
                1.1f,
                Global.GeneralEnvironmentMask,
                QueryTriggerInteraction.Ignore)
                && Physics.Raycast(
                    point + Vector3.up * 0.65f,
                    Vector3.down,
                    1.5f,
                    Global.GeneralEnvironmentMask,
                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Turns at most 126.5° per second in phase 0 and 178.25° afterwards; a near-zero direction
        /// leaves the rotation unchanged.
        /// </summary>
        void Turn(Vector3 direction, float dt)
        {
            if (direction.sqrMagnitude > .001f)
            {
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    Quaternion.LookRotation(direction),
                    (Gate.Phase == 0 ? 110f : 155f) * 1.15f * dt);
            }
        }

        /// <summary>
        /// Advances the sequence so later choices rotate and stores the aim that every release
        /// uses. The warning's radius and pulse flag match the branch Release will take for this
        /// phase and action.
        /// </summary>
        void Begin(int action, Vector3 aim)
        {
            _action = action;
            _sequence++;
            _aim = aim;
            _released = 0;
            _releases = BossRules.Releases(Gate.Phase, action);
            _state = "Attack";
            _stateAt = _clock;
            _visual.Play("Attack" + action, true);
            var pulse = action == 2 && Gate.Phase != 1;
            _fx.Warning(transform.position, Gate.Phase == 2 ? 6.5f : 5.5f, Muzzle(0), aim, Gate.Phase, pulse);
        }

        /// <summary>
        /// Pushes the point 0.6 past the visual muzzle toward the aim, and uses the boss's forward
        /// direction when aim and muzzle coincide.
        /// </summary>
        Vector3 Muzzle(int index)
        {
            var origin = _visual.Muzzle(index);
            var toward = _aim - origin;
            if (toward.sqrMagnitude < .001f)
                toward = transform.forward;
            return origin + toward.normalized * 0.6f;
        }

        /// <summary>
        /// Nothing fires when dead, during a pending transition or when the body is not alive; the
        /// first matching branch wins.
        /// </summary>
        void Release(int contact)
        {
            if (Dead || Gate.Pending || !_body.Alive)
                return;
            var phase = Gate.Phase;
            // Action 0 deals 15 with impact 22, and action 1 deals 22 with impact 34.
            if (phase == 1 && _action < 2)
            {
                Melee(_action == 1 ? 22f : 15f, _action == 1 ? 34f : 22f);
                return;
            }
            // Phase 2 uses radius 6.5, damage 24 and impact 30; phase 0 uses 5.5, 18 and 25.
            if (_action == 2 && phase != 1)
            {
                Pulse(phase == 2 ? 6.5f : 5.5f, phase == 2 ? 24f : 18f, phase == 2 ? 30f : 25f);
                return;
            }
            if (phase == 2 && _action == 0)
            {
                Laser();
                return;
            }

            // Phase 0 action 0 fires 2 bolts, phases 1 and 2 fire 3, and phase 0 action 1 fires 1
            // on each of its three releases.
            var count = phase == 0 && _action == 0 ? 2 : phase == 1 || phase == 2 ? 3 : 1;
            // Destroyed bolts compare equal to null and are pruned, and a volley that would exceed
            // 12 live bolts is skipped entirely.
            _bolts.RemoveAll(bolt => bolt == null);
            if (_bolts.Count + count > 12)
                return;
            for (var shot = 0; shot < count; shot++)
            {
                // Two-bolt volleys use both muzzles, and single bolts alternate muzzles by release
                // index.
                var origin = Muzzle(count == 2 ? shot : contact % 2);
                var direction = (_aim - origin).normalized;
                // Three-bolt volleys fan out at -12°, 0° and +12° around the aim.
                if (count == 3) direction = Quaternion.Euler(0, (shot - 1) * 12f, 0) * direction;
                var bolt = new GameObject("Regent_TechnicalProjectile").AddComponent<RegentBolt>();
                bolt.transform.position = origin;
                bolt.Initialize(this, direction, count == 3 ? 11f : 14f, 18f, phase == 0 ? 15 : 12, phase, _fx);
                _bolts.Add(bolt);
                _fx.MuzzleFlash(origin, direction, phase);
            }
            _fx.Audio(0);
        }

        /// <summary>
        /// The collider must belong to a Hitbox whose owner SummonCombat lets this body damage;
        /// bolts and the laser use this as their filter.
        /// </summary>
        internal bool IsVictim(Collider collider)
        {
            if (collider == null || Dead || _body == null)
                return false;
            var hitbox = collider.GetComponentInParent<Hitbox>();
            return hitbox != null && SummonCombat.CanDamage(_body, hitbox.OwnerChar, transform.position);
        }

        /// <summary>
        /// Impact effects play on every hit, but damage needs a victim and no pending transition;
        /// phase 0 bolts deal physical damage and later phases electric.
        /// </summary>
        internal void BoltImpact(Collider collider, Vector3 point, Vector3 direction, float damage, float impact, int phase)
        {
            _fx.Impact(point, direction, phase);
            if (!IsVictim(collider) || Gate.Pending)
                return;
            var victim = collider.GetComponentInParent<Hitbox>().OwnerChar;
            victim.ReceiveHit(null, new DamageList(phase == 0 ? DamageType.Types.Physical : DamageType.Types.Electric, damage), direction, point, 45f, 1f, _body, impact, true);
        }

        /// <summary>
        /// A beam of up to 26 is cut at the point IceBolt.FindCollision reports and deals 22
        /// electric damage with impact 24 only when that collider is a victim.
        /// </summary>
        void Laser()
        {
            var origin = Muzzle(0);
            var direction = (_aim - origin).normalized;
            var end = origin + direction * 26f;
            if (IceBolt.FindCollision(
                origin,
                direction,
                26f,
                Global.GeneralEnvironmentMask,
                1 << LayerMask.NameToLayer("Hitbox"),
                IsVictim,
                out var collider,
                out var point))
            {
                end = point;
                if (IsVictim(collider))
                {
                    collider.GetComponentInParent<Hitbox>().OwnerChar.ReceiveHit(null, new DamageList(DamageType.Types.Electric, 22f), direction, point, 45f, 1f, _body, 24f, true);
                }
            }
            _fx.Beam(origin, end, Gate.Phase);
        }

        /// <summary>
        /// Each character is hit at most once, and only within 3.8 horizontally, no more than 70°
        /// off forward, within 3 vertically and with a clear line from 1.8 above the boss.
        /// </summary>
        void Melee(float damage, float impact)
        {
            if (CharacterManager.Instance == null)
                return;
            _victims.Clear();
            _hit.Clear();
            CharacterManager.Instance.FindCharactersInRange(transform.position, 5f, ref _victims);
            foreach (var victim in _victims)
            {
                if (!SummonCombat.CanDamage(_body, victim, transform.position) || !_hit.Add(victim))
                    continue;
                var toward = victim.transform.position - transform.position;
                toward.y = 0f;
                if (toward.magnitude > 3.8f || Vector3.Angle(transform.forward, toward) > 70f
                    || Mathf.Abs(victim.transform.position.y - transform.position.y) > 3f
                    || Physics.Linecast(transform.position + Vector3.up * 1.8f, victim.CenterPosition, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                PhysicalContactHit.Apply(this, _body, victim, damage, toward.sqrMagnitude > .001f ? toward.normalized : transform.forward, impact, true);
            }
            // Sparks show at the muzzle chosen by the current release index, whether or not
            // anything was hit.
            _fx.Burst(_visual.Muzzle(_released % 2), Gate.Phase, 14, 0.25f);
            _fx.Audio(1);
        }

        /// <summary>
        /// The search radius + 2 gathers candidates; each is then measured from 0.8 above the boss
        /// to its centre against the exact radius and needs a clear line.
        /// </summary>
        void Pulse(float radius, float damage, float impact)
        {
            if (CharacterManager.Instance == null)
                return;
            _fx.Wave(transform.position, radius, Gate.Phase);
            _victims.Clear(); _hit.Clear();
            CharacterManager.Instance.FindCharactersInRange(transform.position, radius + 2f, ref _victims);
            foreach (var victim in _victims)
            {
                if (!SummonCombat.CanDamage(_body, victim, transform.position) || !_hit.Add(victim))
                    continue;
                var toward = victim.CenterPosition - (transform.position + Vector3.up * .8f);
                if (toward.magnitude > radius ||
                    Physics.Linecast(transform.position + Vector3.up * .8f,
                        victim.CenterPosition,
                        Global.GeneralEnvironmentMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                victim.ReceiveHit(null, new DamageList(DamageType.Types.Electric, damage), toward.normalized, victim.CenterPosition, 45f, 1, _body, impact, true);
            }
        }

        void CancelBolts()
        {
            foreach (var bolt in _bolts)
                if (bolt != null) Destroy(bolt.gameObject);
            _bolts.Clear();
        }

        /// <summary>
        /// Runs once; Dead then stops movement, releases and victim checks, and the receiver
        /// disables its colliders.
        /// </summary>
        void Kill()
        {
            if (Dead) return;
            Dead = true;
            _state = "Death";
            CancelBolts();
            _fx?.ClearWarning();
            _receiver?.Dead();
            _visual?.Rebuild(0);
            _visual?.Play("Death", true);
            _fx?.Transition(transform.position, Gate.Phase);
            Plugin.Report("BOSS_DEAD phase=" + Gate.Phase + ";one native receiver;no new loot configured");
        }

        /// <summary>
        /// After disposal _fx is set to null and null-checked, so a second call from OnDestroy
        /// skips it.
        /// </summary>
        internal void Shutdown()
        {
            if (_body != null)
                _body.OnDeath = (UnityAction)Delegate.Remove(_body.OnDeath, (UnityAction)Kill);
            CancelBolts();
            _fx?.Dispose();
            _fx = null;
            enabled = false;
        }

        void OnDestroy() { Shutdown(); }
    }

    /// <summary>
    /// Hides every renderer under this object each frame. For 4 real seconds after Awake it
    /// recollects renderers, inactive ones included, every 0.3 s, and afterwards keeps hiding the
    /// last set.
    /// </summary>
    internal sealed class HideNativeBody : MonoBehaviour
    {
        readonly List<Renderer> _renderers = new List<Renderer>();
        float _next, _until;
        void Awake() { _until = Time.realtimeSinceStartup + 4f; }
        void LateUpdate()
        {
            if (Time.realtimeSinceStartup < _until && Time.realtimeSinceStartup >= _next)
            {
                GetComponentsInChildren(true, _renderers);
                _next = Time.realtimeSinceStartup + .3f;
            }
            foreach (var renderer in _renderers)
                if (renderer != null) renderer.enabled = false;
        }
    }

}
