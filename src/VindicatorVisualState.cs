namespace Illagers
{
    /// <summary>
    /// 卫道士表现状态：Walk 站立播 Idle（有的话）、移动播 Walk；Chase；Attack 每刀从头播。
    /// </summary>
    public enum VindicatorVisualState
    {
        Walk,     // AnimStateWalk / AnimStateIdle
        Chase,    // AnimStateChase
        Attack    // AnimStateAttack
    }
}
