// Stand-in for the bundle's Vex prefab (a Slow Mouth carrying VexBehaviour and VexVisuals, summoned by the
// Evoker, kept out of the natural pools) and for a plain Slow Mouth that shows what stays vanilla.
using System.Collections.Generic;
using System.Reflection;
using Illagers;
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        static partial void BuildVex()
        {
            GameObject root = SlowMouthBase("Vex", out GameObject controller, out EnemySlowMouth mouth);
            var vex = controller.AddComponent<VexBehaviour>();
            var visuals = controller.AddComponent<VexVisuals>();
            vex.Visuals = visuals;

            // The health stays the Slow Mouth's: VexBehaviour sets VexTuning.MaxHealth (15) itself.
            // The model sits on the mouth's center; the sword (AttackOrigin) is half a metre ahead of it.
            var controllerAsset = BundleKit.Controller("Vex", (VexTuning.AnimStateFly, 1f), (VexTuning.AnimStateAttack, 0.8f));
            visuals.ModelAnimator = BundleKit.Model(mouth.enemyVisuals.gameObject, "Vex Model", controllerAsset);
            visuals.ModelAnimator.transform.localPosition = mouth.centerTransform.localPosition;
            vex.AttackOrigin = BundleKit.Child(visuals.ModelAnimator.gameObject, "Sword", new Vector3(0f, 0f, 0.5f)).transform;
            visuals.AudioSource = BundleKit.Add<AudioSource>(controller, "Vex Voice", new Vector3(0f, 1f, 0f));
            visuals.AudioSource.playOnAwake = false;
            visuals.IdleClips = BundleKit.Clips("Vex Idle", 3);
            visuals.ChargeClips = BundleKit.Clips("Vex Charge");
            visuals.AttackClips = BundleKit.Clips("Vex Sword Hit");
            visuals.HurtClips = BundleKit.Clips("Vex Hurt");
            visuals.DeathClips = BundleKit.Clips("Vex Death");
            visuals.DeathBurst = BundleKit.Particles(mouth.enemyVisuals.gameObject, "Death Burst");
            var burst = visuals.DeathBurst.main;
            burst.playOnAwake = false;
            burst.loop = false;
            burst.duration = 0.5f;
            burst.startLifetime = 1f;

            Vex = BundleKit.Setup("Vex", root);
            PlainSlowMouth = BundleKit.Setup("Slow Mouth", SlowMouthBase("Slow Mouth", out _, out _));
        }

        // The game's Slow Mouth on the enemy base: its brain, anim, puke, transforms, body and spawn particles.
        private static GameObject SlowMouthBase(string name, out GameObject controller, out EnemySlowMouth mouth)
        {
            GameObject root = BundleKit.EnemyBase(name, 100, out controller);
            mouth = controller.AddComponent<EnemySlowMouth>();
            BundleKit.FillSounds(mouth);
            mouth.centerTransform = BundleKit.Child(controller, "Center", new Vector3(0f, 1f, 0f)).transform;
            controller.GetComponent<Enemy>().CenterTransform = mouth.centerTransform;
            mouth.followTarget = BundleKit.Child(controller, "Follow Target", new Vector3(0f, 1f, 0f)).transform;
            mouth.enemyVisuals = BundleKit.Child(controller, "Visuals").transform;
            mouth.enemyRigidbody = BundleKit.Add<EnemyRigidbody>(controller, "Rigidbody", new Vector3(0f, 1f, 0f));
            mouth.enemyRigidbody.rb = mouth.enemyRigidbody.gameObject.AddComponent<Rigidbody>();
            mouth.enemyRigidbody.rb.useGravity = false;
            mouth.enemySlowMouthAnim = BundleKit.Add<EnemySlowMouthAnim>(mouth.enemyVisuals.gameObject, "Anim");
            mouth.enemySlowMouthAnim.enemySlowMouth = mouth;
            BundleKit.FillSounds(mouth.enemySlowMouthAnim);
            mouth.semiPuke = BundleKit.Add<SemiPuke>(controller, "Puke", new Vector3(0f, 1f, 0.3f));
            mouth.semiPuke.pukeParticles = new[] { BundleKit.Particles(mouth.semiPuke.gameObject, "Puke Particles") };
            var puke = mouth.semiPuke.pukeParticles[0].main;
            puke.playOnAwake = false;
            // The editor fills the private serialized list of spawn particles.
            var spawn = BundleKit.Particles(controller, "Spawn Particles");
            var main = spawn.main;
            main.playOnAwake = false;
            var list = (List<ParticleSystem>)typeof(EnemySlowMouth)
                .GetField("spawnParticles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mouth);
            list.Add(spawn);
            return root;
        }
    }
}
