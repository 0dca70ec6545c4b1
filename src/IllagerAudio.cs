using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 在固定位置播放 3D 语音：走原版 `Sound` 的 `Play(position)`，这里只设音量与 3D。
    /// 原版播放抛异常时退回 `PlayClipAtPoint`。
    /// </summary>
    internal static class IllagerAudio
    {
        // 语音默认音量。
        internal const float VoiceVolume = 0.5f;

        internal static void PlayClip(AudioClip clip, Vector3 position, float volume = VoiceVolume)
        {
            if (clip == null) return;
            try
            {
                // A fresh Sound is built on each call. VolumeRandom 0 keeps the volume exactly as
                // given.
                var sound = new Sound
                {
                    Sounds = new[] { clip },
                    Volume = volume,
                    VolumeRandom = 0f,
                    SpatialBlend = 1f
                };
                sound.Play(position);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Illagers] 原版 Sound 播放失败，已退回 PlayClipAtPoint（听感会略有差异）："
                                       + ex.Message);
                // The fallback runs after any exception from the Sound path. The clip, position
                // and volume carry over.
                AudioSource.PlayClipAtPoint(clip, position, volume);
            }
        }
    }
}
