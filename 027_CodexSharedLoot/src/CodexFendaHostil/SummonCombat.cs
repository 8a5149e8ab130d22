/*
 * Targeting helpers for summoned combatants. They decide which characters a summon may target or
 * damage and find the nearest one. They also give the summon's own character a detectability
 * emitter and keep its hurtbox from touching its own colliders. Targets are limited to live, fully
 * initialized, targetable players within a height band, and damage is further limited to positions
 * AllowsDamage accepts.
 */
using System;

namespace CodexFendaHostil {
    internal static class Plugin {
        /// <summary>
        /// Forwards the zone check to CodexColiseumEnemies.Plugin.AllowsDamage so the code below
        /// can call it by a short name.
        /// </summary>
        internal static bool AllowsDamage(UnityEngine.Vector3 p) { return CodexColiseumEnemies.Plugin.AllowsDamage(p); }
    }
    internal static class SummonCombat {
        /// <summary>
        /// A reflection handle to Character's private emitter field, resolved once. A null result
        /// makes EnsureEmitter throw.
        /// </summary>
        static readonly System.Reflection.FieldInfo EmitterField =
            typeof(Character).GetField("m_detectabilityEmitter",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

        internal static bool CanTarget(Character candidate,
            UnityEngine.Vector3 origin, float maxHeight) {
            // Rejects anything dead, lacking stats, quest non-targetable, inactive, not fully
            // initialized, or more than maxHeight above or below the origin.
            if (candidate == null || !candidate.Alive || candidate.Stats == null ||
                candidate.QuestNonTargetable || !candidate.gameObject.activeInHierarchy ||
                !candidate.IsStartInitDone || !candidate.IsLateInitDone ||
                UnityEngine.Mathf.Abs(candidate.transform.position.y -
                    origin.y) > maxHeight)
                return false;
            // Of the rest, only local players and Player-faction characters qualify.
            return candidate.IsLocalPlayer ||
                candidate.Faction == Character.Factions.Player;
        }

        internal static bool CanDamage(Character attacker, Character candidate,
            UnityEngine.Vector3 origin) {
            // Never the attacker itself, uses a tighter 8-unit height band, and requires the
            // target's position to be inside a damage zone.
            return candidate != attacker && CanTarget(candidate, origin, 8f) &&
                Plugin.AllowsDamage(candidate.transform.position);
        }

        internal static Character NearestOpponent(UnityEngine.Vector3 origin,
            float radius) {
            if (CharacterManager.Instance == null) return null;
            Character best = null; float bestDistance = radius * radius;
            foreach (Character candidate in CharacterManager.Instance.Characters.Values) {
                // Uses a 12-unit height band and the same zone test. Squared distances start at
                // radius squared, so null comes back when nothing is in range.
                if (!CanTarget(candidate, origin, 12f) ||
                    !Plugin.AllowsDamage(candidate.transform.position)) continue;
                float distance = (candidate.transform.position - origin)
                    .sqrMagnitude;
                if (distance < bestDistance) { best = candidate;
                    bestDistance = distance; }
            }
            return best;
        }

        internal static UnityEngine.Collider EnsureEmitter(Character owner) {
            if (EmitterField == null)
                throw new MissingFieldException("Character.m_detectabilityEmitter");
            DetectabilityEmitter emitter = owner.DetectabilityEmitter;
            // An emitter that is missing or sits on the owner's root transform is replaced. A new
            // child object gets a fresh emitter, written into the private field.
            if (emitter == null || emitter.transform == owner.transform) {
                var go = new UnityEngine.GameObject("Fenda_Detectabilidade");
                go.transform.SetParent(owner.transform, false);
                emitter = go.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            int layer = 0;
            // Picks the lowest layer whose bit is set in the detectability mask. For example, a
            // mask of 0b1000 gives layer 3. An empty mask leaves layer at 32 and throws.
            while (layer < 32 && (Global.DetectabilityEmittersMask &
                   (1 << layer)) == 0) layer++;
            if (layer == 32)
                throw new InvalidOperationException(
                    "Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner;
            emitter.Faction = owner.Faction;
            emitter.UseLight = false;
            emitter.CanAlert = true;
            emitter.Detectability = 100f;
            emitter.VisualDetectability = 100f;

            UnityEngine.Collider collider = emitter.GetComponent<UnityEngine.Collider>();
            // A CharacterController counts as a Collider but is not accepted here. A trigger
            // sphere of radius 0.8 is added instead.
            if (collider == null || collider is UnityEngine.CharacterController) {
                var local = emitter.gameObject.AddComponent<UnityEngine.SphereCollider>();
                local.radius = .8f; collider = local;
            }
            collider.isTrigger = true; collider.enabled = true; emitter.enabled = true;
            emitter.gameObject.SetActive(true);
            return collider;
        }

        internal static void IgnoreOwnColliders(Character owner,
                UnityEngine.Collider hurtbox) {
            // Each movement collider of the owner is ignored only when present, so the returned
            // hurtbox never collides with its own body.
            if (owner.CharacterController != null)
                UnityEngine.Physics.IgnoreCollision(hurtbox,
                    owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null)
                UnityEngine.Physics.IgnoreCollision(hurtbox,
                    owner.CharMoveBlockCollider, true);
        }
    }
}
