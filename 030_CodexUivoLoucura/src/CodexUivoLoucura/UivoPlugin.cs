/*
 * BepInEx plugin that builds a custom Agony-cast skill and its buff, and routes the skill through
 * a UivoMotion component on local players. Awake loads the icon, applies the patch classes in this
 * namespace, builds once SideLoader packs are loaded and starts a coroutine that attaches
 * UivoMotion. The patches let SkillStarted run only when UivoMotion.Begin accepts. They block
 * SpellCast while the motion owns the cast outside its own invocation, pass native end and
 * cancellation to the motion, and gate requirements and attack input while a visible lease is
 * held. OnDestroy undoes the setup.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using CodexSkillIcons;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CodexUivoLoucura
{
    [BepInPlugin(Guid, "Codex - Uivo da Loucura", "1.1.3")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.uivo.loucura";
        public const int SkillId = 9106960;
        internal static ManualLogSource Log;
        private Skill prefab; private Harmony patches; private Sprite icon; private bool building;
        private readonly System.Collections.Generic.HashSet<int> rejected = new System.Collections.Generic.HashSet<int>();

        private void Awake()
        {
            Log = Logger;
            icon = SkillIcon.Load(Path.GetDirectoryName(Info.Location), UivoVisual.CreateIcon, Log.LogWarning);
            // Only types in this plugin's namespace that carry HarmonyPatch are processed.
            patches = new Harmony(Guid); foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            UivoVisual.Paused = () => NetworkLevelLoader.Instance?.IsGameplayPaused ?? false;
            SL_Item.AddOnInstanceStartListener(SkillId, Prepare);
            SL.OnPacksLoaded += Build;
            // Packs may already be loaded when Awake runs, so Build is also called directly.
            // Build's guard makes the later event call harmless.
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
            Log.LogMessage("[UivoLoucura] 1.1.3;treinador;Agony;30s buff;+50percent damage dealt/received;purple skin/white hair;30vigor/50s;PENDING USER");
        }

        private void Build()
        {
            // prefab stops repeat builds after success, and building blocks re-entry during a
            // build. A failure is logged and leaves prefab null, so the next OnPacksLoaded event
            // runs Build again.
            if (prefab != null || building) return;
            building = true;
            try
            {
                UivoClip.Build(Path.GetDirectoryName(Info.Location)); UivoVisual.Ensure(); UivoBuff.Build(icon);
                if (ResourcesPrefabManager.Instance.GetItemPrefab(SkillId) != null)
                    throw new InvalidOperationException("Skill ID occupied:" + SkillId);
                // The skill copies every field of this native attack skill and then overrides
                // cost, cast type, requirements and effects below.
                AttackSkill template = ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill;
                if (template == null) throw new InvalidOperationException("Native template unavailable");
                SL_AttackSkill data = new SL_AttackSkill();
                data.SerializeItem(template); data.New_ItemID = SkillId; data.LegacyItemID = -1;
                data.Name = "Uivo da Loucura";
                data.Description = "Ao concluir o uivo, recebe +50% de dano causado e +50% de dano recebido durante 30 segundos. Pele roxa, cabelo branco e particulas violetas temporarias. O uivo nao causa dano nem impacto.30vigor,50s recarga.";
                data.CastType = Character.SpellCastType.Agony; data.CastModifier = Character.SpellCastModifier.Any; data.CastSheatheRequired = 0;
                data.ManaCost = data.HealthCost = 0f; data.StaminaCost = 30f; data.Cooldown = 50f;
                data.DurabilityCost = data.DurabilityCostPercent = 0f;
                data.RequiredItems = new SL_Skill.SkillItemReq[0];
                data.RequiredWeaponTypes = new Weapon.WeaponType[0]; data.RequiredOffHandTypes = new Weapon.WeaponType[0];
                data.RequiredWeaponTags = new string[0]; data.RequireImbue = false;
                // Destroying the inherited effect transforms leaves the cast itself with no
                // effects such as damage or impact.
                data.EffectBehaviour = EditBehaviours.Destroy; data.EffectTransforms = new SL_EffectTransform[0];
                data.StartVFX = SL_PlayVFX.VFXPrefabs.None; data.OnTemplateApplied += Prepare;
                data.ApplyTemplate(); prefab = data.CurrentPrefab as Skill;
                if (prefab == null) throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage("[UivoLoucura] PRONTO:" + SkillId + ";Human=True;Agony/buff only;30s;+50percent dealt/received;purple skin/white hair;30vigor/50s");
            }
            catch (Exception exception) { Log.LogError("[UivoLoucura] INITFAILED:" + exception); }
            finally { building = false; }
        }

        private void Prepare(Item item)
        {
            // Prepare runs for spawned instances and after template application. It ignores other
            // items, clears the start VFX, sets both sprite-link variants to the icon, and sets
            // the private stamina consumption field to Staminaless through reflection.
            if (item == null || item.ItemID != SkillId) return;
            ((Skill)item).StartVFX = null;
            CustomItemVisuals.SetSpriteLink(item, icon, false);
            CustomItemVisuals.SetSpriteLink(item, icon, true);
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType")
                .SetValue(item, AttackSkill.StaminaConsumptionType.Staminaless);
        }

        /// <summary>
        /// Every 3 seconds this rescans the characters if nothing is bound or the character count
        /// changed since the last scan. Each ready local player gets a bound UivoMotion. Until the
        /// prefab exists and loading is done, nothing binds and the next pass scans again.
        /// </summary>
        private IEnumerator Learn()
        {
            Character bound = null; UivoMotion boundMotion = null; int observedCount = -1;
            WaitForSeconds delay = new WaitForSeconds(3f);
            while (true)
            {
                var characters = CharacterManager.Instance?.Characters;
                // Unity's overloaded == makes destroyed characters or components compare equal to
                // null, which also forces a rescan.
                if (bound == null || boundMotion == null || characters?.Count != observedCount)
                {
                    bound = null; boundMotion = null;
                    if (prefab != null && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone &&
                        CharacterManager.Instance?.Characters != null)
                        foreach (Character character in CharacterManager.Instance.Characters.Values)
                                if (character.IsLocalPlayer && character.Inventory?.SkillKnowledge != null
                                    && character.Animator != null && character.Animator.isInitialized)
                                {
                                    // Retried on every pass; a rejection is logged
                                    // once per instance.
                                    UivoMotion found = character.GetComponent<UivoMotion>();
                                    if (found == null)
                                    {
                                        try
                                        {
                                            // If Bind throws, the half-built component is
                                            // destroyed and the character is skipped this pass.
                                            // Its instance ID in rejected limits the warning to
                                            // once, until a later bind succeeds and removes it.
                                            found = character.gameObject.AddComponent<UivoMotion>();
                                            found.Bind(character);
                                            rejected.Remove(
                                                character.GetInstanceID());
                                        }
                                        catch (Exception exception)
                                        {
                                            if (found != null)
                                                Destroy(found);
                                            if (rejected.Add(
                                                character.GetInstanceID()))
                                                Log.LogWarning("[UivoLoucura] AVATARREJECTED:" +
                                                    exception.Message);
                                            continue;
                                        }
                                    }
                                    // With several local players, bound ends up as the last one
                                    // accepted in the scan.
                                    bound = character; boundMotion = found;
                                }
                    // Storing the count means a character joining or leaving forces a rescan on
                    // the next pass.
                    observedCount = characters?.Count ?? -1;
                }
                yield return delay;
            }
        }

        private void OnDestroy()
        {
            // Unsubscribing and stopping the scan come first, so no new motion is attached while
            // existing ones are cancelled and destroyed.
            SL.OnPacksLoaded -= Build;
            StopAllCoroutines();
            foreach (var motion in FindObjectsOfType<UivoMotion>()) { motion.Cancel("shutdown"); Destroy(motion); }
            foreach (var controller in FindObjectsOfType<UivoBuffController>()) { controller.Shutdown(); Destroy(controller); }
            if (patches != null) patches.UnpatchAll(Guid);
            // SkillIcon.Release does nothing when the icon is a fallback sprite.
            UivoClip.Dispose(); UivoVisual.Release(); SkillIcon.Release(icon);
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillStarted")]
    internal static class Started
    {
        /// <summary>
        /// Returning false skips the native SkillStarted, so this skill starts only if the owner
        /// has a UivoMotion and Begin accepts. Other skills pass through.
        /// </summary>
        private static bool Prefix(Skill __instance)
        {
            if (__instance.ItemID != Plugin.SkillId) return true;
            UivoMotion motion = __instance.OwnerCharacter?.GetComponent<UivoMotion>();
            return motion != null && motion.Begin(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SpellCast")]
    internal static class Cast
    {
        private static bool Prefix(Character __instance)
        {
            var motion = __instance.GetComponent<UivoMotion>();
            // The native SpellCast runs when there is no motion, when the motion does not own the
            // cast, or when the motion itself is invoking it.
            return motion == null || !motion.OwnCast || motion.NativeInvocation;
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillEnded")]
    internal static class Ended
    {
        private static void Postfix(Skill __instance, bool _wasCancelled)
        {
            if (__instance.ItemID != Plugin.SkillId) return;
            UivoMotion motion = __instance.OwnerCharacter?.GetComponent<UivoMotion>();
            // The cancel flag decides between Cancel and EndNative. With no motion on the owner
            // nothing happens.
            if (_wasCancelled) motion?.Cancel("native skill cancellation");
            else motion?.EndNative(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ForceCancel")]
    internal static class Interrupted
    {
        private static void Prefix(Character __instance)
        {
            // As a prefix, this cancels the motion before the native interruption runs.
            __instance.GetComponent<UivoMotion>()?.Cancel("native interruption");
        }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    internal static class Requirements
    {
        private static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            // Only a passing result on an activation attempt is changed. This skill also needs
            // motion.CanBegin, and other Agony skills are refused while a visible lease is held.
            if (!__result || !_tryingToActivate) return;
            UivoMotion motion = __instance.OwnerCharacter?.GetComponent<UivoMotion>();
            if (__instance.ItemID == Plugin.SkillId) __result = motion != null && motion.CanBegin;
            else if (__instance.ActivateEffectAnimType == Character.SpellCastType.Agony && motion?.HasVisibleLease == true)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "AttackInput")]
    internal static class AttackWhileCasting
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            // While a visible lease is held, attack input reports false and the native handler is
            // skipped.
            if (__instance.GetComponent<UivoMotion>()?.HasVisibleLease != true) return true;
            __result = false;
            return false;
        }
    }
}
