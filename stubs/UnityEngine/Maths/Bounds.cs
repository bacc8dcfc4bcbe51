// Stand-in for UnityEngine.Bounds (Unity engine maths), written from the plug-in's calls.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned box: centre and half-size (extents). default is an empty box at the origin.</summary>
    public struct Bounds
    {
        Vector3 _center;
        Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 extents { get => _extents; set => _extents = value; }
        public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
        public Vector3 min { get => _center - _extents; set => SetMinMax(value, max); }
        public Vector3 max { get => _center + _extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        /// <summary>True when the point is inside or on the box.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x
                && point.y >= lo.y && point.y <= hi.y
                && point.z >= lo.z && point.z <= hi.z;
        }

        /// <summary>The point on or in the box nearest to <paramref name="point"/>.</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(
                Math.Clamp(point.x, lo.x, hi.x),
                Math.Clamp(point.y, lo.y, hi.y),
                Math.Clamp(point.z, lo.z, hi.z));
        }

        /// <summary>True when the two boxes overlap or touch.</summary>
        public bool Intersects(Bounds other)
        {
            Vector3 aLo = min, aHi = max, bLo = other.min, bHi = other.max;
            return aLo.x <= bHi.x && aHi.x >= bLo.x
                && aLo.y <= bHi.y && aHi.y >= bLo.y
                && aLo.z <= bHi.z && aHi.z >= bLo.z;
        }

        /// <summary>True when the ray (a half-line) meets the box; distance is along the ray to
        /// where it enters, negative when the ray starts inside.</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
            double tNear = double.NegativeInfinity, tFar = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                double t1 = (lo[i] - o[i]) / (double)d[i];
                double t2 = (hi[i] - o[i]) / (double)d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) tNear = t1;
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) { distance = 0f; return false; }
            }
            if (tFar < 0.0) { distance = 0f; return false; }
            distance = (float)tNear;
            return true;
        }

        /// <summary>The world axis-aligned box around this local box placed by the matrix (rotated and scaled).</summary>
        internal Bounds Transformed(Matrix4x4 m)
        {
            Vector3 h = _extents;
            Vector3 extents = new Vector3(
                Mathf.Abs(m.m00) * h.x + Mathf.Abs(m.m01) * h.y + Mathf.Abs(m.m02) * h.z,
                Mathf.Abs(m.m10) * h.x + Mathf.Abs(m.m11) * h.y + Mathf.Abs(m.m12) * h.z,
                Mathf.Abs(m.m20) * h.x + Mathf.Abs(m.m21) * h.y + Mathf.Abs(m.m22) * h.z);
            return new Bounds(m.MultiplyPoint3x4(_center), extents * 2f);
        }
    }
}
