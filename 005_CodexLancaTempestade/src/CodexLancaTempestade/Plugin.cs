/*
 * Adds a custom attack skill cloned from a native AttackSkill template, and uses Harmony patches
 * to hand its start, cast, end and interruption to a per-character SpearMotion component. Plugin
 * builds the skill once packs are loaded, polls for the local player to attach that component, and
 * tears everything down on destroy. SpearAttack.Release spawns a SpearProjectile that flies,
 * sweeps for walls and enemies, and deals a single hit. SpearCastFx draws flickering lines along
 * arm, torso and leg bones of a humanoid while it exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CodexLancaTempestade
{
    [BepInPlugin(Guid, "Codex - Lanca da Tempestade", "1.0.2")]
    [BepInDependency(SL.GUID, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.lanca.tempestade";
        /// <summary>
        /// Item ID of the new skill. Build refuses to run if a prefab already uses it, and Prepare
        /// and the patches match on it.
        /// </summary>
        public const int SkillId = 9106950;
        internal static ManualLogSource Log;

        private Skill prefab;
        private Harmony patches;
        private Sprite icon;
        /// <summary>
        /// Guards Build against re-entry while it runs; a set prefab stops repeated builds.
        /// </summary>
        private bool building;
        /// <summary>
        /// Instance IDs of characters whose SpearMotion binding failed, so each failure is logged
        /// once until a later bind succeeds.
        /// </summary>
        private readonly HashSet<int> rejected = new HashSet<int>();

        private void Awake()
        {
            Log = Logger;
            icon = CodexSkillIcons.SkillIcon.Load(
                Path.GetDirectoryName(Info.Location),
                SpearVisual.CreateIcon,
                Logger.LogWarning);
            patches = new Harmony(Guid);
            // Patches every type in this namespace carrying [HarmonyPatch], which covers the patch
            // classes below.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            // Lets visual code freeze while gameplay is paused; a missing level loader counts as
            // not paused.
            SpearVisual.Paused = () => NetworkLevelLoader.Instance?.IsGameplayPaused ?? false;

            // Prepare runs for each new instance of the skill and, via OnTemplateApplied, on the
            // prefab itself.
            SL_Item.AddOnInstanceStartListener(SkillId, Prepare);
            SL.OnPacksLoaded += Build;
            // Builds at once if packs were already loaded before this plugin subscribed.
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
            Log.LogMessage(
                "[LancaTempestade] 1.0.2;treinador;12body lightning arcs during cast;OverhandThrow/combat unchanged;PENDING USER");
        }

        private void Build()
        {
            // A failed build leaves prefab null, so the next OnPacksLoaded tries again.
            if (prefab != null || building) return;
            building = true;
            try
            {
                SpearClip.Build(Path.GetDirectoryName(Info.Location));
                SpearVisual.Ensure();
                // Refuses to overwrite an existing item with the same ID.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(SkillId) != null)
                    throw new InvalidOperationException("Skill ID occupied:" + SkillId);
                var template = ResourcesPrefabManager.Instance
                    .GetItemPrefab(8200310) as AttackSkill;
                if (template == null) throw new InvalidOperationException("Native template unavailable");

                // Starts from the template's serialised data, then overrides identity, text, costs
                // and requirements below.
                var sl = new SL_AttackSkill();
                sl.SerializeItem(template);
                sl.New_ItemID = SkillId;
                sl.LegacyItemID = -1;
                sl.Name = "Lanca da Tempestade";
                sl.Description =
                    "Arremessa uma lanca de raios azuis com animacao externa." +
                    "150 dano eletrico,60 impacto,alcance35m. Atinge o primeiro inimigo ou obstaculo;" +
                    "explosao apenas visual. Especial a distancia nao bloqueavel.25vigor,40s recarga. " +
                    "Nao exige arma.";
                sl.CastType = Character.SpellCastType.Special_Domination;
                sl.CastModifier = Character.SpellCastModifier.Immobilized;
                sl.CastSheatheRequired = 0;
                sl.ManaCost = sl.HealthCost = 0f;
                sl.StaminaCost = 25f;
                sl.Cooldown = 40f;
                sl.DurabilityCost = sl.DurabilityCostPercent = 0f;
                sl.RequiredItems = new SL_Skill.SkillItemReq[0];
                sl.RequiredWeaponTypes = new Weapon.WeaponType[0];
                sl.RequiredOffHandTypes = new Weapon.WeaponType[0];
                sl.RequiredWeaponTags = new string[0];
                sl.RequireImbue = false;
                sl.EffectBehaviour = EditBehaviours.Destroy;
                sl.EffectTransforms = new SL_EffectTransform[0];
                sl.StartVFX = SL_PlayVFX.VFXPrefabs.None;
                sl.OnTemplateApplied += Prepare;
                sl.ApplyTemplate();
                // The result of ApplyTemplate is read back here; anything that is not a Skill
                // counts as failure.
                prefab = sl.CurrentPrefab as Skill;
                if (prefab == null) throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage(
                    "[LancaTempestade] PRONTO:" + SkillId +
                    ";Lanca da Tempestade;Human=True;single projectile;25vigor/40s;PENDING USER");
            }
            catch (Exception error)
            {
                // Any failure is logged and swallowed; building is cleared in finally either way.
                Log.LogError("[LancaTempestade] INITFAILED:" + error);
            }
            finally
            {
                building = false;
            }
        }

        private void Prepare(Item item)
        {
            // Called for every item instance, so other IDs are ignored.
            if (item == null || item.ItemID != SkillId) return;
            ((Skill)item).StartVFX = null;
            // Sets the icon for both values of the flag argument.
            CustomItemVisuals.SetSpriteLink(item, icon, false);
            CustomItemVisuals.SetSpriteLink(item, icon, true);
            // m_staminaConsumptionType is private, so it is set through reflection on every
            // prepared instance.
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType")
                .SetValue(item, AttackSkill.StaminaConsumptionType.Cast);
        }

        private IEnumerator Learn()
        {
            // bound and boundMotion remember the last successful binding; observedCount is the
            // character count seen at that scan.
            Character bound = null;
            SpearMotion boundMotion = null;
            int observedCount = -1;
            var delay = new WaitForSeconds(3f);
            for (; ; )
            {
                var characters = CharacterManager.Instance?.Characters;
                // Rescans when nothing is bound, the component was destroyed, or the number of
                // characters changed; otherwise the loop only waits.
                if (bound == null || boundMotion == null || characters?.Count != observedCount)
                {
                    bound = null;
                    boundMotion = null;
                    // Scans only after the skill is built and loading is done. Among characters,
                    // only local players with skill knowledge and an initialised animator qualify.
                    if (prefab != null && NetworkLevelLoader.Instance != null &&
                        NetworkLevelLoader.Instance.IsOverallLoadingDone &&
                        CharacterManager.Instance?.Characters != null)
                        foreach (var target in CharacterManager.Instance.Characters.Values)
                            if (target.IsLocalPlayer && target.Inventory?.SkillKnowledge != null &&
                                target.Animator != null && target.Animator.isInitialized)
                            {
                                var motion = target.GetComponent<SpearMotion>();
                                // An existing SpearMotion is reused without calling Bind again.
                                if (motion == null)
                                    try
                                    {
                                        motion = target.gameObject.AddComponent<SpearMotion>();
                                        motion.Bind(target);
                                        rejected.Remove(target.GetInstanceID());
                                    }
                                    catch (Exception error)
                                    {
                                        // Removes a half-set-up component so the next scan tries a
                                        // fresh one.
                                        if (motion != null) Destroy(motion);
                                        // HashSet.Add returns false for a repeat, so a character
                                        // that keeps failing is warned about once.
                                        if (rejected.Add(target.GetInstanceID()))
                                            Log.LogWarning("[LancaTempestade] AVATARREJECTED:" + error.Message);
                                        continue;
                                    }
                                // If several local players match, the last one enumerated stays
                                // bound.
                                bound = target;
                                boundMotion = motion;
                            }
                    // Recorded even when nothing bound; with bound still null the next tick
                    // rescans regardless of count.
                    observedCount = characters?.Count ?? -1;
                }
                // Polls every three seconds, reusing one WaitForSeconds.
                yield return delay;
            }
        }

        private void OnDestroy()
        {
            // Stops new builds and the polling loop before tearing down components, so nothing is
            // reattached midway.
            SL.OnPacksLoaded -= Build;
            StopAllCoroutines();
            foreach (var motion in FindObjectsOfType<SpearMotion>())
            {
                motion.Cancel("shutdown");
                Destroy(motion);
            }
            foreach (var projectile in FindObjectsOfType<SpearProjectile>())
                Destroy(projectile.gameObject);
            // UnpatchAll with this Guid removes only the patches made under this ID.
            patches?.UnpatchAll(Guid);
            SpearClip.Dispose();
            SpearVisual.Release();
            CodexSkillIcons.SkillIcon.Release(icon);
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillStarted")]
    static class Started
    {
        /// <summary>
        /// Lets the original run for other skills. For this skill, it runs only when the owner has
        /// a SpearMotion whose Begin accepts the skill, and is skipped otherwise.
        /// </summary>
        static bool Prefix(Skill __instance)
        {
            return __instance.ItemID != Plugin.SkillId ||
                __instance.OwnerCharacter?.GetComponent<SpearMotion>()?.Begin(__instance) == true;
        }
    }

    [HarmonyPatch(typeof(Character), "SpellCast")]
    static class Cast
    {
        /// <summary>
        /// Skips SpellCast while the motion owns the cast, unless the motion marked the call as its
        /// own native invocation.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            var motion = __instance.GetComponent<SpearMotion>();
            return motion == null || !motion.OwnCast || motion.NativeInvocation;
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillEnded")]
    static class Ended
    {
        /// <summary>
        /// As a postfix, the native end logic has already run before the motion is told.
        /// </summary>
        static void Postfix(Skill __instance)
        {
            if (__instance.ItemID == Plugin.SkillId)
                __instance.OwnerCharacter?.GetComponent<SpearMotion>()?.EndNative(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ForceCancel")]
    static class Interrupted
    {
        /// <summary>
        /// As a prefix, the motion is cancelled before the native cancel runs.
        /// </summary>
        static void Prefix(Character __instance)
        {
            __instance.GetComponent<SpearMotion>()?.Cancel("native interruption");
        }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    static class Requirements
    {
        /// <summary>
        /// Only tightens an activation check that already passes; plain availability queries are
        /// untouched.
        /// </summary>
        static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            if (!__result || !_tryingToActivate) return;
            var motion = __instance.OwnerCharacter?.GetComponent<SpearMotion>();
            // This skill needs the motion's approval and fails when the owner has no motion. Other
            // Special_Domination skills are blocked while the motion shows its lease.
            if (__instance.ItemID == Plugin.SkillId) __result = motion?.CanBegin == true;
            else if (__instance.ActivateEffectAnimType == Character.SpellCastType.Special_Domination &&
                     motion?.HasVisibleLease == true) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "AttackInput")]
    static class AttackWhileCasting
    {
        /// <summary>
        /// While the motion's lease is visible, the original is skipped and attack input reports
        /// false.
        /// </summary>
        static bool Prefix(Character __instance, ref bool __result)
        {
            if (__instance.GetComponent<SpearMotion>()?.HasVisibleLease != true) return true;
            __result = false;
            return false;
        }
    }

    static class SpearAttack
    {
        /// <summary>
        /// Resolves a collider to the character owning its Hitbox. Returns it only if it is alive,
        /// not invincible, targetable, not a local player and not the owner; otherwise returns
        /// null.
        /// </summary>
        internal static Character Victim(Character owner, Collider collider)
        {
            var character = collider.GetComponentInParent<Hitbox>()?.OwnerChar;
            return character != null && character != owner && character.Alive && !character.Invincible &&
                   !character.IsLocalPlayer && owner.TargetingSystem != null &&
                   owner.TargetingSystem.IsTargetable(character)
                ? character : null;
        }

        internal static void Release(Character owner)
        {
            // The throw starts at the right hand, or at the body centre when the bone is missing.
            var hand = owner.Animator.GetBoneTransform(HumanBodyBones.RightHand);
            var origin = hand != null ? hand.position : owner.CenterPosition;
            RaycastHit wall;
            // If environment geometry lies between body centre and hand, only a burst is shown at
            // the wall and no projectile is spawned.
            if (Physics.Linecast(owner.CenterPosition, origin, out wall,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                SpearVisual.Burst(wall.point);
                Plugin.Log.LogMessage("[LancaTempestade] RELEASE_BLOCKED;wall between capsule and hand");
                return;
            }
            // Flattened facing. A forward pointing straight up or down normalises to zero and
            // aborts the release.
            var facing = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            if (facing.sqrMagnitude < 0.5f) return;

            var locked = owner.TargetingSystem?.LockedCharacter;
            // The lock is used only if the target is alive, not a local player and targetable. It
            // must also be within 35 m (1225 is 35 squared), less than 75 degrees off facing and
            // in clear line from the hand.
            bool tracked = locked != null && locked.Alive && !locked.IsLocalPlayer &&
                owner.TargetingSystem.IsTargetable(locked) &&
                (locked.CenterPosition - origin).sqrMagnitude <= 1225f &&
                Vector3.Angle(facing, locked.CenterPosition - origin) < 75f &&
                !Physics.Linecast(origin, locked.CenterPosition,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
            // Without a lock, it aims at a point 12 m ahead of the body centre, so a hand 0.4 m to
            // the right gives a heading turned about 2 degrees inward toward the centre line.
            var direction = ((tracked ? locked.CenterPosition : owner.CenterPosition + facing * 12f) - origin).normalized;
            // If the target point coincides with the hand, the direction is zero, so flattened
            // facing is used.
            if (direction.sqrMagnitude < 0.5f) direction = facing;
            var projectile = new GameObject("LancaTempestade_Projetil");
            projectile.transform.position = origin;
            projectile.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            projectile.AddComponent<SpearProjectile>().Bind(owner, direction);
            Plugin.Log.LogMessage("[LancaTempestade] RELEASE;150Electric/60impact;range35m;locked=" +
                tracked);
        }
    }

    public sealed class SpearProjectile : MonoBehaviour
    {
        Character owner;
        Vector3 direction;
        float distance;
        /// <summary>
        /// Seconds of unpaused flight; past 2.5 the projectile expires.
        /// </summary>
        float age;
        int mask;
        /// <summary>
        /// Set once the projectile has hit, impacted or expired; later Update, Damage and Impact
        /// calls then do nothing more.
        /// </summary>
        bool spent;

        internal void Bind(Character player, Vector3 facing)
        {
            owner = player;
            direction = facing;
            // Environment plus the Hitbox layer, so queries see both walls and character hitboxes.
            mask = Global.GeneralEnvironmentMask | LayerMask.GetMask("Hitbox");
            SpearVisual.Spear(transform, true);
        }

        void Update()
        {
            var loader = NetworkLevelLoader.Instance;
            if (spent) return;
            // Disappears without effect if the thrower is gone or dead, or a level is loading.
            if (owner == null || !owner.Alive || loader == null || !loader.IsOverallLoadingDone)
            {
                spent = true;
                Destroy(gameObject);
                return;
            }
            // Pauses freeze both age and position.
            if (loader.IsGameplayPaused) return;
            age += Time.deltaTime;
            if (age > 2.5f)
            {
                spent = true;
                Destroy(gameObject);
                return;
            }
            // Step size comes from SpearFlight given the distance travelled; a non-positive step
            // ends the flight.
            float step = SpearFlight.Step(distance, Time.deltaTime);
            if (step <= 0f)
            {
                spent = true;
                Destroy(gameObject);
                return;
            }
            // Checks the current position before moving, so anything the projectile already sits
            // in is handled first. Triggers are included; Wall rejects them, so they can only
            // count as hits.
            var overlaps = Physics.OverlapSphere(transform.position, 0.32f, mask,
                QueryTriggerInteraction.Collide);
            // Any wall in the overlap wins over characters.
            foreach (var overlap in overlaps)
                if (Wall(overlap))
                {
                    Impact(transform.position);
                    return;
                }
            // Otherwise, overlapping colliders are tried nearest first by closest point.
            Array.Sort(overlaps, (a, b) => (a.ClosestPoint(transform.position) - transform.position)
                .sqrMagnitude.CompareTo((b.ClosestPoint(transform.position) - transform.position).sqrMagnitude));
            foreach (var overlap in overlaps)
                if (Damage(overlap)) return;
            var hits = Physics.SphereCastAll(transform.position, 0.32f, direction, step, mask, QueryTriggerInteraction.Collide);
            // Sweep hits are taken by distance. At equal distance a wall sorts first, so a target
            // flush against a wall is not hit through it.
            Array.Sort(hits, (a, b) =>
            {
                int result = a.distance.CompareTo(b.distance);
                return result == 0 ? (Wall(a.collider) ? -1 : Wall(b.collider) ? 1 : 0) : result;
            });
            foreach (var hit in hits)
            {
                if (Wall(hit.collider))
                {
                    Impact(hit.point);
                    return;
                }
                if (Damage(hit.collider)) return;
            }
            // Nothing was hit within this step, so the projectile advances by it.
            transform.position += direction * step;
            distance += step;
            // The range cap matches the 35 m lock radius used in Release.
            if (distance >= 34.999f)
            {
                spent = true;
                Destroy(gameObject);
            }
        }

        bool Wall(Collider collider)
        {
            // A wall is a solid collider on an environment layer that belongs to no Character.
            return !collider.isTrigger &&
                (Global.GeneralEnvironmentMask & (1 << collider.gameObject.layer)) != 0 &&
                collider.GetComponentInParent<Character>() == null;
        }

        bool Damage(Collider collider)
        {
            // Returning true stops the caller's loop once spent.
            if (spent) return true;
            var victim = SpearAttack.Victim(owner, collider);
            // A victim with environment between it and the current position is passed over, and
            // the caller tries the next collider.
            if (victim == null || Physics.Linecast(transform.position, victim.CenterPosition,
                    Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) return false;
            spent = true;
            // One hit of 150 electric damage and 60 impact. Marking spent and destroying the
            // projectile means at most one victim is ever hit.
            victim.ReceiveHit(null, new DamageList(DamageType.Types.Electric, 150f),
                direction, victim.CenterPosition, 45f, 1f, owner, 60f, true);
            SpearVisual.Burst(victim.CenterPosition);
            Plugin.Log.LogMessage("[LancaTempestade] HIT:" + victim.Name +
                ";150Electric/60impact;no burst damage");
            Destroy(gameObject);
            return true;
        }

        void Impact(Vector3 position)
        {
            // Only the first impact shows a burst.
            if (spent) return;
            spent = true;
            SpearVisual.Burst(position);
            Plugin.Log.LogMessage("[LancaTempestade] WALL_IMPACT");
            Destroy(gameObject);
        }
    }

    public sealed class SpearCastFx : MonoBehaviour
    {
        /// <summary>
        /// Twelve bone pairs; each becomes one line drawn from the first bone to the second.
        /// </summary>
        static readonly HumanBodyBones[,] Paths =
        {
            { HumanBodyBones.RightUpperArm, HumanBodyBones.RightHand },
            { HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand },
            { HumanBodyBones.RightHand, HumanBodyBones.RightIndexProximal },
            { HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal },
            { HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftHand },
            { HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand },
            { HumanBodyBones.LeftHand, HumanBodyBones.LeftIndexProximal },
            { HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal },
            { HumanBodyBones.Chest, HumanBodyBones.Neck },
            { HumanBodyBones.Chest, HumanBodyBones.Head },
            { HumanBodyBones.Spine, HumanBodyBones.Chest },
            { HumanBodyBones.LeftFoot, HumanBodyBones.Hips }
        };
        readonly List<Transform> starts = new List<Transform>();
        readonly List<Transform> ends = new List<Transform>();
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        Animator animator;
        float age;
        /// <summary>
        /// Every bound instance; entries leave in OnDestroy.
        /// </summary>
        internal static readonly HashSet<SpearCastFx> Live = new HashSet<SpearCastFx>();

        internal static GameObject Attach(Animator animator, Transform owner)
        {
            // Returns null for missing or non-humanoid animators, since bones are looked up
            // through the humanoid mapping.
            if (animator == null || !animator.isHuman) return null;
            var root = new GameObject("Tempestade_RaiosDuranteCast");
            // Parented under owner, keeping its local pose, so it goes away when the owner is
            // destroyed.
            root.transform.SetParent(owner, false);
            // If Bind throws, the new object is destroyed and the error propagates.
            try { root.AddComponent<SpearCastFx>().Bind(animator); return root; }
            catch { Destroy(root); throw; }
        }
        void Bind(Animator source)
        {
            animator = source;
            SpearVisual.Ensure();
            for (int i = 0; i < Paths.GetLength(0); i++)
            {
                var start = source.GetBoneTransform(Paths[i, 0]);
                var end = source.GetBoneTransform(Paths[i, 1]);
                // Pairs with a missing bone are skipped, so a rig can yield fewer than twelve
                // lines.
                if (start == null || end == null) continue;
                // The first four paths, the right arm and hand, get the thicker width.
                var line = SpearVisual.Line(transform, "ArcoCorporal_" + i, 9, i < 4 ? .030f : .022f);
                line.useWorldSpace = true;
                starts.Add(start); ends.Add(end); lines.Add(line);
            }
            Live.Add(this);
            // Draws once immediately, so the lines are placed before the first LateUpdate.
            Sample(0f);
        }
        internal void Sample(float time)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (starts[i] == null || ends[i] == null || lines[i] == null) continue;
                var start = starts[i].position;
                var end = ends[i].position;
                var axis = (end - start).normalized;
                var facing = transform.parent != null ? transform.parent.forward : transform.forward;
                var camera = Camera.main;
                // Pushes the lines from the segment midpoint toward the camera by 0.14 or 0.27.
                // Without a main camera it pushes along the owner's facing instead, so they sit in
                // front of the body.
                var depth = (camera != null ? (camera.transform.position - (start + end) * .5f)
                    .normalized : facing) * (i < 4 ? .14f : .27f);
                var side = Vector3.Cross(axis, Vector3.up);
                // When the bone axis is nearly vertical, its cross with up is tiny, so world right
                // is used instead.
                if (side.sqrMagnitude < .01f) side = Vector3.Cross(axis, Vector3.right);
                side.Normalize();
                var plane = Vector3.Cross(axis, side).normalized;
                // Alpha pulses between 0.40 and 0.90, offset per line.
                float a = .65f + .25f * Mathf.Sin(time * 24f + i * 1.4f);
                lines[i].startColor = new Color(.70f, .92f, 1f, a);
                lines[i].endColor = new Color(.12f, .50f, 1f, a * .6f);
                for (int point = 0; point < 9; point++)
                {
                    // The envelope is 0 at both ends and 1 mid-line, so the endpoints stay on the
                    // bones (plus depth) while the middle jitters. At point 4, t is 0.5 and the
                    // jitter reaches its full 0.055 and 0.035 amplitudes.
                    float t = point / 8f, envelope = Mathf.Sin(t * Mathf.PI);
                    float phase = time * 45f + i * 5.2f + point * 2.7f;
                    var branch = side * (Mathf.Sin(phase) * .055f * envelope) +
                        plane * (Mathf.Cos(phase * 1.31f) * .035f * envelope);
                    lines[i].SetPosition(point, Vector3.Lerp(start, end, t) + depth + branch);
                }
            }
        }
        /// <summary>
        /// Runs after animation, so bone positions are current for this frame.
        /// </summary>
        void LateUpdate()
        {
            // Removes itself once the animator it tracks is destroyed.
            if (animator == null) { Destroy(gameObject); return; }
            if (SpearVisual.Paused?.Invoke() == true) return;
            age += Time.deltaTime;
            Sample(age);
        }

        void OnDestroy() { Live.Remove(this); }
    }
}
