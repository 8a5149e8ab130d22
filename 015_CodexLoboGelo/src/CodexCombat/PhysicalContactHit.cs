/*
 * Resolves a physical contact hit from a source object on a target character. It uses the target's
 * facing, blocking state and held weapon to decide whether the hit is blocked. An unblocked hit
 * goes to ReceiveHit and Apply returns false, while a blocked one goes to ReceiveBlock and returns
 * true.
 */
using UnityEngine;

namespace CodexCombat {
    internal static class PhysicalContactHit {
        internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle) { return blockable && blocking && hasWeapon && angle < blockAngle; }
        internal static bool Apply(MonoBehaviour source, Character dealer, Character target, float damage, Vector3 direction, float impact, bool blockable) {
            Vector3 toSource = source.transform.position - target.transform.position;
            // A source at the target's own position has no direction, so 180 degrees is used, as
            // if the hit came from straight behind.
            float attack = toSource.sqrMagnitude > 0.000001f ? Vector3.Angle(target.transform.forward, toSource) : 180f;
            Weapon w = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
            float block = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
            DamageList dl = new DamageList(DamageType.Types.Physical, damage);
            if (!CanBlock(blockable, target.Blocking, w != null, attack, block)) { target.ReceiveHit(null, dl, direction, target.CenterPosition, 45f, 1f, dealer, impact, true); return false; }
            float hit = direction.AngleDir(target.transform.forward, Vector3.up);
            if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H) {
                target.Stats.GetMitigatedDamage((Tag[])null, ref dl, false);
                // A tenth of the mitigated damage still lands, so 80 gives 8. Pushback adds the
                // curve values at the inflicted damage and at impact, each clamped to 0–200, and
                // caps the sum at 60.
                float inflicted = dl.TotalDamage * .1f; AnimationCurve impulse = CharacterManager.Instance.DeathImpulseCurve; Vector3 pushback = direction * Mathf.Clamp(impulse.Evaluate(Mathf.Clamp(inflicted,0f,200f)) + impulse.Evaluate(Mathf.Clamp(impact,0f,200f)), 0f, 60f);
                target.VitalityHit(dealer, inflicted, pushback);
            }
            target.ReceiveBlock(source, damage, direction, attack, hit, dealer, impact);
            return true;
        }
    }
}
