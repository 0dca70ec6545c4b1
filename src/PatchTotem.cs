/*
 * Three Harmony prefixes that act only when the object carries a TotemOfUndying component, and
 * otherwise let the original code run. The first enlarges the dead-player search radius passed to
 * FindClosestDeadPlayer. The second replaces the revive-particle RPC with the totem's own effects,
 * and those effects start the exit animation. The third passes each DestroyObject call through
 * TryTakeOverDestroy, so the object is destroyed only after that animation ends. Each prefix
 * catches its own exceptions and logs them once, using a static flag in its own class.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Illagers
{
    // 【不死图腾补丁组】三个补丁一起看：
    //   1) 检索半径乘 RangeMultiplier —— 只在物体上挂了 TotemOfUndying 时生效。
    //   2) 拦下原版 ReviveParticlesRPC、走自己的粒子/音效/退场动画 —— 原版的复活表现整段跳过。
    //      拦截按实例判定、不动静态缓存。
    //   3) DestroyObject 闸门 —— 退场动画播完后才真正放行销毁；动画没起成时直接放行，不会卡住：
    //      TryTakeOverDestroy 返回 false = 原版方法照跑。
    //      **判据只看状态字段**，绝不看调用者——DestroyObject 是原版公开方法、别的物品也在用，
    //      放行判据绑在调用者身份上会误放行/误拦。

    /// <summary>
    /// 补丁组①：复活无人机检索半径 × 倍数（图腾专用）。
    /// </summary>
    [HarmonyPatch(typeof(ItemReviveItem), "FindClosestDeadPlayer")]
    internal static class PatchTotemRange
    {
        private const float MinRangeMeters = 1f; // 图腾再怎么离谱也不该失去 1 m 以内的判定

        /// <summary>
        /// One static latch per warning kind, shared by every revive item, so each message is
        /// written at most once while the game runs.
        /// </summary>
        private static bool _warnedBadMultiplier;
        private static bool _warnedBadRange;
        private static bool _warnedError;

        // 生效读数只在「换了实例 / 检索半径变化」时写一次，不做每帧日志。
        private static int _lastLoggedInstanceId;

        /// <summary>
        /// Rewrites the first argument (the search radius) before the original runs and always
        /// returns true, so the original search still runs with either the scaled or the untouched
        /// radius. Example: 3 m with multiplier 5 becomes 15 m; with multiplier 0.2 it becomes 0.6
        /// m, then is raised to the 1 m floor.
        /// </summary>
        private static bool Prefix(ItemReviveItem __instance, ref float __0)
        {
            try
            {
                var totem = TotemOfUndying.FindOn(__instance);
                if (totem == null) return true; // 普通无人机：原版半径原封不动

                var mult = totem.RangeMultiplier;
                // NaN, infinite, zero or negative multipliers leave the radius unchanged on every
                // call; only the first such call warns.
                if (float.IsNaN(mult) || float.IsInfinity(mult) || mult <= 0f)
                {
                    WarnOnce(ref _warnedBadMultiplier, $"[Totem] TotemOfUndying.RangeMultiplier 取值非法（{mult}），本次按原版检索半径处理。请把它设成正数（默认 5）。");
                    return true;
                }
                if (Mathf.Approximately(mult, 1f)) return true; // 倍数为 1：原版半径

                var original = __0;
                var scaled = original * mult;
                // 原始半径本身就是坏值时，乘完一样是坏值 → 按原版半径处理并说清楚。
                if (float.IsNaN(scaled) || float.IsInfinity(scaled) || scaled <= 0f)
                {
                    WarnOnce(ref _warnedBadRange, $"[Totem] 检索半径乘完后取值非法（原始 {original} × {mult} = {scaled}），本次按原版半径处理。");
                    return true;
                }

                __0 = Mathf.Max(scaled, MinRangeMeters);

                // 生效值日志：换了实例 / 半径变化——不做每帧日志
                var instanceId = __instance.GetInstanceID();
                // _lastLoggedRange starts as NaN, which Approximately never matches, so the first
                // scaled call always logs; after that, a log line appears only when the instance
                // or the radius changes.
                if (instanceId != _lastLoggedInstanceId || !Mathf.Approximately(__0, _lastLoggedRange))
                {
                    _lastLoggedInstanceId = instanceId;
                    _lastLoggedRange = __0;
                    Plugin.Log?.LogInfo($"[Totem] 检索半径 {__0} m（原版基准 × {mult:F2}）。");
                }
                return true;
            }
            catch (Exception e)
            {
                // Every exception leaves the radius as it was; only the first one is logged.
                WarnOnce(ref _warnedError, "[Totem] 检索半径补丁出错（之后每次按原版半径处理）：" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// The flag is passed by reference, so each call site keeps its own one-shot latch.
        /// </summary>
        private static void WarnOnce(ref bool flag, string message)
        {
            if (flag) return;
            flag = true;
            Plugin.Log?.LogWarning(message);
        }

        // 上一次写进日志的半径
        private static float _lastLoggedRange = float.NaN;
    }

    /// <summary>
    /// 补丁组②：拦截原版复活粒子 RPC，换成自定义的粒子/音效/退场动画（图腾专用）。
    /// </summary>
    [HarmonyPatch(typeof(ItemReviveItem), "ReviveParticlesRPC")]
    internal static class PatchTotemNoShockwave
    {
        private static bool _warnedError;

        /// <summary>
        /// Returning false skips the original RPC body, so on a totem the vanilla revive particles
        /// never play. RPCs that fail the host-only check are also dropped here, with no effects.
        /// </summary>
        private static bool Prefix(ItemReviveItem __instance, Photon.Pun.PhotonMessageInfo __0)
        {
            try
            {
                var totem = TotemOfUndying.FindOn(__instance);
                if (totem == null) return true; // 普通无人机：原版复活粒子照旧

                // 与原版入口同款：不是主机发来的 RPC 就不处理
                if (!SemiFunc.MasterOnlyRPC(__0)) return false;

                // 复活点 = 倒地玩家的死亡头；拿不到就退回图腾自己的位置
                var effectPosition = totem.transform.position;
                // The accessor is null once the private-field lookup has failed; then the effects
                // stay at the totem's own position.
                var targetRef = RevivePlayerTargetRef.Get();
                var playerTarget = targetRef != null ? targetRef(__instance) : null;
                if (playerTarget != null && playerTarget.playerDeathHead != null)
                    effectPosition = playerTarget.playerDeathHead.transform.position;

                totem.PlayReviveEffects(effectPosition);

                // 整段原版复活粒子流程跳过
                return false;
            }
            catch (Exception e)
            {
                if (!_warnedError)
                {
                    _warnedError = true;
                    Plugin.Log?.LogError("[Totem] 使用表现出错（本次使用无粒子/音效/退场动画，但冲击波仍然不会出现）：" + e.Message);
                }
                // 出错时跳过原版表现是安全侧：冲击波不该靠「出错兜底放原版」出现
                return false;
            }
        }
    }

    /// <summary>
    /// 补丁组③：让位点——图腾挂着时容许动画先播，原版销毁改到动画**之后**执行（图腾专用）。
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject))]
    internal static class PatchTotemExitDelay
    {
        private static bool _warnedError;

        // 返回 false = 本次调用归图腾（退场动画播放中）→ 拦下原版、让位给退场动画
        // 返回 true  = 没挂图腾 / 动画播完了 / 动画没起 → 执行原版，图腾就此消失
        private static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            try
            {
                // The totem must be on the same GameObject as the detector for the gate to apply.
                // TryTakeOverDestroy returning true (take over) becomes false here, which skips
                // the original destroy.
                var totem = __instance.GetComponent<TotemOfUndying>();
                if (totem == null) return true; // 物体身上根本没挂图腾组件 → 不是图腾，原版照跑

                // 放行判据**只看状态字段**，绝不看调用者是谁。
                // DestroyObject 是原版公开方法、别的物品也在用，拦哪个调用者都会带出副作用。
                return !totem.TryTakeOverDestroy();
            }
            catch (Exception e)
            {
                if (!_warnedError)
                {
                    _warnedError = true;
                    Plugin.Log?.LogError("[Totem] 延后销毁补丁出错（之后按原版立即销毁）：" + e.Message);
                }
                // On error the original destroy runs, so a fault in the gate cannot keep the totem
                // alive.
                return true;
            }
        }
    }
}
