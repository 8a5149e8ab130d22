/*
 * Harmony patches route game events into the plugin: item and quick-slot icon getters, skill use,
 * cooldown start and sync, skill requirement checks, incoming hits on characters, and lantern
 * flame blasts. Each patch reads LamplighterPlugin.Instance and does nothing, or lets the game's
 * method run unchanged, while it is null. Skill patches hand the Skill to plugin.Skills. A
 * skill-use Prefix and Postfix bracket the game's SkillUsed so preparation happens before it and
 * handling plus cooldown commit after it. The two blast patches work only when the blast's parent
 * effect is a ShootBlast from item -59880.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Lamplighter.Integration
{
    [HarmonyPatch(typeof(Item), "get_ItemIcon")]
    internal static class ItemIconAdapter
    {
        /// <summary>
        /// Runs after the game's ItemIcon getter and overwrites its result only when the asset
        /// store holds an icon for this ItemID; otherwise the game's own sprite is returned
        /// untouched.
        /// </summary>
        static void Postfix(Item __instance, ref Sprite __result)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            Sprite icon;
            if (plugin != null && __instance != null && plugin.Assets.TryGetIcon(__instance.ItemID, out icon))
            {
                __result = icon;
            }
        }
    }

    [HarmonyPatch(typeof(Item), "get_QuickSlotIcon")]
    internal static class QuickSlotIconAdapter
    {
        /// <summary>
        /// Mirrors the item icon patch for the quick-slot getter, so a custom icon shows in both
        /// places from one TryGetIcon lookup.
        /// </summary>
        static void Postfix(Item __instance, ref Sprite __result)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            Sprite icon;
            if (plugin != null && __instance != null && plugin.Assets.TryGetIcon(__instance.ItemID, out icon))
            {
                __result = icon;
            }
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillUsed")]
    internal static class SkillUsedAdapter
    {
        /// <summary>
        /// Runs before the game's SkillUsed, and only for skills that SkillService reports as
        /// active Lamplighter skills, so PrepareSkillUse sees the skill's state before the game
        /// changes it.
        /// </summary>
        static void Prefix(Skill __instance)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            if (plugin != null && __instance != null && Runtime.SkillService.IsLamplighterActive(__instance.ItemID))
            {
                plugin.Skills.PrepareSkillUse(__instance);
            }
        }

        /// <summary>
        /// After SkillUsed finishes, handling comes first and CommitCooldown last, so the committed
        /// cooldown reflects whatever HandleSkillUse did.
        /// </summary>
        static void Postfix(Skill __instance)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            if (plugin != null && __instance != null && Runtime.SkillService.IsLamplighterActive(__instance.ItemID))
            {
                plugin.Skills.HandleSkillUse(__instance);
                plugin.Skills.CommitCooldown(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Skill), "StartCooldown")]
    internal static class SkillCooldownStartAdapter
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's StartCooldown. That happens only when
        /// PreserveCommittedCooldown reports true, so a cooldown committed after skill use is not
        /// replaced by the game's default.
        /// </summary>
        static bool Prefix(Skill __instance)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            return plugin == null || !plugin.Skills.PreserveCommittedCooldown(__instance);
        }
    }

    [HarmonyPatch(typeof(Skill), "SynchronizeEffects", new[] { typeof(EffectSynchronizer.EffectCategories), typeof(Character), typeof(Vector3), typeof(Vector3) })]
    internal static class SkillCooldownSynchronizationAdapter
    {
        // Only the DoneByStarter category triggers this, and PreserveCommittedCooldown's return
        // value is discarded; the call is made solely to reapply the committed cooldown after
        // effect synchronization.
        static void Postfix(Skill __instance, EffectSynchronizer.EffectCategories _category)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            if (plugin != null && _category == EffectSynchronizer.EffectCategories.DoneByStarter)
            {
                plugin.Skills.PreserveCommittedCooldown(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    internal static class SkillRequirementsAdapter
    {
        /// <summary>
        /// The game's own verdict is passed into MeetsRequirements, which returns the final value;
        /// a false from the game can therefore be turned true or kept.
        /// </summary>
        static void Postfix(Skill __instance, ref bool __result)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            if (plugin != null)
            {
                __result = plugin.Skills.MeetsRequirements(__instance, __result);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ReceiveHit", new[] { typeof(UnityEngine.Object), typeof(DamageList), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float), typeof(bool) })]
    internal static class DamageAdapter
    {
        // Arguments are bound by position: __0 is the hit source object, __1 the damage list, __6
        // the dealer character and __7 the float at index 7. The last two parameters are passed by
        // ref so ProcessIncomingHit can change them before the game applies the hit.
        static bool Prefix(Character __instance, UnityEngine.Object __0, ref DamageList __1, Character __6, ref float __7)
        {
            LamplighterPlugin plugin = LamplighterPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            // Returning false skips ReceiveHit entirely, so the trainer character never takes a
            // hit of any kind.
            if (plugin.Trainer.IsTrainer(__instance))
            {
                return false;
            }
            return plugin.Skills.ProcessIncomingHit(__instance, __0, __6, ref __1, ref __7);
        }
    }

    [HarmonyPatch(typeof(Blast), "BaseShoot")]
    internal static class LanternFlameRangeAdapter
    {
        /// <summary>
        /// Runs before the blast shoots, so the resized Radius is the one the hit check uses.
        /// </summary>
        static void Prefix(Blast __instance)
        {
            ShootBlast parent = __instance == null ? null : __instance.ParentEffect as ShootBlast;
            Item item = parent == null ? null : parent.ParentSynchronizer as Item;
            Character source = parent == null ? null : parent.SourceCharacter;
            if (item == null || item.ItemID != -59880 || source == null)
            {
                return;
            }

            // Each link in the inventory chain is null-checked; a character with no inventory or
            // skill knowledge counts as not enchanted.
            bool enchanted = source.Inventory != null &&
                             source.Inventory.SkillKnowledge != null &&
                             source.Inventory.SkillKnowledge.IsItemLearned(-59887);
            float range = Runtime.SkillService.GetLanternFlameRange(enchanted);

            const float AreaForwardOffset = 0.5f;
            const float AreaVerticalThickness = 0.75f;
            // Radius is the distance to a far corner of the area: horizontally the range minus the
            // forward offset, vertically the thickness. If GetLanternFlameRange returned 4, then
            // horizontalExtent = 3.5 and Radius = sqrt(12.25 + 0.5625) ≈ 3.58.
            float horizontalExtent = range - AreaForwardOffset;
            __instance.Radius = Mathf.Sqrt(
                horizontalExtent * horizontalExtent +
                AreaVerticalThickness * AreaVerticalThickness);
        }
    }

    [HarmonyPatch(typeof(LanternConeBlast), "BaseShoot")]
    internal static class CopperLanternFlamePresentationAdapter
    {
        /// <summary>
        /// Runs after the game's BaseShoot has started its own effects, so stopping them here
        /// overrides them for this shot.
        /// </summary>
        static void Postfix(LanternConeBlast __instance)
        {
            ShootBlast parent = __instance == null ? null : __instance.ParentEffect as ShootBlast;
            Item item = parent == null ? null : parent.ParentSynchronizer as Item;
            Character source = parent == null ? null : parent.SourceCharacter;
            Equipment leftHand = source == null ? null : source.LeftHandEquipment;
            // Only a left-hand item whose ActiveEnchantmentIDs contains 19 switches the cone to
            // the copper effect; a missing hand item or enchantment list leaves the game's effects
            // as they are.
            if (item == null || item.ItemID != -59880 || leftHand == null ||
                leftHand.ActiveEnchantmentIDs == null || !leftHand.ActiveEnchantmentIDs.Contains(19))
            {
                return;
            }

            StopParticle(__instance.FXFire);
            StopParticle(__instance.FXLightning);
            StopParticle(__instance.FXEthereal);
            StopParticle(__instance.FXIce);
            StopParticle(__instance.FXDecay);
            if (__instance.FXCopper != null)
            {
                __instance.FXCopper.Play(true);
            }
        }

        /// <summary>
        /// StopEmittingAndClear removes particles already emitted, and true includes child systems,
        /// so no other effect stays visible beside the copper one.
        /// </summary>
        static void StopParticle(ParticleSystem particles)
        {
            if (particles != null)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }
}
