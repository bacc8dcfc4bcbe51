// Stand-in for UnityEngine.AudioClip (Unity engine audio): sample data created in code, written from the plug-in's calls.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] private int _samples;
        [SerializeField] private int _channels;
        [SerializeField] private int _frequency;
        [SerializeField] private float[] _data = new float[0];

        private AudioClip() { }

        /// <summary>A silent clip of lengthSamples samples per channel at frequency Hz.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            return new AudioClip
            {
                name = name ?? "",
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
            };
        }

        /// <summary>Length in seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        /// <summary>Writes interleaved samples from offsetSamples (per channel) on, up to the clip's end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= _samples)
            {
                Debug.LogError("AudioClip.SetData failed; offsetSamples is out of range.");
                return false;
            }
            long start = (long)offsetSamples * _channels;
            int count = (int)Math.Min(data.Length, _data.Length - start);
            Array.Copy(data, 0, _data, start, count);
            return true;
        }
    }
}
