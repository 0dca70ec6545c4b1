// Stand-in for the game's EnemyParent: the root of a spawned enemy. It spawns the enemy at its first
// frame (Start) and despawns it by switching its Enable object off; Spawn brings it back.
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public GameObject EnableObject; // the child that carries the enemy; off while despawned
    public bool Spawned;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
        if (EnableObject == null && Enemy != null)
        {
            Transform t = Enemy.transform;
            while (t.parent != null && t.parent != transform) t = t.parent;
            EnableObject = t == transform ? null : t.gameObject;
        }
    }

    private void Start()
    {
        if (!Spawned) Spawn();
    }

    // Turns the enemy on with full health; the species' spawn hook runs.
    public void Spawn()
    {
        if (Spawned) return;
        Spawned = true;
        if (EnableObject != null) EnableObject.SetActive(true);
        if (Enemy == null) return;
        Enemy.CurrentState = EnemyState.Roaming;
        if (Enemy.Health != null) Enemy.Health.OnSpawn();
        var mouth = Enemy.GetComponent<EnemySlowMouth>();
        if (mouth != null) mouth.OnSpawn();
    }

    // Takes the enemy out of the level (once; a despawned enemy stays in EnemyDirector.enemiesSpawned).
    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        if (Enemy != null) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null) EnableObject.SetActive(false);
    }
}
