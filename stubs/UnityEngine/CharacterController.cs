// Stand-in for UnityEngine.CharacterController: a capsule moved by Move, stopped by the colliders in its way.
namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; } = new Vector3(0f, 1f, 0f);
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; } = true;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override Bounds LocalBox { get { return new Bounds(center, new Vector3(radius * 2f, height, radius * 2f)); } }

        /// <summary>
        /// Unlike Unity, which sweeps the capsule and slides it along surfaces, this casts one
        /// horizontal ray and stops at the first hit. It then snaps down to ground. It never sets
        /// Above, and it ignores slopeLimit and minMoveDistance.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // Only what its layer collides with stops it (the project's collision matrix).
            Vector3 start = transform.position;
            Vector3 flat = new Vector3(motion.x, 0f, motion.z);
            CollisionFlags flags = CollisionFlags.None;
            if (flat.sqrMagnitude > 0f)
            {
                Vector3 chest = start + Vector3.up * (stepOffset + radius);
                foreach (RaycastHit h in Physics.RaycastAll(chest, flat, flat.magnitude + radius, Physics.CollisionMask(gameObject.layer), QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == this || h.collider.transform.IsChildOf(transform)) continue;
                    flat = flat.normalized * Mathf.Max(0f, h.distance - radius);
                    flags |= CollisionFlags.Sides;
                    break;
                }
            }
            Vector3 target = start + flat + Vector3.up * motion.y;
            // Settles on the ground below, if any.
            isGrounded = false;
            foreach (RaycastHit h in Physics.RaycastAll(target + Vector3.up * (stepOffset + 0.5f), Vector3.down, stepOffset + 0.5f + Mathf.Max(0f, -motion.y) + skinWidth, Physics.CollisionMask(gameObject.layer), QueryTriggerInteraction.Ignore))
            {
                if (h.collider == this || h.collider.transform.IsChildOf(transform)) continue;
                if (h.point.y >= target.y - skinWidth) { target.y = h.point.y; isGrounded = true; flags |= CollisionFlags.Below; }
                break;
            }
            transform.position = target;
            velocity = Time.deltaTime > 0f ? (target - start) / Time.deltaTime : Vector3.zero;
            collisionFlags = flags;
            return flags;
        }
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }
}
