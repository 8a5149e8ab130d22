/*
 * A Harmony prefix on AddStatusEffectBuildUp that cancels the build-up when SkillService rejects
 * it for this source, or when the source has a shadow owner. A missing plugin or source lets the
 * original run.
 */
using HarmonyLib;
using Lamplighter.Runtime;

namespace Lamplighter.Integration;

[HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffectBuildUp", new[] { typeof(StatusEffect), typeof(float), typeof(Character) })]
internal static class ShadowStatusAdapter
{
    private static bool Prefix(StatusEffect __0, Character __2)
    {
        LamplighterPlugin plugin = LamplighterPlugin.Instance;
        if (plugin == null || __2 == null)
        {
            return true;
        }

        if (!plugin.Skills.ShouldAllowLanternFlameBuildUp(__0, __2))
        {
            return false;
        }

        Character owner;
        return !plugin.Shadows.TryGetOwner(__2, out owner);
    }
}
