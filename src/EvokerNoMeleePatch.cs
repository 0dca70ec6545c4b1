/*
 * Disables the bomb thrower's melee setup, head attack setup, head logic and torso head breaker
 * for the evoker, and holds its head in the Attachable state. Prefixes on EnemyBombThrower look up
 * the behaviour with FindOn, and those on EnemyBombThrowerHead use FindOnHead. With either lookup,
 * a null result falls through to the original method.
 */
using HarmonyLib;

namespace Illagers
{
    // Each patch skips the stock logic when the bomb thrower carries our evoker behaviour.
    [HarmonyPatch(typeof(EnemyBombThrower), "MeleeSetLogic")]
    internal static class PatchEvokerNoMelee
    {
        /// <summary>
        /// For bool-returning originals the prefix must set __result itself. Writing false makes
        /// callers see that no melee was set up, and returning false skips the original.
        /// </summary>
        private static bool Prefix(EnemyBombThrower __instance, ref bool __result)
        {
            if (EvokerBehaviour.FindOn(__instance) == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "AttackSetLogic")]
    internal static class PatchEvokerNoHeadAttack
    {
        private static bool Prefix(EnemyBombThrower __instance, ref bool __result)
        {
            if (EvokerBehaviour.FindOn(__instance) == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "HeadLogic")]
    internal static class PatchEvokerNoHeadLogic
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            return EvokerBehaviour.FindOn(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerHead), "UpdateState")]
    internal static class PatchEvokerNoHeadDetach
    {
        /// <summary>
        /// Harmony binds _state by parameter name to the requested state, so a request for
        /// Attachable still runs the original.
        /// </summary>
        private static bool Prefix(EnemyBombThrowerHead __instance, EnemyBombThrowerHead.State _state)
        {
            if (EvokerBehaviour.FindOnHead(__instance) == null) return true;
            // Only the first head state is allowed on our evoker; every other transition is blocked.
            return _state == EnemyBombThrowerHead.State.Attachable;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerHead), "OnHurtColliderHit")]
    internal static class PatchEvokerNoHeadImpact
    {
        private static bool Prefix(EnemyBombThrowerHead __instance)
        {
            // Keep head hurt-collider hits off our summoner.
            return EvokerBehaviour.FindOnHead(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "TorsoHeadBreakerLogic")]
    internal static class PatchEvokerNoTorsoHeadBreaker
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            return EvokerBehaviour.FindOn(__instance) == null;
        }
    }
}
