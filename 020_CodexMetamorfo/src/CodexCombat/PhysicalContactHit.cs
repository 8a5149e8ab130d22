/*
 * Resolves one physical melee contact against a target character as either a full hit or a block.
 * Apply measures the angle between the target's facing and the direction to the source, then picks
 * the shield or the current weapon and its block cone. CanBlock requires every condition at once.
 * Unblocked contact goes to ReceiveHit as raw physical damage, and blocked contact goes to
 * ReceiveBlock. The return value is true only when the hit was blocked.
 */
namespace CodexCombat
{
internal static class MetamorfoPhysicalContactHit
{
    internal static bool CanBlock(bool blockable, bool blocking, bool hasWeapon, float angle, float blockAngle)
    {
        return blockable && blocking && hasWeapon && angle < blockAngle;
    }

    internal static bool Apply(UnityEngine.MonoBehaviour source, Character dealer, Character target,
        float damage, UnityEngine.Vector3 direction, float impact, bool blockable)
    {
        UnityEngine.Vector3 toAttacker = source.transform.position - target.transform.position;
        // When source and target share a position, the direction is undefined, so the angle is
        // forced to 180 degrees. That lies outside any block cone below 180, so the hit lands.
        float angle = toAttacker.sqrMagnitude > 0.000001f
            ? UnityEngine.Vector3.Angle(target.transform.forward, toAttacker) : 180f;
        Weapon weapon = target.ShieldEquipped ? target.LeftHandWeapon : target.CurrentWeapon;
        float blockAngle = target.ShieldEquipped ? Weapon.SHIELD_BLOCK_ANGLE : Weapon.BLOCK_ANGLE;
        DamageList rawDamage = new DamageList(DamageType.Types.Physical, damage);
        bool blocked = CanBlock(blockable, target.Blocking, weapon != null, angle, blockAngle);
        if (!blocked)
        {
            target.ReceiveHit(null, rawDamage, direction, target.CenterPosition, 45f, 1f, dealer, impact, true);
            return false;
        }
        float hitAngle = UnityEngineExtensions.AngleDir(direction, target.transform.forward, UnityEngine.Vector3.up);
        // A blocking heavy-wand holder still loses vitality. The damage is mitigated by the
        // target's stats and a tenth of the result is drained, so 150 mitigated to 120 drains 12.
        if (target.CurrentWeapon != null && target.CurrentWeapon.Type == Weapon.WeaponType.HeavyWand)
        {
            target.Stats.GetMitigatedDamage(null, ref rawDamage, false);
            float drain = rawDamage.TotalDamage * 0.1f;
            UnityEngine.AnimationCurve curve = CharacterManager.Instance.DeathImpulseCurve;
            // The push length is the sum of two curve lookups, one for the drain and one for the
            // impact, each input clamped to 0–200, and the total is capped at 60.
            UnityEngine.Vector3 drainForce = direction * UnityEngine.Mathf.Clamp(
                curve.Evaluate(UnityEngine.Mathf.Clamp(drain, 0f, 200f)) + curve.Evaluate(UnityEngine.Mathf.Clamp(impact, 0f, 200f)), 0f, 60f);
            target.VitalityHit(dealer, drain, drainForce);
        }
        target.ReceiveBlock(source, damage, direction, angle, hitAngle, dealer, impact);
        return true;
    }
}
}
