// Stand-in for UnityEngine.AI.NavMeshAgent (Unity navigation agent): walks straight to its destination over the floor.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Moves its own transform each frame straight toward its destination at up to its speed, speeding up and
    /// braking by its acceleration, kept on the walkable surface's height and turned to face where it goes.
    /// The path is the straight line, so its only corner (steeringTarget) is the destination. Arriving within
    /// the stopping distance ends the path.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        private const float PlaceDistance = 2f;   // how far the agent looks for the surface when it is enabled or warped

        private static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();

        [SerializeField] private float _speed = 3.5f;
        [SerializeField] private float _acceleration = 8f;
        private Vector3 _destination;
        private Vector3 _velocity;
        private bool _hasPath;
        private bool _isStopped;

        static NavMeshAgent() { StandInEngine.EngineUpdate += Tick; }

        public NavMeshAgent() { All.Add(this); }

        public float speed { get { return _speed; } set { _speed = value; } }
        public float acceleration { get { return _acceleration; } set { _acceleration = value; } }
        public Vector3 velocity { get { return _velocity; } set { _velocity = value; } }
        /// <summary>While true the agent brakes to a stop but keeps its path.</summary>
        public bool isStopped { get { return _isStopped; } set { _isStopped = value; } }
        public bool hasPath => _hasPath;

        public Vector3 destination
        {
            get { return _destination; }
            set { SetDestination(value); }
        }

        public Vector3 nextPosition => transform.position;

        /// <summary>The next corner of the path: the destination while there is a path, else where the agent stands.</summary>
        public Vector3 steeringTarget => _hasPath ? _destination : transform.position;

        /// <summary>Heads for the walkable point nearest the target; false when the agent is off or there is no walkable surface.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled || !NavMesh.SamplePosition(target, out NavMeshHit hit, float.PositiveInfinity, -1)) return false;
            _destination = hit.position;
            _hasPath = true;
            return true;
        }

        public void ResetPath() => _hasPath = false;

        /// <summary>Moves the agent to the position (onto the surface when it is near) and clears its velocity.</summary>
        public bool Warp(Vector3 newPosition)
        {
            bool placed = NavMesh.SamplePosition(newPosition, out NavMeshHit hit, PlaceDistance, -1);
            transform.position = placed ? hit.position : newPosition;
            _velocity = Vector3.zero;
            return placed;
        }

        /// <summary>Enabling places the agent on the surface below it, as Unity does.</summary>
        internal override void OnEngineEnable()
        {
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, PlaceDistance, -1)) transform.position = hit.position;
        }

        /// <summary>Disabling takes the agent off the navmesh: its path and velocity are dropped.</summary>
        internal override void OnEngineDisable()
        {
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        private static void Tick(float dt)
        {
            All.RemoveAll(a => a.destroyed);
            foreach (NavMeshAgent agent in All.ToArray())
            {
                if (agent.isActiveAndEnabled) agent.Move(dt);
            }
        }

        private const float ArriveDistance = 0.05f;

        private Vector3 FlatTo(Vector3 position) => new Vector3(_destination.x - position.x, 0f, _destination.z - position.z);

        private void Move(float dt)
        {
            Transform t = transform;
            Vector3 position = t.position;
            if (_hasPath && FlatTo(position).magnitude <= ArriveDistance) Arrive();

            Vector3 wanted = Vector3.zero;
            Vector3 to = FlatTo(position);
            float left = to.magnitude;
            if (_hasPath && !_isStopped)
            {
                // Brakes so it can stop at the stopping distance.
                float brake = Mathf.Sqrt(2f * Mathf.Max(0f, _acceleration) * Mathf.Max(0f, left));
                wanted = to / left * Mathf.Min(_speed, Mathf.Max(brake, 0.1f));
            }
            _velocity = Toward(_velocity, wanted, Mathf.Max(0f, _acceleration) * dt);
            Vector3 step = _velocity * dt;
            if (_hasPath && step.magnitude > left) step = to;
            Vector3 next = position + step;
            if (NavMesh.SamplePosition(next, out NavMeshHit hit, float.PositiveInfinity, -1)) next = hit.position;
            t.position = next;
            if (_velocity.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(new Vector3(_velocity.x, 0f, _velocity.z));

            if (_hasPath && FlatTo(next).magnitude <= ArriveDistance) Arrive();
        }

        private void Arrive()
        {
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        private static Vector3 Toward(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 delta = target - current;
            float length = delta.magnitude;
            return length <= maxDelta || length < 1e-6f ? target : current + delta / length * maxDelta;
        }
    }
}
