// Stand-in for UnityEngine.AudioSource (Unity engine audio): clip and settings, playing for the clip's length at its pitch in game time; nothing is heard.
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip _clip;
        [SerializeField] private float _volume = 1f;
        [SerializeField] private float _pitch = 1f;
        [SerializeField] private float _spatialBlend;
        [SerializeField] private bool _loop;
        [SerializeField] private AudioMixerGroup _outputAudioMixerGroup;

        // Playback: seconds into the clip at game time _markTime; it advances at |pitch| from there.
        private bool _playing;
        private float _markTime;
        private float _markPosition;

        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (!ReferenceEquals(_clip, value)) _playing = false;
                _clip = value;
            }
        }

        /// <summary>0..1.</summary>
        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        /// <summary>Playback speed, -3..3; changing it mid-play keeps the position reached.</summary>
        public float pitch
        {
            get { return _pitch; }
            set
            {
                if (_playing)
                {
                    _markPosition = Position();
                    _markTime = Time.time;
                }
                _pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        /// <summary>0 = 2D, 1 = fully 3D.</summary>
        public float spatialBlend
        {
            get { return _spatialBlend; }
            set { _spatialBlend = Mathf.Clamp01(value); }
        }

        public bool loop
        {
            get { return _loop; }
            set { _loop = value; }
        }

        public AudioMixerGroup outputAudioMixerGroup
        {
            get { return _outputAudioMixerGroup; }
            set { _outputAudioMixerGroup = value; }
        }

        /// <summary>True from Play until the clip has run out at its pitch (never for a looping clip), Stop, or
        /// the source being disabled.</summary>
        public bool isPlaying
        {
            get
            {
                if (!_playing) return false;
                if (_clip == null || !isActiveAndEnabled || (!_loop && Position() >= _clip.length)) _playing = false;
                return _playing;
            }
        }

        /// <summary>Starts the clip from its beginning; a source without a clip or not active and enabled plays nothing.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (_clip == null) return;
            _playing = true;
            _markTime = Time.time;
            _markPosition = 0f;
        }

        public void Stop() => _playing = false;

        private float Position() => _markPosition + (Time.time - _markTime) * Mathf.Abs(_pitch);

        internal override void OnEngineDisable() => _playing = false;
    }
}
