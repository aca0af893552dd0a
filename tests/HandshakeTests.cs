/*
 * Drives the plug-in's handshake from both sides, with a RawPeer that writes Hello and Welcome
 * messages by hand, and checks what the plug-in logs, replies and sets in NetProtocol. A version
 * mismatch, Welcome fields left off the end, and a disconnect after Welcome each run in process;
 * other cases are read from the shared session logs.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Projectile;
using UnityEngine.Networking;
using Xunit;

namespace ClientPredictedProjectiles.Tests
{
    public class HandshakeTests
    {
        /// <summary>
        /// Message types the raw peer sends or waits for; they have to agree with the plug-in's,
        /// since a type without a handler is only logged and dropped, as the vanilla-host case
        /// shows.
        /// </summary>
        internal const short Hello = 21437, Welcome = 21438, ImpactReport = 21439, ImpactRejected = 21440, Simulating = 21443;

        /// <summary>
        /// A full Welcome in field order: version, feature byte, then the fast-forward cap and the
        /// report buffer, which the trailing-fields test shows land in HostMaxFastForward and
        /// HostReportBuffer.
        /// </summary>
        internal static void SendWelcome(RawPeer host) => host.Send(Welcome, w =>
        {
            w.Write(NetProtocol.ProtocolVersion);
            w.Write((byte)(NetProtocol.HostFeatures.ClientImpacts | NetProtocol.HostFeatures.FastForward));
            w.Write(0.2f);
            w.Write(0.06f);
        });

        [Fact]
        public void ModdedPeersShakeHandsAndAVanillaHostLeavesTheClientVanilla()
        {
            Assert.Contains("Host has ClientPredictedProjectiles (features: ClientImpacts, FastForward); your projectiles are now client-owned.",
                Sessions.Default.Client);
            // The HostSettings host advertises only FastForward, and the client still takes
            // ownership of its shots.
            Assert.Contains("(features: FastForward); your projectiles are now client-owned.", Sessions.HostSettings.Client);
            // The client says Hello, which the vanilla host drops, and sends none of its reports after it.
            Assert.Equal(new[] { "21437" },
                Regex.Matches(Sessions.VanillaHost.Host, @"message type (\d+) has no handler").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void AHelloOfAnotherVersionGetsAWarningAndNoWelcome()
        {
            using (InProcess.Host(out RawPeer client))
            {
                client.Send(Hello, w =>
                {
                    // Version 4, one below the host's 5 as the expected log line states, so the
                    // host warns and sends nothing back.
                    w.Write(4);
                    w.Write((byte)1);
                });
                InProcess.Pump();
                Assert.Contains("A client has ClientPredictedProjectiles protocol v4 but the host has v5", InProcess.TakeLog());
                // A negative check always waits out its full time, so the short wait keeps the
                // test quick.
                Assert.False(client.Received(Welcome, waitMilliseconds: 200));
            }
        }

        [Fact]
        public void AHelloOrWelcomeWithoutTheTrailingFieldsStillReads()
        {
            using (InProcess.Host(out RawPeer client))
            {
                // Only the version is sent; the missing feature byte must not stop the host from
                // answering.
                client.Send(Hello, w => w.Write(NetProtocol.ProtocolVersion));
                InProcess.Pump();
                Assert.True(client.Received(Welcome));
            }
            using (InProcess.Client(out RawPeer host))
            {
                host.Send(Welcome, w =>
                {
                    w.Write(NetProtocol.ProtocolVersion);
                    w.Write((byte)NetProtocol.HostFeatures.ClientImpacts);
                    // The report buffer field is left off; reading falls back to 0, as the last
                    // assertion checks.
                    w.Write(0.3f);
                });
                InProcess.Pump();
                Assert.True(NetProtocol.HostAllowsClientImpacts);
                Assert.Equal(0.3f, NetProtocol.HostMaxFastForward);
                Assert.Equal(0f, NetProtocol.HostReportBuffer);
            }
        }

        [Fact]
        public void ADisconnectResetsTheHostsFlagsAndForcedPrediction()
        {
            // Start first, because Prefab reads the projectile catalog that the game fills when it
            // starts.
            InProcess.Start();
            ProjectileController grenade = InProcess.Prefab("Grenade").GetComponent<ProjectileController>();
            using (InProcess.Client(out RawPeer host))
            {
                SendWelcome(host);
                InProcess.Pump();
                // The Welcome forces prediction on the grenade prefab itself; closing the socket
                // must undo that as well as clear the flags.
                Assert.True(grenade.allowPrediction);
                host.Dispose();
                InProcess.Pump();
                Assert.False(NetProtocol.HostHasMod);
                Assert.Equal(NetProtocol.HostFeatures.None, NetProtocol.HostFlags);
                Assert.False(grenade.allowPrediction);
                Assert.Contains("Disconnected from modded host", InProcess.TakeLog());
            }
        }
    }
}
