/*
 * Watches a Pillager and a plain bomb thrower side by side for 11 s of game time and logs only
 * what changes. Both are spawned 10 m from the player, one on each horizontal axis, and set on the
 * same player. Nothing in the loop drives them. Each frame it compares the two bomb-thrower
 * states, the Pillager's weapon phase, the arrows in flight and the player's health with last
 * frame's values. It logs each difference with a timestamp and then updates the stored value.
 */
using Bundle;
using Illagers;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        // A Pillager 10 m from the player and a plain bomb thrower beside it: both notice the player and
        // take up their band; the Pillager reloads, draws and shoots arrows at it.
        static partial void Pillager()
        {
            PlayerAvatar player = GameHost.BuildLevel();
            EnemyParent pillager = GameHost.Spawn(BundleAssets.Pillager, new Vector3(0f, 0f, 10f));
            EnemyParent plain = GameHost.Spawn(BundleAssets.PlainBombThrower, new Vector3(10f, 0f, 0f));
            var bomb = pillager.Enemy.GetComponent<EnemyBombThrower>();
            var plainBomb = plain.Enemy.GetComponent<EnemyBombThrower>();
            var behaviour = pillager.Enemy.GetComponent<PillagerBehaviour>();
            var health = pillager.Enemy.GetComponent<EnemyHealth>();
            Debug.Log($"[Example] Pillager spawned: health {health.healthCurrent}/{health.health}; " +
                      $"plain bomb thrower health {plain.Enemy.GetComponent<EnemyHealth>().health}");

            GameHost.SetOnPlayer(pillager, player);
            GameHost.SetOnPlayer(plain, player);
            // Index 0 is the Pillager and 1 the plain thrower. The inner loop rebuilds the same
            // mapping in i.
            var states = new[] { bomb.currentState, plainBomb.currentState };
            PillagerWeaponPhase phase = behaviour.Phase;
            // Both are baselines from before the first frame, so nothing is logged until a value
            // actually moves.
            int arrows = 0, playerHealth = player.playerHealth.health;
            // The bound is game time, not a frame count: the loop ends once Time.time passes start
            // + 11 s, however many frames that takes.
            for (float end = Time.time + 11f; Time.time < end;)
            {
                // Read before the frame, so a true-to-false change during that frame is logged as
                // the throw.
                bool headOn = plainBomb.headGrown;
                EngineLoop.RunFrame();
                if (headOn && !plainBomb.headGrown) Debug.Log($"[Example] t={Time.time:F2} bomb thrower threw its head (Pillager's head on: {bomb.headGrown})");
                foreach (EnemyBombThrower b in new[] { bomb, plainBomb })
                {
                    int i = b == bomb ? 0 : 1;
                    if (b.currentState == states[i]) continue;
                    states[i] = b.currentState;
                    float distance = Vector3.Distance(b.transform.position, player.transform.position);
                    Debug.Log($"[Example] t={Time.time:F2} {(i == 0 ? "Pillager" : "bomb thrower")} -> {states[i]} at {distance:F1} m");
                }
                if (behaviour.Phase != phase) Debug.Log($"[Example] t={Time.time:F2} Pillager phase {phase = behaviour.Phase}");
                int flying = Object.FindObjectsOfType<PillagerArrowProjectile>().Length;
                // Only a rise in the count logs a shot. If one arrow disappears in the same frame
                // another appears, the count stays level and that shot is not logged.
                if (flying > arrows) Debug.Log($"[Example] t={Time.time:F2} arrow shot (shot #{behaviour.ShotSequence})");
                arrows = flying;
                if (player.playerHealth.health == playerHealth) continue;
                // The assignment inside the message updates the baseline, so each drop in health
                // is logged once.
                Debug.Log($"[Example] t={Time.time:F2} arrow hit the player for {playerHealth - player.playerHealth.health}: " +
                          $"health {playerHealth = player.playerHealth.health}, shove {player.lastImpulse.magnitude:F0} m/s");
            }
        }
    }
}
