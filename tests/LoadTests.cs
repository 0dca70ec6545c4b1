/*
 * Boots the plugin and checks what loading leaves behind: the config file it writes, the Harmony
 * patches it applies, and the network events it registers as reported in the log. Config keys are
 * read from "name = value" lines. Every HarmonyPatch class in the plugin assembly must have a
 * method of its own on its target under the plugin's Guid. The log must name exactly four events
 * with their codes and no registration failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace Illagers.Tests
{
    public class LoadTests
    {
        [Fact]
        public void BootWritesConfigAppliesEveryPatchAndRegistersEvents()
        {
            _ = Loaded.Plugin;
            string cfg = File.ReadAllText(Loaded.ConfigPath);
            // Multiline makes ^ and $ match at each line, so section headers and comment lines,
            // which lack the "word = value" shape, are skipped; ToDictionary throws on a repeated
            // key.
            var keys = Regex.Matches(cfg, @"^(\w+) = (.*)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
            // 20 settings in all; the four below spot-check default values.
            Assert.Equal(20, keys.Count);
            Assert.Equal("false", keys["DebugLogging"]);
            Assert.Equal("350", keys["VindicatorHealth"]);
            Assert.Equal("6", keys["PillagerPreferredDistance"]);
            Assert.Equal("0.2", keys["TotemDropChance"]);

            // Every patch class has its own patch on its target, under the plug-in's Harmony id.
            Type[] patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToArray();
            Assert.NotEmpty(patchClasses);
            foreach (Type type in patchClasses)
            {
                // Merge folds all of the class's HarmonyPatch attributes into one target:
                // declaring type, method name and argument types.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes));
                // Prefixes, postfixes and transpilers are searched together, so any kind counts,
                // but only if the patch method is declared in this class.
                Assert.True(info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Any(p => p.owner == Plugin.Guid && p.PatchMethod.DeclaringType == type), type.FullName + " is not patched");
            }

            var log = ManualLogSource.StandInLines;
            Assert.DoesNotContain(log, l => l.Contains("注册失败"));
            // Each registered event logs "Illagers.Group.Name(code=N)"; the names are sorted, so
            // log order doesn't matter.
            var events = Regex.Matches(string.Join("\n", log), @"Illagers\.(\w+\.\w+)\(code=\d+\)").Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "Evoker.FangBatch", "Pillager.Hit", "Pillager.Phase", "Pillager.Shot" }, events.OrderBy(k => k));
            // The padding inside these prefixes is part of the matched text.
            Assert.Contains(log, l => l.Contains("[Pillager] 配表："));
            Assert.Contains(log, l => l.Contains("[Evoker]   配表："));
            Assert.Contains(log, l => l.Contains("[Vex]      配表："));
        }
    }
}
