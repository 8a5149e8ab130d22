/*
 * Resolves a physical hit on a Character as either full physical damage or a block. A block needs
 * a blockable hit, a blocking target holding a weapon, and an attacker inside that weapon's block
 * cone. Apply returns true only for a block.
 */
using System;
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        /// <summary>
        /// The comparison is strict: an angle exactly at the limit is not blocked.
        /// </summary>
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        {
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }

        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage, Vector3 direction, float impact, bool blockable)
        {
            Vector3 toAttacker = source.transform.position - target.transform.position;
            // When attacker and target overlap, the angle falls back to 180°, as if the hit came
            // from directly behind.
            float angle = toAttacker.sqrMagnitude > 0.000001f ? Vector3.Angle(target.transform.forward, toAttacker) : 180f;
            // A target with a shield blocks with its left-hand item and the shield's angle.
            Weapon weapon = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            DamageList list = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, weapon != null, angle, blockAngle))
            {
                target.ReceiveHit(null, list, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }

            float hitAngle = UnityEngineExtensions.AngleDir(direction, target.transform.forward, Vector3.up);
            // Blocking with a two-handed fist weapon still costs vitality. Damage after mitigation
            // times 0.1 is the stamina loss, and knockback is the sum of two curve samples,
            // clamped to 0–60. Example: 50 mitigated damage gives a loss of 5.
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                target.Stats.GetMitigatedDamage(null, ref list, false);
                float staminaLoss = list.TotalDamage * 0.1f;
                AnimationCurve deathImpulse = CharacterManager.Instance.DeathImpulseCurve;
                Vector3 forceDirection = direction * Mathf.Clamp(deathImpulse.Evaluate(Mathf.Clamp(staminaLoss, 0f, 200f)) + deathImpulse.Evaluate(Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
                target.VitalityHit(dealer, staminaLoss, forceDirection);
            }
            target.ReceiveBlock(source, damage, direction, angle, hitAngle, dealer, impact);
            return true;
        }
    }
}
