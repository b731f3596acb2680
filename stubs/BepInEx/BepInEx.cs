// Stand-in for BepInEx 5's plug-in base and chain-loader (BepInEx, BepInEx.Bootstrap): BaseUnityPlugin gets its
// Logger and Config as it is built, and the chain-loader adds each [BepInPlugin] class of an assembly to a new
// GameObject, as BepInEx does when the game starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    public static class Paths
    {
        // stand-in only setter: the host points BepInEx at its folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        public static string BepInExRootPath => Path.GetDirectoryName(ConfigPath);

        // stand-in only setter: the game's process name, without ".exe".
        public static string ProcessName { get; set; } = "Mycopunk";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // stand-in only: loads every [BepInPlugin] class of the assembly whose [BepInProcess] filters admit the game.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var filters = new List<BepInProcess>(type.GetCustomAttributes<BepInProcess>());
                if (filters.Count > 0 && !filters.Exists(f => SameProcess(f.ProcessName)))
                {
                    Console.WriteLine("[Warning:   BepInEx] Skipping [" + info.Name + "] because of process filters");
                    continue;
                }
                var host = new GameObject(info.Name);
                loaded.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return loaded;
        }

        private static bool SameProcess(string name) =>
            string.Equals(Path.GetFileNameWithoutExtension(name), Paths.ProcessName, StringComparison.OrdinalIgnoreCase);
    }
}
