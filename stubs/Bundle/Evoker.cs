// Stand-in for the bundle's Evoker prefab (on the bomb thrower base), its fang prefab and its EnemySetup,
// wired as the editor would: blank models, placeholder clips, particles and controllers.
using Illagers;
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        public static GameObject EvokerFangPrefab;

        static partial void BuildEvoker()
        {
            EvokerFangPrefab = BuildEvokerFang();

            GameObject root = BundleKit.BombThrowerBase("Evoker", 100, out GameObject controller);
            var visuals = controller.AddComponent<EvokerVisuals>();
            Animator walk = BundleKit.Model(controller, "Evoker Without Hands", BundleKit.Controller("EvokerWalk", ("Stand", 1f), ("Walk", 1f)));
            Animator cast = BundleKit.Model(controller, "Evoker", BundleKit.Controller("EvokerCast", ("Cast", 2f)));
            cast.gameObject.SetActive(false);
            visuals.WalkModel = walk.gameObject;
            visuals.WalkAnimator = walk;
            visuals.CastModel = cast.gameObject;
            visuals.CastAnimator = cast;
            visuals.SummonCastParticles = new[] { Quiet(cast.gameObject, "Summon Hand L"), Quiet(cast.gameObject, "Summon Hand R") };
            visuals.FangCastParticles = new[] { Quiet(cast.gameObject, "Fang Hand L"), Quiet(cast.gameObject, "Fang Hand R") };
            visuals.AudioSource = Source(controller, "Voice");
            visuals.IdleClips = BundleKit.Clips("EvokerIdle");
            visuals.CastClips = BundleKit.Clips("EvokerCast");
            visuals.HurtClips = BundleKit.Clips("EvokerHurt");
            visuals.DeathClips = BundleKit.Clips("EvokerDeath");

            var evoker = controller.AddComponent<EvokerBehaviour>();
            evoker.Visuals = visuals;
            evoker.VexSetup = Vex;
            evoker.VexPrefab = Vex != null && Vex.spawnObjects.Count > 0 ? Vex.spawnObjects[0].Prefab : null;
            evoker.FangPrefab = EvokerFangPrefab;
            evoker.TotemPrefab = Totem;
            evoker.SpellOrigin = BundleKit.Child(controller, "Spell Origin", new Vector3(0f, 1.2f, 0.5f)).transform;
            evoker.SummonPoints = new[]
            {
                BundleKit.Child(controller, "Summon Point 1", new Vector3(-1.5f, 1f, 0.5f)).transform,
                BundleKit.Child(controller, "Summon Point 2", new Vector3(1.5f, 1f, 0.5f)).transform,
                BundleKit.Child(controller, "Summon Point 3", new Vector3(0f, 1f, -1.5f)).transform,
            };
            Evoker = BundleKit.Setup("Evoker", root);
        }

        // The fang: a root that stays on the ground, a buried visual root that rises 1 m, a trigger hit box.
        private static GameObject BuildEvokerFang()
        {
            var root = new GameObject("EvokerFang");
            var fang = root.AddComponent<EvokerFang>();
            fang.VisualRoot = BundleKit.Child(root, "Visual Root", new Vector3(0f, -1f, 0f)).transform;
            var mesh = BundleKit.Add<MeshRenderer>(fang.VisualRoot.gameObject, "Fang Model", new Vector3(0f, 0.5f, 0f));
            // Unity's Shader has no public constructor and shaders are looked up with Shader.Find;
            // this builds one from its name instead.
            mesh.sharedMaterial = new Material(new Shader("Standard"));
            fang.HitVolume = root.AddComponent<BoxCollider>();
            fang.HitVolume.isTrigger = true;
            fang.HitVolume.center = new Vector3(0f, 0.5f, 0f);
            fang.AudioSource = Source(root, "Fang Audio");
            fang.AttackClip = BundleKit.Clip("EvokerFangAttack");
            fang.RiseParticles = Quiet(root, "Rise Particles");
            return root;
        }

        // Particles the code starts itself (Play On Awake off).
        private static ParticleSystem Quiet(GameObject parent, string name)
        {
            ParticleSystem ps = BundleKit.Particles(parent, name);
            var main = ps.main;
            main.playOnAwake = false;
            return ps;
        }

        private static AudioSource Source(GameObject parent, string name)
        {
            var source = BundleKit.Add<AudioSource>(parent, name);
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            return source;
        }
    }
}
