// Stand-in for the Unity engine's audio: AudioClip (length from samples and frequency),
// AudioSource (settings, Play/Stop/PlayOneShot; isPlaying follows the stand-in clock),
// AudioMixer and AudioMixerGroup. Nothing is heard; AudioSource.Log (stand-in only) records
// what was played.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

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
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, panStereo, reverbZoneMix = 1f;
        public bool mute, loop, playOnAwake = true, bypassEffects, ignoreListenerPause;
        public int priority = 128;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        private float m_Started = -1f;
        private float m_OneShotEnd = -1f;

        public float time { get => m_Started < 0f ? 0f : Time.time - m_Started; set => m_Started = Time.time - value; }
        public bool isPlaying
            => enabled && gameObject.activeInHierarchy
               && ((m_Started >= 0f && clip != null && (loop || Time.time - m_Started < clip.length / Mathf.Max(pitch, 0.01f))) || Time.time < m_OneShotEnd);

        public void Play()
        {
            m_Started = Time.time;
            Log.Add("Play " + (clip != null ? clip.name : "null") + " on " + name);
        }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() { m_Started = -1f; m_OneShotEnd = -1f; }
        public void Pause() => m_Started = -1f;
        public void UnPause() { }
        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);
        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            m_OneShotEnd = Mathf.Max(m_OneShotEnd, Time.time + oneShot.length);
            Log.Add("PlayOneShot " + oneShot.name + " on " + name);
        }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume = 1f)
        {
            if (c != null) Log.Add("PlayClipAtPoint " + c.name + " at " + position);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f; }
    public sealed class AudioReverbFilter : Behaviour { public float dryLevel, room, roomHF, decayTime = 1f, reverbLevel, reverbDelay = 0.04f, diffusion = 100f, density = 100f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();
        public AudioMixerGroup outputAudioMixerGroup;
        public bool SetFloat(string name, float value) { m_Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Values.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => m_Groups.FindAll(g => g.name.Contains(subPath ?? "")).ToArray();
        /// <summary>Stand-in only: a new group of this mixer.</summary>
        public AudioMixerGroup AddGroup(string groupName) { var g = new AudioMixerGroup { name = groupName, audioMixer = this }; m_Groups.Add(g); return g; }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
