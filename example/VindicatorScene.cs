/*
 * Lets a Vindicator attack a player raised to 250 health for 240 frames, then kills it. After a
 * 0.3 s chase the scene logs its speed, animator state and distance. The loop then logs each drop
 * in health with the shove and the tumble state.
 */
using Bundle;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        // A Vindicator 6 m from a sturdy player chases it down and swings its 3-hit combo, then dies.
        static partial void Vindicator()
        {
            PlayerAvatar player = GameHost.BuildLevel();
            // The chained assignment sets max and current health to 250 together, leaving room for
            // several hits in one run.
            player.playerHealth.maxHealth = player.playerHealth.health = 250;
            EnemyParent parent = GameHost.Spawn(BundleAssets.Vindicator, new Vector3(0f, 0f, 6f));
            GameObject controller = parent.Enemy.gameObject;
            var nav = controller.GetComponent<EnemyNavMeshAgent>();
            var health = controller.GetComponent<EnemyHealth>();
            var model = controller.GetComponentInChildren<Animator>();
            Debug.Log($"[Example] Vindicator spawned: health {health.healthCurrent}/{health.health}, walk {nav.Agent.speed:F1} m/s");

            GameHost.SetOnPlayer(parent, player);
            EngineLoop.RunSeconds(0.3f);
            Debug.Log($"[Example] chasing at {nav.Agent.speed:F1} m/s ({model.currentStateName}), " +
                      $"{Vector3.Distance(controller.transform.position, player.transform.position):F1} m from the player");

            int last = player.playerHealth.health;
            // Counts frames, not seconds, so the time covered depends on the frame step.
            for (int i = 0; i < 240; i++)
            {
                EngineLoop.RunFrame();
                int now = player.playerHealth.health;
                if (now == last) continue;
                Debug.Log($"[Example] t={Time.time:F2} hit for {last - now} (player {now}), " +
                          $"shove {player.lastImpulse.magnitude:F0} m/s, knocked down {player.tumble.isTumbling}");
                last = now;
                // Cleared after each hit, so the next log shows only the shove from the next hit.
                player.lastImpulse = Vector3.zero;
            }

            // Damage equal to current health kills in one call. The frame after it lets despawn
            // and state changes show before the final line.
            health.Hurt(health.healthCurrent, Vector3.forward);
            EngineLoop.RunFrame();
            Debug.Log($"[Example] Vindicator killed: spawned {parent.Spawned}, state {parent.Enemy.CurrentState}");
        }
    }
}
