using HarmonyLib;
using System;

namespace Illagers
{
    /// <summary>
    /// Shortens the stock notice window to <see cref="NoticeSeconds"/> for our evoker; other bomb throwers
    /// keep the stock behaviour.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrower), "StateNotice")]
    internal static class PatchEvokerShortNotice
    {
        private const float NoticeSeconds = 1f;

        /// <summary>
        /// Runs after every stock StateNotice call and caps the timer only while still in Notice.
        /// It only lowers the timer: 3 s becomes 1 s, while 0.4 s is left alone.
        /// </summary>
        private static void Postfix(EnemyBombThrower __instance)
        {
            if (__instance.currentState != EnemyBombThrower.State.Notice) return;
            if (EvokerBehaviour.FindOn(__instance) == null) return;
            var stateTimerRef = BombThrowerStateTimer.Get();
            // When the field cannot be resolved, the stock notice length stays.
            if (stateTimerRef == null) return;
            if (stateTimerRef(__instance) > NoticeSeconds) stateTimerRef(__instance) = NoticeSeconds;
        }
    }

    /// <summary>
    /// Lazily resolved access to the private per-instance state timer of <see cref="EnemyBombThrower"/>.
    /// </summary>
    internal static class BombThrowerStateTimer
    {
        private static AccessTools.FieldRef<EnemyBombThrower, float> _ref;
        private static bool _failed;

        /// <summary>
        /// Resolves once. After one failure, _failed stops retries and every later call returns
        /// null.
        /// </summary>
        internal static AccessTools.FieldRef<EnemyBombThrower, float> Get()
        {
            if (_failed) return null;
            if (_ref != null) return _ref;
            try
            {
                _ref = AccessTools.FieldRefAccess<EnemyBombThrower, float>("stateTimer");
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log?.LogError("[Evoker] 找不到 EnemyBombThrower.stateTimer，相关补丁将保持原版行为：" + ex.Message);
            }
            return _ref;
        }
    }
}
