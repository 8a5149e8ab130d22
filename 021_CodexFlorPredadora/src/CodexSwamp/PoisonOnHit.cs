using UnityEngine;
namespace CodexSwamp{internal static class PoisonOnHit{internal static void Apply(Character source,Character target,StatusEffect poison,bool blocked){if(blocked||target==null||!target.Alive||poison==null||target.StatusEffectMngr==null)return;target.StatusEffectMngr.AddStatusEffect(poison,source);}}}
