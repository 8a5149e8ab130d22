/*
 * Multiplies health loss by 1.5 when the dealer has the buff, and by 1.5 again when the target has
 * it. The context comes from thread-static fields set by Harmony prefixes. VitalityHit and
 * AffectHealth.ActivateLocally record the dealer. SendDamage and Skill.ConsumeResources open
 * replay scopes, in which amounts pass unscaled. Character.ReceiveDamage scales and sets Scaled,
 * so a CharacterStats.ReceiveDamage reached while Scaled is true leaves the amount alone. Every
 * scope-opening prefix saves the prior context, and its finalizer restores it even on exceptions,
 * so nested calls unwind in order.
 */
using System;using System.Reflection;using HarmonyLib;
using UnityEngine;
namespace CodexUivoLoucura
{
internal static class UivoDamage
{
/// <summary>
/// ThreadStatic gives each thread its own context, starting as null and false.
/// </summary>
[ThreadStatic]internal static Character Dealer;
[ThreadStatic]internal static bool Replay;
[ThreadStatic]internal static bool Scaled;
internal static readonly FieldInfo Owner=AccessTools.Field(typeof(CharacterStats),"m_character");
internal static float Scale(float amount,bool outgoing,bool incoming,bool replay=false)
{
// Example: 100 with both flags gives 100 × 1.5 × 1.5 = 225, and with one flag 150. Zero, negative,
// NaN, infinite and replayed amounts come back unchanged.
return replay||amount<=0||float.IsNaN(amount)||float.IsInfinity(amount)?amount:amount*(outgoing?1.5f:1)*(incoming?1.5f:1);
}
internal struct Scope{internal Character Dealer;internal bool Replay;internal bool Scaled;}
internal static Scope Enter(Character dealer,bool replay=false)
{var old=Snapshot();Dealer=dealer;Replay=replay||old.Replay;Scaled=false;return old;}
internal static Scope Snapshot(){return new Scope{Dealer=Dealer,Replay=Replay,Scaled=Scaled};}
internal static void Restore(Scope old){Dealer=old.Dealer;Replay=old.Replay;Scaled=old.Scaled;}
/// <summary>
/// Dealer is whatever the innermost open scope set, and it may be null.
/// </summary>
internal static float Loss(Character target,float amount){return Scale(amount,UivoBuff.Active(Dealer),UivoBuff.Active(target),Replay);}
}
[HarmonyPatch(typeof(Character),"ReceiveDamage",new Type[]{typeof(float),typeof(Vector3),typeof(bool)})]
static class NativeDamagePayload
{
static void Prefix(Character __instance,ref float __0,out UivoDamage.Scope __state)
{__state=UivoDamage.Snapshot();__0=UivoDamage.Loss(__instance,__0);UivoDamage.Scaled=true;}
// Returning __exception passes any exception on unchanged; the finalizer only restores the
// context.
static Exception Finalizer(Exception __exception,UivoDamage.Scope __state){UivoDamage.Restore(__state);return __exception;}
}
[HarmonyPatch(typeof(Character),"VitalityHit",new Type[]{typeof(Character),typeof(float),typeof(Vector3)})]
static class DamageSource
{
static void Prefix(Character _dealerChar,out UivoDamage.Scope __state){__state=UivoDamage.Enter(_dealerChar);}
static Exception Finalizer(Exception __exception,UivoDamage.Scope __state){UivoDamage.Restore(__state);return __exception;}
}
[HarmonyPatch(typeof(Character),"SendDamage")]
static class DamageReplay
{
/// <summary>
/// Amounts sent inside SendDamage pass unscaled and have no dealer.
/// </summary>
static void Prefix(out UivoDamage.Scope __state){__state=UivoDamage.Enter(null,true);}
static Exception Finalizer(Exception __exception,UivoDamage.Scope __state){UivoDamage.Restore(__state);return __exception;}
}
[HarmonyPatch(typeof(Skill),"ConsumeResources")]
static class ResourceCost
{
/// <summary>
/// Skill resource costs count as replay, so a health cost is not multiplied.
/// </summary>
static void Prefix(out UivoDamage.Scope __state){__state=UivoDamage.Enter(null,true);}
static Exception Finalizer(Exception __exception,UivoDamage.Scope __state){UivoDamage.Restore(__state);return __exception;}
}
/// <summary>
/// Scales damage that reaches the stats without Scaled set. The target comes from the private
/// m_character field.
/// </summary>
[HarmonyPatch(typeof(CharacterStats),"ReceiveDamage",new Type[]{typeof(float)})]
static class FinalHealthDamage
{static void Prefix(CharacterStats __instance,ref float __0){if(!UivoDamage.Scaled)__0=UivoDamage.Loss(UivoDamage.Owner.GetValue(__instance) as Character,__0);}}
[HarmonyPatch(typeof(AffectHealth),"ActivateLocally",new Type[]{typeof(Character),typeof(object[])})]
static class HealthEffectSource
{
// The effect's SourceCharacter becomes the dealer for the health changes it causes.
static void Prefix(AffectHealth __instance,out UivoDamage.Scope __state){__state=UivoDamage.Enter(__instance.SourceCharacter);}
static Exception Finalizer(Exception __exception,UivoDamage.Scope __state){UivoDamage.Restore(__state);return __exception;}
}
[HarmonyPatch(typeof(CharacterStats),"AffectHealth",new Type[]{typeof(float)})]
static class FinalHealthEffect
{
// Only losses are scaled: the amount is negated, scaled and negated back, so -40 with one flag
// becomes -60. Heals pass through, and Scaled is not consulted here.
static void Prefix(CharacterStats __instance,ref float __0)
{if(__0<0)__0=-UivoDamage.Loss(UivoDamage.Owner.GetValue(__instance) as Character,-__0);}
}
}
