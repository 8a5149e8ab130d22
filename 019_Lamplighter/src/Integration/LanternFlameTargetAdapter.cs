/*
 * A Harmony prefix on Blast.SynchronizeEffects that limits which characters a Lantern Flame blast
 * affects. Only blasts whose parent ShootBlast was synchronised by the Lantern Flame item and has
 * a source character are filtered. Returning false skips the original call, so a character outside
 * the cone that SkillService computes is left unaffected.
 */
using HarmonyLib;
using Lamplighter.Runtime;

namespace Lamplighter.Integration;

[HarmonyPatch(typeof(Blast), "SynchronizeEffects", new[] { typeof(EffectSynchronizer.EffectCategories), typeof(Character), typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3) })]
internal static class LanternFlameTargetAdapter
{
    private static bool Prefix(Blast __instance, Character _affectedCharacter)
    {
        ShootBlast parent = __instance == null ? null : __instance.ParentEffect as ShootBlast;
        Item source = parent == null ? null : parent.ParentSynchronizer as Item;
        Character owner = parent == null ? null : parent.SourceCharacter;
        if (source == null || source.ItemID != LamplighterIds.LanternFlame || owner == null || _affectedCharacter == null)
        {
            return true;
        }

        // Whether the owner has learned Brilliant Flame is passed to the cone check, and a missing
        // inventory or skill list counts as not learned.
        bool brilliant = owner.Inventory != null && owner.Inventory.SkillKnowledge != null && owner.Inventory.SkillKnowledge.IsItemLearned(LamplighterIds.BrilliantFlame);
        return SkillService.IsWithinLanternFlameCone(owner, _affectedCharacter, brilliant);
    }
}
