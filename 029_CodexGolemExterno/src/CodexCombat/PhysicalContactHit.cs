/*
 * Settles one physical contact hit from a source object against a target character, either as a
 * normal hit or as a block. Apply measures the angle between the target's facing and the direction
 * to the source. It picks the shield (left hand) or current weapon along with the matching block
 * angle, and lets CanBlock decide. Unblocked hits go through ReceiveHit, and blocked hits through
 * ReceiveBlock. A blocker holding a two-handed fist weapon also takes a vitality hit.
 */
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
        {
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }

        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage,
            Vector3 direction, float impact, bool blockable)
        {
            var fromTarget = source.transform.position - target.transform.position;
            // When source and target sit at the same point the direction has no length, so the
            // angle is set to 180, which treats the hit as coming from directly behind.
            var angle = fromTarget.sqrMagnitude > 0.000001f
                ? Vector3.Angle(target.transform.forward, fromTarget)
                : 180f;
            var blockingWeapon = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            var blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            var amount = new DamageList(DamageType.Types.Physical, damage);
            // All four conditions must hold; for example, a blocking target with no weapon in the
            // chosen hand is always hit normally, and Apply returns false.
            if (!CanBlock(blockable, target.Blocking, blockingWeapon != null, angle, blockAngle))
            {
                target.ReceiveHit(null, amount, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }

            var sign = UnityEngineExtensions.AngleDir(direction, target.transform.forward, Vector3.up);
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                target.Stats.GetMitigatedDamage(null, ref amount, false);
                // The vitality hit is 10% of the mitigated damage; for example, 50 mitigated gives
                // 5. Each curve input is clamped to 0..200 and the summed impulse to 0..60.
                var cannonVitality = amount.TotalDamage * 0.1f;
                var curve = CharacterManager.Instance.DeathImpulseCurve;
                var momentum = direction * Mathf.Clamp(
                    curve.Evaluate(Mathf.Clamp(cannonVitality, 0f, 200f)) +
                    curve.Evaluate(Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
                target.VitalityHit(dealer, cannonVitality, momentum);
            }
            target.ReceiveBlock(source, damage, direction, angle, sign, dealer, impact);
            return true;
        }
    }
}
