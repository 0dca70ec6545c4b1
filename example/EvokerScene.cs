/*
 * Runs one scripted Evoker encounter on a fresh level and prints a line at each milestone. The
 * Evoker is spawned 6 m ahead and set on the player. Fixed time slices from EngineLoop.RunSeconds
 * then step it through each phase. After 1.05 s the notice state is printed. The attack state is
 * then forced on its EnemyBombThrower, and the cast model and the Vex count are read 0.5 s and 1.1
 * s into the cast. After a further 2.6 s the fangs are counted, and after 2.3 s more the player's
 * health is read. Last, the Evoker is killed and, one frame later, the scene looks for a dropped
 * totem.
 */
using System;
using System.Linq;
using Bundle;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        // An Evoker 6 m from the player: notice, a summon of three Vexes, then a line of fangs toward the player.
        static partial void Evoker()
        {
            PlayerAvatar player = GameHost.BuildLevel();
            EnemyParent evoker = GameHost.Spawn(BundleAssets.Evoker, new Vector3(0f, 0f, 6f));
            var bomb = evoker.Enemy.GetComponent<EnemyBombThrower>();
            EnemyHealth health = evoker.Enemy.Health;
            Console.WriteLine($"[Example] Evoker spawned with {health.healthCurrent}/{health.health} health.");

            GameHost.SetOnPlayer(evoker);
            EngineLoop.RunSeconds(1.05f);
            Console.WriteLine($"[Example] Evoker notice over after 1 s: state {bomb.currentState}.");

            // The game's AI turns to the attack once the notice is over.
            bomb.UpdateState(EnemyBombThrower.State.Attack);
            // The model reference is taken before casting starts, so the later line reads the same
            // object's activeSelf and animator state.
            var castModel = evoker.GetComponentInChildren<Illagers.EvokerVisuals>().CastModel;
            EngineLoop.RunSeconds(0.5f);
            Console.WriteLine($"[Example] Evoker casting: cast model shown {castModel.activeSelf}, " +
                              $"animator in {castModel.GetComponent<Animator>().currentStateName}.");
            EngineLoop.RunSeconds(0.6f);
            // Every enemy in the director's list other than the caster is counted as a Vex, so
            // enemies spawned by anything else would be counted too.
            int vexes = GameHost.Director.enemiesSpawned.Count(p => p != evoker);
            Console.WriteLine($"[Example] Evoker summoned {vexes} Vexes ({GameHost.Director.enemiesSpawned.Count} enemies spawned).");

            EngineLoop.RunSeconds(2.6f);
            int fangs = UnityEngine.Object.FindObjectsOfType<Illagers.EvokerFang>().Length;
            Console.WriteLine($"[Example] Evoker cast fangs: {fangs} fangs in the ground.");
            EngineLoop.RunSeconds(2.3f);
            Console.WriteLine($"[Example] Player health after the fangs: {player.playerHealth.health}; " +
                              $"fangs left {UnityEngine.Object.FindObjectsOfType<Illagers.EvokerFang>().Length}.");

            // Hurting for exactly the current health empties it in one call. The single frame
            // after it lets the death handling run before the totem lookup.
            health.Hurt(health.healthCurrent, Vector3.forward);
            EngineLoop.RunFrame();
            bool totem = UnityEngine.Object.FindObjectsOfType<Illagers.TotemOfUndying>().Length > 0;
            Console.WriteLine($"[Example] Evoker died (despawned {!evoker.Spawned}); totem dropped: {totem} (TotemDropChance, 20 % by default).");
        }
    }
}
