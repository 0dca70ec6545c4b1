namespace Illagers
{
    /// <summary>
    /// 唤魔者的语音类别，各对应 EvokerVisuals 上的一个音效池。
    /// </summary>
    public enum EvokerVoice
    {
        Idle,
        Cast,
        Hurt,
        Death
    }
}
