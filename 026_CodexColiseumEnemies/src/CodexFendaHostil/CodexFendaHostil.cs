/*
 * Picks targets and sets up a hurtbox for a hostile summoned character. CanTarget admits only
 * live, fully initialised, targetable player-side characters within a vertical band of the origin.
 * NearestOpponent uses a 12 band and CanDamage an 8 band, and both also require the caller's area
 * predicate. EnsureEmitter gives the owner a trigger-collider detectability emitter on a layer
 * from the emitter mask. It writes that emitter into a private Character field by reflection.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CodexFendaHostil
{
    internal static class TrollOrcSummonCombat
    {
        internal static bool CanTarget(Character candidate, Vector3 origin, float maxHeight)
        {
            // The height test is the absolute vertical gap. Example: with an 8 band, a target 9
            // above or below the origin is rejected.
            if (candidate == null || !candidate.Alive || candidate.Stats == null || candidate.QuestNonTargetable || !candidate.gameObject.activeInHierarchy || !candidate.IsStartInitDone || !candidate.IsLateInitDone || Mathf.Abs(candidate.transform.position.y - origin.y) > maxHeight) return false;
            return candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player;
        }
        internal static bool CanDamage(Character attacker, Character candidate, Vector3 origin, Func<Vector3, bool> allowsDamage)
        { return candidate != attacker && CanTarget(candidate, origin, 8f) && allowsDamage(candidate.transform.position); }

        internal static Character NearestOpponent(Vector3 origin, float radius, Func<Vector3, bool> allowsDamage)
        {
            if (CharacterManager.Instance == null) return null;
            // bestSqr starts at radius squared, so a candidate at or beyond the radius is never
            // chosen. A tie keeps the one seen first. Distance is measured in 3D and compared
            // squared.
            Character best = null; float bestSqr = radius * radius;
            foreach (Character candidate in CharacterManager.Instance.Characters.Values)
            {
                if (!CanTarget(candidate, origin, 12f) || !allowsDamage(candidate.transform.position)) continue;
                float sqr = (candidate.transform.position - origin).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                best = candidate; bestSqr = sqr;
            }
            return best;
        }

        /// <summary>
        /// The field is looked up once; if it is missing, every EnsureEmitter call throws.
        /// </summary>
        private static readonly FieldInfo EmitterField = typeof(Character).GetField("m_detectabilityEmitter", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new MissingFieldException("Character.m_detectabilityEmitter");
            DetectabilityEmitter emitter = owner.DetectabilityEmitter;
            // A new child object is made when there is no emitter or it sits on the owner itself.
            // This keeps the layer change and the trigger collider off the character root.
            if (emitter == null || emitter.transform == owner.transform)
            {
                GameObject mount = new GameObject("Fenda_Detectabilidade");
                mount.transform.SetParent(owner.transform, false);
                emitter = mount.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            // The loop picks the lowest layer set in the mask. Example: a mask of 0b1000 gives
            // layer 3.
            int layer = 0;
            while (layer < 32 && (Global.DetectabilityEmittersMask & (1 << layer)) == 0) layer++;
            if (layer == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner; emitter.Faction = owner.Faction;
            emitter.UseLight = false; emitter.CanAlert = true;
            emitter.Detectability = 100f; emitter.VisualDetectability = 100f;
            Collider collider = emitter.GetComponent<Collider>();
            // A CharacterController counts as a Collider but is not used as the trigger, so a
            // sphere of radius 0.8 is added instead.
            if (collider == null || collider is CharacterController)
            {
                SphereCollider sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f;
                collider = sphere;
            }
            collider.isTrigger = true; collider.enabled = true;
            emitter.enabled = true; emitter.gameObject.SetActive(true);
            return collider;
        }

        internal static void IgnoreOwnColliders(Character owner, Collider hurtbox)
        {
            // Stops the hurtbox from colliding with the owner's own movement colliders.
            if (owner.CharacterController != null) Physics.IgnoreCollision(hurtbox, owner.CharacterController);
            if (owner.CharMoveBlockCollider != null) Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider);
        }
    }
}
