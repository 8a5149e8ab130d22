/*
 * Pure rules for the surprise drop that use no Unity types: the source ids, the quantity, building
 * the item pool, picking from it, and deciding whether a raycast hit counts as floor.
 */
using System;

namespace CodexSharedLoot {
    internal static class SurpriseLegacyPolicy {
        /// <summary>
        /// These ids are only inputs to Resolve's upgrade function. The pool holds the mapped
        /// results, not these values.
        /// </summary>
        internal static readonly int[] Sources = { 3000260, 3000270, 3100070, 3100110,
            2000050, 2110010, 2300060, 5110150 };
        internal const int Quantity = 1;
        internal static int[] Resolve(Func<int, int> upgrade,
                                      Func<int, bool> availableEquipment) {
            var result = new System.Collections.Generic.List<int>();
            foreach (int id in Sources) {
                int candidate = upgrade(id);
                // A mapped id is kept only if it is positive, differs from its source, is not
                // already pooled, and passes the equipment check. Order follows Sources. For
                // example, two sources mapping to the same id give one entry.
                if (candidate > 0 && candidate != id && !result.Contains(candidate) &&
                    availableEquipment(candidate)) result.Add(candidate);
            }
            return result.ToArray();
        }
        internal static int Choose(int[] pool, int index) {
            // Throws on a null or empty pool or an out-of-range index. The caller's
            // Random.Range(0, length) excludes the upper bound, so it stays in range.
            if (pool == null || pool.Length == 0 || index < 0 || index >= pool.Length) throw new ArgumentOutOfRangeException("index");
            return pool[index];
        }
        internal static bool AcceptFloor(string name, float normalY, float deltaY) {
            // The surface normal's y must be at least 0.7 (a slope within about 45.6 degrees of
            // level), and the hit within 2 units of the death height. The collider name must not
            // contain "water" or "agua" in any letter case.
            return name != null && normalY >= .7f && Math.Abs(deltaY) <= 2f &&
                name.IndexOf("water", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("agua", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }
}
