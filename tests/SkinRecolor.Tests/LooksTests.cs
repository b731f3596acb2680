/*
 * Saves, loads, deletes and names looks, which are text files under SkinRecolor Looks in the
 * config folder. Each is driven both through the window and through Settings.SaveLook, LoadLook
 * and ListLooks, which return null on success or a message to show.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class LooksTests
    {
        private static string LookFile(string name) => Path.Combine(BepInEx.Paths.ConfigPath, "SkinRecolor Looks", name + ".txt");

        [Fact]
        public void SaveChangeAndLoadALookFromTheWindow()
        {
            using var host = new Host();
            host.Settings.Targets[0].Hue.Value = 45f;
            host.OpenWindow();
            host.Type("lookName", "Blue Team");
            host.Click("Save");
            string[] lines = File.ReadAllLines(LookFile("Blue Team"));
            Assert.Equal("# SkinRecolor saved look v1", lines[0]);
            Assert.Contains("General\tCharacter Settings Apply To All Gear\ttrue", lines);
            Assert.Contains("Weapon 2\tHue Degrees\t0", lines);
            Assert.Contains("Character\tHue Degrees\t45", lines);
            // The expected count is the header, one General line, and for each of the four targets
            // one more line plus one line per Resettable setting.
            Assert.Equal(1 + 1 + 4 * (1 + host.Settings.Targets[0].Resettable.Count), lines.Length);
            Assert.Contains(StandIn.Controls, c => c.Text == "• Blue Team");
            Assert.Contains(StandIn.Controls, c => c.Text == "Overwrite");

            // Changes made after saving must all be undone by Load, and Changed must fire once for
            // the whole load, not once per setting.
            host.Settings.Targets[0].Hue.Value = 200f;
            host.Settings.Targets[1].Enabled.Value = true;
            int changes = 0;
            host.Settings.Changed += () => changes++;
            host.Click("Load");
            Assert.Equal(45f, host.Settings.Targets[0].Hue.Value);
            Assert.False(host.Settings.Targets[1].Enabled.Value);
            Assert.Equal(1, changes);
            Assert.Contains(StandIn.Controls, c => c.Text.StartsWith("Loaded \"Blue Team\"."));
        }

        [Fact]
        public void ASettingTheFileDoesNotNameGoesBackToItsDefault()
        {
            using var host = new Host();
            host.Settings.Targets[2].TintColor.Value = "#123456";
            Directory.CreateDirectory(Settings.PresetFolder);
            // A file naming only the Character hue sets it to 12.5 and puts settings it omits back
            // to their defaults, so the earlier #123456 tint becomes #FFFFFF.
            File.WriteAllLines(LookFile("Partial"), new[] { "# SkinRecolor saved look v1", "Character\tHue Degrees\t12.5" });
            Assert.Null(host.Settings.LoadLook("Partial"));
            Assert.Equal(12.5f, host.Settings.Targets[0].Hue.Value);
            Assert.Equal("#FFFFFF", host.Settings.Targets[2].TintColor.Value);

            File.WriteAllText(LookFile("Empty"), "# SkinRecolor saved look v1\n");
            Assert.Equal("That file has no settings in it.", host.Settings.LoadLook("Empty"));
        }

        [Fact]
        public void DeleteAsksSureFirstThenRemovesTheFile()
        {
            using var host = new Host();
            Assert.Null(host.Settings.SaveLook("Old"));
            host.OpenWindow();
            // The first Delete click only arms it; the file must still exist until Sure? is
            // clicked.
            host.Click("Delete");
            Assert.True(File.Exists(LookFile("Old")));
            host.Click("Sure?");
            Assert.False(File.Exists(LookFile("Old")));
            Assert.DoesNotContain(StandIn.Controls, c => c.Text == "• Old");
        }

        [Fact]
        public void NamesAreCleanedAndABlankNameIsRefused()
        {
            using var host = new Host();
            Assert.Equal("Type a name first.", host.Settings.SaveLook("  "));
            // The leading space, dot and slash are dropped and the name is cut to 48 characters:
            // "mylook" plus 42 x.
            Assert.Null(host.Settings.SaveLook(" my.look/" + new string('x', 60)));
            string saved = Assert.Single(host.Settings.ListLooks());
            Assert.Equal("mylook" + new string('x', 42), saved);
            host.OpenWindow();
            // Nothing has been typed in the window's name field, and Save must be disabled.
            Assert.False(StandIn.Controls[IndexOf("Save")].Enabled);
        }

        /// <summary>
        /// Index of the first control whose text matches, or -1.
        /// </summary>
        private static int IndexOf(string text)
        {
            foreach (GuiControl c in StandIn.Controls) if (c.Text == text) return c.Index;
            return -1;
        }
    }
}
