// Stand-in for UnityEngine.AudioLowPassFilter (Unity engine audio): holds its cutoff frequency, filters nothing; written from the plug-in's calls.
namespace UnityEngine
{
    public class AudioLowPassFilter : Behaviour
    {
        [SerializeField] private float _cutoffFrequency = 5000f;

        /// <summary>Cutoff in Hz, 10..22000.</summary>
        public float cutoffFrequency
        {
            get { return _cutoffFrequency; }
            set { _cutoffFrequency = Mathf.Clamp(value, 10f, 22000f); }
        }
    }
}
