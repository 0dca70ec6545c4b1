using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bundle;
using Illagers;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        // The spawn filter on the natural pools (SpawnPillager = false in the .cfg), then a scene unload clearing the level.
        static partial void LevelChange()
        {
            string cfg = GameHost.Plugin.Config.ConfigFilePath, saved = File.ReadAllText(cfg);
            File.WriteAllText(cfg, saved.Replace("SpawnPillager = true", "SpawnPillager = false"));
            GameHost.Plugin.Config.Reload();
            try
            {
                GameHost.BuildLevel();
                EnemyDirector director = GameHost.Director;
                Debug.Log("[Example] SpawnPillager = false; pools before AmountSetup: " + LevelPools(director));
                director.AmountSetup();
                Debug.Log("[Example] pools after: " + LevelPools(director) + "; picked: " + LevelNames(director.enemyList));
                List<EnemyParent> came = director.StandInSpawnPicked(new Vector3(10f, 0f, 0f), new Vector3(-10f, 0f, 0f), new Vector3(0f, 0f, 10f));
                Debug.Log("[Example] the level spawned: " + string.Join(", ", came.Select(p => p.name)));
            }
            finally { File.WriteAllText(cfg, saved); GameHost.Plugin.Config.Reload(); }

            // The game unloads each level's scene before it builds the next one.
            EngineLoop.UnloadScene();

            // Defaults again: a Pillager and an Evoker at work, until an arrow and a fang are live together.
            LevelWithArrowAndFang();
            Debug.Log($"[Example] t={Time.time:F2} {LevelLive<PillagerArrowProjectile>()} arrow(s) and {LevelLive<EvokerFang>()} fang(s) live; kept for the level: " +
                string.Join(", ", LevelCaches().Select(c => $"{c.Key} {c.Value}")));

            EngineLoop.UnloadScene();
            Debug.Log("[Example] scene unloaded; kept for the level: " + string.Join(", ", LevelCaches().Select(c => $"{c.Key} {c.Value}")));
            EngineLoop.RunFrame();
            Debug.Log($"[Example] a frame later: {LevelLive<PillagerArrowProjectile>()} arrow(s), {LevelLive<EvokerFang>()} fang(s) left.");
        }

        // A fresh level where a Pillager and an Evoker work on the player until an arrow and a fang are live
        // together and a fang has hit (at most 30 s).
        public static void LevelWithArrowAndFang(int levelsCompleted = 0)
        {
            PlayerAvatar player = GameHost.BuildLevel(levelsCompleted);
            player.playerHealth.health = player.playerHealth.maxHealth = 100000;
            EnemyParent pillager = GameHost.Spawn(BundleAssets.Pillager, new Vector3(0f, 0f, 6f));
            EnemyParent evoker = GameHost.Spawn(BundleAssets.Evoker, new Vector3(-7f, 0f, 0f));
            GameHost.SetOnPlayer(pillager, player);
            GameHost.SetOnPlayer(evoker, player);
            // The game's AI turns the Evoker to the attack once its notice is over.
            EngineLoop.RunSeconds(1.05f);
            evoker.Enemy.GetComponent<EnemyBombThrower>().UpdateState(EnemyBombThrower.State.Attack);
            for (int i = 0; i < 60 * 30 && !(LevelLive<PillagerArrowProjectile>() > 0 && LevelLive<EvokerFang>() > 0 && LevelCaches()["fang hits"] > 0); i++)
                EngineLoop.RunFrame();
        }

        // Sizes of what the mod keeps for one level (read from its private statics, as a debugger would).
        public static Dictionary<string, int> LevelCaches()
        {
            int Count(System.Type type, string field) =>
                ((ICollection)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;
            System.Type pillager = typeof(PillagerNetwork), evoker = typeof(EvokerNetwork);
            return new Dictionary<string, int>
            {
                ["arrows"] = Count(pillager, "_active"), ["host shots"] = Count(pillager, "_hostShots"),
                ["finished shots"] = Count(pillager, "_finished"), ["phase gates"] = Count(pillager, "_lastPhaseGen"),
                ["fangs listed"] = Count(evoker, "_activeFangs"), ["fang batches"] = Count(evoker, "_finished"),
                ["fang hits"] = Count(typeof(EvokerFang), "_lastHitAt"), ["summoners"] = Count(typeof(EvokerSummons), "_summons"),
            };
        }

        public static int LevelLive<T>() where T : Object => Object.FindObjectsOfType<T>().Length;
        static string LevelNames(IEnumerable<EnemySetup> setups) => string.Join(", ", setups.Select(s => s.name));
        static string LevelPools(EnemyDirector d) =>
            $"[{LevelNames(d.enemiesDifficulty1)}] [{LevelNames(d.enemiesDifficulty2)}] [{LevelNames(d.enemiesDifficulty3)}]";
    }
}
