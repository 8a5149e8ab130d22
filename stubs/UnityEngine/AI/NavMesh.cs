// Stand-in for UnityEngine.AI: a flat walkable plane at NavMesh.groundHeight (y = 0) plus the tops of colliders baked into added NavMesh data;
// paths are straight lines between sampled points, and agents walk toward their destination at their speed each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners { get { return (Vector3[])points.Clone(); } }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, points.Length); Array.Copy(points, results, n); return n; }
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        // The walkable tops of the baked sources, as world boxes.
        internal readonly List<Bounds> surfaces = new List<Bounds>();
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { }
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid { get { return id != 0 && NavMesh.added.ContainsKey(id); } }
        public Object owner { get; set; }
        public void Remove() { NavMesh.RemoveNavMeshData(this); }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> added = new Dictionary<int, NavMeshData>();
        private static int nextInstance;

        // Stand-in hook: the height of the flat walkable plane.
        public static float groundHeight { get; set; }
        public static float avoidancePredictionTime { get; set; } = 2f;
        public static int pathfindingIterationsPerFrame { get; set; } = 100;

        /// <summary>
        /// Always 1 in this stub, whereas Unity returns the number of agent types defined in the
        /// project.
        /// </summary>
        public static int GetSettingsCount() { return 1; }
        /// <summary>
        /// The index is ignored: every call returns the same fixed settings for agent type 0. Unity
        /// instead returns the settings stored at that index.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index)
        {
            return new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f };
        }
        /// <summary>
        /// The ID is ignored here. For an ID that does not exist, Unity returns settings whose
        /// agentTypeID is -1.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) { return GetSettingsByIndex(0); }
        public static NavMeshBuildSettings CreateSettings() { return GetSettingsByIndex(0); }
        public static string GetSettingsNameFromID(int agentTypeID) { return agentTypeID == 0 ? "Humanoid" : null; }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return new NavMeshDataInstance();
            int id = ++nextInstance;
            added[id] = navMeshData;
            return new NavMeshDataInstance { id = id };
        }
        /// <summary>
        /// Position and rotation are dropped, so the data stays where it was built. Unity places
        /// the instance at the given pose.
        /// </summary>
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation) { return AddNavMeshData(navMeshData); }
        public static void RemoveNavMeshData(NavMeshDataInstance handle) { added.Remove(handle.id); }
        public static void RemoveAllNavMeshData() { added.Clear(); }

        /// <summary>
        /// The areaMask is ignored, the returned mask is always 1, and the flat plane at
        /// groundHeight counts as walkable everywhere. Unity searches only the baked NavMesh data
        /// and filters the result by area.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 best = new Vector3(sourcePosition.x, groundHeight, sourcePosition.z);
            float bestDistance = Mathf.Abs(sourcePosition.y - groundHeight);
            foreach (NavMeshData data in added.Values.ToArray())
            {
                if (!data) continue;
                foreach (Bounds b in data.surfaces)
                {
                    var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                    float d = Vector3.Distance(p, sourcePosition);
                    if (d < bestDistance) { bestDistance = d; best = p; }
                }
            }
            if (bestDistance > maxDistance)
            {
                hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
                return false;
            }
            hit = new NavMeshHit { position = best, normal = Vector3.up, distance = bestDistance, mask = 1, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) { return SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask); }

        // A straight path between the two points, each snapped to the walkable surface within the agent's height.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            // Each end must lie within 1 unit of a surface, and the result is a single straight
            // segment that is never PathPartial. Unity routes its paths around obstacles and mesh
            // edges, and can return a partial path.
            if (!SamplePosition(sourcePosition, out NavMeshHit a, 1f, areaMask) || !SamplePosition(targetPosition, out NavMeshHit b, 1f, areaMask)) return false;
            path.points = new[] { a.position, b.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) { return CalculatePath(sourcePosition, targetPosition, filter.areaMask, path); }

        /// <summary>
        /// Always returns false here. Unity returns true when a NavMesh boundary blocks the line
        /// before it reaches targetPosition.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // On a flat surface nothing stops the line: no hit, the end is reached.
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition), normal = Vector3.zero };
            return false;
        }
        /// <summary>
        /// Gives the nearest surface point at any range. Unity instead finds the closest boundary
        /// edge of the NavMesh.
        /// </summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask) { return SamplePosition(sourcePosition, out hit, float.PositiveInfinity, areaMask); }
        public static int GetAreaFromName(string areaName) { return areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : -1; }
    }

    public struct NavMeshQueryFilter
    {
        public int areaMask { get; set; }
        public int agentTypeID { get; set; }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// The geometry argument is ignored, and only collider bounds are used. Markups are
        /// honoured only for ignoreFromBuild, while overrideArea has no effect, unlike Unity, which
        /// can also collect render meshes and apply area overrides.
        /// </summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (Collectable(c, includedLayerMask, markups) && c.bounds.Intersects(includedWorldBounds)) results.Add(Source(c, defaultArea));
        }
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            if (root == null) return;
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
                if (Collectable(c, includedLayerMask, markups)) results.Add(Source(c, defaultArea));
        }
        private static bool Collectable(Collider c, int mask, List<NavMeshBuildMarkup> markups)
        {
            if (!c || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0) return false;
            return markups == null || !markups.Any(m => m.ignoreFromBuild && m.root != null && c.transform.IsChildOf(m.root));
        }
        private static NavMeshBuildSource Source(Collider c, int area)
        {
            NavMeshBuildSourceShape shape = c is SphereCollider ? NavMeshBuildSourceShape.Sphere : c is CapsuleCollider ? NavMeshBuildSourceShape.Capsule : c is BoxCollider ? NavMeshBuildSourceShape.Box : NavMeshBuildSourceShape.Mesh;
            return new NavMeshBuildSource { component = c, sourceObject = c, shape = shape, area = area, transform = c.transform.localToWorldMatrix, size = c.bounds.size };
        }

        /// <summary>
        /// buildSettings are ignored, and no voxelization, slope or climb limits are applied. Only
        /// the flat top face of each source's bounds becomes walkable, and the rotation is not
        /// applied to the build bounds.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { sourceBounds = localBounds, position = position, rotation = rotation };
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return data;
        }
        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            if (data == null || sources == null) return false;
            data.surfaces.Clear();
            var world = new Bounds(data.position + localBounds.center, localBounds.size);
            foreach (NavMeshBuildSource s in sources)
            {
                Bounds b = s.component is Collider c && c ? c.bounds : new Bounds(s.transform.MultiplyPoint(Vector3.zero), s.size);
                // Only the part of a source inside the build bounds whose top lies within them is walkable.
                if (!b.Intersects(world) || b.max.y > world.max.y || b.max.y < world.min.y) continue;
                Vector3 mn = Vector3.Max(b.min, world.min), mx = Vector3.Min(b.max, world.max);
                var top = new Bounds();
                top.SetMinMax(new Vector3(mn.x, b.max.y, mn.z), new Vector3(mx.x, b.max.y, mx.z));
                data.surfaces.Add(top);
            }
            data.sourceBounds = localBounds;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour, IFrameTick
    {
        private Vector3 goal;
        private bool hasGoal;
        private NavMeshPath currentPath = new NavMeshPath();

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity { get { return hasGoal && !isStopped ? (steeringTarget - transform.position).normalized * speed : Vector3.zero; } }
        public Vector3 nextPosition { get { return transform.position; } set { if (updatePosition) transform.position = value; } }
        /// <summary>
        /// Always false, because paths are computed at once inside SetDestination. In Unity a path
        /// can stay pending over several frames.
        /// </summary>
        public bool pathPending { get { return false; } }
        public bool hasPath { get { return hasGoal; } }
        public bool isPathStale { get { return false; } }
        public bool isOnNavMesh { get { return isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out NavMeshHit h, Mathf.Max(0.5f, height * 0.5f), areaMask); } }
        public bool isOnOffMeshLink { get { return false; } }
        public NavMeshPathStatus pathStatus { get { return currentPath.status; } }
        public NavMeshPath path { get { return currentPath; } set { currentPath = value ?? new NavMeshPath(); hasGoal = currentPath.points.Length > 0; if (hasGoal) goal = currentPath.points[currentPath.points.Length - 1]; } }
        public Vector3 steeringTarget { get { return hasGoal ? goal : transform.position; } }
        /// <summary>
        /// Measured horizontally in a straight line to the goal. Unity measures along the path
        /// corners.
        /// </summary>
        public float remainingDistance { get { return hasGoal ? Vector3.Distance(Flat(transform.position), Flat(goal)) : 0f; } }
        public Vector3 destination { get { return hasGoal ? goal : transform.position; } set { SetDestination(value); } }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>
        /// Fails whenever either end is farther than 1 unit from a surface. The error is logged
        /// only for an inactive agent, whereas Unity also logs it for an agent that is not on a
        /// NavMesh.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled || !NavMesh.CalculatePath(transform.position, target, areaMask, currentPath))
            {
                if (!isActiveAndEnabled) Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            goal = currentPath.points[currentPath.points.Length - 1];
            hasGoal = true;
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) { return NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path); }
        public bool SetPath(NavMeshPath path) { this.path = path; return hasGoal; }
        public void ResetPath() { hasGoal = false; currentPath.ClearCorners(); velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit h, Mathf.Max(1f, height), areaMask)) return false;
            transform.position = h.position;
            ResetPath();
            return true;
        }
        /// <summary>
        /// The offset is applied as is, unlike Unity, which keeps the agent on the NavMesh.
        /// </summary>
        public void Move(Vector3 offset) { transform.position += offset; }
        public void Stop() { isStopped = true; }
        public void Resume() { isStopped = false; }
        /// <summary>
        /// Only samples the agent's current position and does not trace the path. Unity walks along
        /// the current path up to maxDistance.
        /// </summary>
        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit) { return NavMesh.SamplePosition(transform.position, out hit, maxDistance, areaMask); }

        /// <summary>
        /// acceleration, autoBraking and obstacle avoidance are ignored. The agent moves at full
        /// speed from the first frame, straight toward the goal, with its height interpolated along
        /// the way.
        /// </summary>
        void IFrameTick.Tick(float deltaTime)
        {
            if (!hasGoal || isStopped) { velocity = Vector3.zero; return; }
            Vector3 pos = transform.position;
            Vector3 to = Flat(goal) - Flat(pos);
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 1e-3f))
            {
                velocity = Vector3.zero;
                if (stoppingDistance <= 1e-3f) { hasGoal = false; }
                return;
            }
            float step = Mathf.Min(speed * deltaTime, dist - stoppingDistance);
            if (step <= 0f) { velocity = Vector3.zero; return; }
            Vector3 dir = to / dist;
            Vector3 next = pos + dir * step;
            next.y = Mathf.Lerp(pos.y, goal.y, dist > 0f ? step / dist : 1f);
            velocity = deltaTime > 0f ? dir * (step / deltaTime) : Vector3.zero;
            if (updatePosition) transform.position = next;
            if (updateRotation) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), angularSpeed * deltaTime);
        }

        internal override void AfterClone() { currentPath = new NavMeshPath(); hasGoal = false; }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get { return size.x * 0.5f; } set { size = new Vector3(value * 2f, size.y, value * 2f); } }
        public float height { get { return size.y; } set { size = new Vector3(size.x, value, size.z); } }
        /// <summary>
        /// Carving has no effect, because nothing in this NavMesh reads obstacles.
        /// </summary>
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public Vector3 velocity { get; set; }
    }
}
