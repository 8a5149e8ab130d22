/*
 * Applies one physical contact hit from a source object to a target character, either as a normal
 * hit or as a block. CanBlock holds the pure decision. Apply works out the facing angle and the
 * block angle from the target's shield state, then calls ReceiveHit or ReceiveBlock and returns
 * true only when the hit was blocked.
 */
namespace CodexCombat {
    internal static class PhysicalContactHit {
        internal static bool CanBlock(bool blockable, bool blocking,
                                      bool hasWeapon, float angle,
                                      float blockAngle) {
            // Every condition is required, and the angle must be strictly below the limit.
            return blockable && blocking && hasWeapon && angle < blockAngle;
        }
        internal static bool Apply(UnityEngine.MonoBehaviour source,
                                   Character dealer, Character target,
                                   float damage, UnityEngine.Vector3 direction,
                                   float impact, bool blockable) {
            var delta = source.transform.position - target.transform.position;
            // Measures the angle between the target's facing and the direction to the source. A
            // source sitting on the target (squared distance of 1e-6 or less) is treated as coming
            // from directly behind, at 180.
            var angle = delta.sqrMagnitude > 0.000001f
                ? UnityEngine.Vector3.Angle(target.transform.forward, delta)
                : 180f;
            // With a shield, the left-hand item and the shield block angle apply. Otherwise the
            // current weapon and the normal block angle apply.
            Weapon weapon = target.ShieldEquipped
                ? target.LeftHandWeapon : target.CurrentWeapon;
            float blockAngle = target.ShieldEquipped
                ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            var payload = new DamageList(
                DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking,
                    !(weapon == null), angle, blockAngle)) {
                // An unblocked hit delivers the full physical damage at the target's centre,
                // crediting the dealer with the impact.
                target.ReceiveHit(null, payload, direction,
                    target.CenterPosition, 45f, 1f, dealer, impact, true);
                return false;
            }
            // The sign of the hit's side relative to the target's facing is passed on to
            // ReceiveBlock.
            float blockAngleDir = UnityEngineExtensions.AngleDir(
                direction, target.transform.forward,
                UnityEngine.Vector3.up);
            // Blocking with a two-handed fist weapon still lets a vitality hit through. For
            // example, 50 mitigated damage gives 5 vitality.
            if (target.CurrentWeapon != null &&
                target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H) {
                // The payload is changed by reference, so TotalDamage below is counted after the
                // target's mitigation.
                target.Stats.GetMitigatedDamage(null, ref payload, false);
                float vitality = payload.TotalDamage * 0.1f;
                UnityEngine.AnimationCurve curve =
                    CharacterManager.Instance.DeathImpulseCurve;
                // The impulse size is the curve value of the clamped vitality plus that of the
                // clamped impact, capped at 60, applied along the hit direction.
                UnityEngine.Vector3 impulse = direction * UnityEngine.Mathf.Clamp(
                    curve.Evaluate(UnityEngine.Mathf.Clamp(
                        vitality, 0f, 200f)) +
                    curve.Evaluate(UnityEngine.Mathf.Clamp(
                        impact, 0f, 200f)), 0f, 60f);
                target.VitalityHit(dealer, vitality, impulse);
            }
            target.ReceiveBlock(source, damage, direction, angle,
                blockAngleDir, dealer, impact);
            return true;
        }
    }
}
