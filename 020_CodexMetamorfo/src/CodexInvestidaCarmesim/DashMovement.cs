/*
 * Moves a player along a dash direction in slices of at most 0.2 units and returns the distance
 * actually gained along that direction. Before each slice, a downward sphere cast checks for
 * walkable ground where the player is about to stand. A capsule cast then shortens the slice in
 * front of walls. Movement goes through the CharacterController. The stopped flag tells the caller
 * the dash could not start, left walkable ground or met an obstacle, so the dash can be cancelled.
 */
namespace CodexInvestidaCarmesim
{
internal static class DashMovement
{
    internal static float Advance(Character player, UnityEngine.Vector3 direction, float requested, out bool stopped)
    {
        stopped = false;
        UnityEngine.CharacterController c = player.CharacterController;
        // With no enabled controller, or while falling or sliding, nothing moves and stopped is
        // true.
        if (c == null || !c.enabled || player.Falling || player.Sliding) { stopped = true; return 0f; }
        float moved = 0f;
        // The counter caps one call at ten slices, at most 2 units. A remaining request of 0.001
        // or less ends the loop.
        for (int i = 0; requested > 0.001f && i++ < 10; )
        {
            float step = UnityEngine.Mathf.Min(requested, 0.2f);
            UnityEngine.Vector3 offset = direction * step;
            UnityEngine.Bounds b = c.bounds;
            float radius = UnityEngine.Mathf.Max(0.05f, c.radius * 0.9f * UnityEngine.Mathf.Abs(player.transform.lossyScale.x));
            // The probe starts 0.65 above the feet at the next slice's horizontal position, so the
            // ground under the destination is tested, not the ground underfoot.
            UnityEngine.Vector3 feet = new UnityEngine.Vector3(b.center.x + offset.x, b.min.y + 0.65f, b.center.z + offset.z);
            UnityEngine.RaycastHit ground;
            // The slice is refused when no ground is found, when the ground lies more than 0.45
            // below the feet or higher than the step offset plus 0.08, or when it is steeper than
            // the controller's slope limit.
            if (!UnityEngine.Physics.SphereCast(feet, radius * 0.6f, UnityEngine.Vector3.down, out ground,
                    1.15f + radius, Global.GeneralEnvironmentMask, UnityEngine.QueryTriggerInteraction.Ignore)
                || ground.point.y < b.min.y - 0.45f
                || ground.point.y > b.min.y + c.stepOffset + 0.08f
                || UnityEngine.Vector3.Angle(ground.normal, UnityEngine.Vector3.up) > c.slopeLimit)
            { stopped = true; break; }
            UnityEngine.Vector3 a = new UnityEngine.Vector3(b.center.x, b.min.y + radius, b.center.z);
            UnityEngine.Vector3 bb = new UnityEngine.Vector3(b.center.x, UnityEngine.Mathf.Max(a.y, b.max.y - radius), b.center.z);
            // The player's own colliders are skipped, and hits whose normal points more than half
            // upward count as floor. A wall trims the slice to stop 0.04 short of it and marks the
            // dash stopped.
            foreach (UnityEngine.RaycastHit hit in UnityEngine.Physics.CapsuleCastAll(a, bb, radius, direction,
                         step + 0.04f, Global.GeneralEnvironmentMask, UnityEngine.QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(player.transform) && hit.normal.y <= 0.5f)
                { step = UnityEngine.Mathf.Min(step, UnityEngine.Mathf.Max(0f, hit.distance - 0.04f)); stopped = true; }
            if (step <= 0.001f) break;
            UnityEngine.Vector3 before = player.transform.position;
            c.Move(direction * step);
            float d = UnityEngine.Mathf.Max(0f, UnityEngine.Vector3.Dot(player.transform.position - before, direction));
            moved += d; requested -= step;
            // If the controller moved less than half the slice, something the casts missed blocked
            // it, so the dash ends.
            if (d < step * 0.5f) { stopped = true; break; }
            if (stopped) break;
        }
        return moved;
    }
}
}
