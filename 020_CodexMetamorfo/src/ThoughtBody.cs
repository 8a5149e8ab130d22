/*
 * Spawns a temporary, unequipped copy of the owner's character at a given spot and, once the game
 * has finished initializing it, turns it into a motionless, lying-down target that enemies can
 * detect and hit. Two static maps link each spawned body to its controller and each body's stats
 * to the owner, so Harmony patches can recognise the body and mitigate its damage with the owner's
 * stats. ThoughtCombat supplies the target filter and damage helpers for the controller's two
 * attacks. The constructor runs first, TryReady is polled until it returns true, HideNative is
 * called every frame, and Dispose undoes the registrations and destroys the body.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using SideLoader.Model;
using UnityEngine;

namespace CodexMetamorfo
{
    internal sealed class ThoughtBody : IDisposable
    {
        /// <summary>
        /// Keyed by spawned body; ThoughtDirectHit and ThoughtCombat.Enemy look here to tell a body
        /// from any other character. Entries are added in the constructor and removed in Dispose.
        /// </summary>
        internal static readonly Dictionary<Character, ThoughtController> Owners = new Dictionary<Character, ThoughtController>();
        /// <summary>
        /// Keyed by the body's stats and filled in TryReady; the GetMitigatedDamage prefix below
        /// uses it to mitigate damage with the owner's stats instead.
        /// </summary>
        internal static readonly Dictionary<CharacterStats, Character> Defenders = new Dictionary<CharacterStats, Character>();
        internal Character Body { get; private set; }
        /// <summary>
        /// Kept so Dispose can unregister the template that was applied for this body.
        /// </summary>
        private readonly SL_Character template;
        /// <summary>
        /// Set by the template's OnSpawn callback; TryReady waits until Body equals it.
        /// </summary>
        private Character applied;
        private CharacterStats defenderStats;
        /// <summary>
        /// Renderer cache refreshed at most every half second of unscaled time by HideNative.
        /// </summary>
        private Renderer[] nativeRenderers = new Renderer[0];
        private float nextRenderers;
        private bool ready, disposed;

        internal ThoughtBody(ThoughtController controller, Character owner, Vector3 position)
        {
            // A GUID in the UID gives each spawn its own template. The -1 equipment IDs leave it
            // unequipped, and health equals the owner's current max health with no regen,
            // protection, barrier or resistances.
            template = new SL_Character
            {
                UID = "codex.thought.body." + Guid.NewGuid().ToString("N"),
                Name = "Corpo em concentracao",
                SaveType = CharSaveType.Temporary,
                SceneToSpawn = "",
                DestroyOnDeath = false,
                StartingPose = Character.SpellCastType.Bed,
                Scale = Vector3.one,
                StartSheathed = true,
                Faction = owner.Faction,
                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = owner.VisualData.Gender,
                    HairColorIndex = owner.VisualData.HairColorIndex,
                    HairStyleIndex = owner.VisualData.HairStyleIndex,
                    HeadVariationIndex = owner.VisualData.HeadVariationIndex,
                    SkinIndex = owner.VisualData.SkinIndex
                },
                Weapon_ID = -1,
                Shield_ID = -1,
                Helmet_ID = -1,
                Chest_ID = -1,
                Boots_ID = -1,
                Backpack_ID = -1,
                Health = owner.Stats.ActiveMaxHealth,
                HealthRegen = 0f,
                Protection = 0f,
                Barrier = 0f,
                Damage_Resists = new float[9],
                LootableOnDeath = false,
                DropWeapons = false,
                DropPouchContents = false
            };
            try
            {
                // Captures the spawned instance so TryReady can confirm the template was applied
                // to this Body.
                template.OnSpawn += (Character value, string data) => applied = value;
                template.ApplyTemplate();
                Body = template.Spawn(position, null, null);
                if (Body == null) throw new InvalidOperationException("Body could not spawn");
                // Any failure disposes the partly built object, which destroys a spawned body and
                // unregisters the template, then rethrows to the caller.
                Owners.Add(Body, controller);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Returns false until the body is fully initialized, then runs the one-time setup and
        /// caches ready so later calls return true at once. Exceptions propagate to the caller,
        /// which treats them as failure.
        /// </summary>
        internal bool TryReady(Character owner)
        {
            if (ready) return true;
            if (Body == null || Body != applied || !Body.Initialized || !Body.IsLateInitDone ||
                Body.Stats == null || Body.Animator == null || Body.Visuals == null ||
                !Body.Visuals.DefaultVisualsInitialized) return false;

            defenderStats = Body.Stats;
            Defenders[defenderStats] = owner;
            // AI, navigation and control are disabled so the body never moves or acts on its own.
            CharacterAI ai = Body.GetComponent<CharacterAI>();
            if (ai != null) ai.enabled = false;
            UnityEngine.AI.NavMeshAgent agent = Body.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null) agent.enabled = false;
            CharacterControl control = Body.GetComponent<CharacterControl>();
            if (control != null) control.enabled = false;
            Body.Animator.applyRootMotion = false;
            Body.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Forcing the Bed cast with Immobilized keeps the body lying down in place.
            Body.ForceCastSpell(Character.SpellCastType.Bed, Body.gameObject,
                Character.SpellCastModifier.Immobilized, 0);

            // All native colliders and physics are switched off; the capsule added below becomes
            // the only thing hits can land on.
            foreach (Collider collider in Body.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Rigidbody rb in Body.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.useGravity = false;
                rb.isKinematic = true;
            }

            GameObject hitbox = new GameObject("PensamentoVivo_Corpo_Hitbox");
            hitbox.transform.SetParent(Body.transform, false);
            hitbox.layer = LayerMask.NameToLayer("Hitbox");
            if (hitbox.layer < 0) throw new InvalidOperationException("Native Hitbox layer missing");
            CapsuleCollider hitCollider = hitbox.AddComponent<CapsuleCollider>();
            // Height 1.6 and radius 0.4 centred 0.8 up span from the body's feet to 1.6 m above
            // them.
            hitCollider.height = 1.6f;
            hitCollider.radius = 0.4f;
            hitCollider.center = Vector3.up * 0.8f;
            Rigidbody hitRb = hitbox.AddComponent<Rigidbody>();
            hitRb.isKinematic = true;
            hitRb.useGravity = false;
            Hitbox data = hitbox.AddComponent<Hitbox>();
            data.OwnerChar = Body;
            data.Melee = data.Ranged = true;
            // Replacing the private hitbox array makes the character own only this new hitbox.
            AccessTools.Field(typeof(Character), "m_hitboxes").SetValue(Body, new[] { data });
            // The owner's own colliders must not collide with the body's hitbox.
            if (owner.CharacterController != null) Physics.IgnoreCollision(hitCollider, owner.CharacterController);
            if (owner.CharMoveBlockCollider != null) Physics.IgnoreCollision(hitCollider, owner.CharMoveBlockCollider);

            DetectabilityEmitter emitter = Body.DetectabilityEmitter;
            // A separate child emitter is created when the body has none or it sits on the root
            // object.
            if (emitter == null || emitter.transform == Body.transform)
            {
                GameObject go = new GameObject("PensamentoVivo_Corpo_Alvo");
                go.transform.SetParent(Body.transform, false);
                emitter = go.AddComponent<DetectabilityEmitter>();
                AccessTools.Field(typeof(Character), "m_detectabilityEmitter").SetValue(Body, emitter);
            }
            // Picks the lowest layer set in the detectability mask; for a mask of 0b1000 the loop
            // stops at layer 3.
            int layer = 0;
            while (layer < 32 && (Global.DetectabilityEmittersMask & (1 << layer)) == 0) layer++;
            if (layer == 32) throw new InvalidOperationException("Native detectability layer missing");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = Body;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = emitter.VisualDetectability = 100f;

            // Detection needs a trigger collider on the emitter, so a 0.8 m sphere is added when
            // none exists.
            Collider emitterCollider = emitter.GetComponent<Collider>();
            if (emitterCollider == null)
            {
                SphereCollider sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f;
                emitterCollider = sphere;
            }
            emitterCollider.isTrigger = true;
            emitterCollider.enabled = true;
            emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            // Clears every invincibility flag so the body can be targeted and damaged.
            Body.Invincible = Body.QuestInvicibility = Body.QuestNonTargetable = false;
            ready = true;
            return true;
        }

        /// <summary>
        /// Hides the body's own model every frame. The renderer list is rescanned at most twice a
        /// second to catch renderers added later: a scan at 3.2 s schedules the next for 3.7 s.
        /// </summary>
        internal void HideNative()
        {
            if (Body == null) return;
            if (Time.unscaledTime >= nextRenderers)
            {
                nativeRenderers = Body.GetComponentsInChildren<Renderer>(true);
                nextRenderers = Time.unscaledTime + .5f;
            }
            foreach (Renderer renderer in nativeRenderers)
                if (renderer != null) renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Idempotent. ReferenceEquals is used for dictionary removal because Unity's == reports
        /// destroyed objects as null, while their keys still need removing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Character character = Body;
            Body = null;
            if (!ReferenceEquals(character, null)) Owners.Remove(character);
            if (!ReferenceEquals(defenderStats, null)) Defenders.Remove(defenderStats);
            defenderStats = null;
            // The finally block unregisters the template even if destroying the body throws.
            try { if (character != null) CustomCharacters.DestroyCharacterRPC(character); }
            finally { template?.Unregister(); }
        }
    }

    internal static class ThoughtCombat
    {
        /// <summary>
        /// Rejects the owner, dead or inactive characters, spawned bodies, the owner's faction and
        /// anything the owner's targeting system cannot target.
        /// </summary>
        internal static bool Enemy(Character owner, Character target)
        {
            return target != null && target != owner && target.Alive && target.gameObject.activeInHierarchy &&
                   !ThoughtBody.Owners.ContainsKey(target) && target.Faction != owner.Faction &&
                   owner.TargetingSystem != null && owner.TargetingSystem.IsTargetable(target);
        }

        /// <summary>
        /// Deals Ethereal damage from origin towards the target's centre with no damage source
        /// object.
        /// </summary>
        internal static void Hit(Character owner, Character target, float damage, float impact, Vector3 origin)
        {
            Vector3 direction = target.CenterPosition - origin;
            // When origin is within about 3 cm of the target's centre the direction would be
            // degenerate, so the owner's facing is used.
            if (direction.sqrMagnitude < .001f) direction = owner.transform.forward;
            target.ReceiveHit(null,
                new DamageList(DamageType.Types.Ethereal, damage),
                direction.normalized, target.CenterPosition, 45f, 1f, owner, impact, true);
        }

        /// <summary>
        /// Hits each enemy whose hitbox lies within 4 m of the owner's centre, once per character,
        /// for 120 damage and 100 impact.
        /// </summary>
        internal static void Wave(ThoughtController thought)
        {
            Character owner = thought.Owner;
            HashSet<Character> targets = new HashSet<Character>();
            Collider[] colliders = Physics.OverlapSphere(owner.CenterPosition, 4f,
                1 << LayerMask.NameToLayer("Hitbox"), QueryTriggerInteraction.Collide);
            foreach (Collider collider in colliders)
            {
                Character target = collider.GetComponent<Hitbox>()?.OwnerChar;
                // The HashSet keeps a character with several hitboxes from being hit more than
                // once.
                if (!Enemy(owner, target) || !targets.Add(target)) continue;
                // Targets behind environment geometry are skipped.
                if (Physics.Linecast(owner.CenterPosition, target.CenterPosition,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) continue;
                Hit(owner, target, 120f, 100f, owner.CenterPosition);
            }
            ThoughtLight.Create(thought, false, owner.transform.position + Vector3.up * .12f, Vector3.zero);
        }

        /// <summary>
        /// Launches a light 0.65 m ahead of the owner, along the camera's forward when a camera
        /// exists, otherwise along the owner's facing.
        /// </summary>
        internal static void Lance(ThoughtController thought)
        {
            Character owner = thought.Owner;
            Camera cam = owner.CharacterCamera?.CameraScript;
            Vector3 direction = cam != null ? cam.transform.forward : owner.transform.forward;
            ThoughtLight.Create(thought, true, owner.CenterPosition + direction * .65f, direction.normalized);
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "GetMitigatedDamage")]
    internal static class ThoughtBodyDefenses
    {
        /// <summary>
        /// For a registered body, mitigates the damage list with the owner's stats and skips the
        /// original, so the body's zero resistances are never used. Any other stats, or a body
        /// whose owner is gone, runs the original.
        /// </summary>
        private static bool Prefix(CharacterStats __instance, ref DamageList __1, bool __2)
        {
            if (!ThoughtBody.Defenders.TryGetValue(__instance, out Character owner) || owner == null) return true;
            owner.Stats.GetMitigatedDamage(null, ref __1, __2);
            return false;
        }
    }
}
