/*
 * Builds a sword skill by copying an existing attack skill through SideLoader and giving it new
 * costs, requirements and an icon. It then attaches a MarkMotion component to local players so
 * that component can run the skill. Harmony patches on Skill and Character send this skill's
 * start, end, interruption and requirement checks to that component. While the component holds a
 * visible lease, the patches also block attack input and other skills of the same cast type. Build
 * runs once packs are loaded, a coroutine rescans characters every three seconds, and OnDestroy
 * removes the patches, spawned objects and shared clip and visual resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;
namespace CodexMarcaCarrasco
{
    [BepInPlugin(Guid, "Codex - Marca do Carrasco", "1.0.1")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.marca.carrasco";
        public const int SkillId = 9106970;
        /// <summary>
        /// A raw enum value; Requirements compares other skills' ActivateEffectAnimType against it
        /// to block them during a lease.
        /// </summary>
        internal const Character.SpellCastType WeaponSkillCast = (Character.SpellCastType)51;
        internal static BepInEx.Logging.ManualLogSource Log;
        Skill prefab;
        Harmony patches;
        Sprite icon;
        bool building;
        /// <summary>
        /// Instance IDs of characters whose MarkMotion binding threw, so each failure is logged
        /// once until a later bind for that character succeeds.
        /// </summary>
        readonly HashSet<int> rejected = new HashSet<int>();
        void Awake()
        {
            Log = Logger;
            icon = MarkVisual.Icon();
            patches = new Harmony(Guid);
            // Applies only the HarmonyPatch classes in this plugin's namespace, one class
            // processor per type.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            SL_Item.AddOnInstanceStartListener(SkillId, Prepare);
            SL.OnPacksLoaded += Build;
            // Packs may have loaded before the subscription above; Build's guard stops this call
            // and the event from building twice.
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
            Log.LogMessage("[MarcaCarrasco] 1.0.1;treinador;external sword mark;three delayed spectral blades;PENDING USER");
        }
        void Build()
        {
            // The flag is reset in finally, so a failed attempt can be retried on a later
            // OnPacksLoaded, while a built prefab blocks any rebuild.
            if (prefab != null || building) return; building = true;
            try {
                MarkClip.Build(Path.GetDirectoryName(Info.Location)); MarkVisual.Ensure();
                // Refuses to take an item ID already in use; the throw reaches the catch, logs
                // INITFAILED and leaves prefab null, so Learn never binds anyone.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(SkillId) != null) throw new InvalidOperationException("Skill ID occupied:" + SkillId);
                var source = ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill;
                if (source == null) throw new InvalidOperationException("Native template unavailable");
                // Serializing the native skill copies its settings as defaults, which the
                // following lines override.
                var sl = new SL_AttackSkill(); sl.SerializeItem(source);
                sl.New_ItemID = SkillId; sl.LegacyItemID = -1; sl.Name = "Marca do Carrasco";
                sl.Description = "Marca o chao sob um inimigo a ate 15m. Apos 2s, tres laminas espectrais atingem o ponto marcado em sequencia. Saia da area para escapar. Cada corte causa 35 dano etereo e 12 impacto em 1,6m.30 vigor,45s recarga. Requer espada.";
                sl.CastType = WeaponSkillCast; sl.CastModifier = Character.SpellCastModifier.Immobilized; sl.CastSheatheRequired = 0;
                sl.ManaCost = sl.HealthCost = 0f; sl.StaminaCost = 30f;
                sl.Cooldown = 45f; sl.DurabilityCost = sl.DurabilityCostPercent = 0f;
                sl.RequiredItems = new SL_Skill.SkillItemReq[0];
                sl.RequiredWeaponTypes = new[] { Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Sword_2H };
                sl.RequiredOffHandTypes = new Weapon.WeaponType[0]; sl.RequiredWeaponTags = new string[0]; sl.RequireImbue = false;
                // Destroy with an empty transform list clears the effect transforms carried over
                // from the template.
                sl.EffectBehaviour = EditBehaviours.Destroy; sl.EffectTransforms = new SL_EffectTransform[0];
                sl.StartVFX = default(SL_PlayVFX.VFXPrefabs);
                sl.OnTemplateApplied += Prepare; sl.ApplyTemplate();
                prefab = sl.CurrentPrefab as Skill; if (prefab == null) throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage("[MarcaCarrasco] PRONTO:" + SkillId + ";" + "Marca do Carrasco" + ";Human=True;3 delayed slashes;30vigor/45s");
            } catch (Exception e) { Log.LogError("[MarcaCarrasco] INITFAILED:" + e); } finally { building = false; }
        }
        void Prepare(Item item)
        {
            // Shared by the per-instance listener and OnTemplateApplied, so it ignores any item
            // whose ID differs.
            if (item == null || item.ItemID != SkillId) return;
            var skill = (Skill)item;
            skill.StartVFX = null;
            CustomItemVisuals.SetSpriteLink(item, icon, false); CustomItemVisuals.SetSpriteLink(item, icon, true);
            // The stamina consumption field is private, so reflection sets it to the enum's
            // default value.
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType").SetValue(item, default(AttackSkill.StaminaConsumptionType));
        }
        IEnumerator Learn()
        {
            // bound and boundMotion cache the last character bound. observedCount is the character
            // count at the last scan, with -1 when there is no list.
            Character bound = null; MarkMotion boundMotion = null; int observedCount = -1; var delay = new WaitForSeconds(3f);
            while (true) {
                var characters = CharacterManager.Instance?.Characters;
                // Rescans only when nothing is bound or the count changed, for example from 1 to 2
                // when a character joins.
                if (bound == null || boundMotion == null || characters?.Count != observedCount) {
                    bound = null; boundMotion = null;
                    // Waits for a built prefab and finished level loading before touching
                    // characters.
                    if (prefab != null && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone && CharacterManager.Instance?.Characters != null) {
                        foreach (var character in CharacterManager.Instance.Characters.Values) {
                            if (!character.IsLocalPlayer || character.Inventory?.SkillKnowledge == null || character.Animator == null || !character.Animator.isInitialized) continue;
                            var motion = character.GetComponent<MarkMotion>();
                            if (motion == null) {
                                // Bind may throw. The half-added component is then destroyed, and
                                // the character is skipped on this pass.
                                try { motion = character.gameObject.AddComponent<MarkMotion>(); motion.Bind(character); rejected.Remove(character.GetInstanceID()); }
                                catch (Exception e) { if (motion != null) Destroy(motion); if (rejected.Add(character.GetInstanceID())) Log.LogWarning("[MarcaCarrasco] AVATARREJECTED:" + e.Message); continue; }
                            }
                            bound = character; boundMotion = motion;
                        }
                    }
                    // The count is recorded even if no one was bound. A null bound still forces
                    // the next pass to rescan.
                    observedCount = characters?.Count ?? -1;
                }
                yield return delay;
            }
        }
        void OnDestroy()
        {
            SL.OnPacksLoaded -= Build; StopAllCoroutines();
            // Cancel runs before Destroy so each motion can stop its cast state first.
            foreach (var motion in FindObjectsOfType<MarkMotion>()) { motion.Cancel("shutdown"); Destroy(motion); }
            foreach (var field in FindObjectsOfType<MarkField>()) Destroy(field.gameObject);
            foreach (var slash in FindObjectsOfType<MarkSlash>()) Destroy(slash.gameObject);
            // patches can be null if Awake threw before creating the Harmony instance.
            patches?.UnpatchAll(Guid); MarkClip.Dispose(); MarkVisual.Release();
        }
    }
    [HarmonyPatch(typeof(Skill), "SkillStarted")]
    static class Started
    {
        /// <summary>
        /// Returning false skips native SkillStarted. This skill starts only if the owner has a
        /// MarkMotion and Begin accepts it, while all other skills pass through.
        /// </summary>
        static bool Prefix(Skill __instance)
        {
            if (__instance.ItemID != Plugin.SkillId) return true;
            var motion = __instance.OwnerCharacter?.GetComponent<MarkMotion>();
            return motion != null && motion.Begin(__instance);
        }
    }
    [HarmonyPatch(typeof(Character), "SpellCast")]
    static class Cast
    {
        static bool Prefix(Character __instance)
        {
            var motion = __instance.GetComponent<MarkMotion>();
            // Blocks SpellCast while the motion owns the cast, except for its own native
            // invocation.
            return motion == null || !motion.OwnCast || motion.NativeInvocation;
        }
    }
    [HarmonyPatch(typeof(Skill), "SkillEnded")]
    static class Ended
    {
        static void Postfix(Skill __instance)
        {
            if (__instance.ItemID != Plugin.SkillId) return;
            var motion = __instance.OwnerCharacter?.GetComponent<MarkMotion>();
            // Runs as a postfix, so the native end finishes before the motion is told.
            if (motion != null) motion.EndNative(__instance);
        }
    }
    [HarmonyPatch(typeof(Character), "ForceCancel")]
    static class Interrupted
    {
        /// <summary>
        /// A prefix, so the motion cancels before native ForceCancel runs.
        /// </summary>
        static void Prefix(Character __instance) { __instance.GetComponent<MarkMotion>()?.Cancel("native interruption"); }
    }
    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    static class Requirements
    {
        static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            // Only narrows a true result during an activation attempt and never turns false into
            // true.
            if (!__result || !_tryingToActivate) return;
            var motion = __instance.OwnerCharacter?.GetComponent<MarkMotion>();
            if (__instance.ItemID == Plugin.SkillId) __result = motion?.CanBegin == true;
            else if (__instance.ActivateEffectAnimType == Plugin.WeaponSkillCast && motion?.HasVisibleLease == true)
                __result = false;
        }
    }
    [HarmonyPatch(typeof(Character), "AttackInput")]
    static class AttackWhileCasting
    {
        static bool Prefix(Character __instance, ref bool __result)
        {
            // Without a lease the original AttackInput runs. With one, it is skipped and reports
            // false.
            if (__instance.GetComponent<MarkMotion>()?.HasVisibleLease != true) return true;
            __result = false;
            return false;
        }
    }
}
