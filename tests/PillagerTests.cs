/*
 * Runs the Pillager, an EnemyBombThrower with a PillagerBehaviour, through a simulated level and
 * checks its crossbow round, its spacing from the player, how its arrows fly and what they hit,
 * and how shot packets are checked. Every test starts from Level, which builds a fresh level and
 * clears the shared event, sound and exception records, so assertions see only what the test
 * caused. Engaged and After force an AI state and step the engine loop, while Raised reads back
 * payloads of one network event. A plain bomb thrower runs alongside to show that unchanged
 * vanilla behaviour still works.
 */
using System.Linq;
using System.Reflection;
using Bundle;
using Example;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using State = EnemyBombThrower.State;

namespace Illagers.Tests
{
    public class PillagerTests
    {
        /// <summary>
        /// One 60 fps frame plus 0.01 s of slack: events land on frame boundaries, so Near accepts,
        /// for an expected 3 s, anything from about 2.973 to 3.027.
        /// </summary>
        private const float Frame = 1f / 60f + 0.01f;

        private static void Near(float expected, float actual) => Assert.InRange(actual, expected - Frame, expected + Frame);

        private static Vector3 Z(float z) => new Vector3(0f, 0f, z);

        private static NetworkedEvent Event(string field) =>
            (NetworkedEvent)typeof(PillagerNetwork).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Payloads of all raised events with that event's code, in the order they were raised.
        /// </summary>
        private static object[][] Raised(string field) => NetworkedEvent.StandInRaised
            .Where(e => e.Code == Event(field).EventCode).Select(e => (object[])e.CustomData).ToArray();

        /// <summary>
        /// Matched by prefix, so clips whose names add a suffix count too.
        /// </summary>
        private static bool Played(string clip) => AudioSource.allPlayed.Any(c => c.name.StartsWith(clip));

        private static int Arrows() => Object.FindObjectsOfType<PillagerArrowProjectile>().Length;

        private static PlayerAvatar Level()
        {
            _ = Loaded.Plugin;
            // Clearing after BuildLevel drops anything the level build itself raised or played.
            var player = GameHost.BuildLevel();
            NetworkedEvent.StandInRaised.Clear();
            Sound.Played.Clear();
            AudioSource.allPlayed.Clear();
            EngineLoop.exceptions.Clear();
            return player;
        }

        private static EnemyBombThrower Spawn(EnemySetup setup, Vector3 position) =>
            GameHost.Spawn(setup, position).Enemy.GetComponent<EnemyBombThrower>();

        // A Pillager with the player as target, in `state`, after `seconds` of frames.
        private static EnemyBombThrower Engaged(PlayerAvatar player, float z, State state, float seconds)
        {
            var bomb = Spawn(BundleAssets.Pillager, Z(z));
            bomb.playerTarget = player;
            bomb.UpdateState(state);
            EngineLoop.RunSeconds(seconds);
            return bomb;
        }

        // Puts the bomb thrower `distance` in front of the player in `state`; the state after one frame.
        private static State After(EnemyBombThrower bomb, float distance, State state)
        {
            // The state is set before the frame, so the AI decides its next state from this state
            // at this distance.
            bomb.transform.position = Z(distance);
            bomb.UpdateState(state);
            EngineLoop.RunFrame();
            return bomb.currentState;
        }

