// Stand-in for UnityEngine.Mesh (Unity engine rendering data): vertices, normals, triangles and bounds held on the CPU, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        [SerializeField] private Vector3[] _vertices = new Vector3[0];
        [SerializeField] private Vector3[] _normals = new Vector3[0];
        [SerializeField] private int[] _triangles = new int[0];
        [SerializeField] private Bounds _bounds;
        [SerializeField] private bool _readable = true;
        [SerializeField] private bool _dynamic;

        public Mesh() { }

        /// <summary>A copy of the vertex positions; assigning stores a copy (the bounds stay until recalculated).</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { StoreVertices(value == null ? new Vector3[0] : (Vector3[])value.Clone()); }
        }

        /// <summary>A copy of the normals; an array of another length than the vertices is refused.</summary>
        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                if (v.Length != 0 && v.Length != _vertices.Length)
                {
                    Debug.LogError("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }
                _normals = (Vector3[])v.Clone();
            }
        }

        /// <summary>A copy of the triangle indices; assigning checks them against the vertices and recalculates the bounds.</summary>
        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set
            {
                int[] t = value ?? new int[0];
                if (t.Length % 3 != 0)
                {
                    Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                    return;
                }
                foreach (int index in t)
                {
                    if (index < 0 || index >= _vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                }
                _triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        public int vertexCount => _vertices.Length;

        public Bounds bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        /// <summary>Always true here: the data stays on the CPU.</summary>
        public bool isReadable => _readable;

        public void GetVertices(List<Vector3> vertices)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            if (inVertices == null) throw new ArgumentNullException(nameof(inVertices));
            StoreVertices(inVertices.ToArray());
        }

        /// <summary>The axis-aligned box around the vertices (empty at the origin without vertices).</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++)
            {
                min = Vector3.Min(min, _vertices[i]);
                max = Vector3.Max(max, _vertices[i]);
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Marks the mesh as often updated; the data is kept the same way either way.</summary>
        public void MarkDynamic() => _dynamic = true;

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _triangles = new int[0];
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        private void StoreVertices(Vector3[] v)
        {
            if (v.Length != _vertices.Length) _normals = new Vector3[0];
            _vertices = v;
        }

        /// <summary>Replaces all the data at once (a bake); the arrays are taken as they are.</summary>
        internal void SetBaked(Vector3[] v, Vector3[] n, int[] t)
        {
            _vertices = v;
            _normals = n.Length == v.Length ? n : new Vector3[0];
            _triangles = t;
            RecalculateBounds();
        }
    }
}
