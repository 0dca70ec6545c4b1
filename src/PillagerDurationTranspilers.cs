/*
 * Replaces the 2-second pause literal in StateNotice with a per-instance helper, reusing the count
 * gate and rewrite routine of the distance transpilers. A Pillager gets
 * PillagerTuning.NoticeSeconds, 0.45 s, and every other enemy keeps 2 s.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Illagers;

internal static class PillagerNoticeDuration
{
    /// <summary>
    /// This is both the IL search key and the non-Pillager result, so it must equal the literal
    /// exactly.
    /// </summary>
    internal const float VanillaNoticeSeconds = 2f;

    // 只有 Pillager 使用 PillagerTuning.NoticeSeconds，其余敌人保持原版 2 s。
    internal static float NoticeSeconds(EnemyBombThrower bomb)
    {
        return PillagerBehaviour.FindOn(bomb) != null
            ? PillagerTuning.NoticeSeconds
            : VanillaNoticeSeconds;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.StateNotice))]
internal static class PatchPillagerNoticeDuration
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        if (PillagerDistanceTranspiler.CountLiteral(list, PillagerNoticeDuration.VanillaNoticeSeconds) != 1)
        {
            Plugin.Log?.LogError("[Pillager] StateNotice 的停顿常量匹配数与预期不符（期望 2f × 1），已放弃改动，保持原版 2 s 停顿。原版方法可能已改版。");
            return list;
        }

        // Resolved here directly because ResolveHelper only searches PillagerDistanceThresholds; a
        // null result returns the unmodified list.
        var helper = AccessTools.Method(typeof(PillagerNoticeDuration), nameof(PillagerNoticeDuration.NoticeSeconds), new[] { typeof(EnemyBombThrower) });
        if (helper == null)
        {
            Plugin.Log?.LogError("[Pillager] 找不到 StateNotice 的 helper `PillagerNoticeDuration.NoticeSeconds`，停顿保持原版 2 s。");
            return list;
        }

        var output = new List<CodeInstruction>(list);
        PillagerDistanceTranspiler.ReplaceLiteral(output, PillagerNoticeDuration.VanillaNoticeSeconds, helper);
        return output;
    }
}
