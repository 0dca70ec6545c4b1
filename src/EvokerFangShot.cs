using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 一根地刺：批次内延迟、落点与朝向。随地刺批次包传送（每根 5 个字段：delay, x, y, z, yaw）。
    /// </summary>
    public struct EvokerFangShot
    {
        public float Delay;       // 出刺延迟（秒）：0.5 + 0.05 × n
        public Vector3 Position;  // 地面落点（世界坐标）
        public float Yaw;         // 绕 Y 的角度（度，0 = +Z）
    }
}
