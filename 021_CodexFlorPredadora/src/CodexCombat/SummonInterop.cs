/*
 * Helpers that fit a Character into native targeting and detection. IsPlayerSide accepts only
 * living, initialized, active, targetable characters that are the local player or in the Player
 * faction. EnsureEmitter reuses or creates a DetectabilityEmitter, stores it in the private field
 * by reflection, puts it on the first detectability layer and returns its trigger collider.
 * Solidify turns a collider into a solid kinematic body that ignores its owner's movement
 * colliders. EnsureLockingPoint adds a small trigger sphere carrying a LockingPoint. EnsureEmitter
 * and EnsureLockingPoint throw when a required field or layer is missing.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CodexCombat
{
    internal static class SummonInterop
    {
        /// <summary>
        /// Looked up once, when the class is initialized; a null result makes every EnsureEmitter
        /// call throw.
        /// </summary>
        private static readonly FieldInfo EmitterField = typeof(Character).GetField("m_detectabilityEmitter", BindingFlags.NonPublic | BindingFlags.Instance);
        internal static bool IsPlayerSide(Character candidate)
        {
            return candidate != null && candidate.Alive && candidate.Stats != null && !candidate.QuestNonTargetable && candidate.gameObject.activeInHierarchy && candidate.IsStartInitDone && candidate.IsLateInitDone && (candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player);
        }

        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new MissingFieldException("Character.m_detectabilityEmitter");
            DetectabilityEmitter emitter = owner.DetectabilityEmitter;
            // An emitter on the owner's own transform is replaced by one on a new child, so the
            // layer and collider changes below don't touch the character's root object.
            if (emitter == null || emitter.transform == owner.transform)
            {
                GameObject child = new GameObject("Codex_Detectabilidade");
                child.transform.SetParent(owner.transform, false);
                emitter = child.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            // Finds the lowest set bit of the emitter mask; a mask of 0b1000 gives layer 3. A mask
            // with no bit in 0..31 leaves layer at 32.
            int layer = 0;
            while (layer < 32 && (Global.DetectabilityEmittersMask & (1 << layer)) == 0) layer++;
            if (layer == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = 100f;
            emitter.VisualDetectability = 100f;
            Collider collider = emitter.GetComponent<Collider>();
            // A CharacterController is not reused as the detection trigger; in that case, or with
            // no collider, a 0.8-radius sphere is added.
            if (collider == null || collider is CharacterController)
            {
                SphereCollider sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f;
                collider = sphere;
            }
            collider.isTrigger = true;
            collider.enabled = true;
            emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return collider;
        }

        internal static void Solidify(Character owner, Collider hurtbox)
        {
            hurtbox.isTrigger = false;
            // A kinematic Rigidbody without gravity is not moved by physics, so the now solid
            // collider stays where its parent puts it.
            Rigidbody body = hurtbox.gameObject.GetComponent<Rigidbody>() ?? hurtbox.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // Stops the solid hurtbox from colliding with the owner's own movement colliders.
            if (owner.CharacterController != null) Physics.IgnoreCollision(hurtbox, owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null) Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider, true);
        }

        internal static SphereCollider EnsureLockingPoint(Character owner, Vector3 offset)
        {
            int layer = LayerMask.NameToLayer("LockingPoints");
            // Throws if the layer name is unknown or if the locking-point mask excludes that
            // layer.
            if (layer < 0 || (Global.LockingPointsMask & (1 << layer)) == 0) throw new InvalidOperationException("Native LockingPoints layer unavailable");
            GameObject child = new GameObject("Codex_MiraNativa");
            child.transform.SetParent(owner.transform, false);
            child.transform.localPosition = offset;
            child.layer = layer;
            SphereCollider sphere = child.AddComponent<SphereCollider>();
            sphere.radius = 0.18f;
            sphere.isTrigger = true;
            LockingPoint point = child.AddComponent<LockingPoint>();
            point.OwnerChar = owner;
            point.HideFlare = false;
            return sphere;
        }
    }
}
