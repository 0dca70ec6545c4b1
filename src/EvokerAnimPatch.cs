/*
 * Blocks twenty animation-event handlers of EnemyBombThrowerAnim whenever the animator belongs to
 * an enemy carrying EvokerBehaviour, and leaves them unchanged for every other bomb thrower. Each
 * patch is a Harmony prefix that passes the animator instance to EvokerBehaviour.FindOnAnim. A
 * null result means a stock enemy, so the prefix returns true and Harmony runs the original
 * method. A non-null result returns false, and Harmony skips the original. The patches share no
 * state and need no call order, and each one runs the lookup on every call.
 */
using HarmonyLib;

namespace Illagers
{
    // Stock animation events are ignored on our evoker.
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventAttack")]
    internal static class PatchEvokerNoEventAttack
    {
        /// <summary>
        /// Harmony binds __instance to the animator whose event fired. Returning false skips the
        /// original EventAttack body, so the evoker's clips can raise this event without the stock
        /// handler running.
        /// </summary>
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// Death, hurt and melee handlers are suppressed for the evoker by the same null test, so these
    /// clip events have no stock effect on it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventDeath")]
    internal static class PatchEvokerNoEventDeath
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventHurt")]
    internal static class PatchEvokerNoEventHurt
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventMelee")]
    internal static class PatchEvokerNoEventMelee
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// EventMeleeEnd is patched separately from EventMelee, and both are skipped for the evoker. As
    /// a result, neither the stock melee start handler nor the end handler runs for it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventMeleeEnd")]
    internal static class PatchEvokerNoEventMeleeEnd
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// Land and jump events follow the same rule: a non-null behaviour lookup means the original
    /// never runs.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventLand")]
    internal static class PatchEvokerNoEventLand
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventJump")]
    internal static class PatchEvokerNoEventJump
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// Each of the three numbered head-grow events is patched by its own method-name string. That
    /// string must match an existing method on EnemyBombThrowerAnim for the prefix to attach.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadGrow01")]
    internal static class PatchEvokerNoEventTorsoHeadGrow01
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadGrow02")]
    internal static class PatchEvokerNoEventTorsoHeadGrow02
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadGrow03")]
    internal static class PatchEvokerNoEventTorsoHeadGrow03
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// The scream handlers, including the trigger variant below, are skipped for the evoker.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadsScream")]
    internal static class PatchEvokerNoEventTorsoHeadsScream
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadsScreamTrigger")]
    internal static class PatchEvokerNoEventTorsoHeadsScreamTrigger
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// The head melee trigger is skipped too, alongside the EnemyBombThrower melee and attack logic
    /// that the evoker also bypasses.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadsMeleeTrigger")]
    internal static class PatchEvokerNoEventTorsoHeadsMeleeTrigger
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// The breaker-shake event is suppressed for the evoker like the other torso-head events.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTorsoHeadsBreakerShake")]
    internal static class PatchEvokerNoEventTorsoHeadsBreakerShake
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// All four footstep variants (skin or boot, light or heavy) are suppressed for the evoker, so
    /// no stock footstep handler runs for it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventFootstepSkinLight")]
    internal static class PatchEvokerNoEventFootstepSkinLight
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventFootstepSkinHeavy")]
    internal static class PatchEvokerNoEventFootstepSkinHeavy
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventFootstepBootLight")]
    internal static class PatchEvokerNoEventFootstepBootLight
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventFootstepBootHeavy")]
    internal static class PatchEvokerNoEventFootstepBootHeavy
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    /// <summary>
    /// Teleport in and out close the list. Like every prefix here, they leave non-evoker bomb
    /// throwers untouched because a null lookup returns true.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTeleportIn")]
    internal static class PatchEvokerNoEventTeleportIn
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrowerAnim), "EventTeleportOut")]
    internal static class PatchEvokerNoEventTeleportOut
    {
        private static bool Prefix(EnemyBombThrowerAnim __instance)
        {
            return EvokerBehaviour.FindOnAnim(__instance) == null;
        }
    }
}
