/*
 * Defines the arena's centre, attack radius and beam range, and derives the arena turret layout
 * from the base catalog. ArenaPlayerCandidates answers character range queries near the arena from
 * a single cached search per frame, and falls back to a direct search for queries that reach
 * outside it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CodexTorretaRunica
{
    public static class ArenaCatalog
    {
        public const float CenterX = -17f;
        public const float CenterZ = 1874.7f;
        public const float AttackRadius = 40f;
        public const float BeamRange = 50f;

        /// <summary>
        /// Builds 2 sides × 4 lanes = 8 turrets from base entries 0, 2, 3 and 4, replacing their
        /// range with BeamRange. For example, side 1, lane 2 fills slot 6 from brasa, with id
        /// brasa_leste, x −1768 and z 85.
        /// </summary>
        private static TurretSpec[] Create()
        {
            var specs = new TurretSpec[8];
            int[] sources = { 0, 2, 3, 4 };
            float[] lanes = { -21, -7, 7, 21 };
            for (int side = 0; side < 2; side++)
                for (int lane = 0; lane < 4; lane++)
                {
                    var source = TurretCatalog.All[sources[lane]];
                    string label = side == 0 ? "oeste" : "leste";
                    int offset = side == 0 ? -32 : 32;
                    specs[side * 4 + lane] = new TurretSpec(
                        source.Id + "_" + label, source.Name + " - " + label,
                        -1800 + offset, 78f + lanes[lane],
                        source.Health, BeamRange, source.Damage, source.Impact,
                        source.Warning, source.Fire, source.Cooldown, source.Element,
                        source.Status, source.Buildup, source.Shape, source.Scale,
                        source.Red, source.Green, source.Blue);
                }
            return specs;
        }

        /// <summary>
        /// True only for y between 200 and 280 and a horizontal distance of at most 40 from the
        /// centre. An offset of 30 on both axes gives 1800, which exceeds 1600, so it is false.
        /// </summary>
        public static bool IsCombatPosition(float x, float y, float z)
        {
            float dx = x - CenterX, dz = z - CenterZ;
            return y >= 200 && y <= 280 && dx * dx + dz * dz <= AttackRadius * AttackRadius;
        }

        /// <summary>
        /// Built once by the field initializer when the type is initialised.
        /// </summary>
        public static readonly TurretSpec[] All = Create();
    }

    internal sealed class ArenaPlayerCandidates
    {
        private List<Character> _arena = new List<Character>();
        private List<Character> _fallback = new List<Character>();
        private static readonly Vector3 Center = new Vector3(ArenaCatalog.CenterX, 255, ArenaCatalog.CenterZ);
        private int _frame = -1;
        private CharacterManager _manager;

        /// <summary>
        /// If the query sphere fits inside the 256 sphere around the centre, this returns the
        /// cached list of every character within 256 of the centre, not only those within radius. A
        /// point 10 away with radius 50 totals 60 and uses the cache. The returned list is shared
        /// and is refilled by later calls.
        /// </summary>
        internal List<Character> Query(Vector3 point, float radius)
        {
            var manager = CharacterManager.Instance;
            // With no manager, the caches are cleared and the now empty arena list is returned.
            if (manager == null)
            {
                Reset();
                return _arena;
            }
            if ((point - Center).magnitude + radius > 256)
            {
                _fallback.Clear();
                manager.FindCharactersInRange(point, radius, ref _fallback);
                return _fallback;
            }
            // The cache is refreshed once per frame, or sooner if the manager instance changes.
            if (_frame != Time.frameCount || _manager != manager)
            {
                _arena.Clear();
                manager.FindCharactersInRange(Center, 256, ref _arena);
                _manager = manager;
                _frame = Time.frameCount;
            }
            return _arena;
        }

        internal void Reset()
        {
            _frame = -1;
            _manager = null;
            _arena.Clear();
            _fallback.Clear();
        }
    }
}
