namespace Illagers;

/// <summary>掠夺者的语音类别，各对应 <see cref="PillagerVisuals"/> 上的一个音效池。</summary>
public enum PillagerVoice
{
    Idle,
    Hurt,
    Death,
    Charge,
    Shoot,
    Hit
}
