/*
 * Holds the fixed encounter lots of the citadel area and the geometry used to place them. Each lot
 * carries a monster kind and a point, and its properties give per-kind health, capsule shape and
 * leash distance. EncounterLayout supplies the portal and arrival points, the safe and
 * spawn-exclusion distances measured on the horizontal plane, and the ring of candidate points
 * that EncounterGround tests around each lot.
 */
using UnityEngine;
namespace CodexFendaHostil
{
    internal sealed class EncounterLot
    {
        internal readonly string Id;
        internal readonly MonsterKind Kind;
        internal readonly Vector3 Point;
        internal readonly bool Inside;
        internal EncounterLot(string id, MonsterKind kind, float x, float y, float z, bool inside = false) { Id = id; Kind = kind; Point = new Vector3(x, y, z); Inside = inside; }
        /// <summary>
        /// Stone gets 200, Fire 180, Ice 210, and any other kind 600.
        /// </summary>
        internal float Health { get { return Kind == MonsterKind.Stone ? 200f : Kind == MonsterKind.Fire ? 180f : Kind == MonsterKind.Ice ? 210f : 600f; } }
        /// <summary>
        /// Radius, Bottom and Top together describe the body capsule that EncounterGround checks
        /// for obstacles.
        /// </summary>
        internal float Radius { get { return Kind == MonsterKind.Forest ? 1.7f : Kind == MonsterKind.Stone ? 0.8f : 1.35f; } }
        internal float Bottom { get { return Kind == MonsterKind.Forest ? 0.95f : Kind == MonsterKind.Stone ? 0.8f : 0.55f; } }
        internal float Top { get { return Kind == MonsterKind.Forest ? 3.85f : Kind == MonsterKind.Stone ? 2f : 0.85f; } }
        internal float Leash { get { return Kind == MonsterKind.Stone ? 40f : Kind == MonsterKind.Forest ? 10f : 12f; } }
    }
    internal static class EncounterLayout
    {
        /// <summary>
        /// MinSpacing is the least horizontal gap between spawned encounters.
        /// </summary>
        internal const float SafeRadius = 12f, MinSpacing = 35f, Adjustment = 6f;
        internal static readonly EncounterLot[] Lots =
        {
            new EncounterLot("ruina_oeste", MonsterKind.Ice, 895f, 255f, 1706.7f, true),
            new EncounterLot("praca", MonsterKind.Stone, 938f, 255f, 1728.7f, true),
            new EncounterLot("ruina_norte", MonsterKind.Fire, 914f, 255f, 1769.7f, true),
            new EncounterLot("campo_sudeste", MonsterKind.Stone, 1023f, 255f, 1650.7f, false),
            new EncounterLot("campo_oeste", MonsterKind.Fire, 833f, 255f, 1685.7f, false),
            new EncounterLot("campo_noroeste", MonsterKind.Ice, 838f, 255f, 1792.7f, false),
            new EncounterLot("campo_nordeste", MonsterKind.Forest, 1018f, 255f, 1812.7f, false),
            new EncounterLot("campo_leste", MonsterKind.Fire, 1108f, 255f, 1735.7f, false),
            new EncounterLot("campo_oeste_distante", MonsterKind.Stone, 723f, 255f, 1742.7f, false),
            new EncounterLot("campo_sudoeste", MonsterKind.Ice, 733f, 255f, 1620.7f, false),
            new EncounterLot("campo_noroeste_distante", MonsterKind.Forest, 623f, 255f, 1820.7f, false),
            new EncounterLot("campo_leste_distante", MonsterKind.Fire, 1198f, 255f, 1645.7f, false)
        };
        internal static readonly Vector3 Portal = new Vector3(933f, 255f, 1696.7f), Arrival = new Vector3(933f, 255f, 1691.7f);
        /// <summary>
        /// Safe uses the 12 radius around either point, while SpawnAllowed keeps spawns at least 26
        /// away from both.
        /// </summary>
        internal static bool Safe(Vector3 p) { return FlatDistance(p, Portal) < SafeRadius || FlatDistance(p, Arrival) < SafeRadius; }
        /// <summary>
        /// Height is zeroed on the copies, so only horizontal distance counts.
        /// </summary>
        internal static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }
        internal static bool SpawnAllowed(Vector3 p) { return FlatDistance(p, Portal) >= 26f && FlatDistance(p, Arrival) >= 26f; }
        internal static Vector3[] Candidates(Vector3 center)
        {
            // Index 0 is the lot point itself, followed by three rings of eight points at radii 2,
            // 4 and 6, for 25 in all.
            var values = new Vector3[25]; values[0] = center;
            for (int ring = 1; ring <= 3; ring++)
                for (int sector = 0; sector < 8; sector++)
                {
                    float angle = sector * Mathf.PI / 4f;
                    // For ring 2, sector 2, the angle is pi/2, giving an offset of (0, 0, 4)
                    // stored at index 1 + 8 + 2 = 11.
                    values[1 + (ring - 1) * 8 + sector] = center + new Vector3(Mathf.Cos(angle) * ring * 2f, 0f, Mathf.Sin(angle) * ring * 2f);
                }
            return values;
        }
    }
}
