using System.Collections.Generic;
using BepInEx;
using Bundle;
using Illagers;
using REPOLib.Modules;
using UnityEngine;

namespace Example
{
    // The host's part: what BepInEx, REPOLib and the game do around the plug-in, and no more.
    public static class GameHost
    {
        public static Plugin Plugin { get; private set; }
        public static PlayerAvatar Player { get; private set; }
        public static EnemyDirector Director { get; private set; }

        private static bool _registered;

        // Starts the plug-in as BepInEx's chainloader does: a kept GameObject carrying the plug-in component.
        public static Plugin Boot(string bepInExRoot = "BepInEx")
        {
            if (Plugin != null) return Plugin;
            Paths.BepInExRootPath = bepInExRoot;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            return Plugin;
        }

        // REPOLib's part: the bundle's enemy setups go into the game's enemy pools.
        public static void RegisterBundle()
        {
            if (_registered) return;
            _registered = true;
            foreach (EnemySetup setup in BundleAssets.NaturalSetups()) Enemies.RegisterEnemy(setup);
        }

        // The game's part: a fresh level with its managers, a floor and one player at the origin.
        public static PlayerAvatar BuildLevel(int levelsCompleted = 0)
        {
            Boot();
            RegisterBundle();
            EngineLoop.Reset();
            new GameObject("Game Manager").AddComponent<GameManager>();
            new GameObject("Run Manager").AddComponent<RunManager>().levelsCompleted = levelsCompleted;
            new GameObject("Game Director").AddComponent<GameDirector>();
            Director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(200f, 1f, 200f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);

            var player = new GameObject("Player");
            player.layer = LayerMask.NameToLayer("Player");
            var body = player.AddComponent<CapsuleCollider>();
            body.center = Vector3.up;
            body.height = 2f;
            body.radius = 0.4f;
            player.AddComponent<PlayerHealth>();
            player.AddComponent<PlayerTumble>();
            BundleKit.Add<PlayerVisionTarget>(player, "Vision Target", new Vector3(0f, 1.6f, 0f));
            Player = player.AddComponent<PlayerAvatar>();
            EngineLoop.RunFrame();
            return Player;
        }

        // The game's spawn path for one enemy setup at a point.
        public static EnemyParent Spawn(EnemySetup setup, Vector3 position)
        {
            List<EnemyParent> spawned = Enemies.SpawnEnemy(setup, position, Quaternion.identity, false);
            EngineLoop.RunFrame();
            return spawned.Count > 0 ? spawned[0] : null;
        }

        // What the game's AI does when an enemy notices the player: target set, state on the chase.
        public static void SetOnPlayer(EnemyParent parent, PlayerAvatar player = null)
        {
            player ??= Player;
            GameObject controller = parent.Enemy.gameObject;
            if (controller.TryGetComponent(out EnemyBombThrower bomb))
            {
                bomb.playerTarget = player;
                bomb.UpdateState(EnemyBombThrower.State.Notice);
            }
            if (controller.TryGetComponent(out EnemyRobe robe))
            {
                robe.targetPlayer = player;
                robe.UpdateState(EnemyRobe.State.TargetPlayer);
            }
            if (controller.TryGetComponent(out EnemySlowMouth mouth))
            {
                mouth.StandInSetTarget(player);
                mouth.UpdateState(EnemySlowMouth.State.GoToPlayer);
            }
        }
    }
}
