using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Xunit;

namespace Illagers.Tests
{
    public class LoadTests
    {
        [Fact]
        public void BootWritesConfigAppliesEveryPatchAndRegistersEvents()
        {
            Assert.NotNull(Loaded.Plugin);
            string cfg = File.ReadAllText(Loaded.ConfigPath);
            var keys = Regex.Matches(cfg, @"^(\w+) = (.*)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
            Assert.Equal(20, keys.Count);
            Assert.Equal("false", keys["DebugLogging"]);
            Assert.Equal("350", keys["VindicatorHealth"]);
            Assert.Equal("6", keys["PillagerPreferredDistance"]);
            Assert.Equal("0.2", keys["TotemDropChance"]);

            var log = ManualLogSource.StandInLines;
            Assert.DoesNotContain(log, l => l.Contains("注册失败"));
            var codes = Regex.Matches(string.Join("\n", log), @"Illagers\.(\w+\.\w+)\(code=(\d+)\)")
                .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            Assert.Equal(new[] { "Evoker.FangBatch", "Pillager.Hit", "Pillager.Phase", "Pillager.Shot" }, codes.Keys.OrderBy(k => k));
            Assert.DoesNotContain(0, codes.Values);
            Assert.Equal(4, codes.Values.Distinct().Count());
            Assert.Contains(log, l => l.Contains("[Pillager] 配表："));
            Assert.Contains(log, l => l.Contains("[Evoker]   配表："));
            Assert.Contains(log, l => l.Contains("[Vex]      配表："));
        }
    }
}
