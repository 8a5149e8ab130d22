/*
 * Resolves a physical contact hit from a source object on a target character. CanBlock is the pure
 * rule. Apply either delivers a normal hit and returns false, or routes it through the target's
 * block and returns true.
 */
using System;
using UnityEngine;

namespace CodexCombat
{
    internal static class ChefeFornalhaPhysicalContactHit
    {
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        {
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }

        internal static bool Apply(MonoBehaviour source, Character dealer, Character target,
            float damage, Vector3 direction, float impact, bool blockable)
        {
            var towardSource = source.transform.position - target.transform.position;
            // Angle between the target's facing and the direction to the source. When both share a
            // position, it falls back to 180, meaning directly behind.
            float angle = towardSource.sqrMagnitude > 0.000001f
                ? Vector3.Angle(target.transform.forward, towardSource) : 180;
            // A shield user blocks with the left-hand item and the shield angle constant; anyone
            // else uses the current weapon and the normal angle.
            var weapon = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            var normalDamage = new DamageList(DamageType.Types.Physical, damage);

            if (!CanBlock(blockable, target.Blocking, weapon != null, angle, blockAngle))
            {
                target.ReceiveHit(null, normalDamage, direction, target.CenterPosition, 45, 1, dealer, impact);
                return false;
            }

            float impactAngle = UnityEngineExtensions.AngleDir(direction, target.transform.forward, Vector3.up);
            // A blocking halberd still takes vitality damage, computed as mitigated damage plus
            // 0.1, times 0.1. For example, 50 mitigated gives 5.01. Knockback is direction times
            // the curve values for vitality and impact, summed and clamped to 0–60.
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.Halberd_2H)
            {
                // GetMitigatedDamage rewrites normalDamage through the ref parameter.
                target.Stats.GetMitigatedDamage(null, ref normalDamage, false);
                float vitality = (normalDamage.TotalDamage + 0.1f) * 0.1f;
                var curve = CharacterManager.Instance.DeathImpulseCurve;
                var knock = direction * Mathf.Clamp(curve.Evaluate(Mathf.Clamp(vitality, 0, 200))
                    + curve.Evaluate(Mathf.Clamp(impact, 0, 200)), 0, 60);
                target.VitalityHit(dealer, vitality, knock);
            }
            target.ReceiveBlock(source, damage, direction, angle, impactAngle, dealer, impact);
            return true;
        }
    }
}
