/*
 * Delivers each of four combo strikes in two parts: an immediate contact check in a cone around
 * the attacker, then a wave that travels forward. Release hits each valid target in reach once and
 * then spawns a RubroWave seeded with those contacts, so no target is struck twice by the same
 * strike. Each frame the wave checks a sphere overlap and a forward sweep. It stops on environment
 * geometry, at its range, or after 1.5 seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CodexComboRubro
{
    internal static class ComboAttack
    {
        internal const float ContactDamage = 80f;
        internal const float WaveDamage = 80f;
        internal const float ContactImpact = 12f;
        internal const float WaveImpact = 8f;
        internal const float Reach = 3f;
        internal const float Range = 10f;
        internal const float Speed = 20f;
        internal const float Radius = .48f;

        /// <summary>
        /// A collider counts only if its Hitbox owner is alive, is not the owner, is not the local
        /// player, and is targetable by the owner's targeting system; otherwise the result is null.
        /// </summary>
        internal static Character Victim(Character owner, Collider collider)
        {
            Character target = collider.GetComponentInParent<Hitbox>()?.OwnerChar;
            return target != null && target != owner && target.Alive && !target.IsLocalPlayer
                && owner.TargetingSystem != null && owner.TargetingSystem.IsTargetable(target)
                ? target : null;
        }

        internal static void Release(ComboMotion source, Character owner, int hit)
        {
            HashSet<Character> contacts = new HashSet<Character>();
            Vector3 origin = owner.CenterPosition;
            foreach (Collider collider in Physics.OverlapSphere(
                origin, Reach, LayerMask.GetMask("Hitbox"), QueryTriggerInteraction.Collide))
            {
                Character target = Victim(owner, collider);
                // One character can own several hitbox colliders, so the set keeps one contact per
                // character.
                if (target == null || contacts.Contains(target)) continue;
                Vector3 delta = target.CenterPosition - origin;
                Vector3 flat = new Vector3(delta.x, 0, delta.z);
                // Targets are skipped if they are more than 1.7 units above or below, more than 75
                // degrees off the owner's horizontal forward, or behind environment geometry on
                // the straight line.
                if (Mathf.Abs(delta.y) > 1.7f || Vector3.Angle(owner.transform.forward, flat) > 75f
                    || Physics.Linecast(origin, target.CenterPosition,
                        Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore))
                    continue;

                contacts.Add(target);
                bool blocked = CodexCombat.PhysicalContactHit.Apply(
                    source, owner, target, ContactDamage, delta.normalized, ContactImpact, true);
                RubroBleed.TryApply(owner, target, blocked);
                RubroVisual.Burst(target.CenterPosition);
                Plugin.Log.LogMessage("[ComboRubro] CONTACT:" + (hit + 1) + ";" + target.Name + (blocked ? ";BLOCKED" : ""));
            }

            GameObject wave = new GameObject("ComboRubro_Feixe_" + (hit + 1));
            wave.transform.position = origin;
            wave.transform.rotation = Quaternion.LookRotation(owner.transform.forward, Vector3.up);
            // Bind copies the contact set, so the wave skips any target the contact already
            // struck.
            wave.AddComponent<RubroWave>().Bind(owner, contacts, hit);
            Plugin.Log.LogMessage("[ComboRubro] RELEASE:" + (hit + 1) + "/4;straightBlade;diagonal="
                + RubroRibbon.Angle(hit) + ";range10m;per-strike dedup");
        }
    }

    public sealed class RubroWave : MonoBehaviour
    {
        private Character owner;
        private HashSet<Character> victims;
        private Vector3 direction;
        private float distance;
        private float age;
        private int mask;
        private int hit;

        /// <summary>
        /// The direction is captured once at spawn, so later turning by the owner does not steer
        /// the wave.
        /// </summary>
        internal void Bind(Character value, HashSet<Character> contacts, int index)
        {
            owner = value;
            victims = new HashSet<Character>(contacts);
            direction = owner.transform.forward.normalized;
            hit = index;
            mask = Global.GeneralEnvironmentMask | LayerMask.GetMask("Hitbox");
            RubroVisual.Blade(transform, index);
        }

        private void Update()
        {
            NetworkLevelLoader level = NetworkLevelLoader.Instance;
            // Owner death or level loading destroys the wave. A gameplay pause freezes it without
            // aging it.
            if (owner == null || !owner.Alive || level == null || !level.IsOverallLoadingDone)
            {
                Destroy(gameObject); return;
            }
            if (level.IsGameplayPaused)
            {
                return;
            }
            float delta = Time.deltaTime;
            age += delta;
            if (age > 1.5f) { Destroy(gameObject); return; }
            // The step is capped by the remaining range. At speed 20 and a 0.05 s frame the step
            // is 1 unit, but only 0.4 once 9.6 units have been travelled.
            float step = Mathf.Min(ComboAttack.Speed * delta, ComboAttack.Range - distance);
            if (step <= 0) { Destroy(gameObject); return; }
            Collider[] overlaps = Physics.OverlapSphere(transform.position, ComboAttack.Radius,
                mask, QueryTriggerInteraction.Collide);
            // Walls are checked across all overlaps first, so a wave that starts inside geometry
            // bursts before damaging anything.
            foreach (Collider collider in overlaps)
            {
                if (Wall(collider)) {
                    Impact(transform.position);
                    return;
                }
            }
            foreach (Collider collider in overlaps) Damage(collider);
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, ComboAttack.Radius,
                direction, step, mask, QueryTriggerInteraction.Collide);
            // Sorting hits by distance makes a nearer wall stop the wave before targets beyond it
            // are damaged.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit value in hits)
            {
                if (Wall(value.collider)) { Impact(value.point); return; }
                Damage(value.collider);
            }
            transform.position += direction * step;
            distance += step;
            if (distance >= ComboAttack.Range - .001f) Destroy(gameObject);
        }

        /// <summary>
        /// A wall is a non-trigger collider on an environment layer that belongs to no character.
        /// </summary>
        private bool Wall(Collider collider)
            => !collider.isTrigger
                && (Global.GeneralEnvironmentMask & (1 << collider.gameObject.layer)) != 0
                && collider.GetComponentInParent<Character>() == null;

        private void Damage(Collider collider)
        {
            Character target = ComboAttack.Victim(owner, collider);
            // HashSet.Add returns false for a repeated target, so each wave damages a given
            // character once.
            if (target == null || !victims.Add(target)) return;
            DamageList dealt = target.ReceiveHit(null,
                new DamageList(DamageType.Types.Decay, ComboAttack.WaveDamage),
                direction, target.CenterPosition, 45f, 1f, owner, ComboAttack.WaveImpact, true);
            // A null or zero-damage result is passed as the blocked flag.
            RubroBleed.TryApply(owner, target, dealt == null || dealt.TotalDamage <= 0f);
            RubroVisual.Burst(target.CenterPosition);
            Plugin.Log.LogMessage("[ComboRubro] WAVE:" + (hit + 1) + ";" + target.Name
                + ";80Decay/8impact;native extreme bleeding on valid hit");
        }

        private void Impact(Vector3 position) { RubroVisual.Burst(position); Destroy(gameObject); }
    }
}
