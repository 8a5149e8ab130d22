/*
 * Resolves one physical contact hit against a target as either a normal hit or a guard. Apply
 * measures the angle between the target's facing and the direction to the source, then picks the
 * shield or the current weapon, and passes both to CanBlock. An unblocked hit goes through
 * ReceiveHit and returns false. A blocked one goes through ReceiveBlock and returns true.
 */
using System;
using UnityEngine;

namespace CodexCombat
{
    /// <summary>
    /// Applicação da hitbox física com o mesmo fluxo de Guard que golpes vanilla usam.
    /// O chamador continua responsável pelo único disparo do seu golpe por ativação.
    /// </summary>
    internal static class PhysicalContactHit
    {
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        {
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }

        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage,
            Vector3 direction, float impact, bool blockable)
        {
            Vector3 delta = source.transform.position - target.transform.position;
            // Source and target at the same spot give 180 degrees, which fails the angle check
            // unless the limit exceeds 180.
            float angle = delta.sqrMagnitude > 0.000001f ? Vector3.Angle(target.transform.forward, delta) : 180f;
            Weapon shield = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float limit = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            DamageList hit = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, shield != null, angle, limit))
            {
                target.ReceiveHit(null, hit, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }
            float side = direction.AngleDir(target.transform.forward, Vector3.up);
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                target.Stats.GetMitigatedDamage(null, ref hit, false);
                // Two-handed fists take a share of the hit even when blocking: a mitigated total
                // of 80 gives 8 vitality, and the summed curve impulse is clamped to 60.
                float vitality = hit.TotalDamage * 0.1f, attacker =
                    CharacterManager.Instance.DeathImpulseCurve.Evaluate(Mathf.Clamp(vitality, 0f, 200f)) +
                    CharacterManager.Instance.DeathImpulseCurve.Evaluate(Mathf.Clamp(impact, 0f, 200f));
                target.VitalityHit(dealer, vitality, direction * Mathf.Clamp(attacker, 0f, 60f));
            }
            target.ReceiveBlock(source, damage, direction, angle, side, dealer, impact);
            return true;
        }
    }
}
