/*
 * Defines the BepInEx configuration for three illager species and the Vex, and uses the spawn
 * toggles to keep disabled species out of natural level spawns. Init binds every entry to the
 * supplied ConfigFile. Until it has run, every field is null, and the readers below fall back
 * instead of throwing. VindicatorComboDamageAt maps a running hit count onto the three combo
 * damage entries, and Preview renders all current values for diagnostics. A Harmony prefix on
 * EnemyDirector.AmountSetup walks the director's three difficulty lists and removes in place every
 * EnemySetup that IsOurSetupDisabled flags.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Illagers
{
    /// <summary>
    /// 掠夺民配置，挂在 BepInEx ConfigFile 上。
    ///
    /// 范围访问（对应下方每个 Bind）：
    ///   SpawnVindicator / SpawnPillager / SpawnEvoker  按物种开关关卡自然生成，默认 true
    ///   VindicatorHealth / PillagerHealth / EvokerHealth  最大血量，分别默认 350 / 150 / 250
    ///   VindicatorHit1Damage / Hit2 / Hit3            叠刀三连的三个伤害，默认 30 / 60 / 120
    ///   PillagerDamage                                掠夺者箭（打玩家和敌人同值），默认 40
    ///   EvokerFangDamage                              唤魔者地刺（打玩家和敌人同值），默认 50
    ///   VexDamage                                     恼鬼挥砍，默认 15（HP 刻意不可配）
    ///   EvokerSummonCooldown / EvokerFangCooldown / VexAttackCooldown   三个冷却，默认 20 / 5 / 6
    ///   PillagerPreferredDistance / EvokerEngageRange 掠夺者保持间距 / 唤魔者接敌距离，默认 6 / 10
    ///   TotemDropChance / TotemRangeMultiplier        图腾掉落概率 / 图腾范围放大倍数，默认 0.2 / 5
    /// </summary>
    internal static class IllagerConfig
    {
        /// <summary>
        /// Natural-spawn toggles, checked only when enemy pools are filtered; spawn commands do not
        /// consult them.
        /// </summary>
        internal static ConfigEntry<bool> SpawnVindicator;
        internal static ConfigEntry<bool> SpawnPillager;
        internal static ConfigEntry<bool> SpawnEvoker;

        /// <summary>
        /// Maximum HP per species, bound without clamping, so any integer the file holds is used as
        /// is.
        /// </summary>
        internal static ConfigEntry<int> VindicatorHealth;
        internal static ConfigEntry<int> PillagerHealth;
        internal static ConfigEntry<int> EvokerHealth;

        /// <summary>
        /// The three escalating combo damages; VindicatorComboDamageAt is the only reader here that
        /// picks between them.
        /// </summary>
        internal static ConfigEntry<int> VindicatorHit1Damage;
        internal static ConfigEntry<int> VindicatorHit2Damage;
        internal static ConfigEntry<int> VindicatorHit3Damage;

        internal static ConfigEntry<int> PillagerDamage;
        internal static ConfigEntry<int> EvokerFangDamage;
        internal static ConfigEntry<int> VexDamage;

        /// <summary>
        /// Cooldowns in seconds; a cooldown is counted from a successful cast, so the windup does
        /// not shorten it.
        /// </summary>
        internal static ConfigEntry<float> EvokerSummonCooldown;
        internal static ConfigEntry<float> EvokerFangCooldown;
        internal static ConfigEntry<float> VexAttackCooldown;

        /// <summary>
        /// Distances in metres for Pillager spacing and the Evoker's engage threshold.
        /// </summary>
        internal static ConfigEntry<float> PillagerPreferredDistance;
        internal static ConfigEntry<float> EvokerEngageRange;

        /// <summary>
        /// A drop probability where 1 means always, and a radius multiplier for the totem.
        /// </summary>
        internal static ConfigEntry<float> TotemDropChance;
        internal static ConfigEntry<float> TotemRangeMultiplier;

        /// <summary>
        /// The section constants double as species labels: IsOurSetupDisabled returns the species
        /// section names through its out parameter, and the spawn filter writes them to the log.
        /// </summary>
        private const string Section = "Illagers";
        private const string SectionVindicator = "Vindicator";
        private const string SectionPillager = "Pillager";
        private const string SectionEvoker = "Evoker";
        private const string SectionVex = "Vex";
        /// <summary>
        /// The combo length; VindicatorComboDamageAt wraps hit counts modulo this value, so it must
        /// match the number of HitNDamage entries handled in its switch.
        /// </summary>
        private const int ComboTiers = 3;

        /// <summary>
        /// Must run before anything reads the entries. BepInEx's Bind returns the value already
        /// stored in the config file when the key exists and writes the default otherwise, so the
        /// defaults below apply only to a fresh file or a new key.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            SpawnVindicator = config.Bind(Section, "SpawnVindicator", true,
                "Whether levels naturally spawn the Vindicator. false = it is removed from " +
                "the level's enemy pool, so it never spawns, never takes up a spawn point, and " +
                "never drops orbs. Spawn commands (debug console / mod menu) still work.");
            SpawnPillager = config.Bind(Section, "SpawnPillager", true,
                "Whether levels naturally spawn the Pillager. false = same as SpawnVindicator " +
                "(no natural spawns; spawn commands still work).");
            SpawnEvoker = config.Bind(Section, "SpawnEvoker", true,
                "Whether levels naturally spawn the Evoker. false = same as SpawnVindicator. " +
                "Note: turning this off also removes its Vexes and the Totem of Undying, since " +
                "the Evoker is the only source of both.");

            VindicatorHealth = config.Bind(SectionVindicator, "VindicatorHealth", 350,
                "— Vindicator settings —" +
                " Max HP for the Vindicator. Default 350" +
                " matches the mod's tuning constant. Not clamped: 1 = it dies to a single hit," +
                " 100000 = unkillable. Multiplayer: host and clients must use the same value.");
            VindicatorHit1Damage = config.Bind(SectionVindicator, "VindicatorHit1Damage",
                30,
                "Damage of the 1st hit of the Vindicator's 3-hit combo (30" +
                " by default). The combo escalates 1st -> 2nd -> 3rd and then restarts at the 1st. This value" +
                " IS the tier: the hit count decides which sound plays and which hit knocks you down, so" +
                " lowering a tier never removes those effects - it only changes the numbers.");
            VindicatorHit2Damage = config.Bind(SectionVindicator, "VindicatorHit2Damage",
                60,
                "Damage of the 2nd hit of the Vindicator's combo (60" +
                " by default), plus a small shove. See VindicatorHit1Damage for how the combo works.");
            VindicatorHit3Damage = config.Bind(SectionVindicator, "VindicatorHit3Damage",
                120,
                "Damage of the 3rd (final) hit of the Vindicator's combo (120" +
                " by default). Arming this at 100+ is the point of the whole design: the escalating 30/60" +
                " warns you that the finisher kills, so you can back off. Below 100 that warning stops meaning" +
                " anything. The knockdown is decided by WHICH hit this is, not by this number, so you cannot" +
                " turn the knockdown off from here. A whiffed final hit still resets the counter to the 1st hit.");

            PillagerHealth = config.Bind(SectionPillager, "PillagerHealth", 150,
                "— Pillager settings —" +
                " Max HP for the Pillager. Default 150." +
                " Same notes as VindicatorHealth: not clamped, and host/clients must agree.");
            PillagerDamage = config.Bind(SectionPillager, "PillagerDamage", 40,
                "Damage of one Pillager crossbow bolt (40 by default)," +
                " to players and to other enemies alike. (The mod used to keep separate player/enemy bolt damage" +
                " - one value now covers both.)");
            PillagerPreferredDistance = config.Bind(SectionPillager, "PillagerPreferredDistance",
                6f,
                "Distance in metres the Pillager tries to keep from its target" +
                " (6 by default). Its approach and retreat" +
                " thresholds are derived from this value automatically, so there is nothing else to keep in" +
                " sync here.");

            EvokerHealth = config.Bind(SectionEvoker, "EvokerHealth", 250,
                "— Evoker settings —" +
                " Max HP for the Evoker. Default 250. Does not" +
                " affect its Vexes - Vex HP is fixed on purpose (their 15 HP is tied to their own self-decay," +
                " which is what makes them expire on schedule). Not clamped; host/clients must agree.");
            EvokerFangDamage = config.Bind(SectionEvoker, "EvokerFangDamage",
                50,
                "Damage of a single Evoker fang (50" +
                " by default), to players AND to other enemies alike - one value covers both sides, exactly" +
                " like PillagerDamage. Fangs never hit the Evoker itself or its own Vexes, so a high value" +
                " still cannot be turned against its summoner.");
            EvokerSummonCooldown = config.Bind(SectionEvoker, "EvokerSummonCooldown",
                20f,
                "Seconds between Vex-summon casts, counted from the moment a cast succeeds" +
                " (20 by default). This - not the cast" +
                " animation - is what sets how often the Evoker acts.");
            EvokerFangCooldown = config.Bind(SectionEvoker, "EvokerFangCooldown", 5f,
                "Seconds between fang-line casts, counted from the moment a cast succeeds" +
                " (5 by default). Same note as" +
                " EvokerSummonCooldown: the cooldown, not the windup, sets the attack rate.");
            EvokerEngageRange = config.Bind(SectionEvoker, "EvokerEngageRange", 10f,
                "Distance in metres at which the Evoker stops holding back and starts attacking" +
                " (10 by default). Its ring of fangs has inner/outer" +
                " radii of its own; this value should stay large enough to cover the outer ring, or a player" +
                " standing between the two is treated as out of range and never gets hit by it.");

            // The P0 format renders 0.2 as a whole-number percentage, about 20%, in the current
            // culture, so the description text follows the locale.
            TotemDropChance = config.Bind(SectionEvoker, "TotemDropChance",
                0.2f,
                "Chance of dropping a Totem of Undying when the Evoker dies" +
                " (" + 0.2f.ToString("P0") + " by default;" +
                " 1 = always). Keep this low while TotemRangeMultiplier is high: a totem is a" +
                " high-value item and a generous drop rate combined with a large revive radius turns" +
                " the Evoker into a money farm.");
            TotemRangeMultiplier = config.Bind(SectionEvoker, "TotemRangeMultiplier",
                5f,
                "Multiplier on the Totem of Undying's revive search radius" +
                " (5 by default). Vanilla uses 3 m, or 6 m when" +
                " everyone is down; the multiplier scales that radius, not the area. Mind it together" +
                " with TotemDropChance - see that entry's note.");

            VexDamage = config.Bind(SectionVex, "VexDamage", 15,
                "— Vex settings —" +
                " Damage of a single Vex slash (15 by default)." +
                " Vexes have no HP option on purpose: their 15 HP is tied to" +
                " their self-decay arithmetic (5 ticks of " +
                "3 after a grace period), and that is what makes them" +
                " expire on schedule instead of having to be force-killed.");
            VexAttackCooldown = config.Bind(SectionVex, "VexAttackCooldown", 6f,
                "Seconds between a Vex's sword swings (6" +
                " by default). Careful: this is a LOWER BOUND, not the final gap. The real gap is" +
                " max(this value, the length of the Vex's Attack animation), because a swing has to finish" +
                " before the next one can start - and that clip is currently about 0.8" +
                "s long, so anything at or below that changes nothing at all. Dropping it far also makes" +
                " the Vex look like it never stops swinging.");
        }
        /// <summary>
        /// Accepts any integer hit count and wraps it into the combo. For example, tier 4 gives 4 %
        /// 3 = 1, which selects Hit2 (60 by default), and tier 5 selects Hit3. If Init has not run,
        /// it yields 0 damage rather than throwing.
        /// </summary>
        internal static int VindicatorComboDamageAt(int tier)
        {
            int hitIndex = tier % ComboTiers;
            // In C#, the remainder takes the sign of the dividend, so a negative tier such as -1
            // gives -1. Adding ComboTiers shifts it to 2, which selects the third hit, keeping the
            // cycle continuous below zero.
            if (hitIndex < 0) hitIndex += ComboTiers;
            switch (hitIndex)
            {
                case 0: return IntOr(VindicatorHit1Damage, 0);
                case 1: return IntOr(VindicatorHit2Damage, 0);
                // The default branch covers index 2, the final hit, so no path through the switch
                // lacks a return value.
                default: return IntOr(VindicatorHit3Damage, 0);
            }
        }
        /// <summary>
        /// Guards against reads made before Init has bound the entry.
        /// </summary>
        private static int IntOr(ConfigEntry<int> entry, int fallback) { return entry == null ? fallback : entry.Value; }

        // 按配置判断一个敌人设置是否属于被关掉的物种：按 prefab 名和资源路径匹配。
        internal static bool IsOurSetupDisabled(EnemySetup setup, out string species)
        {
            // The out value stays null whenever the method returns false, so callers must not use
            // it then.
            species = null;
            // A null setup or one with no spawn list counts as not disabled, so the filter leaves
            // it in its pool.
            if (setup == null || setup.spawnObjects == null) return false;

            for (int i = 0; i < setup.spawnObjects.Count; i++)
            {
                PrefabRef pref = setup.spawnObjects[i];
                if (pref == null) continue;
                // Joins the name and the path with a space and lowercases both, so a species word
                // in either one matches regardless of case. A null part concatenates as an empty
                // string in C#.
                string name = (pref.PrefabName + " " + pref.ResourcePath).ToLowerInvariant();

                // Checks run in species order, and the first disabled match returns at once. A
                // single matching spawn object is enough to flag the whole setup, including any
                // other spawn objects it holds. A toggle that is still null, because Init has not
                // run, counts as enabled, so nothing is removed before configuration exists.
                if (name.Contains("vindicator") && SpawnVindicator != null && !SpawnVindicator.Value)
                {
                    species = SectionVindicator;
                    return true;
                }
                if (name.Contains("pillager") && SpawnPillager != null && !SpawnPillager.Value)
                {
                    species = SectionPillager;
                    return true;
                }
                if (name.Contains("evoker") && SpawnEvoker != null && !SpawnEvoker.Value)
                {
                    species = SectionEvoker;
                    return true;
                }
            }
            return false;
        }
        /// <summary>生效值速览：一行写齐所有开关/血量/伤害/冷却。排查配置问题用。</summary>
        internal static string Preview()
        {
            // Each helper prints "?" for an unbound entry, so a preview taken before Init still
            // succeeds and shows which values are missing.
            return
                "生成=卫道士" + OnOff(SpawnVindicator) + " 掠夺者" + OnOff(SpawnPillager) + " 唤魔者" + OnOff(SpawnEvoker) + "，" +
                "血量=卫道士" + Num(VindicatorHealth) + " 掠夺者" + Num(PillagerHealth) + " 唤魔者" + Num(EvokerHealth) +
                "（恼鬼固定15不可配）" + "，" +
                "伤害=叠刀" + Num(VindicatorHit1Damage) + "/" + Num(VindicatorHit2Damage) + "/" + Num(VindicatorHit3Damage) +
                " 掠夺者箭" + Num(PillagerDamage) + " 唤魔者地刺" + Num(EvokerFangDamage) + " 恼鬼挥砍" + Num(VexDamage) + "，" +
                "冷却=召唤" + Float(EvokerSummonCooldown, "F1") + "s/地刺" + Float(EvokerFangCooldown, "F1") + "s/恼鬼挥击" + Float(VexAttackCooldown, "F1") + "s，" +
                "站位=掠夺者保持" + Float(PillagerPreferredDistance, "F1") + "m 唤魔者接敌" + Float(EvokerEngageRange, "F1") + "m，" +
                "图腾=掉落" + Float(TotemDropChance, "P0") + " 范围×" + Float(TotemRangeMultiplier, "F0");
        }
        private static string OnOff(ConfigEntry<bool> entry) { return entry == null ? "?" : (entry.Value ? "√" : "×"); }
        private static string Num(ConfigEntry<int> entry) { return entry == null ? "?" : entry.Value.ToString(); }
        /// <summary>
        /// The format string is applied as given: F1 shows one decimal place, F0 none, and P0 shows
        /// a fraction as a whole percentage.
        /// </summary>
        private static string Float(ConfigEntry<float> entry, string format) { return entry == null ? "?" : entry.Value.ToString(format); }
    }

    /// <summary>
    /// 关掉某个物种后，在 EnemyDirector.AmountSetup 执行之前把它的敌人设置从
    /// enemiesDifficulty1/2/3 三个难度池里摘掉，这样关卡不会自然生成它。
    /// 摘的是池里真正的 EnemySetup 对象本身，按 prefab 名和资源路径匹配。
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class EnemyDirectorSpawnFilter
    {
        /// <summary>
        /// A prefix runs before AmountSetup, so the pools are already trimmed when the director
        /// draws from them.
        /// </summary>
        [HarmonyPrefix]
        private static void StripDisabledSpecies(EnemyDirector __instance)
        {
            // Only the exception message is logged, and AmountSetup still runs afterwards with the
            // pools as they stand at that point.
            try
            {
                // Each difficulty list is filtered on its own, and a null list is skipped inside
                // Strip.
                Strip(__instance.enemiesDifficulty1);
                Strip(__instance.enemiesDifficulty2);
                Strip(__instance.enemiesDifficulty3);
            }
            catch (System.Exception e)
            {
                // 任何筛选步骤异常都不能拖垮关卡生成——那样会比“怪多一点”更糟，直接吃掉整关。
                Plugin.Log?.LogWarning("[Illagers] 按配置摘除敌人时出错（本次不摘，关卡照常生成）：" + e.Message);
            }
        }

        private static void Strip(List<EnemySetup> pool)
        {
            if (pool == null) return;
            // The loop walks backwards so that RemoveAt shifts only elements that have already
            // been visited; walking forwards would skip the entry that follows each removal.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                string species;
                if (!IllagerConfig.IsOurSetupDisabled(pool[i], out species)) continue;
                // Removes the entry from the director's own list object rather than from a copy,
                // so the removal is what AmountSetup sees.
                pool.RemoveAt(i);
                // Logs once per removed setup, so several setups of one species in a pool produce
                // several lines.
                Plugin.Log?.LogInfo("[Illagers] 配置关掉了 " + species + "：已从本关敌人池摘除，本关不会自然生成。");
            }
        }
    }
}
