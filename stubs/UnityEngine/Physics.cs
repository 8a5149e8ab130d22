// Stand-in for Unity's physics: colliders as world boxes and spheres, queries against the colliders that exist, trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private int mask;
        public int value { get { return mask; } set { mask = value; } }
        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int v) { return new LayerMask { mask = v }; }
        // Unity's built-in layers, then the user layers the game's project defines (8 and up).
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Hitbox", "LockingPoints", "DetectabilityEmitters", "Characters" };
        public static int NameToLayer(string name) { return Array.IndexOf(names, name); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < names.Length ? names[layer] : ""; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// This is always the collider's own transform here. Unity gives the attached rigidbody's
        /// transform when the collider has one.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public class Collider : Component
    {
        private bool on = true;
        public bool enabled { get { return on; } set { on = value; } }
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        // The collider's shape in local space as a box; spheres and capsules refine the tests below.
        internal virtual Bounds LocalBox { get { return new Bounds(Vector3.zero, Vector3.one); } }
        internal bool Live { get { return this && on && gameObject.activeInHierarchy; } }
        /// <summary>
        /// The box is built from the eight corners of LocalBox, so a rotated sphere or capsule gets
        /// a larger box here than Unity's bounds, which fit the real shape.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(c));
                }
                return b;
            }
        }
        /// <summary>
        /// Capsules and mesh colliders are measured against their box here, corners included. Unity
        /// follows the rounded capsule or the convex mesh.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Bounds local = LocalBox;
            Vector3 p = transform.InverseTransformPoint(position);
            return transform.TransformPoint(local.ClosestPoint(p));
        }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { return Physics.RaycastOne(this, ray, maxDistance, out hit); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox { get { return new Bounds(center, size); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox { get { return new Bounds(center, Vector3.one * radius * 2f); } }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = radius * Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z));
            Vector3 d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                Vector3 s = Vector3.one * radius * 2f;
                s[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    // A mesh collider is tested as its mesh's bounding box.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
        internal override Bounds LocalBox { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
    }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// The transform moves at once here. Unity moves the body during the next physics step,
        /// with interpolation if it is set.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        /// <summary>
        /// Acceleration is divided by mass here just as Force is, whereas Unity ignores mass for
        /// it. The change also lands at once, scaled by Time.deltaTime, rather than at the next
        /// physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / mass : force * Time.deltaTime / mass; }
        /// <summary>
        /// AddTorque, AddExplosionForce, Sleep and WakeUp have empty bodies here. In Unity they
        /// change angular or linear velocity or the body's sleep state.
        /// </summary>
        public void AddTorque(Vector3 torque) { }
        public void AddExplosionForce(float force, Vector3 position, float radius) { }
        public void Sleep() { }
        public void WakeUp() { }
    }

    public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public class PhysicMaterial : Object { }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
        {
            return Engine.Objects().Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>()).Where(c => c.Live && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        internal static bool RaycastOne(Collider c, Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            if (c is SphereCollider s)
            {
                Vector3 center = s.transform.TransformPoint(s.center);
                float r = s.radius * Mathf.Max(s.transform.lossyScale.x, Mathf.Max(s.transform.lossyScale.y, s.transform.lossyScale.z));
                Vector3 oc = ray.origin - center;
                float b = Vector3.Dot(oc, ray.direction), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
                // Like Unity: a ray that starts inside a collider does not detect it.
                if (disc < 0f || cc < -1e-4f) return false;
                float t = -b - Mathf.Sqrt(disc);
                if (t < 0f) t = cc <= 0f ? 0f : -b + Mathf.Sqrt(disc);
                if (t < 0f || t > max) return false;
                Vector3 p = ray.GetPoint(t);
                hit = new RaycastHit { point = p, normal = (p - center).normalized, distance = t, collider = c };
                return true;
            }
            // Oriented box: test in the collider's local space.
            Transform tr = c.transform;
            var localRay = new Ray(tr.InverseTransformPoint(ray.origin), tr.InverseTransformDirection(ray.direction));
            Bounds box = c.LocalBox;
            Vector3 o = localRay.origin - box.center;
            if (Math.Abs(o.x) < box.extents.x - 1e-4f && Math.Abs(o.y) < box.extents.y - 1e-4f && Math.Abs(o.z) < box.extents.z - 1e-4f) return false;
            if (!box.IntersectRay(localRay, out float localDist)) return false;
            Vector3 world = tr.TransformPoint(localRay.GetPoint(localDist));
            float dist = Vector3.Distance(ray.origin, world);
            if (dist > max) return false;
            Vector3 lp = localRay.GetPoint(localDist) - box.center, n = Vector3.zero;
            float best = -1f; int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float e = box.extents[i] == 0f ? 0f : Math.Abs(lp[i]) / box.extents[i];
                // On an edge (a tie) the face is the one the ray enters through, not one it runs along.
                if (e > best + 1e-5f || (e > best - 1e-5f && Math.Abs(localRay.direction[i]) > Math.Abs(localRay.direction[axis]))) { best = e; axis = i; n = Vector3.zero; n[i] = Math.Sign(lp[i]); }
            }
            hit = new RaycastHit { point = world, normal = tr.TransformDirection(n).normalized, distance = dist, collider = c };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) { return Raycast(origin, direction, out RaycastHit h); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return Raycast(origin, direction, out RaycastHit h, maxDistance); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return Raycast(origin, direction, out RaycastHit h, maxDistance, layerMask); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) { return Raycast(origin, direction, out RaycastHit h, maxDistance, layerMask, q); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit) { return Raycast(origin, direction, out hit, Mathf.Infinity); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) { return Raycast(origin, direction, out hit, maxDistance, DefaultRaycastLayers); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) { return Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit) { return Raycast(ray.origin, ray.direction, out hit); }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { return Raycast(ray.origin, ray.direction, out hit, maxDistance); }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) { return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q); }
        /// <summary>
        /// Hits are sorted nearest first here, and RaycastNonAlloc keeps that order. Unity's
        /// RaycastAll and RaycastNonAlloc return hits in no particular order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var list = new List<RaycastHit>();
            foreach (Collider c in All(layerMask, q))
                if (RaycastOne(c, ray, maxDistance, out RaycastHit h)) list.Add(h);
            return list.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q); }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);
        }
        public static bool Linecast(Vector3 start, Vector3 end) { return Linecast(start, end, out RaycastHit h); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return Linecast(start, end, out RaycastHit h, layerMask); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) { return Linecast(start, end, out RaycastHit h, layerMask, q); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hit, d.magnitude, layerMask, q);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return All(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSphere(position, radius, layerMask, q), results);
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, q).Length > 0;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) { return OverlapBox(center, halfExtents, Quaternion.identity); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion inv = Quaternion.Inverse(orientation);
            var box = new Bounds(Vector3.zero, halfExtents * 2f);
            return All(layerMask, q).Where(c =>
            {
                Vector3 p = c.ClosestPoint(center);
                // A collider counts only if its closest point to the box center lies inside the
                // box, or if its bounds hold the center. Unity tests the true overlap, so a
                // collider crossing a long box's side far from the center can be missed here.
                return box.Contains(inv * (p - center)) || c.bounds.Contains(center);
            }).ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapBox(center, halfExtents, orientation.w == 0f && orientation.x == 0f ? Quaternion.identity : orientation, layerMask, q).Length > 0;
        }
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return All(layerMask, q).Where(c => SegmentDistance(c, p0, p1) <= radius).ToArray();
        }
        public static bool CheckCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapCapsule(p0, p1, radius, layerMask, q).Length > 0;
        }
        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            float best = float.MaxValue;
            // The segment is sampled at nine evenly spaced points, so the distance can be
            // overestimated and a thin collider between samples missed. Unity measures the exact
            // segment distance.
            for (int i = 0; i <= 8; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / 8f);
                best = Math.Min(best, Vector3.Distance(c.ClosestPoint(p), p));
            }
            return best;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hit, maxDistance, layerMask, q);
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            // An infinite maxDistance becomes 1000 here, while Unity's sweep is unbounded. The
            // sweep then steps by half the radius, at least 0.1, and reports the first sample that
            // touches, so distances come in whole steps: reach 10 and radius 1 give 20 steps of
            // 0.5.
            float reach = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            var list = new List<RaycastHit>();
            foreach (Collider c in All(layerMask, q))
            {
                int steps = Math.Max(1, (int)(reach / Math.Max(0.1f, radius * 0.5f)));
                // At most 4001 samples are taken, so reach 1000 with radius 0.1 (10000 steps of
                // 0.1) searches only the first 400 units.
                for (int i = 0; i <= steps && i <= 4000; i++)
                {
                    Vector3 p = origin + dir * (reach * i / steps);
                    Vector3 cp = c.ClosestPoint(p);
                    if ((cp - p).sqrMagnitude <= radius * radius)
                    {
                        list.Add(new RaycastHit { point = cp, normal = (p - cp).sqrMagnitude > 0f ? (p - cp).normalized : -dir, distance = reach * i / steps, collider = c });
                        break;
                    }
                }
            }
            return list.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask);
        }
        // The game project's collision matrix: hitbox parts never push bodies (on the Default and Characters layers).
        private static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)> { (0, 8), (8, 11) };
        // The layers that bodies on this layer collide with.
        internal static int CollisionMask(int layer)
        {
            int mask = 0;
            for (int l = 0; l < 32; l++) if (!GetIgnoreLayerCollision(layer, l)) mask |= 1 << l;
            return mask & DefaultRaycastLayers;
        }
        /// <summary>
        /// This method has an empty body, so the pair still gets trigger messages from Step. Unity
        /// stops all contact and trigger events between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            var key = (Math.Min(a, b), Math.Max(a, b));
            if (ignore) ignoredLayers.Add(key); else ignoredLayers.Remove(key);
        }
        public static bool GetIgnoreLayerCollision(int a, int b) { return ignoredLayers.Contains((Math.Min(a, b), Math.Max(a, b))); }
        // Transforms are read directly by every query, so there is nothing to push.
        public static void SyncTransforms() { }
        public static bool autoSyncTransforms { get; set; } = true;
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapCapsule(p0, p1, radius, layerMask, q), results);
        }
        // A capsule sweep: the earliest hit of spheres swept from points along the capsule's segment.
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i <= 4; i++)
                foreach (RaycastHit h in SphereCastAll(Vector3.Lerp(point1, point2, i / 4f), radius, direction, maxDistance, layerMask, q))
                    if (!best.TryGetValue(h.collider, out RaycastHit old) || h.distance < old.distance) best[h.collider] = h;
            return best.Values.OrderBy(h => h.distance).ToArray();
        }
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, q);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return CapsuleCast(point1, point2, radius, direction, out RaycastHit h, maxDistance, layerMask, q);
        }
        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Sends OnTriggerEnter/Exit to triggers and the colliders that move into them.
        internal static void Step()
        {
            var all = All(AllLayers, QueryTriggerInteraction.Collide).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            // Overlap is judged on world bounding boxes, and ignored layer pairs are not
            // consulted. Unity tests the real shapes and skips layers set to ignore each other.
            foreach (Collider t in all.Where(c => c.isTrigger))
                foreach (Collider o in all)
                    if (o != t && o.gameObject != t.gameObject && (o.attachedRigidbody != null || o is CharacterController || t.attachedRigidbody != null) && t.bounds.Intersects(o.bounds))
                        now.Add((t, o));
            foreach (var pair in now.Where(p => !touching.Contains(p)).ToArray())
            {
                pair.Item1.gameObject.SendMessage("OnTriggerEnter", pair.Item2, SendMessageOptions.DontRequireReceiver);
                if (pair.Item2) pair.Item2.gameObject.SendMessage("OnTriggerEnter", pair.Item1, SendMessageOptions.DontRequireReceiver);
            }
            // Only the trigger's object gets OnTriggerExit here, though OnTriggerEnter goes to
            // both sides. Unity sends the exit to both and also sends OnTriggerStay every step,
            // which never happens here.
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToArray())
                if (pair.Item1 && pair.Item2) pair.Item1.gameObject.SendMessage("OnTriggerExit", pair.Item2, SendMessageOptions.DontRequireReceiver);
            touching.Clear();
            touching.UnionWith(now);
        }
    }
}
