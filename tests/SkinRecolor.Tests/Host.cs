using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using SkinRecolor.Example;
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
        public readonly Scene Scene;

        // With a scene: the example's local player, rig, gear and worn skin.
        public Host(bool scene = false)
        {
            StandIn.Reset();
            Root = Path.Combine(Path.GetTempPath(), "skinrecolor-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Root, "config");
            if (scene) Scene = Scene.Build();
            Plugin = (SkinRecolorPlugin)Assert.Single(Chainloader.LoadPlugins(typeof(SkinRecolorPlugin).Assembly));
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, SkinRecolorPlugin.PluginGuid + ".cfg");
        public string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));

        public Settings Settings => Plugin.Settings;

        public void Frames(int count) => StandIn.Frames(count);

        public void Press(UnityEngine.InputSystem.Key key)
        {
            StandIn.PressKey(key);
            StandIn.Frame();
        }

        // The window open at the Character target (clicks land in the frame after they are queued).
        public void OpenWindow()
        {
            if (!Plugin.Window.IsOpen) Press(UnityEngine.InputSystem.Key.F8);
            StandIn.Frame();
        }

        public void Click(string text)
        {
            StandIn.Click(text);
            StandIn.Frame();
        }

        public void Type(string control, string text)
        {
            StandIn.Type(control, text);
            StandIn.Frame();
        }

        public void Dispose()
        {
            StandIn.Quit();
            StandIn.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
