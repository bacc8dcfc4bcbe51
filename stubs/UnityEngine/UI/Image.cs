// Stand-in for UnityEngine.UI.Graphic and Image (Unity UI): colour and raycast target held as data, drawn nowhere; written from the plug-in's calls.
namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private bool _raycastTarget = true;

        public virtual Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        /// <summary>Whether it catches UI pointer hits.</summary>
        public virtual bool raycastTarget
        {
            get { return _raycastTarget; }
            set { _raycastTarget = value; }
        }
    }

    public class Image : Graphic
    {
    }
}