        [Fact]
        public void PillagerNoticesClosesInReloadsAndShootsThePlayer()
        {
            var player = Level();
            var bomb = Spawn(BundleAssets.Pillager, Z(10f));
            var plain = Spawn(BundleAssets.PlainBombThrower, new Vector3(10f, 0f, 0f));
            var pillager = bomb.GetComponent<PillagerBehaviour>();
            var visuals = pillager.Visuals;
            var health = bomb.GetComponent<EnemyHealth>();
            // Full health at spawn: 150 maximum and current.
            Assert.Equal((150, 150), (health.health, health.healthCurrent));

            GameHost.SetOnPlayer(bomb.enemy.EnemyParent, player);
            GameHost.SetOnPlayer(plain.enemy.EnemyParent, player);
            // Each timestamp records the first frame its condition held; 0 means not yet seen.
            float t0 = Time.time, noticed = 0f, plainNoticed = 0f, reload = 0f, ready = 0f, fired = 0f, shown = 0f, hidden = 0f;
            while (Time.time < t0 + 7.5f)
            {
                EngineLoop.RunFrame();
                float t = Time.time;
                if (noticed == 0f && bomb.currentState != State.Notice) noticed = t;
                if (plainNoticed == 0f && plain.currentState != State.Notice) plainNoticed = t;
                if (reload == 0f && pillager.Phase == PillagerWeaponPhase.Reloading) reload = t;
                if (reload == t) Assert.Equal(0.5f, visuals.ModelAnimator.speed, 3); // the 1.5 s Draw over the 3 s reload
                if (ready == 0f && pillager.Phase == PillagerWeaponPhase.Ready) ready = t;
                if (fired == 0f && pillager.ShotSequence == 1) fired = t;
                if (shown == 0f && visuals.LoadedArrow.activeSelf) shown = t;
                // Counted only after the shot, since the loaded arrow is also hidden before it is
                // first shown.
                if (fired > 0f && hidden == 0f && !visuals.LoadedArrow.activeSelf) hidden = t;
            }
            // Timeline from reload start r: arrow shown at r + 2.29, Ready at r + 3, shot at r +
            // 4, arrow hidden 0.05 s after the shot.
            Near(0.45f, noticed - t0);
            Near(2f, plainNoticed - t0);
            Near(3f, ready - reload);
            Near(1f, fired - ready);
            Near(2.29f, shown - reload);
            Near(0.05f, hidden - fired);
            // Except leaves any of the three states the animator never played, so the result must
            // be empty.
            Assert.Empty(new[] { "Draw@0", "Ready@0", "Fire@0" }.Except(visuals.ModelAnimator.playedStates));

            // After the single hit the player has 60 health and was pushed with an impulse of
            // magnitude 8.
            Assert.Equal(60, player.playerHealth.health);
            Assert.Equal(8f, player.lastImpulse.magnitude, 3);
            // The arrow has hit and is gone.
            Assert.Equal(0, Arrows());
            // Field 3 of each phase packet is the phase: 1, 2, 0, then 1 again, one full round and
            // the start of the next.
            Assert.Equal(new[] { 1, 2, 0, 1 }, Raised("_phaseEvent").Select(p => (int)p[3]));
            object[] shot = Assert.Single(Raised("_shotEvent"));
            // Fields 10 and 11 carry 20 and 3: 20 is the speed that moves an arrow 1 unit in 0.05
            // s, and 3 the flight limit in seconds, both traced in the clamp test.
            Assert.Equal((20f, 3f), ((float)shot[10], (float)shot[11]));
            // Field 7 of the hit packet is 1 for this player hit, against 0 for an arrow that runs
            // out with no hit voice.
            Assert.Equal(1, (int)Assert.Single(Raised("_hitEvent"))[7]);
            Assert.True(Played("crossbow_loading") && Played("crossbow_shoot") && Played("crossbow_hit"));
            Assert.Contains(Sound.Played, p => p.Clip.name.StartsWith("pillager_idle"));

            var mesh = visuals.ModelAnimator.GetComponentInChildren<MeshRenderer>();
            // A small hit plays the hurt sound and sets a property block on the mesh, which is
            // cleared within 0.5 s.
            health.Hurt(10, Vector3.forward);
            Assert.True(Played("pillager_hurt") && mesh.HasPropertyBlock());
            EngineLoop.RunSeconds(0.5f);
            Assert.False(mesh.HasPropertyBlock());
            // 200 exceeds the 140 left, so the Pillager dies and its parent is no longer spawned.
            health.Hurt(200, Vector3.forward);
            Assert.True(Played("pillager_death"));
            Assert.False(bomb.enemy.EnemyParent.Spawned);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void BandFollowsPreferredDistanceOnThePillagerOnly()
        {
            var player = Level();
            var bomb = Engaged(player, 6f, State.Idle, 0f);
            var plain = Spawn(BundleAssets.PlainBombThrower, Z(6f));
            plain.playerTarget = player;
            const State Go = State.GotoPlayer, Back = State.BackAwayPlayer, Throw = State.Throwing;
            // The config value is changed only inside the try and restored in finally, so later
            // tests see the saved value.
            float saved = IllagerConfig.PillagerPreferredDistance.Value;
            IllagerConfig.PillagerPreferredDistance.Value = 8f;
            try
            {
                // At preferred distance 8: from GotoPlayer it throws below 8.2 and backs away
                // below 7.8; once backing away it keeps on at 7.95 and returns to GotoPlayer only
                // past 8.0.
                Assert.Equal(new[] { Go, Throw, Throw, Back, Back, Go }, new[] { After(bomb, 8.25f, Go), After(bomb, 8.15f, Go),
                    After(bomb, 7.85f, Go), After(bomb, 7.75f, Go), After(bomb, 7.95f, Back), After(bomb, 8.05f, Back) });
            }
            finally { IllagerConfig.PillagerPreferredDistance.Value = saved; }
            // The plain thrower ignores the setting: at 6.1 it still closes in, at 4.1 it throws,
            // at 3.9 it backs away, and backing lasts until past 5.
            Assert.Equal(new[] { Go, Throw, Back, Back, Go }, new[] { After(plain, 6.1f, Go), After(plain, 4.1f, Go),
                After(plain, 3.9f, Go), After(plain, 4.9f, Back), After(plain, 5.1f, Back) });
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void LastHalfSecondHoldsStillFacingTheTargetAndTheLoadedBoltIsKept()
        {
            var player = Level();
            // At 3.3 s the 3 s reload is done but the shot at 4 s is more than 0.5 s off; 0.3 s
            // more passes 3.5 s and the fire lock is on.
            var bomb = Engaged(player, 6f, State.Throwing, 3.3f);
            var pillager = bomb.GetComponent<PillagerBehaviour>();
            Assert.Equal(PillagerWeaponPhase.Ready, pillager.Phase);
            Assert.False(pillager.FireLocked);
            EngineLoop.RunSeconds(0.3f);
            Assert.True(pillager.FireLocked);

            // The player steps close and the game's AI sends it backing away: this frame the body is skipped.
            player.transform.position = new Vector3(3f, 0f, 5f);
            bomb.UpdateState(State.BackAwayPlayer);
            EngineLoop.RunFrame();
            // It neither moves nor lets the agent move, yet turns to the player: from (0, 0, 6) to
            // (3, 0, 5) the direction is (3, 0, -1).
            Assert.Equal(Z(6f), bomb.transform.position);
            Assert.True(bomb.GetComponent<EnemyNavMeshAgent>().Agent.isStopped);
            Assert.True(Vector3.Angle(bomb.transform.forward, new Vector3(3f, 0f, -1f)) < 0.1f);
            Assert.Equal(PillagerWeaponPhase.None, pillager.Phase); // out of Throwing the round is off

            // 3.5 s lets the AI come back to Throwing and the kept bolt fire.
            EngineLoop.RunSeconds(3.5f);
            Assert.Equal(State.Throwing, bomb.currentState);
            Assert.Equal(1, pillager.ShotSequence);
            // Back in the band the kept bolt skips the reload: Ready at once, the shot 1 s later.
            Assert.Equal(new[] { 1, 2, 0, 2, 0 }, Raised("_phaseEvent").Take(5).Select(p => (int)p[3]));
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void WallBetweenAtTheShotCancelsTheRoundAndKeepsTheBolt()
        {
            var player = Level();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(4f, 4f, 0.2f);
            // The wall stands at z 3, across the line between the Pillager at z 6 and the player.
            wall.transform.position = Z(3f);
            // 4.5 s passes the 4 s shot time, yet no shot is raised and the phase stays Ready.
            var pillager = Engaged(player, 6f, State.Throwing, 4.5f).GetComponent<PillagerBehaviour>();
            Assert.Empty(Raised("_shotEvent"));
            Assert.Equal(PillagerWeaponPhase.Ready, pillager.Phase);

            Object.Destroy(wall.gameObject);
            // With the wall gone the kept bolt fires and hits within 1 s, with no new 3 s reload.
            EngineLoop.RunSeconds(1f);
            Assert.Equal(1, pillager.ShotSequence);
            Assert.Equal(60, player.playerHealth.health);
        }

        [Fact]
        public void ShotAtATargetHighAboveIsClampedTo30DegreesAndFliesAtMost3Seconds()
        {
            var player = Level();
            player.transform.position = new Vector3(0f, 5f, 0f);
            // A player 5 up and 3 away is far steeper than 30 degrees, so field 8, the direction's
            // y, is clamped to sin 30.
            Engaged(player, 3f, State.Throwing, 4.05f);
            var arrow = Object.FindObjectOfType<PillagerArrowProjectile>();
            object[] shot = Assert.Single(Raised("_shotEvent"));
            Assert.Equal(30f, Mathf.Asin((float)shot[8]) * Mathf.Rad2Deg, 1);
            Vector3 from = arrow.transform.position;
            // At speed 20 a 0.05 s frame moves the arrow 1 unit, along the direction in fields 7
            // to 9.
            EngineLoop.RunFrame(0.05f);
            Vector3 step = arrow.transform.position - from;
            Assert.Equal(1f, step.magnitude, 3);
            Assert.True(Vector3.Angle(step, new Vector3((float)shot[7], (float)shot[8], (float)shot[9])) < 0.1f);

            // Still flying at 2.95 s, gone by 3.15 s: the 3 s limit from field 11.
            EngineLoop.RunSeconds(2.9f);
            Assert.Equal(1, Arrows());
            EngineLoop.RunSeconds(0.2f);
            Assert.Equal(0, Arrows());
            Assert.Equal(0, (int)Assert.Single(Raised("_hitEvent"))[7]); // ran out: no hit voice
            Assert.False(Played("crossbow_hit"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DisabledOrDeadTargetStartsNoRound(bool disabled)
        {
            var player = Level();
            (player.isDisabled, player.deadSet) = (disabled, !disabled);
            var bomb = Engaged(player, 6f, State.Throwing, 0f);
            bomb.enabled = false; // the brain holds Throwing: only the Pillager's own target check is left
            EngineLoop.RunSeconds(0.5f);
            Assert.Empty(Raised("_phaseEvent"));
            (player.isDisabled, player.deadSet) = (false, false);
            EngineLoop.RunFrame();
            // Once the target is well again a round starts within one frame, beginning with the
            // reload.
            Assert.Equal(PillagerWeaponPhase.Reloading, bomb.GetComponent<PillagerBehaviour>().Phase);
        }

        [Fact]
        public void VanillaPartsAreOffOnThePillagerAndStillRunOnThePlainBombThrower()
        {
            var player = Level();
            var bomb = Engaged(player, 1f, State.Idle, 0f);
            var plain = Spawn(BundleAssets.PlainBombThrower, Z(-1f));
            plain.playerTarget = player;
            var hurt = bomb.enemy.EnemyParent.GetComponentInChildren<HurtCollider>(true);
            // The Pillager's melee HurtCollider is both disabled and inactive; passing true is
            // needed to find an inactive child at all.
            Assert.False(hurt.enabled || hurt.gameObject.activeSelf);
            Assert.True(plain.enemy.EnemyParent.GetComponentInChildren<HurtCollider>().isActiveAndEnabled);
            Assert.Empty(bomb.anim.soundMelee.Sounds);
            Assert.Empty(bomb.anim.deathParticles);

            // Animation event methods with a prefix from a class whose name starts with
            // PatchPillager; there must be 19.
            var events = typeof(EnemyBombThrowerAnim).GetMethods().Where(m => m.Name.StartsWith("Event") &&
                HarmonyLib.Harmony.GetPatchInfo(m)?.Prefixes.Any(p => p.PatchMethod.DeclaringType.Name.StartsWith("PatchPillager")) == true);
            Assert.Equal(19, events.Count());
            BundleKit.FillSounds(bomb.anim); // sounds back, to see the events themselves do nothing
            // Each event plays nothing on the Pillager but exactly one sound on the plain thrower.
            foreach (MethodInfo e in events)
            {
                Sound.Played.Clear();
                e.Invoke(bomb.anim, null);
                Assert.Empty(Sound.Played);
                e.Invoke(plain.anim, null);
                Assert.Single(Sound.Played);
            }
            Sound.Played.Clear();
            plain.anim.EventHurt(); // the Evoker's own mute
            Assert.Single(Sound.Played);

            // A grabbable crate one unit up, between the two throwers, gives the melee, attack and
            // head-breaker logic something nearby.
            var crate = new GameObject("Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") }.AddComponent<PhysGrabObject>();
            crate.gameObject.AddComponent<BoxCollider>().transform.position = Vector3.up;
            EngineLoop.RunFrame();
            // The Pillager starts neither, while the plain thrower attacks and its head goes to
            // Lose.
            Assert.False(bomb.MeleeSetLogic() || bomb.AttackSetLogic());
            Assert.True(plain.AttackSetLogic());
            Assert.Equal(EnemyBombThrowerHead.State.Lose, plain.head.currentState);
            plain.head.OnHurtColliderHit();
            Assert.Equal(EnemyBombThrowerHead.State.Attachable, plain.head.currentState);
            // With headGrown false, the Pillager's head-breaker logic leaves the crate alone,
            // while the plain thrower's gives it a heavy break impulse.
            bomb.headGrown = false;
            bomb.TorsoHeadBreakerLogic();
            Assert.False(crate.heavyBreakImpulse);
            plain.TorsoHeadBreakerLogic();
            Assert.True(crate.heavyBreakImpulse);
            // After 5.1 s only the plain thrower has grown its head back, and the Pillager's head
            // turns a request for Attachable into Idle.
            EngineLoop.RunSeconds(5.1f);
            Assert.Equal((false, true), (bomb.headGrown, plain.headGrown));
            bomb.head.UpdateState(EnemyBombThrowerHead.State.Attachable);
            Assert.Equal(EnemyBombThrowerHead.State.Idle, bomb.head.currentState);
            Assert.True(plain.MeleeSetLogic());
        }

        [Fact]
        public void ArrowsHurtEnemiesBreakValuablesKnockDoorsOffAndPopBalloons()
        {
            var player = Level();
            player.transform.position = Z(8f);
            // Only the view id is used, as the shooter of the shots raised below.
            int owner = Spawn(BundleAssets.Pillager, Z(-20f)).enemy.PhotonView.ViewID;
            var other = Spawn(BundleAssets.PlainBombThrower, new Vector3(-10f, 0f, 5f)).GetComponent<EnemyHealth>();
            // A box collider at (x, 1, 5) on the named layer; on Default it is a trigger.
            GameObject Box(float x, string layer, params System.Type[] parts)
            {
                var go = new GameObject("Box " + x) { layer = LayerMask.NameToLayer(layer) };
                go.transform.position = new Vector3(x, 1f, 5f);
                go.AddComponent<BoxCollider>().isTrigger = layer == "Default";
                foreach (System.Type t in parts) go.AddComponent(t);
                return go;
            }
            var detector = Box(-5f, "PhysGrabObject", typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector),
                typeof(PhysGrabObject)).GetComponent<PhysGrabObjectImpactDetector>();
            GameObject door = Box(5f, "PhysGrabObjectHinge", typeof(Rigidbody), typeof(HingeJoint), typeof(PhysGrabHinge), typeof(PhysGrabObject));
            door.GetComponent<Rigidbody>().isKinematic = true;
            var balloon = Box(0f, "Default", typeof(BirthdayBoyBalloon)).GetComponent<BirthdayBoyBalloon>();
            EngineLoop.RunFrame();

            // Four arrows fly along +z from x -10, -5, 0 and 5 at height 1, one each at the enemy,
            // the valuable, the balloon and the door.
            for (int i = 0; i < 4; i++)
                Assert.True(PillagerNetwork.RaiseShot(owner, 1, i + 1, new Vector3(5f * i - 10f, 1f, 0f), Vector3.forward, 20f, 3f, 0));
            EngineLoop.RunSeconds(0.5f);

            // The enemy starts at 100 and the arrow takes 40.
            Assert.Equal(100 - 40, other.healthCurrent);
            Assert.Equal(1, detector.heavyBreaks);
            Assert.True(door.GetComponent<PhysGrabHinge>().broken);
            Assert.True(door.GetComponent<Rigidbody>().velocity.z > 0f);
            Assert.True(balloon.popped);
            Assert.Equal(60, player.playerHealth.health); // the arrow past the balloon flew on into the player
            // Four hit packets: one with field 7 at 1, like the player hit in the first test, and
            // three at 2.
            Assert.Equal(new[] { 1, 2, 2, 2 }, Raised("_hitEvent").Select(p => (int)p[7]).OrderBy(r => r));
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void ShotPacketsAreCheckedAndWaitForTheArrowPrefab()
        {
            Level();
            int owner = Spawn(BundleAssets.Pillager, Z(20f)).enemy.PhotonView.ViewID;
            // 13 fields: level, owner view id, then the shot fields traced above, ending with
            // speed 20, flight limit 3 and a last 0.
            object[] Packet(int level, int shotId) => new object[] { level, owner, 1, shotId, 0f, 1f, 10f, 0f, 0f, 1f, 20f, 3f, 0 };
            var shot = Event("_shotEvent");
            // A two-player room, so a packet from actor 2 is told apart from one sent by the
            // master, actor 1.
            PhotonNetwork.StandInOpenRoom(2);
            try
            {
                shot.Deliver(Packet(0, 1).Take(12).ToArray(), 1); // a field short
                shot.Deliver(Packet(0, 2), 2); // not from the master
                shot.Deliver(Packet(1, 3), 1); // from another level
                Assert.Equal(0, Arrows());
                // A full packet from the master for level 0 spawns the arrow.
                shot.Deliver(Packet(0, 4), 1);
                Assert.Equal(1, Arrows());
            }
            finally { PhotonNetwork.StandInCloseRoom(); }

            var prefab = typeof(PillagerNetwork).GetField("_arrowPrefab", BindingFlags.NonPublic | BindingFlags.Static);
            var arrowPrefab = (GameObject)prefab.GetValue(null);
            // With the prefab cleared a valid packet spawns nothing yet; setting the prefab again
            // spawns the waiting shot, making two arrows.
            prefab.SetValue(null, null);
            try
            {
                shot.Deliver(Packet(0, 5), 1);
                Assert.Equal(1, Arrows());
            }
            finally { PillagerNetwork.SetArrowPrefab(arrowPrefab); }
            Assert.Equal(2, Arrows());
        }
    }
}
