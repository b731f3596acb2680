/*
 * Drives the settings window through Host's simulated key presses, clicks and typing. It checks
 * how the toggle key opens and closes the window and which config values the window writes.
 * Controls are found by their text or field id, and results are read back from Settings and the
 * plugin's local profile.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SkinRecolor.Tests
{
    public class WindowTests
    {
        [Fact]
        public void F8OpensAndClosesTheWindow()
        {
            using var host = new Host();
            host.Press(Key.F8);
            Assert.True(host.Plugin.Window.IsOpen);
            Assert.Contains(StandIn.Controls, c => c.Text == " Recolor Character");
            host.Press(Key.F8);
            Assert.False(host.Plugin.Window.IsOpen);
        }

        [Fact]
        public void ANameThatIsNoKeyFallsBackToF8WithAWarning()
        {
            using var host = new Host();
            // None of these names parses as a key, so F8 must still toggle, and each name gets its
            // own warning.
            foreach (string name in new[] { "F99", "12", "A,B" })
            {
                host.Settings.ToggleKey.Value = name;
                host.Press(Key.F8);
                Assert.True(host.Plugin.Window.IsOpen);
                host.Press(Key.F8);
                Assert.False(host.Plugin.Window.IsOpen);
                Assert.Contains("Toggle Key '" + name + "' isn't a valid Input System key name (e.g. F8, F9, Insert, Backquote); using F8.", host.Log);
            }
        }

        [Fact]
        public void ClickingAndTypingInTheWindowLandInTheConfig()
        {
            using var host = new Host();
            host.OpenWindow();
            host.Click("Recolor Character");
            host.Type("0.hue", "90");
            TargetConfig character = host.Settings.Targets[0];
            Assert.True(character.Enabled.Value);
            Assert.Equal(90f, character.Hue.Value);
            Assert.Equal(90f, host.Plugin.LocalProfile.Get(0).HueDegrees);

            // Unparsable text leaves the value unchanged, while -30 wraps to 330 (−30 + 360).
            host.Type("0.hue", "abc");
            Assert.Equal(90f, character.Hue.Value);
            host.Type("0.hue", "-30");
            Assert.Equal(330f, character.Hue.Value);
        }

        [Fact]
        public void ALetterToggleKeyDoesNotCloseTheWindowWhileTyping()
        {
            using var host = new Host();
            host.Settings.ToggleKey.Value = "K";
            host.Press(Key.K);
            Assert.True(host.Plugin.Window.IsOpen);
            // While the text field has keyboard focus, K counts as typing; clearing
            // keyboardControl lets K toggle again.
            host.Type("lookName", "k");
            host.Press(Key.K);
            Assert.True(host.Plugin.Window.IsOpen);
            GUIUtility.keyboardControl = 0;
            host.Press(Key.K);
            Assert.False(host.Plugin.Window.IsOpen);
        }
    }
}
