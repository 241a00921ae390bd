// Stand-in for BepInEx's plugin side: BaseUnityPlugin, the BepInPlugin/BepInDependency attributes, PluginInfo, Paths and the Chainloader's plugin table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }

        public static BepInPlugin FromType(Type type) => type.GetCustomAttribute<BepInPlugin>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows of one plugin: its metadata, the DLL it came from and, once made, its instance.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>The loader's folders; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; private set; } = Path.Combine("BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");

        /// <summary>Lays the loader's folders under a game root, as an installed BepInEx has them.</summary>
        public static void SetGameRoot(string root)
        {
            ConfigPath = Path.Combine(root, "BepInEx", "config");
            PluginPath = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    /// <summary>
    /// The base of every plugin. As in BepInEx, the constructor reads the type's BepInPlugin and sets up Info (from the
    /// Chainloader's table), a log source named after the plugin and its config file at ConfigPath/GUID.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + ": it has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                // A plugin made without the loader (not in the table) still gets an Info of its own, as BepInEx does.
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, TypeName = GetType().FullName };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plugin the loader knows, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
