/*
 * Finds a standing spot near the fixed vendor coordinates in Rules. TrySpot tries the anchor and
 * four nearby offsets. TryFloor accepts a point only if a downward ray finds flat, non-water
 * ground close to the requested height and a person-sized capsule above it overlaps nothing but
 * that ground.
 */
using UnityEngine;

namespace CodexMecanismoDuplo
{
    internal static class MerchantGround
    {
        internal static bool TrySpot(out Vector3 point)
        {
            Vector3 anchor = new Vector3(Rules.VendorX, Rules.VendorY, Rules.VendorZ);
            // Candidates are tried in order: the anchor, then 1.2 units right, left, forward and
            // back. The first valid one wins, and on total failure point falls back to the anchor.
            foreach (Vector3 offset in new[]
            {
                Vector3.zero, Vector3.right * 1.2f, Vector3.left * 1.2f, Vector3.forward * 1.2f, Vector3.back * 1.2f
            })
                if (TryFloor(anchor + offset, Global.GeneralEnvironmentMask, out point)) return true;
            point = anchor;
            return false;
        }

        internal static bool TryFloor(Vector3 at, int mask, out Vector3 point)
        {
            point = at;
            Collider best = null;
            float distance = float.MaxValue;
            // The ray starts 3 units above and runs 7, covering ground from 3 above to 4 below the
            // target. A full hit buffer may have dropped hits, so the spot is rejected.
            int hits = Physics.RaycastNonAlloc(at + Vector3.up * 3f, Vector3.down, Hits, 7f, mask, QueryTriggerInteraction.Ignore);
            if (hits == Hits.Length) return false;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = Hits[i];
                float vertical = Mathf.Abs(hit.point.y - at.y);
                // The hit must be flat enough (a normal.y of 0.8 is about a 37-degree slope),
                // within 1.5 of the target height and closer in height than any earlier pick.
                if (hit.collider == null || hit.normal.y < 0.8f || vertical > 1.5f || vertical >= distance ||
                    hit.collider.name.IndexOf("water", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                best = hit.collider;
                point = hit.point;
                distance = vertical;
            }
            if (best == null) return false;
            int count = Physics.OverlapCapsuleNonAlloc(
                point + Vector3.up * 0.65f, point + Vector3.up * 1.7f, 0.42f, Solids,
                mask, QueryTriggerInteraction.Ignore);
            // The capsule, from 0.65 to 1.7 above the floor with radius 0.42, may touch only the
            // chosen floor collider. Both static buffers are reused on every call.
            if (count == Solids.Length) return false;
            for (int i = 0; i < count; i++)
                if (Solids[i] != null && Solids[i] != best) return false;
            return true;
        }

        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private static readonly Collider[] Solids = new Collider[32];
    }
}
