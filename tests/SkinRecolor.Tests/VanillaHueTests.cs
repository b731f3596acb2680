/*
 * Exercises the hue feature that lets players without the mod see a shift, end to end, through a
 * Host that runs a scene, a Netcode host session and the settings window. Most tests go through
 * Start, which edits Ember's skin before the session starts, then enables the Character target and
 * opens the window. They then trigger a sync or RPC and wait with FramesUntil for a resend.
 * Results are checked by re-rolling the sent seed through HueRoll and comparing it in degrees with
 * the goal, by the window line Line reads, and by the spoof pairs in the local profile.
 */
using System;
using System.Linq;
using SkinRecolor.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class VanillaHueTests
    {
        /// <summary>
        /// Every unchanged send is checked against this value.
        /// </summary>
        private const int OwnedSeed = 12345;   // the scene's character roll
        /// <summary>
        /// Passing it to Upgrade.ModifyPropertySeed makes HueRoll draw from the same stream as that
        /// modifier.
        /// </summary>
        private const int HueIndex = 2;        // Ember's Hue modifier, after the texture that lays its materials

        // The scene with Ember edited by skin, the Character shifted by shift degrees, and a Netcode session as host, with a client
        // connected if peer.
        private static Host Start(float shift, Action<SkinUpgrade> skin = null, bool peer = true)
        {
            // The skin callback runs after the scene is built and before NetworkManager starts, so
            // tests can strip, add or reshape Ember's properties.
            var host = new Host(scene: true);
            skin?.Invoke(host.Scene.Skin);
            Assert.True(new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost());
            // Without a connected client the resend is held back, as
            // ResendsWaitForAnotherPlayerWhileHostingAlone checks.
            if (peer) NetworkManager.Singleton.ConnectPeer(1);
            // Target 0 is the Character slot, and the shift is in degrees, so 120 is a third of a
            // turn in HueRoll terms.
            host.Settings.Targets[0].Enabled.Value = true;
            host.Settings.Targets[0].Hue.Value = shift;
            host.OpenWindow();
            return host;
        }

        // Runs frames (at most 30 s of them) until the condition holds.
        private static void FramesUntil(Host host, Func<bool> condition)
        {
            // At 60 frames a second, 1800 frames is the 30 s ceiling. The condition is checked
            // before each frame, so an already-true condition costs no frames.
            for (int i = 0; i < 1800 && !condition(); i++) host.Frames(1);
            // The failure message shows the current Character line, which tells a missing resend
            // apart from a report.
            Assert.True(condition(), "still: " + Line());
        }

        // The window's "What players without the mod see" line of Ember on the Character (or another slot).
        private static string Line(string slot = "Character") =>
            StandIn.Controls.Select(c => c.Text).FirstOrDefault(t => t.StartsWith("• " + slot + " \u2013 Ember: "));

        // The hue (turns) Ember's Hue modifier rolls with this seed, as the game rolls it.
        private static float HueRoll(int seed)
        {
            // The seed is mixed with HueIndex first, so each modifier draws from its own stream of
            // the same skin seed.
            var rng = new Pigeon.Math.Random(Upgrade.ModifyPropertySeed(seed, HueIndex));
            rng.NextFloat();   // the chance roll: Ember's chance is 1
            // The 0-to-1 linear curve returns the second draw unchanged, so the hue comes out in
            // turns.
            return AnimationCurve.Linear(0f, 0f, 1f, 1f).Evaluate(rng.NextFloat());
        }

        /// <summary>
        /// Turns are scaled to degrees, so a distance of 0.005 turns reads as 1.8°.
        /// </summary>
        private static float Degrees(float a, float b) => VanillaHue.TurnDistance(a, b) * 360f;

        /// <summary>
        /// Assert.Single fails if the last sync carried more than one skin.
        /// </summary>
        private static int LastSeed(Pigeon.Movement.Player player) => Assert.Single(player.SentSkins.Last()).seed;

        [Fact]
        public void ACharacterShiftIsResentAsASeedWhoseHueRollLandsOnIt()
        {
            using Host host = Start(shift: 120f);
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();
            // The first sync goes out with the owned seed, and the rewrite arrives only on a later
            // frame.
            Assert.Equal(OwnedSeed, LastSeed(player));

            FramesUntil(host, () => player.SentSkins.Count > 1);
            int sent = LastSeed(player);
            // 120° is 1/3 turn added to the owned roll.
            float goal = HueRoll(OwnedSeed) + 1f / 3f;
            Assert.NotEqual(OwnedSeed, sent);
            // A found seed only lands near the goal, hence 2.5°, while the pair's Exact hue below
            // must match within 0.001°.
            Assert.InRange(Degrees(HueRoll(sent), goal), 0f, 2.5f);
            // One more frame lets the window line catch up with the resend.
            host.Frames(1);
            Assert.Equal("• Character \u2013 Ember: <color=#8fe08f>visible (exact)</color>", Line());
            SpoofPair pair = Assert.Single(host.Plugin.LocalProfile.Pairs[0]);
            Assert.Equal(HueRoll(sent), pair.Rolled, 5);
            Assert.InRange(Degrees(pair.Exact, goal), 0f, 0.001f);
        }

        [Fact]
        public void ASkinWithoutAHueModifierIsReportedAsCantAndSentUnchanged()
        {
            using Host host = Start(shift: 120f, skin => skin.Properties.RemoveAll(p => p is SkinUpgradeProperty_Hue));
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();

            FramesUntil(host, () => Line() != null && Line().Contains("can't"));
            Assert.Equal("• Character \u2013 Ember: <color=#ff9a6a>can't: this skin has no Hue roll, so players without the mod can't see a hue change on it</color>", Line());
            player.SyncSkins();
            // Both syncs, before and after the report, kept the owned seed.
            Assert.All(player.SentSkins, s => Assert.Equal(OwnedSeed, Assert.Single(s).seed));
            // No pair is recorded for the slot when nothing could be matched.
            Assert.Null(host.Plugin.LocalProfile.Pairs[0]);
        }
        [Fact]
        public void AWeaponsSyncIsRewrittenForItsOwnSlot()
        {
            using Host host = Start(shift: 120f);
            Gun gun = host.Scene.Gun1;
            int owned = gun.ActiveSkins[0].seed;
            // The weapon's sync goes through its RPC with a temporary NativeArray copy of its
            // active skins, and the rewrite shows up in ReceivedSkins.
            gun.SyncSkins_Rpc(new NativeArray<SkinInstance>(gun.ActiveSkins.ToArray(), Allocator.Temp));

            FramesUntil(host, () => gun.ReceivedSkins.Last()[0].seed != owned);
            Assert.InRange(Degrees(HueRoll(gun.ReceivedSkins.Last()[0].seed), HueRoll(owned) + 1f / 3f), 0f, 2.5f);
            host.Frames(1);
            Assert.Equal("• Weapon 1 \u2013 Ember: <color=#8fe08f>visible (exact)</color>", Line("Weapon 1"));
        }

        [Fact]
        public void TheSentSeedRollsEveryOtherModifierAsTheOwnedOneDoes()
        {
            using Host host = Start(shift: 120f, skin => skin.Properties.Add(new SkinUpgradeProperty_GunCrab_List { meshes = new Mesh[16] }));
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();

            FramesUntil(host, () => player.SentSkins.Count > 1);
            int sent = LastSeed(player);
            Assert.NotEqual(OwnedSeed, sent);
            Assert.InRange(Degrees(HueRoll(sent), HueRoll(OwnedSeed) + 1f / 3f), 0f, 2.5f);
            int Crab(int seed) => new Pigeon.Math.Random(Upgrade.ModifyPropertySeed(seed, 3)).Next(16);
            // The same pick out of 16 shows the search changed the hue roll but kept this
            // modifier's roll.
            Assert.Equal(Crab(OwnedSeed), Crab(sent));
        }

        [Fact]
        public void AHueTheSkinCantRollIsReportedWithTheHuesItCan()
        {
            using Host host = Start(shift: 180f, skin => skin.Properties.OfType<SkinUpgradeProperty_Hue>().Single().curve = AnimationCurve.Linear(0f, 0f, 1f, 0.25f));
            host.Scene.Player.SyncSkins();

            FramesUntil(host, () => Line() != null && Line().Contains("can't"));
            // The reshaped curve only reaches 0.25 turn, reported as 0°–90°, so a 180° shift can't
            // be matched.
            Assert.Equal("• Character \u2013 Ember: <color=#ff9a6a>can't: this skin only rolls hues 0\u00b0\u201390\u00b0 (in Override terms)</color>", Line());
        }

        [Fact]
        public void NothingIsRewrittenWhileTheFeatureIsOffOrTheSlotKeepsItsHue()
        {
            using Host host = Start(shift: 120f);
            // With the feature off, neither two syncs nor 180 frames change the seed, and no line
            // is shown.
            host.Settings.VanillaVisible.Value = false;
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();
            host.Frames(180);
            player.SyncSkins();
            Assert.All(player.SentSkins, s => Assert.Equal(OwnedSeed, Assert.Single(s).seed));
            Assert.Null(Line());

            host.Settings.VanillaVisible.Value = true;
            FramesUntil(host, () => LastSeed(player) != OwnedSeed);
            // A hue of 0 asks for no change, so the next resend goes back to the owned seed.
            host.Settings.Targets[0].Hue.Value = 0f;
            FramesUntil(host, () => LastSeed(player) == OwnedSeed);
            player.SyncSkins();
            Assert.Equal(OwnedSeed, LastSeed(player));
            Assert.Equal("• Character \u2013 Ember: normal (no hue change)", Line());
        }

        [Fact]
        public void ALateJoinAnswerRepeatsWhatWasSent()
        {
            using Host host = Start(shift: 120f);
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();
            FramesUntil(host, () => player.SentSkins.Count > 1);
            int sent = LastSeed(player);

            // The hue is changed only a frame before the late-join fetch, and the answer must
            // still repeat the seed already sent rather than a new search.
            host.Settings.Targets[0].Hue.Value = 240f;
            host.Frames(1);
            player.FetchCharacter_ServerRpc(5);
            Assert.Equal(sent, LastSeed(player));
        }

        [Fact]
        public void DraggingTheHueSendsOnlyTheFinalRollOnceTheSettingsAreQuiet()
        {
            using Host host = Start(shift: 100f);
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();
            // Sixty changes one frame apart keep the settings from going quiet, so nothing is
            // resent during the drag.
            for (int degrees = 101; degrees <= 160; degrees++)
            {
                host.Settings.Targets[0].Hue.Value = degrees;
                host.Frames(1);
            }
            Assert.Single(player.SentSkins);

            FramesUntil(host, () => player.SentSkins.Count > 1);
            // Another 300 frames show that exactly one resend follows the drag.
            host.Frames(300);
            Assert.Equal(2, player.SentSkins.Count);
            Assert.InRange(Degrees(HueRoll(LastSeed(player)), HueRoll(OwnedSeed) + 160f / 360f), 0f, 2.5f);
        }

        [Fact]
        public void ResendsWaitForAnotherPlayerWhileHostingAlone()
        {
            using Host host = Start(shift: 120f, peer: false);
            Pigeon.Movement.Player player = host.Scene.Player;
            player.SyncSkins();
            // Hosting alone, the match is found but held at "sending...", and 300 frames pass
            // without a send.
            FramesUntil(host, () => Line() == "• Character \u2013 Ember: found a match (exact), sending...");
            host.Frames(300);
            Assert.Single(player.SentSkins);

            NetworkManager.Singleton.ConnectPeer(1);
            FramesUntil(host, () => player.SentSkins.Count > 1);
            Assert.NotEqual(OwnedSeed, LastSeed(player));
        }

        [Fact]
        public void AReceiverShowsTheExactHueBehindARolledOneOnAnotherPlayer()
        {
            using var host = new Host(scene: true);
            Renderer kit = host.AddRemotePlayer("Kit", 1, 0);
            Renderer ash = host.AddRemotePlayer("Ash", 2, 0);
            // Ash's material starts with a 0.3 shift that no pair matches, so only the plain 120°
            // shift applies to it.
            ash.sharedMaterial.SetFloat("_HueShift", 0.3f);
            NetworkManager nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Assert.True(nm.StartHost());
            nm.ConnectPeer(1);
            nm.ConnectPeer(2);
            host.Frames(1);

            // Each shifts its Character by 120°; a roll of 0.1 (what Kit's skin shows) stands for the exact 0.9.
            var profile = new ColorProfile();
            profile.Targets[0] = new TargetColor { Enabled = true, HueDegrees = 120f };
            profile.Pairs[0] = new[] { new SpoofPair { Rolled = Scene.BodyHue, Exact = 0.9f } };
            // Each peer sends the same profile under its own owner id.
            nm.CustomMessagingManager.Deliver("LandaTix.SkinRecolor.v4", 1, StateMessage(1, profile));
            nm.CustomMessagingManager.Deliver("LandaTix.SkinRecolor.v4", 2, StateMessage(2, profile));
            host.Frames(2);
            // Kit's rolled hue matches the pair, so its exact 0.9 is shown; Ash's 0.3 gains 1/3
            // turn.
            Assert.Equal(0.9f, Host.HueOf(kit));
            Assert.Equal(0.3f + 1f / 3f, Host.HueOf(ash).Value, 5);
        }

        // A SkinRecolor state message: version 4, kind 1, owner, then the encoded profile.
        private static byte[] StateMessage(ulong owner, ColorProfile profile)
        {
            byte[] data = profile.ToBytes();
            // The owner takes 8 bytes and the length 4, both in BitConverter's machine order; an
            // owner of 1 with 20 profile bytes gives 2 + 8 + 4 + 20 = 34 bytes.
            return new byte[] { 4, 1 }.Concat(BitConverter.GetBytes(owner)).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }
    }
}
