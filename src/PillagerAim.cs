using UnityEngine;

namespace Illagers;

/// <summary>
/// Pillager 锁射 · 转身工具：把私有字段 <c>horizontalRotationTarget</c> 写成水平朝向玩家的旋转，
/// 让 Pillager 在锁射期间保持面向玩家：
/// <list type="bullet">
///   <item><description>取 <c>bomb.playerTarget</c>，null / disabled / dead 任一条件满足则返回。</description></item>
///   <item><description>取 <c>enemy.Rigidbody</c> 的 transform；缺失即返回。</description></item>
///   <item><description>计算 <c>horizontal = playerPos − rbPos</c>，<c>y = 0</c>：只保留水平朝向。</description></item>
///   <item><description>若方向向量近零直接返回，避免 <c>Quaternion.LookRotation(0,0,0)</c>。</description></item>
///   <item><description>写入 <c>horizontalRotationTarget = LookRotation(normalized)</c>。</description></item>
/// </list>
/// </summary>
internal static class PillagerAim
{
    /// <summary>
    /// The field reference is built on first use and reused afterwards, because the private field
    /// is reached by name.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<EnemyBombThrower, Quaternion>? _rotationTarget;

    internal static void SteerTo(EnemyBombThrower bomb)
    {
        if (bomb == null) return;
        var player = bomb.playerTarget;
        if (player == null || player.isDisabled || player.deadSet) return;

        var enemy = bomb.enemy;
        var body = enemy != null && enemy.Rigidbody != null ? enemy.Rigidbody.transform : null;
        if (body == null) return;

        var horizontal = player.transform.position - body.position;
        horizontal.y = 0f;
        // A squared length of 1e-4 means a horizontal gap under 1 cm. In that case the target
        // keeps its previous value.
        if (horizontal.sqrMagnitude < 1e-4f) return;

        _rotationTarget ??= HarmonyLib.AccessTools.FieldRefAccess<EnemyBombThrower, Quaternion>(
            "horizontalRotationTarget");
        // Only the rotation target is written here; nothing is rotated directly.
        _rotationTarget(bomb) = Quaternion.LookRotation(horizontal.normalized);
    }
}
