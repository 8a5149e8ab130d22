/*
 * Decides which item ids a death drops and finds ground for them. One clothing pool per monster
 * kind and one custom weapon pool are filtered down to ids that exist, then Roll gives each pool
 * an independent 20% chance, so at most two items drop. MarshDropGround tests five spots around
 * the death point for open, level ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CodexFendaHostil
{
    internal static class LootPolicy
    {
        internal const double Chance = 0.20;
        /// <summary>
        /// The rows are indexed by the numeric value of MonsterKind.
        /// </summary>
        static readonly int[][] Clothes = { new[] { 3100140, 3100141, 3100142 }, new[] { 3000210, 3000211, 3000212 }, new[] { 3100090, 3100091, 3100092 }, new[] { 3000040, 3000041, 3000043 } };
        internal static readonly int[] CustomWeapons = { 9000006, 9000007, 9000008, 9000011, 9000012 };
        /// <summary>
        /// A copy is returned so that callers cannot change the shared pool.
        /// </summary>
        internal static int[] Armor(MonsterKind kind) { return (int[])Clothes[(int)kind].Clone(); }
        internal static int[] Available(int[] pool, Func<int, bool> exists)
        { var values = new List<int>(); foreach (int id in pool) if (exists(id)) values.Add(id); return values.ToArray(); }
        internal static int[] Roll(int[] armor, int[] weapons, double armorRoll, int armorChoice, double weaponRoll, int weaponChoice)
        {
            // Rolls must lie in 0..1; a value outside that range throws.
            if (armorRoll < 0.0 || armorRoll > 1.0 || weaponRoll < 0.0 || weaponRoll > 1.0) throw new ArgumentOutOfRangeException("Probability roll");
            var values = new List<int>(2);
            // A roll strictly below 0.20 drops from that pool; for example, an armor roll of 0.19
            // adds armor[armorChoice], while 0.20 adds nothing.
            if (armorRoll < Chance && armor.Length > 0) values.Add(armor[armorChoice]);
            if (weaponRoll < Chance && weapons.Length > 0) values.Add(weapons[weaponChoice]);
            return values.ToArray();
        }
    }
    internal static class MarshDropGround
    {
        internal static bool TryLootPoint(Vector3 death, Vector3 forward, int mask, out Vector3 position)
        {
            forward.y = 0f;
            // A facing with almost no horizontal part falls back to world forward.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // The spots are tried left and right, ahead and behind, each 1.5 away, and then the
            // death point itself.
            Vector3[] offsets = { side * 1.5f, -side * 1.5f, forward * 1.5f, -forward * 1.5f, Vector3.zero };
            foreach (Vector3 offset in offsets)
            {
                Vector3 surface;
                Collider floor;
                if (!EncounterGround.Floor(death + offset, mask, out surface, out floor)) continue;
                // Ground more than 3 above or below the death height is skipped.
                if (Mathf.Abs(surface.y - death.y) > 3f) continue;
                bool blocked = false;
                // Anything in a small sphere above the surface, other than the floor, that rises
                // more than 0.12 above it blocks the spot.
                foreach (Collider nearby in Physics.OverlapSphere(surface + Vector3.up * 0.4f, 0.35f, mask, QueryTriggerInteraction.Ignore)) if (nearby != floor && nearby.bounds.max.y > surface.y + 0.12f) blocked = true;
                if (blocked) continue;
                // The item is placed 0.2 above the surface.
                position = surface + Vector3.up * 0.2f;
                return true;
            }
            position = death;
            return false;
        }
    }
}
