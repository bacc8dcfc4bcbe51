/*
 * Plays the cubes' hop and escape-pop sounds through two Sound objects that are built on first
 * use. The first play of either kind calls EnsureLoaded, which turns eight embedded PCM resources
 * into AudioClips and sets up both Sounds; if that fails, the failure is remembered and loading is
 * never tried again. Each play picks a random clip that differs from the previous pick and puts it
 * in a one-element array that both Sounds share. It then sets volume and pitch for the variant and
 * plays the clip at a position, using the hop-volume setting as the master level.
 */
using System.IO;
using UnityEngine;

namespace JellyMod
{
    /// <summary>
    /// Hop and escape-pop sounds.
    ///
    /// The clips are built at load time from 16-bit PCM data embedded in the DLL and
    /// played through the game's AudioManager via two shared Sound instances, one for hops
    /// and one for pops. Volume, pitch and falloff differ per variant: the Jammy hop is
    /// lower, and the Mini's hops are quieter, higher and tighter.
    /// </summary>
    internal static class JellySounds
    {
        // JellyHopN.pcm / JellyPopN.pcm: mono signed 16-bit little-endian @ 48000 Hz.
        private const int SampleRate = 48000;
        /// <summary>
        /// Minimum time between two hop sounds from the same cube, checked against the cube's own
        /// lastHopSoundTime, so fast hops drop sounds rather than stack them.
        /// </summary>
        private const float MinGap = 0.18f;
        private const float JellyVolume = 0.15f;
        private const float JellyPitch = 1f;
        private const float JellyFalloff = 0.8f;
        private const float JammyVolume = 0.15f;
        private const float JammyPitch = 0.9f;
        private const float JammyFalloff = 0.8f;
        private const float MiniVolume = 0.09f;
        private const float MiniPitch = 1.35f;
        private const float MiniFalloff = 0.6f;

        private static AudioClip[] _clips; // null until the first play loads all four
        private static bool _loadFailed;

        private static Sound _sound;

        /// <summary>
        /// One shared single-clip array, refilled before every play. Each Sound is handed just the
        /// chosen clip, so the Sound has only one clip to play.
        /// </summary>
        private static readonly AudioClip[] _one = new AudioClip[1];
        private static int _lastClip = -1;

        /// <summary>One hop sound at a hopping cube, scaled by the hop volume setting.
        /// Hard hops play louder and lower.</summary>
        internal static void PlayHop(JellyAnimationController anim, float intensity, bool hard)
        {
            if (anim == null || AudioManager.instance == null) return;
            float master = Master();
            if (master <= 0f) return;
            // The timestamp is updated before the load check, so a cube that is skipped here also
            // waits a full gap before its next hop sound.
            if (Time.time - anim.lastHopSoundTime < MinGap) return;
            anim.lastHopSoundTime = Time.time;
            if (!EnsureLoaded()) return;
            float variantVolume = JellyVolume, variantPitch = JellyPitch, variantFalloff = JellyFalloff;
            var jelly = anim.controller;
            if (jelly != null && jelly.variant == JellyController.Variant.Jammy)
            { variantVolume = JammyVolume; variantPitch = JammyPitch; variantFalloff = JammyFalloff; }
            else if (jelly != null && jelly.variant == JellyController.Variant.MiniJammy)
            { variantVolume = MiniVolume; variantPitch = MiniPitch; variantFalloff = MiniFalloff; }
            int pick = Random.Range(0, _clips.Length);
            // When the random pick repeats the last clip, it moves forward by 1 to Length-1
            // places. With four clips and a last pick of 2, the new pick is (3 + 0..2) % 4, which
            // is 3, 0 or 1 and never 2.
            if (pick == _lastClip) pick = (pick + 1 + Random.Range(0, _clips.Length - 1)) % _clips.Length; // never the same hop twice running
            _lastClip = pick;
            _one[0] = _clips[pick];
            _sound.Sounds = _one;
            // Intensity maps 0..1 onto 0.6..1 of the variant volume, and hard hops add 40%. For
            // example, a Jelly hop at intensity 0.5 that is hard gives 0.15 * 0.8 * 1.4 = 0.168,
            // with a random spread of about 0.025.
            _sound.Volume = variantVolume * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(intensity)) * (hard ? 1.4f : 1f);
            _sound.VolumeRandom = _sound.Volume * 0.15f;
            _sound.Pitch = variantPitch * (hard ? 0.9f : 1f);
            _sound.PitchRandom = 0.08f;
            _sound.FalloffMultiplier = variantFalloff;
            Vector3 at = anim.hopRoot != null ? anim.hopRoot.position : anim.transform.position;
            // The master setting goes in as the play volume, clamped to 0..4. A setting of 0 or
            // below already returned early above.
            _sound.Play(at, Mathf.Clamp(master, 0f, 4f), 1f, 1f, 1f);
        }

