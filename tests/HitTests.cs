/*
 * Tests the host's side of client-owned shots and the client's local sandbox. Owned and Attach
 * give the host a ClientOwnedProjectile for a rocket owned by a raw peer, after that peer's Hello
 * and, for a confirmed shot, its Simulating message. The tests then feed impact and attack reports
 * into it, either directly or over the wire, and read the host's log. Other tests read the logs of
 * whole sessions, or run code inside InProcess.InsideLocalSimulation to see what the client
 * blocks.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ClientPredictedProjectiles.Tests
{
    public class HitTests
    {
        /// <summary>A modded client's confirmed rocket as the host has it, flying from z 5 towards the dummy.</summary>
        private static ClientOwnedProjectile Owned(RawPeer client, ushort predictionId, bool confirmed = true)
        {
            // Announces the peer as a modded client that simulates projectiles; the Simulating
            // message then confirms this prediction id, with 1 as the same shot value that the
            // reports below carry.
            client.Send(HandshakeTests.Hello, w =>
            {
                w.Write(NetProtocol.ProtocolVersion);
                w.Write((byte)NetProtocol.ClientFeatures.SimulatesProjectiles);
            });
            if (confirmed)
                client.Send(HandshakeTests.Simulating, w =>
                {
                    w.WritePackedUInt32(predictionId);
                    w.WritePackedUInt32(1);
                });
            // Pump before attaching, so the host has handled both messages by the time the
            // projectile is attached.
            InProcess.Pump();
            return Attach(predictionId);
        }

        private static ClientOwnedProjectile Attach(ushort predictionId)
        {
            // The rocket starts at z 5, so reports centred on z 5 sit on the host copy, and the
            // one at z 60 is 55 m away from it.
            RoR2.Projectile.ProjectileController controller = Object.Instantiate(InProcess.Prefab("Rocket"), new Vector3(0f, 1f, 5f), Quaternion.identity)
                .GetComponent<RoR2.Projectile.ProjectileController>();
            controller.owner = InProcess.Find("ClientBody");
            // Attaching uses the rocket prefab's profile and the first server connection as the
            // owner's, and ties the shot to the given prediction id.
            return ClientOwnedProjectile.Attach(controller, ProjectileProfiles.Get(controller), NetworkServer.connections[0], predictionId);
        }

        [Fact]
        public void TheClientsShotsRunLocallyWithDamageAndSendsBlocked()
        {
            string client = Sessions.Default.Client;
            Assert.Contains("[sandbox] blocked network send", client); // its saw's hits are not sent as the game would
            Assert.DoesNotContain(" took ", client);
            string beacons = Sessions.Beacons.Client;
            // Exactly three throws are logged, because after the fallback message Beacons stop
            // being simulated locally and cannot throw there again.
            Assert.Equal(3, Session.Count(beacons, "Beacon: ProjectileController.OnCollisionEnter threw while simulated locally"));
            Assert.Contains("Beacon keeps failing when simulated locally; using plain prediction for it for the rest of this session.", beacons);
        }

        [Fact]
        public void TheOwnRocketExplodesLocallyAtTheDummyWithItsEffectAndSound()
        {
            using (InProcess.FireRocket(out _, out _))
            {
                // Fifty steps give the rocket time to reach the dummy from z 1.5.
                InProcess.Step(50);
                // The host is a raw peer that replays nothing, so only the local copy can have exploded.
                string log = InProcess.TakeLog();
                Assert.Contains("[game] effect Explosion at (0.00, 1.00, 13.70)", log);
                Assert.Contains("[game] sound Explosion at (0.00, 1.00, 13.70)", log);
            }
        }

        [Fact]
        public void TheClientReportsItsImpactsAndHitsAndAnnouncesEachShot()
        {
            Session session = Sessions.Default;
            Assert.Matches(@"\[Rocket#\d+\] owner impact on DummyBodyHurtBox at age", session.Host);
            Assert.Matches(@"\[Orb#\d+\] owner impact on DummyBodyHurtBox at age", session.Host);
            // Every shot was confirmed, so no report was left waiting on a missing Simulating
            // message.
            Assert.DoesNotContain("owner did not confirm simulating", session.Host);
            Assert.Contains("[game] effect HitSpark", session.Client); // the blasts' hit effects play locally
            // The rocket's, grenade's and orb's blasts and the saw's overlap hit the dummy once each.
            Assert.Contains("client left; Dummy health 920/1000", session.Host);
        }

        [Fact]
        public void TheOwnerGetsNoEchoAndTheHostTakesOverWhenItStopsSimulating()
        {
            Session session = Sessions.Default;
            // The client plays its own shots' effects and sounds once, from its local copies; the host plays its replays.
            Assert.Equal(Session.Count(session.Host, "[game] effect"), Session.Count(session.Client, "[game] effect"));
            Assert.Equal(1, Session.Count(session.Host, "[game] sound Explosion at (0.00, 1.00, 13.70)"));
            Assert.Equal(Session.Count(session.Host, "[game] sound"), Session.Count(session.Client, "[game] sound"));
            Assert.Contains("host takes over: owner no longer simulates it", Sessions.Beacons.Host);
        }

        [Fact]
        public void AReportOutOfToleranceWithNothingToHitOrOneTooManyHandsTheShotToTheHost()
        {
            using (InProcess.Host(out RawPeer client))
            {
                ClientOwnedProjectile far = Owned(client, 1), nowhere = Owned(client, 2), flooded = Owned(client, 3);
                // Checked first, so that the later false comes from the reports and not from an
                // unconfirmed start.
                Assert.True(far.ClientDecides);
                far.EnqueueImpact(new ImpactReportMessage { predictionId = 1, shot = 1, center = new Vector3(0f, 1f, 60f), point = new Vector3(0f, 0f, 60f) });
                nowhere.EnqueueImpact(new ImpactReportMessage { predictionId = 2, shot = 1, center = new Vector3(0f, 1f, 5f), point = new Vector3(0f, 30f, 5f) });
                // The loop runs 513 times, i from 0 through 512: one report more than a single
                // projectile may queue.
                for (int i = 0; i <= 512; i++) flooded.EnqueueImpact(new ImpactReportMessage { predictionId = 3, shot = 1, age = 99f });
                InProcess.Pump();
                string log = InProcess.TakeLog();
                Assert.Matches(@"\[Rocket#1\] host takes over: reported impact \d+\.\dm from host copy \(tolerance", log);
                Assert.Contains("[Rocket#2] host takes over: nothing to hit at a reported impact point", log);
                Assert.Contains("[Rocket#3] host takes over: too many reports for one projectile", log);
                Assert.False(far.ClientDecides || nowhere.ClientDecides || flooded.ClientDecides);
                // The takeovers are sent back to the owner as ImpactRejected.
                Assert.True(client.Received(HandshakeTests.ImpactRejected));
            }
        }

        [Fact]
        public void AHitReportArrivingLateStillLandsOnTheAttackItMatches()
        {
            using (InProcess.Host(out RawPeer client))
            {
                ClientOwnedProjectile owned = Owned(client, 4);
                HealthComponent dummy = InProcess.Find("Dummy").GetComponent<HealthComponent>();
                BlastAttack blast = new BlastAttack { attacker = InProcess.Find("ClientBody"), position = dummy.transform.position, radius = 4f, baseDamage = 7f };
                // The key ties a report to one attack of one projectile; the report below carries
                // the same key, so the host can match it to the blast it has already run.
                int key = Detection.KeyFor(AttackKind.Blast, owned.GetComponent<RoR2.Projectile.ProjectileController>());
                // The host's blast comes first and finds no report for it yet.
                Assert.Empty(owned.TakeBlastHits(blast, key));
                AttackReportMessage report = new AttackReportMessage { predictionId = 4, shot = 1, age = owned.Age, kind = AttackKind.Blast, key = key };
                report.hits.Add(new HitRecord { hurtBox = HurtBoxReference.FromHurtBox(dummy.GetComponentInChildren<HurtBox>()) });
                // Five steps pass before the report arrives, so it lands on an attack the host has
                // already finished.
                InProcess.Step(5);
                float health = dummy.health;
                owned.OnAttackReport(report);
                // Once the late report is matched, the dummy loses exactly the blast's baseDamage
                // of 7.
                Assert.Equal(health - 7f, dummy.health);
            }
        }

        [Fact]
        public void EarlyReportsWaitTwoSecondsAndOnlyForAConfirmedShot()
        {
            using (InProcess.Host(out RawPeer client))
            {
                // A confirmed shot starts out client-decided.
                Assert.True(Owned(client, 5).ClientDecides);
                // Confirms id 6 before any projectile with that id exists on the host.
                client.Send(HandshakeTests.Simulating, w =>
                {
                    w.WritePackedUInt32(6);
                    w.WritePackedUInt32(1);
                });
                // A report for id 7, which is never confirmed.
                client.Send(HandshakeTests.ImpactReport, new ImpactReportMessage { predictionId = 7, shot = 1 }.Serialize);
                InProcess.Pump();
                // A report alone does not make a shot client-decided.
                Assert.False(Attach(7).ClientDecides);
                InProcess.Step(100);
                // The 100 steps outlast the two-second wait named in the test, so the early
                // confirmation of id 6 has expired by the time its projectile appears.
                Assert.False(Attach(6).ClientDecides);
            }
        }

        [Fact]
        public void AReportCarriesAtMost256Hits()
        {
            AttackReportMessage report = new AttackReportMessage();
            // 300 hits go in and 256 come out: the extra hits are dropped, and the message still
            // round-trips.
            for (int i = 0; i < 300; i++) report.hits.Add(default);
            NetworkWriter writer = new NetworkWriter();
            report.Serialize(writer);
            AttackReportMessage read = new AttackReportMessage();
            read.Deserialize(new NetworkReader(writer.ToArray()));
            Assert.Equal(256, read.hits.Count);
        }

        [Fact]
        public void InsideAClientsLocalSimulationDamageSpawnsChildShotsWarningsAndEffectBroadcastsAreBlockedOrKeptLocal()
        {
            InProcess.Start();
            HealthComponent dummy = InProcess.Find("Dummy").GetComponent<HealthComponent>();
            float health = dummy.health;
            // Each call makes a fresh object with a NetworkIdentity, so it can be passed to Spawn.
            GameObject Spawnable() => new GameObject("TestSpawn").AddComponent<NetworkIdentity>().gameObject;
            // Does one of each guarded action: damage, two kinds of network spawn, a child
            // projectile, a warning and an effect broadcast.
            void Act(GameObject spawned, GameObject spawnedWithAuthority)
            {
                dummy.TakeDamage(new DamageInfo { damage = 1f });
                NetworkServer.Spawn(spawned);
                NetworkServer.SpawnWithClientAuthority(spawnedWithAuthority, null);
                RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                {
                    projectilePrefab = InProcess.Prefab("Rocket"), position = new Vector3(50f, 1f, 0f), rotation = Quaternion.identity,
                    owner = InProcess.Find("ClientBody"),
                });
                Debug.LogWarning("test warning");
                EffectManager.SpawnEffect(EffectIndex.HitSpark, new EffectData { origin = new Vector3(50f, 1f, 0f) }, true);
            }

            using (InProcess.Client(out RawPeer host))
            {
                GameObject spawned = Spawnable(), spawnedWithAuthority = Spawnable();
                // On a client inside the scope, damage, spawns, child shots and warnings are
                // blocked, while the effect plays locally without being sent.
                InProcess.InsideLocalSimulation(() => Act(spawned, spawnedWithAuthority));
                InProcess.Pump();
                string log = InProcess.TakeLog();
                Assert.Equal(health, dummy.health);
                Assert.Contains("[sandbox] blocked HealthComponent.TakeDamage", log);
                // Unity objects test false once destroyed, so both spawn targets were removed
                // instead of spawned.
                Assert.False(spawned || spawnedWithAuthority);
                Assert.Contains("[sandbox] blocked child projectile Rocket", log);
                Assert.DoesNotContain("fired Rocket", log);
                Assert.DoesNotContain("test warning", log);
                Assert.Contains("[game] effect HitSpark at (50.00, 1.00, 0.00)", log);
                Assert.DoesNotContain("blocked network send", log); // the effect was never sent

                // The first pair were destroyed, so fresh objects are made for the run outside the
                // scope.
                Act(spawned = Spawnable(), spawnedWithAuthority = Spawnable());
                InProcess.Pump();
                log = InProcess.TakeLog();
                Assert.Equal(health - 1f, dummy.health);
                Assert.True(spawned && spawnedWithAuthority);
                // A nonzero netId shows that this time the spawn reached the network layer.
                Assert.NotEqual(0u, spawned.GetComponent<NetworkIdentity>().netId.Value);
                Assert.Contains("fired Rocket as prediction", log);
                Assert.Contains("[Warning: Unity Log] test warning", log);
                Assert.True(host.Received(52)); // the effect
                // Destroyed so that the spawned objects do not stay alive in the shared process.
                Object.Destroy(spawned);
                Object.Destroy(spawnedWithAuthority);
            }
            // A host runs the damage of a scope for real.
            using (InProcess.Host(out _))
                InProcess.InsideLocalSimulation(() => dummy.TakeDamage(new DamageInfo { damage = 1f }));
            // Two points off: one from the client's run outside the scope, and one from the host's
            // damage inside it.
            Assert.Equal(health - 2f, dummy.health);
        }
    }
}
