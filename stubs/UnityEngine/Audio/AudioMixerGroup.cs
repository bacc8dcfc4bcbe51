// Stand-in for UnityEngine.Audio.AudioMixerGroup (Unity engine audio): a named mixer output an AudioSource routes to.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