        private static AudioClip[] _pops;
        private static Sound _popSound;
        private static int _lastPop = -1;
        private const float PopVolume = 0.2f;
        private const float PopFalloff = 1f;

        /// <summary>One of the pop sounds, played when a cube escapes. The Jammy's is lower,
        /// the Mini's higher and quieter.</summary>
        internal static void PlayEscapePop(Vector3 pos, JellyController.Variant variant)
        {
            if (AudioManager.instance == null) return;
            float master = Master();
            if (master <= 0f || !EnsureLoaded()) return;
            int pick = Random.Range(0, _pops.Length);
            // The pops use the same no-repeat pick as the hops, but keep their own last-pick
            // index.
            if (pick == _lastPop) pick = (pick + 1 + Random.Range(0, _pops.Length - 1)) % _pops.Length;
            _lastPop = pick;
            _one[0] = _pops[pick];
            _popSound.Sounds = _one;
            _popSound.Volume = PopVolume * (variant == JellyController.Variant.MiniJammy ? 0.7f : 1f);
            _popSound.VolumeRandom = _popSound.Volume * 0.1f;
            _popSound.Pitch = variant == JellyController.Variant.MiniJammy ? 1.3f
                              : variant == JellyController.Variant.Jammy ? 0.92f : 1f;
            _popSound.PitchRandom = 0.06f;
            _popSound.FalloffMultiplier = PopFalloff;
            _popSound.Play(pos, Mathf.Clamp(master, 0f, 4f), 1f, 1f, 1f);
        }

        /// <summary>
        /// Defaults to 3 when the config entry isn't bound.
        /// </summary>
        private static float Master() => Plugin.AudioHopVolume != null ? Plugin.AudioHopVolume.Value : 3f;

        private static bool EnsureLoaded()
        {
            // _clips is assigned last in the try block, so a non-null _clips means both clip sets
            // and both Sound objects are ready.
            if (_clips != null) return true;
            if (_loadFailed) return false;
            try
            {
                var clips = new AudioClip[4];
                for (int i = 0; i < clips.Length; i++)
                    clips[i] = LoadPcm($"JellyMod.JellyHop{i + 1}.pcm", $"JellyHop{i + 1}");
                _sound = new Sound
                {
                    Type = AudioManager.AudioType.SFX,
                    SpatialBlend = 1f,
                    Doppler = 0f,
                    ReverbMix = 1f,
                    OffscreenVolume = 0.5f,
                    OffscreenFalloff = 1f,
                };
                var pops = new AudioClip[4];
                for (int i = 0; i < pops.Length; i++)
                    pops[i] = LoadPcm($"JellyMod.JellyPop{i + 1}.pcm", $"JellyPop{i + 1}");
                _popSound = new Sound
                {
                    Type = AudioManager.AudioType.SFX, SpatialBlend = 1f, Doppler = 0f,
                    ReverbMix = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f,
                };
                _pops = pops;
                _clips = clips;
                return true;
            }
            catch (System.Exception ex)
            {
                // Once set, every later play returns at once without another load attempt, so the
                // error is logged only once.
                _loadFailed = true;
                Plugin.Log?.LogError($"Jelly sounds failed to load, cubes will be silent: {ex.Message}");
                return false;
            }
        }

        private static AudioClip LoadPcm(string resource, string name)
        {
            using (var stream = typeof(JellySounds).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) throw new FileNotFoundException(resource);
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // Two bytes per sample, so an odd trailing byte, or bytes after a short read, are
                // dropped.
                int count = read / 2;
                var samples = new float[count];
                for (int i = 0; i < count; i++)
                    samples[i] = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8)) / 32768f;
                var clip = AudioClip.Create(name, count, 1, SampleRate, false);
                clip.SetData(samples, 0);
                // Keeps the clip from being freed by an unused-asset unload, since it is only
                // referenced from static fields.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
        }
    }
}
