/*
 * Finds flat, solid ground for encounter spawns and loot. Floor casts down through a band around a
 * hint point and keeps the acceptable hit nearest in height. Resolve walks a lot's candidate
 * points and rejects any that are too close to the portal, too close to an occupied spot,
 * obstructed for the monster's capsule, or uneven at the capsule's edge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CodexFendaHostil
{
    internal static class EncounterGround
    {
        internal static bool IsGround(Collider collider)
        {
            // Colliders whose names contain the water words are never treated as ground.
            return collider != null && collider.enabled && !collider.isTrigger &&
                collider.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) < 0 &&
                collider.name.IndexOf("agua", StringComparison.OrdinalIgnoreCase) < 0;
        }
        internal static bool Floor(Vector3 hint, int mask, out Vector3 surface, out Collider floor)
        {
            // The ray starts 6 above the hint and runs 14 down, so it covers heights from 6 above
            // to 8 below the hint.
            surface = hint; floor = null; RaycastHit[] hits = Physics.RaycastAll(new Ray(hint + Vector3.up * 6f, Vector3.down), 14f, mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit candidate in hits)
            {
                // A hit must be ground, nearly level (normal y at least 0.75), and within 4
                // vertically of the hint.
                if (!IsGround(candidate.collider) || candidate.normal.y < 0.75f || Mathf.Abs(candidate.point.y - hint.y) > 4f) continue;
                if (floor == null || Mathf.Abs(candidate.point.y - hint.y) < Mathf.Abs(surface.y - hint.y)) { surface = candidate.point; floor = candidate.collider; }
            }
            return floor != null;
        }
        internal static bool Resolve(EncounterLot lot, int mask, IList<Vector3> occupied, out Vector3 surface)
        {
            surface = lot.Point;
            foreach (Vector3 candidate in EncounterLayout.Candidates(lot.Point))
            {
                if (!EncounterLayout.SpawnAllowed(candidate)) continue;
                Vector3 groundAt;
                Collider floor;
                if (!Floor(candidate, mask, out groundAt, out floor)) continue;
                bool conflict = false;
                foreach (Vector3 used in occupied) if (EncounterLayout.FlatDistance(groundAt, used) < EncounterLayout.MinSpacing) { conflict = true; break; }
                if (conflict) continue;
                // The capsule spans the lot's Bottom to Top heights above the ground point with
                // the lot's radius.
                Vector3 bottom = groundAt + Vector3.up * lot.Bottom, top = groundAt + Vector3.up * lot.Top;
                foreach (Collider obstacle in Physics.OverlapCapsule(bottom, top, lot.Radius, mask, QueryTriggerInteraction.Ignore))
                {
                    // The floor itself and anything whose top is below 0.15 above the ground are
                    // ignored as obstacles.
                    if (obstacle == floor || obstacle.bounds.max.y < groundAt.y + 0.15f) continue;
                    conflict = true; break;
                }
                if (conflict) continue;
                foreach (Vector3 direction in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                {
                    Vector3 sideSurface; Collider sideFloor;
                    // Ground must exist one radius out in all four directions and lie within 0.35
                    // in height, or the spot is rejected.
                    if (!Floor(groundAt + direction * lot.Radius, mask, out sideSurface, out sideFloor) || Mathf.Abs(sideSurface.y - groundAt.y) > 0.35f) { conflict = true; break; }
                }
                if (!conflict) { surface = groundAt; return true; }
            }
            return false;
        }
    }
}
