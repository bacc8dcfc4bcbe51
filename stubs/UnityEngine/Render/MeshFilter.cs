// Stand-in for UnityEngine.MeshFilter (Unity engine rendering): holds the mesh a MeshRenderer draws, written from the plug-in's calls.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh _sharedMesh;

        /// <summary>The mesh, shared by reference (a copy of the object shares it too).</summary>
        public Mesh sharedMesh
        {
            get { return _sharedMesh; }
            set { _sharedMesh = value; }
        }
    }
}
