/*
 * Tests profile sharing through Steam lobby member data under one key. The local profile is
 * published as base64 of ToBytes, and other members' entries are decoded and applied as a
 * _HueShift on their player's renderers. They are dropped when cleared, unreadable, left or
 * replaced by another lobby.
 */
using System;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class LobbySyncTests
    {
        private const string Key = "landatix.skinrecolor.v4";
        /// <summary>
        /// Kit is the other lobby member; its remote player is matched by this Steam ID, passed as
        /// the player's UserID.
        /// </summary>
        private const ulong Me = 76561198000000001UL; // the scene's local player
        private const ulong Kit = 76561198000000002UL;

        private static ColorProfile Profile(float hueDegrees)
        {
            var profile = new ColorProfile();
            profile.Targets[0] = new TargetColor { Enabled = true, Override = true, HueDegrees = hueDegrees };
            return profile;
        }

        private static string Encoded(ColorProfile profile) => Convert.ToBase64String(profile.ToBytes());

        // Steam running, the local player and Kit in lobby 900.
        private static Lobby InLobby(Host host, ulong lobbyId = 900)
        {
            SteamClient.IsValid = true;
            SteamClient.SteamId = Me;
            var lobby = new Lobby(lobbyId);
            lobby.Join(Me);
            lobby.Join(Kit);
            Online.LobbyID = lobbyId;
            host.Frames(1);
            return lobby;
        }

        private static string OwnData(Lobby lobby) => lobby.GetMemberData(new Friend(Me), Key);

        [Fact]
        public void AMembersPublishedProfileRecolorsTheirPlayerUntilTheyClearItOrLeave()
        {
            using var host = new Host(scene: true);
            Renderer kit = host.AddRemotePlayer("Kit", 5, Kit);
            Lobby lobby = InLobby(host);
            Assert.Equal(Encoded(host.Plugin.LocalProfile), OwnData(lobby));

            // A 180-degree Character override becomes _HueShift 0.5 (180 / 360); 90 and 270 later
            // give 0.25 and 0.75.
            lobby.SetMemberDataFor(Kit, Key, Encoded(Profile(180f)));
            host.Frames(2);
            Assert.Equal(Profile(180f).ToBytes(), host.Plugin.GetRemoteProfile(Kit, false, 0).ToBytes());
            Assert.Equal(0.5f, Host.HueOf(kit));
            host.OpenWindow();
            Assert.Contains(StandIn.Controls, c => c.Text == "In a Steam lobby. Synced with 1 other player running SkinRecolor (host doesn't need the mod).");

            // An empty value counts as no profile, so both the stored profile and the
            // property-block hue go away.
            lobby.SetMemberDataFor(Kit, Key, "");
            host.Frames(2);
            Assert.Null(host.Plugin.Lobby.GetProfile(Kit));
            Assert.Null(Host.HueOf(kit));

            lobby.SetMemberDataFor(Kit, Key, Encoded(Profile(180f)));
            host.Frames(2);
            lobby.Leave(Kit);
            host.Frames(2);
            Assert.Null(host.Plugin.Lobby.GetProfile(Kit));
            Assert.Null(Host.HueOf(kit));
        }

        [Fact]
        public void UnreadableDataIsWarnedAboutOncePerMemberAndIgnored()
        {
            using var host = new Host(scene: true);
            Lobby lobby = InLobby(host);
            // Neither a string that is not base64 nor "AAAA" reads as a profile; only one warning
            // line for Kit is expected across both.
            lobby.SetMemberDataFor(Kit, Key, "not base64!");
            host.Frames(1);
            lobby.SetMemberDataFor(Kit, Key, "AAAA");
            host.Frames(1);
            Assert.Single(host.Log.Split('\n'), l => l.Contains("Ignoring unreadable SkinRecolor lobby data from Steam user " + Kit));
            Assert.Null(host.Plugin.Lobby.GetProfile(Kit));
        }

        [Fact]
        public void ShareOffPublishesNothingAndOwnDataThatNoLongerReadsBackIsPublishedAgain()
        {
            using var host = new Host(scene: true);
            host.Settings.Targets[0].Enabled.Value = true;
            host.Settings.Targets[0].Hue.Value = 90f;
            Lobby lobby = InLobby(host);
            string mine = Encoded(host.Plugin.LocalProfile);
            Assert.Equal(mine, OwnData(lobby));

            // Turning ShareMyColors off empties the member data within 30 frames; turning it back
            // on publishes the same encoding again.
            host.Settings.ShareMyColors.Value = false;
            host.Frames(30);
            Assert.Equal("", OwnData(lobby));

            host.Settings.ShareMyColors.Value = true;
            host.Frames(30);
            Assert.Equal(mine, OwnData(lobby));
            // Own data wiped from outside is noticed and published again within 4 * 60 frames.
            lobby.SetMemberDataFor(Me, Key, "");
            host.Frames(4 * 60);
            Assert.Equal(mine, OwnData(lobby));
        }

        [Fact]
        public void AnotherLobbyStartsOver()
        {
            using var host = new Host(scene: true);
            Lobby first = InLobby(host);
            first.SetMemberDataFor(Kit, Key, Encoded(Profile(180f)));
            host.Frames(1);
            Assert.NotNull(host.Plugin.Lobby.GetProfile(Kit));

            // Joining lobby 901 forgets Kit's profile from lobby 900 and publishes the local
            // profile to the new lobby.
            Lobby second = InLobby(host, 901);
            Assert.Null(host.Plugin.Lobby.GetProfile(Kit));
            Assert.Equal(Encoded(host.Plugin.LocalProfile), OwnData(second));
        }

        [Fact]
        public void WhicheverOfTheLobbyAndNetcodeProfilesArrivedLastWins()
        {
            using var host = new Host(scene: true);
            Renderer kit = host.AddRemotePlayer("Kit", 5, Kit);
            // A Netcode client connected to peer 2 lets the same player get a profile by both
            // paths; owner 5 in the message matches Kit's OwnerClientId.
            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            nm.StartClient();
            nm.ConnectPeer(2);
            Lobby lobby = InLobby(host);

            lobby.SetMemberDataFor(Kit, Key, Encoded(Profile(180f)));
            host.Frames(2);
            nm.CustomMessagingManager.Deliver("LandaTix.SkinRecolor.v4", 0, NetMessage(5, Profile(90f)));
            host.Frames(2);
            // The Netcode profile at 90 degrees arrives after the lobby's 180 and sets 0.25; the
            // lobby's later 270 then wins with 0.75.
            Assert.Equal(0.25f, Host.HueOf(kit));

            lobby.SetMemberDataFor(Kit, Key, Encoded(Profile(270f)));
            host.Frames(2);
            Assert.Equal(0.75f, Host.HueOf(kit));
        }

        /// <summary>
        /// Builds a Netcode message: version 4, kind 1, the owner as 8 bytes and the profile length
        /// as 4 bytes from BitConverter, then the profile itself.
        /// </summary>
        private static byte[] NetMessage(ulong owner, ColorProfile profile)
        {
            byte[] data = profile.ToBytes();
            return new byte[] { 4, 1 }.Concat(BitConverter.GetBytes(owner)).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }
    }
}
