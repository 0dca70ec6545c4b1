// Stand-in for the bundle's Vindicator prefab: the game's robe (EnemyRobe with its anim, smoke, hurt
// collider and the health events wired to it) carrying VindicatorBehaviour and VindicatorVisuals; and a
// plain robe without the mod's parts.
using Illagers;
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        static partial void BuildVindicator()
        {
            GameObject prefab = RobeBase("Vindicator", out GameObject controller, out EnemyRobe robe);
            var visuals = controller.AddComponent<VindicatorVisuals>();
            visuals.ModelAnimator = BundleKit.Model(controller, "Vindicator Model", BundleKit.Controller("Vindicator Controller",
                (VindicatorTuning.AnimStateIdle, 2f), (VindicatorTuning.AnimStateWalk, 1f),
                (VindicatorTuning.AnimStateChase, 0.6f), (VindicatorTuning.AnimStateAttack, 0.5f)));
            visuals.AudioSource = controller.AddComponent<AudioSource>();
            visuals.IdleClips = BundleKit.Clips("vindicator_idle");
            visuals.HurtClips = BundleKit.Clips("vindicator_hurt");
            visuals.DeathClips = BundleKit.Clips("vindicator_death", 1);
            visuals.Hit1Clips = BundleKit.Clips("vindicator_hit1_", 1);
            visuals.Hit2Clips = BundleKit.Clips("vindicator_hit2_", 1);
            visuals.Hit3Clips = BundleKit.Clips("vindicator_hit3_", 1);
            visuals.HeavyHitParticles = BundleKit.Particles(controller, "Heavy Hit Particles");

            var behaviour = controller.AddComponent<VindicatorBehaviour>();
            behaviour.Visuals = visuals;
            behaviour.AttackOrigin = BundleKit.Child(controller, "Attack Origin", new Vector3(0f, 1.07f, 0.3f)).transform;
            behaviour.AttackBlockMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                "PhysGrabObjectHinge", "StaticGrabObject");
            Vindicator = BundleKit.Setup("Vindicator", prefab);

            PlainRobe = BundleKit.Setup("Robe", RobeBase("Robe", out _, out _));
        }

        // The game's robe: EnemyRobe on the controller, its anim (sounds) and hurt collider under the
        // visual, the trailing smoke, and EnemyHealth's events pointing at the robe.
        private static GameObject RobeBase(string name, out GameObject controller, out EnemyRobe robe)
        {
            GameObject root = BundleKit.EnemyBase(name, 200, out controller);
            robe = controller.AddComponent<EnemyRobe>();
            GameObject anim = BundleKit.Child(BundleKit.Child(controller, "Visual"), "Main Animation");
            robe.robeAnim = anim.AddComponent<EnemyRobeAnim>();
            BundleKit.FillSounds(robe.robeAnim);
            BundleKit.HurtCollider(anim, new Vector3(0f, 1f, 0.8f));
            var smoke = BundleKit.Add<EnemyRobePersistent>(controller, "Robe Persistent");
            smoke.particleConstant = BundleKit.Particles(smoke.gameObject, "Smoke");
            var health = controller.GetComponent<EnemyHealth>();
            health.onHurt.AddPersistentListener(robe, nameof(EnemyRobe.OnHurt));
            health.onObjectHurt.AddPersistentListener(robe, nameof(EnemyRobe.OnHurt));
            health.onDeath.AddPersistentListener(robe, nameof(EnemyRobe.OnDeath));
            return root;
        }
    }
}
