/*
 * Adds the poison status to a living target, credited to the source, unless the hit was blocked or
 * any needed value is null.
 */
using PhysicalDamageType=DamageType.Types;

namespace CodexSwamp;

internal static class PoisonOnHit
{
    internal static void Apply(Character source,Character target,StatusEffect poison,bool blocked)
    {
        if(blocked||target==null||!target.Alive||poison==null||target.StatusEffectMngr==null)return;
        target.StatusEffectMngr.AddStatusEffect(poison,source);
    }
}
