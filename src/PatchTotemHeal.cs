/*
 * Raises the health restored by a totem revive. The ReviveAndDestroy prefix sets the shared
 * TotemHealLatch flag, and its postfix clears it. In between, the HealOther prefix treats a call
 * with exactly 49 HP and the flag set as the revive heal. It clears the flag and substitutes
 * maxHealth × the moon-level ratio. Two cached field-ref accessors give the other patches access
 * to the private playerTarget and reviveTime fields of ItemReviveItem; each one reflects only once
 * and returns null for good after a failed lookup.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Illagers
{
    // 【图腾复活回血】回血量 = 满血 × 当前月档的百分比（EvokerTuning.TotemHealPercentForMoon）。
    //
    // 原版复活时以 49 点调 PlayerHealth.HealOther。
    // ReviveAndDestroy 期间若复活物体是图腾就置闩；HealOther 的 Prefix 见到 49 且闩已置时改写回血量，用完即解。

    /// <summary>
    /// 复活回血（图腾专用）：在 ReviveAndDestroy 期间置闩。
    /// </summary>
    [HarmonyPatch(typeof(ItemReviveItem), "ReviveAndDestroy")]
    internal static class PatchTotemHealArm
    {
        private static bool _warnedError;

        private static bool Prefix(ItemReviveItem __instance)
        {
            try
            {
                // The latch is set only for revive items carrying the totem component, and
                // explicitly cleared for ordinary revive drones, so a stale value cannot carry
                // over.
                TotemHealLatch.Armed = TotemOfUndying.FindOn(__instance) != null;
            }
            catch (Exception e)
            {
                TotemHealLatch.Armed = false; // 出错时按原版处理：宁可不改血，也不误伤普通复活
                if (!_warnedError)
                {
                    _warnedError = true;
                    Plugin.Log?.LogError("[Totem] 复活回血补丁（置闩）出错（本次按原版回 49 血）：" + e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the latch even when no 49-point heal happened during this revive, so an unused
        /// latch does not outlive a completed ReviveAndDestroy.
        /// </summary>
        private static void Postfix()
        {
            TotemHealLatch.Armed = false; // 本次复活结束，解开
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "HealOther")]
    internal static class PatchTotemHealAmount
    {
        private const int VanillaReviveHeal = 49;
        private static bool _warnedError;

        private static bool Prefix(PlayerHealth __instance, ref int __0)
        {
            try
            {
                // Both conditions are needed: the 49 check leaves every other heal amount
                // untouched, and the latch limits the rewrite to a totem revive.
                if (__0 != VanillaReviveHeal || !TotemHealLatch.Armed) return true;
                // The latch is cleared before the maxHealth and amount checks, so even a skipped
                // rewrite disarms it and a later 49-point heal stays vanilla.
                TotemHealLatch.Armed = false; // 用完即解——闩**绝不**挂着

                if (__instance == null || __instance.maxHealth <= 0) return true;

                var level = CurrentMoonLevel();
                var ratio = EvokerTuning.TotemHealPercentForMoon(level);
                // Example: maxHealth 100 with a ratio of 0.75 gives 75. A ratio small enough to
                // round to 0 keeps the vanilla 49.
                var amount = Mathf.RoundToInt(__instance.maxHealth * ratio);
                if (amount <= 0) return true; // 算出来不到 1 点：保持原版 49

                __0 = amount;
                Plugin.Log?.LogInfo($"[Totem] 复活回血：原版 {VanillaReviveHeal} → {amount}（第 {CurrentLevelNumber()} 关 · {EvokerTuning.TotemHealMoonName(level)} {ratio:P0} · 满血 {__instance.maxHealth}）。");
                return true;
            }
            catch (Exception e)
            {
                if (!_warnedError)
                {
                    _warnedError = true;
                    Plugin.Log?.LogError("[Totem] 复活回血补丁出错（本次按原版回 49 血）：" + e.Message);
                }
                return true;
            }
        }

        // 每次调用现读：月档 = RunManager.CalculateMoonLevel(levelsCompleted)；拿不到 RunManager 时按 0 处理。
        private static int CurrentMoonLevel()
        {
            var rm = RunManager.instance;
            // Read fresh on every call, so the ratio follows run progress; with no RunManager the
            // level is 0.
            return rm == null ? 0 : rm.CalculateMoonLevel(rm.levelsCompleted);
        }

        // 日志里读者数得出来的关卡序号（levelsCompleted 0 起算，完成几关就是第几关）
        private static int CurrentLevelNumber()
        {
            var rm = RunManager.instance;
            return rm == null ? 0 : rm.levelsCompleted + 1;
        }
    }

    /// <summary>
    /// 取 ItemReviveItem.playerTarget（复活目标/倒地玩家）的私有字段引用。
    /// 缓存 AccessTools.FieldRefAccess：反射一次就够了。
    /// </summary>
    internal static class RevivePlayerTargetRef
    {
        private static AccessTools.FieldRef<ItemReviveItem, PlayerAvatar> _ref;
        private static bool _failed;

        /// <summary>
        /// Creates the accessor on the first call and returns the cached one afterwards. After a
        /// failed lookup it returns null on every later call without retrying, so callers must
        /// check for null.
        /// </summary>
        internal static AccessTools.FieldRef<ItemReviveItem, PlayerAvatar> Get()
        {
            if (_failed) return null;
            if (_ref != null) return _ref;
            try
            {
                _ref = AccessTools.FieldRefAccess<ItemReviveItem, PlayerAvatar>("playerTarget");
            }
            catch (Exception e)
            {
                _failed = true; // 只告警一次，之后静默退回用图腾自身位置
                Plugin.Log?.LogError("[Totem] 找不到 ItemReviveItem.playerTarget，复活表现将退回用图腾自身位置（表现略偏，不影响复活）：" + e.Message);
            }
            return _ref;
        }
    }

    /// <summary>
    /// 取 ItemReviveItem.reviveTime（复活充能时长）的**实例字段**引用（见 EnsureReviveTimeApplied）。
    /// 缓存 FieldRefAccess：反射一次就够。
    /// </summary>
    internal static class ReviveTimeRef
    {
        private static AccessTools.FieldRef<ItemReviveItem, float> _ref;
        private static bool _failed;

        /// <summary>
        /// Same caching as RevivePlayerTargetRef. The accessor writes one instance's field, and
        /// EnsureReviveTimeApplied uses it for this totem only.
        /// </summary>
        internal static AccessTools.FieldRef<ItemReviveItem, float> Get()
        {
            if (_failed) return null;
            if (_ref != null) return _ref;
            try
            {
                _ref = AccessTools.FieldRefAccess<ItemReviveItem, float>("reviveTime");
            }
            catch (Exception e)
            {
                _failed = true; // 只告警一次，之后静默保持原版 5 s
                Plugin.Log?.LogError("[Totem] 找不到 ItemReviveItem.reviveTime，复活充能时长将保持原版的 5 s：" + e.Message);
            }
            return _ref;
        }
    }
}
