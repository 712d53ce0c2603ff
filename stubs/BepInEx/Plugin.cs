// Stand-in for the loader's plug-in base, its attribute, its paths and the part that loads plug-ins:
// the loader makes a GameObject, adds each plug-in component to it (its Awake runs) and keeps it alive.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder; set by the loader.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Public here: src/ reads Logger through a BaseUnityPlugin-typed qualifier.
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in class of the assembly, as the loader does at game start.</summary>
        public static List<BaseUnityPlugin> Initialize(string gameFolder, Assembly pluginAssembly)
        {
            Paths.GameRootPath = gameFolder;
            Directory.CreateDirectory(Paths.ConfigPath);
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type t in pluginAssembly.GetTypes())
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.GetCustomAttribute<BepInPlugin>() == null) continue;
                plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            }
            return plugins;
        }
    }
}
