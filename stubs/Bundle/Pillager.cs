// Stand-in for the bundle's Pillager prefab: the game's bomb thrower carrying PillagerBehaviour and
// PillagerVisuals (blank model, placeholder controller, loaded arrow, voice pools), its arrow prefab, its
// EnemySetup; and a plain bomb thrower without the mod's parts.
using Illagers;
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        static partial void BuildPillager()
        {
            // The prefab keeps the bomb thrower's 100 health; PillagerBehaviour sets PillagerHealth.
            GameObject prefab = BombThrower("Pillager", out GameObject controller);

            GameObject visualsObject = BundleKit.Child(controller, "Visuals");
            var visuals = visualsObject.AddComponent<PillagerVisuals>();
            visuals.ModelAnimator = BundleKit.Model(visualsObject, "Pillager Model", BundleKit.Controller("Pillager Controller",
                (PillagerTuning.AnimStateStand, 2f), (PillagerTuning.AnimStateWalk, 1f), (PillagerTuning.AnimStateWalkLoaded, 1f),
                (PillagerTuning.AnimStateDraw, 1.5f), (PillagerTuning.AnimStateReady, 1f), (PillagerTuning.AnimStateFire, 0.35f)));
            GameObject crossbow = BundleKit.Child(visuals.ModelAnimator.gameObject, "Crossbow", new Vector3(0.2f, 1.4f, 0.4f));
            visuals.LoadedArrow = BundleKit.Add<MeshRenderer>(crossbow, "Loaded Arrow").gameObject;
            visuals.LoadedArrow.SetActive(false);
            visuals.AudioSource = visualsObject.AddComponent<AudioSource>();
            visuals.AudioSource.playOnAwake = false;
            visuals.IdleClips = BundleKit.Clips("pillager_idle", 3);
            visuals.HurtClips = BundleKit.Clips("pillager_hurt");
            visuals.DeathClips = BundleKit.Clips("pillager_death");
            visuals.ChargeClips = BundleKit.Clips("crossbow_loading");
            visuals.ShootClips = BundleKit.Clips("crossbow_shoot");
            visuals.HitClips = BundleKit.Clips("crossbow_hit");

            var behaviour = controller.AddComponent<PillagerBehaviour>();
            behaviour.Visuals = visuals;
            behaviour.Muzzle = BundleKit.Child(crossbow, "Muzzle", new Vector3(0f, 0f, 0.3f)).transform;
            behaviour.ArrowPrefab = Arrow();
            Pillager = BundleKit.Setup("Pillager", prefab);

            PlainBombThrower = BundleKit.Setup("Bomb Thrower", BombThrower("Bomb Thrower", out _));
        }

        // The game's bomb thrower with its physical body (the child the enemy turns by).
        private static GameObject BombThrower(string name, out GameObject controller)
        {
            GameObject root = BundleKit.BombThrowerBase(name, 100, out controller);
            BundleKit.Add<EnemyRigidbody>(controller, "Rigidbody");
            return root;
        }

        // The arrow: the projectile on the root, a visible shaft and a trail.
        private static GameObject Arrow()
        {
            var arrow = new GameObject("PillagerArrow").AddComponent<PillagerArrowProjectile>();
            arrow.VisualRoot = BundleKit.Add<MeshRenderer>(arrow.gameObject, "Visual").gameObject;
            BundleKit.Particles(arrow.gameObject, "Trail");
            return arrow.gameObject;
        }
    }
}
