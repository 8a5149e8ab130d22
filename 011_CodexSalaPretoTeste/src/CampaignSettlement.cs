/*
 * Computes terrain weights around a settlement and toggles effects for SwampAtmosphere.
 * SettlementSurfaceStyle copies a layout's center and house offsets, and VillageRoad measures each
 * point against a main road, a spoke to every house and a round plaza. SegmentDistance serves both
 * VillageRoad and the static CentralWeights. SwampAtmosphere switches lights and particles named
 * with the Pantano_ prefix on only while a local player is above y 220 and within 230 units of its
 * center, and it needs Initialize before its first LateUpdate.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using SideLoader;
using SideLoader.Model;

namespace CodexSalaPretoTeste
{
    internal sealed class SettlementSurfaceStyle
    {
        private readonly float _centerX, _centerZ;
        private readonly float[] _houseX, _houseZ;
        /// <summary>
        /// Throws on a null layout or house array; house positions are copied, so later edits to
        /// the layout have no effect.
        /// </summary>
        internal SettlementSurfaceStyle(VillageLayout layout)
        {
            if (layout == null || layout.houses == null)
                throw new ArgumentException("Missing village layout");
            _centerX = layout.centerX; _centerZ = layout.centerZ;
            _houseX = new float[layout.houses.Length];
            _houseZ = new float[layout.houses.Length];
            for (int i = 0; i < _houseX.Length; i++) {
                _houseX[i] = layout.houses[i].x; _houseZ[i] = layout.houses[i].z;
            }
        }

        /// <summary>
        /// t projects the point onto A–B and is clamped to 0..1; a zero-length segment gives the
        /// distance to A. Example: (5, 3) against (0, 0)–(45, 0) gives t = 1/9 and distance 3.
        /// </summary>
        internal static float SegmentDistance(
            float x, float z, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float span2 = dx * dx + dz * dz;
            float t = span2 == 0 ? 0 : Math.Max(0, Math.Min(1,
                ((x - ax) * dx + (z - az) * dz) / span2));
            dx = x - ax - t * dx; dz = z - az - t * dz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The weight is 0 beyond 47 in x or 39 in z from the center. best is the least distance
        /// minus half-width (main road 2.7, house spokes 1.7, plaza radius 7), so it is negative
        /// inside a road: local (10, 1) gives 1 - 2.7 = -1.7. The last two factors fade the weight
        /// out near the box edges.
        /// </summary>
        internal float VillageRoad(float worldX, float worldZ)
        {
            float x = worldX - _centerX, z = worldZ - _centerZ;
            if (Math.Abs(x) > 47 || Math.Abs(z) > 39) return 0;
            float best = SegmentDistance(x, z, 0, 0, 45, 0) - 2.7f;
            for (int i = 0; i < _houseX.Length; i++)
                best = Math.Min(best, SegmentDistance(
                    x, z, 0, 0, _houseX[i], _houseZ[i]) - 1.7f);
            best = Math.Min(best, (float)Math.Sqrt(x * x + z * z) - 7);
            float warp = FendaTerrainProfile.Noise(x / 2.8f + 63f, z / 3.7f - 13f);
            return (1 - FendaTerrainProfile.Smooth(-.4f, 1.4f, best + warp * .65f))
                * (1 - FendaTerrainProfile.Smooth(43, 47, Math.Abs(x)))
                * (1 - FendaTerrainProfile.Smooth(35, 39, Math.Abs(z)));
        }

        /// <summary>
        /// Takes coordinates already relative to the area, and rim is the larger of |x| and |z|.
        /// worn follows the five fixed lanes, while snow rises with rim between 48 and 59 and loses
        /// up to 90% where worn.
        /// </summary>
        internal static void CentralWeights(float x, float z, out float snow, out float worn)
        {
            float rim = Math.Max(Math.Abs(x), Math.Abs(z));
            float edge = FendaTerrainProfile.Noise(x / 3.7f + 49f, z / 4.3f + 17f);
            float lane = Math.Min(SegmentDistance(x, z, 0, -56, 0, -20) - 5.5f,
                                  SegmentDistance(x, z, 0, 23, 0, 55) - 9.4f);
            lane = Math.Min(lane, SegmentDistance(x, z, 22, 43, 60, 43) - 5);
            lane = Math.Min(lane, SegmentDistance(x, z, 0, -32, 8, -24) - 3);
            lane = Math.Min(lane, SegmentDistance(x, z, -11, 34, -28, 38) - 2.2f);
            worn = 1 - FendaTerrainProfile.Smooth(-.5f, 1.8f, lane + edge * .45f);
            snow = FendaTerrainProfile.Smooth(48, 59, rim + (edge - .5f) * 4.5f) * (1 - .9f * worn);
        }
    }

    internal sealed class SwampAtmosphere : MonoBehaviour
    {
        private Light[] lights;
        private ParticleSystem[] particles;
        private Vector3 center;
        private float next;
        private bool? visible;

        internal void Initialize(GameObject root, Vector3 location)
        {
            center = location;
            lights = root.GetComponentsInChildren<Light>()
                .Where(v => v.name.StartsWith("Pantano_", StringComparison.Ordinal)).ToArray();
            particles = root.GetComponentsInChildren<ParticleSystem>()
                .Where(v => v.name.StartsWith("Pantano_", StringComparison.Ordinal)).ToArray();
        }

        private void LateUpdate()
        {
            // Rechecks every 0.35 s of unscaled time, so it keeps running while the game's time
            // scale is zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .35f;
            bool near = false;
            foreach (Character player in PocketState.LocalPlayers)
                if (player != null && player.transform.position.y > 220 &&
                    (player.transform.position - center).sqrMagnitude < 230f * 230f)
                    near = true;
            foreach (Light value in lights)
                if (value != null) value.enabled = near;
            // Lights are set on every check, but particles only when the near state changes;
            // visible starts null, so the first check always applies.
            if (visible.HasValue && visible.Value == near) return;
            visible = near;
            foreach (ParticleSystem system in particles) if (system != null) {
                if (near) system.Play(); else system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }
}
