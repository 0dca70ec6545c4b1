using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// While <see cref="EvokerBehaviour.CastInFlight"/> is true, stops the navmesh agent for the remaining
    /// cast time plus a margin, so the evoker stands still while the Cast clip plays.
    /// </summary>
    internal static class EvokerCastHold
    {
        /// <summary>
        /// No-op unless the evoker behaviour is present with a cast in flight. Exceptions are
        /// logged and swallowed, so the stock state method still runs afterwards.
        /// </summary>
        internal static void Apply(EnemyBombThrower bomb)
        {
            try
            {
                var behaviour = EvokerBehaviour.FindOn(bomb);
                if (behaviour == null || !behaviour.CastInFlight) return;
                var enemy = bomb != null ? bomb.enemy : null;
                // Prefers the enemy's agent and falls back to one on the same object.
                var navMesh = enemy != null && enemy.NavMeshAgent != null
                    ? enemy.NavMeshAgent
                    : bomb.GetComponent<EnemyNavMeshAgent>();
                if (navMesh == null) return;
                // Pad so the stop outlasts the remaining cast time.
                navMesh.Stop(Mathf.Max(0.05f, behaviour.CastRemainingSeconds) + 0.5f);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("[Evoker] 施法站定异常（本帧不清导航）：" + ex);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "StateGotoPlayer")]
    internal static class PatchEvokerCastHoldGoto
    {
        /// <summary>
        /// Always returns true: the stop is applied first, then the stock state logic runs.
        /// </summary>
        private static bool Prefix(EnemyBombThrower __instance)
        {
            EvokerCastHold.Apply(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "StateBackAwayPlayer")]
    internal static class PatchEvokerCastHoldBackAway
    {
        private static bool Prefix(EnemyBombThrower __instance)
        {
            EvokerCastHold.Apply(__instance);
            return true;
        }
    }

    /// <summary>
    /// Skips the stock back-away logic while our summon cast is in flight.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrower), "BackAwayLogic")]
    internal static class PatchEvokerHoldStillWhileCasting
    {
        /// <summary>
        /// Unlike the state prefixes, this skips the stock body entirely during a cast.
        /// </summary>
        private static bool Prefix(EnemyBombThrower __instance)
        {
            var behaviour = EvokerBehaviour.FindOn(__instance);
            return behaviour == null || !behaviour.CastInFlight;
        }
    }
}
