/*
 * Checks the totem revive item and a plain revive drone on a level whose only player has been
 * killed. Each test starts from a dead player made by DeadPlayer, places an item beside the death
 * head with Drop, then steps the engine with RunUntilRevived or EngineLoop.RunSeconds and checks
 * health, timing, sounds, particles, log lines and destruction. EngineLoop.exceptions is cleared
 * whenever a level is built and must be empty at the end. Sound.Played and the captured log lines
 * keep growing across calls, so most checks count only what comes after a snapshot.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Bundle;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Illagers.Tests
{
    public class TotemTests
    {
        // A level whose only player is dead; returns the player.
        private static PlayerAvatar DeadPlayer(int levelsCompleted = 0)
        {
            // The property is read only for its side effect; its value is discarded.
            _ = Loaded.Plugin;
            PlayerAvatar player = GameHost.BuildLevel(levelsCompleted);
            // Clearing after the build means only exceptions thrown from here on count against
            // each test's final Assert.Empty.
            EngineLoop.exceptions.Clear();
            // Damage equal to the current health takes it to zero, so deadSet must already be true
            // on the next line.
            player.playerHealth.Hurt(player.playerHealth.health, -1);
            Assert.True(player.deadSet);
            return player;
        }

        /// <summary>
        /// The copy is placed `metres` along x and 0.5 m above the death head, so the test controls
        /// how far it is from the head.
        /// </summary>
        private static GameObject Drop(GameObject prefab, PlayerAvatar player, float metres) =>
            Object.Instantiate(prefab, player.playerDeathHead.transform.position + new Vector3(metres, 0.5f, 0f), Quaternion.identity);

        // Seconds of frames until the player is revived (past `max`: returns max).
        private static float RunUntilRevived(PlayerAvatar player, float max)
        {
            // Time.time is game time advanced by RunFrame, so the result measures the revive delay
            // in simulated seconds.
            float start = Time.time;
            while (player.deadSet && Time.time - start < max) EngineLoop.RunFrame();
            // The check comes before each frame, so the result can pass `max` by up to one frame's
            // step.
            return Time.time - start;
        }

        /// <summary>
        /// Counts every captured log line so far that contains `part`; tests compare it with an
        /// earlier count or with a fixed total.
        /// </summary>
        private static int Lines(string part) => ManualLogSource.StandInLines.Count(l => l.Contains(part));

        [Fact]
        public void HostPathTotemRevivesFromAfarHealsByMoonAndLeavesAfterItsExit()
        {
            PlayerAvatar player = DeadPlayer(10); // moon level 2: 40 %
            GameObject totem = Drop(BundleAssets.Totem, player, 8f); // past the vanilla 6 m
            // The window brackets a 2.5 s charge, half the plain drone's 5 s in the test below.
            Assert.InRange(RunUntilRevived(player, 10f), 2.45f, 2.6f);
            Assert.False(player.deadSet);
            // The revive sets health to 40, not the stock 49; the log line records both values.
            Assert.Equal(40, player.playerHealth.health);
            Assert.Contains(ManualLogSource.StandInLines, l => l.Contains("[Totem] 复活回血：原版 49 → 40"));
            player.playerHealth.HealOther(49); // the latch went with the revive
            // 40 + 49 = 89, so this heal is applied in full.
            Assert.Equal(89, player.playerHealth.health);
            // The totem survives the revive itself and is gone within the next 0.6 s of its exit.
            Assert.True(totem != null);
            EngineLoop.RunSeconds(0.6f);
            Assert.True(totem == null);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void SearchRadiusIsScaledClampedToOneMetreOrKeptVanillaForABadMultiplier()
        {
            PlayerAvatar player = DeadPlayer();
            Vector3 head = player.playerDeathHead.transform.position;
            // The totem starts on the head; Reaches moves it away along x.
            GameObject go = Object.Instantiate(BundleAssets.Totem, head, Quaternion.identity);
            var item = go.GetComponent<ItemReviveItem>();
            var totem = go.GetComponent<TotemOfUndying>();
            // The radius `item` searches with `radius`: the head is placed just inside and just outside.
            bool Reaches(ItemReviveItem drone, float radius, float metres)
            {
                drone.transform.position = head + new Vector3(metres, 0f, 0f);
                // Passes only when this player is the one FindClosestDeadPlayer returns for the
                // given radius.
                return drone.FindClosestDeadPlayer(radius) == player;
            }
            void AssertRadius(ItemReviveItem drone, float radius, float expected)
            {
                // A probe 0.05 m inside and 0.05 m outside pins the effective radius to within 0.1
                // m.
                Assert.True(Reaches(drone, radius, expected - 0.05f));
                Assert.False(Reaches(drone, radius, expected + 0.05f));
            }

            totem.RangeMultiplier = 5f;
            // 3 m × 5 gives 15 m.
            AssertRadius(item, 3f, 15f);
            totem.RangeMultiplier = 0.1f;
            // 3 m × 0.1 gives 0.3 m, which is raised to the 1 m floor.
            AssertRadius(item, 3f, 1f);
            foreach (float bad in new[] { 0f, float.NaN, float.PositiveInfinity })
            {
                totem.RangeMultiplier = bad;
                // Zero, NaN and infinity all fall back to the unscaled 3 m.
                AssertRadius(item, 3f, 3f);
            }
            // The three bad values together leave exactly one warning line in the log.
            Assert.Equal(1, Lines("[Totem] TotemOfUndying.RangeMultiplier 取值非法"));
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void ReviveSecondsBelowTheFloorChargeForTheFloorWithAWarning()
        {
            PlayerAvatar player = DeadPlayer();
            var prefabTotem = BundleAssets.Totem.GetComponent<TotemOfUndying>();
            int warnings = Lines("[Totem] ReviveSeconds=1 无效或低于下限");
            // The prefab is changed before Instantiate so the new copy takes 1 s; the finally puts
            // back 2.5 so other tests see the usual value.
            prefabTotem.ReviveSeconds = 1f;
            try { Drop(BundleAssets.Totem, player, 1f); }
            finally { prefabTotem.ReviveSeconds = 2.5f; }
            // Exactly one new warning was logged, which the count taken before Drop shows.
            Assert.Equal(warnings + 1, Lines("[Totem] ReviveSeconds=1 无效或低于下限"));
            // One frame finds the head, then the charge runs.
            Assert.InRange(RunUntilRevived(player, 10f), 2.5f, 2.55f);
            Assert.Empty(EngineLoop.exceptions);
        }

        // The plug-in's patches leave a plain revive drone as it is: 6 m reach, 5 s charge, its own effects, 49 health.
        [Fact]
        public void ThePlainDroneKeepsItsReachChargeEffectsHealAndExit()
        {
            PlayerAvatar player = DeadPlayer();
            // 7 m is past the plain drone's 6 m reach.
            GameObject go = Drop(BundleAssets.PlainReviveDrone, player, 7f);
            var plain = go.GetComponent<ItemReviveItem>();
            EngineLoop.RunSeconds(1f);
            // After 1 s the player is still dead, so the drone did not reach the head from there.
            Assert.True(player.deadSet);
            // Moving it to 1 m from the head puts the player in reach.
            go.transform.position = player.playerDeathHead.transform.position + new Vector3(1f, 0.5f, 0f);
            int sounds = Sound.Played.Count;
            Assert.InRange(RunUntilRevived(player, 10f), 5f, 5.05f);
            Assert.Equal(49, player.playerHealth.health);
            // The drone's own particle routine ran once and played its system once.
            Assert.Equal((1, 1), (plain.reviveParticlesRuns, plain.reviveParticles.playCount));
            // One of the drone's own revive clips is among the sounds played since the snapshot.
            Assert.Contains(Sound.Played.Skip(sounds), p => plain.soundRevive.Sounds.Contains(p.Clip));
            // The plain drone is gone as soon as the player is revived, with no exit delay.
            Assert.True(go == null);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void TotemIsMutedAndPlaysItsOwnEffectsAtTheHeadOrAtItself()
        {
            PlayerAvatar player = DeadPlayer();
            Vector3 head = player.playerDeathHead.transform.position;
            GameObject go = Drop(BundleAssets.Totem, player, 2f);
            var item = go.GetComponent<ItemReviveItem>();
            var hum = go.GetComponent<AudioSource>();
            Assert.Single(hum.played); // it played on awake and was stopped
            Assert.False(hum.isPlaying);
            // The stock charge and revive sound lists are emptied.
            Assert.Empty(item.soundCharge.Sounds);
            Assert.Empty(item.soundRevive.Sounds);

            int sounds = Sound.Played.Count;
            RunUntilRevived(player, 5f);
            // Neither the stock particle routine nor its particle system ran.
            Assert.Equal(0, item.reviveParticlesRuns);
            Assert.Equal(0, item.reviveParticles.playCount);
            var played = Sound.Played.Skip(sounds).ToList();
            Assert.Single(played);
            Assert.Contains(played[0].Clip, go.GetComponent<TotemOfUndying>().ReviveSounds);
            // Exactly one sound played: a clip from the totem's ReviveSounds, placed at the
            // revived head.
            Assert.Equal(head, played[0].Position);
            // Single requires exactly one such root-level burst, and it must have played once at
            // the head.
            var burst = Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name.StartsWith("Totem Revive Particles") && p.transform.parent == null);
            Assert.Equal(1, burst.playCount);
            Assert.Equal(head, burst.transform.position);

            // With no revived player the effects play at the totem itself.
            GameObject spare = Drop(BundleAssets.Totem, player, 20f);
            sounds = Sound.Played.Count;
            // The private RPC is called directly with a default PhotonMessageInfo so the effects
            // run with no revived player.
            typeof(ItemReviveItem).GetMethod("ReviveParticlesRPC", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(spare.GetComponent<ItemReviveItem>(), new object[] { default(PhotonMessageInfo) });
            Assert.Equal(spare.transform.position, Sound.Played[sounds].Position);
            // Even without a revive the RPC starts the exit, and the totem is gone within 0.6 s.
            EngineLoop.RunSeconds(0.6f);
            Assert.True(spare == null);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void TotemSpinsShrinksAndIsDestroyedOnlyAfterItsExitOrAtOnceWithoutModel()
        {
            PlayerAvatar player = DeadPlayer();
            GameObject go = Drop(BundleAssets.Totem, player, 1f);
            // This child is the model that the exit spins and shrinks.
            Transform model = go.transform.Find("Enable/Mesh and Colliders/Mesh/reviver");
            var grab = go.GetComponent<PhysGrabObject>();
            RunUntilRevived(player, 5f);
            // 0.2 s into the exit the totem is still there, can't be grabbed, has shrunk to 5–10 %
            // and has turned more than 10°.
            EngineLoop.RunSeconds(0.2f);
            Assert.True(go != null);
            Assert.True(grab.grabDisabled);
            Assert.InRange(model.localScale.x, 0.05f, 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.identity, model.localRotation) > 10f);
            go.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true, false); // held back by the exit
            // After a further 0.2 s it still exists, and after 0.15 s more it is gone, so the exit
            // ends between 0.4 and 0.55 s.
            EngineLoop.RunSeconds(0.2f);
            Assert.True(go != null);
            EngineLoop.RunSeconds(0.15f);
            Assert.True(go == null);

            // Without its model the totem goes at once.
            player.playerHealth.Hurt(player.playerHealth.health, -1);
            GameObject bare = Drop(BundleAssets.Totem, player, 1f);
            // The model is removed before the revive, so there is nothing to shrink.
            Object.DestroyImmediate(bare.transform.Find("Enable/Mesh and Colliders/Mesh/reviver").gameObject);
            RunUntilRevived(player, 5f);
            // The totem goes in the revive frames, and a line is logged saying the target could
            // not be found.
            Assert.True(bare == null);
            Assert.Contains(ManualLogSource.StandInLines, l => l.Contains("[Totem] 找不到退场缩放目标"));
            Assert.Empty(EngineLoop.exceptions);
        }
    }
}
