// Stand-in for REPOLib's Enemies: RegisterEnemy puts a setup into EnemyDirector's three difficulty
// pools (now, and into every EnemyDirector that appears later); SpawnEnemy spawns a setup's objects.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static EnemySetup RegisterEnemy(EnemySetup enemySetup)
        {
            if (enemySetup == null || Registered.Contains(enemySetup)) return enemySetup;
            Registered.Add(enemySetup);
            if (EnemyDirector.instance != null) StandInAddToPools(EnemyDirector.instance);
            return enemySetup;
        }

        // Stand-in only: adds every registered setup to the director's three pools (once each).
        // EnemyDirector's Awake calls it, as REPOLib adds its enemies when the director starts.
        public static void StandInAddToPools(EnemyDirector director)
        {
            foreach (List<EnemySetup> pool in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
                foreach (EnemySetup setup in Registered)
                    if (pool != null && !pool.Contains(setup)) pool.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = false)
        {
            EnemyDirector director = EnemyDirector.instance;
            if (enemySetup == null || enemySetup.spawnObjects == null || director == null)
            {
                Debug.LogError("Failed to spawn enemy: " + (director == null ? "no EnemyDirector in the level." : "the setup has no spawn objects."));
                return null;
            }
            var spawned = new List<EnemyParent>();
            foreach (PrefabRef prefabRef in enemySetup.spawnObjects)
            {
                if (prefabRef == null || prefabRef.Prefab == null) continue;
                GameObject go = Object.Instantiate(prefabRef.Prefab, position, rotation);
                EnemyParent parent = go.GetComponentInChildren<EnemyParent>(true);
                if (parent == null) continue;
                director.enemiesSpawned.Add(parent);
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}
