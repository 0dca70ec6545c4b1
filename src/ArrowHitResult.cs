namespace Illagers
{
    /// <summary>
    /// 箭的终止结果，命中包按 int 传送（0..3），收到范围外的值一律读作 None。
    /// </summary>
    public enum ArrowHitResult
    {
        None = 0,       // 寿命超时 / 放行：不播命中音
        Player = 1,     // 命中玩家
        Obstacle = 2,   // 怪物、贵重物、门、环境
        Balloon = 3     // 气球：弹掉后箭继续飞
    }
}
