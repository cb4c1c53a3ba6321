// Stand-in for the BepInEx loader's plug-in API (assembly BepInEx): the attributes, the plug-in base
// class that makes each plug-in's logger and settings file, the paths and the loaded-plug-in list.
// Written from what the Torrinor plug-ins and the example host call.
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The profile's BepInEx/config folder; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>As the loader does: the plug-in's own attribute names its log source and its settings file.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUID to plug-in, filled by whoever loads a plug-in.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }

        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
