/*
 * Further prefixes that silence EnemyBombThrowerAnim animation event callbacks for Pillagers:
 * footsteps, landing, jumping, melee start and end, the three torso head grow steps, the scream
 * and its trigger, the melee trigger and the breaker shake. Each prefix looks up the Pillager
 * through the animation component and skips the callback only when one is found. The patches
 * attach to the shared type, so this per-instance lookup is what keeps every other bomb thrower's
 * events intact.
 */
using HarmonyLib;

namespace Illagers;

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventFootstepSkinLight))]
internal static class PatchPillagerNoEventFootstepSkinLight
{
    /// <summary>
    /// Returns true, so the callback runs, when FindOnAnim yields null; the same one-line rule
    /// repeats in every prefix below and only the targeted event differs.
    /// </summary>
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventFootstepSkinHeavy))]
internal static class PatchPillagerNoEventFootstepSkinHeavy
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventFootstepBootLight))]
internal static class PatchPillagerNoEventFootstepBootLight
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventFootstepBootHeavy))]
internal static class PatchPillagerNoEventFootstepBootHeavy
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

/// <summary>
/// Landing and jumping events, like the four footstep variants above, are suppressed on Pillagers
/// so none of their game handling fires.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventLand))]
internal static class PatchPillagerNoEventLand
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventJump))]
internal static class PatchPillagerNoEventJump
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

/// <summary>
/// Both melee start and melee end are skipped, so for a Pillager neither half of the melee event
/// pair runs.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventMelee))]
internal static class PatchPillagerNoEventMelee
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventMeleeEnd))]
internal static class PatchPillagerNoEventMeleeEnd
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

/// <summary>
/// All three numbered grow steps are patched separately; each is its own callback, and leaving one
/// out would let that step run on a Pillager.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadGrow01))]
internal static class PatchPillagerNoEventTorsoHeadGrow01
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadGrow02))]
internal static class PatchPillagerNoEventTorsoHeadGrow02
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadGrow03))]
internal static class PatchPillagerNoEventTorsoHeadGrow03
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadsScream))]
internal static class PatchPillagerNoEventTorsoHeadsScream
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

/// <summary>
/// The scream trigger is gated independently of EventTorsoHeadsScream, so both must stay patched
/// for the scream events to stay off.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadsScreamTrigger))]
internal static class PatchPillagerNoEventTorsoHeadsScreamTrigger
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadsMeleeTrigger))]
internal static class PatchPillagerNoEventTorsoHeadsMeleeTrigger
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}

/// <summary>
/// Last event in the list; silencing another event needs another class with the same FindOnAnim
/// check.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrowerAnim), nameof(EnemyBombThrowerAnim.EventTorsoHeadsBreakerShake))]
internal static class PatchPillagerNoEventTorsoHeadsBreakerShake
{
    private static bool Prefix(EnemyBombThrowerAnim __instance)
    {
        return PillagerBehaviour.FindOnAnim(__instance) == null;
    }
}
