/*
 * Finds the walkable ground of a high area, lets callers sample its height, and checks whether a
 * spot is free to stand on. Refresh gathers enabled floor colliders, chosen by name, whose tops
 * rise above y 220; it succeeds only with at least 64 of them and a hit at a fixed probe point.
 * Sample and Free read that list. CacheFaces turns the same colliders into upward-facing triangles
 * stored relative to Origin, bucketed in a 10-unit grid that Faces searches. Points passed in are
 * relative to Origin, Refresh must run before Sample or CacheFaces, and Clear empties both
 * collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using SideLoader;

namespace CodexValePrismatico
{
    internal sealed class WorldGround
    {
        internal void Clear()
        {
            _floors.Clear();
            _faces.Clear();
        }

        /// <summary>
        /// Rebuilds the triangle grid from the floor list, so it reflects the last Refresh; mesh
        /// colliders give their triangles in world space, and box colliders give the top of their
        /// world bounds as two triangles.
        /// </summary>
        internal void CacheFaces()
        {
            _faces.Clear();
            foreach (Collider floor in _floors)
            {
                if (floor == null) continue;
                MeshCollider mesh = floor as MeshCollider;
                if (mesh != null && mesh.sharedMesh != null)
                {
                    Mesh shared = mesh.sharedMesh;
                    Vector3[] vertices = shared.vertices;
                    int[] triangles = shared.triangles;
                    for (int index = 0; index < triangles.Length; index += 3)
                    {
                        AddFace(floor, floor.transform.TransformPoint(vertices[triangles[index]]),
                            floor.transform.TransformPoint(vertices[triangles[index + 1]]),
                            floor.transform.TransformPoint(vertices[triangles[index + 2]]));
                    }
                }
                else if (floor is BoxCollider)
                {
                    // Uses the axis-aligned world bounds, so a rotated box contributes the top of
                    // its bounding box rather than its real face.
                    Bounds bounds = floor.bounds;
                    Vector3 a = new Vector3(bounds.min.x, bounds.max.y, bounds.min.z);
                    Vector3 b = new Vector3(bounds.max.x, bounds.max.y, bounds.min.z);
                    Vector3 c = new Vector3(bounds.min.x, bounds.max.y, bounds.max.z);
                    Vector3 d = new Vector3(bounds.max.x, bounds.max.y, bounds.max.z);
                    // Wound so that the cross product points up; the opposite order would be
                    // rejected by AddFace.
                    AddFace(floor, a, c, b);
                    AddFace(floor, b, c, d);
                }
            }
        }

        private void AddFace(Collider floor, Vector3 a, Vector3 b, Vector3 c)
        {
            // Keeps only faces whose unit normal has y of at least 0.75, roughly 41° of slope or
            // less; downward-wound triangles fail as well.
            if (Vector3.Cross(b - a, c - a).normalized.y < 0.75f) return;
            a -= Origin; b -= Origin; c -= Origin;
            Face face = new Face
            {
                Floor = floor,
                A = new SurfacePoint(a.x, a.y, a.z),
                B = new SurfacePoint(b.x, b.y, b.z),
                C = new SurfacePoint(c.x, c.y, c.z)
            };
            // Registers the face in every 10-unit cell that its x–z extent touches, so x from 12
            // to 25 gives cells 1 and 2.
            int minX = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / 10f);
            int maxX = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / 10f);
            int minZ = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / 10f);
            int maxZ = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / 10f);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            {
                Tuple<int, int> key = Tuple.Create(x, z);
                List<Face> list;
                if (!_faces.TryGetValue(key, out list)) { list = new List<Face>(); _faces[key] = list; }
                list.Add(face);
            }
        }

        /// <summary>
        /// Yields each face once from the cells covering the box around a and b, widened by width;
        /// the set drops faces stored in several cells, and faces whose collider was destroyed are
        /// skipped.
        /// </summary>
        internal IEnumerable<Face> Faces(Point a, Point b, float width)
        {
            HashSet<Face> seen = new HashSet<Face>();
            int minX = Mathf.FloorToInt((Mathf.Min(a.X, b.X) - width) / 10f);
            int maxX = Mathf.FloorToInt((Mathf.Max(a.X, b.X) + width) / 10f);
            int minZ = Mathf.FloorToInt((Mathf.Min(a.Z, b.Z) - width) / 10f);
            int maxZ = Mathf.FloorToInt((Mathf.Max(a.Z, b.Z) + width) / 10f);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            {
                List<Face> list;
                if (!_faces.TryGetValue(Tuple.Create(x, z), out list)) continue;
                foreach (Face face in list) if (face.Floor != null && seen.Add(face)) yield return face;
            }
        }

        internal bool Refresh()
        {
            _floors.Clear();
            foreach (Collider collider in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (!IsFloor(collider) || !collider.enabled) continue;
                // Only colliders reaching above y 220 count, matching the height limit Sample
                // applies to hits.
                if (collider.bounds.max.y <= 220f) continue;
                _floors.Add(collider);
            }
            Vector3 probe;
            Collider floor;
            return _floors.Count >= 64 && Sample(new Point(-2050f, 0f), out probe, out floor);
        }

        /// <summary>
        /// Floors are recognized only by exact names or name prefixes.
        /// </summary>
        internal static bool IsFloor(Collider c)
        {
            return c != null && (c.name.StartsWith("Campo_Oeste_Setor_", StringComparison.Ordinal) ||
                c.name == "Piso_Principal_Colisor" || c.name == "Campo_Branco_Cidade" ||
                c.name == "Solo_Neve_Continuo" || c.name == "Neve_Pe_Canion" || c.name == "Passagem_Oeste_Canion" ||
                c.name == "Neve_Exterior_Canion" || c.name == "CampoMecanico_Arena_Piso" ||
                c.name.StartsWith("Pantano_Passarela", StringComparison.Ordinal));
        }

        internal bool Sample(Point p, out Vector3 surface, out Collider floor)
        {
            // Converts the Origin-relative point to world x–z; surface stays at Origin height when
            // nothing is hit.
            Vector3 origin = Origin + new Vector3(p.X, 0f, p.Z);
            surface = origin; floor = null;
            // The ray starts at y 290 and reaches 70 down, so it only finds ground between 220 and
            // 290.
            Ray ray = new Ray(new Vector3(origin.x, 290f, origin.z), Vector3.down);
            foreach (Collider item in _floors)
            {
                if (item == null || !item.enabled || item.isTrigger) continue;
                // A cheap bounds test runs before the costlier collider raycast.
                if (origin.x < item.bounds.min.x - 0.01f || origin.x > item.bounds.max.x + 0.01f ||
                    origin.z < item.bounds.min.z - 0.01f || origin.z > item.bounds.max.z + 0.01f) continue;
                RaycastHit hit;
                if (!item.Raycast(ray, out hit, 70f)) continue;
                // Steep hits and hits below 220 are ignored; of the rest, the highest wins, so
                // stacked walkways favor the top one.
                if (hit.normal.y < 0.75f || hit.point.y < 220f) continue;
                if (floor == null || hit.point.y > surface.y) { surface = hit.point; floor = item; }
            }
            return floor != null;
        }

        internal bool Free(Point hint, float radius, float height, out Vector3 surface, out Collider floor)
        {
            if (!Sample(hint, out surface, out floor)) return false;
            // A capsule from just above the ground up to the given height must hold no non-floor
            // collider rising more than 0.15 above the surface.
            foreach (Collider blocker in Physics.OverlapCapsule(surface + Vector3.up * (radius + 0.12f),
                surface + Vector3.up * (height - radius), radius, Global.GeneralEnvironmentMask,
                QueryTriggerInteraction.Ignore))
            {
                if (blocker == floor || IsFloor(blocker)) continue;
                if (blocker.bounds.max.y > surface.y + 0.15f) return false;
            }
            // The four points one radius away must also have ground within 0.3 in height, so edges
            // and steps fail the check.
            Point[] samples = new[] { new Point(radius, 0f), new Point(-radius, 0f), new Point(0f, radius), new Point(0f, -radius) };
            foreach (Point offset in samples)
            {
                Vector3 near;
                Collider nearFloor;
                if (!Sample(new Point(hint.X + offset.X, hint.Z + offset.Z), out near, out nearFloor) ||
                    Mathf.Abs(near.y - surface.y) > 0.3f) return false;
            }
            return true;
        }

        internal static readonly Vector3 Origin = new Vector3(1783f, 255f, 1796.7f);
        internal sealed class Face { internal SurfacePoint A, B, C; internal Collider Floor; }
        private readonly List<Collider> _floors = new List<Collider>();
        private readonly Dictionary<Tuple<int, int>, List<Face>> _faces =
            new Dictionary<Tuple<int, int>, List<Face>>();
    }
}
