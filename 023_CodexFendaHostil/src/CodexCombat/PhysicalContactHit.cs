/*
 * Decides whether a physical contact hit from a source object is blocked by the target or lands in
 * full. The block test combines the blockable flag, the target's blocking state, whether it holds
 * the relevant weapon, and the angle between the target's facing and the source's position. A
 * blocked hit goes to ReceiveBlock and returns true. Any other hit delivers the damage as physical
 * damage through ReceiveHit and returns false.
 */
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        { return blockable && blocking && hasWeapon && angle < blockAngle; }
        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage, Vector3 direction, float impact, bool blockable)
        {
            Vector3 hitDirection = source.transform.position - target.transform.position;
            // If the source sits on the target's position, the angle is taken as 180, as if the
            // hit came from behind, so the block check fails unless the block angle is larger.
            float angle = hitDirection.sqrMagnitude > 0.000001f ? Vector3.Angle(target.transform.forward, hitDirection) : 180f;
            // With a shield, the left-hand item and the shield block angle are used; otherwise the
            // current weapon and the normal block angle are used.
            Weapon weapon = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            DamageList damageList = new DamageList(DamageType.Types.Physical, damage);
            if (CanBlock(blockable, target.Blocking, weapon != null, angle, blockAngle))
            {
                float blockAngleDirection = direction.AngleDir(target.transform.forward, Vector3.up);
                // A two-handed fist weapon still blocks, but takes a tenth of the mitigated damage
                // as a vitality hit; for example, 50 total damage gives 5 vitality damage.
                if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
                {
                    target.Stats.GetMitigatedDamage(null, ref damageList, false);
                    float vitalityDamage = damageList.TotalDamage * 0.1f;
                    AnimationCurve curve = CharacterManager.Instance.DeathImpulseCurve;
                    // Each curve input is clamped to 0..200 and the summed impulse to 0..60 before
                    // scaling the direction.
                    Vector3 force = direction * Mathf.Clamp(curve.Evaluate(Mathf.Clamp(vitalityDamage, 0f, 200f)) + curve.Evaluate(Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
                    target.VitalityHit(dealer, vitalityDamage, force);
                }
                target.ReceiveBlock(source, damage, direction, angle, blockAngleDirection, dealer, impact);
                return true;
            }
            target.ReceiveHit(null, damageList, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
            return false;
        }
    }
}
