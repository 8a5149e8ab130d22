/*
 * Harmony postfixes on native Skill methods that turn the five custom skills into actions. When
 * the Thought skill starts, a light effect plays. When any of the five skills finishes uncancelled
 * for the local player, Thought begins or a beast form is toggled. Requirement checks block skills
 * while a Thought is active, block Thought in unsuitable states, and tie the custom skills to
 * MorphController.CanUse.
 */
using HarmonyLib;
using UnityEngine;

namespace CodexMetamorfo
{
    [HarmonyPatch(typeof(Skill), "SkillStarted")]
    internal static class ThoughtCastLight
    {
        static void Postfix(Skill __instance)
        {
            if (__instance.ItemID != Plugin.ThoughtId) return;
            ThoughtController thought = __instance.OwnerCharacter?.GetComponent<ThoughtController>();
            // No effect is played while a Thought is already running or when the controller is not
            // attached yet.
            if (thought == null || thought.Busy) return;
            // Errors are only logged, so a failed effect cannot interrupt the native skill start.
            try { ThoughtLight.Invocation(thought); }
            catch (System.Exception ex)
            { Plugin.Log.LogWarning("[PensamentoVivo] Cast light skipped: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Skill), "SkillEnded")]
    internal static class CastEnded
    {
        static void Postfix(Skill __instance, bool _wasCancelled)
        {
            // Cancelled casts and non-custom skills do nothing; the change happens only after a
            // completed cast.
            if (_wasCancelled || !Plugin.Ours(__instance.ItemID)) return;
            Character c = __instance.OwnerCharacter;
            if (c == null || !c.IsLocalPlayer || !c.IsPhotonPlayerLocal) return;
            if (__instance.ItemID == Plugin.ThoughtId)
            {
                ThoughtController thought = c.GetComponent<ThoughtController>();
                thought?.Begin();
                return;
            }
            // While a Thought is active, finished form skills are ignored instead of toggling a
            // shape.
            if (c.GetComponent<ThoughtController>()?.Busy == true) return;
            // Ours has already limited the ID to the five skills, so the final fallback can only
            // be the Raven ID.
            c.GetComponent<MorphController>()?.Toggle(
                __instance.ItemID == Plugin.TrollId ? FormKind.Troll :
                __instance.ItemID == Plugin.GiantId ? FormKind.Giant :
                __instance.ItemID == Plugin.WolfId ? FormKind.Wolf : FormKind.Raven);
        }
    }

    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    internal static class Requirements
    {
        static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            // Only a check that passed and is an actual activation attempt is narrowed; checks for
            // display or failed checks pass through unchanged.
            if (!__result || !_tryingToActivate) return;
            MorphController morph = __instance.OwnerCharacter?.GetComponent<MorphController>();
            // An active Thought blocks every skill of that character, not only the custom ones.
            if (__instance.OwnerCharacter?.GetComponent<ThoughtController>()?.Busy == true)
            {
                __result = false;
                return;
            }
            if (__instance.ItemID == Plugin.ThoughtId &&
                (__instance.OwnerCharacter.Falling || __instance.OwnerCharacter.Sliding ||
                 (PhotonNetwork.inRoom && PhotonNetwork.room.PlayerCount > 1)))
            {
                __result = false;
                return;
            }
            if (Plugin.Ours(__instance.ItemID))
            {
                // Without a MorphController the custom skills cannot be used.
                __result = morph != null && morph.CanUse;
                return;
            }
            // In a beast form all other skills are blocked.
            if (morph != null && morph.IsBeast)
                __result = false;
        }
    }
}
