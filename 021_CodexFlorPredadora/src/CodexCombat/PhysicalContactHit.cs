/*
 * Resolves a physical melee contact against a character. Apply measures the angle between the
 * target's facing and the attacker, picks the shield or current weapon with its matching block
 * angle, and asks CanBlock whether the hit is stopped. An unblocked hit goes to ReceiveHit as
 * physical damage. A blocked hit goes to ReceiveBlock, and a FistW_2H user also loses vitality.
 * The return value tells the caller whether the hit was blocked.
 */
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        /// <summary>
        /// All four conditions must hold, and the angle test is strict, so an attacker at exactly
        /// blockAngle is not blocked.
        /// </summary>
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        {
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }

        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage, Vector3 direction, float impact, bool blockable)
        {
            Vector3 toAttacker = source.transform.position - target.transform.position;
            // When both positions coincide the direction is undefined, so 180 is used, and the
            // block then fails unless blockAngle exceeds 180.
            float angle = toAttacker.sqrMagnitude > 0.000001f ? Vector3.Angle(target.transform.forward, toAttacker) : 180f;
            Weapon held = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            DamageList hit = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, held != null, angle, blockAngle))
            {
                target.ReceiveHit(null, hit, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }
            float blockDirection = direction.AngleDir(target.transform.forward, Vector3.up);
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                // hit is passed by ref and wearDamage is read from it afterwards, so it is 10% of
                // the mitigated total; 20 after mitigation gives 2.
                target.Stats.GetMitigatedDamage(null, ref hit, false);
                float wearDamage = hit.TotalDamage * 0.1f;
                UnityEngine.AnimationCurve curve = CharacterManager.Instance.DeathImpulseCurve;
                // Both curve inputs are clamped to 0..200 and the summed push to 0..60 before it
                // scales the direction.
                Vector3 wearImpact = direction * Mathf.Clamp(curve.Evaluate(Mathf.Clamp(wearDamage, 0f, 200f)) + curve.Evaluate(Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
                target.VitalityHit(dealer, wearDamage, wearImpact);
            }
            target.ReceiveBlock(source, damage, direction, angle, blockDirection, dealer, impact);
            return true;
        }
    }
}
