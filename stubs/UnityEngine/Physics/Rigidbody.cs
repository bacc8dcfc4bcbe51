// Stand-in for UnityEngine.Rigidbody and ForceMode (Unity engine rigid-body physics): bodies move by their velocity and rest on the floor below them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    /// <summary>
    /// A physics body. Each fixed step a live non-kinematic body gets gravity and damping, moves by its
    /// velocity, and then rests on the highest static or kinematic surface under it (a step up to 0.3 m
    /// is climbed), stopping at the face of a wall it moves into. There are no body-on-body collisions.
    /// </summary>
    public class Rigidbody : Component
    {
        private const float StepHeight = 0.3f;
        private const float GroundFriction = 0.6f;     // friction coefficient: a resting body slows by 0.6 g
        private const float GroundSpinDamping = 4f;    // per second, for spin on the ground

        private static readonly List<Rigidbody> All = new List<Rigidbody>();

        [SerializeField] private float _mass = 1f;
        [SerializeField] private bool _useGravity = true;
        [SerializeField] private bool _isKinematic;
        [SerializeField] private float _linearDamping;
        [SerializeField] private float _angularDamping = 0.05f;
        private Vector3 _linearVelocity;
        private Vector3 _angularVelocity;

        static Rigidbody() { StandInEngine.PhysicsStep += Step; }

        public Rigidbody() { All.Add(this); }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 linearVelocity { get { return _linearVelocity; } set { _linearVelocity = value; } }
        /// <summary>Radians per second about the vector's axis.</summary>
        public Vector3 angularVelocity { get { return _angularVelocity; } set { _angularVelocity = value; } }
        public float mass { get { return _mass; } set { _mass = Mathf.Max(1e-7f, value); } }
        public bool useGravity { get { return _useGravity; } set { _useGravity = value; } }
        public bool isKinematic { get { return _isKinematic; } set { _isKinematic = value; } }
        public float linearDamping { get { return _linearDamping; } set { _linearDamping = Mathf.Max(0f, value); } }
        public float angularDamping { get { return _angularDamping; } set { _angularDamping = Mathf.Max(0f, value); } }

        /// <summary>The centre of the body's solid colliders' bounds, or its position when it has none.</summary>
        public Vector3 worldCenterOfMass => SolidBounds(out Bounds b) ? b.center : position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!_isKinematic) _linearVelocity += Change(force, mode);
        }

        /// <summary>As AddForce, on the angular velocity; the mass stands in for the inertia.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!_isKinematic) _angularVelocity += Change(torque, mode);
        }

        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount / _mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / _mass;
                default: return amount;
            }
        }

        /// <summary>The body's own enabled, non-trigger colliders on active objects (not those of a child body).</summary>
        private List<Collider> SolidColliders()
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in gameObject.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, this)) list.Add(c);
            }
            return list;
        }

        private bool SolidBounds(out Bounds bounds) => Union(SolidColliders(), out bounds);

        private static bool Union(List<Collider> colliders, out Bounds bounds)
        {
            bounds = default;
            for (int i = 0; i < colliders.Count; i++)
            {
                if (i == 0) bounds = colliders[i].bounds;
                else bounds.Encapsulate(colliders[i].bounds);
            }
            return colliders.Count > 0;
        }

        /// <summary>The physics step, after the scripts' FixedUpdate.</summary>
        private static void Step(float dt)
        {
            All.RemoveAll(b => b.destroyed);
            List<KeyValuePair<Collider, Bounds>> supports = null;
            foreach (Rigidbody body in All.ToArray())
            {
                if (body.destroyed || body._isKinematic || !body.gameObject.activeInHierarchy) continue;
                if (supports == null)
                {
                    // Static and kinematic solids: they don't move during the step, so their bounds are taken once.
                    supports = Collider.LiveShapes(Physics.AllLayers, QueryTriggerInteraction.Ignore);
                    supports.RemoveAll(s => s.Key.attachedRigidbody is Rigidbody r && !r._isKinematic);
                }
                Vector3 from = body.transform.position;
                body.Integrate(dt);
                body.StopAtWalls(supports, body.transform.position - from);
                body.RestOnFloor(supports, dt);
            }
        }

        private void Integrate(float dt)
        {
            if (_useGravity) _linearVelocity += Physics.gravity * dt;
            _linearVelocity *= Mathf.Clamp01(1f - _linearDamping * dt);
            _angularVelocity *= Mathf.Clamp01(1f - _angularDamping * dt);
            Transform t = transform;
            t.position += _linearVelocity * dt;
            float spin = _angularVelocity.magnitude;
            if (spin > 1e-6f) t.rotation = Quaternion.Normalized(Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, _angularVelocity) * t.rotation);
        }

        /// <summary>
        /// Stops the body at the face of each wall it moved into sideways this step: a static or kinematic solid rising more
        /// than a step above the body's bottom (players are bodies, not walls). A wall it already overlapped doesn't hold it.
        /// </summary>
        private void StopAtWalls(List<KeyValuePair<Collider, Bounds>> supports, Vector3 moved)
        {
            List<Collider> own = SolidColliders();
            if (!Union(own, out Bounds body)) return;
            int player = LayerMask.NameToLayer("Player");
            foreach (KeyValuePair<Collider, Bounds> wall in supports)
            {
                Bounds s = wall.Value;
                if (s.max.y <= body.min.y + StepHeight || s.min.y >= body.max.y || wall.Key.gameObject.layer == player) continue;
                bool inX = body.min.x < s.max.x && body.max.x > s.min.x, inZ = body.min.z < s.max.z && body.max.z > s.min.z;
                // Touching a face (within a millimetre) before the move isn't overlapping it.
                bool wasX = body.min.x - moved.x < s.max.x - 1e-3f && body.max.x - moved.x > s.min.x + 1e-3f;
                bool wasZ = body.min.z - moved.z < s.max.z - 1e-3f && body.max.z - moved.z > s.min.z + 1e-3f;
                if (!inX || !inZ || (wasX && wasZ) || ReferenceEquals(wall.Key.attachedRigidbody, this) || Ignores(own, wall.Key)) continue;
                float px = moved.x > 0f ? s.min.x - body.max.x : s.max.x - body.min.x;
                float pz = moved.z > 0f ? s.min.z - body.max.z : s.max.z - body.min.z;
                Vector3 push = !wasX && (wasZ || Mathf.Abs(px) <= Mathf.Abs(pz)) ? new Vector3(px, 0f, 0f) : new Vector3(0f, 0f, pz);
                transform.position += push;
                body.center += push;
                if (push.x != 0f) _linearVelocity.x = 0f;
                else _linearVelocity.z = 0f;
            }
        }

        /// <summary>Lifts the body onto the highest surface under it that is no higher than a step above its bottom.</summary>
        private void RestOnFloor(List<KeyValuePair<Collider, Bounds>> supports, float dt)
        {
            List<Collider> own = SolidColliders();
            if (!Union(own, out Bounds body)) return;
            Vector3 lo = body.min, hi = body.max;
            float floor = float.NegativeInfinity;
            foreach (KeyValuePair<Collider, Bounds> support in supports)
            {
                Bounds s = support.Value;
                float top = s.max.y;
                if (top <= floor || top > lo.y + StepHeight) continue;
                if (!(lo.x < s.max.x && hi.x > s.min.x && lo.z < s.max.z && hi.z > s.min.z)) continue;
                if (ReferenceEquals(support.Key.attachedRigidbody, this) || Ignores(own, support.Key)) continue;
                floor = top;
            }
            if (float.IsNegativeInfinity(floor)) return;
            float gap = lo.y - floor;
            if (gap < 0f)
            {
                transform.position += new Vector3(0f, -gap, 0f);
                if (_linearVelocity.y < 0f) _linearVelocity.y = 0f;
            }
            if (gap > 0.01f || _linearVelocity.y > 0.01f) return;
            // On the ground: friction slows the sliding and the spin.
            Vector3 flat = new Vector3(_linearVelocity.x, 0f, _linearVelocity.z);
            float speed = flat.magnitude;
            float slowed = Mathf.Max(0f, speed - GroundFriction * Mathf.Abs(Physics.gravity.y) * dt);
            if (speed > 0f) _linearVelocity = flat * (slowed / speed) + new Vector3(0f, _linearVelocity.y, 0f);
            _angularVelocity *= Mathf.Clamp01(1f - GroundSpinDamping * dt);
        }

        private static bool Ignores(List<Collider> own, Collider other)
        {
            foreach (Collider c in own)
            {
                if (Physics.GetIgnoreCollision(c, other) || Physics.GetIgnoreLayerCollision(c.gameObject.layer, other.gameObject.layer)) return true;
            }
            return false;
        }
    }
}
