/*
 * Checks the Vex, a slow-mouth enemy with its own VexVisuals, against the stock slow mouth: spawn
 * stats, flight and sideways sway, sword swings, cooldown, self-decay, visuals, and which stock
 * hooks stay active. The constructor loads the plugin and the bundle before each test. Level
 * builds a fresh level and spawns one enemy, optionally held still. Voices counts clips from a
 * snapshot index in AudioSource.allPlayed, and UntilSwing times the next entry into the model's
 * Attack state. Config values a test changes are put back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using Bundle;
using Example;
using UnityEngine;
using Xunit;

namespace Illagers.Tests
{
    public class VexTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this setup runs before each one.
        /// </summary>
        public VexTests()
        {
            _ = Loaded.Plugin;
            BundleAssets.Load();
        }

        // A fresh level and one enemy of `setup` spawned at `at` (held in place when `still`).
        private static (PlayerAvatar Player, EnemyParent Parent, EnemySlowMouth Mouth) Level(EnemySetup setup, Vector3 at, bool still = false)
        {
            // Clearing here leaves only exceptions from the new level for the test's final check.
            EngineLoop.exceptions.Clear();
            PlayerAvatar player = GameHost.BuildLevel();
            EnemyParent parent = GameHost.Spawn(setup, at);
            // Holding the agent keeps the distances the test placed in effect.
            if (still) parent.Enemy.NavMeshAgent.Stop(1000f);
            // The third element is the slow-mouth brain whose state and parts the tests read.
            return (player, parent, parent.Enemy.GetComponent<EnemySlowMouth>());
        }

        /// <summary>
        /// Counts clips played after index `from` whose names start with `clip`.
        /// </summary>
        private static int Voices(string clip, int from) => AudioSource.allPlayed.Skip(from).Count(c => c.name.StartsWith(clip));

        /// <summary>
        /// A bare object with only PlayerHealth and PlayerAvatar, enough to be found and hurt by a
        /// swing.
        /// </summary>
        private static PlayerAvatar ExtraPlayer(Vector3 at)
        {
            var go = new GameObject("Player " + at);
            go.transform.position = at;
            go.AddComponent<PlayerHealth>();
            return go.AddComponent<PlayerAvatar>();
        }

        // Time from now until the model next starts Attack.
        private static float UntilSwing(Animator model)
        {
            float start = Time.time;
            string was;
            // At least one frame always runs. The loop stops on a frame that moves from any other
            // state into Attack, so if a swing is already playing it waits for the next one. It
            // gives up after 10 s.
            do { was = model.currentStateName; EngineLoop.RunFrame(); }
            while ((was == "Attack" || model.currentStateName != "Attack") && Time.time - start < 10f);
            return Time.time - start;
        }

        [Fact]
        public void HostPath_VexFliesInSwaysAndSwingsWithoutLoot()
        {
            var (player, vex, mouth) = Level(BundleAssets.Vex, new Vector3(3f, 0f, 0f));
            var health = vex.Enemy.GetComponent<EnemyHealth>();
            // 15 health, both full, and no valuable drops on death.
            Assert.Equal((15, 15, false), (health.health, health.healthCurrent, health.spawnValuable));

            // Targeting the player, then 3 s to close the distance.
            GameHost.SetOnPlayer(vex);
            EngineLoop.RunSeconds(3f);
            // Between swings, within 1 m, it sways sideways (along its center's right) and nowhere else.
            Rigidbody body = mouth.enemyRigidbody.rb;
            int sways = 0;
            // Over 60 frames, counts the frames whose velocity changed along the center's right
            // axis.
            for (int i = 0; i < 60; i++)
            {
                Vector3 was = body.velocity;
                EngineLoop.RunFrame();
                if (Vector3.Dot(body.velocity - was, mouth.centerTransform.right) != 0f) sways++;
            }
            Assert.InRange(sways, 20, 30);
            // Nothing is left off that axis, to four decimal places.
            Assert.Equal(0f, Vector3.ProjectOnPlane(body.velocity, mouth.centerTransform.right).magnitude, 4);
            EngineLoop.RunSeconds(15.5f);
            // 4 swings × 15 damage takes 100 down to 40.
            Assert.Equal(100 - 4 * 15, player.playerHealth.health); // swings at ~1, 7, 13, 19 s
            // Roughly 18.5 s in, it takes no damage of its own and has not yet started decaying.
            Assert.Equal(15, health.healthCurrent);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Theory]
        [InlineData(true, EnemySlowMouth.State.GoToPlayer)]
        [InlineData(false, EnemySlowMouth.State.Idle)]
        public void Swing_HurtsEachPlayerWithinOneMetreOfTheSweepOnce_ThenChasesOrIdles(bool keepTarget, EnemySlowMouth.State after)
        {
            // The Vex holds 0.9 m from the player and faces it, so its sword (0.5 m ahead) rests at (0.4, 1, 0).
            var (player, vex, mouth) = Level(BundleAssets.Vex, new Vector3(0.9f, 0f, 0f), still: true);
            // Along z, near sits 0.95 m and far 1.1 m from the sword's rest point, one on each
            // side of 1 m.
            PlayerAvatar near = ExtraPlayer(new Vector3(0.4f, 0f, 0.95f)), far = ExtraPlayer(new Vector3(0.4f, 0f, -1.1f));
            Animator model = vex.Enemy.GetComponent<VexVisuals>().ModelAnimator;
            int voices = AudioSource.allPlayed.Count;

            GameHost.SetOnPlayer(vex);
            // One frame in range is enough to enter Attack.
            EngineLoop.RunFrame();
            Assert.Equal(EnemySlowMouth.State.Attack, mouth.currentState);
            UntilSwing(model);
            EngineLoop.RunSeconds(0.4f);
            // 0.4 s into the swing both the brain and the model are still in Attack.
            Assert.Equal((EnemySlowMouth.State.Attack, "Attack"), (mouth.currentState, model.currentStateName)); // 0.8 s long
            // Dropping the target during the swing decides whether the brain chases or idles
            // afterward.
            if (!keepTarget) mouth.StandInSetTarget(null);
            // 0.85 s after the swing started, the 0.8 s clip has ended.
            EngineLoop.RunSeconds(0.45f);

            // The target and near each lose 15; far is untouched.
            Assert.Equal((85, 85, 100), (player.playerHealth.health, near.playerHealth.health, far.playerHealth.health));
            // Hitting two players plays only one hit voice.
            Assert.Equal(1, Voices("Vex Sword Hit", voices));
            Assert.Equal(after, mouth.currentState);
            Assert.Equal("Fly", model.currentStateName);
            EngineLoop.RunSeconds(2f);
            Assert.Equal(85, player.playerHealth.health); // the 6 s cooldown holds the next swing
            Assert.Empty(EngineLoop.exceptions);
        }

        [Theory]
        [InlineData(0.3f, 0.8f)] // the Attack clip is longer than the cooldown
        [InlineData(2f, 2f)]
        public void NextSwing_ComesAfterTheLongerOfCooldownAndClip(float cooldown, float gap)
        {
            // The config entry is shared, so its value is saved and put back in finally.
            float saved = IllagerConfig.VexAttackCooldown.Value;
            IllagerConfig.VexAttackCooldown.Value = cooldown;
            try
            {
                var (_, vex, _) = Level(BundleAssets.Vex, new Vector3(0.9f, 0f, 0f), still: true);
                Animator model = vex.Enemy.GetComponent<VexVisuals>().ModelAnimator;
                GameHost.SetOnPlayer(vex);
                // The first call reaches the first swing, and the second measures the gap to the
                // next one.
                UntilSwing(model);
                float swing = UntilSwing(model);
                // With a 0.3 s cooldown the gap is the 0.8 s clip; with 2 s it is the cooldown
                // itself.
                Assert.InRange(swing, gap, gap + 0.06f);
                Assert.Empty(EngineLoop.exceptions);
            }
            finally { IllagerConfig.VexAttackCooldown.Value = saved; }
        }

        [Fact]
        public void SelfDecay_ThreeEachSecondFrom20sIgnoringResistance_DeadBy25s()
        {
            // Far from the player and held still, so it never engages and only decay can hurt it.
            var (_, vex, _) = Level(BundleAssets.Vex, new Vector3(20f, 0f, 20f), still: true);
            var health = vex.Enemy.GetComponent<EnemyHealth>();
            // A 0.9 resistance would cut a 3-point tick to 0.3; the expected readings show decay
            // is not reduced.
            health.OverrideDamageResistance(0.9f, 100f);
            var seen = new List<int>();
            EngineLoop.RunSeconds(0.5f); // read between ticks: each tick lands on a whole second of age
            for (int second = 1; second <= 25; second++)
            {
                EngineLoop.RunSeconds(1f);
                seen.Add(health.healthCurrent);
            }
            // Twenty readings at 15, then 3 less at each reading: 15 / 3 = 5 ticks reach 0 by the
            // 25th.
            Assert.Equal(Enumerable.Repeat(15, 20).Concat(new[] { 12, 9, 6, 3, 0 }), seen);
            // Reaching zero despawns it.
            Assert.False(vex.Spawned);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void Visuals_FlyChargeIdleFacingHurtAndAnEarlyDeathByDamageThatDespawns()
        {
            // Placed 6 m along +z and held still, so the player stays in one direction.
            var (player, vex, mouth) = Level(BundleAssets.Vex, new Vector3(0f, 0f, 6f), still: true);
            var visuals = vex.Enemy.GetComponent<VexVisuals>();
            var health = vex.Enemy.GetComponent<EnemyHealth>();
            Renderer mesh = visuals.ModelAnimator.GetComponentInChildren<Renderer>();
            int voices = AudioSource.allPlayed.Count;
            Assert.Equal("Fly", visuals.ModelAnimator.currentStateName);
            // Vanilla anim, sounds and particles are off.
            Assert.False(mouth.enemySlowMouthAnim.enabled);
            Assert.Empty(mouth.soundAttach.Sounds);
            Assert.Empty(mouth.enemySlowMouthAnim.soundIdle.Sounds);
            Assert.False(mouth.semiPuke.enabled);
            // Every particle system except DeathBurst is inactive.
            Assert.All(vex.GetComponentsInChildren<ParticleSystem>(true).Where(p => p != visuals.DeathBurst),
                p => Assert.False(p.gameObject.activeSelf));

            GameHost.SetOnPlayer(vex);
            // After 9.5 s targeting the player: one charge voice and at least one idle voice.
            EngineLoop.RunSeconds(9.5f);
            Assert.Equal(1, Voices("Vex Charge", voices));
            Assert.True(Voices("Vex Idle", voices) >= 1);
            // The model yaws toward the player, who is straight down -z.
            Assert.Equal(180f, visuals.ModelAnimator.transform.eulerAngles.y, 1f);

            // Hurt plays its voice at once, in the same call.
            health.Hurt(5, Vector3.zero);
            Assert.Equal(1, Voices("Vex Hurt", voices));
            // The flash shows as a property block on the next frame and is cleared within 0.5 s.
            EngineLoop.RunFrame();
            Assert.True(mesh.HasPropertyBlock());
            EngineLoop.RunSeconds(0.5f);
            Assert.False(mesh.HasPropertyBlock());

            // The remaining 10 health kills it long before its decay would.
            health.Hurt(10, Vector3.zero);
            Assert.Equal(1, Voices("Vex Death", voices));
            Assert.False(vex.Spawned);
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name.StartsWith("Death Burst") && p.playCount == 1);
            // One frame later no valuable exists, so the death dropped no loot.
            EngineLoop.RunFrame();
            Assert.Empty(Object.FindObjectsOfType<ValuableObject>());
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void StockHooks_OffOnAVex_StillRunOnAPlainSlowMouth()
        {
            // The Vex sits 1.2 m along +z and a plain slow mouth 1.2 m along −z; both are held
            // still.
            var (_, vex, vexMouth) = Level(BundleAssets.Vex, new Vector3(0f, 0f, 1.2f), still: true);
            EnemyParent plain = GameHost.Spawn(BundleAssets.PlainSlowMouth, new Vector3(0f, 0f, -1.2f));
            plain.Enemy.NavMeshAgent.Stop(1000f);
            var plainMouth = plain.Enemy.GetComponent<EnemySlowMouth>();
            // Includes inactive children so the particles are found even when switched off.
            ParticleSystem Spawned(EnemyParent p) => p.GetComponentsInChildren<ParticleSystem>(true).First(s => s.name == "Spawn Particles");
            // The spawn hook: the plain mouth bursts its spawn particles and grows in; the Vex does neither.
            Assert.Equal((1, EnemySlowMouth.State.Spawn), (Spawned(plain).playCount, plainMouth.currentState));
            Assert.Equal((0, EnemySlowMouth.State.Idle), (Spawned(vex).playCount, vexMouth.currentState));

            // Idle: the plain mouth hides and pukes after 10 s; the Vex stays shown and never pukes.
            bool plainHid = false, vexHid = false, plainPuked = false, vexPuked = false;
            // 720 frames; each flag records whether the condition held on any frame.
            for (int i = 0; i < 60 * 12; i++)
            {
                EngineLoop.RunFrame();
                plainHid |= !plainMouth.enemyVisuals.gameObject.activeSelf;
                vexHid |= !vexMouth.enemyVisuals.gameObject.activeSelf;
                plainPuked |= plainMouth.currentState == EnemySlowMouth.State.IdlePuke;
                vexPuked |= vexMouth.currentState == EnemySlowMouth.State.IdlePuke;
            }
            Assert.Equal((true, true, false, false), (plainHid, plainPuked, vexHid, vexPuked));
            // The plain mouth's puke played its particles.
            Assert.True(plainMouth.semiPuke.pukeParticles[0].playCount > 0);

            // At 1.2 m the stock attach latches the plain mouth on; the Vex waits for 1 m.
            int sounds = Sound.Played.Count;
            GameHost.SetOnPlayer(vex);
            GameHost.SetOnPlayer(plain);
            // Half a second lets the plain mouth latch on while the Vex keeps closing in.
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(EnemySlowMouth.State.Attack, plainMouth.currentState);
            // The plain mouth's stock attach sound was played after the snapshot.
            Assert.Contains(Sound.Played.Skip(sounds), s => s.Clip == plainMouth.soundAttach.Sounds[0]);
            Assert.Equal(EnemySlowMouth.State.GoToPlayer, vexMouth.currentState);
            // The stock anim state follows the plain mouth's brain, not the Vex's.
            Assert.Equal(plainMouth.currentState, plainMouth.enemySlowMouthAnim.state);
            // The Vex's anim component is disabled, so its state does not track the brain.
            Assert.NotEqual(vexMouth.currentState, vexMouth.enemySlowMouthAnim.state);
            Assert.Empty(EngineLoop.exceptions);
        }
    }
}
