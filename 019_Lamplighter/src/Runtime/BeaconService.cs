/*
 * Runs at most one beacon per owner. Place drops it 1.65 units ahead of the owner, snapped to the
 * ground, for 20 seconds. While active it launches a homing bolt every 2 seconds at each hostile
 * within 15 units. Bolts move on each Tick and deal 25 damage of the lantern's type on arrival.
 * Beacons are keyed by owner in a single dictionary. Remove destroys the beacon, its bolts and the
 * owner's status, and Tick calls it when the owner dies or time runs out. TryGetSource exposes the
 * beacon position and lantern profile to the aura service.
 */
using System.Collections.Generic;
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime
{
    internal sealed class BeaconService
    {
        const float Radius = 15f;
        const float Lifetime = 20f;
        const float VolleyInterval = 2f;
        const float BoltSpeed = 8.5f;
        readonly WorldQuery _world;
        readonly StatusService _statuses;
        readonly EffectsFactory _effects;
        /// <summary>
        /// Place calls Remove before Add, so a second placement replaces the first instead of
        /// throwing on a duplicate key.
        /// </summary>
        readonly Dictionary<Character, Beacon> _beacons = new Dictionary<Character, Beacon>();

        sealed class Bolt
        {
            internal Character Target;
            internal GameObject Visual;
            /// <summary>
            /// Set 4.5 seconds after launch; at 8.5 units per second a bolt can travel about 38
            /// units before timing out.
            /// </summary>
            internal float ExpiresAt;
        }

        sealed class Beacon
        {
            internal Character Owner;
            internal LanternProfile Lantern;
            internal GameObject Visual;
            internal float ExpiresAt;
            internal float NextVolleyAt;
            internal readonly List<Bolt> Bolts = new List<Bolt>();
        }

        internal BeaconService(WorldQuery world, StatusService statuses, EffectsFactory effects) { _world = world; _statuses = statuses; _effects = effects; }

        internal bool IsActive(Character owner)
        {
            Beacon beacon;
            // Visual == null catches a beacon object destroyed elsewhere; its entry stays in the
            // dictionary until Tick or Remove clears it.
            return owner != null && _beacons.TryGetValue(owner, out beacon) && beacon.Visual != null && Time.time < beacon.ExpiresAt;
        }

        internal bool TryGetSource(Character owner, out Vector3 position, out LanternProfile profile)
        {
            position = Vector3.zero; profile = null;
            Beacon beacon;
            // !owner uses Unity's bool conversion, so a destroyed character counts as missing.
            if (!owner || !_beacons.TryGetValue(owner, out beacon) || beacon.Visual == null || Time.time >= beacon.ExpiresAt) return false;
            position = beacon.Visual.transform.position; profile = beacon.Lantern; return true;
        }

        internal void Place(Character owner, LanternProfile profile)
        {
            if (owner == null || profile == null) return;
            Remove(owner);
            Vector3 forward = owner.transform.forward; forward.y = 0f;
            // An owner facing almost straight up or down has a near-zero flattened forward, so
            // world forward is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            Vector3 position = owner.transform.position + forward.normalized * 1.65f;
            RaycastHit hit;
            // Casts 6 units down from 2.5 above the spot, so ground between 2.5 above and 3.5
            // below it is snapped to; otherwise the owner's height is kept.
            if (Physics.Raycast(position + Vector3.up * 2.5f, Vector3.down, out hit, 6f, Global.LargeEnvironmentMask)) position = hit.point;
            // Example: placed at now=100, volleys fire at 100.35, 102.35 and so on up to 118.35,
            // and the beacon expires at 120.
            var beacon = new Beacon { Owner = owner, Lantern = profile, Visual = _effects.CreateBeacon(position, profile), ExpiresAt = Time.time + Lifetime, NextVolleyAt = Time.time + 0.35f };
            _beacons.Add(owner, beacon);
            // The status runs 18.5 seconds against a 20-second beacon; Remove clears it
            // explicitly.
            _statuses.Refresh(owner, owner, "Lamplighter Beacon Active", 18.5f);
        }

        internal void Tick(IList<Character> characters, float now)
        {
            // Iterates over a copy of the keys because Remove changes the dictionary inside the
            // loop.
            var owners = new List<Character>(_beacons.Keys);
            for (int ownerIndex = 0; ownerIndex < owners.Count; ownerIndex++)
            {
                var owner = owners[ownerIndex]; Beacon beacon;
                if (!_beacons.TryGetValue(owner, out beacon)) continue;
                // owner == null uses Unity's null check, so a destroyed owner's beacon is removed
                // here.
                if (owner == null || owner.IsDead || beacon.Visual == null || now >= beacon.ExpiresAt) { Remove(owner); continue; }
                if (now >= beacon.NextVolleyAt) { LaunchVolley(beacon, characters, now); beacon.NextVolleyAt = now + VolleyInterval; }
                // Runs on every Tick, which the plugin calls each frame, so bolts move smoothly
                // between volleys.
                MoveBolts(beacon, now);
            }
        }

        internal void Remove(Character owner)
        {
            Beacon beacon;
            // The object cast skips Unity's null overload, so a destroyed owner still matches its
            // key and its beacon is cleaned up.
            if ((object)owner == null || !_beacons.TryGetValue(owner, out beacon)) return;
            for (int i = 0; i < beacon.Bolts.Count; i++) if (beacon.Bolts[i].Visual != null) Object.Destroy(beacon.Bolts[i].Visual);
            if (beacon.Visual != null) Object.Destroy(beacon.Visual);
            _statuses.Remove(owner, "Lamplighter Beacon Active"); _beacons.Remove(owner);
        }

        void LaunchVolley(Beacon beacon, IList<Character> characters, float now)
        {
            Vector3 origin = beacon.Visual.transform.position;
            var enemies = _world.HostilesWithin(characters, beacon.Owner, origin, BeaconService.Radius);
            // Brilliant Flame
            bool brilliant = Knows(beacon.Owner, -59887);
            for (int i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (brilliant)
                {
                    _statuses.Refresh(enemy, beacon.Owner, "Lamplighter Beacon Weaken", 4f);
                    _statuses.Refresh(enemy, beacon.Owner, "Lamplighter Beacon Sapped", 4f);
                }
                // One bolt per hostile per volley, so an enemy can have several bolts in flight if
                // earlier ones have not arrived.
                beacon.Bolts.Add(new Bolt { Target = enemy, Visual = _effects.CreateBolt(origin + Vector3.up * 0.25f, beacon.Lantern.LightColor), ExpiresAt = now + 4.5f });
            }
        }

        void MoveBolts(Beacon beacon, float now)
        {
            Vector3 origin = beacon.Visual.transform.position;
            float maxDistanceSqr = BeaconService.Radius * BeaconService.Radius;
            // Walks backwards so RemoveAt in DisposeBolt does not skip the next bolt.
            for (int i = beacon.Bolts.Count - 1; i >= 0; i--)
            {
                var bolt = beacon.Bolts[i];
                // A bolt is dropped without damage if its target is dead, no longer hostile, more
                // than 15 units from the beacon (not the bolt), or 4.5 seconds have passed.
                if (bolt.Target == null || bolt.Target.IsDead || bolt.Visual == null || now >= bolt.ExpiresAt || !_world.IsHostile(beacon.Owner, bolt.Target) || (bolt.Target.CenterPosition - origin).sqrMagnitude > maxDistanceSqr) { DisposeBolt(beacon, i); continue; }
                Vector3 target = bolt.Target.CenterPosition;
                Vector3 toTarget = target - bolt.Visual.transform.position;
                if (toTarget.sqrMagnitude > 0.001f) bolt.Visual.transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                // Scaling by deltaTime keeps the speed at 8.5 units per second regardless of frame
                // rate.
                bolt.Visual.transform.position = Vector3.MoveTowards(bolt.Visual.transform.position, target, BoltSpeed * Time.deltaTime);
                // Counts as a hit once the bolt is within 0.5 units of the target's center (0.25
                // squared).
                if ((target - bolt.Visual.transform.position).sqrMagnitude > 0.25f) continue;
                var direction = target - origin;
                // The hit direction runs from the beacon to the target, not from the bolt; a
                // zero-length vector falls back to world forward.
                bolt.Target.ReceiveHit(beacon.Lantern.Equipment, new DamageList(beacon.Lantern.DamageType, 25f), direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward, target, 0f, 0f, beacon.Owner, 10f, true);
                _effects.CreateImpact(target, beacon.Lantern.LightColor);
                DisposeBolt(beacon, i);
            }
        }

        static bool Knows(Character character, int skillId)
        {
            return character != null && character.Inventory != null && character.Inventory.SkillKnowledge != null && character.Inventory.SkillKnowledge.IsItemLearned(skillId);
        }

        static void DisposeBolt(Beacon beacon, int index) { var bolt = beacon.Bolts[index]; if (bolt.Visual != null) Object.Destroy(bolt.Visual); beacon.Bolts.RemoveAt(index); }
    }
}
