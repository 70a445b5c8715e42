// Stand-in for BepInEx's plugin base and metadata (the loader can't be had here): Config, Logger and Info set before the plugin's Awake.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set in the constructor, which runs inside AddComponent before Awake.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new System.Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>Path of the plugin's dll.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>The loader's folders; Chainloader.Start sets them from the BepInEx root, and the host may set them too.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }
}
