/*
 * Loads the plug-in through Host and checks the config sections it writes, Weapon 2's Hue Mode,
 * and the load line in the log.
 */
using System.IO;
using Xunit;

namespace SkinRecolor.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ChainLoaderLoadsThePluginWhichWritesItsConfigAndSaysSo()
        {
            using var host = new Host();
            string cfg = File.ReadAllText(host.ConfigFile);
            foreach (string section in new[] { "General", "Multiplayer", "Advanced", "Character", "Weapon 1", "Weapon 2", "Other Gear" })
                Assert.Contains("[" + section + "]", cfg);
            // The text is cut from [Weapon 2] up to [Other Gear], so the Hue Mode match cannot
            // come from another section.
            string weapon2 = cfg.Substring(cfg.IndexOf("[Weapon 2]"));
            Assert.Contains("Hue Mode = Shift", weapon2.Substring(0, weapon2.IndexOf("[Other Gear]")));
            Assert.Contains("[Info   :SkinRecolor] SkinRecolor 2.6.1 loaded. Press F8 in-game to open the recolor window.", host.Log);
        }
    }
}
