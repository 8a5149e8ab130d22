/*
 * Connects a character to native targeting. IsPlayerSide filters candidates; EnsureEmitter gives
 * the owner a detectability emitter with a trigger collider on the detectability layer; Solidify
 * turns a collider into a solid hurtbox; EnsureLockingPoint adds a lock-on target child. The
 * private emitter field is written through reflection, so EnsureEmitter throws if that field
 * cannot be found.
 */
using BepInEx;
using SideLoader;
using System.Reflection;
using UnityEngine;

namespace CodexCombat
{
    internal static class SummonInterop
    {
        /// <summary>
        /// Looked up once. It is null if Character has no such private field.
        /// </summary>
        private static readonly FieldInfo EmitterField =
            typeof(Character).GetField("m_detectabilityEmitter", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A character counts only if it is alive, initialised, active, targetable and either the
        /// local player or in the Player faction.
        /// </summary>
        internal static bool IsPlayerSide(Character candidate)
        {
            return candidate != null && candidate.Alive && candidate.Stats != null
                && !candidate.QuestNonTargetable && candidate.gameObject.activeInHierarchy
                && candidate.IsStartInitDone && candidate.IsLateInitDone
                && (candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player);
        }

        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new System.MissingFieldException("Character.m_detectabilityEmitter");
            var emitter = owner.DetectabilityEmitter;
            // A dedicated child is created when there is no emitter or the emitter sits on the
            // owner's own transform. That way the layer and collider changes below land on the
            // child, not on the character's root object.
            if (emitter == null || emitter.transform == owner.transform)
            {
                var child = new GameObject("Codex_Detectabilidade");
                child.transform.SetParent(owner.transform, false);
                emitter = child.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            int layer = 0;
            while (layer < 32 && 0 == (Global.DetectabilityEmittersMask & (1 << layer))) layer++;
            if (layer == 32) throw new System.InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction; emitter.UseLight = false; emitter.CanAlert = true;
            emitter.Detectability = 100; emitter.VisualDetectability = 100;
            var collider = emitter.GetComponent<Collider>();
            // CharacterController is itself a Collider, so it is refused here and a 0.8 radius
            // sphere is added instead of turning the movement collider into a trigger.
            if (collider == null || collider is CharacterController)
            {
                var sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.8f; collider = sphere;
            }
            collider.isTrigger = true; collider.enabled = true;
            emitter.enabled = true; emitter.gameObject.SetActive(true);
            return collider;
        }

        /// <summary>
        /// Makes the hurtbox a non-trigger with a kinematic, gravity-free rigidbody so it takes
        /// contacts without falling. Collisions with the owner's own controller and move-block
        /// collider are ignored so the hurtbox does not push its owner.
        /// </summary>
        internal static void Solidify(Character owner, Collider hurtbox)
        {
            hurtbox.isTrigger = false;
            var body = hurtbox.gameObject.GetComponent<Rigidbody>()
                ?? hurtbox.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;
            if (owner.CharacterController != null)
                Physics.IgnoreCollision(hurtbox, owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null)
                Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider, true);
        }

        internal static SphereCollider EnsureLockingPoint(Character owner, Vector3 offset)
        {
            // The layer must exist and be part of the locking mask, or this throws. Each call adds
            // another child and locking point.
            int layer = LayerMask.NameToLayer("LockingPoints");
            if (layer < 0 || 0 == (Global.LockingPointsMask & (1 << layer)))
                throw new System.InvalidOperationException("Native LockingPoints layer unavailable");
            var child = new GameObject("Codex_MiraNativa");
            child.transform.SetParent(owner.transform, false);
            child.transform.localPosition = offset;
            child.layer = layer;
            var collider = child.AddComponent<SphereCollider>();
            collider.radius = 0.18f; collider.isTrigger = true;
            var point = child.AddComponent<LockingPoint>();
            point.OwnerChar = owner; point.HideFlare = false;
            return collider;
        }
    }
}
