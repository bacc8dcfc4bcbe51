// Stand-in for BepInEx (the game's plug-in loader): the plug-in base class, its attribute, paths and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in type without the BepInPlugin attribute fails here with a
            // NullReferenceException, where BepInEx throws an InvalidOperationException that names
            // the missing attribute.
            BepInPlugin info = (BepInPlugin)GetType().GetCustomAttribute(typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Creates each plug-in component once per process, as the game's loader does at start.</summary>
    public static class Chainloader
    {
        private static GameObject _manager;
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            // This stub creates plug-ins in assembly and type order and ignores BepInDependency,
            // which BepInEx uses to sort plug-ins before loading them.
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                BepInPlugin info = (BepInPlugin)type.GetCustomAttribute(typeof(BepInPlugin));
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || Plugins.ContainsKey(info.GUID)) continue;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                Plugins[info.GUID] = (BaseUnityPlugin)_manager.AddComponent(type);
            }
        }
    }
}
