// Stand-in for UnityEngine.RaycastCommand, QueryParameters and Unity.Jobs.JobHandle (batched raycasts), written from the plug-in's calls.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>The filter of a batched raycast.</summary>
    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    /// <summary>One ray of a batch.</summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>
        /// Runs every command now. Command i writes up to maxHits hits, nearest first, at results[i * maxHits + k];
        /// the slots after its last hit are cleared (null collider). The returned handle is already complete.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            List<KeyValuePair<Collider, Bounds>> shapes = Collider.LiveShapes();
            maxHits = Mathf.Max(1, maxHits);
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                List<RaycastHit> hits = Physics.Cast(shapes, c.from, c.direction, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                for (int k = 0; k < maxHits && i * maxHits + k < results.Length; k++)
                    results[i * maxHits + k] = k < hits.Count ? hits[k] : default;
            }
            return default;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>A scheduled job. The stand-in runs jobs when they are scheduled, so Complete has nothing left to wait for.</summary>
    public struct JobHandle
    {
        public void Complete()
        {
            // The work was done in ScheduleBatch; there is nothing to wait for.
        }
    }
}
