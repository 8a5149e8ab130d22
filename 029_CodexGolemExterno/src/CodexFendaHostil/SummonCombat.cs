/*
 * Target selection and hurtbox setup for the ice golem's attacks. CanTarget accepts only living,
 * fully initialized, active characters within a height band that are the local player or in the
 * Player faction. CanDamage and NearestOpponent add the arena check from the boss plugin.
 * EnsureEmitter uses reflection to give the owner its own child detectability emitter with a
 * trigger collider. IgnoreOwnColliders then stops that collider from touching the owner's own
 * colliders.
 */
using System;
using UnityEngine;

namespace CodexFendaHostil
{
    /// <summary>
    /// Forwards to the boss plugin's check, which needs the boss scene to be active and the point
    /// to lie within the arena's horizontal radius.
    /// </summary>
    internal static class IceGolemFendaPlugin
    {
        internal static bool AllowsDamage(Vector3 point)
        {
            return CodexIceGolemBoss.Plugin.AllowsDamage(point);
        }
    }

    internal static class IceGolemSummonCombat
    {
        internal static bool CanTarget(Character candidate, Vector3 origin, float maxHeight)
        {
            return candidate != null && candidate.Alive && candidate.Stats != null &&
                !candidate.QuestNonTargetable && candidate.gameObject.activeInHierarchy &&
                candidate.IsStartInitDone && candidate.IsLateInitDone &&
                Mathf.Abs(candidate.transform.position.y - origin.y) <= maxHeight &&
                (candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player);
        }

        /// <summary>
        /// Damage allows an 8-unit height difference, tighter than the 12 units NearestOpponent
        /// uses when picking a target.
        /// </summary>
        internal static bool CanDamage(Character attacker, Character candidate, Vector3 origin)
        {
            return candidate != attacker && CanTarget(candidate, origin, 8f) &&
                IceGolemFendaPlugin.AllowsDamage(candidate.transform.position);
        }

        /// <summary>
        /// Each accepted candidate shrinks the search radius to its own distance, so the last one
        /// kept is the nearest. Ties keep the earlier one, and the result is null when none is
        /// strictly inside the radius.
        /// </summary>
        internal static Character NearestOpponent(Vector3 origin, float radius)
        {
            if (CharacterManager.Instance == null) return null;
            Character nearest = null;
            var radiusSqr = radius * radius;
            foreach (var candidate in CharacterManager.Instance.Characters.Values)
            {
                if (!CanTarget(candidate, origin, 12f) ||
                    !IceGolemFendaPlugin.AllowsDamage(candidate.transform.position)) continue;
                var distanceSqr = (candidate.transform.position - origin).sqrMagnitude;
                if (distanceSqr >= radiusSqr) continue;
                nearest = candidate;
                radiusSqr = distanceSqr;
            }
            return nearest;
        }

        /// <summary>
        /// Resolved once by reflection. If the private field does not exist this is null, and
        /// EnsureEmitter throws before changing anything.
        /// </summary>
        private static readonly System.Reflection.FieldInfo EmitterField =
            typeof(Character).GetField("m_detectabilityEmitter",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null)
                throw new MissingFieldException("Character.m_detectabilityEmitter");
            var emitter = owner.DetectabilityEmitter;
            // A missing emitter, or one on the owner's root transform, is replaced by a child
            // object so its layer and collider can be changed without altering the character root.
            if (emitter == null || emitter.transform == owner.transform)
            {
                var emitterObject = new GameObject("Fenda_Detectabilidade");
                emitterObject.transform.SetParent(owner.transform, false);
                emitter = emitterObject.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            // Uses the lowest layer whose bit is set in the emitter mask; for example, a mask with
            // bits 9 and 12 set gives layer 9. An empty mask throws.
            var layer = 0;
            while (layer < 32 && (Global.DetectabilityEmittersMask & (1 << layer)) == 0) layer++;
            if (layer == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = 100f;
            emitter.VisualDetectability = 100f;

            var collider = emitter.GetComponent<Collider>();
            // A CharacterController also counts as a Collider but is not reused; a 0.8-radius
            // sphere is added in its place.
            if (collider == null || collider is CharacterController)
            {
                var sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f;
                collider = sphere;
            }
            collider.isTrigger = true;
            collider.enabled = true;
            emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return collider;
        }

        /// <summary>
        /// Expects a non-null hurtbox; each owner collider that exists is excluded from contact
        /// with it.
        /// </summary>
        internal static void IgnoreOwnColliders(Character owner, Collider hurtbox)
        {
            if (owner.CharacterController != null)
                Physics.IgnoreCollision(hurtbox, owner.CharacterController);
            if (owner.CharMoveBlockCollider != null)
                Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider);
        }
    }
}
