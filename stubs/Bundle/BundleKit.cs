// Stand-in for the editor's work on the bundle's prefabs: blank objects, models, clips and controllers.
using Photon.Pun;
using UnityEngine;

namespace Bundle
{
    public static class BundleKit
    {
        // The game's enemy shader holds the overlay the mods' hurt flash writes.
        private static readonly Shader EnemyShader = new Shader("Hurtable/Enemy", "_ColorOverlay", "_ColorOverlayAmount");

        public static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        public static T Add<T>(GameObject parent, string name, Vector3 localPosition = default) where T : Component
            => Child(parent, name, localPosition).AddComponent<T>();

        public static AudioClip Clip(string name, float length = 0.5f) => new AudioClip(name, length);

        public static AudioClip[] Clips(string name, int count = 2)
        {
            var clips = new AudioClip[count];
            for (int i = 0; i < count; i++) clips[i] = Clip(name + (i + 1));
            return clips;
        }

        public static Sound Sound(string name) => new Sound { Sounds = new[] { Clip(name) } };

        // Every Sound field of a game component gets a placeholder clip named after the field.
        public static void FillSounds(Component component)
        {
            foreach (var field in component.GetType().GetFields())
                if (field.FieldType == typeof(Sound)) field.SetValue(component, Sound(field.Name));
        }

        // A controller whose states are the clips, each named after its state.
        public static RuntimeAnimatorController Controller(string name, params (string state, float length)[] states)
        {
            var clips = new AnimationClip[states.Length];
            for (int i = 0; i < states.Length; i++) clips[i] = new AnimationClip(states[i].state, states[i].length);
            return new RuntimeAnimatorController(name, clips);
        }

        // A blank model: a 1 m box mesh renderer with the enemy material, under an animator.
        public static Animator Model(GameObject parent, string name, RuntimeAnimatorController controller)
        {
            GameObject model = Child(parent, name);
            var animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            var mesh = Add<MeshRenderer>(model, "Mesh");
            mesh.sharedMaterial = new Material(EnemyShader);
            return animator;
        }

        public static ParticleSystem Particles(GameObject parent, string name) => Add<ParticleSystem>(parent, name);

        public static EnemySetup Setup(string name, GameObject prefab)
        {
            var setup = new EnemySetup();
            setup.name = "Enemy - " + name;
            setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, ResourcePath = "Enemies/" + prefab.name, Prefab = prefab });
            return setup;
        }

        // The game's enemy base: an EnemyParent root, Enable/Controller with Enemy and its parts.
        public static GameObject EnemyBase(string name, int health, out GameObject controller)
        {
            var root = new GameObject(name);
            var parent = root.AddComponent<EnemyParent>();
            GameObject enable = Child(root, "Enable");
            controller = Child(enable, "Controller");
            controller.layer = LayerMask.NameToLayer("Enemy");
            parent.Enemy = controller.AddComponent<Enemy>();
            parent.EnableObject = enable;
            controller.AddComponent<PhotonView>();
            controller.AddComponent<EnemyHealth>().health = health;
            controller.AddComponent<EnemyNavMeshAgent>();
            controller.AddComponent<EnemyStateStunned>();
            var body = controller.AddComponent<CapsuleCollider>();
            body.center = Vector3.up;
            body.height = 2f;
            body.radius = 0.4f;
            return root;
        }

        // The vanilla hurt collider under the controller: a trigger box that hurts players on touch.
        public static HurtCollider HurtCollider(GameObject controller, Vector3 localPosition)
        {
            var hurt = Add<HurtCollider>(controller, "Hurt Collider", localPosition);
            hurt.gameObject.layer = LayerMask.NameToLayer("HurtCollider");
            var box = hurt.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            return hurt;
        }

        // The bomb thrower base the Pillager and the Evoker are built on (and the plain bomb thrower is).
        public static GameObject BombThrowerBase(string name, int health, out GameObject controller)
        {
            GameObject root = EnemyBase(name, health, out controller);
            var vision = controller.AddComponent<EnemyVision>();
            vision.VisionDotStanding = 0.4f;
            vision.VisionDotCrouch = 0.5f;
            vision.VisionDotCrawl = 0.7f;
            vision.PhysObjectVisionDot = 0.1f;
            var bomb = controller.AddComponent<EnemyBombThrower>();
            bomb.enemy = controller.GetComponent<Enemy>();
            bomb.anim = Add<EnemyBombThrowerAnim>(controller, "Anim");
            bomb.anim.controller = bomb;
            FillSounds(bomb.anim);
            bomb.anim.teleportParticles = new[] { Particles(bomb.anim.gameObject, "Teleport Particles") };
            bomb.anim.headDetachParticles = new[] { Particles(bomb.anim.gameObject, "Head Detach Particles") };
            bomb.anim.deathParticles = new[] { Particles(bomb.anim.gameObject, "Death Particles") };
            bomb.head = Add<EnemyBombThrowerHead>(controller, "Head", new Vector3(0f, 1.8f, 0f));
            bomb.head.controller = bomb;
            FillSounds(bomb.head);
            var headCollider = bomb.head.gameObject.AddComponent<SphereCollider>();
            headCollider.radius = 0.3f;
            bomb.headCollider = headCollider;
            HurtCollider(controller, new Vector3(0f, 1f, 0.8f));
            return root;
        }
    }
}
