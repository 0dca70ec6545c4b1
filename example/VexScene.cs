/*
 * Follows one Vex, spawned 3 m to the player's side, until it despawns or 30 s of game time pass.
 * Each frame compares the model's animator state, the player's health and the Vex's own health
 * with the last seen values. Entering Attack is logged as a swing. The scene never damages the
 * Vex, so any drop in its health is logged as self-decay. The closing line reports death, despawn
 * and how many ValuableObject instances exist.
 */
using Bundle;
using Illagers;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        // A Vex spawned from its setup 3 m from the player: it flies in, swings, decays from 20 s and despawns.
        static partial void Vex()
        {
            PlayerAvatar player = GameHost.BuildLevel();
            EnemyParent vex = GameHost.Spawn(BundleAssets.Vex, new Vector3(3f, 0f, 0f));
            var mouth = vex.Enemy.GetComponent<EnemySlowMouth>();
            var health = vex.Enemy.GetComponent<EnemyHealth>();
            Animator model = vex.Enemy.GetComponent<VexVisuals>().ModelAnimator;
            VexSay($"spawned 3 m away: health {health.healthCurrent}/{health.health}, spawnValuable {health.spawnValuable}");

            GameHost.SetOnPlayer(vex);
            float born = Time.time;
            int playerHealth = player.playerHealth.health, vexHealth = health.healthCurrent;
            string anim = model.currentStateName;
            while (vex.Spawned && Time.time - born < 30f)
            {
                EngineLoop.RunFrame();
                float t = Time.time - born;
                // The assignment inside the condition records every state change, but only a
                // change into Attack is logged.
                if (model.currentStateName != anim && (anim = model.currentStateName) == "Attack")
                    VexSay($"t={t:F2}s swing ({mouth.currentState}): model plays Attack");
                if (player.playerHealth.health != playerHealth)
                    VexSay($"t={t:F2}s player hit: {playerHealth} -> {playerHealth = player.playerHealth.health}");
                if (health.healthCurrent != vexHealth)
                    VexSay($"t={t:F2}s Vex self-decay: {vexHealth} -> {vexHealth = health.healthCurrent}");
            }
            VexSay($"t={Time.time - born:F2}s dead {health.dead}, parent despawned {!vex.Spawned}, " +
                   $"valuables dropped {Object.FindObjectsOfType<ValuableObject>().Length}");
        }

        /// <summary>
        /// Every line carries the same prefix, so the Vex's output can be picked out from the rest.
        /// </summary>
        private static void VexSay(string line) => System.Console.WriteLine("[Example] [Vex] " + line);
    }
}
