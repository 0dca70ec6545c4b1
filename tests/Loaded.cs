using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Illagers.Tests
{
    // Harmony and the mod keep process-wide state: the plug-in is loaded once per run, in a fresh BepInEx folder.
    internal static class Loaded
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "illagers-tests-" + Guid.NewGuid().ToString("N"));

        internal static Plugin Plugin { get; } = GameHost.Boot(Root);

        internal static string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
    }
}
