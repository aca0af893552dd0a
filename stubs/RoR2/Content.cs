// Stand-in for the game's content: the body, master and projectile catalogs with their prefabs (each projectile
// with a ghost prefab), and the scene, made the same on both peers with fixed net ids.
using System;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class Content
    {
        public static GameObject hostBody, clientBody, dummy;

        public static void Build()
        {
            Physics.IgnoreLayerCollision(LayerIndex.projectile.intVal, LayerIndex.projectile.intVal);

            GameObject playerBody = Body("PlayerBody", 200f);
            GameObject dummyBody = Body("DummyBody", 1000f);
            BodyCatalog.allBodyPrefabs = new[] { playerBody, dummyBody };
            MasterCatalog.allMasters = new[] { new GameObject("PlayerMaster", true).AddComponent<CharacterMaster>() };

            GameObject rocket = Projectile("Rocket", 40f, 5f, false);
            rocket.AddComponent<ProjectileImpactExplosion>();

            GameObject grenade = Projectile("Grenade", 40f, 5f, true);
            grenade.GetComponent<ProjectileController>().allowPrediction = false;
            ProjectileImpactExplosion fuse = grenade.AddComponent<ProjectileImpactExplosion>();
            fuse.lifetime = 0.45f;
            fuse.destroyOnEnemy = false;
            fuse.destroyOnWorld = false;
            fuse.blastRadius = 6f;

            GameObject saw = Projectile("Saw", 20f, 1.5f, false);
            GameObject hitBox = new GameObject("SawHitBox", true);
            hitBox.transform.parent = saw.transform;
            hitBox.transform.localScale = new Vector3(2f, 2f, 2f);
            saw.AddComponent<HitBoxGroup>().hitBoxes = new[] { hitBox.AddComponent<HitBox>() };
            saw.AddComponent<ProjectileOverlapAttack>();

            GameObject pod = Projectile("Pod", 15f, 2f, false);
            pod.AddComponent<VehicleSeat>();

            GameObject orb = Projectile("Orb", 25f, 3f, false, typeof(ProjectileControllerTrigger));
            orb.GetComponent<Collider>().isTrigger = true;
            orb.AddComponent<ProjectileImpactExplosion>().blastRadius = 2f;

            GameObject beacon = Projectile("Beacon", 30f, 3f, false);
            beacon.AddComponent<ProjectileBeaconDeployer>();

            GameObject[] projectiles = { rocket, grenade, saw, pod, orb, beacon };
            ProjectileCatalog.SetProjectilePrefabs(projectiles);
            foreach (GameObject prefab in projectiles) ClientScene.RegisterPrefab(prefab);

            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Box("Wall", new Vector3(0f, 5f, -15f), new Vector3(20f, 10f, 1f));
            hostBody = Place(playerBody, "HostBody", new Vector3(0f, 1f, -30f), 1);
            clientBody = Place(playerBody, "ClientBody", new Vector3(0f, 1f, 0f), 2);
            dummy = Place(dummyBody, "Dummy", new Vector3(0f, 1f, 15f), 3);
            new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
        }

        private static GameObject Body(string name, float health)
        {
            GameObject body = new GameObject(name, true);
            body.AddComponent<NetworkIdentity>();
            body.AddComponent<CharacterBody>();
            body.AddComponent<CharacterMotor>();
            HealthComponent healthComponent = body.AddComponent<HealthComponent>();
            healthComponent.fullHealth = health;
            GameObject hurtBox = new GameObject(name + "HurtBox", true) { layer = LayerIndex.entityPrecise.intVal };
            hurtBox.transform.parent = body.transform;
            hurtBox.AddComponent<SphereCollider>().radius = 1f;
            hurtBox.AddComponent<HurtBox>().healthComponent = healthComponent;
            return body;
        }

        private static GameObject Place(GameObject prefab, string name, Vector3 position, uint netId)
        {
            GameObject obj = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            obj.name = name;
            // In UNet the server assigns net ids when it spawns an object; here each scene copy
            // gets a fixed id, so both peers agree on it without spawning.
            obj.GetComponent<NetworkIdentity>().SetNetId(netId);
            return obj;
        }

        private static void Box(string name, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name) { layer = LayerIndex.world.intVal };
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
        }

        private static GameObject Projectile(string name, float speed, float lifetime, bool gravity, Type controllerType = null)
        {
            GameObject projectile = new GameObject(name, true) { layer = LayerIndex.projectile.intVal };
            projectile.AddComponent<NetworkIdentity>();
            ProjectileController controller = (ProjectileController)projectile.AddComponent(controllerType ?? typeof(ProjectileController));
            controller.ghostPrefab = Ghost(name + "Ghost");
            projectile.AddComponent<Rigidbody>().useGravity = gravity;
            projectile.AddComponent<SphereCollider>().radius = 0.3f;
            ProjectileSimple simple = projectile.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            projectile.AddComponent<ProjectileNetworkTransform>();
            return projectile;
        }

        private static GameObject Ghost(string name)
        {
            GameObject ghost = new GameObject(name, true);
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<MeshRenderer>();
            ghost.AddComponent<TrailRenderer>();
            ghost.AddComponent<ParticleSystem>();
            ghost.AddComponent<ParticleSystemRenderer>();
            ghost.AddComponent<Light>();
            return ghost;
        }
    }
}
