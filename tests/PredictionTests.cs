using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ClientPredictedProjectiles.Tests
{
    public class PredictionTests
    {
        /// <summary>The host spawns a copy of the prediction's shot, as a rocket (asset 0) or grenade (asset 1) of the owner's.</summary>
        private static ProjectileController SpawnHostCopy(RawPeer host, ProjectileController prediction, uint netId, int asset, uint owner)
        {
            host.Send(3, w =>
            {
                w.WritePackedUInt32(netId);
                w.WritePackedUInt32((uint)asset);
                w.Write(prediction.transform.position);
                w.Write(Quaternion.identity);
                w.Write(false);
                w.WritePackedUInt32(owner);
                w.WritePackedUInt32(prediction.predictionId);
            });
            InProcess.Pump();
            return ClientScene.FindLocalObject(new NetworkInstanceId(netId)).GetComponent<ProjectileController>();
        }

        private static Dictionary<ushort, ProjectileController> Predictions() =>
            PredictionManagerAccess.GetPredictions(AccessTools.Field(typeof(ProjectileManager), "predictionManager").GetValue(ProjectileManager.instance));

        [Fact]
        public void TheGrenadeIsPredictedOnlyWhileTheHostIsModded()
        {
            Assert.Matches(@"fired Grenade as prediction \d+", Sessions.Default.Client);
            Assert.Contains("fired Grenade without prediction", Sessions.VanillaHost.Client);
        }

        [Fact]
        public void ShotsTheClientDoesNotSimulateStartAheadByHalfTheRoundTrip()
        {
            string host = Sessions.NoLocalSimulation.Host;
            Match rocket = Regex.Match(host, @"spawned Rocket\(Clone\) for connection 1: fired from \(0\.00, 1\.00, 1\.50\), starts at \(0\.00, 1\.00, ([\d.]+)\)");
            // 40 m/s for half a round trip of at least twice the 0.15 s latency, well under the 0.5 s cap.
            Assert.InRange(float.Parse(rocket.Groups[1].Value, CultureInfo.InvariantCulture) - 1.5f, 40f * 0.15f, 40f * 0.25f);
            Assert.Contains("spawned Pod(Clone) for connection 1: fired from (0.00, 1.00, 1.50), starts at (0.00, 1.00, 1.50)", host);
        }

        [Fact]
        public void FastForwardIsCappedAndStopsShortOfAWall()
        {
            InProcess.Start();
            float Advance(bool wall)
            {
                GameObject box = new GameObject("TestWall") { layer = RoR2.LayerIndex.world.intVal };
                box.transform.position = new Vector3(5f, 1f, wall ? 3f : 30f);
                box.AddComponent<BoxCollider>();
                GameObject rocket = Object.Instantiate(InProcess.Prefab("Rocket"), new Vector3(5f, 1f, 0f), Quaternion.identity);
                // A reported round trip of a whole second, so only the 0.2 s cap limits it.
                ServerFastForward.Apply(rocket.GetComponent<ProjectileController>(), null, 1.0);
                float z = rocket.transform.position.z;
                Object.DestroyImmediate(rocket);
                Object.DestroyImmediate(box);
                return z;
            }

            Assert.Equal(40f * 0.2f, Advance(wall: false), 3);
            // The wall's face is at 2.5; the rocket's radius is 0.3 and it stops 5 cm short.
            Assert.Equal(2.15f, Advance(wall: true), 3);
        }

        [Fact]
        public void TheOwnGhostFollowsTheLocalPathAndHidesOnceItEnds()
        {
            // Own shots fly from the client's body at z 0 towards the dummy.
            List<Session.Draw> own = Sessions.Default.Draws().Where(d => d.Ghost.z > 1f).ToList();
            Assert.Contains(own, d => d.Prediction.HasValue);
            foreach (Session.Draw d in own.Where(d => d.Prediction.HasValue))
                Assert.InRange(Vector3.Distance(d.Ghost, d.Prediction.Value), 0f, 0.85f); // at most one step behind
            Assert.Contains(own, d => d.Prediction == null && d.HostCopy.HasValue);
            Assert.DoesNotContain(own, d => d.Prediction == null && d.HostCopy.HasValue && d.Shown);
            Assert.Matches(@"Host rejected an impact of prediction \d+; following host copy", Sessions.Beacons.Client);
        }

        [Fact]
        public void TheGhostBlendsAfterFiveDivergedStepsNotFour()
        {
            using (InProcess.FireRocket(out _, out ProjectileController prediction))
            {
                prediction.GetComponent<Rigidbody>().velocity = Vector3.zero;
                ProjectileGhostController ghost = prediction.ghost;
                GameObject authority = new GameObject("TestHostCopy");
                authority.transform.position = prediction.transform.position;
                ghost.authorityTransform = authority.transform;

                // Whether the ghost is still on the local path once the host copy has agreed again for a while.
                bool FollowsPredictionAfterDiverging(int steps)
                {
                    InProcess.Step(20);
                    authority.transform.position = prediction.transform.position + new Vector3(10f, 0f, 0f);
                    InProcess.Step(steps);
                    authority.transform.position = prediction.transform.position;
                    InProcess.Step(10);
                    return ghost.predictionTransform;
                }

                Assert.True(FollowsPredictionAfterDiverging(4));
                Assert.False(FollowsPredictionAfterDiverging(5));
                Object.Destroy(authority);
            }

            // A blend under way when the local copy ends goes on to the host copy, shown.
            using (InProcess.FireRocket(out RawPeer host, out ProjectileController prediction))
            {
                prediction.GetComponent<Rigidbody>().velocity = Vector3.zero;
                ProjectileGhostController ghost = prediction.ghost;
                ProjectileController copy = SpawnHostCopy(host, prediction, 5005, asset: 0, owner: 2);
                copy.transform.position += new Vector3(10f, 0f, 0f);
                for (int i = 0; i < 20 && ghost.transform.position.x == 0f; i++)
                    InProcess.Step(1); // until the ghost has begun to blend towards the host copy
                Object.Destroy(prediction.gameObject);
                InProcess.Step(10);
                Assert.True(ghost.GetComponent<MeshRenderer>().enabled);
                Assert.InRange(Vector3.Distance(ghost.transform.position, copy.transform.position), 0f, 1f);
            }
        }

        [Fact]
        public void ASampleOlderThanTheHistoryFails()
        {
            InProcess.Start();
            PredictedProjectile predicted = new GameObject("TestPrediction").AddComponent<PredictedProjectile>();
            InProcess.Step(100);
            Assert.True(predicted.TrySamplePosition(Time.fixedTime - 0.5f, out _));
            Assert.False(predicted.TrySamplePosition(Time.fixedTime - 64 * Time.fixedDeltaTime, out _));
            Object.DestroyImmediate(predicted.gameObject);
        }

        [Fact]
        public void TheHostCopyTakesOverTheGhostAndGivesTheIdBackWhenItEnds()
        {
            Session session = Sessions.Default;
            Assert.Contains(session.Draws(), d => d.Ghost.z > 1f && d.Prediction.HasValue && d.HostCopy.HasValue);
            // Later shots take the ids of shots whose host copies have ended.
            List<string> ids = Regex.Matches(session.Client, @"fired \w+ as prediction (\d+)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(6, ids.Count);
            Assert.True(ids.Distinct().Count() < ids.Count);
        }

        [Fact]
        public void PairingNeedsTheSameOwnerAndPrefab()
        {
            using (InProcess.FireRocket(out RawPeer host, out ProjectileController prediction))
            {
                ProjectileGhostController ghost = prediction.ghost;
                Assert.NotSame(ghost, SpawnHostCopy(host, prediction, 5001, asset: 1, owner: 2).ghost); // a grenade
                Assert.NotSame(ghost, SpawnHostCopy(host, prediction, 5002, asset: 0, owner: 1).ghost); // the host's rocket
                ProjectileController copy = SpawnHostCopy(host, prediction, 5003, asset: 0, owner: 2);
                Assert.Same(ghost, copy.ghost);
                Assert.Same(copy.transform, ghost.authorityTransform);
            }
        }

        [Fact]
        public void ARejectedImpactShowsTheHiddenGhostAgainAndBlendsItToTheHostCopy()
        {
            using (InProcess.FireRocket(out RawPeer host, out ProjectileController prediction))
            {
                ushort id = prediction.predictionId;
                ProjectileGhostController ghost = prediction.ghost;
                MeshRenderer renderer = ghost.GetComponent<MeshRenderer>();
                InProcess.Step(7); // the host copy arrives shortly before the local copy ends, too soon to be judged diverged
                ProjectileController copy = SpawnHostCopy(host, prediction, 5004, asset: 0, owner: 2);
                InProcess.Step(30);
                Assert.False(prediction); // it ended at the dummy, where the host copy flies on
                Assert.False(renderer.enabled);
                host.Send(HandshakeTests.ImpactRejected, w => w.WritePackedUInt32(id));
                InProcess.Pump();
                Assert.True(renderer.enabled);
                InProcess.Step(10);
                Assert.InRange(Vector3.Distance(ghost.transform.position, copy.transform.position), 0f, 1f);
            }
        }

        [Fact]
        public void ARecordNeverMatchedExpiresAndGivesItsIdBack()
        {
            using (InProcess.FireRocket(out _, out ProjectileController prediction))
            {
                ushort id = prediction.predictionId;
                InProcess.Step(50);
                Assert.False(prediction); // it ended at the dummy
                Assert.True(Predictions().ContainsKey(id));
                InProcess.Step(500);
                Assert.False(Predictions().ContainsKey(id));
            }
        }

        [Fact]
        public void OtherPlayersGhostsAreDrawnAheadButNeverThroughTheWall()
        {
            // The host's rockets fly from z -30 towards the client and end at the wall, whose face is at z -15.5. With
            // 0.15 s latency they are drawn several metres ahead, so the wall is within reach for most of their flight.
            List<Session.Draw> remote = Sessions.NoLocalSimulation.Draws().Where(d => d.HostCopy?.z < -15.5f).ToList();
            Assert.Contains(remote, d => d.Ghost.z > d.HostCopy.Value.z + 1f);
            Assert.Contains(remote, d => d.Ghost.z > -16f); // the wall is within the ghost's reach
            Assert.All(remote, d => Assert.InRange(d.Ghost.z, d.HostCopy.Value.z, -15.5f));
        }
    }
}
