/*
 * Harmony prefixes that switch off parts of the bomb thrower only on instances that carry a
 * Pillager, found through FindOn, FindOnAnim or FindOnHead. Each prefix returns true when that
 * lookup is null, so other enemies run the patched method untouched. For a Pillager, returning
 * false skips melee, attack, head and torso head breaker logic, plus the attack, death and
 * teleport animation events. Head state changes are filtered rather than blocked outright.
 */
using HarmonyLib;

namespace Illagers;

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.MeleeSetLogic))]
internal static class PatchPillagerNoMelee
{
    private static bool Prefix(EnemyBombThrower __instance, ref bool __result)
    {
        if (PillagerBehaviour.FindOn(__instance) == null) return true;
        // The patched method is skipped, so the prefix has to supply the return value itself;
        // false tells the caller this logic did not act.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.AttackSetLogic))]
internal static class PatchPillagerNoHeadAttack
{
    private static bool Prefix(EnemyBombThrower __instance, ref bool __result)
    {
        if (PillagerBehaviour.FindOn(__instance) == null) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.HeadLogic))]
internal static class PatchPillagerNoHeadLogic
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        // Same gate folded into one expression: true, which means run the patched method, exactly
        // when no Pillager is found.
        return PillagerBehaviour.FindOn(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventAttack))]
internal static class PatchPillagerNoEventAttack
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventDeath))]
internal static class PatchPillagerNoEventDeath
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), nameof(EnemyBombThrower.TorsoHeadBreakerLogic))]
internal static class PatchPillagerNoTorsoHeadBreaker
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        return PillagerBehaviour.FindOn(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTeleportIn))]
internal static class PatchPillagerNoEventTeleportIn
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTeleportOut))]
internal static class PatchPillagerNoEventTeleportOut
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerHead), nameof(EnemyBombThrowerHead.UpdateState))]
internal static class PatchPillagerNoHeadDetach
{
    private static bool Prefix(EnemyBombThrowerHead __instance, EnemyBombThrowerHead.State _state)
    {
        if (PillagerBehaviour.FindOnHead(__instance) == null) return true;
        // For a Pillager every requested state except Lose is dropped, so the head keeps its
        // current state; Lose still reaches the patched method.
        return _state == EnemyBombThrowerHead.State.Lose;
    }
}
