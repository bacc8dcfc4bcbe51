// Stand-in for UnityEngine.SkinnedMeshRenderer (Unity engine rendering): shared mesh, bones, root bone, bounds and BakeMesh, written from the plug-in's calls.
using System;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh _sharedMesh;
        [SerializeField] private Transform[] _bones = new Transform[0];
        [SerializeField] private Transform _rootBone;

        /// <summary>The mesh, shared by reference (a copy of the object shares it too).</summary>
        public Mesh sharedMesh
        {
            get { return _sharedMesh; }
            set { _sharedMesh = value; }
        }

        /// <summary>A copy of the bone list; a copied hierarchy points at its own bones.</summary>
        public Transform[] bones
        {
            get { return (Transform[])_bones.Clone(); }
            set { _bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public Transform rootBone
        {
            get { return _rootBone; }
            set { _rootBone = value; }
        }

        internal override Bounds WorldBounds()
        {
            if (_sharedMesh == null) return base.WorldBounds();
            return _sharedMesh.bounds.Transformed(transform.localToWorldMatrix);
        }

        internal override bool HasGeometry() => _sharedMesh != null && _sharedMesh.vertexCount > 0;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>Writes the posed shared mesh into <paramref name="mesh"/> in this renderer's local space
        /// (the bones are taken as unmoved, so the pose is the shared mesh's own). With useScale the
        /// transform's scale stays out of the vertices; without it the vertices carry the scale, placed
        /// by the transform's position and rotation alone.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (_sharedMesh == null)
            {
                mesh.Clear();
                return;
            }
            Vector3[] verts = _sharedMesh.vertices;
            Vector3[] normals = _sharedMesh.normals;
            if (!useScale)
            {
                Transform t = transform;
                Matrix4x4 toFrame = Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse * t.localToWorldMatrix;
                for (int i = 0; i < verts.Length; i++) verts[i] = toFrame.MultiplyPoint3x4(verts[i]);
                for (int i = 0; i < normals.Length; i++) normals[i] = toFrame.MultiplyVector(normals[i]).normalized;
            }
            mesh.SetBaked(verts, normals, _sharedMesh.triangles);
        }
    }
}
