// Stand-in for UnityEngine.AI.NavMesh and NavMeshHit (Unity navigation queries): the walkable surface is the level's floor.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>The result of a navigation query.</summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    /// <summary>The walkable surfaces: the top faces of the boxes the level registers.</summary>
    public static class NavMesh
    {
        private static readonly List<Bounds> Surfaces = new List<Bounds>();

        /// <summary>Stand-in entry (not a Unity API): makes the top face of the box (a floor collider's bounds) walkable.</summary>
        public static void AddSurface(Bounds bounds) => Surfaces.Add(bounds);

        /// <summary>Stand-in entry (not a Unity API): removes every walkable surface, as loading a new level does.</summary>
        public static void ClearSurfaces() => Surfaces.Clear();

        /// <summary>The nearest walkable point within maxDistance of sourcePosition (all areas are one area here).</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
            foreach (Bounds surface in Surfaces)
            {
                Vector3 lo = surface.min, hi = surface.max;
                Vector3 point = new Vector3(Mathf.Clamp(sourcePosition.x, lo.x, hi.x), hi.y, Mathf.Clamp(sourcePosition.z, lo.z, hi.z));
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance > maxDistance || distance >= hit.distance) continue;
                hit = new NavMeshHit { position = point, normal = Vector3.up, distance = distance, hit = true };
            }
            return hit.hit;
        }
    }
}
