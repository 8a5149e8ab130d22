/*
 * Chooses targets for hostile summoned fighters and sets up their hurtbox. CanTarget admits only
 * live, initialized, active player-side characters within a vertical band of an origin. CanDamage
 * and NearestOpponent add the position check from IxronixPlugin.AllowsDamage. EnsureEmitter gives
 * a character a detectability emitter on a child object, writing the private field by reflection,
 * and returns a trigger collider on the native detectability layer. IgnoreOwnColliders stops that
 * collider from touching the owner's own controller and move-block collider.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CodexFendaHostil
{
    internal static class IxronixFendaPlugin
    {
        internal static bool AllowsDamage(Vector3 p) =>
            CodexColiseumEnemies.IxronixPlugin.AllowsDamage(p);
    }
    internal static class IxronixSummonCombat
    {
        /// <summary>
        /// The private field is looked up once; if it is absent the result is null and
        /// EnsureEmitter throws before changing anything.
        /// </summary>
        static readonly FieldInfo EmitterField = typeof(Character).GetField("m_detectabilityEmitter", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Only the local player or Player-faction characters pass, and only when their height
        /// differs from the origin by at most maxHeight.
        /// </summary>
        internal static bool CanTarget(Character candidate, Vector3 origin, float maxHeight) =>
            candidate != null && candidate.Alive && candidate.Stats != null &&
            !candidate.QuestNonTargetable &&
            candidate.gameObject.activeInHierarchy &&
            candidate.IsStartInitDone && candidate.IsLateInitDone &&
            Mathf.Abs(candidate.transform.position.y - origin.y) <= maxHeight &&
            (candidate.IsLocalPlayer || candidate.Faction == Character.Factions.Player);

        /// <summary>
        /// Excludes the attacker itself and uses a tighter 8-unit height band than the 12 units
        /// NearestOpponent searches with.
        /// </summary>
        internal static bool CanDamage(Character attacker, Character candidate,
            Vector3 origin) =>
            candidate != attacker && CanTarget(candidate, origin, 8f) &&
            IxronixFendaPlugin.AllowsDamage(candidate.transform.position);

        internal static Character NearestOpponent(Vector3 origin, float radius)
        {
            if (CharacterManager.Instance == null) return null;
            // Squared distances avoid square roots; starting at radius squared means only
            // candidates strictly inside the radius win. With radius 10 the limit is 100, so a
            // candidate 6 away (36) is accepted. The method returns null if nothing qualifies.
            Character best = null; float bestDistance = radius * radius;
            foreach (var candidate in CharacterManager.Instance.Characters.Values)
                if (CanTarget(candidate, origin, 12f) &&
                    IxronixFendaPlugin.AllowsDamage(candidate.transform.position))
                {
                    float distance = (candidate.transform.position - origin).sqrMagnitude;
                    if (distance < bestDistance) { best = candidate; bestDistance = distance; }
                }
            return best;
        }

        internal static Collider EnsureEmitter(Character owner)
        {
            if (EmitterField == null) throw new System.MissingFieldException("Character.m_detectabilityEmitter");
            var emitter = owner.DetectabilityEmitter;
            // An emitter sitting on the owner's own transform is replaced by a child, because the
            // layer and collider changes below would otherwise apply to the character's root
            // object.
            if (emitter == null || emitter.transform == owner.transform)
            {
                var child = new GameObject("Fenda_Detectabilidade");
                child.transform.SetParent(owner.transform, false);
                emitter = child.AddComponent<DetectabilityEmitter>();
                EmitterField.SetValue(owner, emitter);
            }
            // Picks the lowest set bit of the mask; a mask of binary 1000 gives layer 3. An empty
            // mask reaches 32 and throws.
            int layer = 0;
            while (layer < 32 && (Global.DetectabilityEmittersMask & (1 << layer)) == 0) layer++;
            if (layer == 32) throw new System.InvalidOperationException("Native detectability layer unavailable");
            emitter.gameObject.layer = layer;
            emitter.OwnerChar = owner; emitter.Faction = owner.Faction;
            emitter.UseLight = false; emitter.CanAlert = true;
            emitter.Detectability = 100f; emitter.VisualDetectability = 100f;
            Collider volume = emitter.GetComponent<Collider>();
            // A CharacterController is not reused as the hurtbox; a 0.8-radius sphere is added in
            // its place.
            if (volume == null || volume is CharacterController)
            {
                var sphere = emitter.gameObject.AddComponent<SphereCollider>();
                sphere.radius = .8f;
                volume = sphere;
            }
            // As a trigger the volume reports overlaps without physically blocking anything.
            volume.isTrigger = true; volume.enabled = true;
            emitter.enabled = true; emitter.gameObject.SetActive(true);
            return volume;
        }

        internal static void IgnoreOwnColliders(Character owner, Collider hurtbox)
        {
            if (owner.CharacterController != null)
                Physics.IgnoreCollision(hurtbox, owner.CharacterController, true);
            if (owner.CharMoveBlockCollider != null)
                Physics.IgnoreCollision(hurtbox, owner.CharMoveBlockCollider, true);
        }
    }
}
