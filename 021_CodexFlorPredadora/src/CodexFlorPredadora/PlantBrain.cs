/*
 * Runs a stationary plant enemy. PlantBrain is a time-driven state machine. From Idle it starts a
 * tendril whip when the target is within melee range and a seed volley otherwise. Each attack
 * opens with a warning phase and ends in a cooldown, and an engagement allows at most one
 * follow-up whip. PlantEnemy steps the brain every frame from its own game clock, passing the
 * nearest valid target's distance and a sight-and-facing test. It applies contact damage during
 * Whip and moves the three seeds it spawns when a Volley begins. HiddenPlantReceiver keeps every
 * renderer under its object switched off.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace CodexFlorPredadora
{
    /// <summary>
    /// Dead is terminal: once entered, Step returns it unchanged.
    /// </summary>
    internal enum PlantPhase { Idle, WhipWarning, Whip, Recover, SeedWarning, Volley, Cooldown, Dead }

    internal sealed class PlantBrain
    {
        /// <summary>
        /// MeleeRange is the unscaled reach. Each brain scales it into meleeRange, while
        /// InContactCone compares against this raw value.
        /// </summary>
        internal const float Health = 260f, DetectRange = 30f, MeleeRange = 4.4f, SeedSpeed = 18f, SeedRange = 30f;
        private readonly float meleeRange;
        internal float Started { get; private set; }
        internal float Deadline { get; private set; }
        internal int Combo { get; private set; }
        /// <summary>
        /// PlantEnemy reads Started and Deadline to compute each phase's 0..1 pose progress.
        /// </summary>
        private void Begin(PlantPhase phase, float time, float duration) { Phase = phase; Started = time; Deadline = time + duration; }

        internal const float ContactDamage = 24f, ContactImpact = 20f, SeedDamage = 16f, SeedImpact = 8f;
        internal PlantBrain() : this(1f) { }
        internal PlantBrain(float scale)
        {
            // Rejects NaN, infinite, zero and negative scales, so meleeRange is always a positive
            // finite distance.
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f) throw new ArgumentOutOfRangeException("scale");
            meleeRange = MeleeRange * scale;
        }
        internal PlantPhase Phase { get; private set; }
        internal PlantPhase Step(float time, bool alive, bool visible, float distance)
        {
            // Death is checked first and overrides any phase, including a pending warning.
            if (!alive) { Begin(PlantPhase.Dead, time, 0f); return Phase; }
            if (Phase == PlantPhase.Dead) return Phase;
            // Losing sight during either warning aborts into a 0.8 s cooldown, so Whip or Volley
            // is never reached that time.
            if ((Phase == PlantPhase.WhipWarning || Phase == PlantPhase.SeedWarning) && !visible) { Begin(PlantPhase.Cooldown, time, .8f); return Phase; }
            switch (Phase)
            {
                case PlantPhase.Idle:
                    // Combo resets for each new engagement. With scale 1 (meleeRange 4.4),
                    // distance 3 gives WhipWarning for 0.65 s, distance 10 gives SeedWarning for
                    // 0.95 s, and distance 31 stays Idle.
                    if (visible && distance <= DetectRange) { Combo = 0; Begin(distance <= meleeRange ? PlantPhase.WhipWarning : PlantPhase.SeedWarning, time, distance <= meleeRange ? .65f : .95f); }
                    break;
                // A phase changes only on the first Step at or after its deadline, so it lasts its
                // duration plus up to one frame.
                case PlantPhase.WhipWarning: if (time >= Deadline) Begin(PlantPhase.Whip, time, .28f); break;
                case PlantPhase.Whip: if (time >= Deadline) Begin(PlantPhase.Recover, time, .40f); break;
                case PlantPhase.Recover:
                    if (time >= Deadline)
                    {
                        // Allows one follow-up whip with a 0.4 s warning and 1 unit of extra
                        // reach. The next Recover sees Combo 1 and goes to the 2.2 s cooldown.
                        if (Combo == 0 && visible && distance <= meleeRange + 1f) { Combo = 1; Begin(PlantPhase.WhipWarning, time, .4f); }
                        else Begin(PlantPhase.Cooldown, time, 2.2f);
                    }
                    break;
                case PlantPhase.SeedWarning: if (time >= Deadline) Begin(PlantPhase.Volley, time, .30f); break;
                case PlantPhase.Volley: if (time >= Deadline) Begin(PlantPhase.Cooldown, time, 2.8f); break;
                case PlantPhase.Cooldown: if (time >= Deadline) Begin(PlantPhase.Idle, time, 0f); break;
            }
            return Phase;
        }

        /// <summary>
        /// Returns where P projects onto segment A→B, clamped to 0..1; P=(5,1,0), A=(0,0,0),
        /// B=(10,0,0) gives 50/100 = 0.5. A segment shorter than about 0.001 returns 0.
        /// </summary>
        internal static float SegmentFraction(float px, float py, float pz, float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float denom = dx * dx + dy * dy + dz * dz;
            return denom < 0.000001f ? 0f : Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / denom));
        }
        /// <summary>
        /// A dot of at least 0.866 is a cone about 30 degrees either side of the tendril direction.
        /// </summary>
        internal static bool InContactCone(float distance, float dot) { return distance <= MeleeRange && dot >= .866f; }
        /// <summary>
        /// Dividing distance by scale is the same as scaling MeleeRange: at scale 2, a target 8
        /// away tests as 4 and passes against 4.4.
        /// </summary>
        internal static bool InScaledContactCone(float distance, float dot, float scale) { return InContactCone(distance / scale, dot); }
    }

    /// <summary>
    /// Refreshes its renderer list, inactive children included, every 0.15 s of unscaled time, so
    /// renderers added later are also disabled each LateUpdate.
    /// </summary>
    internal sealed class HiddenPlantReceiver : MonoBehaviour
    {
        private readonly List<Renderer> renderers = new List<Renderer>();
        private float next;
        private void LateUpdate()
        {
            if (Time.unscaledTime >= next) { GetComponentsInChildren(true, this.renderers); next = Time.unscaledTime + 0.15f; }
            foreach (Renderer renderer in this.renderers) if (renderer != null) renderer.enabled = false;
        }
    }

    /// <summary>
    /// Replaces a native Character's AI, movement and colliders with plant behaviour and pins it to
    /// a fixed anchor. Initialize must complete before Update or LateUpdate do anything.
    /// </summary>
    internal sealed class PlantEnemy : MonoBehaviour
    {
        private Character body; private PlantVisual visual; private PlantBrain brain = new PlantBrain(); private Vector3 anchor;
        /// <summary>
        /// hit holds characters already struck in the current Whip, so each is damaged at most once
        /// per whip; prior lets Update detect phase changes.
        /// </summary>
        private readonly HashSet<Character> hit = new HashSet<Character>(); private PlantPhase prior; private StatusEffect poison;
        private List<Character> targets = new List<Character>();
        private readonly List<Shot> shots = new List<Shot>();
        private sealed class Shot { internal Vector3 Position, Direction; internal float Travel; internal GameObject Visual; }
        /// <summary>
        /// receivers gathers every collider Initialize adds, so Die can disable them together.
        /// clock and nextTargets run on game time, nextVisibility on unscaled time.
        /// </summary>
        private readonly List<Collider> receivers = new List<Collider>(); private float clock, nextTargets, nextVisibility; private bool ready, dead;
        internal void Initialize(Character native, PlantVisual model, Vector3 floor)
        {
            this.body = native; this.visual = model; this.anchor = floor + Vector3.up * 0.08f;
            // Rebuilt with the model's scale so melee reach matches the visual size.
            this.brain = new PlantBrain(model.Scale);
            CharacterAI ai = body.GetComponent<CharacterAI>(); if (ai != null) ai.enabled = false;
            UnityEngine.AI.NavMeshAgent agent = body.GetComponent<UnityEngine.AI.NavMeshAgent>(); if (agent != null) agent.enabled = false;
            CharacterControl control = body.GetComponent<CharacterControl>(); if (control != null) control.enabled = false;
            body.Animator.applyRootMotion = false;
            if (body.CharacterController != null) body.CharacterController.enabled = false;
            // All native colliders are switched off and rigidbodies frozen. Two Hitbox children
            // replace them: a capsule over the stem and a sphere at head height, both made solid
            // by Solidify.
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody rigid in body.GetComponentsInChildren<Rigidbody>(true)) { rigid.isKinematic = true; rigid.useGravity = false; }
            int layer = LayerMask.NameToLayer("Hitbox"); if (layer < 0) throw new InvalidOperationException("Camada Hitbox ausente");
            List<Hitbox> boxes = new List<Hitbox>();
            for (int i = 0; i < 2; i++)
            {
                GameObject child = new GameObject("Flor_Receptor_" + i); child.transform.SetParent(body.transform, false); child.layer = layer;
                if (i == 0) { CapsuleCollider cap = child.AddComponent<CapsuleCollider>(); cap.center = Vector3.up * (0.85f * visual.Scale); cap.radius = 0.58f * visual.Scale; cap.height = 1.7f * visual.Scale; CodexCombat.SummonInterop.Solidify(body, cap); receivers.Add(cap); }
                else { SphereCollider sphere = child.AddComponent<SphereCollider>(); sphere.center = Vector3.up * (2.32f * visual.Scale); sphere.radius = 1.05f * visual.Scale; CodexCombat.SummonInterop.Solidify(body, sphere); receivers.Add(sphere); }
                Hitbox box = child.AddComponent<Hitbox>(); box.OwnerChar = body; box.Melee = true; box.Ranged = true; boxes.Add(box);
            }
            // The new boxes overwrite the character's private hitbox array; a missing field throws
            // before ready is set.
            System.Reflection.FieldInfo hitboxes = typeof(Character).GetField("m_hitboxes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (hitboxes == null) throw new System.MissingFieldException("Character.m_hitboxes");
            hitboxes.SetValue(body, boxes.ToArray());
            int pointLayer = LayerMask.NameToLayer("LockingPoints");
            if (pointLayer < 0 || (Global.LockingPointsMask & (1 << pointLayer)) == 0) throw new System.InvalidOperationException("Mira nativa LockingPoints ausente");
            // The TAB target sits at the same height as the head sphere, 2.32 times the scale.
            GameObject point = new GameObject("Flor_Mira_TAB"); point.transform.SetParent(body.transform, false); point.transform.localPosition = Vector3.up * (2.32f * visual.Scale); point.layer = pointLayer;
            SphereCollider tab = point.AddComponent<SphereCollider>(); tab.radius = 0.18f * visual.Scale; tab.isTrigger = true; receivers.Add(tab);
            LockingPoint lockingPoint = point.AddComponent<LockingPoint>(); lockingPoint.OwnerChar = body; lockingPoint.HideFlare = false;
            // The emitter trigger joins receivers so death also disables detection.
            receivers.Add(CodexCombat.SummonInterop.EnsureEmitter(body));
            // A missing prefab leaves poison null, and PoisonOnHit then skips adding the effect.
            poison = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Poisoned"); if (poison == null) Plugin.Instance.Message("AVISO:Poisoned ausente;ataques causam dano mas sem veneno.");
            // ready is set last, so an exception above leaves Update and LateUpdate inert.
            body.OnDeath += Die; ready = true;
        }
        private void Update()
        {
            // Die runs from both OnDeath and this check; its dead flag turns the second call into
            // a no-op.
            if (!ready || body == null || visual == null) return; if (!body.Alive) Die();
            // Uses unscaled time so the visual keeps updating during loading and pauses, showing
            // while Plugin.Nearest returns a result within 150.
            if (Time.unscaledTime >= nextVisibility) { visual.Visible(Plugin.Nearest(anchor, 150f) != null); nextVisibility = Time.unscaledTime + .25f; }
            if (NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayPaused) return;
            // clock advances only while the level is loaded and unpaused, so phase deadlines
            // freeze during pauses.
            clock += Time.deltaTime;
            if (dead) { visual.Pose(PlantPhase.Dead, 0f, 0, clock); return; }
            // Refreshed every 0.2 s of game time within 33 units, just beyond DetectRange; Valid
            // filters out stale entries between refreshes.
            if (clock >= nextTargets) { targets.Clear(); CharacterManager.Instance.FindCharactersInRange(anchor, 33f, ref targets); nextTargets = clock + .2f; }
            Character target = null; float distance = float.MaxValue;
            foreach (Character candidate in targets) if (Valid(candidate)) { float value = (candidate.CenterPosition - anchor).magnitude; if (value < distance) { target = candidate; distance = value; } }
            // Sight holds when the environment clip from the muzzle reaches within 0.05 of the
            // target's centre.
            bool line = target != null && Clip(visual.Muzzle, target.CenterPosition - visual.Muzzle, false) >= (target.CenterPosition - visual.Muzzle).magnitude - .05f;
            // Facing is frozen during Whip, Recover and Volley, so an attack keeps the direction
            // it started with.
            if (target != null && brain.Phase != PlantPhase.Whip && brain.Phase != PlantPhase.Recover && brain.Phase != PlantPhase.Volley) visual.Face(target.CenterPosition - anchor, Time.deltaTime);
            // Sight also needs the head within 35 degrees of the horizontal bearing; a target
            // within 0.1 horizontally passes.
            if (target != null) { Vector3 bearing = target.CenterPosition - visual.Muzzle; bearing.y = 0f; line = line && (bearing.sqrMagnitude < 0.01f || Vector3.Angle(visual.Head.forward, bearing) < 35f); }
            // With no target, distance stays float.MaxValue, so Idle never starts an attack.
            PlantPhase phase = brain.Step(clock, true, line, distance);
            // Entering Whip clears hit. Entering Volley fires three seeds at -8, 0 and +8 degrees
            // of yaw around the aim, and fires none if the target is gone.
            if (phase != prior) { if (phase == PlantPhase.Whip) hit.Clear(); if (phase == PlantPhase.Volley && target != null) { Vector3 forward = (target.CenterPosition - visual.Muzzle).normalized; for (int i = -1; i <= 1; i++) { Vector3 direction = Quaternion.Euler(0f, i * 8f, 0f) * forward; shots.Add(new Shot { Position = visual.Muzzle, Direction = direction, Visual = visual.Seed(visual.Muzzle) }); } } prior = phase; }
            // A Whip started at 10.0 with deadline 10.28 gives t = 0.5 at clock 10.14. The 0.001
            // floor guards zero-length phases such as Idle.
            float t = Mathf.Clamp01((clock - brain.Started) / Mathf.Max(.001f, brain.Deadline - brain.Started));
            visual.Pose(phase, t, brain.Combo, clock);
            if (phase == PlantPhase.Whip) Contact();
            Projectiles();
        }
        private static bool Valid(Character target) { return CodexCombat.SummonInterop.IsPlayerSide(target); }
        private void Contact()
        {
            foreach (Character target in targets)
            {
                if (!Valid(target) || hit.Contains(target)) continue;
                Vector3 radial = target.CenterPosition - visual.transform.position; radial.y = 0f;
                // Coarse reach gate: the tendril's reach plus a 0.4×scale margin, measured
                // horizontally from the visual.
                if (radial.magnitude > visual.TendrilReach(brain.Combo) + .4f * visual.Scale) continue;
                float dot = Vector3.Dot(visual.TendrilDirection(brain.Combo), radial.normalized);
                if (!PlantBrain.InScaledContactCone(radial.magnitude, dot, visual.Scale)) continue;
                Vector3 mouth = anchor + Vector3.up * (.9f * visual.Scale); Vector3 torso = target.CenterPosition - mouth;
                // Skips targets whose line from the plant's mouth height is cut by the
                // environment.
                if (Clip(mouth, torso, false) < torso.magnitude - .05f) continue;
                // Marked before damage, so the target can't be struck again during this Whip.
                hit.Add(target);
                bool blocked = CodexCombat.PhysicalContactHit.Apply(this, body, target, PlantBrain.ContactDamage, radial.normalized, PlantBrain.ContactImpact, true);
                // Poison is applied only when the hit was not blocked.
                CodexSwamp.PoisonOnHit.Apply(body, target, poison, blocked);
                if (Plugin.Instance.Detailed.Value) Plugin.Instance.Message("Tentaculo " + brain.Combo + (blocked ? " BLOQUEADO" : " ACERTO") + " em " + target.Name);
            }
        }
        /// <summary>
        /// Each frame a seed moves SeedSpeed×dt, capped by its remaining range; dt 0.02 gives 0.36.
        /// The loop runs backwards so RemoveAt doesn't skip the next shot.
        /// </summary>
        private void Projectiles()
        {
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                Shot shot = shots[i];
                float remaining = Mathf.Min(PlantBrain.SeedSpeed * Time.deltaTime, PlantBrain.SeedRange - shot.Travel);
                Vector3 delta = shot.Direction * remaining;
                float travel = Clip(shot.Position, delta, true);
                Vector3 end = shot.Position + shot.Direction * travel;
                Character target = null; float best = 2f;
                foreach (Character candidate in targets)
                {
                    if (!Valid(candidate)) continue;
                    Vector3 position = candidate.CenterPosition; float fraction = PlantBrain.SegmentFraction(position.x, position.y, position.z, shot.Position.x, shot.Position.y, shot.Position.z, end.x, end.y, end.z);
                    Vector3 direct = position - shot.Position;
                    // best starts at 2, above any fraction, so the first qualifying candidate is
                    // taken. A smaller fraction means an earlier point on the path, and the
                    // candidate must be within 0.55 of the path with a clear line from the shot.
                    if ((position - Vector3.Lerp(shot.Position, end, fraction)).sqrMagnitude < .55f * .55f && fraction < best && Clip(shot.Position, direct, false) >= direct.magnitude - .02f) { best = fraction; target = candidate; }
                }
                if (target != null)
                {
                    // Seeds deal Decay damage straight through ReceiveHit, with no block check.
                    target.ReceiveHit(null, new DamageList(DamageType.Types.Decay, PlantBrain.SeedDamage), shot.Direction, target.CenterPosition, 45f, 1f, body, PlantBrain.SeedImpact, true);
                    CodexSwamp.PoisonOnHit.Apply(body, target, poison, false);
                    if (Plugin.Instance.Detailed.Value) Plugin.Instance.Message("Semente ACERTO em " + target.Name + ";Decay16/Poisoned direto100%;nao bloqueavel/imunidade nativa respeitada.");
                }
                shot.Travel += travel; shot.Position = end;
                // A seed is removed when it hits, when the environment shortens its step, or when
                // it reaches SeedRange. At Travel 29.9 the step is capped to 0.1, and the seed is
                // then removed.
                if (target != null || travel < remaining - .001f || shot.Travel >= PlantBrain.SeedRange - .001f)
                {
                    if (shot.Visual != null) UnityEngine.Object.Destroy(shot.Visual);
                    shots.RemoveAt(i);
                }
                else if (shot.Visual != null) { shot.Visual.transform.position = end; shot.Visual.transform.rotation = Quaternion.LookRotation(shot.Direction); }
            }
        }
        /// <summary>
        /// Returns how far along the segment the environment allows, using a 0.1 sphere when swept.
        /// Hits on the plant's own objects or on any Character are ignored, and a near-zero segment
        /// returns its own length.
        /// </summary>
        private float Clip(Vector3 start, Vector3 segment, bool swept)
        {
            float length = segment.magnitude; if (length < 0.00001f) return length;
            RaycastHit[] hits = swept ? Physics.SphereCastAll(start, .1f, segment / length, length, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(start, segment / length, length, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit ray in hits) if (ray.collider != null && !ray.collider.transform.IsChildOf(transform) && !ray.collider.transform.IsChildOf(visual.transform) && ray.collider.GetComponentInParent<Character>() == null) length = Mathf.Min(length, ray.distance);
            return length;
        }
        private void Die()
        {
            // Steps the brain with alive false so it enters the terminal Dead phase.
            if (dead) return; dead = true; brain.Step(clock, false, false, 0f);
            visual.Die(); foreach (Collider collider in receivers) if (collider != null) collider.enabled = false;
            foreach (Shot shot in shots) if (shot.Visual != null) UnityEngine.Object.Destroy(shot.Visual); shots.Clear();
            Plugin.Instance.Message("MORTA por dano nativo;ataques/projeteis cancelados,sem drop;F10 perto recria somente a flor.");
        }
        private void LateUpdate()
        {
            if (this.ready && this.body != null)
            {
                // Runs after movement each frame and resets the body to the anchor, so nothing
                // displaces the plant.
                this.body.transform.position = this.anchor;
            }
        }
        /// <summary>
        /// Unsubscribes from OnDeath, destroys in-flight seed visuals and removes the plant visual
        /// along with this component.
        /// </summary>
        private void OnDestroy()
        {
            if (body != null) body.OnDeath -= Die;
            foreach (Shot shot in shots) if (shot.Visual != null) UnityEngine.Object.Destroy(shot.Visual);
            shots.Clear();
            if (visual != null) UnityEngine.Object.Destroy(visual.gameObject);
        }
    }
}
