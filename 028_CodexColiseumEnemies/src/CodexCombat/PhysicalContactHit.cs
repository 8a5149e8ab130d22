/*
 * Resolves one physical hit from a source object against a target character and returns whether
 * the target blocked it. The block test uses the angle between the target's facing and the
 * direction to the source, and checks the shield's left-hand weapon and wider shield angle when a
 * shield is equipped. An unblocked hit goes to ReceiveHit in full. A blocked hit goes to
 * ReceiveBlock, and a two-handed fist weapon first takes a recoil hit of its own.
 */
using System;
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        /// <summary>
        /// All four conditions must hold, and the angle must be strictly smaller, so a hit at
        /// exactly blockAngle is not blocked.
        /// </summary>
        internal static bool CanBlock(
            bool blockable, bool blocking, bool hasWeapon,
            float angle, float blockAngle) =>
            blockable && blocking && hasWeapon && angle < blockAngle;
        internal static bool Apply(
            MonoBehaviour source, Character dealer, Character target,
            float damage, Vector3 direction, float impact, bool blockable)
        {
            Vector3 to = source.transform.position - target.transform.position;
            // When source and target share a position the direction is undefined, so the hit
            // counts as coming from directly behind (180 degrees).
            float angle = to.sqrMagnitude > 0.000001f
                ? Vector3.Angle(target.transform.forward, to) : 180f;
            Weapon blockWeapon = target.ShieldEquipped
                ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped
                ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            var dealt = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, blockWeapon != null,
                angle, blockAngle))
            {
                target.ReceiveHit(null, dealt, direction, target.CenterPosition,
                    45f, 1f, dealer, impact, true);
                return false;
            }

            float angleDir = direction.AngleDir(target.transform.forward, Vector3.up);
            if (target.CurrentWeapon != null &&
                target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                // The ref call overwrites dealt with mitigated values, but only the recoil uses
                // them; ReceiveBlock below still gets the raw damage. For example, 50 mitigated to
                // 40 gives 4 recoil damage.
                target.Stats.GetMitigatedDamage(null, ref dealt, false);
                float recoilDamage = dealt.TotalDamage * 0.1f;
                var curve = CharacterManager.Instance.DeathImpulseCurve;
                // The push along the hit direction is the curve value at recoil damage plus the
                // curve value at impact, each input clamped to 0..200 and the sum clamped to
                // 0..60.
                Vector3 recoil = direction * Mathf.Clamp(
                    curve.Evaluate(Mathf.Clamp(recoilDamage, 0f, 200f)) +
                    curve.Evaluate(Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
                target.VitalityHit(dealer, recoilDamage, recoil);
            }
            target.ReceiveBlock(source, damage, direction, angle,
                angleDir, dealer, impact);
            return true;
        }
    }
}
