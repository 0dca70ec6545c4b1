/*
 * Kills the player on level 10, places a totem 8 m from the death head, and follows the revive
 * until the totem is gone. Frames run until deadSet clears or 10 s pass. The scene then prints the
 * revive delay, restored health, moon level, newest sound, vanilla revive counter and grab state.
 * A second phase samples the model's scale 0.25 s after the revive. It then runs frames until the
 * totem is destroyed or 3 s pass.
 */
using System;
using Bundle;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static partial class Scenes
    {
        // The player dies on the tenth level (moon level 2); a Totem of Undying dropped 8 m from the death
        // head (past the vanilla 6 m) charges, revives and heals by the moon, then spins out and is destroyed.
        static partial void Totem()
        {
            PlayerAvatar player = GameHost.BuildLevel(10);
            player.playerHealth.Hurt(player.playerHealth.health, -1);
            Vector3 head = player.playerDeathHead.transform.position;
            GameObject totem = Object.Instantiate(BundleAssets.Totem, head + new Vector3(8f, 0.5f, 0f), Quaternion.identity);
            // Found by a fixed child path. Transform.Find gives null if that hierarchy is renamed,
            // and the later scale read then fails.
            Transform model = totem.transform.Find("Enable/Mesh and Colliders/Mesh/reviver");
            // The count is remembered so that only a sound played after this point is reported.
            int sounds = Sound.Played.Count;
            Console.WriteLine($"[Example] Totem: player {player.playerName} died; a totem lies 8 m from the death head.");

            float dropped = Time.time;
            while (player.deadSet && Time.time - dropped < 10f) EngineLoop.RunFrame();
            Console.WriteLine($"[Example] Totem: revived after {Time.time - dropped:F2} s, health {player.playerHealth.health}/{player.playerHealth.maxHealth}" +
                              $" (moon level {RunManager.instance.CalculateMoonLevel(10)}).");
            // ^1 is the newest entry. With no entry added since the kill, the report is "none".
            string clip = Sound.Played.Count > sounds ? $"{Sound.Played[^1].Clip.name} at {Sound.Played[^1].Position}" : "none";
            Console.WriteLine($"[Example] Totem: sound {clip} (head at {head}); vanilla revive effect ran {totem.GetComponent<ItemReviveItem>().reviveParticlesRuns} times;" +
                              $" grab disabled {totem.GetComponent<PhysGrabObject>().grabDisabled}.");

            float revived = Time.time;
            EngineLoop.RunSeconds(0.25f);
            Console.WriteLine($"[Example] Totem: 0.25 s into the exit the model is at scale {model.localScale.x:F3} (from 0.150).");
            while (totem != null && Time.time - revived < 3f) EngineLoop.RunFrame();
            Console.WriteLine($"[Example] Totem: exit animation done, totem {(totem == null ? "destroyed" : "still there")} {Time.time - revived:F2} s after the revive.");
        }
    }
}
