/*
 * Takes over a native Character and runs it with its own AI. Initialize disables the body's AI,
 * navigation agent, controller, colliders and physics. It then installs one receiver capsule,
 * written into the Character's private hitbox array, and one lock point. Movement comes from a
 * ForestMotor driving a new CharacterController. The motor calls back here for slams, combo
 * strikes, rock throws, warnings and healing. Update turns native health drops into motor damage
 * and shows or hides everything by player distance, while LateUpdate snaps the native body to this
 * transform. ForestRock is a sub-stepped ballistic projectile that stops on solid environment or
 * calls Hit on an accepted hitbox.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using CodexLoboGelo;
using CodexFendaHostil;

namespace CodexColossoFloresta
{
/// <summary>External AI over the verified native visual GameObject.</summary>
internal sealed class ForestEnemy : MonoBehaviour
{
    private Character _body;
    private ForestMotor _motor;
    private ForestSlam _slam;
    private Transform _hand;
    private Collider[] _nativeColliders;
    private readonly List<ForestRock> _rocks = new List<ForestRock>();
    private List<Character> _targets = new List<Character>();
    /// <summary>
    /// Reset before each slam or strike so a character returned twice by the range query is damaged
    /// only once.
    /// </summary>
    private readonly HashSet<Character> _hit = new HashSet<Character>();
    private Rigidbody[] _rigidbodies;
    private Renderer[] _visual;
    private Hitbox _receiver;
    private SphereCollider _locking;
    private Collider _emitterCollider;
    /// <summary>
    /// _health is the last seen native health and is compared each frame to detect damage; _report
    /// and _damageLogAt are the next times a status line or damage summary may be sent.
    /// </summary>
    private float _health, _report, _damageLogAt, _damageSinceLog, _nextVisibility;
    // The route and health of the plug-in that spawns the colossus; the Vale's by default.
    internal Func<Vector3, float, Character> NearestPlayer = Plugin.NearestPlayer; internal Action<string> Message = Plugin.Instance.Message; internal float Health = ForestCombat.Health;

    /// <summary>
    /// Must run before Update or LateUpdate do anything, since both return while _body or _motor is
    /// null. It throws if the required layers or the RockAnchor node are missing.
    /// </summary>
    internal void Initialize(Character body)
    {
        _body = body;
        var nativeAi = body.GetComponent<CharacterAI>(); if (nativeAi != null) nativeAi.enabled = false;
        var nativeAgent = body.GetComponent<NavMeshAgent>(); if (nativeAgent != null) nativeAgent.enabled = false;
        var nativeControl = body.GetComponent<CharacterControl>(); if (nativeControl != null) nativeControl.enabled = false;
        body.Animator.applyRootMotion = false;
        if (body.CharacterController != null) body.CharacterController.enabled = false;
        // Includes inactive children; LateUpdate disables these again every frame in case anything
        // re-enables them.
        _nativeColliders = body.GetComponentsInChildren<Collider>(true);
        foreach (var col in _nativeColliders) col.enabled = false;
        _rigidbodies = body.GetComponentsInChildren<Rigidbody>(true);
        foreach (var rb in _rigidbodies) { rb.isKinematic = true; rb.useGravity = false; }
        int damageLayer = LayerMask.NameToLayer("Hitbox"), lockingLayer = LayerMask.NameToLayer("LockingPoints");
        // Both layers must exist, and the locking layer must be part of Global.LockingPointsMask.
        if (damageLayer < 0 || lockingLayer < 0 || (Global.LockingPointsMask & (1 << lockingLayer)) == 0) throw new InvalidOperationException("Native damage/lock layers absent");
        // One clean external receiver may publish ownership; every native child collider stays disabled.
        var receiverObject = new GameObject("Colosso_ReceptorDano");
        receiverObject.transform.SetParent(body.transform, false); receiverObject.layer = damageLayer;
        // The center at 1.7 with height 3.4 spans from the feet to 3.4 m up, matching the
        // CharacterController set in ConfigureController.
        var capsule = receiverObject.AddComponent<CapsuleCollider>(); capsule.radius = 0.94f; capsule.height = 3.4f; capsule.center = Vector3.up * 1.7f; capsule.isTrigger = false;
        // Kinematic with no gravity, so the receiver follows its parent instead of being
        // simulated.
        var receiverBody = receiverObject.AddComponent<Rigidbody>(); receiverBody.isKinematic = true; receiverBody.useGravity = false;
        _receiver = receiverObject.AddComponent<Hitbox>(); _receiver.OwnerChar = body; _receiver.Melee = true; _receiver.Ranged = true;
        SummonCombat.IgnoreOwnColliders(body, capsule);
        // Replaces the Character's private m_hitboxes array with only the new receiver, so native
        // hit handling resolves to it; a missing field throws rather than leaving the old hitboxes
        // in place.
        var hitField = typeof(Character).GetField("m_hitboxes", BindingFlags.Instance | BindingFlags.NonPublic);
        if (hitField == null) throw new MissingFieldException("Character.m_hitboxes");
        hitField.SetValue(body, new[] { _receiver });
        // Native target marker is governed by an external, non-native lock point.
        var lockObject = new GameObject("Colosso_MiraNativa"); lockObject.transform.SetParent(body.transform, false);
        // The lock point sits 2 m above the feet, near the middle of the 3.4 m capsule.
        lockObject.transform.localPosition = Vector3.up * 2.0f; lockObject.layer = lockingLayer;
        _locking = lockObject.AddComponent<SphereCollider>(); _locking.radius = 0.18f; _locking.isTrigger = true;
        var lockComponent = lockObject.AddComponent<LockingPoint>(); lockComponent.OwnerChar = body; lockComponent.HideFlare = false;
        _emitterCollider = SummonCombat.EnsureEmitter(body);
        gameObject.layer = body.gameObject.layer;
        var cc = gameObject.AddComponent<CharacterController>();
        ConfigureController(cc);
        // If several nodes are named RockAnchor, the last one found is used.
        foreach (var node in GetComponentsInChildren<Transform>()) if (node.name == "RockAnchor") _hand = node;
        if (_hand == null) throw new InvalidOperationException("External hand anchor absent");
        _visual = GetComponentsInChildren<Renderer>(); foreach (var renderer in _visual) renderer.shadowCastingMode = ShadowCastingMode.Off;
        _slam = gameObject.AddComponent<ForestSlam>(); _slam.Initialize(Global.GeneralEnvironmentMask);
        _motor = gameObject.AddComponent<ForestMotor>();
        _motor.Initialize(GetComponentInChildren<Animation>(), cc, Global.GeneralEnvironmentMask);
        // Opponents are searched within 40 m; none returns null, which the motor receives as no
        // target.
        _motor.Target = () => { var target = Plugin.NearestOpponent(transform.position, 40f); return target == null ? default(Vector3?) : target.transform.position; };
        _motor.Paused = Paused;
        _motor.Slam = Slam; _motor.Strike = Strike; _motor.Shoot = Shoot; _motor.Warning = _slam.Warn; _motor.Heal = Heal; _motor.RageChanged = _slam.SetRage;
        _motor.Trace = s => Message(s);
        _health = body.Stats.CurrentHealth;
        body.OnDeath += Dead;
        Message("ATIVO:modelo/rig CDmir externos;600HP,combo22/26/36,mira nativa camada" + lockingLayer + ",IA e locomocao proprias.");
    }

    internal static void ConfigureController(CharacterController cc)
    {
        cc.radius = 0.85f; cc.height = 3.4f; cc.center = Vector3.up * 1.7f;
        cc.skinWidth = 0.025f; cc.stepOffset = 0.3f; cc.slopeLimit = 45f; cc.minMoveDistance = 0f;
    }
    /// <summary>
    /// Counts as paused while no level loader exists, loading is unfinished or gameplay is paused;
    /// the motor and every rock share this check.
    /// </summary>
    private static bool Paused() { return NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused; }

    private void Update()
    {
        if (_body == null || _motor == null) return;
        if (!_body.Alive) Dead();
        float current = _body.Stats.CurrentHealth;
        // Only decreases count. For example, 600 to 570 passes 30 to Hurt. Damage is summed and
        // reported at most once every 2 seconds.
        if (current < _health && !_motor.Dead) { float delta = _health - current; _motor.Hurt(delta); _damageSinceLog += delta; if (Time.time >= _damageLogAt) { Message("Dano recebido:" + _damageSinceLog + ";cambaleios=" + _motor.Staggers); _damageSinceLog = 0f; _damageLogAt = Time.time + 2f; } }
        // Stored every frame, so a heal raises the baseline instead of showing up later as damage.
        _health = current; _motor.SetHealth(current);
        if (Time.time >= _nextVisibility)
        {
            bool near = NearestPlayer(transform.position, 150f) != null;
            foreach (var renderer in _visual) if (renderer != null && renderer.enabled != near) renderer.enabled = near;
            _slam.SetVisible(near);
            // The motor stays enabled while its phase is not Idle even with no player within 150
            // m, so an action already under way is not frozen.
            bool active = near || _motor.Phase != "Idle"; if (_motor.enabled != active) _motor.enabled = active;
            _nextVisibility = Time.time + 0.25f;
        }
        // Destroyed rocks compare equal to null, so purging them frees slots under the two-rock
        // cap in Shoot.
        _rocks.RemoveAll(r => r == null);
        if (Time.time >= _report) { Message("Estado=" + _motor.Phase + ";pos=" + transform.position + ";andou=" + _motor.DistanceWalked.ToString("F1") + "m;vida=" + current); _report = Time.time + 15f; }
    }

    private void Slam()
    {
        if (_body == null || !_body.Alive || _motor.Dead || CharacterManager.Instance == null) return;
        // The slam checks characters within 7 m of the feet.
        _slam.Impact(); _targets.Clear(); _hit.Clear(); CharacterManager.Instance.FindCharactersInRange(transform.position, 7f, ref _targets);
        // CanDamage is tested before _hit.Add, so only allowed targets are recorded; CanSlam is
        // tested last.
        foreach (var target in _targets) if (SummonCombat.CanDamage(_body, target, transform.position) && _hit.Add(target) && ForestCombat.CanSlam(transform.position, target.transform.position, target.CenterPosition, Global.GeneralEnvironmentMask))
        {
            Vector3 direction = target.transform.position - transform.position; direction.y = 0f;
            // Exact 36 physical, fixed impact 70, only when actually aligned and not blocked.
            target.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 36f), direction.normalized, target.CenterPosition, 45f, 1f, _body, 70f, true);
            Message("ABALO acertou " + target.Name + ":36fisico/70impacto,uma vez.");
        }
    }

    private void Strike(int step)
    {
        if (_body == null || !_body.Alive || _motor.Dead || CharacterManager.Instance == null) return;
        // The strike checks 5 m, and step selects the damage and impact from ForestCombat for that
        // combo hit.
        _slam.Chips(_hand.position, transform.forward); _targets.Clear(); _hit.Clear(); CharacterManager.Instance.FindCharactersInRange(transform.position, 5f, ref _targets);
        foreach (var target in _targets) if (SummonCombat.CanDamage(_body, target, transform.position) && _hit.Add(target) && ForestCombat.CanStrike(transform.position, transform.forward, target.transform.position, target.CenterPosition, Global.GeneralEnvironmentMask))
        {
            Vector3 direction = target.transform.position - transform.position; direction.y = 0f;
            // Apply returns whether the hit was blocked, which only changes the logged wording.
            bool blocked = CodexCombat.PhysicalContactHit.Apply(this, _body, target, ForestCombat.StrikeDamage(step), direction.normalized, ForestCombat.StrikeImpact(step), true);
            Message("COMBO golpe" + step + (blocked ? " BLOQUEADO por " : " acertou ") + target.Name + ":" + ForestCombat.StrikeDamage(step) + "fisico/" + ForestCombat.StrikeImpact(step) + "impacto,uma vez.");
        }
    }

    private void Shoot(Vector3 aim)
    {
        // No more than two rocks from this enemy may be in flight at once.
        if (_body == null || !_body.Alive || _motor.Dead || _rocks.Count >= 2) return;
        // Spawned 0.4 m ahead of the hand anchor.
        var rock = new GameObject("Colosso_Pedrada").AddComponent<ForestRock>(); rock.transform.position = _hand.position + transform.forward * 0.4f; _rocks.Add(rock);
        rock.Victim = IsVictim; rock.Hit = RockHit; rock.Paused = Paused; rock.Visible = () => NearestPlayer(rock.transform.position, 150f) != null;
        // Only colliders on the Hitbox layer count as targets for the rock.
        rock.Initialize(aim, Global.GeneralEnvironmentMask, 1 << LayerMask.NameToLayer("Hitbox"));
        Message("ROCHA lancada:28fisico/32impacto,arco balistico8m/s,22m.");
    }
    private bool IsVictim(Collider col)
    {
        // A collider with no Hitbox parent passes a null character to CanDamage.
        var hitbox = col.GetComponentInParent<Hitbox>(); var character = hitbox == null ? null : hitbox.OwnerChar;
        return SummonCombat.CanDamage(_body, character, transform.position);
    }
    private void RockHit(Collider col, Vector3 point)
    {
        if (_body == null || !_body.Alive || _motor.Dead || !IsVictim(col)) return;
        Character target = col.GetComponentInParent<Hitbox>().OwnerChar;
        target.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 28f), (target.CenterPosition - transform.position).normalized, point, 45f, 1f, _body, 32f, true);
        Message("ROCHA acertou " + target.Name + ":28fisico/32impacto,uma vez.");
    }

    private void Heal(float amount)
    {
        // Healing stops at the colossus's Health (1400 in the Vale); the new value comes from
        // ForestCombat.HealedHealth, capped there too.
        if (_body == null || !_body.Alive || _motor.Dead || _body.Stats.CurrentHealth >= Health) return;
        // The healed value is capped again at Health, whatever HealedHealth returns.
        _body.Stats.SetHealth(Mathf.Min(ForestCombat.HealedHealth(_body.Stats.CurrentHealth, amount), Health));
        _slam.Regenerate(); Message("REGENERACAO:2vida,fora do combate e parado;vida=" + _body.Stats.CurrentHealth);
    }
    /// <summary>
    /// Reached from OnDeath, from OnDestroy, and from Update on every frame while the body is not
    /// alive, so it can run repeatedly.
    /// </summary>
    private void Dead()
    {
        if (_motor != null) _motor.Kill(); if (_slam != null) _slam.Hide();
        foreach (var rock in _rocks) if (rock != null) Destroy(rock.gameObject);
        _rocks.Clear();
    }
    private void LateUpdate()
    {
        if (_body == null || _motor == null) return;
        // The motor moves this object; the native body is then moved to the same pose each frame.
        _body.transform.SetPositionAndRotation(transform.position, transform.rotation);
        foreach (var rb in _rigidbodies) if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }
        // The emitter collider is skipped here because its enabled state follows death below.
        foreach (var col in _nativeColliders) if (col != null && col != _emitterCollider) col.enabled = false;
        // After death the receiver, lock point and emitter are switched off, so the body stops
        // taking hits and cannot be targeted.
        if (_receiver != null) _receiver.gameObject.SetActive(!_motor.Dead);
        if (_locking != null) _locking.enabled = !_motor.Dead;
        if (_emitterCollider != null) _emitterCollider.enabled = !_motor.Dead;
    }
    private void OnDestroy()
    {
        if (_body != null) _body.OnDeath -= Dead;
        Dead();
    }
}

/// <summary>Private rock; only valid cast in 150m upon the native hitbox layer.</summary>
public sealed class ForestRock : MonoBehaviour
{
    /// <summary>
    /// Speed is horizontal metres per second, Gravity is the downward acceleration, Radius is used
    /// for the overlap and sweep tests, and Range caps horizontal travel in metres.
    /// </summary>
    public const float Speed = 8f, Gravity = 4f, Radius = 0.28f, Range = 22f;
    public Func<Collider, bool> Victim;
    public Action<Collider, Vector3> Hit;
    public Func<bool> Paused, Visible;
    private int _environment, _targets;
    private float _age;
    public float Travelled { get; private set; }
    public bool Finished { get; private set; }
    public Vector3 Velocity { get; private set; }
    private Mesh _mesh;
    private Material _material;
    private MeshRenderer _renderer;
    public void Initialize(Vector3 aim, int environment, int targets)
    {
        // Flight time is horizontal distance over Speed, and the upward velocity solves delta.y =
        // vy·t − ½·g·t². For example, a target 16 m away and 2 m lower gives t = 2 and vy = −1 + 4
        // = 3.
        Vector3 delta = aim - transform.position, horizontal = delta; horizontal.y = 0f;
        // Rejects aims closer than 0.1 m horizontally, where the flight time would be near zero.
        if (horizontal.magnitude < 0.1f) throw new ArgumentException("Rock aim has no horizontal direction");
        float time = horizontal.magnitude / Speed;
        Velocity = horizontal.normalized * Speed + Vector3.up * (delta.y / time + Gravity * time * 0.5f);
        _environment = environment; _targets = targets;
        var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere); visual.name = "Rocha_Visual"; visual.transform.SetParent(transform, false);
        // The primitive's collider is removed, so only FindCollision detects contact.
        var primitiveCollider = visual.GetComponent<Collider>(); primitiveCollider.enabled = false; Destroy(primitiveCollider);
        // The shared sphere mesh is copied before the vertices are scaled by noise, roughly 0.84
        // to 1.09 times their radius.
        var filter = visual.GetComponent<MeshFilter>(); _mesh = Instantiate(filter.sharedMesh); _mesh.name = "Rocha_Irregular_Privada";
        var vertices = _mesh.vertices; for (int i = 0; i < vertices.Length; i++) vertices[i] *= 0.84f + 0.25f * Mathf.PerlinNoise(vertices[i].x * 7f + 3f, vertices[i].z * 9f + vertices[i].y * 4f + 8f);
        _mesh.vertices = vertices; _mesh.RecalculateNormals(); _mesh.RecalculateBounds(); filter.sharedMesh = _mesh;
        visual.transform.localScale = Vector3.one * 0.5f; _material = new Material(Shader.Find("Standard")) { color = new Color(0.36f, 0.4f, 0.25f) };
        _material.SetFloat("_Glossiness", 0.08f); _renderer = visual.GetComponent<MeshRenderer>(); _renderer.sharedMaterial = _material; _renderer.shadowCastingMode = ShadowCastingMode.Off;
    }
    private void Update()
    {
        if (Finished) return;
        // Visibility is refreshed even while paused.
        if (_renderer != null) _renderer.enabled = Visible == null || Visible();
        if (Paused != null && Paused()) return;
        float remaining = Mathf.Min(Time.deltaTime, 0.25f);
        // Frame time is capped at 0.25 s and split into sub-steps of at most 0.025 s; 0.1 s gives
        // four steps. Each step is also cut to the time left before Range is reached.
        for (int steps = Mathf.Max(1, Mathf.CeilToInt(remaining / 0.025f)), step = 0; step < steps && !Finished; step++) Step(Mathf.Min(remaining / steps, (Range - Travelled) / Speed));
    }
    private void Step(float dt)
    {
        _age += dt;
        // Exact displacement under constant gravity over dt, so fewer sub-steps still trace the
        // same arc.
        Vector3 travel = Velocity * dt - Vector3.up * (0.5f * Gravity * dt * dt); Collider collider; Vector3 point;
        if (FindCollision(transform.position, travel.normalized, travel.magnitude, _environment, _targets, Victim, out collider, out point))
        {
            Finished = true;
            // Only accepted victims trigger Hit; environment contact just destroys the rock.
            if (collider != null && Victim != null && Victim(collider)) { Action<Collider, Vector3> valid = Hit; if (valid != null) valid(collider, point); }
            Destroy(gameObject); return;
        }
        // Travelled grows with horizontal speed only, so Range measures ground distance, not arc
        // length.
        transform.position += travel; Velocity -= Vector3.up * (Gravity * dt); Travelled += Speed * dt;
        transform.Rotate(130f * dt, 70f * dt, 30f * dt);
        // A rock also ends after 4 seconds of unpaused flight, even if it is still short of Range.
        if (Travelled >= Range || _age >= 4f) { Finished = true; Destroy(gameObject); }
    }
    public static bool FindCollision(Vector3 start, Vector3 direction, float length, int environment, int targets, Func<Collider, bool> victim, out Collider collider, out Vector3 point)
    {
        // best starts just past the sweep length, so any hit inside the sweep replaces it.
        collider = null; point = start; float best = length + 0.001f;
        Collider[] existing = Physics.OverlapSphere(start, Radius, environment | targets, QueryTriggerInteraction.Collide);
        // Rocks already overlapping at the start stop at once, with solid environment checked
        // before victims and point left at start.
        foreach (var current in existing) if (!current.isTrigger && (environment & (1 << current.gameObject.layer)) != 0) { collider = current; return true; }
        foreach (var current in existing) { if (victim != null && victim(current)) { collider = current; return true; } }
        var hits = Physics.SphereCastAll(start, Radius, direction, length, environment | targets, QueryTriggerInteraction.Collide);
        // Keeps the nearest hit that is either solid environment or an accepted victim;
        // environment triggers are ignored.
        foreach (var hit in hits) if (((!hit.collider.isTrigger && (environment & (1 << hit.collider.gameObject.layer)) != 0) || victim != null && victim(hit.collider)) && hit.distance < best)
        { best = hit.distance; collider = hit.collider; point = hit.point; }
        return collider != null;
    }
    /// <summary>
    /// Releases the per-rock mesh copy and material created in Initialize.
    /// </summary>
    private void OnDestroy() { if (_mesh != null) Destroy(_mesh); if (_material != null) Destroy(_material); }
}
}
