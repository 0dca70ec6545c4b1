namespace Illagers
{
    /// <summary>
    /// 卫道士的语音类别，各对应 VindicatorVisuals 上的一个音效池；Hit1..Hit3 是叠刀三刀各自的命中音。
    /// </summary>
    public enum VindicatorVoice
    {
        Idle,
        Hurt,
        Death,
        Hit1,
        Hit2,
        Hit3
    }
}
