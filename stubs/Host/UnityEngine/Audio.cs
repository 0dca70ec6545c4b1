// Stand-in for Unity's audio: AudioClip, AudioSource (records what it played; isPlaying while the clip lasts), AudioListener, AudioLowPassFilter, AudioMixerGroup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Plays no sound: each source records the clips it plays and works out isPlaying from game
    /// time, clip length and pitch.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int frequency { get; private set; }
        public AudioClip(string name, float length, int frequency = 44100) // stand-in-only
        {
            this.name = name; this.length = length; this.frequency = frequency;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true, bypassEffects;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        // Stand-in-only: the clips this source played (Play and PlayOneShot), and those of every source.
        [NonSerialized] public readonly List<AudioClip> played = new List<AudioClip>();
        public static readonly List<AudioClip> allPlayed = new List<AudioClip>();

        [NonSerialized] AudioClip playing;
        [NonSerialized] double startedAt, oneShotsEndAt = double.NegativeInfinity;
        double Length(AudioClip c) => c.length / Math.Max(0.01f, Math.Abs(pitch));

        /// <summary>
        /// Uses scaled game time, so a clip never ends at timeScale 0, unlike Unity, whose audio
        /// ignores timeScale.
        /// </summary>
        public bool isPlaying => (playing != null && (loop || Time.timeAsDouble - startedAt < Length(playing))) || Time.timeAsDouble < oneShotsEndAt;

        void Record(AudioClip c) { played.Add(c); allPlayed.Add(c); }
        public void Play()
        {
            if (clip == null) return;
            Record(clip);
            playing = clip;
            startedAt = Time.timeAsDouble;
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            Record(clip);
            oneShotsEndAt = Math.Max(oneShotsEndAt, Time.timeAsDouble + Length(clip));
        }
        public void Stop() { playing = null; oneShotsEndAt = double.NegativeInfinity; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip != null ? clip.length * Math.Max(Time.timeScale, 0.01f) : 0f);
        }

        internal override void OnEngineEnable() { if (playOnAwake) Play(); }
        internal override void OnEngineDisable() => Stop();
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's filter, which has settings such as cutoffFrequency.
    /// </summary>
    public class AudioLowPassFilter : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
