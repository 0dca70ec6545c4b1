// Stand-in for the game's EnemyDirector: the level's enemy pools by difficulty, the setups AmountSetup
// picks from them for the level (enemyList), and every enemy spawned (enemiesSpawned).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    // How many setups AmountSetup draws from each pool (stand-in only; distinct within a pool).
    public int amountDifficulty1 = 1;
    public int amountDifficulty2 = 1;
    public int amountDifficulty3 = 1;

    private void Awake()
    {
        instance = this;
        // REPOLib adds the enemies registered with it when the director starts.
        REPOLib.Modules.Enemies.StandInAddToPools(this);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Picks the level's enemies: a random draw from each pool into enemyList, each setup once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        Draw(enemiesDifficulty1, amountDifficulty1);
        Draw(enemiesDifficulty2, amountDifficulty2);
        Draw(enemiesDifficulty3, amountDifficulty3);
    }

    private void Draw(List<EnemySetup> pool, int amount)
    {
        var left = new List<EnemySetup>();
        foreach (EnemySetup setup in pool) if (setup != null && !enemyList.Contains(setup)) left.Add(setup);
        for (int i = 0; i < amount && left.Count > 0; i++)
        {
            int pick = Random.Range(0, left.Count);
            enemyList.Add(left[pick]);
            left.RemoveAt(pick);
        }
    }

    // Stand-in only: the level generator's part. Spawns every picked setup's objects, the n-th setup at
    // points[n % points.Length], and returns the spawned enemies (also in enemiesSpawned).
    public List<EnemyParent> StandInSpawnPicked(params Vector3[] points)
    {
        var spawned = new List<EnemyParent>();
        for (int n = 0; n < enemyList.Count && points.Length > 0; n++)
            foreach (PrefabRef prefabRef in enemyList[n].spawnObjects)
            {
                if (prefabRef == null || prefabRef.Prefab == null) continue;
                GameObject go = Instantiate(prefabRef.Prefab, points[n % points.Length], Quaternion.identity);
                EnemyParent parent = go.GetComponentInChildren<EnemyParent>(true);
                if (parent == null) continue;
                enemiesSpawned.Add(parent);
                spawned.Add(parent);
            }
        return spawned;
    }
}
