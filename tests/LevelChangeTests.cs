/*
 * Checks that a scene unload clears everything that belongs to one level: live arrows and fangs
 * are destroyed, every level cache is emptied, and shot and fang packets from the old level are
 * accepted again in a fresh level that reuses the same ids. A second test checks that warnings
 * logged only once per level for malformed packets can log again after an unload. Both tests read
 * Loaded.Plugin and unload once first, so state left by earlier tests doesn't count. The Event
 * helper reads each network class's private static NetworkedEvent by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Example;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace Illagers.Tests
{
    public class LevelChangeTests
    {
        [Fact]
        public void SceneUnloadDestroysArrowsAndFangsAndClearsTheLevel()
        {
            _ = Loaded.Plugin;
            EngineLoop.UnloadScene();
            // Only events raised after this count are replayed later, so packets from earlier
            // tests in the shared list are skipped.
            int raised = NetworkedEvent.StandInRaised.Count;
            Scenes.LevelWithArrowAndFang();
            Assert.Equal(1, Scenes.LevelLive<PillagerArrowProjectile>());
            Assert.True(Scenes.LevelLive<EvokerFang>() > 0);
            // Each level cache must hold something while the arrow and fang live; the cache key is
            // the failure message.
            Assert.All(Scenes.LevelCaches(), c => Assert.True(c.Value > 0, c.Key));

            EngineLoop.UnloadScene();
            // The caches are empty at the unload itself, but the arrow and fang objects only go
            // after a frame, since Unity destroys objects at the end of the frame.
            Assert.All(Scenes.LevelCaches(), c => Assert.Equal(0, c.Value));
            EngineLoop.RunFrame();
            Assert.Equal(0, Scenes.LevelLive<PillagerArrowProjectile>());
            Assert.Equal(0, Scenes.LevelLive<EvokerFang>());

            // The next level has the same view ids, spawn generations and shot numbers (the game reuses them):
            // the old level's first shot and fang batch are taken again.
            var old = NetworkedEvent.StandInRaised.Skip(raised).ToList();
            // The payload is kept exactly as it was raised, so the new level receives an identical
            // packet.
            object shot = old.First(e => e.Code == Event(typeof(PillagerNetwork), "_shotEvent").EventCode).CustomData;
            object batch = old.First(e => e.Code == Event(typeof(EvokerNetwork), "_fangEvent").EventCode).CustomData;
            GameHost.BuildLevel();
            // Sent with the local player's actor number, so the packet passes the sender check.
            Event(typeof(PillagerNetwork), "_shotEvent").Deliver(shot, PhotonNetwork.LocalPlayer.ActorNumber);
            Event(typeof(EvokerNetwork), "_fangEvent").Deliver(batch, PhotonNetwork.LocalPlayer.ActorNumber);
            Assert.Equal(1, Scenes.LevelLive<PillagerArrowProjectile>());
            // Field 5 of the fang batch is the number of fangs it spawns, so every fang must come
            // back.
            Assert.Equal((int)((object[])batch)[5], Scenes.LevelLive<EvokerFang>());
            EngineLoop.UnloadScene();
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void OnceOnlyWarningsLogAgainAfterTheUnload()
        {
            _ = Loaded.Plugin;
            EngineLoop.UnloadScene();
            GameHost.BuildLevel();
            // Sends each event a packet with too few fields and counts the warning lines this
            // adds.
            int Warnings()
            {
                int before = ManualLogSource.StandInLines.Count;
                Event(typeof(PillagerNetwork), "_shotEvent").Deliver(new object[] { 0, 1 }, 1);
                Event(typeof(EvokerNetwork), "_fangEvent").Deliver(new object[] { 0 }, 1);
                return ManualLogSource.StandInLines.Skip(before).Count(l => l.StartsWith("[Warning") && l.Contains("丢弃字段数不符"));
            }
            // One warning per event, 2 in all; the second call adds none because each warning logs
            // once per level.
            Assert.Equal(2, Warnings());
            Assert.Equal(0, Warnings());
            EngineLoop.UnloadScene();
            // After the unload both warnings log again.
            Assert.Equal(2, Warnings());
            EngineLoop.UnloadScene();
        }

        /// <summary>
        /// GetValue(null) works because the field is static; the cast fails if the field isn't a
        /// NetworkedEvent.
        /// </summary>
        static NetworkedEvent Event(Type network, string field) =>
            (NetworkedEvent)network.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }
}
