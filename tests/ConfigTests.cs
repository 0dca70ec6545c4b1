/*
 * Checks that values edited in the plugin's config file reach the previews, spawned enemies and
 * the director's spawn pools. Cfg.With rewrites chosen keys, reloads the config, runs the test
 * body and then restores and reloads the saved text even when an assertion throws, so later tests
 * see the original settings. Engine exceptions are checked after the file is back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using Bundle;
using Example;
using UnityEngine;
using Xunit;

namespace Illagers.Tests
{
    // Edits the .cfg as a user would (key = value) and reloads it; the file is put back and reloaded afterwards.
    internal static class Cfg
    {
        internal static void With(Action body, params (string Key, string Value)[] edits)
        {
            string saved = File.ReadAllText(Loaded.ConfigPath), text = saved;
            // Each key matches only a whole line that begins with the key followed by " = ". A key
            // that is absent from the file changes nothing and raises no error, and a longer key
            // that merely starts with the same name is left alone.
            foreach (var (key, value) in edits)
                text = Regex.Replace(text, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline);
            File.WriteAllText(Loaded.ConfigPath, text);
            Loaded.Plugin.Config.Reload();
            try { body(); }
            finally { File.WriteAllText(Loaded.ConfigPath, saved); Loaded.Plugin.Config.Reload(); }
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void EditedValuesReachTheGameAndThePreviews()
        {
            _ = Loaded.Plugin;
            Cfg.With(() =>
            {
                Assert.Contains("血量=卫道士350 掠夺者77 唤魔者88", IllagerConfig.Preview());
                Assert.Contains("血量=77，保持距离=8.0m（进 8.2 / 退 7.8 / 退出 8.0", PillagerTuning.RhythmPreview());
                Assert.Contains("箭伤=13", PillagerTuning.RhythmPreview());
                Assert.Contains("血量=88", EvokerTuning.Preview());
                Assert.Contains("地刺 3s", EvokerTuning.Preview());

                PlayerAvatar player = GameHost.BuildLevel();
                EnemyParent pillager = GameHost.Spawn(BundleAssets.Pillager, new Vector3(0f, 0f, 8f));
                EnemyParent evoker = GameHost.Spawn(BundleAssets.Evoker, new Vector3(30f, 0f, 30f));
                Assert.Equal(77, pillager.GetComponentInChildren<EnemyHealth>(true).health);
                Assert.Equal(88, evoker.GetComponentInChildren<EnemyHealth>(true).health);

                GameHost.SetOnPlayer(pillager, player);
                // The loop stops at the first change to the player's health or after 480 frames,
                // so the assertion sees exactly one arrow: 100 - 13 = 87 with PillagerDamage set
                // to 13.
                for (int i = 0; i < 60 * 8 && player.playerHealth.health == 100; i++) EngineLoop.RunFrame();
                Assert.Equal(100 - 13, player.playerHealth.health);
            }, ("PillagerHealth", "77"), ("EvokerHealth", "88"), ("PillagerDamage", "13"), ("PillagerPreferredDistance", "8"), ("EvokerFangCooldown", "3"));
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void SpawnFalseStripsTheSpeciesFromEveryPoolBeforeAmountSetupPicks()
        {
            _ = Loaded.Plugin;
            Cfg.With(() =>
            {
                GameHost.BuildLevel();
                EnemyDirector director = GameHost.Director;
                // Three enemies per difficulty make AmountSetup draw from all three pools. Log
                // lines are counted from this point, and three lines naming the Pillager are
                // expected, matching the three pools it was stripped from.
                director.amountDifficulty1 = director.amountDifficulty2 = director.amountDifficulty3 = 3;
                int before = ManualLogSource.StandInLines.Count;
                director.AmountSetup();
                var stripped = ManualLogSource.StandInLines.Skip(before).Where(l => l.Contains("配置关掉了 Pillager")).ToList();
                Assert.Equal(3, stripped.Count);
                foreach (var pool in Pools(director))
                    Assert.Equal(new[] { BundleAssets.Vindicator, BundleAssets.Evoker }, pool);
                Assert.DoesNotContain(BundleAssets.Pillager, director.enemyList);
                var came = director.StandInSpawnPicked(new Vector3(10f, 0f, 0f), new Vector3(-10f, 0f, 0f), new Vector3(0f, 0f, 10f));
                Assert.NotEmpty(came);
                Assert.DoesNotContain(came, p => p.GetComponentInChildren<PillagerBehaviour>(true) != null);
                Assert.Contains(came, p => p.GetComponentInChildren<EvokerBehaviour>(true) != null);
            }, ("SpawnPillager", "false"));
            EngineLoop.RunFrame();
            Assert.Empty(EngineLoop.exceptions);
        }

        // A setup goes when any of its spawn objects names a switched-off species, by prefab name or resource path,
        // in any case; null refs are skipped; an unbound entry counts as on.
        [Fact]
        public void FilterMatchesNameOrPathInAnySpawnObjectAndSkipsUnboundEntries()
        {
            _ = Loaded.Plugin;
            // Each setup is one case. byName differs from the species name only in letter case,
            // and byPath names the species only in its resource path. mixed has a null ref and an
            // ordinary entry before its match, others matches nothing, and empty has a null
            // spawnObjects list.
            EnemySetup byName = Setup(("Enemy - PILLAGER", null)), byPath = Setup(("Robe", "Enemies/Vindicator/Robe")),
                mixed = Setup((null, null), ("Enemy - Duck", "Enemies/Duck"), ("Evoker", null)),
                others = Setup(("Enemy - Duck", "Enemies/Duck"), (null, null)), empty = ScriptableObject.CreateInstance<EnemySetup>();
            empty.spawnObjects = null;
            EnemySetup[] all = { byName, byPath, mixed, others, empty };

            Cfg.With(() =>
            {
                Assert.Equal(new[] { others, empty }, Filter(all));
                ConfigEntry<bool> pillager = IllagerConfig.SpawnPillager;
                // A null entry makes the Pillager an unbound species, which counts as on, so
                // byName, whose only match is the Pillager, is now kept.
                IllagerConfig.SpawnPillager = null;
                try { Assert.Equal(new[] { byName, others, empty }, Filter(all)); }
                finally { IllagerConfig.SpawnPillager = pillager; }
            }, ("SpawnPillager", "false"), ("SpawnVindicator", "false"), ("SpawnEvoker", "false"));
            Assert.Equal(all, Filter(all));
        }

        /// <summary>
        /// Builds a fresh level and fills only the first pool, emptying the other two, so
        /// AmountSetup filters just the given setups. That pool is then read back as the result.
        /// </summary>
        static EnemySetup[] Filter(EnemySetup[] setups)
        {
            GameHost.BuildLevel();
            EnemyDirector director = GameHost.Director;
            director.enemiesDifficulty1 = setups.ToList();
            director.enemiesDifficulty2.Clear();
            director.enemiesDifficulty3.Clear();
            director.AmountSetup();
            return director.enemiesDifficulty1.ToArray();
        }

        /// <summary>
        /// A (null, null) pair adds a null entry rather than a PrefabRef, which covers the
        /// null-skipping case. Any other pair becomes a ref with that name and path, either of
        /// which may be null.
        /// </summary>
        static EnemySetup Setup(params (string Name, string Path)[] refs)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            foreach (var (name, path) in refs)
                setup.spawnObjects.Add(name == null && path == null ? null : new PrefabRef { PrefabName = name, ResourcePath = path });
            return setup;
        }

        static System.Collections.Generic.List<EnemySetup>[] Pools(EnemyDirector d) =>
            new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 };
    }
}
