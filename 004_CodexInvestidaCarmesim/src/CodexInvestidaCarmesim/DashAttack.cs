using System.Collections.Generic;
using UnityEngine;

namespace CodexInvestidaCarmesim
{
    internal static class DashAttack
    {
        // The release is one physical body followed by one travelling wave.  The wave starts
        // from the contact set, so one release never strikes the same target twice.
        internal const float ContactDamage = 100f;
        internal const float ContactImpact = 30f;
        internal const float WaveDamage = 100f;
        internal const float WaveImpact = 15f;
        internal const float Reach = 2.8f;  // release body from the center
        internal const float Range = 8f;    // wave travel distance
        internal const float Speed = 22f;   // wave speed, 8/22s
        internal const float Radius = 0.48f; // thick straight blade, not an oblique section.
        internal static Character Victim(Character owner, Collider collider)
        {
            // Targets are found through their Hitbox owner. Colliders without a Hitbox are
            // ignored.
            Hitbox hitbox = collider.GetComponentInParent<Hitbox>();
            Character victim = hitbox != null ? hitbox.OwnerChar : null;
            // Never on the owner.  Reuse the game's normal hostile-team targetability predicate,
            // which already rejects friendlies and non-aggressive bodies.
            if (victim == null || victim == owner || !victim.Alive || victim.IsLocalPlayer || owner.TargetingSystem == null ||
                !owner.TargetingSystem.IsTargetable(victim))
                return null;
            return victim;
        }

        internal static void Release(DashMotion source, Character owner, Vector3 direction)
        {
            // === Contact ===================================================
            // One OverlapSphere over the whole first body: 100 physical damage and 30 impact.
            // The same angular, depth and line-of-sight corridor as the wave, so the wall still
            // blocks the part an enemy cannot physically be.
            var touched = new HashSet<Character>();
            Vector3 center = owner.CenterPosition;
            var mask = LayerMask.GetMask("Hitbox");
            // Trigger colliders are included, since hitboxes can be triggers.
            foreach (Collider candidate in Physics.OverlapSphere(center, Reach, mask,
                QueryTriggerInteraction.Collide))
            {
                Character enemy = Victim(owner, candidate);
                // A character with several hitbox colliders is struck only once.
                if (enemy == null || touched.Contains(enemy)) continue;
                Vector3 delta = enemy.CenterPosition - center, flat = new Vector3(delta.x, 0f, delta.z);
                // Only targets within 1.7 m of height, inside a 75 degree cone of the dash and
                // with no environment blocking the line are hit.
                if (Mathf.Abs(delta.y) > 1.7f || Vector3.Angle(direction, flat) > 75f ||
                    Physics.Linecast(center, enemy.CenterPosition, Global.GeneralEnvironmentMask,
                    QueryTriggerInteraction.Ignore)) continue;
                touched.Add(enemy);
                bool blocked = CodexCombat.PhysicalContactHit.Apply(source, owner, enemy, ContactDamage, delta.normalized,
                    ContactImpact, true);
                DashVisual.Burst(enemy.CenterPosition);
                Plugin.Log.LogMessage("[InvestidaCarmesim] CONTACT:" + 1 + ";" +
                    enemy.Name + (blocked ? ";BLOCKED" : ""));
            }
            // === Wave ======================================================
            int release = 1;
            var wave = new GameObject("InvestidaCarmesim_Feixe_" + release) { transform = {
                position = center, rotation = Quaternion.LookRotation(direction, Vector3.up) } };
            // Contact victims seed the wave's set, so the wave skips them.
            wave.AddComponent<DashWave>().Bind(owner, touched, direction);
            Plugin.Log.LogMessage("[InvestidaCarmesim] RELEASE:" + release + "/1;straightBlade;diagonal=" +
                DashRibbon.Angle(0) + ";range8m;single-strike dedup");
        }
    }

    public sealed class DashWave : MonoBehaviour
    {
        Character owner;
        HashSet<Character> victims;
        Vector3 direction;
        float distance, age;
        int mask, hit;

        internal void Bind(Character value, HashSet<Character> contacts, Vector3 facing)
        {
            // The contact set is copied, so the wave's additions do not change the caller's set.
            owner = value; victims = new HashSet<Character>(contacts); direction = facing; hit = 0;
            mask = Global.GeneralEnvironmentMask | LayerMask.GetMask("Hitbox");
            DashVisual.Blade(transform, 0);
        }

        bool Wall(Collider collider)
        {
            // A wall is a solid environment collider that belongs to no character.
            return !collider.isTrigger &&
                ((Global.GeneralEnvironmentMask & (1 << collider.gameObject.layer)) != 0) &&
                collider.GetComponentInParent<Character>() == null;
        }

        void Damage(Collider collider)
        {
            Character victim = DashAttack.Victim(owner, collider);
            // Add returns false for an already struck character, so each character takes at most
            // one wave hit.
            if (victim == null || !victims.Add(victim)) return;
            // Full WaveDamage is Decay, carried with the wave impact.
            victim.ReceiveHit(null, new DamageList(DamageType.Types.Decay, DashAttack.WaveDamage), direction,
                victim.CenterPosition, 45f, 1f, owner, DashAttack.WaveImpact, true);
            DashVisual.Burst(victim.CenterPosition);
            Plugin.Log.LogMessage("[InvestidaCarmesim] WAVE:" + (++hit) + ";" + victim.Name + ";" +
                DashAttack.WaveDamage + "Decay/" + DashAttack.WaveImpact + "impact");
        }

        void Impact(Vector3 position)
        {
            DashVisual.Burst(position);
            Destroy(gameObject);
        }

        void Update()
        {
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (owner == null || !owner.Alive || loader == null || !loader.IsOverallLoadingDone)
            { Destroy(gameObject); return; }
            if (loader.IsGameplayPaused) return; // Time.deltaTime freezes too, keeping age
            float delta = Time.deltaTime; age += delta;
            // Defensive upper bound only: the real life is the 8 travelled meters.
            if (age > 1.5f) { Destroy(gameObject); return; }
            // The final step is clipped to the remaining range. At 22 m/s the 8 m take about 0.36
            // s.
            float step = Mathf.Min(DashAttack.Speed * delta, DashAttack.Range - distance);
            if (step <= 0f) { Destroy(gameObject); return; }
            // A wall already under the body closes the release before the first damage pass.
            Collider[] initial = Physics.OverlapSphere(transform.position, DashAttack.Radius, mask, QueryTriggerInteraction.Collide);
            foreach (Collider candidate in initial) if (Wall(candidate)) { Impact(transform.position); return; }
            foreach (Collider candidate in initial) Damage(candidate);
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, DashAttack.Radius, direction, step,
                mask, QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits in no fixed order. Sorting by distance makes a nearer
            // wall stop the wave before enemies behind it are damaged.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit traced in hits)
            {
                if (Wall(traced.collider)) { Impact(traced.point); return; }
                Damage(traced.collider);
            }
            transform.position += direction * step; distance += step;
            // The small tolerance stops floating-point error from adding an extra near-zero step.
            if (distance >= DashAttack.Range - 0.001f) Destroy(gameObject);
        }
    }
}
