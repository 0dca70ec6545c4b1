using HarmonyLib;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// Joins VindicatorBehaviour to its robe's chase: while a swing is in flight the nav agent is
    /// stopped for the rest of it, otherwise the chase runs at ChaseSpeedMps (walk × ChaseMultiplier).
    /// A plain robe (no VindicatorBehaviour) is left alone.
    /// </summary>
    internal static class VindicatorChaseHold
    {
        /// <summary>Seconds one speed override lasts; re-applied every chase frame.</summary>
        private const float OverrideSeconds = 0.2f;

        /// <summary>The robe's own agent, the one VindicatorBehaviour drives (same object).</summary>
        private static EnemyNavMeshAgent NavOf(EnemyRobe robe)
        {
            return robe != null ? robe.GetComponent<EnemyNavMeshAgent>() : null;
        }

        /// <summary>Before the stock state: stop the agent for what is left of the swing.</summary>
        internal static void Hold(EnemyRobe robe)
        {
            try
            {
                var behaviour = VindicatorBehaviour.FindOn(robe);
                if (behaviour == null || !behaviour.AttackInFlight) return;
                NavOf(robe)?.Stop(Mathf.Max(0.05f, behaviour.AttackRemainingSeconds));
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("[Vindicator] 挥砍站定异常（本帧不停导航）：" + ex);
            }
        }

        /// <summary>After the stock state: outside a swing, the chase runs at ChaseSpeedMps.</summary>
        internal static void Chase(EnemyRobe robe)
        {
            try
            {
                var behaviour = VindicatorBehaviour.FindOn(robe);
                if (behaviour == null || behaviour.AttackInFlight || behaviour.ChaseSpeedMps <= 0f) return;
                var nav = NavOf(robe);
                if (nav == null) return;
                // Only the speed changes: the agent keeps its own acceleration (8 is Unity's default).
                float acceleration = nav.Agent != null ? nav.Agent.acceleration : 8f;
                nav.OverrideAgent(behaviour.ChaseSpeedMps, acceleration, OverrideSeconds);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("[Vindicator] 追击速度异常（本帧按原版速度）：" + ex);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyRobe), "StateTargetPlayer")]
    internal static class PatchVindicatorChaseHold
    {
        private static void Prefix(EnemyRobe __instance)
        {
            VindicatorChaseHold.Hold(__instance);
        }

        private static void Postfix(EnemyRobe __instance)
        {
            VindicatorChaseHold.Chase(__instance);
        }
    }
}
