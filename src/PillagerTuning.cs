/*
 * Holds the Pillager's fixed tuning numbers and animation state names, plus the conversions from a
 * preferred distance to the three movement thresholds that PillagerDistanceThresholds uses. The
 * conversions take MovingSpeedThreshold as their 0.2 m offset, so changing that speed threshold
 * also widens or narrows the distance band. RhythmPreview formats these values into one summary
 * line.
 */
using UnityEngine;

namespace Illagers;

public static class PillagerTuning
{
    public const int MaxHealth = 150;
    public const int ArrowDamage = 40;
    public const int ArrowEnemyDamage = 40;

    /// <summary>远程保持距离（参照原版 6 m，可被 <see cref="IllagerConfig.PillagerPreferredDistance"/> 配置项覆盖）。</summary>
    public const float PreferredDistance = 6f;

    /// <summary>每次射击后的装填时长（秒）。</summary>
    public const float ReloadDuration = 3f;

    /// <summary>装填后的待发时长（秒）。</summary>
    public const float ReadyDelay = 1f;

    public const float FireLockSeconds = 0.5f;

    public const float ArrivalTolerance = 0.5f;

    /// <summary>发现玩家后的停顿（原版 2 s → 0.45 s）。</summary>
    public const float NoticeSeconds = 0.45f;

    /// <summary>箭速（米/秒）。</summary>
    public const float ArrowSpeed = 20f;

    /// <summary>未命中场景的保险销毁（避免无限飞行）。</summary>
    public const float ArrowLifeSeconds = 3f;

    /// <summary>决定 Stand / Walk 与 WalkLoaded 分支的水平速度阈值（米/秒）。</summary>
    public const float MovingSpeedThreshold = 0.2f;

    /// <summary>闲时语音下次触发的最小间隔（秒）。</summary>
    public const float IdleVoiceIntervalMin = 4f;

    /// <summary>闲时语音下次触发的最大间隔（秒）。</summary>
    public const float IdleVoiceIntervalMax = 7f;

    /// <summary>箭球形探测半径（米）。</summary>
    public const float ArrowRadius = 0.08f;

    /// <summary>箭击中玩家时的击飞速度（米/秒）。</summary>
    public const float ArrowKnockback = 8f;

    /// <summary>箭撞门施加的冲量。</summary>
    public const float DoorKnockImpulse = 25f;

    /// <summary>箭生成点相对武器的偏移（米）。</summary>
    public const float ArrowSpawnForwardOffset = 0.5f;

    /// <summary>射击仰角上限（度）。</summary>
    public const float MaxFireElevationDegrees = 30f;

    /// <summary>
    /// Plain string constants, so a misspelled state name is not caught at compile time.
    /// </summary>
    public const string AnimStateStand = "Stand";
    public const string AnimStateWalk = "Walk";
    public const string AnimStateWalkLoaded = "WalkLoaded";
    public const string AnimStateDraw = "Draw";
    public const string AnimStateReady = "Ready";
    public const string AnimStateFire = "Fire";

    /// <summary>把基线保持距离转换为"走近 <i>进入</i>"阈值（保持距离 + 0.2 m）。</summary>
    public static float ApproachEnterDistance(float preferredDistance) => preferredDistance + MovingSpeedThreshold;

    /// <summary>把基线保持距离转换为"后撤 <i>进入</i>"阈值（保持距离 − 0.2 m）。</summary>
    public static float RetreatEnterDistance(float preferredDistance) => preferredDistance - MovingSpeedThreshold;

    /// <summary>把基线保持距离转换为"后撤 <i>退出</i>"阈值（回到保持距离）。</summary>
    public static float RetreatExitDistance(float preferredDistance) => preferredDistance;

    /// <summary>
    /// Builds one summary string from live config plus the constants above; it only reads values
    /// and changes nothing.
    /// </summary>
    public static string RhythmPreview()
    {
        // This reads the live config values, not PreferredDistance, MaxHealth or ArrowDamage. For
        // example, 8 m prints 8.2 / 7.8 / 8.0.
        var baseline = IllagerConfig.PillagerPreferredDistance.Value;
        // Every number prints with one decimal except the elevation, which prints whole. With the
        // constants here the rhythm part reads 3.0 s reload plus 1.0 s ready, and the elevation
        // reads ±30°.
        return
            $"血量={IllagerConfig.PillagerHealth.Value}，保持距离={baseline:F1}m" +
            $"（进 {ApproachEnterDistance(baseline):F1} / 退 {RetreatEnterDistance(baseline):F1} / 退出 {RetreatExitDistance(baseline):F1}，容差 {ArrivalTolerance:F1}）" +
            $"，节拍={ReloadDuration:F1}s 装填 + {ReadyDelay:F1}s 待发" +
            $"，箭伤={IllagerConfig.PillagerDamage.Value}，箭速={ArrowSpeed:F1}m/s，寿命={ArrowLifeSeconds:F1}s" +
            $"，最大仰角=±{MaxFireElevationDegrees:F0}°";
    }
}
