namespace Illagers
{
    /// <summary>
    /// 弩的装填相位。阶段包按 int 传送，只收 0..2，顺序即协议值。
    /// </summary>
    public enum PillagerWeaponPhase
    {
        None = 0,       // 未装填 / 回合外
        Reloading = 1,  // 装填（弯弓）3 s
        Ready = 2       // 已上弦，等待发射 1 s
    }
}
