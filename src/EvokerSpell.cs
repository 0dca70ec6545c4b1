namespace Illagers
{
    /// <summary>
    /// 当前技能。与 <see cref="EvokerCastPhase"/> 一起随 CastPhaseRPC 按 int 传送（0/1/2）。
    /// </summary>
    public enum EvokerSpell
    {
        None = 0,
        Summon = 1,     // 召唤恼鬼
        Fang = 2        // 地刺阵型
    }
}
