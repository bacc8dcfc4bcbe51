// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider and CapsuleCollider (Unity engine physics shapes), each as its world bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A physics shape on a game object. Queries and the physics step see it as its world axis-aligned box.</summary>
    public class Collider : Component
    {
        /// <summary>Every collider made (prefabs and destroyed ones included until pruned).</summary>
        private static readonly List<Collider> All = new List<Collider>();

        [SerializeField] private bool _enabled = true;
        [SerializeField] private bool _isTrigger;

        public Collider() { All.Add(this); }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool isTrigger
        {
            get { return _isTrigger; }
            set { _isTrigger = value; }
        }

        /// <summary>The nearest Rigidbody on this object or its parents, or null.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        /// <summary>The world axis-aligned bounding box of the shape.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>In the scene: not destroyed, enabled and on an active object.</summary>
        internal bool Live => !destroyed && _enabled && go != null && go.activeInHierarchy;

        /// <summary>The live colliders that pass the query's layer mask and trigger filter, with their world bounds.</summary>
        internal static List<KeyValuePair<Collider, Bounds>> LiveShapes(int layerMask = Physics.AllLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.Collide)
        {
            All.RemoveAll(c => c.destroyed);
            List<KeyValuePair<Collider, Bounds>> shapes = new List<KeyValuePair<Collider, Bounds>>(All.Count);
            foreach (Collider c in All)
            {
                if (c.Live && Physics.Passes(c, layerMask, query)) shapes.Add(new KeyValuePair<Collider, Bounds>(c, c.WorldBounds()));
            }
            return shapes;
        }

        /// <summary>A sphere of the given local radius around a local point, in world space.</summary>
        internal Bounds SphereBounds(Vector3 localCenter, float localRadius, float scale)
        {
            float r = Mathf.Abs(localRadius) * scale;
            return new Bounds(transform.TransformPoint(localCenter), new Vector3(r, r, r) * 2f);
        }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private Vector3 _size = Vector3.one;

        public Vector3 center { get { return _center; } set { _center = value; } }
        public Vector3 size { get { return _size; } set { _size = value; } }

        /// <summary>The box of the rotated, scaled local box.</summary>
        internal override Bounds WorldBounds() => new Bounds(_center, _size).Transformed(transform.localToWorldMatrix);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private float _radius = 0.5f;

        public Vector3 center { get { return _center; } set { _center = value; } }
        public float radius { get { return _radius; } set { _radius = value; } }

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            return SphereBounds(_center, _radius, Mathf.Max(MaxAbs(s.x, s.y), Mathf.Abs(s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private float _radius = 0.5f;
        [SerializeField] private float _height = 2f;
        [SerializeField] private int _direction = 1;

        public Vector3 center { get { return _center; } set { _center = value; } }
        public float radius { get { return _radius; } set { _radius = value; } }
        public float height { get { return _height; } set { _height = value; } }
        /// <summary>The capsule's axis: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get { return _direction; } set { _direction = value; } }

        /// <summary>The box around the two end spheres.</summary>
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            int axis = Mathf.Clamp(_direction, 0, 2);
            float scale = axis == 0 ? MaxAbs(s.y, s.z) : axis == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            Vector3 along = Vector3.zero;
            along[axis] = Mathf.Max(0f, _height * 0.5f - Mathf.Abs(_radius));
            Bounds b = SphereBounds(_center + along, _radius, scale);
            b.Encapsulate(SphereBounds(_center - along, _radius, scale));
            return b;
        }
    }
}
