// Stand-in for UnityEngine.Canvas and RenderMode (Unity engine UI): holds its render mode and sorting order, draws nothing; written from the plug-in's calls.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private int _sortingOrder;

        public RenderMode renderMode
        {
            get { return _renderMode; }
            set { _renderMode = value; }
        }

        /// <summary>Draw order among canvases (higher on top), -32768..32767.</summary>
        public int sortingOrder
        {
            get { return _sortingOrder; }
            set { _sortingOrder = Mathf.Clamp(value, short.MinValue, short.MaxValue); }
        }
    }
}
