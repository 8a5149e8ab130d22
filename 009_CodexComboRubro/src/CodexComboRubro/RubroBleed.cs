/*
 * Applies the game's native status effect named by Identifier from owner to target. It returns
 * false on a rejected hit, a missing, dead or invincible target, or an absent manager or prefab.
 */
using UnityEngine;

namespace CodexComboRubro
{
    internal static class RubroBleed
    {
        internal const string Identifier = "Bleeding +";
        internal static bool TryApply(Character owner, Character target, bool rejectedHit)
        {
            if (rejectedHit || owner == null || target == null || !target.Alive || target.Invincible || target.StatusEffectMngr == null)
                return false;
            var effect = ResourcesPrefabManager.Instance?.GetStatusEffectPrefab(Identifier);
            return effect != null && target.StatusEffectMngr.AddStatusEffect(effect, owner) != null;
        }
    }
}
