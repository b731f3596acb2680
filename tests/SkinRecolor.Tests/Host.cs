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
            // Set before LoadPlugins, so the plug-in's config file lands in this host's folder,
            // where ConfigFile looks.
            Paths.ConfigPath = Path.Combine(Root, "config");
            // The scene is built before the plug-in loads, so whatever it looks up while loading
            // already exists.
            if (scene) Scene = Scene.Build();
            // Exactly one plug-in must load from the assembly; any other count fails.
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
            // F8 toggles the window, so it is pressed only while the window is closed. The extra
            // frame either way means the window has been drawn before the next click is queued.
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
            // A folder that cannot be deleted is left behind rather than failing the test. Only
            // IOException is caught.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        // Another (remote) player in the scene: one renderer drawn with the scene's skin shader.
        public Renderer AddRemotePlayer(string name, ulong ownerClientId, ulong userId)
        {
            var player = new GameObject(name).AddComponent<Pigeon.Movement.Player>();
            player.Name = name;
            player.OwnerClientId = ownerClientId;
            player.UserID = userId;
            player.IsSpawned = true;
            var body = new GameObject(name + " Body");
            body.transform.SetParent(player.transform);
            var renderer = body.AddComponent<MeshRenderer>();
            var material = new Material(Scene.Shader) { name = name + " Skin" };
            // The material keeps the scene's body hue; HueOf reads the property block, so it sees
            // only what the plug-in wrote.
            material.SetFloat("_HueShift", Scene.BodyHue);
            renderer.sharedMaterials = new[] { material };
            return renderer;
        }

        // The _HueShift the plug-in wrote to the renderer's property block; null when it wrote none.
        public static float? HueOf(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            int id = Shader.PropertyToID("_HueShift");
            // Null means never written, which is distinct from a written 0.
            return block.HasFloat(id) ? block.GetFloat(id) : null;
        }
    }
}
