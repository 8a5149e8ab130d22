/*
 * Adds a sword skill that SideLoader builds from a native attack skill, and hands its start, cast,
 * end, interruption and requirement checks to a DashMotion component through Harmony patches.
 * Awake loads the icon, applies the patch classes, points the shared pause query at the game's
 * pause state, and builds the skill once packs are loaded. A coroutine then keeps a DashMotion on
 * local players. Characters without one keep native behaviour, except that this skill can neither
 * pass its requirement check nor start. OnDestroy undoes all of this.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using CodexCorteCarmesim;

namespace CodexInvestidaCarmesim {
    [HarmonyPatch(typeof(Skill), "SkillStarted")]
    internal static class Started {
        /// <summary>
        /// Returning false skips the native SkillStarted. Other skills always pass through. This
        /// skill runs natively only when the owner has a DashMotion whose Begin returns true, and a
        /// missing owner or motion yields null, which blocks the start.
        /// </summary>
        private static bool Prefix(Skill __instance) {
            return __instance.ItemID != Plugin.SkillId || __instance.OwnerCharacter?.GetComponent<DashMotion>()?.Begin(__instance) == true;
        }
    }

    [HarmonyPatch(typeof(Character), "SpellCast")]
    internal static class Cast {
        private static bool Prefix(Character __instance) {
            DashMotion motion = __instance.GetComponent<DashMotion>();
            // The native SpellCast is skipped only while the motion owns the cast and is not
            // making the native call itself.
            return motion == null || !motion.OwnCast || motion.NativeInvocation;
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillEnded")]
    internal static class Ended {
        private static void Postfix(Skill __instance) {
            // Runs after the native end so DashMotion sees the skill already finished.
            if (__instance.ItemID == Plugin.SkillId) __instance.OwnerCharacter?.GetComponent<DashMotion>()?.EndNative(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ForceCancel")]
    internal static class Interrupted {
        /// <summary>
        /// As a prefix, the dash is cancelled before the native cancel runs.
        /// </summary>
        private static void Prefix(Character __instance) { __instance.GetComponent<DashMotion>()?.Cancel("native interruption"); }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    internal static class Requirements {
        private static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result) {
            // Only a check that already passed while activating is changed; these patches can
            // tighten the result but never loosen it.
            if (!__result || !_tryingToActivate) return;
            DashMotion mine = __instance.OwnerCharacter?.GetComponent<DashMotion>();
            // For this skill the result becomes CanBegin, which is false when the owner has no
            // DashMotion.
            if (__instance.ItemID == Plugin.SkillId) { __result = mine?.CanBegin == true; return; }
            // Other item-use skills are refused while the dash holds a visible lease.
            if (__instance.ActivateEffectAnimType == Character.SpellCastType.ItemUse && mine?.HasVisibleLease == true) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "AttackInput")]
    internal static class AttackWhileCasting {
        private static bool Prefix(Character __instance, ref bool __result) {
            DashMotion motion = __instance.GetComponent<DashMotion>();
            // Outside a visible lease the native AttackInput runs; during one it is skipped and
            // reports false.
            if (motion?.HasVisibleLease != true) return true;
            __result = false;
            return false;
        }
    }

    [BepInPlugin(Guid, "Codex - Resvaldo Lunar", "1.0.5")]
    [BepInDependency("com.sinai.SideLoader")]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "codex.outward.investida.carmesim";
        public const int SkillId = 9106920;
        internal static ManualLogSource Log;
        private Skill prefab;
        private Harmony patches;
        private Sprite icon;
        /// <summary>
        /// Instance IDs of characters whose DashMotion setup threw, so each failure is logged once
        /// until a later setup succeeds.
        /// </summary>
        private readonly HashSet<int> rejected = new HashSet<int>();
        /// <summary>
        /// Set during Build so that a reentrant call returns at once.
        /// </summary>
        private bool building;

        private void Awake() {
            Log = Logger;
            icon = CodexSkillIcons.InvestidaSkillIcon.Load(System.IO.Path.GetDirectoryName(Info.Location), () => InvestidaCarmVisual.CreateIcon(), w => Log.LogWarning(w));
            patches = new Harmony(Guid);
            // Only classes in this namespace that carry a HarmonyPatch attribute are applied.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            DashVisual.Paused = () => NetworkLevelLoader.Instance?.IsGameplayPaused == true;
            SL_Item.AddOnInstanceStartListener(SkillId, Prepare);
            SL.OnPacksLoaded += Build;
            // Build is subscribed and also called directly in case the packs are already loaded;
            // its guard makes a second call harmless.
            if (SL.PacksLoaded) Build();
            StartCoroutine(Learn());
            Log.LogMessage("[InvestidaCarmesim] 1.0.5;treinador;name=Resvaldo Lunar;cooldown40s;approved Sword_Dash/combat/dash unchanged");
        }

        private void Build() {
            // Once a prefab exists, later pack reloads do not rebuild the skill.
            if (prefab != null || building) return;
            building = true;
            try {
                DashClip.Build(System.IO.Path.GetDirectoryName(Info.Location));
                DashVisual.Ensure();
                // Refuses to overwrite any prefab already registered under the skill ID.
                if (ResourcesPrefabManager.Instance.GetItemPrefab(SkillId) != null) throw new InvalidOperationException("Skill ID occupied:" + SkillId);
                // The clone source is the prefab with ID 8200310, which must be an AttackSkill.
                AttackSkill template = ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill;
                if (template == null) throw new InvalidOperationException("Native template unavailable");
                var definition = new SL_AttackSkill();
                definition.SerializeItem(template);
                definition.New_ItemID = SkillId;
                definition.LegacyItemID = -1;
                definition.Name = "Resvaldo Lunar";
                definition.Description = "Avanco curto com animacao Sword_Dash externa e corte azul alongado.100 dano-base:contato fisico bloqueavel ou feixe decomposicao. Um acerto por alvo.24vigor,40s recarga. Requer espada1H/2H.";
                definition.CastType = Character.SpellCastType.ItemUse;
                definition.CastModifier = Character.SpellCastModifier.Immobilized;
                definition.CastSheatheRequired = 0;
                definition.ManaCost = definition.HealthCost = definition.DurabilityCost = definition.DurabilityCostPercent = 0f;
                definition.StaminaCost = 24f;
                definition.Cooldown = 40f;
                definition.RequiredItems = new SL_Skill.SkillItemReq[0];
                definition.RequiredWeaponTypes = new[] { Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Sword_2H };
                definition.RequiredOffHandTypes = new Weapon.WeaponType[0];
                definition.RequiredWeaponTags = new string[0];
                definition.RequireImbue = false;
                // Destroy with an empty transform list leaves the skill with none of the
                // template's effects.
                definition.EffectBehaviour = EditBehaviours.Destroy;
                definition.EffectTransforms = new SL_EffectTransform[0];
                definition.StartVFX = SL_PlayVFX.VFXPrefabs.None;
                // Prepare runs on the prefab here, and the listener in Awake covers instances
                // spawned later.
                definition.OnTemplateApplied += Prepare;
                definition.ApplyTemplate();
                prefab = definition.CurrentPrefab as Skill;
                if (prefab == null) throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage("[InvestidaCarmesim] PRONTO:9106920;Resvaldo Lunar;Human=True;one source strike;24vigor/40s;visual USER APPROVED");
            } catch (Exception error) {
                // On failure the prefab stays null, so Learn binds nothing; the building flag is
                // reset in finally, so a later OnPacksLoaded can try again.
                Log.LogError("[InvestidaCarmesim] INITFAILED:" + error);
            } finally { building = false; }
        }

        private void Prepare(Item item) {
            // The listener is keyed to this ID, but the template callback passes items through the
            // same check.
            if (item == null || item.ItemID != SkillId) return;
            ((Skill)item).StartVFX = null;
            CustomItemVisuals.SetSpriteLink(item, icon, false);
            CustomItemVisuals.SetSpriteLink(item, icon, true);
            // The field is private, so reflection sets it, turning off the stamina consumption
            // inherited from the template.
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType").SetValue(item, AttackSkill.StaminaConsumptionType.None);
        }

        /// <summary>
        /// Every 3 seconds it attaches and binds a DashMotion to each ready local player. The scan
        /// repeats only when the bound pair was lost or the character count changed. observedCount
        /// starts at -1 to force the first scan, and while the manager is missing, null never
        /// equals the count, so it rescans each tick.
        /// </summary>
        private IEnumerator Learn() {
            Character bound = null;
            DashMotion boundMotion = null;
            int observedCount = -1;
            var delay = new WaitForSeconds(3f);
            while (true) {
                var characters = CharacterManager.Instance?.Characters;
                if (bound == null || boundMotion == null || characters?.Count != observedCount) {
                    bound = null;
                    boundMotion = null;
                    if (prefab != null && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone && CharacterManager.Instance?.Characters != null)
                        foreach (Character character in CharacterManager.Instance.Characters.Values)
                            if (character.IsLocalPlayer && character.Inventory?.SkillKnowledge != null && character.Animator != null && character.Animator.isInitialized) {
                                DashMotion motion = character.GetComponent<DashMotion>();
                                if (motion == null) {
                                    // Success clears the character from the rejected set. On
                                    // failure, the half-added component is destroyed and the
                                    // character is skipped for this pass.
                                    try { motion = character.gameObject.AddComponent<DashMotion>(); motion.Bind(character); rejected.Remove(character.GetInstanceID()); }
                                    catch (Exception error) { if (motion != null) UnityEngine.Object.Destroy(motion); if (rejected.Add(character.GetInstanceID())) Log.LogWarning("[InvestidaCarmesim] AVATARREJECTED:" + error.Message); continue; }
                                }
                                // With several local players each gets a DashMotion, but only the
                                // last one found is kept as bound.
                                bound = character; boundMotion = motion;
                            }
                    observedCount = characters?.Count ?? -1;
                }
                yield return delay;
            }
        }

        private void OnDestroy() {
            SL.OnPacksLoaded -= Build;
            // The coroutine is stopped first so Learn cannot attach a new DashMotion after the
            // sweep below.
            StopAllCoroutines();
            // Each motion is cancelled before it is destroyed and before the patches are removed.
            foreach (DashMotion motion in FindObjectsOfType<DashMotion>()) { motion.Cancel("shutdown"); UnityEngine.Object.Destroy(motion); }
            foreach (DashWave wave in FindObjectsOfType<DashWave>()) UnityEngine.Object.Destroy(wave.gameObject);
            patches?.UnpatchAll(Guid);
            DashClip.Dispose();
            DashVisual.Release();
            CodexSkillIcons.InvestidaSkillIcon.Release(icon);
            InvestidaCarmVisual.Release();
        }
    }
}
