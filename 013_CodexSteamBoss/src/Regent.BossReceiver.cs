/*
 * Turns a native Character into a shell the boss motor moves. Initialize disables the body's AI,
 * navigation, control, root motion, controller and colliders, freezes its rigidbodies, and adds
 * one hitbox capsule and one locking point. A CharacterController on this component's object does
 * the moving, and LateUpdate copies its pose onto the body each frame while reapplying the freeze.
 * Resize scales the added shapes per phase.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using CodexFendaHostil;
using CodexCombat;

namespace CodexSteamBoss
{
    internal sealed class BossReceiver : MonoBehaviour
    {
        Character _body;
        Collider[] _original;
        Rigidbody[] _rigidbodies;
        CapsuleCollider _hurt;
        SphereCollider _lock;
        Transform _aim;
        Collider _emitter;
        internal CharacterController Movement { get; private set; }

        internal void Initialize(Character body)
        {
            _body = body;
            var ai = body.GetComponent<CharacterAI>();
            if (ai != null) ai.enabled = false;
            var agent = body.GetComponent<NavMeshAgent>();
            if (agent != null) agent.enabled = false;
            var control = body.GetComponent<CharacterControl>();
            if (control != null) control.enabled = false;
            body.Animator.applyRootMotion = false;
            if (body.CharacterController != null)
                body.CharacterController.enabled = false;
            // Every collider present now, inactive ones included, is remembered and switched off.
            _original = body.GetComponentsInChildren<Collider>(true);
            foreach (var collider in _original)
                collider.enabled = false;
            _rigidbodies = body.GetComponentsInChildren<Rigidbody>(true);
            foreach (var rigidbody in _rigidbodies)
            {
                rigidbody.isKinematic = true;
                rigidbody.useGravity = false;
            }
            var hitboxLayer = LayerMask.NameToLayer("Hitbox");
            var lockingLayer = LayerMask.NameToLayer("LockingPoints");
            // Both layers are looked up by name, and initialization throws before creating
            // anything if either is missing.
            if (hitboxLayer < 0 || lockingLayer < 0) throw new Exception("Native boss layers unavailable");

            var receiver = new GameObject("Regent_NativeDamageReceiver");
            receiver.transform.SetParent(body.transform, false);
            receiver.layer = hitboxLayer;
            _hurt = receiver.AddComponent<CapsuleCollider>();
            var receiverBody = receiver.AddComponent<Rigidbody>();
            receiverBody.isKinematic = true;
            receiverBody.useGravity = false;
            var hitbox = receiver.AddComponent<Hitbox>();
            hitbox.OwnerChar = body;
            hitbox.Melee = true;
            hitbox.Ranged = true;
            // Reflection replaces the character's private hitbox list with an array holding only
            // the new hitbox, so hits land on this capsule alone; a missing field throws.
            var field = typeof(Character).GetField("m_hitboxes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException("Character.m_hitboxes");
            field.SetValue(body, new[] { hitbox });
            SummonCombat.IgnoreOwnColliders(body, _hurt);

            var aim = new GameObject("Regent_NativeAim");
            aim.transform.SetParent(body.transform, false);
            aim.layer = lockingLayer;
            _aim = aim.transform;
            _lock = aim.AddComponent<SphereCollider>();
            _lock.radius = 0.2f;
            _lock.isTrigger = true;
            var point = aim.AddComponent<LockingPoint>();
            point.OwnerChar = body;

            _emitter = SummonCombat.EnsureEmitter(body);

            gameObject.layer = body.gameObject.layer;
            // The controller takes the body's layer, and Resize(0) below overrides its 0.9 radius.
            Movement = gameObject.AddComponent<CharacterController>();
            Movement.radius = .9f;
            Movement.skinWidth = .035f;
            Movement.stepOffset = .32f;
            Movement.slopeLimit = 45f;
            // The controller must not collide with the boss's own hurt capsule.
            Physics.IgnoreCollision(_hurt, Movement, true);
            Resize(0);
        }

        /// <summary>
        /// Phase 0 is 4.2 high with radius 1, and phases 1 and 2 are 3.6 and 3.4 high with radius
        /// 0.7. Both capsules sit on the feet, and the lock point goes at 65% of height, 2.73 in
        /// phase 0.
        /// </summary>
        internal void Resize(int phase)
        {
            var height = BossRules.Heights[phase];
            _hurt.height = height;
            _hurt.radius = phase == 0 ? 1f : .7f;
            _hurt.center = Vector3.up * height * .5f;
            Movement.height = height;
            Movement.radius = phase == 0 ? 1f : .7f;
            Movement.center = Vector3.up * height * .5f;
            _aim.localPosition = Vector3.up * height * .65f;
        }

        /// <summary>
        /// Stops the dead boss being hit or locked; each collider is checked for null first.
        /// </summary>
        internal void Dead()
        {
            if (_hurt != null) _hurt.enabled = false;
            if (_lock != null) _lock.enabled = false;
            if (_emitter != null) _emitter.enabled = false;
        }

        /// <summary>
        /// Runs after Update so the body matches the moved pose each frame, and the emitter
        /// collider is exempt from re-disabling.
        /// </summary>
        void LateUpdate()
        {
            if (_body == null) return;
            _body.transform.SetPositionAndRotation(transform.position, transform.rotation);
            foreach (var rigidbody in _rigidbodies)
                if (rigidbody != null)
                {
                    rigidbody.isKinematic = true;
                    rigidbody.useGravity = false;
                }
            foreach (var part in _original)
                if (part != null && part != _emitter)
                    part.enabled = false;
        }
    }
}
