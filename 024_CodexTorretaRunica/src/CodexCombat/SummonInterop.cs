/*
 * Prepares a Character for the game's native detection and lock-on. EnsureEmitter gives it a
 * detectability emitter on a child object with a trigger sensor. Solidify turns a hurtbox into a
 * solid kinematic collider that ignores its owner. EnsureLockingPoint adds a lock-on child at an
 * offset. IsPlayerSide is the filter for characters counted on the player's side.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace CodexCombat
{
    static class SummonInterop
    {
        /// <summary>
        /// Reflection handle to the private emitter field. It is null when the field is not found,
        /// and EnsureEmitter then throws before changing anything.
        /// </summary>
        static readonly System.Reflection.FieldInfo EmitterField = typeof(Character).GetField("m_detectabilityEmitter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        internal static bool IsPlayerSide(Character candidate)
        {
            // Passes only a live character that has stats, is quest-targetable, is active and has
            // finished both init phases. The local player passes, and so does any member of the
            // Player faction.
            return candidate != null && candidate.Alive && candidate.Stats != null && !candidate.QuestNonTargetable &&
                candidate.gameObject.activeInHierarchy && candidate.IsStartInitDone && candidate.IsLateInitDone &&
                (candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player);
        }
        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new MissingFieldException("Character.m_detectabilityEmitter");
            DetectabilityEmitter emitter = owner.DetectabilityEmitter;
            // An emitter on the owner's own transform is replaced by one on a dedicated child. The
            // private field is then rewritten so DetectabilityEmitter returns the new one.
            if (emitter == null || emitter.transform == owner.transform)
            {
                GameObject child = new GameObject("Codex_Detectabilidade");
                child.transform.SetParent(owner.transform, false);
                emitter = child.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            // Takes the lowest layer set in the emitter mask. With bits 3 and 5 set, the loop
            // stops at 3. An empty mask runs to 32 and throws.
            int layer = 0;
            while (layer < 32)
            {
                if ((Global.DetectabilityEmittersMask & (1 << layer)) != 0) break;
                layer++;
            }
            if (layer == 32) throw new InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = 100f;
            emitter.VisualDetectability = 100f;
            Collider sensor = emitter.GetComponent<Collider>();
            // A CharacterController is not reused as the sensor, so a trigger sphere of radius 0.8
            // is added instead.
            if (sensor == null || sensor is UnityEngine.CharacterController)
            {
                SphereCollider created = emitter.gameObject.AddComponent<SphereCollider>();
                created.radius = 0.8f;
                sensor = created;
            }
            sensor.isTrigger = true;
            sensor.enabled = true;
            emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return sensor;
        }

        internal static void Solidify(Character owner, Collider hurtbox)
        {
            // A kinematic rigidbody without gravity lets the solid hurtbox take contacts without
            // falling or being pushed. Ignoring the owner's controller and move-block collider
            // stops it colliding with its own character.
            hurtbox.isTrigger = false;
            Rigidbody body = hurtbox.gameObject.GetComponent<Rigidbody>() ?? hurtbox.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            if (owner.CharacterController != null)
                Physics.IgnoreCollision(hurtbox, owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null)
                Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider, true);
        }

        internal static SphereCollider EnsureLockingPoint(Character owner, Vector3 offset)
        {
            int layer = LayerMask.NameToLayer("LockingPoints");
            // The layer must exist by name and also be in the game's locking-point mask; otherwise
            // nothing is created.
            if (layer < 0 || (Global.LockingPointsMask & (1 << layer)) == 0)
                throw new InvalidOperationException("Native LockingPoints layer unavailable");
            GameObject point = new GameObject("Codex_MiraNativa");
            point.transform.SetParent(owner.transform, false);
            point.transform.localPosition = offset;
            point.layer = layer;
            SphereCollider collider = point.AddComponent<SphereCollider>();
            collider.radius = 0.18f;
            collider.isTrigger = true;
            LockingPoint lockingPoint = point.AddComponent<LockingPoint>();
            lockingPoint.OwnerChar = owner;
            lockingPoint.HideFlare = false;
            return collider;
        }
    }
}
