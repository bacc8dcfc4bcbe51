// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (Unity engine physics queries), written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>One ray hit. The default value (null collider) means no hit.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>Queries over the live colliders' world bounds, the collision-ignore tables and gravity.</summary>
    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast (2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();
        private static readonly bool[,] IgnoredLayers = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // ---- collision filtering

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) return;
            if (ignore) IgnoredPairs.Add(PairKey(collider1, collider2));
            else IgnoredPairs.Remove(PairKey(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            !ReferenceEquals(collider1, null) && !ReferenceEquals(collider2, null) && IgnoredPairs.Contains(PairKey(collider1, collider2));

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>Sets an entry of the layer collision matrix (every pair collides until told otherwise).</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            IgnoredLayers[layer1 & 31, layer2 & 31] = ignore;
            IgnoredLayers[layer2 & 31, layer1 & 31] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers[layer1 & 31, layer2 & 31];

        /// <summary>Collider bounds are computed from the transforms at each query, so they are always in sync.</summary>
        public static void SyncTransforms()
        {
            // Nothing is cached between queries: every query reads the transforms as they are now.
        }

        // ---- raycasts

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(Collider.LiveShapes(), origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Fills results with the hits (nearest first) and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(Collider.LiveShapes(), origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>True when something lies on the segment from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, d.magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>All hits of the ray against the given shapes that pass the query's filter, nearest first. A shape the ray starts inside is not hit.</summary>
        internal static List<RaycastHit> Cast(List<KeyValuePair<Collider, Bounds>> shapes, Vector3 origin, Vector3 direction,
            float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            foreach (KeyValuePair<Collider, Bounds> shape in shapes)
            {
                if (!Passes(shape.Key, layerMask, query)) continue;
                if (!RayBox(shape.Value, origin, dir, out float t, out Vector3 normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = shape.Key, point = origin + dir * t, normal = normal, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Slab test: where the ray enters the box and the face normal there; false when it misses or starts inside.</summary>
        private static bool RayBox(Bounds box, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = box.min, hi = box.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            t = near;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }

        /// <summary>The layer mask and trigger filter of a query (UseGlobal hits triggers, as Unity's default setting does).</summary>
        internal static bool Passes(Collider c, int layerMask, QueryTriggerInteraction query) =>
            (layerMask & (1 << (c.gameObject.layer & 31))) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore);

        // ---- overlaps

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(b => (b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>Colliders touching the box; an oriented box is taken as its world bounds.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds query = new Bounds(Vector3.zero, halfExtents * 2f).Transformed(Matrix4x4.TRS(center, orientation, Vector3.one));
            return Overlap(b => b.Intersects(query), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);

        private static List<Collider> Overlap(System.Func<Bounds, bool> touches, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> found = new List<Collider>();
            foreach (KeyValuePair<Collider, Bounds> shape in Collider.LiveShapes(layerMask, query))
            {
                if (touches(shape.Value)) found.Add(shape.Key);
            }
            return found;
        }

        private static int Fill(Collider[] found, Collider[] results)
        {
            int count = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
    }
}
