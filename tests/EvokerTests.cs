/*
 * Drives a spawned Evoker through the game's bomb-thrower state machine and checks its spell
 * timing, fang batches, damage, drops, visuals and network checks. Level builds a fresh level with
 * the Evoker, Attack forces the attack state, and frames advance through EngineLoop. Fang casts
 * are read back as events in NetworkedEvent.StandInRaised and decoded by the payload layout that
 * Batch builds. Config values a test changes are restored in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Bundle;
using Example;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace Illagers.Tests
{
    public class EvokerTests
    {
        /// <summary>
        /// Reads the private static event field by reflection. GetField returns null when the field
        /// is absent, so a renamed field fails every fang test with a NullReferenceException.
        /// </summary>
        private static NetworkedEvent FangEvent => (NetworkedEvent)typeof(EvokerNetwork)
            .GetField("_fangEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static EnemyParent Level(float z, out PlayerAvatar player)
        {
            _ = Loaded.Plugin;
            player = GameHost.BuildLevel();
            // Clearing here drops exceptions left by earlier tests, so final checks see only this
            // level's.
            EngineLoop.exceptions.Clear();
            return GameHost.Spawn(BundleAssets.Evoker, new Vector3(0f, 0f, z));
        }

        private static EnemyBombThrower Bomb(EnemyParent p) => p.Enemy.GetComponent<EnemyBombThrower>();

        // The game's AI fights from Attack.
        private static EnemyBombThrower Attack(EnemyParent evoker)
        {
            GameHost.SetOnPlayer(evoker);
            Bomb(evoker).UpdateState(EnemyBombThrower.State.Attack);
            return Bomb(evoker);
        }

        /// <summary>
        /// Returns only fang events raised after index from, so a test records StandInRaised.Count
        /// before acting and inspects what followed.
        /// </summary>
        private static List<object[]> Batches(int from) => NetworkedEvent.StandInRaised.Skip(from)
            .Where(e => e.Code == FangEvent.EventCode).Select(e => (object[])e.CustomData).ToList();

        /// <summary>
        /// The payload has six header values, with the fang count at index 5, then five values per
        /// fang: delay, x, y, z and a trailing float. Fang i's point therefore sits at 7 + 5i to 9
        /// + 5i; fang 2, for example, has its point at 17 to 19 and its delay at 16.
        /// </summary>
        private static Vector3 FangAt(object[] p, int i) => new Vector3((float)p[7 + i * 5], (float)p[8 + i * 5], (float)p[9 + i * 5]);

        private static int Vexes() => GameHost.Director.enemiesSpawned.Count(p => p.Enemy.GetComponent<VexBehaviour>() != null);

        private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.001f, $"{want} != {got}");

        private static int Fangs() => Object.FindObjectsOfType<EvokerFang>().Length;

        /// <summary>
        /// The test waits 1.05 s, just past the one-second notice, before forcing Attack.
        /// enemiesSpawned[0] is the Evoker, so vex i must stand at index i + 1 on summon point i.
        /// The single line of 16 fangs takes the player from 100 to 50, and every fang has
        /// despawned by the end.
        /// </summary>
        [Fact]
        public void HostPathSummonsThreeVexesThenCastsALineOfFangsAtThePlayer()
        {
            EnemyParent evoker = Level(6f, out PlayerAvatar player);
            Assert.Equal(250, evoker.Enemy.Health.healthCurrent);
            GameHost.SetOnPlayer(evoker);
            EngineLoop.RunSeconds(1.05f);
            Bomb(evoker).UpdateState(EnemyBombThrower.State.Attack);
            EngineLoop.RunSeconds(1.1f);
            Transform[] points = evoker.GetComponentInChildren<EvokerBehaviour>().SummonPoints;
            Assert.Equal(3, Vexes());
            for (int i = 0; i < 3; i++) Near(points[i].position, GameHost.Director.enemiesSpawned[i + 1].transform.position);
            int raised = NetworkedEvent.StandInRaised.Count;
            EngineLoop.RunSeconds(2.6f);
            Assert.Equal(16, (int)Assert.Single(Batches(raised))[5]);
            EngineLoop.RunSeconds(2.3f);
            Assert.Equal(50, player.playerHealth.health);
            Assert.Equal(0, Fangs());
            Assert.Empty(EngineLoop.exceptions);
        }

        /// <summary>
        /// Besides the notice timing, the hurt event must play no sound even with a clip assigned.
        /// Neither melee nor attack logic may start, and a hurt hit on the head leaves its state
        /// unchanged.
        /// </summary>
        [Fact]
        public void NoticeIsOneSecondAndVanillaAttacksAreOff()
        {
            EnemyParent parent = Level(1.5f, out _);
            EnemyBombThrower bomb = Bomb(parent);
            GameHost.SetOnPlayer(parent);
            EngineLoop.RunSeconds(1.05f);
            Assert.NotEqual(EnemyBombThrower.State.Notice, bomb.currentState);

            bomb.anim.soundHurt = BundleKit.Sound("hurt");
            int sounds = Sound.Played.Count;
            bomb.anim.EventHurt();
            Assert.Equal(sounds, Sound.Played.Count);
            EnemyBombThrowerHead.State head = bomb.head.currentState;
            Assert.False(bomb.MeleeSetLogic() || bomb.AttackSetLogic());
            bomb.head.OnHurtColliderHit();
            Assert.Equal(head, bomb.head.currentState);

            // Headless, the torso breaks nothing and the head does not grow back.
            bomb.headGrown = false;
            // A grabbable crate one metre above the torso must take no heavy break in five seconds
            // while the head stays missing.
            var crate = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            crate.transform.position = bomb.transform.position + Vector3.up;
            crate.AddComponent<BoxCollider>();
            var breaks = crate.AddComponent<PhysGrabObjectImpactDetector>();
            crate.AddComponent<PhysGrabObject>();
            EngineLoop.RunSeconds(5.1f);
            Assert.Equal(0, breaks.heavyBreaks);
            Assert.False(bomb.headGrown);
        }

        [Theory]
        [InlineData(9f, 5f, "S10 F35 F110 S135 F185")] // tenths of a second; cooldowns counted from each release
        [InlineData(0f, 0f, "S10 F35 S60 F85")]            // both ready: the earlier ready one
        public void FirstCastSummonsThenEachSpellAfterItsCooldown(float summonCd, float fangCd, string expected)
        {
            EnemyParent evoker = Level(5f, out PlayerAvatar player);
            player.playerHealth.health = 1000; // outlives the fangs
            IllagerConfig.EvokerSummonCooldown.Value = summonCd;
            IllagerConfig.EvokerFangCooldown.Value = fangCd;
            try
            {
                int raised = NetworkedEvent.StandInRaised.Count, vexes = 0, batches = 0;
                var casts = new List<(char spell, float at)>();
                float start = Time.time;
                Attack(evoker);
                string[] want = expected.Split(' ');
                // At(i) turns token i into seconds, so "F35" gives 35 / 10 = 3.5. The loop runs
                // 0.3 s past the last expected cast, and each cast must land between 0.02 s before
                // and 0.1 s after its time.
                float At(int i) => int.Parse(want[i].Substring(1)) / 10f;
                while (Time.time - start < At(want.Length - 1) + 0.3f)
                {
                    EngineLoop.RunFrame();
                    // A summon is recorded when the vex count rises and a fang cast when one more
                    // batch appears, each stamped with the time since start.
                    if (Vexes() > vexes) { vexes = Vexes(); casts.Add(('S', Time.time - start)); }
                    if (Batches(raised).Count > batches) { batches++; casts.Add(('F', Time.time - start)); }
                }
                Assert.Equal(want.Select(w => w[0]), casts.Select(c => c.spell));
                for (int i = 0; i < want.Length; i++) Assert.InRange(casts[i].at, At(i) - 0.02f, At(i) + 0.1f);
            }
            finally
            {
                IllagerConfig.EvokerSummonCooldown.Value = 20f;
                IllagerConfig.EvokerFangCooldown.Value = 5f;
            }
        }

        /// <summary>
        /// Forcing BackAwayPlayer 0.3 s into the cast must neither move the Evoker nor restart its
        /// agent while the cast lasts.
        /// </summary>
        [Fact]
        public void CastHoldsTheAgentAndSkipsBackingAway()
        {
            EnemyParent evoker = Level(3.5f, out _);
            EnemyBombThrower bomb = Attack(evoker);
            EngineLoop.RunSeconds(0.3f);
            bomb.UpdateState(EnemyBombThrower.State.BackAwayPlayer);
            Vector3 at = bomb.transform.position;
            EngineLoop.RunSeconds(0.5f);
            Assert.True(evoker.Enemy.NavMeshAgent.Agent.isStopped);
            Near(at, bomb.transform.position);
            EngineLoop.RunSeconds(1.5f); // not attacking at its release: the cast is dropped, it backs away
            Assert.Equal(0, Vexes());
            Assert.True(bomb.transform.position.z > at.z + 0.5f);
        }

        /// <summary>
        /// With the player close, the 16 fangs form rings centred on the Evoker, all at floor
        /// height. Fangs 0 to 5 sit at 2 m and 6 to 15 at 3 m. Delays rise 0.05 s per fang from 0.5
        /// s, so fang 15 waits 1.25 s.
        /// </summary>
        [Fact]
        public void FangsGoInTwoRingsAroundTheEvokerWithinThreeMetres()
        {
            EnemyParent evoker = Level(2f, out _);
            Attack(evoker);
            int raised = NetworkedEvent.StandInRaised.Count;
            EngineLoop.RunSeconds(3.6f);
            object[] p = Assert.Single(Batches(raised));
            Assert.Equal(16, (int)p[5]);
            for (int i = 0; i < 16; i++)
            {
                Assert.Equal(0.5f + 0.05f * i, (float)p[6 + i * 5], 3);
                Assert.Equal(0f, FangAt(p, i).y, 3);
                Assert.Equal(i < 6 ? 2f : 3f, Vector3.Distance(FangAt(p, i), evoker.Enemy.transform.position), 3);
            }
        }

        [Fact]
        public void AFarTargetGetsALineOfFangsOnTheFloorSkippingPointsWithoutOne()
        {
            EnemyParent evoker = Level(6f, out _);
            // Removing the default floor leaves only the boxes below to stand fangs on, with no
            // ground between z -6 and -3.
            Object.DestroyImmediate(Object.FindObjectsOfType<BoxCollider>().First(c => c.name == "Floor").gameObject);
            Box(new Vector3(0f, -0.5f, 6f), new Vector3(4f, 1f, 8f)); // z 2..10 at 0
            Box(new Vector3(0f, 0f, -0.5f), new Vector3(4f, 1f, 5f)); // z -3..2 at 0.5
            Box(new Vector3(0f, -0.5f, -8f), new Vector3(4f, 1f, 4f)); // z -10..-6 at 0
            Box(new Vector3(0f, 1.5f, 6f - (1f + 2f * 14f / 15f)), new Vector3(0.2f, 3f, 0.2f)); // a post on point 2
            Attack(evoker);
            int raised = NetworkedEvent.StandInRaised.Count;
            EngineLoop.RunSeconds(3.6f);
            object[] p = Assert.Single(Batches(raised));
            // Line point k lies at z = 6 - (1 + 14k/15). Point 2, at about 3.13, is on the post.
            // Points 9 to 11, at about -3.4, -4.33 and -5.27, fall in the gap. Point 12, at -6.2,
            // lands on the far box, so 12 of the 16 points are kept.
            int[] kept = Enumerable.Range(0, 16).Where(i => i != 2 && (i < 9 || i > 11)).ToArray();
            Assert.Equal(kept.Length, (int)p[5]);
            for (int k = 0; k < kept.Length; k++)
            {
                float z = 6f - (1f + kept[k] * 14f / 15f); // 1 m to 15 m toward the player
                // Kept fangs fill consecutive slots but keep their original delay, so slot 2 holds
                // point 3 with 0.5 + 0.05 × 3 = 0.65 s.
                Assert.Equal(0.5f + 0.05f * kept[k], (float)p[6 + k * 5], 3);
                Near(new Vector3(0f, z < 2f && z > -3f ? 0.5f : 0f, z), FangAt(p, k));
            }
        }

        private static void Box(Vector3 at, Vector3 size)
        {
            var box = new GameObject("Ground").AddComponent<BoxCollider>();
            box.size = size;
            box.transform.position = at;
        }

        // A batch from `caster` as the master sends it: (delay, point) per fang.
        private static List<object> Batch(int caster, int level, params (float delay, Vector3 at)[] fangs)
        {
            var p = new List<object> { level, caster, 0, 1, 1, fangs.Length };
            foreach (var f in fangs) p.AddRange(new object[] { f.delay, f.at.x, f.at.y, f.at.z, 0f });
            return p;
        }

        [Theory]
        [InlineData("none", 2)]
        [InlineData("length", 0)]
        [InlineData("delay", 0)]
        [InlineData("level", 0)]
        [InlineData("sender", 0)]
        public void BatchesAreValidatedAndSpawnOnce(string fault, int fangs)
        {
            // The Evoker 40 m away only supplies the caster view id. Each fault spoils one thing:
            // a level of 1, a first delay of 10.5 s, an extra trailing value, or delivery as
            // sender 2 in an open two-player room. Every batch is delivered twice, so the clean
            // case must leave exactly two fangs, not four.
            int caster = Level(40f, out _).Enemy.PhotonView.ViewID;
            List<object> batch = Batch(caster, fault == "level" ? 1 : 0, (fault == "delay" ? 10.5f : 0.5f, new Vector3(3f, 0f, 3f)), (0.55f, new Vector3(3f, 0f, 4f)));
            if (fault == "length") batch.Add(0f);
            if (fault == "sender") PhotonNetwork.StandInOpenRoom(2);
            try
            {
                for (int i = 0; i < 2; i++) FangEvent.Deliver(batch.ToArray(), fault == "sender" ? 2 : 1);
            }
            finally { PhotonNetwork.StandInCloseRoom(); }
            Assert.Equal(fangs, Fangs());
        }

        [Fact]
        public void FangsRiseThenHurtThePlayerOnceAndOtherEnemiesButNeverTheEvokerOrAVex()
        {
            // Five fangs are sent. Two sit at the origin with delays of 0.5 and 0.55 s, and one
            // each sits on the Evoker, a plain bomb thrower and a vex. The player must lose 50
            // only once, the bomb thrower loses 50, and the Evoker and vex lose nothing. The last
            // fang ends at 0.55 + 0.25 + 0.4 + 0.3 = 1.5 s, before the 1.6 s that have run.
            EnemyParent evoker = Level(5f, out PlayerAvatar player);
            EnemyParent bomb = GameHost.Spawn(BundleAssets.PlainBombThrower, new Vector3(4f, 0f, 0f));
            EnemyParent vex = GameHost.Spawn(BundleAssets.Vex, new Vector3(-4f, 0f, 0f));
            FangEvent.Deliver(Batch(evoker.Enemy.PhotonView.ViewID, 0, (0.5f, Vector3.zero), (0.55f, Vector3.zero),
                (0.5f, evoker.Enemy.transform.position), (0.5f, bomb.Enemy.transform.position), (0.5f, vex.Enemy.transform.position)).ToArray(), 1);
            EngineLoop.RunSeconds(0.7f); // still rising (0.5 s delay + 0.25 s)
            Assert.Equal(100, player.playerHealth.health);
            EngineLoop.RunSeconds(0.9f);
            Assert.Equal(50, player.playerHealth.health);
            Assert.Equal(50, bomb.Enemy.Health.healthCurrent);
            Assert.Equal(250, evoker.Enemy.Health.healthCurrent);
            Assert.Equal(vex.Enemy.Health.health, vex.Enemy.Health.healthCurrent);
            Assert.Equal(0, Fangs()); // held 0.4 s, sunk 0.3 s, gone
            Assert.Empty(EngineLoop.exceptions);
        }

        [Theory, InlineData(1f, 1), InlineData(0f, 0)]
        public void DeathDropsATotemWithTheDropChanceOncePerBody(float chance, int totems)
        {
            EnemyParent evoker = Level(5f, out _);
            evoker.Enemy.transform.position = new Vector3(2f, 0f, 3f);
            IllagerConfig.TotemDropChance.Value = chance;
            try
            {
                // onDeath is invoked again by hand after the lethal Hurt, yet chance 1 must still
                // give exactly one totem, 0.5 m above the body.
                EnemyHealth health = evoker.Enemy.Health;
                health.Hurt(health.healthCurrent, Vector3.forward);
                health.onDeath.Invoke();
            }
            finally { IllagerConfig.TotemDropChance.Value = 0.2f; }
            var dropped = Object.FindObjectsOfType<TotemOfUndying>();
            Assert.Equal(totems, dropped.Length);
            if (totems > 0) Near(new Vector3(2f, 0.5f, 3f), dropped[0].transform.position);
        }

        [Fact]
        public void VisualsFollowWalkAndCastAndTheVoicesPlay()
        {
            // At 9 m the Evoker idles for 7.1 s before SetOnPlayer, long enough for an idle voice.
            // The walk and cast models then swap visibility, and each spell plays only its own
            // particles.
            EnemyParent evoker = Level(9f, out _);
            EvokerVisuals v = evoker.GetComponentInChildren<EvokerVisuals>();
            EngineLoop.RunSeconds(7.1f);
            Assert.Contains(Sound.Played, s => s.Clip.name.StartsWith("EvokerIdle"));
            GameHost.SetOnPlayer(evoker);
            EngineLoop.RunSeconds(1.3f); // noticed, walking up
            Assert.Equal("Walk", v.WalkAnimator.currentStateName);
            Attack(evoker);
            EngineLoop.RunSeconds(0.1f);
            Assert.True(v.CastModel.activeSelf && !v.WalkModel.activeSelf);
            Assert.Equal("Cast", v.CastAnimator.currentStateName);
            Assert.True(v.SummonCastParticles.All(ps => ps.isPlaying) && !v.FangCastParticles.Any(ps => ps.isPlaying));
            Assert.Contains(v.AudioSource.played, c => c.name.StartsWith("EvokerCast"));
            EngineLoop.RunSeconds(1f);
            Assert.True(v.WalkModel.activeSelf && !v.CastModel.activeSelf);
            Assert.Equal("Stand", v.WalkAnimator.currentStateName);
            Assert.DoesNotContain(v.SummonCastParticles, ps => ps.isPlaying);
            EngineLoop.RunSeconds(1.55f); // the fang cast begins after its 1.5 s gap
            Assert.True(v.FangCastParticles.All(ps => ps.isPlaying));

            EnemyHealth health = evoker.Enemy.Health;
            health.Hurt(10, Vector3.forward);
            EngineLoop.RunSeconds(0.2f);
            // The hurt flash is read from the cast model's renderer property block, whose overlay
            // amount must exceed 0.5 at 0.2 s after the hit. The death voice is looked up in
            // AudioSource.allPlayed, not in the visuals' own source.
            var block = new MaterialPropertyBlock();
            v.CastModel.GetComponentInChildren<MeshRenderer>(true).GetPropertyBlock(block);
            Assert.True(block.GetFloat(Shader.PropertyToID("_ColorOverlayAmount")) > 0.5f);
            Assert.Contains(v.AudioSource.played, c => c.name.StartsWith("EvokerHurt"));
            health.Hurt(health.healthCurrent, Vector3.forward);
            Assert.Contains(AudioSource.allPlayed, c => c.name.StartsWith("EvokerDeath"));
        }

        [Fact]
        public void AMissingFangPrefabTurnsOffOnlyFangs()
        {
            _ = Loaded.Plugin;
            BundleAssets.Load();
            EvokerBehaviour prefab = BundleAssets.Evoker.spawnObjects[0].Prefab.GetComponentInChildren<EvokerBehaviour>(true);
            GameObject fang = prefab.FangPrefab;
            // The fang prefab is cleared on the shared bundle prefab and restored in finally, so
            // only this spawn lacks it. The Evoker must log the gap, still summon three vexes, and
            // raise no fang batch or exception.
            prefab.FangPrefab = null;
            EnemyParent evoker;
            try { evoker = Level(5f, out _); }
            finally { prefab.FangPrefab = fang; }
            Assert.Contains(ManualLogSource.StandInLines, l => l.Contains("[Evoker] FangPrefab 未拖引用"));
            int raised = NetworkedEvent.StandInRaised.Count;
            Attack(evoker);
            EngineLoop.RunSeconds(5f);
            Assert.Equal(3, Vexes());
            Assert.Empty(Batches(raised));
            Assert.Empty(EngineLoop.exceptions);
        }
    }
}
