// Stand-in for the game's HurtCollider: an enemy's melee hit box (a trigger collider beside it). While
// it is enabled and active it hurts a player inside it, once per cooldown.
using System.Collections.Generic;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.5f;

    private readonly Dictionary<PlayerAvatar, float> lastHit = new Dictionary<PlayerAvatar, float>();

    private void OnTriggerEnter(Collider other) => OnTriggerStay(other);

    private void OnTriggerStay(Collider other)
    {
        if (!enabled || other == null) return;
        var player = other.GetComponentInParent<PlayerAvatar>();
        if (player == null || player.deadSet || player.playerHealth == null) return;
        if (lastHit.TryGetValue(player, out float at) && Time.time - at < playerDamageCooldown) return;
        lastHit[player] = Time.time;
        var parent = GetComponentInParent<EnemyParent>();
        int enemyIndex = parent != null ? SemiFunc.EnemyGetIndex(parent.Enemy) : -1;
        player.playerHealth.HurtOther(playerDamage, transform.position, true, enemyIndex, false);
    }
}
