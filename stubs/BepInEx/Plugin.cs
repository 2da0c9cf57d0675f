// Stand-in for BepInEx's plugin surface (attributes, BaseUnityPlugin, Chainloader, logging): the
// host that loads plug-ins into the game can't be had here, so the example host plays its part.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public UnityEngine.MonoBehaviour Instance;
    }

    /// <summary>Base of every plug-in: a component with its own settings file and log source.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Where settings files go; the host sets it before it adds a plug-in.</summary>
        public static string ConfigDirectory = System.IO.Path.GetTempPath();
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(ConfigDirectory, (meta?.GUID ?? GetType().Name) + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host registers what it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written, in order, so a host can show or check what was logged.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
