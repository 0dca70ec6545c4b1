/*
 * Checks the Vindicator, a robe enemy driven by VindicatorBehaviour: chase speed, stopping to
 * swing, the three-hit combo with knockback and tumble, refusals and their logged reasons, combo
 * reset, the stuck smash against physics objects and doors, and that stock robe parts are off only
 * on it. Standoff fixes the geometry by placing the player and pausing the robe brain; NextHit
 * steps frames until health drops. Box and PhysObject build scenery for blocking and smashing.
 * Tuning values are read from VindicatorTuning, so the expected timings follow them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Bundle;
using Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Illagers.Tests
{
    public class VindicatorTests
    {
        /// <summary>
        /// Looked up once and used to read the hurt overlay from a renderer's property block.
        /// </summary>
        private static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");

        private static VindicatorBehaviour Behaviour(EnemyParent parent) => parent.Enemy.GetComponent<VindicatorBehaviour>();

        // Runs frames until the player's health drops (or `seconds` pass); returns the damage, 0 if none.
        private static int NextHit(PlayerAvatar player, float seconds = 3f)
        {
            int before = player.playerHealth.health;
            // The loop counts 1/60 s per frame and ends early on the first frame that lowers
            // health.
            for (float t = 0f; t < seconds && player.playerHealth.health == before; t += 1f / 60f) EngineLoop.RunFrame();
            // The damage dealt by that hit, or 0 when none landed in time.
            return before - player.playerHealth.health;
        }

        // A Vindicator at the origin facing +z, its robe on the player at `playerAt` with the robe's brain
        // paused (the host holds the geometry still).
        private static (EnemyParent, PlayerAvatar) Standoff(Vector3 playerAt, float yaw = 0f)
        {
            _ = Loaded.Plugin;
            PlayerAvatar player = GameHost.BuildLevel();
            // 1000 health means no combo can kill the player during a test.
            player.playerHealth.maxHealth = player.playerHealth.health = 1000;
            player.transform.position = playerAt;
            EnemyParent parent = GameHost.Spawn(BundleAssets.Vindicator, Vector3.zero);
            // The target is set before the robe is disabled, so it is kept while the brain is
            // paused.
            GameHost.SetOnPlayer(parent, player);
            parent.Enemy.GetComponent<EnemyRobe>().enabled = false;
            // A 90° yaw turns it to face +x, away from a player placed along z.
            parent.Enemy.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            return (parent, player);
        }

        [Fact]
        public void ChasesAtWalkTimesMultiplierStopsToSwingAndLandsTheCombo()
        {
            _ = Loaded.Plugin;
            EngineLoop.exceptions.Clear();
            PlayerAvatar player = GameHost.BuildLevel();
            // 30 + 60 + 120 = 210, so 250 health survives the full combo.
            player.playerHealth.maxHealth = player.playerHealth.health = 250;
            EnemyParent parent = GameHost.Spawn(BundleAssets.Vindicator, new Vector3(0f, 0f, 6f));
            VindicatorBehaviour vindicator = Behaviour(parent);
            NavMeshAgent agent = parent.Enemy.GetComponent<EnemyNavMeshAgent>().Agent;
            Animator model = vindicator.Visuals.ModelAnimator;
            Assert.Equal(350, parent.Enemy.GetComponent<EnemyHealth>().healthCurrent);
            // Walk speed 2 before it has a target.
            Assert.Equal(2f, agent.speed, 3);

            GameHost.SetOnPlayer(parent, player);
            EngineLoop.RunSeconds(0.3f);
            // Chasing raises the speed to 3.
            Assert.Equal(3f, agent.speed, 3);
            // 0.3 s at 3 m/s is 0.9 m, so z has gone from 6 to about 5.1.
            Assert.Equal(6f - 0.9f, parent.Enemy.transform.position.z, 1);
            Assert.Equal("Chase", model.currentStateName);

            while (!vindicator.AttackInFlight) EngineLoop.RunFrame();
            float swingAt = Time.time;
            Assert.Equal("Attack", model.currentStateName);
            // One frame into the swing its position is recorded; it must not move until the hit
            // lands.
            EngineLoop.RunFrame();
            Vector3 held = parent.Enemy.transform.position;
            Assert.Equal(30, NextHit(player));
            // The first hit lands 0.25 s after the swing starts.
            Assert.Equal(0.25f, Time.time - swingAt, 2);
            Assert.Equal(held, parent.Enemy.transform.position);
            float firstHitAt = Time.time;

            Assert.Equal(60, NextHit(player));
            // The second hit comes one attack interval plus the same 0.25 s windup after the
            // first.
            Assert.Equal(VindicatorTuning.AttackIntervalSeconds + 0.25f, Time.time - firstHitAt, 2);
            // The second hit pushes the player with an impulse of 10 but does not make it tumble.
            Assert.Equal(10f, player.lastImpulse.magnitude, 3);
            Assert.False(player.tumble.isTumbling);

            Assert.Equal(120, NextHit(player));
            // The third hit makes the player tumble with both force and torque.
            Assert.True(player.tumble.isTumbling);
            Assert.NotEqual(Vector3.zero, player.tumble.lastForce);
            Assert.NotEqual(Vector3.zero, player.tumble.lastTorque);
            Assert.Equal(1, vindicator.Visuals.HeavyHitParticles.playCount);
            // Only the names containing "hit" are compared, in the order they were played.
            Assert.Equal(new[] { "vindicator_hit1_1", "vindicator_hit2_1", "vindicator_hit3_1" },
                vindicator.Visuals.AudioSource.played.Select(c => c.name).Where(n => n.Contains("hit")));
            Assert.Empty(EngineLoop.exceptions);
        }

        public enum Miss { TooFar, TooHigh, FacingAway, Wall, LowCeiling }

        [Theory]
        [InlineData(Miss.TooFar, "超出射程")]
        [InlineData(Miss.TooHigh, "高差过大")]
        [InlineData(Miss.FacingAway, "朝向不符")]
        [InlineData(Miss.Wall, "被遮挡(Wall)")]
        [InlineData(Miss.LowCeiling, "目标处于低矮空间(Ceiling)")]
        public void NoSwingOutOfReachFacingAwayOrBlockedAndTheReasonIsLogged(Miss miss, string reason)
        {
            // TooFar is 2.9 m out and TooHigh is 2.1 m up; every other case uses 2 m, where swings
            // otherwise land.
            Vector3 playerAt = miss switch
            {
                Miss.TooFar => new Vector3(0f, 0f, 2.9f),
                Miss.TooHigh => new Vector3(0f, 2.1f, 1.5f),
                _ => new Vector3(0f, 0f, 2f),
            };
            var (parent, player) = Standoff(playerAt, miss == Miss.FacingAway ? 90f : 0f);
            // A 0.2 m wall between them at z = 1.2.
            if (miss == Miss.Wall) Box("Wall", new Vector3(0f, 1f, 1.2f), new Vector3(2f, 2f, 0.2f));
            // A slab at height 2.3 covering the player's spot.
            if (miss == Miss.LowCeiling) Box("Ceiling", new Vector3(0f, 2.3f, 2f), new Vector3(2f, 0.2f, 2f));
            // Debug logging emits the reason lines; finally switches it off again.
            Plugin.DebugLogging.Value = true;
            try
            {
                int lines = ManualLogSource.StandInLines.Count;
                Assert.Equal(0, NextHit(player, 1f));
                Assert.False(Behaviour(parent).AttackInFlight);
                // The reason must appear in a line logged after the snapshot.
                Assert.Contains(ManualLogSource.StandInLines.Skip(lines), l => l.Contains("条件不满足（" + reason));
            }
            finally { Plugin.DebugLogging.Value = false; }
        }

        private static void Box(string name, Vector3 position, Vector3 size)
        {
            // A collider only, with no rigidbody, on the default layer.
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.size = size;
            box.transform.position = position;
        }

        [Fact]
        public void ComboWrapsBackToThirtyAndAMissedThirdStartsOver()
        {
            var (parent, player) = Standoff(new Vector3(0f, 0f, 2f));
            VindicatorBehaviour vindicator = Behaviour(parent);
            // Four hits in a row: 30, 60, 120, then the combo wraps back to 30.
            Assert.Equal(30, Enumerable.Range(0, 4).Select(_ => NextHit(player)).Last());
            // This is the combo's second hit.
            NextHit(player);

            while (vindicator.AttackInFlight) EngineLoop.RunFrame();
            while (!vindicator.AttackInFlight) EngineLoop.RunFrame();
            // The player steps out to 4 m during the third swing, so it misses.
            player.transform.position = new Vector3(0f, 0f, 4f);
            Assert.Equal(0, NextHit(player, 0.5f));
            player.transform.position = new Vector3(0f, 0f, 2f);
            // After the miss the combo starts again at 30, not 120.
            Assert.Equal(30, NextHit(player));
        }

        [Fact]
        public void StuckRobeSmashesWhatIsInFrontBreaksADoorAndHurtsThePlayer()
        {
            _ = Loaded.Plugin;
            PlayerAvatar player = GameHost.BuildLevel();
            player.transform.position = new Vector3(0f, 0f, 2f);
            EnemyParent parent = GameHost.Spawn(BundleAssets.Vindicator, Vector3.zero);
            // The crate is in front and a little to the side, the second object is behind, and the
            // door is hinged in front on the other side.
            Rigidbody crate = PhysObject("Crate", "PhysGrabObject", new Vector3(0.5f, 0.5f, 1.5f));
            Rigidbody behind = PhysObject("Behind", "PhysGrabObject", new Vector3(0f, 0.5f, -1.5f));
            Rigidbody door = PhysObject("Door", "PhysGrabObjectHinge", new Vector3(-0.8f, 1f, 1.5f), hinged: true);
            var robe = parent.Enemy.GetComponent<EnemyRobe>();
            robe.targetPlayer = player;
            // The stuck attack is forced directly instead of being reached through the brain.
            robe.UpdateState(EnemyRobe.State.StuckAttack);

            // Nothing moves until the arm time has passed.
            EngineLoop.RunSeconds(VindicatorTuning.StuckSmashArmSeconds - 0.1f);
            Assert.Equal(Vector3.zero, crate.velocity);
            EngineLoop.RunSeconds(0.2f);
            // The crate is pushed forward along +z, the object behind is untouched, and the door
            // breaks.
            Assert.True(crate.velocity.z > 0f);
            Assert.Equal(Vector3.zero, behind.velocity);
            Assert.True(door.GetComponent<PhysGrabHinge>().broken);
            // The player loses exactly the smash damage from 100.
            Assert.Equal(100 - VindicatorTuning.StuckSmashPlayerDamage, player.playerHealth.health);
        }

        private static Rigidbody PhysObject(string name, string layer, Vector3 position, bool hinged = false)
        {
            // The layer is looked up by the given name so each object sits on a grab-object or
            // hinge layer.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            var body = go.AddComponent<Rigidbody>();
            if (hinged)
            {
                // Hinged objects also get a joint and a PhysGrabHinge, whose broken flag the smash
                // test reads.
                go.AddComponent<HingeJoint>();
                go.AddComponent<PhysGrabHinge>();
            }
            go.AddComponent<PhysGrabObject>();
            return body;
        }

        [Fact]
        public void RobePartsAreOffOnTheVindicatorOnlyAndItsOwnVisualsTakeOver()
        {
            _ = Loaded.Plugin;
            GameHost.BuildLevel();
            EnemyParent vindicator = GameHost.Spawn(BundleAssets.Vindicator, new Vector3(0f, 0f, 6f));
            EnemyParent plain = GameHost.Spawn(BundleAssets.PlainRobe, new Vector3(4f, 0f, 6f));
            // One frame lets the Vindicator's visuals start in Idle.
            EngineLoop.RunFrame();
            var visuals = Behaviour(vindicator).Visuals;
            Assert.Equal("Idle", visuals.ModelAnimator.currentStateName);
            // A distant destination makes it walk, which the model follows.
            vindicator.Enemy.GetComponent<EnemyNavMeshAgent>().SetDestination(new Vector3(0f, 0f, 20f));
            EngineLoop.RunSeconds(0.1f);
            Assert.Equal("Walk", visuals.ModelAnimator.currentStateName);

            var played = new List<string>();
            foreach (EnemyParent parent in new[] { vindicator, plain })
            {
                GameObject controller = parent.Enemy.gameObject;
                // The hurt collider is active only on the plain robe.
                Assert.Equal(parent == plain, controller.GetComponentInChildren<HurtCollider>(true).gameObject.activeInHierarchy);
                // The robe's constant particles play only on the plain robe.
                Assert.Equal(parent == plain, controller.GetComponentInChildren<EnemyRobePersistent>(true).particleConstant.isPlaying);
                EnemyRobeAnim anim = controller.GetComponent<EnemyRobe>().robeAnim;
                // The stock attack sounds are emptied on the Vindicator only.
                Assert.Equal(parent == plain, anim.soundAttack.Sounds.Length > 0);
                // Sounds back on the anim: only a listener still live could play them.
                anim.soundHurt = BundleKit.Sound(parent.name + " robe hurt");
                anim.soundDeath = BundleKit.Sound(parent.name + " robe death");
                // Cleared per enemy so `played` holds only what each one caused.
                Sound.Played.Clear();
                var health = controller.GetComponent<EnemyHealth>();
                health.Hurt(1, Vector3.forward);
                EngineLoop.RunSeconds(0.2f);
                if (parent == vindicator)
                {
                    var block = new MaterialPropertyBlock();
                    visuals.ModelAnimator.GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block);
                    // 0.2 s after the hurt, the Vindicator's own overlay is above half strength.
                    Assert.True(block.GetFloat(OverlayAmount) > 0.5f);
                }
                // Hurting for all remaining health kills it.
                health.Hurt(health.healthCurrent, Vector3.forward);
                EngineLoop.RunFrame();
                Assert.False(parent.Spawned);
                played.AddRange(Sound.Played.Select(p => p.Clip.name));
            }
            // The Vindicator played its own hurt clip on its own AudioSource.
            Assert.Contains("vindicator_hurt", string.Join(",", visuals.AudioSource.played.Select(c => c.name)));
            // The Vindicator adds only its own death clip; the plain robe adds its hurt sound
            // twice, once per hurt, and its death sound.
            Assert.Equal(new[] { "vindicator_death1", "Robe(Clone) robe hurt", "Robe(Clone) robe hurt", "Robe(Clone) robe death" }, played);
        }
    }
}
