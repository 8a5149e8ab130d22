/*
 * Decides which characters the encounter monsters may target and hit, and gives a monster's native
 * body a trigger detectability emitter. A target must be a local player or a Player-faction
 * character that is alive, active, fully initialized and close in height; damage checks and
 * opponent searches also exclude safe areas through Plugin.AllowsDamage.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CodexFendaHostil
{
    internal static class SummonCombat
    {
        /// <summary>
        /// Looked up once by reflection; null when the field is absent, which EnsureEmitter turns
        /// into an exception.
        /// </summary>
        private static readonly FieldInfo EmitterField = typeof(Character).GetField(
            "m_detectabilityEmitter", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool CanTarget(Character candidate, Vector3 origin, float maxHeight)
        {
            if (candidate == null || !candidate.Alive || candidate.Stats == null || candidate.QuestNonTargetable ||
                !candidate.gameObject.activeInHierarchy || !candidate.IsStartInitDone ||
                !candidate.IsLateInitDone || Mathf.Abs(candidate.transform.position.y - origin.y) > maxHeight) return false;
            return candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player;
        }

        /// <summary>
        /// Allows hits on any targetable character within 8 vertically outside safe areas, but
        /// never on the attacker itself.
        /// </summary>
        internal static bool CanDamage(Character attacker, Character candidate, Vector3 origin)
        {
            return candidate != attacker && CanTarget(candidate, origin, 8f) &&
                Plugin.AllowsDamage(candidate.transform.position);
        }

        /// <summary>
        /// Returns the closest valid target within 12 vertically, outside safe areas and strictly
        /// inside the radius, or null.
        /// </summary>
        internal static Character NearestOpponent(Vector3 origin, float radius)
        {
            if (CharacterManager.Instance == null) return null;
            Character best = null;
            float sqr = radius * radius;
            foreach (Character candidate in CharacterManager.Instance.Characters.Values)
            {
                if (!CanTarget(candidate, origin, 12f) || !Plugin.AllowsDamage(candidate.transform.position)) continue;
                float distance = (candidate.transform.position - origin).sqrMagnitude;
                if (distance >= sqr) continue;
                best = candidate; sqr = distance;
            }
            return best;
        }

        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new MissingFieldException("Character.m_detectabilityEmitter");
            DetectabilityEmitter emitter = owner.DetectabilityEmitter;
            // A missing emitter, or one sitting on the character's own transform, is replaced by a
            // new child object written into the private field.
            if (emitter == null || emitter.transform == owner.transform)
            {
                GameObject emitterObject = new GameObject("Fenda_Detectabilidade");
                emitterObject.transform.SetParent(owner.transform, false);
                emitter = emitterObject.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            int i = 0;
            // Picks the lowest layer set in the mask: a mask with only bits 9 and 12 set gives
            // layer 9; an empty mask throws.
            for (; i < 32 && (Global.DetectabilityEmittersMask & (1 << i)) == 0; i++) { }
            if (i == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = i;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false; emitter.CanAlert = true;
            emitter.Detectability = 100f; emitter.VisualDetectability = 100f;
            Collider collider = emitter.GetComponent<Collider>();
            // A CharacterController is not used as the trigger; a sphere of radius 0.8 is added
            // instead.
            if (collider == null || collider is CharacterController)
            {
                SphereCollider sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f; collider = sphere;
            }
            collider.isTrigger = true; collider.enabled = true; emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return collider;
        }

        /// <summary>
        /// Stops physics contacts between the given collider and the owner's controller and
        /// move-block collider, skipping either one that is null.
        /// </summary>
        internal static void IgnoreOwnColliders(Character owner, Collider hurtbox)
        {
            if (owner.CharacterController != null) Physics.IgnoreCollision(hurtbox, owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null) Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider, true);
        }
    }
}
