/*
 * Chooses and checks the target for the cast. Find returns the locked target when it is Valid, and
 * otherwise the valid character in range with the lowest score. Ground projects a target onto the
 * floor beneath it.
 */
using UnityEngine;
namespace CodexMarcaCarrasco
{
    internal static class MarkTarget
    {
        internal const float Range = 15f;
        internal static Character Find(Character owner)
        {
            if (owner == null || owner.TargetingSystem == null) return null;
            var locked = owner.TargetingSystem.LockedCharacter; if (Valid(owner, locked)) return locked;
            Character best = null; var score = float.MaxValue; var seen = new System.Collections.Generic.HashSet<Character>();
            foreach (var collider in Physics.OverlapSphere(owner.CenterPosition, Range, LayerMask.GetMask("Hitbox"), QueryTriggerInteraction.Collide))
            {
                var character = collider.GetComponentInParent<Hitbox>()?.OwnerChar; if (!seen.Add(character) || !Valid(owner, character)) continue;
                var offset = character.CenterPosition - owner.CenterPosition;
                // The score is the distance plus 0.13 per degree off facing. Ten units at 20
                // degrees scores 12.6, which beats 8 units at 40 degrees, which scores 13.2.
                var value = Vector3.Angle(owner.transform.forward, offset) * .13f + offset.magnitude;
                if (value < score) { best = character; score = value; }
            }
            return best;
        }
        internal static bool Valid(Character owner, Character target)
        {
            if (target == null || target == owner || !target.Alive || target.Invincible || target.IsLocalPlayer || !owner.TargetingSystem.IsTargetable(target)) return false;
            // A target must be within 15 units and 55 degrees of forward, with no environment
            // between the two centres.
            var offset = target.CenterPosition - owner.CenterPosition; return offset.sqrMagnitude <= Range * Range && Vector3.Angle(owner.transform.forward, offset) <= 55f && !Physics.Linecast(owner.CenterPosition, target.CenterPosition, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Casts 4 units down from 1.8 above the feet, and uses the feet position when nothing is
        /// hit.
        /// </summary>
        internal static Vector3 Ground(Character target) => Physics.Raycast(target.transform.position + Vector3.up * 1.8f, Vector3.down, out var hit, 4f, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore) ? hit.point : target.transform.position;
    }
}
