// Stand-in for the game's EnemyStateStunned: the stun timer; while it runs the enemy is stunned
// (Enemy.IsStunned) and its brain pauses. The host stuns an enemy by writing stunTimer.
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    private void Update()
    {
        if (stunTimer > 0f) stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
    }
}
