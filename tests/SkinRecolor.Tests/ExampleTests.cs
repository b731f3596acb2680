/*
 * Runs the example console program end to end: a scripted command list is fed in as standard
 * input, the output is captured, and the printed screen, renderer state and saved config file are
 * checked.
 */
using System;
using System.IO;
using SkinRecolor.Example;
using UnityEngine;
using Xunit;

namespace SkinRecolor.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheExamplePlaysTheGameAndThePlayerRecolorsTheirBody()
        {
            string root = Path.Combine(Path.GetTempPath(), "skinrecolor-example-" + Guid.NewGuid().ToString("N"));
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            StandIn.Reset();
            try
            {
                // The script opens the window with F8, clicks the Character toggle and sets the
                // hue to 90. Then +10 and -1 make it 99, which both the textfield and the config
                // file must show.
                Console.SetIn(new StringReader("frames 5\nkey F8\nframes 1\nscreen\nclick Recolor Character\ntype 0.hue 90\nframes 40\nrenderers\nclick +10\nframes 1\nclick -1\nframes 1\nscreen\nquit\n"));
                Console.SetOut(output);
                Assert.Equal(0, Program.Main(new[] { root }));
            }
            finally
            {
                // Restored in finally so that a failing Main does not leave later tests reading
                // this script or writing into the StringWriter.
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                StandIn.Reset();
            }
            string printed = output.ToString();
            Assert.Contains("SkinRecolor 2.6.1 loaded.", printed);
            Assert.Contains("2 toggle \" Recolor Character\" = False", printed);
            Assert.Contains("Body: _HueShift 0.35", printed);
            Assert.Contains("textfield \"\" = 99 (0.hue)", printed);
            Assert.Contains("Hue Degrees = 99", File.ReadAllText(Path.Combine(root, "config", "landatix.skinrecolor.cfg")));
            Directory.Delete(root, true);
        }
    }
}
