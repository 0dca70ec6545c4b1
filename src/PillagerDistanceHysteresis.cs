/*
 * Swaps fixed distance literals inside StateGotoPlayer and StateBackAwayPlayer for calls that pick
 * a per-instance value. Each transpiler first counts the expected ldc.r4 literals and gives up
 * with a log unless each appears exactly once. It then resolves the helper methods and rewrites
 * the matching literals into ldarg.0 plus a call. At run time the helpers return thresholds
 * derived from the configured preferred distance for Pillagers and the old literals for every
 * other enemy.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Illagers;

/// <summary>
/// 给 <see cref="EnemyBombThrower.StateGotoPlayer"/> 与 <see cref="EnemyBombThrower.StateBackAwayPlayer"/> 这两个原版
/// 「走近 / 后撤」状态的<b>进入判定阈值</b>注入 <b>Pillager 分支</b>：Pillager 以配置的保持距离为基线，
/// 走近阈值 = 保持距离 + 0.2 m，后撤阈值 = 保持距离 − 0.2 m，后撤退出阈值 = 保持距离。
///
/// <para>非 Pillager 路径（走近 6 m / 后撤 4 m / 退出 5 m）原封不动。</para>
/// </summary>
internal static class PillagerDistanceThresholds
{
    /// <summary>
    /// These serve both as IL search keys, compared with exact float equality, and as the
    /// non-Pillager return values, so other enemies see the same numbers as before.
    /// </summary>
    internal const float VanillaApproachEnter = 6f;
    internal const float VanillaRetreatEnter = 4f;
    internal const float VanillaRetreatExit = 5f;

    // 只有 Pillager 走 PillagerTuning 的换算，其余敌人保持原版字面量。
    internal static float ApproachEnter(EnemyBombThrower bomb)
    {
        // The config value is read on every call, not cached. With a preferred distance of 6 the
        // three helpers give 6.2, 5.8 and 6.0, narrowing the 4 to 6 m band to 0.4 m.
        return PillagerBehaviour.FindOn(bomb) != null
            ? PillagerTuning.ApproachEnterDistance(IllagerConfig.PillagerPreferredDistance.Value)
            : VanillaApproachEnter;
    }

    internal static float RetreatEnter(EnemyBombThrower bomb)
    {
        return PillagerBehaviour.FindOn(bomb) != null
            ? PillagerTuning.RetreatEnterDistance(IllagerConfig.PillagerPreferredDistance.Value)
            : VanillaRetreatEnter;
    }

    internal static float RetreatExit(EnemyBombThrower bomb)
    {
        return PillagerBehaviour.FindOn(bomb) != null
            ? PillagerTuning.RetreatExitDistance(IllagerConfig.PillagerPreferredDistance.Value)
            : VanillaRetreatExit;
    }
}

/// <summary>
/// 两路 Transpiler 共用的 IL 辅助：1) 数 <c>ldc.r4</c> 字面量匹配数（完整性门）；
/// 2) 把原版字面量替换为一条 <c>ldarg.0</c>（继承原标签/异常块）加
/// <c>call PillagerDistanceThresholds.X(EnemyBombThrower)</c>。
/// </summary>
internal static class PillagerDistanceTranspiler
{
    /// <summary>
    /// Completeness gate: counts exact ldc.r4 matches so callers can refuse to patch when the
    /// method body holds more or fewer copies than expected.
    /// </summary>
    internal static int CountLiteral(IEnumerable<CodeInstruction> instructions, float literal)
    {
        int n = 0;
        foreach (var c in instructions)
            if (c.opcode == OpCodes.Ldc_R4 && c.operand is float f && f == literal) n++;
        return n;
    }

    internal static void ReplaceLiteral(List<CodeInstruction> list, float literal, MethodInfo helper)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c.opcode != OpCodes.Ldc_R4 || !(c.operand is float f) || f != literal) continue;
            // ldc.r4 pushed one float; ldarg.0 pushes the instance, which the call consumes before
            // pushing a float, so stack depth after the pair matches the replaced instruction.
            var ldthis = new CodeInstruction(OpCodes.Ldarg_0, null);
            // Moving the labels keeps branches that targeted the literal landing on the
            // replacement, and copying the blocks keeps any exception block boundaries in place.
            ldthis.labels.AddRange(c.labels);
            ldthis.blocks.AddRange(c.blocks);
            list[i] = ldthis;
            list.Insert(i + 1, new CodeInstruction(OpCodes.Call, helper));
            // Steps over the inserted call so the loop resumes after the pair.
            i++;
        }
    }

    /// <summary>
    /// Looks up a method on PillagerDistanceThresholds by name, taking one EnemyBombThrower. On
    /// failure it logs with owner in the message and returns null, which callers must check.
    /// </summary>
    internal static MethodInfo ResolveHelper(string name, string owner)
    {
        var m = AccessTools.Method(typeof(PillagerDistanceThresholds), name, new[] { typeof(EnemyBombThrower) });
        if (m == null)
            Plugin.Log?.LogError($"[Pillager] 找不到 {owner} 的距离 helper `PillagerDistanceThresholds.{name}`，该距离滞回将保持原版不变。");
        return m;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.StateGotoPlayer))]
internal static class PatchPillagerGotoDistanceHysteresis
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        if (PillagerDistanceTranspiler.CountLiteral(list, PillagerDistanceThresholds.VanillaApproachEnter) != 1
            || PillagerDistanceTranspiler.CountLiteral(list, PillagerDistanceThresholds.VanillaRetreatEnter) != 1)
        {
            Plugin.Log?.LogError("[Pillager] StateGotoPlayer 的距离常量匹配数与预期不符（期望 6f × 1、4f × 1），已放弃改动，保持原版 4–6 m 停靠带。原版方法可能已改版。");
            return list;
        }

        var approachHelper = PillagerDistanceTranspiler.ResolveHelper(nameof(PillagerDistanceThresholds.ApproachEnter), nameof(EnemyBombThrower.StateGotoPlayer));
        var retreatHelper = PillagerDistanceTranspiler.ResolveHelper(nameof(PillagerDistanceThresholds.RetreatEnter), nameof(EnemyBombThrower.StateGotoPlayer));
        // If either helper is missing, both literals stay in place rather than just one of them
        // being rewritten.
        if (approachHelper == null || retreatHelper == null) return list;

        var output = new List<CodeInstruction>(list);
        PillagerDistanceTranspiler.ReplaceLiteral(output, PillagerDistanceThresholds.VanillaApproachEnter, approachHelper);
        PillagerDistanceTranspiler.ReplaceLiteral(output, PillagerDistanceThresholds.VanillaRetreatEnter, retreatHelper);
        return output;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.StateBackAwayPlayer))]
internal static class PatchPillagerBackAwayDistanceHysteresis
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        // Only the 5f exit literal is rewritten here; the two enter thresholds are handled in
        // StateGotoPlayer.
        if (PillagerDistanceTranspiler.CountLiteral(list, PillagerDistanceThresholds.VanillaRetreatExit) != 1)
        {
            Plugin.Log?.LogError("[Pillager] StateBackAwayPlayer 的距离常量匹配数与预期不符（期望 5f × 1），已放弃改动，保持原版 5 m 退出阈值。原版方法可能已改版。");
            return list;
        }

        var retreatExitHelper = PillagerDistanceTranspiler.ResolveHelper(nameof(PillagerDistanceThresholds.RetreatExit), nameof(EnemyBombThrower.StateBackAwayPlayer));
        if (retreatExitHelper == null) return list;

        var output = new List<CodeInstruction>(list);
        PillagerDistanceTranspiler.ReplaceLiteral(output, PillagerDistanceThresholds.VanillaRetreatExit, retreatExitHelper);
        return output;
    }
}
