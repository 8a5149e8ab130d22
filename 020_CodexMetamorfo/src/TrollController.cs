/*
 * Harmony prefixes that send local weapon, attack and interact input to the active Thought or
 * beast form. While a Thought runs it polls input and the native weapon update still runs. While a
 * beast form is active the form polls input and the native weapon update is skipped. Human attacks
 * are refused in both states, and interact goes to the Thought first, then to the morph.
 */
using HarmonyLib;
using UnityEngine;

namespace CodexMetamorfo
{
    [HarmonyPatch(typeof(LocalCharacterControl), "UpdateWeapon")]
    internal static class TrollWeaponInput
    {
        static bool Prefix(Character ___m_character, bool ___InputLocked)
        {
            MorphController morph = ___m_character?.GetComponent<MorphController>();
            ThoughtController thought = ___m_character?.GetComponent<ThoughtController>();
            if (thought?.Busy == true)
            {
                thought.Poll(___InputLocked);
                return true;
            }
            if (morph == null || !morph.IsBeast) return true;
            morph.PollInputs(___InputLocked);
            // Returning false skips the native weapon update while in beast form.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "AttackInput")]
    internal static class NoHumanWeaponAttack
    {
        static bool Prefix(Character __instance, ref bool __result)
        {
            if (__instance.GetComponent<MorphController>()?.IsBeast != true &&
                __instance.GetComponent<ThoughtController>()?.Busy != true) return true;
            // The result is forced to false so callers see the attack as refused.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnInteractButtonDown")]
    internal static class TrollInteract
    {
        static bool Prefix(Character __instance)
        {
            MorphController morph = __instance.GetComponent<MorphController>();
            // When either controller claims the press, the native interact is skipped.
            if (__instance.GetComponent<ThoughtController>()?.Capture(false) == true)
                return false;
            return morph == null || !morph.CaptureInputs(false);
        }
    }
}
