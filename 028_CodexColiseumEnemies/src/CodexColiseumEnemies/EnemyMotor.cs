/*
 * Drives one boss enemy each frame through a CharacterController. Update applies gravity and pause
 * checks, then Think picks a phase from the position returned by Target and from distances to the
 * spawn point: idle, chase, retreat, return home, blocked, magic cast or recovery. Cast choice and
 * cooldowns come from an IxronixCombatSchedule, whose clock only runs while engaged. BeginMagic
 * fixes a contact time and an end time, and Think fires Heal or Shoot once when contact time is
 * reached. Shots spawn IxronixProjectile objects whose impact callbacks deal frost damage
 * directly, or call Explode for area damage plus a visual-only NativeIceExplosion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CodexFendaHostil;
namespace CodexColiseumEnemies {
    internal sealed class IxronixEnemyMotor : MonoBehaviour {
        private IxronixEnemySpec _spec; private IxronixEnemyVisual _animation; private CharacterController _controller; internal bool Dead { get; private set; }
        private readonly IxronixCombatSchedule _schedule = new IxronixCombatSchedule();
        /// <summary>
        /// _home is the spawn point that all leash distances use. _until ends the current cast or
        /// recovery, _contact is when the cast's effect fires, and _struck records that it already
        /// fired. _vertical is the carried fall speed.
        /// </summary>
        private NativeIceExplosion _explosion; private Vector3 _home, _aim; private float _vertical, _until, _contact; private bool _struck;
        private string _phase = "Idle"; private string _clip; private IxronixAction _magic;
        private ParticleSystem _healFx; private Material _healMaterial; private Texture2D _healTexture;
        private readonly List<IxronixProjectile> _bolts = new List<IxronixProjectile>();
        private List<Character> _splashTargets = new List<Character>();
        private readonly HashSet<Character> _splashHit = new HashSet<Character>();
        /// <summary>
        /// Target returns the point to engage, or null when there is none; a null result sends the
        /// boss home.
        /// </summary>
        internal Func<Vector3?> Target; internal Action<int> Strike;

        internal void Initialize(IxronixEnemySpec spec, IxronixEnemyVisual animation, CharacterController controller) {
            _spec = spec; _animation = animation; _controller = controller; _home = transform.position;
            // Every clip that Play and Length are later asked for must exist, so a spec without
            // one fails here rather than mid-fight.
            foreach (var name in new[] { "Idle", "Walk", "Death", "Ranged0", "Ranged1", "Heal" }) if (!animation.Has(name)) throw new Exception("Missing Ixronix animation " + name);
            _explosion = new NativeIceExplosion();
            _healTexture = CodexLoboGelo.IceVisual.Sprite();
            _healMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = _healTexture };
            _healFx = CodexLoboGelo.IceVisual.Particles(transform, _healMaterial, 36f, 1f, .12f,
                new Color(.35f, 1f, .65f, .95f));
            _healFx.transform.localPosition = Vector3.up * (spec.Height * .5f);
            // The particle system starts out emitting; it is stopped and cleared so it only shows
            // once BeginMagic plays it for a heal.
            _healFx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // One non-looping 5 s burst, capped at 64 particles.
            var main = _healFx.main; main.loop = false; main.duration = 5f; main.maxParticles = 64;
            main.startSpeed = new ParticleSystem.MinMaxCurve(.2f, .7f);
            // Emission spreads over 0.7 × 1.25 = 0.875 units around the body.
            var shape = _healFx.shape; shape.radius = IxronixBossRules.Radius * 1.25f;
            var color = _healFx.colorOverLifetime;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(.45f, 1f, .65f), 0f), new GradientColorKey(new Color(.2f, .8f, 1f), 1f) },
                new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            Play("Idle");
        }
        internal void Hurt() {
        }
        /// <summary>
        /// Guarded by Dead, so repeated calls do nothing. It removes live bolts, blast effects and
        /// heal particles and restarts the death clip.
        /// </summary>
        internal void Kill() { if (Dead) return; Dead = true; _phase = "Death"; StopEffects(); Play("Death", true); }
        private static bool Paused() {
            // Counts as paused when the level loader is missing, still loading or gameplay is
            // paused.
            return NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused;
        }
        private void Update() {
            // Returns before gravity or the schedule advance, so everything freezes until
            // Initialize has run and while paused.
            if (_controller == null || !_controller.enabled || _spec?.Body == null || _spec.Body.Stats == null || Paused()) return;
            // Death is detected by polling the body's Alive flag each frame.
            if (!_spec.Body.Alive && !Dead) Kill();
            // Frame time is capped at 0.05 s, so a 0.2 s hitch moves the boss as if only 0.05 s
            // had passed.
            float delta = Mathf.Min(Time.deltaTime, .05f);
            // While grounded a steady -2 push keeps isGrounded true. In the air speed falls by 22
            // per second down to -20, for example -2 becomes -3.1 after one 0.05 s frame.
            _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * delta, -20f);
            var movement = Vector3.up * _vertical;
            // A dead boss still falls but no longer thinks.
            if (!Dead) movement += Think();
            var before = transform.position; _controller.Move(movement * delta);
            var actual = transform.position - before; actual.y = 0f;
            // Walk playback follows the real horizontal speed divided by 5.25. Moving 7.5 units/s
            // plays at about 1.43, and a blocked slide bottoms out at 0.05.
            if (_clip == "Walk") _animation.Speed("Walk", Mathf.Clamp(actual.magnitude / Mathf.Max(delta, .0001f) / 5.25f, .05f, 1.5f));
        }
        private Vector3 Think() {
            var seen = Target?.Invoke(); var fromHome = transform.position - _home; fromHome.y = 0f;
            // The boss heads home when it has no target, when it is more than 15 m from home, or
            // (next line) when the target is more than 17 m from home.
            var returning = !seen.HasValue || fromHome.magnitude > 15f;
            if (seen.HasValue) { var targetHome = seen.Value - _home; targetHome.y = 0f; if (targetHome.magnitude > 17f) returning = true; }
            // Combat time only grows while not returning, so cooldowns pause during the walk home.
            _schedule.Advance(Time.deltaTime, !returning);
            if (_phase == "Magic") {
                // Attack casts keep turning toward the aim until contact. Heals do not turn.
                if (_magic != IxronixAction.Heal && !_struck) { var aim = _aim - transform.position; aim.y = 0f; Turn(aim); }
                // _struck makes the heal or shot happen once per cast, at the contact time set in
                // BeginMagic.
                if (!_struck && Time.time >= _contact) {
                    _struck = true;
                    if (_magic == IxronixAction.Heal) Heal(); else Shoot(_magic);
                }
                if (Time.time < _until) return Vector3.zero;
                // Stops new heal particles but lets the existing ones fade out.
                if (_healFx != null) _healFx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // After the clip ends, the boss stands idle for 1.2 s before it can move or cast
                // again.
                _phase = "Recovery"; _until = Time.time + 1.2f; Play("Idle");
                return Vector3.zero;
            }
            // When recovery time has passed, control falls through to normal behaviour even though
            // _phase still reads Recovery.
            if (_phase == "Recovery" && Time.time < _until) return Vector3.zero;
            var point = returning ? _home : seen.Value; var delta = point - transform.position; delta.y = 0f;
            var visible = CanSee(point);
            // Returning always moves forward (1). Otherwise Movement gives 1 to advance, -1 to
            // back away or 0 to hold.
            var movement = returning ? 1 : IxronixBossRules.Movement(_spec.Body.Stats.CurrentHealth, _spec.Health,
                delta.magnitude, visible);
            if (!returning && _spec.Body != null) {
                var canFire = visible && IxronixBossRules.CanFire(_spec.Body.Stats.CurrentHealth, _spec.Health,
                    delta.magnitude);
                var action = _schedule.Choose(true, _spec.Body.Alive, _spec.Body.Stats.CurrentHealth, _spec.Health,
                    delta.magnitude, canFire, _explosion.Available);
                // Aims 0.95 above the target point.
                if (action != IxronixAction.None) { Turn(delta); BeginMagic(action, point + Vector3.up * .95f); return Vector3.zero; }
            }
            // Stops on arriving within 0.2 of home, or when Movement says hold.
            if ((returning && delta.magnitude < .2f) || (!returning && movement == 0)) { _phase = "Idle"; Play("Idle"); Turn(delta); return Vector3.zero; }
            // A near-zero delta falls back to the facing direction. Multiplying by -1 turns a
            // chase into a retreat.
            var direction = (delta.sqrMagnitude > .001f ? delta.normalized : transform.forward) * movement;
            // If the direct step fails, the boss tries the direction rotated 65° left, then 65°
            // right, and only stands blocked when all three fail.
            if (!CanStep(direction)) {
                var left = Quaternion.Euler(0f, -65f, 0f) * direction; var right = Quaternion.Euler(0f, 65f, 0f) * direction;
                if (CanStep(left)) direction = left; else if (CanStep(right)) direction = right; else { _phase = "Blocked"; Play("Idle"); Turn(delta); return Vector3.zero; }
            }
            Turn(direction); _phase = returning ? "Return" : movement < 0 ? "Retreat" : "Chase"; Play("Walk");
            // The direction has length 1, so the result moves at exactly _spec.Speed.
            return direction * _spec.Speed;
        }
        private bool CanStep(Vector3 direction) {
            // Probes 1.3 units ahead. 225 is 15², so a probe more than 15 m from home is refused,
            // which keeps the boss on its leash.
            var target = transform.position + direction * 1.3f; var local = target - _home; local.y = 0f;
            if (local.sqrMagnitude > 225f || !IxronixPlugin.AllowsDamage(target)) return false;
            var mask = Global.GeneralEnvironmentMask;
            var bottom = transform.position + Vector3.up * (_spec.Radius + .05f); var top = transform.position + Vector3.up * (_spec.Height - _spec.Radius);
            // The step needs a clear capsule sweep at 85% of the radius, and ground within 0.8
            // below the probe: a ray starts 0.6 above it and reaches 1.4 down.
            return !Physics.CapsuleCast(bottom, top, _spec.Radius * .85f, direction, 1.3f, mask, QueryTriggerInteraction.Ignore)
                   && Physics.Raycast(target + Vector3.up * .6f, Vector3.down, 1.4f, mask, QueryTriggerInteraction.Ignore);
        }
        private void BeginMagic(IxronixAction action, Vector3 aim) {
            _magic = action; _aim = aim; _phase = "Magic"; _struck = false;
            // Heal uses its own clip, fan and bomb share Ranged1, and the lance uses Ranged0.
            var name = action == IxronixAction.Heal ? "Heal" : action == IxronixAction.IceFan || action == IxronixAction.IceBomb ? "Ranged1" : "Ranged0";
            Play(name, true);
            // Contact lands 60% into a heal clip and 45% into an attack clip, for example 0.9 s
            // into a 2 s Ranged1 clip.
            _contact = Time.time + _animation.Length(name) * (action == IxronixAction.Heal ? .6f : .45f);
            _until = Time.time + _animation.Length(name);
            // Cooldowns are stamped when the cast starts, not at contact, so they count even if
            // the effect never lands.
            _schedule.CastStarted(action);
            if (action == IxronixAction.Heal) _healFx.Play();
        }
        private void Heal() {
            Character character = _spec.Body;
            // Rechecked at contact. If the boss is already full or dead, nothing happens and
            // NextHeal is not moved, so a heal can be chosen again later.
            if (character == null || Dead || !_schedule.CanCompleteHeal(character.Alive, character.Stats.CurrentHealth, _spec.Health)) return;
            character.Stats.SetHealth(_spec.Health);
            _schedule.Healed(); _healFx.Emit(24);
            IxronixPlugin.Report("AUTOCURA completa: " + character.Stats.CurrentHealth + "HP; proxima apos60s de combate.");
        }
        /// <summary>
        /// The material and texture built in Initialize belong to this component and are destroyed
        /// with it.
        /// </summary>
        private void OnDestroy() { StopEffects(); if (_healMaterial != null) Destroy(_healMaterial); if (_healTexture != null) Destroy(_healTexture); }
        /// <summary>
        /// Sight runs from mid-height to one unit above the point. Any environment collider in
        /// between blocks it.
        /// </summary>
        private bool CanSee(Vector3 point) { return !Physics.Linecast(transform.position + Vector3.up * _spec.Height * .5f, point + Vector3.up, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore); }
        private bool IsVictim(Collider col) {
            var target = col.GetComponentInParent<Hitbox>(); Character character = target == null ? null : target.OwnerChar;
            return _spec.Body != null && IxronixSummonCombat.CanDamage(_spec.Body, character, transform.position);
        }
        private void Shoot(IxronixAction action) {
            // The ground point under the aim, 0.95 below it, must be a place where damage is
            // allowed.
            if (Dead || _spec.Body == null || !_spec.Body.Alive || !IxronixPlugin.AllowsDamage(_aim - Vector3.up * .95f)) return;
            // Destroyed bolts are pruned first, so the cap below counts only live ones.
            _bolts.RemoveAll(b => b == null); var count = action == IxronixAction.IceFan ? 3 : 1;
            // With 4 bolts alive, a 3-bolt fan would make 7, so the whole volley is skipped even
            // though its cooldown was already spent.
            if (_bolts.Count + count > 6) return;
            // The muzzle sits at 62% of height. It is pushed toward the target by radius + 0.12,
            // but never more than 35% of the horizontal distance, so it cannot pass a close
            // target.
            var sideways = _aim - transform.position; sideways.y = 0f; var origin = transform.position + Vector3.up * (_spec.Height * .62f)
                + sideways.normalized * Mathf.Min(_spec.Radius + .12f, sideways.magnitude * .35f);
            var aim = (_aim - origin).normalized;
            for (int i = 0; i < count; i++) {
                // A fan spreads to -12°, 0° and +12° around the aim. A single bolt flies straight.
                var shotDirection = Quaternion.Euler(0f, count == 1 ? 0 : (i - 1) * 12, 0f) * aim;
                var bolt = new GameObject("Ixronix_Projetil_Gelo").AddComponent<IxronixProjectile>(); bolt.transform.position = origin;
                _bolts.Add(bolt); bolt.Victim = IsVictim;
                float damage = count == 1 ? 26f : 14f;
                float impact = count == 1 ? 20f : 12f;
                // Each closure captures its own shotDirection, damage and impact, plus the shared
                // action.
                bolt.Impact = (collider, point) => {
                    if (Dead || _spec.Body == null || !_spec.Body.Alive) return;
                    // A bomb bursts at whatever it struck, with no victim check, and Explode does
                    // the area damage.
                    if (action == IxronixAction.IceBomb) { Explode(point); return; }
                    if (!IsVictim(collider)) return;
                    collider.GetComponentInParent<Hitbox>().OwnerChar.ReceiveHit(null,
                        new DamageList(DamageType.Types.Frost, damage),
                        shotDirection, point, 45f, 1f, _spec.Body, impact, true);
                };
                bolt.Initialize(shotDirection);
            }
            IxronixPlugin.Report(action == IxronixAction.IceBomb
                ? "ORBE EXPLOSIVO:" + IxronixBossRules.BlastDamage + "Frost/"
                  + IxronixBossRules.BlastImpact + "impacto/" + IxronixBossRules.BlastRadius + "m,efeito nativo."
                : count == 1
                ? "LANCA DE GELO:26Frost/20impacto."
                : "RAJADA DE GELO:3x14Frost/12impacto.");
        }
        /// <summary>
        /// Each candidate in the blast range is hit at most once because of _splashHit. It is
        /// skipped when its centre lies outside BlastRadius or a wall stands between it and the
        /// blast point, and otherwise pushed outward from the blast.
        /// </summary>
        private void Explode(Vector3 point) {
            if (CharacterManager.Instance == null || _spec.Body == null || !_spec.Body.Alive) return;
            _explosion.Play(point, _spec.Body);
            _splashTargets.Clear(); _splashHit.Clear();
            CharacterManager.Instance.FindCharactersInRange(point, IxronixBossRules.BlastRadius, ref _splashTargets);
            foreach (var victim in _splashTargets)
                if (IxronixSummonCombat.CanDamage(_spec.Body, victim, transform.position) && _splashHit.Add(victim)) {
                    var delta = victim.CenterPosition - point; if (delta.magnitude > IxronixBossRules.BlastRadius
                        || Physics.Linecast(point, victim.CenterPosition, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) continue;
                    var direction = delta.sqrMagnitude > .001f ? delta.normalized : transform.forward;
                    victim.ReceiveHit(null, new DamageList(DamageType.Types.Frost, IxronixBossRules.BlastDamage),
                        direction, victim.CenterPosition, 45f, 1f, _spec.Body,
                        IxronixBossRules.BlastImpact, true);
                }
        }
        /// <summary>
        /// Removes every live bolt and effect without killing the boss; Kill and OnDestroy both use
        /// it.
        /// </summary>
        private void StopEffects() { foreach (var bolt in _bolts) if (bolt != null) Destroy(bolt.gameObject); _bolts.Clear();
            _explosion?.Clear(); if (_healFx != null) _healFx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        /// <summary>
        /// Turns at most 160° per second, and ignores near-zero vectors so LookRotation never gets
        /// a zero input.
        /// </summary>
        private void Turn(Vector3 delta) { if (delta.sqrMagnitude > .001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 160f * Time.deltaTime); }
        /// <summary>
        /// Asking for the clip already playing does nothing unless restart is set.
        /// </summary>
        private void Play(string clip, bool restart = false) { if (_clip == clip && !restart) return; _clip = clip; _animation.Play(clip, restart); }
    }
}
