// Stand-in for the Unity engine's audio: AudioClip (length from samples and frequency),
// AudioSource (settings, Play/PlayOneShot),
// AudioMixerGroup. Nothing is heard; AudioSource.Log (stand-in only) records
// what was played.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0 }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        /// <summary>Stand-in only: one line per Play / PlayOneShot, e.g. "PlayOneShot clip on Walkie".</summary>
        public static readonly List<string> Log = new List<string>();

        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool mute;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        public void Play()
        {
            Log.Add("Play " + (clip != null ? clip.name : "null") + " on " + name);
        }
        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);
        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            Log.Add("PlayOneShot " + oneShot.name + " on " + name);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
