namespace Illagers
{
    /// <summary>
    /// 恼鬼的语音类别，各对应 VexVisuals 上的一个音效池。
    /// </summary>
    public enum VexVoice
    {
        Idle,
        Charge,
        Attack,
        Hurt,
        Death
    }
}
