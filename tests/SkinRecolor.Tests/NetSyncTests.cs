using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class NetSyncTests
    {
        private const string Channel = "LandaTix.SkinRecolor.v4";

        // Another player's profile: the Character hue overridden to hueDegrees.
        private static ColorProfile Profile(float hueDegrees)
        {
            var profile = new ColorProfile();
            profile.Targets[0] = new TargetColor { Enabled = true, Override = true, HueDegrees = hueDegrees };
            return profile;
        }

        // A message on the channel: version, kind (1 state / 2 remove), owner, then for a state the encoded profile.
        private static byte[] Message(byte kind, ulong owner, ColorProfile profile = null, byte version = 4)
        {
            // Layout: version byte, kind byte, owner as 8 bytes from BitConverter, and for a state
            // message the profile length as 4 bytes and then the profile. A remove message ends
            // after the owner.
            var bytes = new List<byte> { version, kind };
            bytes.AddRange(BitConverter.GetBytes(owner));
            if (profile != null)
            {
                byte[] data = profile.ToBytes();
                bytes.AddRange(BitConverter.GetBytes(data.Length));
                bytes.AddRange(data);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Sets LocalClientId before starting as host or client, then runs a frame so the plug-in
        /// notices the session.
        /// </summary>
        private static NetworkManager Session(Host host, bool server, ulong clientId = 0)
        {
            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            nm.LocalClientId = clientId;
            Assert.True(server ? nm.StartHost() : nm.StartClient());
            host.Frames(1);
            return nm;
        }

        private static byte[][] SentTo(NetworkManager nm, ulong clientId) =>
            nm.CustomMessagingManager.Sent.Where(m => m.Name == Channel && m.ClientId == clientId).Select(m => m.Payload).ToArray();

        private static bool ShowsLine(string text) => StandIn.Controls.Any(c => c.Text == text);

        [Fact]
        public void TheHostRelaysAClientsColorsRecolorsItsPlayerAndTellsTheOthersWhenItLeaves()
        {
            using var host = new Host(scene: true);
            Renderer kit = host.AddRemotePlayer("Kit", 3, 0);
            NetworkManager nm = Session(host, server: true);
            CustomMessagingManager messaging = nm.CustomMessagingManager;
            nm.ConnectPeer(3);
            nm.ConnectPeer(4);
            // Peer 4 is announced first and the sent log cleared, so what follows shows only the
            // relay of peer 3's message.
            messaging.Deliver(Channel, 4, Message(1, 4, Profile(0f)));
            messaging.Sent.Clear();

            messaging.Deliver(Channel, 3, Message(1, 3, Profile(180f)));
            host.Frames(2);
            // Peer 4 gets peer 3's message unchanged, and Kit, owner 3, is recolored to 0.5 (180 /
            // 360).
            Assert.Equal(new[] { Message(1, 3, Profile(180f)) }, SentTo(nm, 4));
            Assert.Equal(0.5f, Host.HueOf(kit));
            host.OpenWindow();
            Assert.True(ShowsLine("Hosting. Syncing with 2 other players running SkinRecolor."));
            Assert.True(ShowsLine("• Kit  <color=#9a9a9a>(has SkinRecolor, recolored)</color>"));

            messaging.Sent.Clear();
            // When 3 disconnects, 4 receives a kind-2 remove for owner 3, Kit's hue is cleared,
            // and the count drops to 1.
            nm.DisconnectPeer(3);
            host.Frames(2);
            Assert.Equal(new[] { Message(2, 3) }, SentTo(nm, 4));
            Assert.Null(Host.HueOf(kit));
            Assert.True(ShowsLine("Hosting. Syncing with 1 other player running SkinRecolor."));
        }

        [Fact]
        public void AClientAnnouncesItselfRecolorsThePlayersTheHostReportsAndDropsRemovedOnes()
        {
            using var host = new Host(scene: true);
            Renderer five = host.AddRemotePlayer("Five", 5, 0);
            NetworkManager nm = Session(host, server: false, clientId: 2);
            CustomMessagingManager messaging = nm.CustomMessagingManager;
            nm.ConnectPeer(2);
            host.OpenWindow();
            // After the connection and the frames OpenWindow runs, the client has sent its own
            // profile, with owner 2, to the server and shows that it is waiting for the host.
            Assert.Equal(new[] { Message(1, 2, host.Plugin.LocalProfile) }, SentTo(nm, NetworkManager.ServerClientId));
            Assert.True(ShowsLine("Connected. Waiting for the host..."));

            // A version-3 message is ignored; the same message with version 4 recolors Five to
            // 0.25.
            messaging.Deliver(Channel, 0, Message(1, 5, Profile(90f), version: 3));
            host.Frames(2);
            Assert.Null(host.Plugin.Net.GetRemote(5));
            Assert.Null(Host.HueOf(five));

            messaging.Deliver(Channel, 0, Message(1, 5, Profile(90f)));
            host.Frames(2);
            Assert.Equal(0.25f, Host.HueOf(five));

            // A kind-2 remove for owner 5 drops both the stored profile and the hue.
            messaging.Deliver(Channel, 0, Message(2, 5));
            host.Frames(2);
            Assert.Null(host.Plugin.Net.GetRemote(5));
            Assert.Null(Host.HueOf(five));
        }

        [Fact]
        public void ANewcomerGetsTheHostAndEveryoneElseAndRelaysAreHeldToTenASecondNewestWinning()
        {
            using var host = new Host(scene: true);
            NetworkManager nm = Session(host, server: true);
            CustomMessagingManager messaging = nm.CustomMessagingManager;
            nm.ConnectPeer(3);
            nm.ConnectPeer(4);
            messaging.Deliver(Channel, 3, Message(1, 3, Profile(10f)));
            messaging.Sent.Clear();

            // A newcomer's first message is answered at once, without a frame: 4 receives the
            // host's own profile as owner 0 and then 3's, and 3 receives 4's.
            messaging.Deliver(Channel, 4, Message(1, 4, Profile(20f)));
            Assert.Equal(new[] { Message(1, 0, host.Plugin.LocalProfile), Message(1, 3, Profile(10f)) }, SentTo(nm, 4));
            Assert.Equal(new[] { Message(1, 4, Profile(20f)) }, SentTo(nm, 3));

            messaging.Sent.Clear();
            // After two quick updates from 4, none is relayed within 3 frames, and after 4 more
            // only the newest, 40 degrees, goes to 3.
            messaging.Deliver(Channel, 4, Message(1, 4, Profile(30f)));
            messaging.Deliver(Channel, 4, Message(1, 4, Profile(40f)));
            host.Frames(3);
            Assert.Empty(SentTo(nm, 3));
            host.Frames(4);
            Assert.Equal(new[] { Message(1, 4, Profile(40f)) }, SentTo(nm, 3));
        }

        [Fact]
        public void AClientResendsAChangeAfterTheThrottleAndSendsTheEmptyProfileWhenShareIsOff()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Enabled.Value = true;
            host.Settings.Targets[0].Hue.Value = 90f;
            NetworkManager nm = Session(host, server: false, clientId: 2);
            nm.ConnectPeer(2);
            // Ten frames let the first send go out before the log is cleared.
            host.Frames(10);
            nm.CustomMessagingManager.Sent.Clear();

            // Turning share off sends ColorProfile.Empty on the next frame. Turning it back on
            // waits out the throttle, sending nothing after 1 frame and the local profile after 9
            // more.
            host.Settings.ShareMyColors.Value = false;
            host.Frames(1);
            Assert.Equal(new[] { Message(1, 2, ColorProfile.Empty) }, SentTo(nm, 0));

            nm.CustomMessagingManager.Sent.Clear();
            host.Settings.ShareMyColors.Value = true;
            host.Frames(1);
            Assert.Empty(SentTo(nm, 0));
            host.Frames(9);
            Assert.Equal(new[] { Message(1, 2, host.Plugin.LocalProfile) }, SentTo(nm, 0));
            Assert.True(host.Plugin.LocalProfile.AnyActive);
        }

        [Fact]
        public void GarbageFromASenderIsLoggedOnceForThatSender()
        {
            using var host = new Host(scene: true);
            NetworkManager nm = Session(host, server: true);
            nm.ConnectPeer(3);
            nm.ConnectPeer(4);
            // The bytes carry version 4 and kind 1, but only three bytes remain where the 8-byte
            // owner goes. Repeats from 3 log once, and 4 gets its own line.
            byte[] garbage = { 4, 1, 3, 0, 0 };
            nm.CustomMessagingManager.Deliver(Channel, 3, garbage);
            nm.CustomMessagingManager.Deliver(Channel, 3, garbage);
            nm.CustomMessagingManager.Deliver(Channel, 4, garbage);
            host.Frames(1);
            Assert.Single(host.Log.Split('\n'), l => l.Contains("Bad SkinRecolor message from client 3"));
            Assert.Single(host.Log.Split('\n'), l => l.Contains("Bad SkinRecolor message from client 4"));
            Assert.Null(host.Plugin.Net.GetRemote(3));
        }
    }
}
