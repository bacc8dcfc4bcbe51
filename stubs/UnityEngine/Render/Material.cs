// Stand-in for UnityEngine.Material (Unity engine rendering): colour, main texture, render queue and instancing held as data, written from the plug-in's calls.
namespace UnityEngine
{
    public class Material : Object
    {
        [SerializeField] private Shader _shader;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Texture _mainTexture;
        [SerializeField] private int _renderQueue = -1;
        [SerializeField] private bool _enableInstancing;

        private Material() { }

        public Material(Shader shader)
        {
            _shader = shader;
            name = "";
        }

        /// <summary>A new material with the source's shader, name and properties.</summary>
        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            _shader = source._shader;
            _color = source._color;
            _mainTexture = source._mainTexture;
            _renderQueue = source._renderQueue;
            _enableInstancing = source._enableInstancing;
            name = source.name;
        }

        public Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        public Texture mainTexture
        {
            get { return _mainTexture; }
            set { _mainTexture = value; }
        }

        /// <summary>The queue it draws in: its own when set (0..5000), otherwise its shader's; -1 goes back to the shader's.</summary>
        public int renderQueue
        {
            get { return _renderQueue >= 0 ? _renderQueue : Shader.DefaultRenderQueue; }
            set { _renderQueue = value < 0 ? -1 : Mathf.Min(value, 5000); }
        }

        public bool enableInstancing
        {
            get { return _enableInstancing; }
            set { _enableInstancing = value; }
        }
    }
}
