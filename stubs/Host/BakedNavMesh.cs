// Stand-in for the NavMesh an engine scene ships baked: the walkable top of a scene object's collider, present while the object is.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Host
{
    public sealed class BakedNavMesh : MonoBehaviour
    {
        private NavMeshDataInstance handle;

        private void Awake()
        {
            Collider c = GetComponent<Collider>();
            if (c == null) return;
            var sources = new List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(transform, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, null, sources);
            Bounds bounds = c.bounds;
            bounds.Expand(1f);
            NavMeshData data = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByIndex(0), sources, new Bounds(Vector3.zero, bounds.size), bounds.center, Quaternion.identity);
            handle = NavMesh.AddNavMeshData(data);
        }

        private void OnDestroy() { NavMesh.RemoveNavMeshData(handle); }
    }
}
