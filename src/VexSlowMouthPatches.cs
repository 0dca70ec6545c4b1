/*
 * Reroutes the vanilla EnemySlowMouth brain for Vex enemies through Harmony prefixes. Each prefix
 * first asks VexBehaviour whether the patched instance is a Vex; for any other enemy it returns
 * true, so the vanilla method runs unchanged. For a Vex it returns false, which skips the
 * original. Attack, attach and death calls go to the matching VexBehaviour methods, and the idle
 * puke, hide, spawn and animator-state methods are suppressed. SlowMouthPrivate reads three
 * private EnemySlowMouth fields through field refs that are resolved and cached on first use.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Illagers
{
    // ---- Slow-Mouth reuse ----
    //
    // Vex borrows the vanilla `EnemySlowMouth` brain for hovering and NavMeshAgent pathing.
    // The attack, attach and death states are handed to `VexBehaviour`; idle puke, hiding,
    // the stock spawn hook and the stock animator state are switched off for a Vex.

    internal static class VexSlowMouthPatches
    {
        /// <summary>
        /// Every Vex check in these patches depends on whether VexBehaviour.FindOn returns a
        /// component for this mouth. A null result means an ordinary SlowMouth, which must keep its
        /// vanilla behaviour.
        /// </summary>
        internal static bool IsVex(EnemySlowMouth mouth)
        {
            return VexBehaviour.FindOn(mouth) != null;
        }

        internal static VexBehaviour VexOf(EnemySlowMouth mouth)
        {
            return VexBehaviour.FindOn(mouth);
        }

        /// <summary>
        /// Anim-side lookup, used when the patched method belongs to EnemySlowMouthAnim rather than
        /// to the brain.
        /// </summary>
        internal static VexBehaviour VexOfAnim(EnemySlowMouthAnim anim)
        {
            return VexBehaviour.FindOnAnim(anim);
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "StateAttack")]
    internal static class PatchVexAttackState
    {
        /// <summary>
        /// The fixedUpdate flag separates two kinds of call. For a Vex, a call with the flag set
        /// does nothing and the original is still skipped, so only the other calls advance
        /// RunAttackState.
        /// </summary>
        private static bool Prefix(EnemySlowMouth __instance, bool fixedUpdate)
        {
            VexBehaviour vex = VexBehaviour.FindOn(__instance);
            if (vex == null) return true;
            if (fixedUpdate) return false;
            vex.RunAttackState();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "AttachToPlayer")]
    internal static class PatchVexAttachToPlayer
    {
        /// <summary>
        /// Returning false after RunAttachToPlayer keeps the vanilla attach from running on top of
        /// the Vex version.
        /// </summary>
        private static bool Prefix(EnemySlowMouth __instance)
        {
            VexBehaviour vex = VexBehaviour.FindOn(__instance);
            if (vex == null) return true;
            vex.RunAttachToPlayer();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "IdlePukeLogic")]
    internal static class PatchVexNoIdlePukeLogic
    {
        /// <summary>
        /// A skipped original still needs a return value, so __result is set to false and the
        /// caller sees that no idle puke should start.
        /// </summary>
        private static bool Prefix(EnemySlowMouth __instance, ref bool __result)
        {
            if (!VexSlowMouthPatches.IsVex(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "StateIdlePuke")]
    internal static class PatchVexNoStateIdlePuke
    {
        /// <summary>
        /// If the brain reaches IdlePuke anyway, it is pushed back to Idle. The original is skipped
        /// whether or not that switch throws.
        /// </summary>
        private static bool Prefix(EnemySlowMouth __instance)
        {
            if (!VexSlowMouthPatches.IsVex(__instance)) return true;
            try
            {
                __instance.UpdateState(EnemySlowMouth.State.Idle);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Vex] 离开 IdlePuke 失败（本帧仍停留在该状态）：" + e);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "IdlePukeExecute")]
    internal static class PatchVexNoIdlePukeExecute
    {
        private static bool Prefix(EnemySlowMouth __instance)
        {
            // Negating IsVex is the whole prefix: false skips the vanilla body for a Vex, and true
            // lets every other enemy run it. The hide and spawn prefixes below use the same
            // pattern.
            return !VexSlowMouthPatches.IsVex(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "OverrideHideEnemy")]
    internal static class PatchVexNoOverrideHideEnemy
    {
        private static bool Prefix(EnemySlowMouth __instance)
        {
            return !VexSlowMouthPatches.IsVex(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouthAnim), "UpdateState")]
    internal static class PatchVexNoSlowMouthAnimState
    {
        /// <summary>
        /// Keeps the stock anim component from setting its animator state on a Vex, which leaves
        /// the Vex model's animator to its own code.
        /// </summary>
        private static bool Prefix(EnemySlowMouthAnim __instance)
        {
            return VexSlowMouthPatches.VexOfAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "OnSpawn")]
    internal static class PatchVexNoSlowMouthOnSpawn
    {
        private static bool Prefix(EnemySlowMouth __instance)
        {
            return !VexSlowMouthPatches.IsVex(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "OnDeath")]
    internal static class PatchVexSlowMouthOnDeath
    {
        /// <summary>
        /// Death goes to RunDeathLifecycle and the vanilla OnDeath is skipped, so only one death
        /// sequence runs.
        /// </summary>
        private static bool Prefix(EnemySlowMouth __instance)
        {
            VexBehaviour vex = VexBehaviour.FindOn(__instance);
            if (vex == null) return true;
            vex.RunDeathLifecycle();
            return false;
        }
    }

    // Private field access on EnemySlowMouth, resolved lazily; a missing field is reported once.
    internal static class SlowMouthPrivate
    {
        /// <summary>
        /// Each field ref is resolved on first use and then cached. Its paired flag records a
        /// failed resolution, so later calls return null at once instead of retrying and logging
        /// again.
        /// </summary>
        private static AccessTools.FieldRef<EnemySlowMouth, PlayerAvatar> _playerTarget;
        private static bool _playerTargetFailed;

        private static AccessTools.FieldRef<EnemySlowMouth, Transform> _currentTarget;
        private static bool _currentTargetFailed;

        private static AccessTools.FieldRef<EnemySlowMouth, Enemy> _enemy;
        private static bool _enemyFailed;

        internal static PlayerAvatar PlayerTarget(EnemySlowMouth mouth)
        {
            // Null is returned for a null mouth, after a failed lookup, or when the field itself
            // holds null, so callers must read null as "no target".
            if (mouth == null || _playerTargetFailed) return null;
            if (_playerTarget == null)
            {
                try
                {
                    _playerTarget = AccessTools.FieldRefAccess<EnemySlowMouth, PlayerAvatar>("playerTarget");
                }
                catch (Exception e)
                {
                    _playerTargetFailed = true;
                    Plugin.Log?.LogError("[Vex] 找不到 EnemySlowMouth.playerTarget，恼鬼的贴身起手判定将不可用（只影响攻击，移动与索敌不受影响）：" + e.Message);
                }
            }
            return _playerTarget != null ? _playerTarget(mouth) : null;
        }

        internal static Transform CurrentTarget(EnemySlowMouth mouth)
        {
            if (mouth == null || _currentTargetFailed) return null;
            if (_currentTarget == null)
            {
                try
                {
                    _currentTarget = AccessTools.FieldRefAccess<EnemySlowMouth, Transform>("currentTarget");
                }
                catch (Exception e)
                {
                    _currentTargetFailed = true;
                    Plugin.Log?.LogError("[Vex] 找不到 EnemySlowMouth.currentTarget，恼鬼的贴身起手判定将不可用（只影响攻击，移动与索敌不受影响）：" + e.Message);
                }
            }
            return _currentTarget != null ? _currentTarget(mouth) : null;
        }

        internal static Enemy EnemyOf(EnemySlowMouth mouth)
        {
            // Same lazy pattern as PlayerTarget; a failed lookup leaves EnemyOf returning null for
            // the rest of the session.
            if (mouth == null || _enemyFailed) return null;
            if (_enemy == null)
            {
                try
                {
                    _enemy = AccessTools.FieldRefAccess<EnemySlowMouth, Enemy>("enemy");
                }
                catch (Exception e)
                {
                    _enemyFailed = true;
                    Plugin.Log?.LogError("[Vex] 找不到 EnemySlowMouth.enemy，恼鬼的朝向源将少掉「寻路意图 / 移动方向」两档（仍会朝目标）：" + e.Message);
                }
            }
            return _enemy != null ? _enemy(mouth) : null;
        }
    }
}
