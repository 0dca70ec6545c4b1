namespace Illagers
{
    /// <summary>
    /// 施法阶段。CastPhaseRPC 按 int 传送，顺序即协议值（EvokerTuning.Preview 打印为 0/1/2）。
    /// </summary>
    public enum EvokerCastPhase
    {
        None = 0,       // 无施法
        Gap = 1,        // 起手前的空档 1.5 s
        Casting = 2     // 施法表现 1 s，到点释放
    }
}
