// Stand-in for the bundle's Totem of Undying item (a revive drone carrying TotemOfUndying) and, beside it,
// the game's plain revive drone without the totem: blank model, placeholder clips and particles.
using Illagers;
using Photon.Pun;
using UnityEngine;

namespace Bundle
{
    public static partial class BundleAssets
    {
        static partial void BuildTotem()
        {
            Totem = ReviveDrone("Item Totem Of Undying");
            var totem = Totem.AddComponent<TotemOfUndying>();
            // Under the root, not under the model: the exit animation scales the model to zero.
            ParticleSystem burst = BundleKit.Particles(Totem, "Totem Revive Particles");
            var main = burst.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1f;
            main.startLifetime = 1.5f;
            totem.ReviveParticles = new[] { burst };
            totem.ReviveSounds = BundleKit.Clips("Totem Revive", 2);

            PlainReviveDrone = ReviveDrone("Item Revive Drone");
        }

        // The drone item: a grab object with its impact detector, the revive item with its sounds and
        // particles, a humming source that plays on awake and the blank model under Enable.
        private static GameObject ReviveDrone(string name)
        {
            var root = new GameObject(name);
            root.layer = LayerMask.NameToLayer("PhysGrabObject");
            root.AddComponent<PhotonView>();
            var body = root.AddComponent<Rigidbody>();
            body.mass = 0.5f;
            root.AddComponent<PhysGrabObject>().rb = body;
            root.GetComponent<PhysGrabObject>().impactDetector = root.AddComponent<PhysGrabObjectImpactDetector>();
            var hum = root.AddComponent<AudioSource>();
            hum.clip = BundleKit.Clip("Drone Hum", 2f);
            hum.loop = true;
            hum.playOnAwake = true;

            var item = root.AddComponent<ItemReviveItem>();
            BundleKit.FillSounds(item);
            ParticleSystem vanilla = BundleKit.Particles(root, "Revive Particles");
            var vanillaMain = vanilla.main;
            vanillaMain.playOnAwake = false;
            item.reviveParticles = vanilla;

            GameObject meshAndColliders = BundleKit.Child(BundleKit.Child(root, "Enable"), "Mesh and Colliders");
            var collider = meshAndColliders.AddComponent<BoxCollider>();
            collider.size = new Vector3(0.3f, 0.4f, 0.3f);
            GameObject reviver = BundleKit.Child(BundleKit.Child(meshAndColliders, "Mesh"), "reviver");
            reviver.transform.localScale = Vector3.one * 0.15f;
            reviver.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Standard"));
            return root;
        }
    }
}
