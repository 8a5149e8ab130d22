/*
 * Makes a game Character act as a self-driven wolf. WolfEnemy switches off the body's native AI,
 * agent, controller, colliders and physics. It builds a single damage capsule and a lock-on point,
 * then wires WolfMotor's callbacks for targeting, pausing, biting, shooting and the charge effect.
 * WolfMotor runs a string phase machine that moves a CharacterController and plays Animation
 * clips. Each LateUpdate, WolfEnemy copies that transform onto the Character, and it turns health
 * drops into Hurt calls. Neither Update does anything until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using CodexValePrismatico;

namespace CodexLobosElementais {
    internal sealed class WolfEnemy : MonoBehaviour {
        private Character _body;
        private WolfMotor _motor;
        private Transform _mouth;
        /// <summary>
        /// Captured once in Initialize. LateUpdate disables them again every frame, except the
        /// emitter collider.
        /// </summary>
        private Collider[] _nativeColliders;
        private Rigidbody[] _rigidbodies;
        private Renderer[] _visual;
        private Hitbox _hitbox;
        private SphereCollider _locking;
        private Collider _emitterCollider;
        private ParticleSystem _charge;
        private Material _fx;
        private Texture2D _sprite;
        /// <summary>
        /// Health seen on the previous frame, used to detect a drop.
        /// </summary>
        private float _health;
        /// <summary>
        /// Starts at 0, so the first Update sends a status message.
        /// </summary>
        private float _report;
        private float _nextVisibility;
        /// <summary>
        /// Not readonly because FindCharactersInRange fills it by ref.
        /// </summary>
        private List<Character> _targets = new List<Character>();
        /// <summary>
        /// Makes sure one Bite hits each character at most once.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        /// <summary>
        /// Live fireballs, used to cap Shoot at two and to destroy them on death.
        /// </summary>
        private readonly List<FireBolt> _bolts = new List<FireBolt>();

        /// <summary>
        /// Call once with the Character this wolf drives. It throws if either layer is missing, if
        /// the lock layer is absent from the mask, if m_hitboxes is absent, or if no MouthAnchor
        /// child exists. Any steps done before the throw stay applied.
        /// </summary>
        internal void Initialize(Character body) {
            _body = body;
            var brain = body.GetComponent<CharacterAI>();
            // Every native driver is turned off so only WolfMotor moves the body, and root motion
            // is off so clips cannot shift it.
            if (brain != null) brain.enabled = false;
            var agent = body.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null) agent.enabled = false;
            var control = body.GetComponent<CharacterControl>();
            if (control != null) control.enabled = false;
            body.Animator.applyRootMotion = false;
            if (body.CharacterController != null) body.CharacterController.enabled = false;

            _nativeColliders = body.GetComponentsInChildren<Collider>(true);
            // LateUpdate repeats these collider and rigidbody settings every frame.
            foreach (var collider in _nativeColliders) collider.enabled = false;
            _rigidbodies = body.GetComponentsInChildren<Rigidbody>(true);
            foreach (var nativeBody in _rigidbodies) { nativeBody.isKinematic = true; nativeBody.useGravity = false; }
            var hitLayer = LayerMask.NameToLayer("Hitbox");
            var lockLayer = LayerMask.NameToLayer("LockingPoints");
            // The lock layer's bit must be set in Global.LockingPointsMask. For layer 9 that is 1
            // << 9 = 512; a clear bit throws.
            if (hitLayer < 0 || lockLayer < 0 || (Global.LockingPointsMask & (1 << lockLayer)) == 0)
                throw new InvalidOperationException("Native hitbox/lock layers missing");

            // Single native receiver matched to the dog (dog is 1-dense). Posed every LateUpdate.
            var receiver = new GameObject("Lobo_ReceptorDano");
            receiver.transform.SetParent(body.transform, false);
            receiver.layer = hitLayer;
            var capsule = receiver.AddComponent<CapsuleCollider>();
            // Direction 2 lays the capsule along local Z, the body's forward axis: 2.45 long,
            // radius 0.46, center raised 0.62.
            capsule.direction = 2; capsule.radius = 0.46f; capsule.height = 2.45f; capsule.center = new Vector3(0f, 0.62f, 0f);
            capsule.isTrigger = false;
            var receiverBody = receiver.AddComponent<Rigidbody>();
            receiverBody.isKinematic = true; receiverBody.useGravity = false;
            _hitbox = receiver.AddComponent<Hitbox>();
            _hitbox.OwnerChar = body; _hitbox.Melee = true; _hitbox.Ranged = true;
            CodexFendaHostil.SummonCombat.IgnoreOwnColliders(body, capsule);
            // Reflection replaces the private hitbox array with just this capsule, so the
            // Character holds this one receiver. If the field is not found, the method throws.
            var field = typeof(Character).GetField("m_hitboxes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException("Character.m_hitboxes");
            field.SetValue(body, new[] { _hitbox });

            // Own lock-on point: the game provides no Template. Its layer is the native mask.
            var lockGo = new GameObject("Lobo_MiraNativa");
            lockGo.transform.SetParent(body.transform, false);
            lockGo.transform.localPosition = Vector3.up * 0.85f;
            lockGo.layer = lockLayer;
            _locking = lockGo.AddComponent<SphereCollider>();
            // A small trigger sphere 0.85 above the body origin marks the lock-on target.
            _locking.radius = 0.18f; _locking.isTrigger = true;
            var point = lockGo.AddComponent<LockingPoint>();
            point.OwnerChar = body; point.HideFlare = false;

            // This collider is spared by LateUpdate's disabling loop and is turned off only on
            // death.
            _emitterCollider = CodexFendaHostil.SummonCombat.EnsureEmitter(body);
            gameObject.layer = body.gameObject.layer;
            var controller = gameObject.AddComponent<CharacterController>();
            // The CharacterController sits on this wolf object, which is the one WolfMotor moves;
            // it takes the body's layer.
            ConfigureController(controller);
            _mouth = Find("MouthAnchor");
            if (_mouth == null) throw new InvalidOperationException("External mouth anchor missing");
            // Renderers are collected once; Update toggles these same ones by distance.
            _visual = GetComponentsInChildren<Renderer>();
            foreach (var renderer in _visual) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _sprite = FireVisual.Sprite();
            // The runtime material and sprite are destroyed in OnDestroy.
            _fx = new Material(Shader.Find("Sprites/Default")) { mainTexture = _sprite };
            _charge = FireVisual.Particles(_mouth, _fx, 26f, .3f, .24f, new Color(1f, .30f, .02f, .8f));
            // Stopped and cleared until the motor's Charge callback starts it.
            _charge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _motor = gameObject.AddComponent<WolfMotor>();
            _motor.Initialize(GetComponentInChildren<Animation>(), controller, Global.GeneralEnvironmentMask);
            // Returns the nearest opponent's position within DetectRange (25), or null, which the
            // motor treats as a reason to go home.
            _motor.Target = () => { var player = Plugin.NearestOpponent(transform.position, WolfMotor.DetectRange); return player == null ? (Vector3?)null : player.transform.position; };
            _motor.Paused = Paused;
            _motor.Bite = Bite;
            _motor.Shoot = Shoot;
            _motor.Charge = active => { if (_charge == null) return; if (active) _charge.Play(); else _charge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); };
            _motor.Trace = Plugin.Instance.Message;
            // Baseline for the health-drop check in Update.
            _health = body.Stats.CurrentHealth;
            // Removed again in OnDestroy.
            body.OnDeath += Dead;
            Plugin.Instance.Message("ATIVO:modelo/rig externos32ossos;IA propria;receptor quadrupede,mira nativa camada" + lockLayer + ";180HP.");
        }

        /// <summary>
        /// The center is half the height (0.675 of 1.35), so the capsule's bottom sits at the
        /// object's origin. A minMoveDistance of 0 keeps tiny moves from being dropped.
        /// </summary>
        internal static void ConfigureController(CharacterController cc) { cc.radius=.62f; cc.height=1.35f; cc.center=Vector3.up*.675f; cc.skinWidth=.025f; cc.stepOffset=.2f; cc.slopeLimit=45f; cc.minMoveDistance=0f; }
        /// <summary>
        /// True while no level loader exists, while loading is unfinished or while gameplay is
        /// paused; the motor and bolts stand still then.
        /// </summary>
        private static bool Paused() { return NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused; }
        /// <summary>
        /// Searches inactive children too, returns the first child whose name matches exactly, and
        /// returns null if none does.
        /// </summary>
        private Transform Find(string name) { foreach (var child in GetComponentsInChildren<Transform>(true)) if (child.name == name) return child; return null; }

        private void Update() {
            if (_body == null || _motor == null) return;
            // Dead() runs every frame while the body is dead; Kill returns early after the first
            // time, so later calls only clear bolts.
            if (!_body.Alive) Dead();
            var health = _body.Stats.CurrentHealth;
            // Only a drop triggers Hurt; a rise just moves the baseline. Hurt has its own 0.45 s
            // throttle.
            if (health < _health && !_motor.Dead) _motor.Hurt();
            _health = health;
            if (Time.time >= _nextVisibility) {
                // Checked every 0.25 s: the wolf is drawn only while some player is within 150.
                bool visible = Plugin.NearestPlayer(transform.position, 150f) != null;
                foreach (var renderer in _visual) if (renderer != null && renderer.enabled != visible) renderer.enabled = visible;
                if (_charge != null) { var rend = _charge.GetComponent<Renderer>(); if (rend != null && rend.enabled != visible) rend.enabled = visible; }
                // A non-Idle motor keeps running unseen so a chase or return can finish. Once it
                // is Idle with no player near, it is disabled and stays Idle until a player comes
                // close.
                bool active = visible || _motor.Phase != "Idle";
                if (_motor.enabled != active) _motor.enabled = active;
                _nextVisibility = Time.time + .25f;
            }
            // Destroyed bolts leave the list, so Shoot's limit of two counts only live ones.
            _bolts.RemoveAll(bolt => bolt == null);
            if (Time.time >= _report) { Plugin.Instance.Message("Estado=" + _motor.Phase + ";pos=" + transform.position + ";andou=" + _motor.DistanceWalked.ToString("F1") + "m;vida=" + health); _report = Time.time + 15f; }
        }
        /// <summary>
        /// Called by the motor at the strike point of a Bite. It gathers characters within 4 of the
        /// wolf and keeps each one once. It filters them through CanDamage and WolfCombat.CanBite,
        /// then applies 40 damage and 30 impact pushing away from the wolf, and reports whether the
        /// hit was blocked.
        /// </summary>
        private void Bite() {
            if (_body == null || !_body.Alive || CharacterManager.Instance == null) return;
            _targets.Clear(); _hit.Clear();
            CharacterManager.Instance.FindCharactersInRange(transform.position, 4f, ref _targets);
            foreach (var victim in _targets) {
                if (!CodexFendaHostil.SummonCombat.CanDamage(_body, victim, transform.position) || !_hit.Add(victim)) continue;
                if (CodexLobosElementais.WolfCombat.CanBite(transform.position, transform.forward, victim.transform.position, victim.CenterPosition, Global.GeneralEnvironmentMask)) {
                    bool blocked = CodexCombat.PhysicalContactHit.Apply(this, _body, victim, 40f, (victim.transform.position - transform.position).normalized, 30f, true);
                    Plugin.Instance.Message("MORDIDA:40fisico/30impacto em " + victim.Name + (blocked ? ",BLOQUEADA." : ",um acerto."));
                }
            }
        }

        private void Shoot(Vector3 aim) {
            // At most two bolts can be live at once, and nothing fires once the body or motor is
            // dead.
            if (_body == null || !_body.Alive || _motor.Dead || _bolts.Count >= 2) return;
            // The bolt spawns 0.18 ahead of the mouth.
            var origin = _mouth.position + transform.forward * .18f;
            var bolt = new GameObject("Lobo_Fogo_Projetil").AddComponent<FireBolt>();
            bolt.transform.position = origin; _bolts.Add(bolt);
            bolt.Victim = IsVictim; bolt.Hit = ProjectileHit;
            bolt.Paused = Paused; bolt.Visible = () => Plugin.NearestPlayer(bolt.transform.position, 150f) != null;
            // The direction is fixed at launch: aim was taken when the cast warning began (target
            // feet plus 1 up), so the bolt does not follow the target. Only Hitbox-layer colliders
            // are passed as victim candidates.
            bolt.Initialize(aim - origin, Global.GeneralEnvironmentMask, 1 << LayerMask.NameToLayer("Hitbox"));
            Plugin.Instance.Message("PROJETIL lancado:22Fire/12impacto,12m/s,18m,sem homing.");
        }
        private bool IsVictim(Collider col) {
            // The owner is found through the collider's parent Hitbox; a collider without one
            // gives a null victim, which goes to CanDamage as it is.
            var hitbox = col.GetComponentInParent<Hitbox>(); var victim = hitbox == null ? null : hitbox.OwnerChar;
            return CodexFendaHostil.SummonCombat.CanDamage(_body, victim, transform.position);
        }
        private void ProjectileHit(Collider col, Vector3 point) {
            // Checked again at impact, so a bolt landing after the wolf dies, or on something
            // CanDamage now rejects, does nothing.
            if (_body == null || !_body.Alive || _motor.Dead || !IsVictim(col)) return;
            var victim = col.GetComponentInParent<Hitbox>().OwnerChar;
            // 22 Fire damage, pushed along the line from the wolf to the victim's center, with 12
            // impact.
            victim.ReceiveHit(null, new DamageList(DamageType.Types.Fire, 22f), (victim.CenterPosition - transform.position).normalized, point, 45f, 1f, _body, 12f, true);
            Plugin.Instance.Message("PROJETIL acertou " + victim.Name + ":22Fire/12impacto,um acerto.");
        }
        /// <summary>
        /// Reached from OnDeath, from Update every frame after death, and from OnDestroy.
        /// </summary>
        private void Dead() {
            if (_motor != null) _motor.Kill();
            foreach (var bolt in _bolts) if (bolt != null) Destroy(bolt.gameObject);
            _bolts.Clear();
        }

        /// <summary>
        /// Runs after the motor has moved this object, so the Character follows within the same
        /// frame. The physics and collider settings are applied again so any change during the
        /// frame is undone.
        /// </summary>
        private void LateUpdate() {
            if (_body == null || _motor == null) return;
            _body.transform.SetPositionAndRotation(transform.position, transform.rotation);
            foreach (var body in _rigidbodies) if (body != null) { body.isKinematic = true; body.useGravity = false; }
            foreach (var collider in _nativeColliders) if (collider != null && collider != _emitterCollider) collider.enabled = false;
            // Once the motor is dead, the hitbox, lock point and emitter are all switched off.
            if (_hitbox != null) _hitbox.gameObject.SetActive(!_motor.Dead);
            if (_locking != null) _locking.enabled = !_motor.Dead;
            if (_emitterCollider != null) _emitterCollider.enabled = !_motor.Dead;
        }
        /// <summary>
        /// Besides cleanup, it removes the runtime material and texture that Initialize created.
        /// </summary>
        private void OnDestroy() {
            if (_body != null) _body.OnDeath -= Dead;
            Dead();
            if (_fx != null) Destroy(_fx);
            if (_sprite != null) Destroy(_sprite);
        }
    }

    public sealed class WolfMotor : MonoBehaviour {
        /// <summary>
        /// Reach is the bite distance and Speed the run speed. DetectRange is used by WolfEnemy's
        /// target lookup, Leash is the wander limit around Home and ShotRange is the longest
        /// fireball distance.
        /// </summary>
        public const float Reach = 2f, Speed = 2.8f, DetectRange = 25f, Leash = 12f, ShotRange = 18f;
        /// <summary>
        /// These callbacks are set by the owner. A null Target means always retreat, and a null
        /// Paused means never paused.
        /// </summary>
        public Func<Vector3?> Target;
        public Func<bool> Paused;
        public Action Bite;
        public Action<Vector3> Shoot;
        public Action<bool> Charge;
        public Action<string> Trace;
        private CharacterController _controller;
        private Animation _animation;
        private int _environment;
        private float _vertical;
        /// <summary>
        /// End time of the current timed phase.
        /// </summary>
        private float _until;
        /// <summary>
        /// Time within a Bite or Cast at which the strike callback fires.
        /// </summary>
        private float _strikeAt;
        private float _nextShot;
        /// <summary>
        /// Starts 10 s in the past so the first Hurt is never throttled.
        /// </summary>
        private float _lastHurt = -10f;
        private bool _struck;
        private Vector3 _aim;
        private string _clip;
        public bool Dead { get; private set; }
        public string Phase { get; private set; }
        public Vector3 Home { get; private set; }
        public float DistanceWalked { get; private set; }
        public int Bites { get; private set; }
        public int Shots { get; private set; }

        /// <summary>
        /// Home is fixed at the spawn position. It throws if any of the five clips is missing, and
        /// the first shot cannot come until 0.8 s later.
        /// </summary>
        public void Initialize(Animation animation, CharacterController controller, int environment) {
            _animation = animation; _controller = controller; _environment = environment;
            Home = transform.position;
            foreach (var name in new[] { "Idle", "Run", "Bite", "Cast", "Death" })
                if (animation[name] == null) throw new InvalidOperationException("Missing wolf clip:" + name);
            Phase = "Idle"; Play("Idle"); _nextShot = Time.time + .8f;
        }
        /// <summary>
        /// Ignored while dead or within 0.45 s of the last hurt. Replacing the phase cancels any
        /// pending bite or cast strike and the charge effect, and the wolf freezes for 0.4 s.
        /// </summary>
        public void Hurt() { if (Dead || Time.time - _lastHurt < .45f) return; _lastHurt = Time.time; if (Charge != null) Charge(false); Phase = "Hurt"; _until = Time.time + .4f; Play("Idle"); }
        /// <summary>
        /// Can only happen once; Update keeps applying gravity afterwards but skips Think.
        /// </summary>
        public void Kill() { if (Dead) return; Dead = true; Phase = "Dead"; if (Charge != null) Charge(false); Play("Death", true); }

        private void Update() {
            if (_controller == null || !_controller.enabled || Paused != null && Paused()) return;
            // The step is capped at 0.05 s, so a long frame moves the wolf at most 0.14 sideways
            // (0.05 × 2.8).
            float delta = Mathf.Min(Time.deltaTime, .05f);
            // On the ground, -2 keeps it pressed down. In the air it falls 22 faster each second,
            // down to at most 20.
            _vertical = _controller.isGrounded ? -2f : Mathf.Max(_vertical - 22f * delta, -20f);
            Vector3 before = transform.position;
            _controller.Move((Vector3.up * _vertical + (Dead ? Vector3.zero : Think())) * delta);
            Vector3 move = transform.position - before; move.y = 0f; DistanceWalked += move.magnitude;
            // The run clip is scaled by real horizontal speed: 0.112 moved in 0.04 s is 2.8,
            // giving speed 1.0, clamped to the range 0.1 to 1.4.
            if (_clip == "Run") _animation["Run"].speed = Mathf.Clamp(move.magnitude / Mathf.Max(delta, .0001f) / Speed, .1f, 1.4f);
        }

        /// <summary>
        /// Runs the phase machine and returns the horizontal velocity for this frame; timed phases
        /// return zero until _until passes.
        /// </summary>
        private Vector3 Think() {
            if ((Phase == "Hurt" || Phase == "Recovery") && Time.time < _until) return Vector3.zero;
            if (Phase == "BiteWarning" || Phase == "CastWarning") {
                if (Time.time < _until) return Vector3.zero;
                bool cast = Phase == "CastWarning"; Phase = cast ? "Cast" : "Bite"; Play(cast ? "Cast" : "Bite", true);
                // The strike lands at 60% of the clip and the phase ends with the clip. A 1.0 s
                // bite strikes at 0.6 s and ends at 1.0 s.
                float length = _animation[cast ? "Cast" : "Bite"].length; _strikeAt = Time.time + length * .6f; _until = Time.time + length; _struck = false;
                return Vector3.zero;
            }
            if (Phase == "Cast" || Phase == "Bite") {
                // Fires once per attack. If the callback led to Kill or Hurt, the phase it set is
                // left alone.
                if (!_struck && Time.time >= _strikeAt) { _struck = true; if (Phase == "Cast") { Shots++; if (Charge != null) Charge(false); if (Shoot != null) Shoot(_aim); } else { Bites++; Bite?.Invoke(); } if (Dead || Phase == "Hurt") return Vector3.zero; }
                // After the clip, an 0.8 s Recovery follows before targeting resumes.
                if (Time.time >= _until) { Phase = "Recovery"; _until = Time.time + .8f; Play("Idle", false); }
                return Vector3.zero;
            }
            // Retreat happens if there is no target, if the wolf is more than 12 from Home, if the
            // target is more than 30 from Home or if it is more than 3 above or below. For
            // example, a target 20 from Home is still chased unless the wolf itself has gone past
            // 13.
            var hostile = Target == null ? null : Target(); var fromHome = transform.position - Home; fromHome.y = 0f; bool retreat = !hostile.HasValue || fromHome.magnitude > Leash;
            if (hostile.HasValue) { var targetFromHome = hostile.Value - Home; targetFromHome.y = 0f; if (targetFromHome.magnitude > 30f || Mathf.Abs(hostile.Value.y - transform.position.y) > 3f) retreat = true; }
            // hostile.Value is read only when not retreating, and that case always has a value.
            var destination = retreat ? Home : hostile.Value; var to = destination - transform.position; to.y = 0f; float distance = to.magnitude;
            // Within 0.2 of Home the wolf stops as Idle.
            if (retreat && distance < .2f) { Phase = "Idle"; Play("Idle"); return Vector3.zero; }
            // It turns at up to 240 degrees a second; attacks need it facing within 20 degrees
            // with a clear line to the target.
            Turn(to); bool facing = Vector3.Angle(transform.forward, to) < 20f;
            if (!retreat && facing && CanSee(destination)) {
                // At 2 or less there is a 0.3 s warning before the bite. Between 2 and 4 the wolf
                // just keeps running.
                if (distance <= Reach) { Phase = "BiteWarning"; _until = Time.time + .3f; Play("Idle"); return Vector3.zero; }
                // From 4 to 18, with the cooldown over, there is a 0.7 s warning with the charge
                // effect. The 3.5 s cooldown counts from the warning's start, and the aim is
                // locked here.
                if (distance >= 4f && distance <= ShotRange && Time.time >= _nextShot) { Phase = "CastWarning"; _until = Time.time + .7f; _nextShot = Time.time + 3.5f; _aim = destination + Vector3.up; Play("Cast", true); if (Charge != null) Charge(true); if (Trace != null) Trace("Preparando bola de fogo;alvo travado,sem teleguiar."); return Vector3.zero; }
            }
            var dir = to.normalized; var center = transform.position + Vector3.up * .65f;
            // A sphere of radius 0.45 is cast 1.35 ahead at hip height. If it is blocked, the wolf
            // tries 65 degrees left, then right, and otherwise stops as Blocked.
            if (Physics.SphereCast(center, .45f, dir, out _, 1.35f, _environment, QueryTriggerInteraction.Ignore)) {
                var left = Quaternion.Euler(0, -65, 0) * dir; var right = Quaternion.Euler(0, 65, 0) * dir;
                if (!Physics.SphereCast(center, .45f, left, out _, 1.35f, _environment, QueryTriggerInteraction.Ignore)) dir = left;
                else if (!Physics.SphereCast(center, .45f, right, out _, 1.35f, _environment, QueryTriggerInteraction.Ignore)) dir = right;
                else { Phase = "Blocked"; Play("Idle"); return Vector3.zero; }
                Turn(dir);
            }
            // A ray is cast down 1.4 from 0.6 up and 1.3 ahead. With no ground found, which means
            // a drop deeper than about 0.8, the wolf stops instead of walking off.
            if (!Physics.Raycast(transform.position + dir * 1.3f + Vector3.up * .6f, Vector3.down, 1.4f, _environment, QueryTriggerInteraction.Ignore)) { Phase = "Blocked"; Play("Idle"); return Vector3.zero; }
            Phase = retreat ? "Return" : "Chase"; Play("Run"); return dir * Speed;
        }
        /// <summary>
        /// The line runs from 0.9 above the wolf to 1 above the target's feet and ignores triggers.
        /// </summary>
        public bool CanSee(Vector3 feet) { return !Physics.Linecast(transform.position + Vector3.up * .9f, feet + Vector3.up, _environment, QueryTriggerInteraction.Ignore); }
        private void Turn(Vector3 direction) { if (direction.sqrMagnitude > .001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), 240f * Time.deltaTime); }
        /// <summary>
        /// The same clip is not restarted unless asked. Each call resets speed to 1, undoing the
        /// run scaling, and crossfades over 0.08 s.
        /// </summary>
        private void Play(string name, bool restart=false) { if (_clip == name && !restart) return; _clip = name; _animation[name].speed = 1f; if (restart) _animation[name].time = 0f; _animation.CrossFade(name, .08f); }
    }
}
