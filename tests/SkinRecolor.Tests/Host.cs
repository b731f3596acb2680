using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkinRecolor.Tests
{
    // Loads the plug-in the way BepInEx does, into a fresh temporary BepInEx folder, and runs frames.
    internal sealed class Host : IDisposable
    {
        public readonly string Root;
        public readonly SkinRecolorPlugin Plugin;

        public Host(Action<Host> buildScene = null)
        {
            StandIn.Reset();
            Root = Path.Combine(Path.GetTempPath(), "skinrecolor-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Root, "config");
            buildScene?.Invoke(this);
            Plugin = (SkinRecolorPlugin)Assert.Single(Chainloader.LoadPlugins(typeof(SkinRecolorPlugin).Assembly));
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, SkinRecolorPlugin.PluginGuid + ".cfg");
        public string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));

        public void Frames(int count) => StandIn.Frames(count);

        public void Dispose()
        {
            StandIn.Quit();
            StandIn.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
