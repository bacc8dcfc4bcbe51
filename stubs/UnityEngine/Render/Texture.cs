// Stand-in for UnityEngine.Texture, Texture2D and their enums (Unity engine rendering): size and sampling settings, no pixels; written from the plug-in's calls.
namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        [SerializeField] private TextureWrapMode _wrapMode = TextureWrapMode.Repeat;
        [SerializeField] private FilterMode _filterMode = FilterMode.Bilinear;
        [SerializeField] private int _anisoLevel = 1;
        [SerializeField] internal int _width;
        [SerializeField] internal int _height;

        internal Texture() { }

        public int width => _width;

        public int height => _height;

        public TextureWrapMode wrapMode
        {
            get { return _wrapMode; }
            set { _wrapMode = value; }
        }

        public FilterMode filterMode
        {
            get { return _filterMode; }
            set { _filterMode = value; }
        }

        public int anisoLevel
        {
            get { return _anisoLevel; }
            set { _anisoLevel = value; }
        }
    }

    public class Texture2D : Texture
    {
        private Texture2D() { }

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, which keeps only the size.
        /// Unity's Texture2D stores the format and builds mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new System.ArgumentException("Texture dimensions must be positive.");
            _width = width;
            _height = height;
            name = "";
        }
    }
}
