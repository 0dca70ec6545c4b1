/*
 * Two prefixes on StateGotoPlayer and StateBackAwayPlayer share Apply. While a Pillager is
 * FireLocked, the state method, including its rewritten thresholds, is skipped, the nav agent is
 * stopped and the body is turned toward the player. Otherwise the state method runs.
 */
using HarmonyLib;

namespace Illagers;

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.StateGotoPlayer))]
internal static class PatchPillagerPreFireHoldGoto
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        return PillagerPreFireHold.Apply(__instance);
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.StateBackAwayPlayer))]
internal static class PatchPillagerPreFireHoldBackAway
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        return PillagerPreFireHold.Apply(__instance);
    }
}

internal static class PillagerPreFireHold
{
    internal static bool Apply(EnemyBombThrower bomb)
    {
        var pillager = PillagerBehaviour.FindOn(bomb);
        if (pillager == null || !pillager.FireLocked) return true;

        var enemy = bomb != null ? bomb.enemy : null;
        var agent = enemy != null ? enemy.NavMeshAgent : null;
        // SteerTo still runs when there is no agent.
        agent?.Stop(0.15f);
        PillagerAim.SteerTo(bomb);
        return false;
    }
}
