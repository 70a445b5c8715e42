// Stand-in for BepInEx's chainloader (the loader can't be had here): finds the [BepInPlugin] class, registers it and puts it on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;
        private static bool started;
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Starts the loader on a BepInEx folder: sets Paths, starts a new LogOutput.log there and
        /// captures Unity's log. Calling it again starts over with no plugin registered.
        /// </summary>
        public static void Start(string bepInExRoot)
        {
            string root = Path.GetFullPath(bepInExRoot);
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Path.Combine(root, "config");
            Paths.PluginPath = Path.Combine(root, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            StandIn.LogOutput.StartFile(Path.Combine(root, "LogOutput.log"));
            StandIn.LogOutput.CaptureUnityLog();
            PluginInfos.Clear();
            started = true;
            log.LogMessage("Chainloader started");
        }

        /// <summary>Loads the plugin in the dll at the path (or the assembly of that name already loaded).</summary>
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            string full = Path.GetFullPath(dllPath);
            string name = AssemblyName.GetAssemblyName(full).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                                ?? Assembly.LoadFrom(full);
            return LoadPlugin(assembly, full);
        }

        /// <summary>Registers the [BepInPlugin] class of the assembly and adds it to the loader's GameObject, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly, string location = null)
        {
            if (!started)
                throw new InvalidOperationException("Chainloader.Start must be called before LoadPlugin.");
            Type type = assembly.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                                                                && t.IsDefined(typeof(BepInPlugin), false));
            if (type == null) throw new ArgumentException("No [BepInPlugin] class in " + assembly.GetName().Name);
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = location ?? assembly.Location };
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
