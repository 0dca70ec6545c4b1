namespace Illagers
{
    /// <summary>
    /// 唤魔者表现状态：Stand/Walk 用无手版模型，Cast 用有手版模型。
    /// </summary>
    public enum EvokerVisualState
    {
        Stand,    // AnimStateStand
        Walk,     // AnimStateWalk
        Cast      // AnimStateCast
    }
}
