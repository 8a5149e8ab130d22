/*
 * Resolves one physical melee contact by deciding from the target's facing, blocking state and
 * guard whether the hit lands or is blocked. The return value is true only when the hit is
 * blocked.
 */
using UnityEngine;

namespace CodexCombat
{
    internal static class PhysicalContactHit
    {
        /// <summary>
        /// The angle comparison is strict, so a hit at exactly blockAngle degrees is not blocked.
        /// </summary>
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
            => blockable && blocking && hasWeapon && angle < blockAngle;

        internal static bool Apply(
            MonoBehaviour source,
            Character dealer,
            Character target,
            float damage,
            Vector3 direction,
            float impact,
            bool blockable)
        {
            Vector3 delta = source.transform.position - target.transform.position;
            // This is the angle between the target's forward and the direction to the source.
            // Coincident positions give 180, which fails the block test.
            float angle = delta.sqrMagnitude > 1e-06f
                ? Vector3.Angle(target.transform.forward, delta)
                : 180f;
            // With a shield, the left-hand item and the shield angle apply. Otherwise the current
            // weapon and the normal block angle apply.
            Weapon shield = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;

            DamageList damages = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, shield != null, angle, blockAngle))
            {
                target.ReceiveHit(null, damages, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }

            float horizontal = UnityEngineExtensions.AngleDir(direction, target.transform.forward, Vector3.up);
            // Blocking with a two-handed fist weapon still costs vitality: a tenth of the
            // mitigated damage. The push strength sums curve values for vitality and impact and is
            // clamped to 0–60.
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H)
            {
                target.Stats.GetMitigatedDamage(null, ref damages, false);
                float vitality = damages.TotalDamage * 0.1f;
                AnimationCurve curve = CharacterManager.Instance.DeathImpulseCurve;
                Vector3 counter = direction * Mathf.Clamp(
                    curve.Evaluate(Mathf.Clamp(vitality, 0f, 200f))
                    + curve.Evaluate(Mathf.Clamp(impact, 0f, 200f)),
                    0f, 60f);
                target.VitalityHit(dealer, vitality, counter);
            }
            target.ReceiveBlock(source, damage, direction, angle, horizontal, dealer, impact);
            return true;
        }
    }
}
