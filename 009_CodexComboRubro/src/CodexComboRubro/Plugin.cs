/*
 * Registers a custom sword skill with SideLoader and routes its native lifecycle through a
 * ComboMotion component on the player. Build clones an existing AttackSkill prefab into a new
 * item, then replaces its ID, costs, weapon requirements and effects. Prepare runs on the prefab
 * and on each spawned instance to set the icon and stamina mode. A coroutine attaches ComboMotion
 * to eligible local players. The Harmony prefixes and postfixes at the end let that component
 * approve starts, suppress casts and attacks, and receive end and cancel events. OnDestroy undoes
 * the patches and releases the shared assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using SideLoader;

namespace CodexComboRubro
{
    [BepInPlugin(Guid, "Codex - Combo Rubro", "1.0.8")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "codex.outward.combo.rubro";
        /// <summary>
        /// Serves both as the new item's ID and as the filter in every patch below. Build refuses
        /// to run if a prefab already uses this ID.
        /// </summary>
        public const int SkillId = 9106910;
        internal static ManualLogSource Log;
        private Skill prefab; private Harmony patches; private Sprite icon;
        /// <summary>
        /// building blocks re-entry while Build runs, since Build is reached both from the
        /// OnPacksLoaded event and from the direct call in Awake. rejected holds the instance IDs
        /// of characters whose binding threw, so each character logs its warning only once.
        /// </summary>
        private bool building; private readonly HashSet<int> rejected = new HashSet<int>();

        private void Awake()
        {
            Log = Logger;
            icon = CodexSkillIcons.SkillIcon.Load(System.IO.Path.GetDirectoryName(Info.Location), CodexCorteCarmesim.CarmVisual.CreateIcon, Log.LogWarning);
            // Only classes in this plugin's namespace that carry [HarmonyPatch] are processed.
            // This includes the patch classes at the end of this file.
            patches = new Harmony(Guid); foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)) if (type.Namespace == typeof(Plugin).Namespace && type.IsDefined(typeof(HarmonyPatch), false)) patches.CreateClassProcessor(type).Patch();
            // Falls back to false when no level loader exists. RubroBladeFx polls this delegate
            // every frame to freeze sparks and trails.
            RubroVisual.Paused = () => NetworkLevelLoader.Instance?.IsGameplayPaused ?? false;
            // The instance listener is registered before Build, so copies spawned from the new
            // prefab still reach Prepare. Build is both subscribed to the event and called at once
            // when packs are already loaded, and the guard in Build turns a second call into a
            // no-op.
            SL_Item.AddOnInstanceStartListener(SkillId, Prepare); SL.OnPacksLoaded += Build; if (SL.PacksLoaded) Build(); StartCoroutine(Learn());
            Log.LogMessage("[ComboRubro] 1.0.8;treinador;cooldown100s;80 per strike/native bleed/approved animation unchanged");
        }
        private void Build()
        {
            // A finished prefab or a build already in progress makes this call return immediately.
            if (prefab != null || building) return; building = true;
            try
            {
                // The combo clip and the shared visuals are built before the skill itself. If
                // either throws, the catch logs the error and prefab stays null, so Learn never
                // binds and a later OnPacksLoaded can retry.
                ComboClip.Build(System.IO.Path.GetDirectoryName(Info.Location));
                RubroVisual.Ensure();
                if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Bleeding +") == null)
                    throw new InvalidOperationException("Native extreme bleeding prefab unavailable:Bleeding +");
                if (ResourcesPrefabManager.Instance.GetItemPrefab(SkillId) != null)
                    throw new InvalidOperationException("Skill ID occupied:" + SkillId);
                // The clone source must exist and be an AttackSkill. SerializeItem on the next
                // line copies its settings into the template before the ID is replaced.
                var native = ResourcesPrefabManager.Instance.GetItemPrefab(8200310) as AttackSkill; if (native == null) throw new InvalidOperationException("Native template unavailable");
                var template = new SL_AttackSkill(); template.SerializeItem(native); template.New_ItemID = SkillId; template.LegacyItemID=-1;
                template.Name = "Combo Rubro"; template.Description = "Quatro cortes externos com feixes vermelhos diagonais." 
                    + "80 dano-base por corte:contato fisico/12 impacto ou feixe decomposicao/8 impacto,10m. " 
                    + "Causa sangramento extremo nativo ao acertar,respeitando imunidades. Contato bloqueado nao aplica sangramento. " 
                    + "Apenas um acerto por golpe em cada alvo." + "28vigor,100s recarga. Requer espada.";
                template.CastType = Character.SpellCastType.SwordAttack; template.CastModifier = Character.SpellCastModifier.Neutral; template.CastSheatheRequired = 0;
                // The 28 stamina and 100-second cooldown are the figures stated in the description
                // above. Mana, health and durability costs are all zeroed.
                template.ManaCost = template.HealthCost = 0; template.StaminaCost = 28; template.Cooldown = 100; template.DurabilityCost = template.DurabilityCostPercent = 0;
                template.RequiredItems = new SL_Skill.SkillItemReq[0];
                // Only one- or two-handed swords qualify. The empty arrays clear any off-hand and
                // tag requirements inherited from the clone source.
                template.RequiredWeaponTypes = new[] { Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Sword_2H }; template.RequiredOffHandTypes = new Weapon.WeaponType[0]; template.RequiredWeaponTags = new string[0];
                // Destroy combined with an empty transform list discards the effect transforms
                // copied from the template, so the skill carries no native effects of its own.
                template.RequireImbue = false; template.EffectBehaviour = EditBehaviours.Destroy; template.EffectTransforms = new SL_EffectTransform[0]; template.StartVFX = SL_PlayVFX.VFXPrefabs.None;
                // Subscribing Prepare here also configures the prefab itself, whereas the listener
                // registered in Awake covers the instances spawned later.
                template.OnTemplateApplied += Prepare; template.ApplyTemplate(); prefab = template.CurrentPrefab as Skill; if (prefab == null) throw new InvalidOperationException("Skill creation failed");
                Log.LogMessage("[ComboRubro] PRONTO:9106910;Combo Rubro;Human=True;four source strikes;28vigor/100s;visual USER APPROVED");
            }
            catch (Exception error) { Log.LogError("[ComboRubro] INITFAILED:" + error); }
            finally { building = false; }
        }
        /// <summary>
        /// Returns early for any item that is not this skill. Otherwise it clears StartVFX, sets
        /// the icon on both sprite links, and uses reflection on a private field to make stamina
        /// drain when the skill starts.
        /// </summary>
        private void Prepare(Item item)
        {
            if (item == null || item.ItemID != SkillId) return;
            var skill = (Skill)item; skill.StartVFX = null; CustomItemVisuals.SetSpriteLink(item, icon, false); CustomItemVisuals.SetSpriteLink(item, icon, true);
            AccessTools.Field(typeof(AttackSkill), "m_staminaConsumptionType").SetValue(item, AttackSkill.StaminaConsumptionType.OnStart);
        }
        /// <summary>
        /// Every 3 seconds this rescans the characters, but only while nothing is bound or the
        /// character count has changed. For example, with 3 characters bound, a fourth joining
        /// makes 4 differ from 3 and forces a rescan. observedCount is updated only inside the
        /// rescan branch.
        /// </summary>
        private IEnumerator Learn()
        {
            var delay = new WaitForSeconds(3f); Character bound = null; ComboMotion boundMotion = null; int observedCount = -1;
            while (true)
            {
                var characters = CharacterManager.Instance?.Characters; if (bound == null || boundMotion == null || characters?.Count != observedCount) { bound = null; boundMotion = null; if (prefab != null && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone && CharacterManager.Instance?.Characters != null)
                foreach (var candidate in CharacterManager.Instance.Characters.Values)
                {
                    // Only local players whose skill knowledge exists and whose Animator is
                    // initialized are eligible.
                    if (!candidate.IsLocalPlayer || candidate.Inventory?.SkillKnowledge == null || candidate.Animator == null || !candidate.Animator.isInitialized) continue;
                    var motion = candidate.GetComponent<ComboMotion>();
                    if (motion == null)
                    {
                        try { motion = candidate.gameObject.AddComponent<ComboMotion>(); motion.Bind(candidate); rejected.Remove(candidate.GetInstanceID()); }
                        catch (Exception error) { if (motion != null) Destroy(motion); if (rejected.Add(candidate.GetInstanceID())) Log.LogWarning("[ComboRubro] AVATARREJECTED:" + error.Message); continue; }
                    }
                    // The loop keeps going after a match, so the last eligible player found
                    // becomes the bound one.
                    bound = candidate; boundMotion = motion;
                } observedCount = characters?.Count ?? -1; }
                yield return delay;
            }
        }
        private void OnDestroy()
        {
            // The event is unsubscribed and the coroutine stopped first, so nothing rebinds during
            // teardown. Each motion is cancelled before it is destroyed.
            SL.OnPacksLoaded -= Build; StopAllCoroutines();
            foreach (var motion in FindObjectsOfType<ComboMotion>()) { motion.Cancel("shutdown"); Destroy(motion); }
            foreach (var wave in FindObjectsOfType<RubroWave>()) Destroy(wave.gameObject); patches?.UnpatchAll(Guid); ComboClip.Dispose(); RubroVisual.Release(); CodexSkillIcons.SkillIcon.Release(icon); CodexCorteCarmesim.CarmVisual.Release();
        }
    }
    /// <summary>
    /// Other skills pass through untouched. This skill runs native SkillStarted only when the
    /// owner's ComboMotion.Begin returns true, and an owner without the component is blocked.
    /// </summary>
    [HarmonyPatch(typeof(Skill), "SkillStarted")] internal static class Started { private static bool Prefix(Skill __instance) { return __instance.ItemID != Plugin.SkillId || __instance.OwnerCharacter?.GetComponent<ComboMotion>()?.Begin(__instance) == true; } }
    /// <summary>
    /// Native SpellCast is skipped while the motion owns the cast, unless it marks the call as its
    /// own native invocation.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SpellCast")] internal static class Cast { private static bool Prefix(Character __instance) { var motion = __instance.GetComponent<ComboMotion>(); return motion == null || !motion.OwnCast || motion.NativeInvocation; } }
    [HarmonyPatch(typeof(Skill), "SkillEnded")] internal static class Ended { private static void Postfix(Skill __instance) { if (__instance.ItemID == Plugin.SkillId) __instance.OwnerCharacter?.GetComponent<ComboMotion>()?.EndNative(__instance); } }
    [HarmonyPatch(typeof(Character), "ForceCancel")] internal static class Interrupted { private static void Prefix(Character __instance) { __instance.GetComponent<ComboMotion>()?.Cancel("native interruption"); } }
    /// <summary>
    /// Only a passing check during an activation attempt is changed. This skill then also needs
    /// CanBegin, and any other SwordAttack-type skill is refused while a visible lease is held.
    /// </summary>
    [HarmonyPatch(typeof(Skill), "HasAllRequirements")] internal static class Requirements { private static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result) { if (!__result || !_tryingToActivate) return; var motion = __instance.OwnerCharacter?.GetComponent<ComboMotion>(); if (__instance.ItemID == Plugin.SkillId) __result = motion?.CanBegin == true; else if (__instance.ActivateEffectAnimType == Character.SpellCastType.SwordAttack && motion?.HasVisibleLease == true) __result = false; } }
    /// <summary>
    /// While a visible lease is held, native AttackInput is skipped and reports false.
    /// </summary>
    [HarmonyPatch(typeof(Character), "AttackInput")] internal static class AttackWhileCasting { private static bool Prefix(Character __instance, ref bool __result) { if (__instance.GetComponent<ComboMotion>()?.HasVisibleLease != true) return true; __result = false; return false; } }
}
