// Stand-in for UnityEngine.Renderer and MeshRenderer (Unity engine rendering): materials, draw settings, world bounds and visibility, nothing drawn; written from the plug-in's calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        [SerializeField] private bool _forceRenderingOff;
        [SerializeField] private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private bool _receiveShadows = true;
        [SerializeField] private LightProbeUsage _lightProbeUsage = LightProbeUsage.BlendProbes;
        [SerializeField] private ReflectionProbeUsage _reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>Skips drawing while true, without disabling the renderer.</summary>
        public bool forceRenderingOff
        {
            get { return _forceRenderingOff; }
            set { _forceRenderingOff = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return _shadowCastingMode; }
            set { _shadowCastingMode = value; }
        }

        public bool receiveShadows
        {
            get { return _receiveShadows; }
            set { _receiveShadows = value; }
        }

        public LightProbeUsage lightProbeUsage
        {
            get { return _lightProbeUsage; }
            set { _lightProbeUsage = value; }
        }

        public ReflectionProbeUsage reflectionProbeUsage
        {
            get { return _reflectionProbeUsage; }
            set { _reflectionProbeUsage = value; }
        }

        /// <summary>A copy of the material slots; assign the array back to change them.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set
            {
                _materials = value == null ? new Material[0] : (Material[])value.Clone();
            }
        }

        /// <summary>The first slot's material (null without slots); setting it fills the first slot.</summary>
        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>True while it is drawn and some enabled camera's view contains its bounds.</summary>
        public bool isVisible =>
            !destroyed && _enabled && !_forceRenderingOff && gameObject.activeInHierarchy && HasGeometry() && Camera.AnySees(WorldBounds());

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal virtual bool HasGeometry() => false;
    }

    public class MeshRenderer : Renderer
    {
        private Mesh FilterMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>The MeshFilter's mesh bounds through this transform.</summary>
        internal override Bounds WorldBounds()
        {
            Mesh mesh = FilterMesh();
            if (mesh == null) return base.WorldBounds();
            return mesh.bounds.Transformed(transform.localToWorldMatrix);
        }

        internal override bool HasGeometry()
        {
            Mesh mesh = FilterMesh();
            return mesh != null && mesh.vertexCount > 0;
        }
    }
}
