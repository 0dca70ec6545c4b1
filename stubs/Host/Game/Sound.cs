// Stand-in for the game's Sound (a clip pool played at a point) and AudioLowPassLogic (a muffling
// component beside an AudioSource). Play records what was played; nothing is mixed.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Sound
{
    // Stand-in only: every clip played, in order.
    public static readonly List<(AudioClip Clip, Vector3 Position, float Volume)> Played =
        new List<(AudioClip, Vector3, float)>();

    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float SpatialBlend = 1f;

    // Plays one random clip of the pool at `position` (nothing when the pool is empty); returns it.
    // Only the first scale is used here.
    public AudioClip Play(Vector3 position, float volumeScale = 1f, float pitchScale = 1f,
        float rangeScale = 1f, float spreadScale = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        var clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (clip == null) return null;
        float volume = (Volume + UnityEngine.Random.Range(-VolumeRandom, VolumeRandom)) * volumeScale;
        Played.Add((clip, position, volume));
        return clip;
    }
}

public class AudioLowPassLogic : MonoBehaviour
{
}
