// Stand-in for UnityEngine.AudioSource (Unity engine audio): a clip and its settings, played where it stands; nothing is heard.
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip _clip;
        [SerializeField] private float _volume = 1f;
        [SerializeField] private float _pitch = 1f;
        [SerializeField] private float _spatialBlend;
        [SerializeField] private AudioMixerGroup _outputAudioMixerGroup;

        public AudioClip clip
        {
            get { return _clip; }
            set { _clip = value; }
        }

        /// <summary>0..1.</summary>
        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        /// <summary>Playback speed, -3..3.</summary>
        public float pitch
        {
            get { return _pitch; }
            set { _pitch = Mathf.Clamp(value, -3f, 3f); }
        }

        /// <summary>0 = 2D, 1 = fully 3D.</summary>
        public float spatialBlend
        {
            get { return _spatialBlend; }
            set { _spatialBlend = Mathf.Clamp01(value); }
        }

        public AudioMixerGroup outputAudioMixerGroup
        {
            get { return _outputAudioMixerGroup; }
            set { _outputAudioMixerGroup = value; }
        }

        /// <summary>Starts the clip; a source that isn't active and enabled plays nothing.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) Debug.LogWarning("Can not play a disabled audio source");
        }
    }
}
